/*
 * Covers the ini file in App.DataDir that Cfg writes, switching the interface language through
 * Lng, and theme palettes with their fallback. Tests that change the language or theme put them
 * back in finally, so later tests see the Russian names and the default theme.
 */
using System.Drawing;
using System.IO;
using PdfEditor;
using Xunit;

[Collection("settings")]
public class SettingsTests
{
    [Fact]
    public void SettingIsWrittenToTheIniAndReadBack()
    {
        Cfg.Set("ПанельСправа", "1");
        // Assumes the data folder holds exactly one ini file.
        string ini = Directory.GetFiles(App.DataDir, "*.ini")[0];
        Assert.Contains("ПанельСправа=1", File.ReadAllText(ini));
        // The hand-written file has a comment, spaces around '=', a line with no '=', and a value
        // that contains '='.
        File.WriteAllText(ini, "; comment\r\nПанельСправа = 0\r\nno equals sign\r\nКлюч=a=b\r\n");
        Cfg.Load();
        // After Load, keys and values are trimmed and split at the first '='. A line without '='
        // is dropped.
        Assert.Equal("0", Cfg.Get("ПанельСправа", "?"));
        Assert.Equal("a=b", Cfg.Get("Ключ", "?"));
        Assert.False(Cfg.Has("no equals sign"));
    }

    [Fact]
    public void LanguageSwitchTranslatesTheInterface()
    {
        try
        {
            Cfg.Set("Язык", "en");
            Lng.Init();
            Assert.Equal("Cancel", Lng.T("Отмена"));
            // Leading spaces and the newline around a key stay in the translation.
            Assert.Equal("  Cancel\n", Lng.T("  Отмена\n"));
            // a key's spaces stay in its English, and the counted word forms are translated
            Assert.Equal("Total: 3 documents on 6 sheets", Lng.T("Всего: ") + 3 + " " + Lng.T("документа") + Lng.T(" на ") + 6 + " " + Lng.T("листах"));
            Assert.Equal("Delete page", Lng.T("Удалить ") + Lng.T("страницу"));
            // a program started in English: the theme a card names and saves gets its own palette
            typeof(Theme).TypeInitializer.Invoke(null, null);
            Theme.Apply(Theme.Names[2]);
            Assert.Equal(Color.FromArgb(0xF3, 0xF3, 0xF3), App.Panel);
            Cfg.Set("Язык", "ru");
            Lng.Init();
            Assert.Equal("Отмена", Lng.T("Отмена"));
        }
        finally { Lng.En = false; typeof(Theme).TypeInitializer.Invoke(null, null); }
    }

    [Fact]
    public void ThemeSetsItsPaletteAndUnknownNamesFallBack()
    {
        Theme.Apply("Тёмная");
        Assert.True(App.DarkTheme);
        Assert.Equal(0xF2, App.Text.R);
        // An unknown name falls back to the light theme "Песочная".
        Theme.Apply("нет такой");
        Assert.False(App.DarkTheme);
        Assert.Equal("Песочная", App.ThemeName);
    }
}
