/*
 * Two tests. The first checks that DocumentScanner.Enhance turns a low-contrast synthetic page
 * into pure white and black without changing the source bitmap. The second checks that
 * WhatsAppTransfer.ReadClipboard copies only image files from a file-drop list into a new folder
 * and returns nothing for plain text, and that a WhatsAppTransfer can be built and disposed on a
 * live workspace.
 */
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static BaskiDiz.Tests.Support;

namespace BaskiDiz.Tests
{
    public class TransferTests
    {
        [Fact]
        public void ScanLookStretchesALowContrastPageToBlackOnWhite()
        {
            using (var page = new Bitmap(200, 100))
            {
                using (var g = Graphics.FromImage(page))
                {
                    g.Clear(Color.FromArgb(150, 140, 130));
                    // A darker band spanning x 20–179 and y 40–49. (5,5) samples the background
                    // and (100,45) samples the band.
                    g.FillRectangle(new SolidBrush(Color.FromArgb(110, 105, 100)), 20, 40, 160, 10);
                }
                using (var scanned = DocumentScanner.Enhance(page))
                {
                    Assert.Equal(page.Size, scanned.Size);
                    Assert.Equal(Color.White.ToArgb(), scanned.GetPixel(5, 5).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), scanned.GetPixel(100, 45).ToArgb());
                    // The source stays as it was.
                    Assert.Equal(Color.FromArgb(150, 140, 130).ToArgb(), page.GetPixel(5, 5).ToArgb());
                }
            }
        }

        [Fact]
        public void CopiedPhotosBecomeFilesInAFreshFolder()
        {
            var source = NewFolder();
            // The bytes are PNG despite the .jpg name; the byte comparison below shows the file is
            // copied, not re-encoded.
            var photo = Picture(source, "foto.jpg", 20, 10, Color.Green);
            var note = Path.Combine(source, "not.txt");
            File.WriteAllText(note, "metin");

            // "aktarim" does not exist yet, so ReadClipboard has to create it.
            var folder = Path.Combine(NewFolder(), "aktarim");
            Clipboard.SetFileDropList(new StringCollection { photo, note });
            var files = WhatsAppTransfer.ReadClipboard(folder);
            // The text note is skipped; only the photo comes back, under its own name.
            Assert.Equal(new[] { Path.Combine(folder, "foto.jpg") }, files);
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(files[0]));

            // Mono's X11 clipboard hands back no image, so the PNG branch is not reached here.
            Clipboard.SetText("yalnız metin");
            Assert.Empty(WhatsAppTransfer.ReadClipboard(Path.Combine(folder, "3")));

            // Mono has no user32 hot key: the transfer stays off and the program goes on.
            using (var work = Work(NewFolder())) new WhatsAppTransfer(work).Dispose();
        }
    }
}
