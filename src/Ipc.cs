using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PdfEditor
{
    // Передача открытия в уже запущенную копию
    internal static class Ipc
    {
        // Своя копия и свой ящик у каждого входа Windows: иначе второй
        // вход перехватывает ящик первого, а строчки файлов перестают
        // стыковаться с режимом
        private static string User
        {
            get
            {
                // Spaces are replaced so the user name fits in the mutex and pipe names.
                return Environment.UserName.Replace(' ', '_');
            }
        }

        public static string MutexName
        {
            get { return "ConstructPDF_Morpheus_" + User; }
        }

        private static string PipeName
        {
            get { return "ConstructPDF-" + User; }
        }

        // Mono keeps a named Mutex or EventWaitHandle inside its process; what its processes share
        // is files. Off Windows a name is held by a lock on a file of that name in the data folder:
        // null while another process holds it; the lock ends with the stream or the process.
        // Windows keeps its named objects, and nothing is held there.
        public static Stream Lock(string name)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Stream.Null;
            }
            FileStream fs = null;
            try
            {
                fs = new FileStream(Path.Combine(App.DataDir, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                fs.Lock(0, 1);
                return fs;
            }
            catch
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
                return null;
            }
        }

        // Off Windows an event that another process sets by its name is a file of that name: Set
        // writes it, and Watch sets this process's own event once it appears.
        public static void Set(string name)
        {
            File.WriteAllText(Path.Combine(App.DataDir, name + ".set"), "");
        }

        public static void Watch(EventWaitHandle ev, string name)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return;
            }
            string file = Path.Combine(App.DataDir, name + ".set");
            File.Delete(file);
            new Thread(delegate()
            {
                try
                {
                    while (!File.Exists(file))
                    {
                        Thread.Sleep(250);
                    }
                    File.Delete(file);
                    ev.Set();
                }
                catch
                {
                }
            }) { IsBackground = true }.Start();
        }

        private static readonly List<KeyValuePair<string, string[]>> pending
            = new List<KeyValuePair<string, string[]>>();

        private static readonly object gate = new object();

        private static MainForm target;

        public static bool Send(string mode, string[] files)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Each failed attempt spends up to 400 ms connecting plus 150 ms waiting. After 20 s
            // the caller opens its own window.
            while (sw.ElapsedMilliseconds < 20000)
            {
                // Таймаут и Flush, чтобы вторичный клиент не застрял в выводе, если проход
                // конвейра сервера тихо умрёт. Попытка каждые 150 мс до 20 с скрывает
                // холодный старт первой копии.
                try
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                    {
                        pipe.Connect(400);
                        StringBuilder sb = new StringBuilder(mode).Append('\n');
                        foreach (string f in files)
                        {
                            // Full paths are sent because the running copy has a different working
                            // folder.
                            sb.Append(System.IO.Path.GetFullPath(f)).Append('\n');
                        }
                        // One message holds the mode line and then one line per file, all in
                        // UTF-8.
                        byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                        pipe.Write(data, 0, data.Length);
                        pipe.Flush();
                        return true;
                    }
                }
                catch
                {
                    Thread.Sleep(150);
                }
            }
            return false;
        }

        // Доставка открытия: только на окно, чей дескриптор уже создан
        // (IsHandleCreated), иначе запрос ждёт в очереди до показа окна
        private static void Deliver(string mode, string[] files)
        {
            MainForm f;
            lock (gate)
            {
                f = target;
                // Before the window has a handle, BeginInvoke would fail, so the request is queued
                // instead.
                if (f == null || !f.IsHandleCreated)
                {
                    pending.Add(new KeyValuePair<string, string[]>(mode, files));
                    return;
                }
            }
            try
            {
                // BeginInvoke is called outside the lock, so a slow window thread never holds up
                // the pipe thread.
                f.BeginInvoke((Delegate)(Action)delegate
                {
                    f.Remote(mode, files);
                });
            }
            catch
            {
                // If the window is closing or its handle is gone, the request is queued rather
                // than lost.
                lock (gate)
                {
                    pending.Add(new KeyValuePair<string, string[]>(mode, files));
                }
            }
        }

        public static void Attach(MainForm form)
        {
            form.Shown += delegate
            {
                List<KeyValuePair<string, string[]>> ready;
                lock (gate)
                {
                    // The target is set and the queue taken in one lock, so no request is both
                    // queued and delivered, and none is dropped.
                    target = form;
                    ready = new List<KeyValuePair<string, string[]>>(pending);
                    pending.Clear();
                }
                foreach (KeyValuePair<string, string[]> p in ready)
                {
                    string mode = p.Key;
                    string[] fl = p.Value;
                    form.BeginInvoke((Delegate)(Action)delegate
                    {
                        form.Remote(mode, fl);
                    });
                }
            };
        }

        public static void StartServer()
        {
            new Thread(delegate()
            {
                while (true)
                {
                    try
                    {
                        // One server instance at a time. Each loop pass serves one client and then
                        // creates a new pipe.
                        using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1))
                        {
                            pipe.WaitForConnection();
                            MemoryStream ms = new MemoryStream();
                            byte[] chunk = new byte[8192];
                            int total = 0, n;
                            bool flood = false;
                            while ((n = pipe.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                total += n;
                                // Messages over 1 MiB are dropped whole, so one client cannot grow
                                // memory without limit.
                                if (total > 1048576)
                                {
                                    flood = true;
                                    break;
                                }
                                ms.Write(chunk, 0, n);
                            }
                            if (flood)
                            {
                                continue;
                            }
                            string[] lines = Encoding.UTF8.GetString(ms.ToArray())
                                .Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            // An empty message carries no mode and is ignored.
                            if (lines.Length == 0)
                            {
                                continue;
                            }
                            string mode = lines[0];
                            string[] files = new string[lines.Length - 1];
                            Array.Copy(lines, 1, files, 0, files.Length);
                            Deliver(mode, files);
                        }
                    }
                    catch
                    {
                        // After a pipe error the loop waits briefly and recreates the pipe, rather
                        // than spinning.
                        Thread.Sleep(200);
                    }
                }
            })
            {
                // As a background thread, the listener does not keep the process alive after the
                // window closes.
                IsBackground = true,
                Name = "CPDF-Ipc"
            }.Start();
        }
    }
}
