using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PdfEditor;
using Xunit;

// Electronic signature through CryptoAPI, which off Windows is the stand-in from stubs/ (over
// OpenSSL): the certificate and PFX are made here with openssl, and openssl checks what is signed.
public partial class MainFormTests
{
    static void Openssl(string args)
    {
        var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true });
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    // A key and self-signed certificate (cert.pem), as a PFX under the password; the personal store
    // is a folder of its own, holding the PFX only when the password is empty.
    string Certificate(string password)
    {
        string my = Path.Combine(dir, "MY");
        Directory.CreateDirectory(my);
        Environment.SetEnvironmentVariable("CRYPT32_MY_DIR", my);
        Openssl("req -x509 -newkey rsa:2048 -nodes -days 30 -utf8 -subj \"/CN=Иванов Иван/O=ООО Ромашка\" -keyout \"" + dir + "/key.pem\" -out \"" + dir + "/cert.pem\"");
        string pfx = Path.Combine(password == "" ? my : dir, "me.pfx");
        Openssl("pkcs12 -export -inkey \"" + dir + "/key.pem\" -in \"" + dir + "/cert.pem\" -passout pass:" + password + " -out \"" + pfx + "\"");
        return pfx;
    }

    void OpensslVerifies(string sig, string content)
    {
        Openssl("cms -verify -binary -inform DER -in \"" + sig + "\" -content \"" + content + "\" -CAfile \"" + dir + "/cert.pem\" -out /dev/null");
    }

    // What Check signatures shows for the open document.
    string CheckSignatures()
    {
        string text = null;
        Dialogs(d => { text = All(d).OfType<RichTextBox>().First().Text; d.Close(); });
        Call("SigCheck");
        return text;
    }

    // The sign dialog signs with the certificate it lists first; with none it can only be cancelled.
    static void SignWithFirst(Form d)
    {
        if (d.AcceptButton is Button b && b.Enabled) b.PerformClick();
        else d.DialogResult = DialogResult.Cancel;
    }

    [Fact]
    public void SignedDocumentAndItsSigAreValidForOpensslAndForTheCheckUntilTheFileChanges()
    {
        Certificate("");
        Cfg.Set("ПодписьВид", "both"); Cfg.Set("ПодписьШтамп", "1"); Cfg.Set("ПодписьМесто", "1");
        string p = Write(TextPdf((72, 700, "Pay 100 roubles")));
        Start(p);
        // The sign dialog, the save dialog with the name it offers, the report.
        Dialogs(SignWithFirst, Accept, Answer(DialogResult.OK));
        Call("SignStart");
        string signed = Path.Combine(dir, "doc" + Lng.T(" (подписан)") + ".pdf");
        Assert.Equal(signed, Doc.Path);
        OpensslVerifies(signed + ".sig", signed);
        // The embedded one: the bytes of its ByteRange against the DER in /Contents.
        string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(signed));
        Match m = Regex.Match(pdf, @"/ByteRange \[(\d+) (\d+) (\d+) (\d+)\] /Contents <([0-9A-F]+)");
        int[] br = Enumerable.Range(1, 4).Select(i => int.Parse(m.Groups[i].Value)).ToArray();
        File.WriteAllText(Path.Combine(dir, "range"), pdf.Substring(br[0], br[1]) + pdf.Substring(br[2], br[3]), Encoding.GetEncoding(28591));
        byte[] der = Enumerable.Range(0, m.Groups[5].Value.Length / 2).Select(i => Convert.ToByte(m.Groups[5].Value.Substring(2 * i, 2), 16)).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "embedded.p7s"), der.Take(4 + (der[2] << 8 | der[3])).ToArray());
        OpensslVerifies(Path.Combine(dir, "embedded.p7s"), Path.Combine(dir, "range"));

        string ok = CheckSignatures(), good = Lng.T("✔ Подпись верна — документ не изменён после подписания");
        Assert.Equal(2, Regex.Matches(ok, Regex.Escape(good)).Count);
        Assert.Contains(Lng.T("Подписал: ") + "Иванов Иван · ООО Ромашка", ok);

        // The amount changed after signing: neither signature matches any more.
        string changed = Path.Combine(dir, "changed.pdf");
        File.WriteAllText(changed, pdf.Replace("Pay 100", "Pay 900"), Encoding.GetEncoding(28591));
        File.Copy(signed + ".sig", changed + ".sig");
        f.OpenFile(changed);
        string bad = CheckSignatures();
        Assert.Equal(2, Regex.Matches(bad, Regex.Escape(Lng.T("подпись НЕ совпадает с документом — после подписания файл изменён"))).Count);
        Assert.DoesNotContain(good, bad);
    }

    [Fact]
    public void SignSeveralFilesSignsEachWithItsSig()
    {
        Certificate("");
        Cfg.Set("ПодписьВид", "both"); Cfg.Set("ПодписьШтамп", "0");
        string[] files = { Write(TextPdf((72, 700, "One")), "one.pdf"), Write(TextPdf((72, 700, "Two")), "two.pdf") };
        Start();
        Dialogs(SignWithFirst, Answer(DialogResult.OK));
        Call("SignFilesBatch", files, true);
        foreach (string name in new[] { "one", "two" })
        {
            string signed = Path.Combine(dir, name + Lng.T(" (подписан)") + ".pdf");
            OpensslVerifies(signed + ".sig", signed);
        }
    }

    [Fact]
    public void WithoutACertificateOrWithAWrongPfxPasswordTheSignDialogSaysSoAndCannotSign()
    {
        string pfx = Certificate("secret");
        Start(Write(TextPdf((72, 700, "Text"))));
        string none = Lng.T("Сертификатов с ключом нет. Вставьте носитель (Рутокен, флешку) и установите сертификат через «КриптоПро CSP» → «Сервис» → «Просмотреть сертификаты в контейнере» → «Установить».");
        foreach (string test in new[] { null, pfx + ";wrong" })
        {
            Environment.SetEnvironmentVariable("CPDF_TEST_PFX", test);
            bool said = false, canSign = true;
            Dialogs(d => { said = All(d).Any(c => c.Text == none); canSign = ((Button)d.AcceptButton).Enabled; d.DialogResult = DialogResult.Cancel; });
            try { Call("SignStart"); }
            finally { Environment.SetEnvironmentVariable("CPDF_TEST_PFX", null); }
            Assert.True(said);
            Assert.False(canSign);
        }
    }
}
