/*
 * Calls frame on the UI thread once per display refresh while enabled, from a background thread
 * that blocks in DwmFlush between frames. Start wakes the thread through the go event. Stop only
 * clears the flag, so the loop finishes its current wait and goes back to sleep on go.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
    // Кадры анимации по вертикальной синхронизации DWM (DwmFlush);
    // без DWM — пауза 7 мс между кадрами.
    class VsyncAnimator
    {
        private readonly AutoResetEvent go = new AutoResetEvent(false);
        private readonly Control ui;
        private readonly Action frame;
        private volatile bool enabled;
        private bool dwmOk = true;
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();
        public bool Enabled { get { return enabled; } }
        public VsyncAnimator(Control ui, Action frame)
        {
            this.ui = ui;
            this.frame = frame;
            new Thread(Loop) { IsBackground = true, Name = "CPDF-Vsync" }.Start();
        }
        public void Start()
        {
            if (!enabled) { enabled = true; go.Set(); }
        }
        public void Stop()
        {
            enabled = false; // цикл дождётся очередного флипа DWM и заснёт
        }
        private void Loop()
        {
            for (;;)
            {
                go.WaitOne();
                var sw = new Stopwatch();
                while (enabled)
                {
                    sw.Restart();
                    if (dwmOk)
                    {
                        // After one failing or throwing DwmFlush, the loop uses fixed pauses for
                        // the rest of the object's life.
                        try { if (DwmFlush() != 0) dwmOk = false; }
                        catch { dwmOk = false; }
                    }
                    // A flush that returned in under 2 ms is treated as not having waited for a
                    // refresh, so the 7 ms pause keeps the frame rate bounded.
                    if (!dwmOk || sw.ElapsedMilliseconds < 2)
                        Thread.Sleep(7); // без DWM или флип не ждали — своя пауза
                    if (!enabled) break;
                    try
                    {
                        // Invoke blocks until the frame has run, so frames never pile up; a
                        // missing or disposed control stops the loop.
                        if (ui.IsHandleCreated && !ui.IsDisposed) ui.Invoke(frame);
                        else enabled = false;
                    }
                    catch { enabled = false; }
                }
            }
        }
    }
}
