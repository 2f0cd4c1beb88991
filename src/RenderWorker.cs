/*
 * Runs page renders on one background thread at below-normal priority and hands each finished
 * bitmap to the UI thread through BeginInvoke and the Done callback. Jobs wait in two lists under
 * gate. Main is drained before any thumbnail job runs, and SetMain or SetThumbs replace a list
 * outright and wake the thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    // Очередь рендера в фоне. UI-поток только ставит задание и получает готовый
    // битмап через BeginInvoke, поэтому скролл не ждёт рендера.
    // Главная задача — страница под камерой, вторая очередь — миниатюры.
    class RenderWorker
    {
        private readonly Control ui;
        public Action<Job, Bitmap> Done;

        private bool quit;
        private readonly object gate = new object();
        private List<Job> main = new List<Job>();
        private List<Job> thumbs = new List<Job>();

        public RenderWorker(Control ui)
        {
            this.ui = ui;
            var t = new Thread(Loop);
            t.IsBackground = true;
            t.Name = "CPDF-Render";
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        // Новый список заменяет старый целиком: устаревшие задания не копятся.
        public void SetMain(List<Job> jobs)
        {
            lock (gate) { main = jobs; Monitor.Pulse(gate); }
        }
        public void SetThumbs(List<Job> jobs)
        {
            lock (gate) { thumbs = jobs; Monitor.Pulse(gate); }
        }
        public void Stop()
        {
            lock (gate) { quit = true; main.Clear(); thumbs.Clear(); Monitor.Pulse(gate); }
        }

        private void Loop()
        {
            while (true)
            {
                Job j;
                lock (gate)
                {
                    while (main.Count == 0 && thumbs.Count == 0 && !quit) Monitor.Wait(gate);
                    // Quit is checked after waking, so Stop ends the loop even when jobs are left.
                    if (quit) break;
                    if (main.Count > 0) { j = main[0]; main.RemoveAt(0); }
                    else { j = thumbs[0]; thumbs.RemoveAt(0); }
                }
                Bitmap b = null;
                // A failed or null render is skipped and the job is not retried.
                try { b = j.Doc.Render(j.Page, j.W, j.Gen); }
                catch { b = null; }
                if (b == null) continue;
                var jj = j; var bb = b;
                try { ui.BeginInvoke(new Action(delegate
                {
                    // On the UI side the bitmap goes to Done or is disposed when the control is
                    // gone or no handler is set, so no render is left undisposed.
                    if (ui.IsDisposed || !ui.IsHandleCreated) { bb.Dispose(); return; }
                    if (Done != null) Done(jj, bb); else bb.Dispose();
                })); }
                catch { b.Dispose(); }
            }
        }

        public struct Job
        {
            public PdfDoc Doc;
            public int Page, W;
            public int Gen;       // поколение документа на момент постановки задания
            public bool Thumb;
        }
    }
}
