/*
 * Holds program-wide state that the other classes share: theme colors, interface scale factors,
 * font factories, the data folder path and a cached check of whether the process runs inside an
 * app package. The scale values are plain static fields assigned at start-up, so S and F give
 * correct sizes only after Dpi and UiK are set.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PdfEditor
{
    // Общее состояние программы: масштаб окна под монитор, цветовые темы, хранилище
    internal static class App
    {
        public const string Name = "Construct PDF";
        public const string Version = "1.5";
        public const string Author = "SyteZo";

        /// <summary>
        /// Only Accent has a starting value; the other colors stay empty until something assigns
        /// them.
        /// </summary>
        public static Color Panel;
        public static Color Bar;
        public static Color Back;
        public static Color Pages;
        public static Color Line;
        public static Color Hover;
        public static Color Pressed;
        public static Color Text;
        public static Color TextDim;
        public static Color Accent = Color.FromArgb(0, 95, 184);
        public static Color Input;
        public static bool DarkTheme;
        /// <summary>
        /// Cached answer of Store: null means the package check has not run yet, so it runs at most
        /// once per process.
        /// </summary>
        private static bool? store;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

        public static bool Store
        {
            get
            {
                if (store.HasValue)
                {
                    return store.Value;
                }
                try
                {
                    int len = 0;
                    // The first call passes no buffer and only asks for the needed length; a
                    // packaged process answers 122 with a positive length, and any other answer
                    // counts as not packaged.
                    if (GetCurrentPackageFullName(ref len, null) == 122 && len > 0)
                    {
                        StringBuilder sb = new StringBuilder(len);
                        // The second call fills a buffer of that length and counts as packaged
                        // only when it returns 0.
                        store = GetCurrentPackageFullName(ref len, sb) == 0;
                    }
                    else
                    {
                        store = false;
                    }
                }
                catch
                {
                    // Where kernel32 or the function is missing, the call throws and the process
                    // counts as not packaged.
                    store = false;
                }
                return store.Value;
            }
        }

        public static string ThemeName = Lng.T("Песочная");

        public static string IconFont;

        public static FontFamily IconFamily;

        public static float AutoUiK = 1f;

        /// <summary>
        /// Picks IconFamily first, then the IconFont name, then Segoe UI Symbol; if creating the
        /// font throws, the default system font family is used at the same size.
        /// </summary>
        public static Font IconF(float size, GraphicsUnit unit = GraphicsUnit.Point)
        {
            try
            {
                return IconFamily != null
                    ? new Font(IconFamily, size, unit)
                    : new Font(IconFont ?? "Segoe UI Symbol", size, unit);
            }
            catch
            {
                return new Font(SystemFonts.DefaultFont.FontFamily, size, unit);
            }
        }

        // Масштаб размеров оформления: собственный множитель * масштаб экрана Windows.
        // На 4K с системным 200 % масштаб Dpi = 2, и множитель можно не повышать
        public static float Dpi = 1f;
        public static float UiK = 1f;
        public static float Ui { get { return Dpi * UiK; } }
        /// <summary>
        /// Converts a design size to pixels with both factors, e.g. Dpi 1.5 and UiK 1.2 give Ui
        /// 1.8, so S(10) is 18.
        /// </summary>
        public static int S(float v) { return (int)Math.Round(v * Ui); }
        public static string UiFont = "Segoe UI";

        // Шрифт оформления в текущем масштабе. Всегда через него, не через SystemFonts
        public static Font F(float pt) { return new Font(UiFont, pt * UiK); }
        /// <summary>
        /// Fonts take only UiK, not Dpi, because a point size already grows with the screen DPI:
        /// F(9) with UiK 1.2 is a 10.8 pt font.
        /// </summary>
        public static Font F(float pt, FontStyle st) { return new Font(UiFont, pt * UiK, st); }

        // Папка данных программы в ApplicationData пользователя: файл настроек
        public static string DataDir
        {
            get
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Name);
                // Each read rebuilds the path and tries to create the folder; a failure is ignored
                // and the path is returned anyway.
                try { System.IO.Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }
    }
}
