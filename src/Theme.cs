/*
 * Sets up the program's colour theme by writing a fixed palette into App's shared colour fields.
 * Apply checks a theme name against Names and records it in App. It then sets the dark flag, the
 * accent and every palette colour, and sets BarDark here. BarText, Caption and AccentOn read that
 * state each time they are called, so they always follow the most recent Apply.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DColor = System.Drawing.Color;

namespace PdfEditor
{
    internal static class Theme
    {
        /// <summary>
        /// Apply sets this to true only for «Фирменная». It then switches BarText and Caption to
        /// the light-on-red bar colours.
        /// </summary>
        public static bool BarDark;

        public static DColor BarText
        {
            // On the red bar the text is the near-white 0xFFFCF6; otherwise it is the theme's
            // normal text colour.
            get { return BarDark ? H(0xFFFCF6) : App.Text; }
        }

        public static DColor Caption
        {
            get
            {
                // With the red bar, the caption takes the same dark red that «Фирменная» uses for
                // App.Pressed.
                if (BarDark) return H(0x8F1219);
                // Only «Песочная» gets a caption colour of its own, 0xF2E8D9, which differs from
                // its panel colour 0xFBF5EA. Every other theme reuses App.Panel.
                return App.ThemeName == "Песочная" ? H(0xF2E8D9) : App.Panel;
            }
        }

        /// <summary>
        /// Splits a 0xRRGGBB value into an opaque colour: 0x8F1219 gives R=143, G=18, B=25.
        /// </summary>
        private static DColor H(int rgb)
        {
            return DColor.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }

        /// <summary>
        /// An unknown name falls back to «Песочная». Every App colour field is
        /// overwritten on each call, so the order of calls does not matter.
        /// </summary>
        public static void Apply(string name)
        {
            // A null or unknown name gives index -1, so the theme falls back to «Песочная».
            if (Array.IndexOf(Names, name) < 0) name = "Песочная";
            App.ThemeName = name;

            // Only the «Графитовая» and «Тёмная» cases set this to true. Without this reset,
            // moving from a dark theme to a light one would keep the flag.
            App.DarkTheme = false;

            // Полоса: у «Песочной» и «Фирменной» — свой акцент,
            // у остальных тем — системный акцент
            BarDark = name == "Фирменная";
            // SysAccent is read at this point. Changing SysAccent later takes effect only on the
            // next Apply.
            App.Accent = (name == "Песочная" || name == "Фирменная")
                ? H(0x8E1F3C) : SysAccent;

            // «Кремовая» is the one name of Names that no case holds: it takes the default palette.
            switch (name)
            {
                case "Песочная":   // тёплые бежевые тона
                    App.Panel = H(0xFBF5EA); App.Bar = H(0xFBF5EA); App.Back = H(0xEFE7DB);
                    App.Pages = H(0xE9DCC7); App.Line = H(0xE2D0B7);
                    App.Hover = H(0xF1E4D2); App.Pressed = H(0xE9D6C3);
                    App.Text = H(0x2A1D19); App.TextDim = H(0x66544B); App.Input = H(0xFFFCF6);
                    break;
                case "Фирменная":
                    App.Panel = H(0xFBF5EA); App.Bar = H(0xC8202A); App.Back = H(0xEFE7DB);
                    App.Pages = H(0xE9DCC7); App.Line = H(0xE2D0B7);
                    App.Hover = H(0xB01C25); App.Pressed = H(0x8F1219);
                    App.Text = H(0x2A1D19); App.TextDim = H(0x66544B); App.Input = H(0xFFFCF6);
                    break;
                case "Светлая":    // светло-серый + белый
                    App.Panel = H(0xF3F3F3); App.Bar = H(0xF9F9F9); App.Back = H(0xE6E6E6);
                    // Every case except «Песочная» and «Фирменная» reuses the panel colour for the
                    // pages.
                    App.Pages = App.Panel; App.Line = H(0xE0E0E0);
                    App.Hover = H(0xE8E8E8); App.Pressed = H(0xDFDFDF);
                    App.Text = H(0x1B1B1B); App.TextDim = H(0x5F5F5F); App.Input = H(0xFFFFFF);
                    break;
                case "Серая":
                    App.Panel = H(0xDCDDE0); App.Bar = H(0xE4E5E8); App.Back = H(0xB8BBC1);
                    App.Pages = App.Panel; App.Line = H(0xC9CBCF);
                    App.Hover = H(0xD2D4D8); App.Pressed = H(0xC6C8CD);
                    App.Text = H(0x1B1C1E); App.TextDim = H(0x4B4D52); App.Input = H(0xF4F5F6);
                    break;
                case "Графитовая":
                    App.DarkTheme = true;
                    App.Panel = H(0x4D4D4D); App.Bar = H(0x424242); App.Back = H(0x282828);
                    App.Pages = App.Panel; App.Line = H(0x2E2E2E);
                    App.Hover = H(0x5A5A5A); App.Pressed = H(0x666666);
                    App.Text = H(0xEDEDED); App.TextDim = H(0xB4B4B4); App.Input = H(0x474747);
                    break;
                case "Тёмная":
                    App.DarkTheme = true;
                    App.Panel = H(0x202020); App.Bar = H(0x2B2B2B); App.Back = H(0x161616);
                    App.Pages = App.Panel; App.Line = H(0x3A3A3A);
                    App.Hover = H(0x3A3A3A); App.Pressed = H(0x323232);
                    App.Text = H(0xF2F2F2); App.TextDim = H(0xA9A9A9); App.Input = H(0x1E1E1E);
                    break;
                default:          // «Кремовая»
                    App.Panel = H(0xF2ECDF); App.Bar = H(0xF8F3E8); App.Back = H(0xE1D8C6);
                    App.Pages = App.Panel; App.Line = H(0xE0D6C3);
                    App.Hover = H(0xEAE2D2); App.Pressed = H(0xE2D9C6);
                    App.Text = H(0x2B261F); App.TextDim = H(0x6E6556); App.Input = H(0xFFFCF5);
                    break;
            }
        }


        /// <summary>
        /// This is also the accent of the two dark themes, because only «Песочная» and «Фирменная»
        /// get 0x8E1F3C.
        /// </summary>
        public static DColor SysAccent = DColor.FromArgb(0, 95, 184);

        public static DColor AccentOn      // на тёмном — светлее
        {
            // On a dark theme the default accent (0,95,184) becomes (114,167,215) through Lighten
            // with k = 0.45.
            get { return App.DarkTheme ? Lighten(App.Accent, 0.45f) : App.Accent; }
        }
        /// <summary>
        /// Moves each channel the fraction k of the way toward 255 and truncates the result. For
        /// example, R=0 gives 0 + (int)(255 × 0.45) = 114. A k between 0 and 1 keeps every channel
        /// within 0–255.
        /// </summary>
        private static DColor Lighten(DColor c, float k)
        {
            return DColor.FromArgb(c.R + (int)((255 - c.R) * k),
                                   c.G + (int)((255 - c.G) * k),
                                   c.B + (int)((255 - c.B) * k));
        }

        /// <summary>
        /// The names as the settings keep them and Apply compares them, in Russian in either
        /// language; the cards show them through Lng.T.
        /// </summary>
        public static readonly string[] Names = new string[] {
            "Песочная", "Фирменная", "Светлая", "Серая",
            "Графитовая", "Кремовая", "Тёмная" };
    }
}
