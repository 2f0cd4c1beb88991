/*
 * Checks SigStore's path from a scanned signature to stored files. FromScan crops the scan to the
 * ink and makes the paper transparent. Save writes a PNG named after the caption without
 * overwriting, and All lists the files newest first. The test deletes both files because the store
 * is shared.
 */
using System.Drawing;
using System.IO;
using PdfEditor;
using Xunit;

[Collection("settings")]
public class SigStoreTests
{
    [Fact]
    public void ScannedSignatureIsCleanedCroppedAndStoredWithoutOverwriting()
    {
        Bitmap sig;
        using (Bitmap scan = new Bitmap(300, 200))
        {
            using (Graphics g = Graphics.FromImage(scan))
            {
                g.Clear(Color.FromArgb(235, 232, 225));                 // greyish paper
                // A stroke 100 x 40 px from (100,80) to (200,120), 5 px wide. With a 4 px margin
                // on each side, the crop is about 113 x 53 px at most.
                using (Pen p = new Pen(Color.FromArgb(20, 30, 120), 5)) g.DrawLine(p, 100, 80, 200, 120);
            }
            sig = SigStore.FromScan(scan);
        }
        using (sig)
        {
            // Cropped to the stroke with a 4 px margin; the paper is transparent, the ink is not.
            Assert.InRange(sig.Width, 100, 115);
            Assert.InRange(sig.Height, 40, 55);
            // The line runs from top left to bottom right, so a pixel near the bottom left corner
            // is paper.
            Assert.Equal(0, sig.GetPixel(1, sig.Height - 2).A);
            Assert.True(sig.GetPixel(sig.Width / 2, sig.Height / 2).A > 200);

            string a = SigStore.Save(sig, "Иванов/подпись");
            string b = SigStore.Save(sig, "Иванов/подпись");
            // The slash becomes an underscore; the second save adds " 2" rather than replacing the
            // first file.
            Assert.Equal("Иванов_подпись.png", Path.GetFileName(a));
            Assert.Equal("Иванов_подпись 2.png", Path.GetFileName(b));
            // Backdating the first file makes the second the newest, so All lists it first.
            File.SetLastWriteTime(a, System.DateTime.Now.AddMinutes(-5));
            Assert.Equal(b, SigStore.All()[0]);
            using (Bitmap back = SigStore.Load(a)) Assert.Equal(sig.Size, back.Size);
            File.Delete(a); File.Delete(b);
        }
    }
}
