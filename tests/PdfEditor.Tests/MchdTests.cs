/*
 * Checks that Mchd.Read parses a power-of-attorney XML file written to a temporary folder into
 * stamp text, the representative's full name and the organisation's INN, and that Check compares
 * it against a Crypto.Cert. The same file is read twice: first with no signature beside it, then
 * after a .sig file is created. Read is repeated after the .sig file is written, so the signature
 * lookup is treated as happening while reading. At the end the file is overwritten with unrelated
 * XML, which Read must reject.
 */
using System;
using System.IO;
using PdfEditor;
using Xunit;

[Collection("settings")]
public class MchdTests
{
    [Fact]
    public void PowerOfAttorneyIsReadAndCheckedAgainstTheCertificate()
    {
        // A fresh folder per run keeps runs from sharing files, and the finally block removes it
        // with everything written inside.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The Cyrillic file name exercises a non-ASCII path through Read and ChangeExtension.
            string xml = Path.Combine(dir, "мчд.xml");
            File.WriteAllText(xml, "<?xml version=\"1.0\" encoding=\"utf-8\"?><Доверенность><Документ><Довер>" +
                "<СвДов НомДовер=\"77-2024/5\" ДатаВыдДовер=\"2024-01-15\" СрокДейст=\"2024-12-31\"/>" +
                "<СвДоверит><СвРосОрг НаимОрг=\"ООО Ромашка\" ИННЮЛ=\"7701234567\"/></СвДоверит>" +
                "<СвУпПред><Пред><СведФизЛ ИННФЛ=\"770100000001\" СНИЛС=\"123-456-789 00\">" +
                "<ФИО Фамилия=\"Иванов\" Имя=\"Иван\" Отчество=\"Иванович\"/></СведФизЛ></Пред></СвУпПред></Довер></Документ></Доверенность>");
            Mchd m = Mchd.Read(xml);
            // The stamp joins the number, the issue date and the end of validity, with the ISO
            // dates in the XML rewritten as day.month.year.
            Assert.Equal("Доверенность № 77-2024/5 от 15.01.2024, до 31.12.2024", m.StampText);
            Assert.Equal("Иванов Иван Иванович", m.RepFio);
            Assert.Equal("7701234567", m.OrgInn);
            // No file with the same base name and a .sig extension exists yet, so no signature
            // path is found.
            Assert.Null(m.SigPath);

            // Expired, issued to someone else, and no .sig beside it.
            var notes = m.Check(new Crypto.Cert { Owner = "Петров Пётр", Inn = "770100000001" });
            Assert.Equal(3, notes.Count);
            // Same person (ё read as е, no patronymic) and the signature file found: only the date remains.
            File.WriteAllText(Path.ChangeExtension(xml, ".sig"), "sig");
            m = Mchd.Read(xml);
            // The certificate's SNILS has digits only while the XML has dashes and a space, so the
            // match has to ignore separators.
            Assert.Single(m.Check(new Crypto.Cert { Owner = "ИВАНОВ ИВАН", Inn = "770100000001", Snils = "12345678900" }));

            // Well-formed XML without the expected elements must still make Read throw.
            File.WriteAllText(xml, "<a b=\"c\"/>");
            Assert.ThrowsAny<Exception>(() => Mchd.Read(xml));
        }
        finally { Directory.Delete(dir, true); }
    }
}
