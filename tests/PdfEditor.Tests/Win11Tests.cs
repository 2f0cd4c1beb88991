/*
 * Checks tool colours, icon glyph choice and glyph drawing. ToolColor matches a title, or part of
 * one, in either language to a tool group and returns that group's colour in the current theme.
 * ToolColorFor gives the dark or light variant directly. Pick chooses between two glyphs by
 * App.IconFont, and Glyph draws one glyph as a bitmap. Language and theme are reset in finally.
 */
using System;
using System.Drawing;
using PdfEditor;
using Xunit;

[Collection("settings")]
public class Win11Tests
{
    [Fact]
    public void ToolColourFollowsTheToolsGroupInBothLanguagesAndThemes()
    {
        try
        {
            Theme.Apply("Песочная");
            Color pages = Win11.ToolColor("Извлечь страницы");
            // A menu passes a piece of the title; another tool of the same group gets the same colour.
            Assert.Equal(pages, Win11.ToolColor("извлечь"));
            Assert.Equal(pages, Win11.ToolColor("Нумерация страниц"));
            Assert.NotEqual(pages, Win11.ToolColor("Редактировать PDF"));
            // «Подпись картинкой» is a signature tool, not «картинками» of the save group.
            Assert.Equal(Win11.ToolColor("Проверить подписи"), Win11.ToolColor("Подпись картинкой"));
            Assert.NotEqual(Win11.ToolColor("Сохранить картинками"), Win11.ToolColor("Подпись картинкой"));
            Lng.En = true;
            // The English title of the same tool, with Lng.En set directly rather than through
            // Cfg.
            Assert.Equal(pages, Win11.ToolColor(Lng.T("Извлечь страницы")));
            Lng.En = false;
            // A title that is in no group gets the plain text colour.
            Assert.Equal(App.Text, Win11.ToolColor("Обратный порядок"));

            Color dark = Win11.ToolColorFor("Редактировать PDF", true);
            // The dark variant is brighter, so it stands out on a dark background.
            Assert.True(dark.GetBrightness() > Win11.ToolColorFor("Редактировать PDF", false).GetBrightness());
            Theme.Apply("Тёмная");
            // Once the dark theme is applied, ToolColor returns exactly the dark variant.
            Assert.Equal(dark, Win11.ToolColor("Редактировать PDF"));
        }
        finally { Lng.En = false; Theme.Apply("Песочная"); }
    }

    [Fact]
    public void PickTakesTheWindows11GlyphOnlyWithItsFont()
    {
        // Saved because Init changes App.IconFont and other tests rely on it.
        string font = App.IconFont;
        try
        {
            // This machine has no Windows icon fonts and no dwmapi: nothing throws, the older glyph is taken.
            Win11.Init();
            Win11.StyleWindow(IntPtr.Zero);
            Assert.Null(App.IconFont);
            Assert.Equal("\uE710", Win11.Pick("\uF683", "\uE710"));
            App.IconFont = "Segoe Fluent Icons";
            // Only the first font name gives the first glyph; the other name still gives the
            // second.
            Assert.Equal("\uF683", Win11.Pick("\uF683", "\uE710"));
            App.IconFont = "Segoe MDL2 Assets";
            Assert.Equal("\uE710", Win11.Pick("\uF683", "\uE710"));
        }
        finally { App.IconFont = font; }
    }

    [Fact]
    public void GlyphIsDrawnInTheAskedColourAndMirrored()
    {
        Color c = Color.FromArgb(200, 30, 40);
        using (Bitmap g = Win11.Glyph("\uE7AD", c))
        using (Bitmap m = Win11.GlyphMirror("\uE7AD", c))
        {
            int solid = 0;
            for (int y = 0; y < g.Height; y++)
                for (int x = 0; x < g.Width; x++)
                {
                    Color p = g.GetPixel(x, y);
                    // Fully opaque pixels must be exactly the requested colour; partly transparent
                    // edge pixels are exempt.
                    if (p.A == 255) { solid++; Assert.Equal(c.ToArgb(), p.ToArgb()); }
                    // Column x of the glyph must equal column Width - 1 - x of the mirror, so the
                    // first column matches the last.
                    Assert.Equal(p.ToArgb(), m.GetPixel(g.Width - 1 - x, y).ToArgb());
                }
            Assert.True(solid > 0);
        }
        // With no text, Glyph returns null instead of a bitmap.
        Assert.Null(Win11.Glyph(null, c));
    }
}
