/*
 * Copies a new version over a program folder and restarts the program from there. Run takes the
 * target folder and an optional process id, shows a small marquee window, and runs the wait and
 * the copy on a background thread. That thread stores any failure in a shared variable and then
 * posts Close, so Application.Run returns only after the work has ended. Copy creates the
 * directory tree first, then copies the files with retries.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PdfEditor
{
// Обновление переносимой версии: запускается из папки с новой версией с аргументами
// «папка программы» и номер процесса старой копии. Ждёт её выхода, копирует файлы
// поверх и запускает программу снова; пока идёт копирование, видно маленькое окно.
// При ошибке копирования — сообщение и папка нового пакета в Проводнике.
static class UpdateApply
{
	public static void Run(string[] args)
	{
		// args[0] is not read here; without args[1] there is no target folder, so nothing happens.
		if (args.Length < 2) return;
		string dst = args[1];
		string src = Path.GetDirectoryName(Application.ExecutablePath);
		int pid = 0;
		// A missing or unparsable third argument leaves pid at 0, which skips the wait for the old
		// process.
		if (args.Length > 2) int.TryParse(args[2], out pid);

		var f = new Form {
			Text = "Construct PDF", FormBorderStyle = FormBorderStyle.FixedDialog,
			MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen,
			ClientSize = new Size(App.S(420f), App.S(110f)),
			BackColor = App.Bar == Color.Empty ? Color.White : App.Bar,
			Font = App.F(9.5f), ControlBox = false,
		};
		var l = new Label {
			Text = Lng.T("Обновляем") + " Construct PDF…", Font = App.F(11f, FontStyle.Bold),
			ForeColor = App.Text == Color.Empty ? Color.Black : App.Text,
			AutoSize = true, Location = new Point(App.S(24f), App.S(24f)),
		};
		var bar = new ProgressBar {
			Style = ProgressBarStyle.Marquee,
			Location = new Point(App.S(24f), App.S(64f)),
			Size = new Size(App.S(372f), App.S(10f)),
		};
		f.Controls.Add(l); f.Controls.Add(bar);
		string error = null;
		f.Shown += delegate {
			new Thread(delegate() {
				try {
					if (pid > 0) {
						// Waits at most 60 seconds; if the process has already exited,
						// GetProcessById throws and the copy starts at once.
						try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(60000); }
						catch { }
					}
					Copy(src, dst);
				} catch (Exception ex) { error = ex.Message; }
				try { f.BeginInvoke((Action)f.Close); } catch { }
			}) { IsBackground = true }.Start();
		};
		Application.Run(f);

		// Reached only after the window has closed, so error already holds the worker's outcome.
		string exe = Path.Combine(dst, "Construct PDF.exe");
		if (error == null) {
			try {
				Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dst });
			} catch {}
		} else {
			MessageBox.Show(Lng.T("Не удалось заменить файлы программы:") + " " + error + "\n\n" +
				Lng.T("Новая версия лежит в папке, которая сейчас откроется, — её можно скопировать вручную."),
				"Construct PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			try { Process.Start("explorer.exe", "\"" + src + "\""); } catch {}
		}
	}

	static void Copy(string src, string dst)
	{
		foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
			Directory.CreateDirectory(Path.Combine(dst, d.Substring(src.Length).TrimStart('\\', '/')));
		foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
			// The target path is the source path without the source prefix and leading separators:
			// with src C:\new, C:\new\ocr\x86\a.dll becomes ocr\x86\a.dll under dst.
			string t = Path.Combine(dst, f.Substring(src.Length).TrimStart('\\', '/'));
			// занятый файл пробуем снова, до двадцати раз с паузой в полсекунды
			for (int attempt = 0; ; attempt++) {
				try { File.Copy(f, t, true); break; }
				catch (IOException) { if (attempt >= 20) throw; Thread.Sleep(500); }
				catch (UnauthorizedAccessException) { if (attempt >= 20) throw; Thread.Sleep(500); }
			}
		}
		// если есть ocr\x86\tesseract.exe, прежний ocr\tesseract.exe убираем
		try {
			string omb = Path.Combine(dst, "ocr\\tesseract.exe");
			if (File.Exists(omb) && File.Exists(Path.Combine(dst, "ocr\\x86\\tesseract.exe")))
				File.Delete(omb);
		} catch { }
	}
}
}
