/*
 * Three UI tests drive a live editor workspace through its public calls and, where needed, private
 * members reached by reflection. The first saves, reopens, restores from autosave, opens a damaged
 * file and feeds hand-off requests. The second imports a print job from a local HTTP server. The
 * third prints through two controllers: one that reuses a single Graphics, and a preview whose
 * printable area is narrowed. Each test runs inside a Dialogs scope, so message boxes are answered
 * and their text can be asserted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BaskiDiz.Shared;
using RaldaTix.Core;
using Xunit;
using static BaskiDiz.Tests.Support;

namespace BaskiDiz.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void SavedProjectOpensAgainAndAutosaveRecovers()
        {
            var folder = NewFolder();
            using (var dialogs = new Dialogs())
            using (var work = Work(folder))
            {
                var window = work.Windows[0];
                // One landscape and one portrait picture, each filled with a single colour, so
                // page centres can later be checked by colour.
                Add(window, Picture(folder, "a.png", 300, 200, Color.Red), Picture(folder, "b.png", 200, 300, Color.Blue));
                Click(window, "2 × A5 · Kapak");
                // The list's second entry is selected so that the free size and the 60 mm width
                // set below land on photos[1], which the check after reopening expects.
                All(window).OfType<ListBox>().Single().SelectedIndex = 1;
                Find<RadioButton>(window, UiLocale.Tr("Serbest boyut")).Checked = true;
                Box(window, "En · mm").Value = 60;
                var recovery = Path.Combine(folder, "session", "recovery.json");
                // Pump keeps the message loop running for up to 60 seconds until autosave writes
                // the recovery file. The fingerprint comparison then shows that it caught the last
                // edit.
                Pump(() => File.Exists(recovery));
                Assert.Equal(window.D.Fingerprint(), Codec.Read<Recovery>(File.ReadAllBytes(recovery)).document.Fingerprint());
                // Autosave alone does not clear Dirty; only the save below does.
                Assert.True(window.Dirty);

                Click(window, "Kaydet");
                // With no path yet, saving puts the project in the library folder under a file
                // name that begins with the document title.
                Assert.Equal(Workspace.LibraryFolder, Path.GetDirectoryName(window.ProjectPath));
                Assert.StartsWith(window.D.title, Path.GetFileName(window.ProjectPath));
                Assert.True(File.Exists(window.ProjectPath));
                Assert.False(window.Dirty);
                Assert.NotNull(Find<Label>(window, UiLocale.Tr("Kaydedildi")));

                var opened = work.New();
                // OpenProject returns a task that needs the message loop, so Wait pumps until it
                // completes and rethrows any failure.
                Wait(opened.OpenProject(window.ProjectPath));
                Assert.Equal(window.D.Fingerprint(), opened.D.Fingerprint());
                // The last argument is decimal places, so the width must be 60 mm to six places
                // after the round trip.
                Assert.Equal(60, opened.D.photos[1].frame.w, 6);

                // The session's Assets are copied into a separate folder so that the restored
                // workspace reads its images from there rather than from the live session.
                Directory.CreateDirectory(Path.Combine(folder, "restored", "Assets"));
                foreach (var file in Directory.GetFiles(Path.Combine(folder, "session", "Assets"))) File.Copy(file, Path.Combine(folder, "restored", "Assets", Path.GetFileName(file)));
                var restored = work.New(Path.Combine(folder, "restored"));
                Wait(restored.Restore(Codec.Read<Recovery>(File.ReadAllBytes(recovery))));
                Assert.Equal(2, restored.D.photos.Count);
                // Restoring keeps the saved project's path, so a later save goes back to the same
                // file.
                Assert.Equal(window.ProjectPath, restored.ProjectPath);

                var damaged = Path.Combine(folder, "bozuk.raldatix");
                // Plain text in a project file must fail to open.
                File.WriteAllText(damaged, "zip değil");
                var empty = work.New();
                Wait(empty.OpenProject(damaged));
                // Exactly one failure dialog, and the window stays empty.
                Assert.Single(dialogs.Seen, m => m.StartsWith("Proje açılamadı"));
                Assert.Empty(empty.D.photos);

                // A second launch hands projects on through OpenJobs, oldest first: an oversized
                // request is refused once and taken away, so the next one is opened.
                var requests = Path.Combine(Program.Root, "OpenJobs"); Directory.CreateDirectory(requests);
                var oversized = Path.Combine(requests, Guid.NewGuid() + ".txt"); var next = Path.Combine(requests, Guid.NewGuid() + ".txt");
                // 40 KiB of text, backdated a minute so that it sorts before the real request.
                File.WriteAllText(oversized, new string('a', 40 * 1024)); File.SetLastWriteTimeUtc(oversized, DateTime.UtcNow.AddMinutes(-1));
                File.WriteAllText(next, window.ProjectPath);
                var scan = typeof(Workspace).GetMethod("Scan", BindingFlags.Instance | BindingFlags.NonPublic);
                // Scan is non-public and returns a Task; two passes let both requests be handled.
                for (var i = 0; i < 2; i++) Wait((Task)scan.Invoke(work, null));
                Assert.Single(dialogs.Seen, m => m.EndsWith("Proje yolu çok uzun."));
                // Both request files are gone afterwards, including the refused one.
                Assert.Empty(Directory.GetFiles(requests));

                // A snapshot is iterated, so the loop still holds if finishing a window changes
                // Windows. Once every window is finished, the session folder must be removed.
                foreach (var editor in work.Windows.ToArray()) editor.FinishUiCheck();
                Assert.False(Directory.Exists(Path.Combine(folder, "session")));
            }
        }

        [Fact]
        public void ImportJobDownloadsTheOriginalsAndNamesWhatFailed()
        {
            var folder = NewFolder();
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so HttpListener can take the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            // Responses are keyed by URL path. "/sayfa" is HTML, so it downloads but is not a
            // photo.
            var files = new Dictionary<string, byte[]>
            {
                ["/a.png"] = File.ReadAllBytes(Picture(folder, "a.png", 40, 30, Color.Red)),
                ["/b.png"] = File.ReadAllBytes(Picture(folder, "b.png", 30, 40, Color.Blue)),
                ["/sayfa"] = System.Text.Encoding.UTF8.GetBytes("<html><body>web sayfası</body></html>")
            };
            using (var server = new HttpListener())
            using (var dialogs = new Dialogs())
            using (var work = Work(folder))
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/"); server.Start();
                // A background loop answers each request with the bytes for its path until the
                // listener stops.
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        var context = server.GetContext();
                        var body = files[context.Request.Url.AbsolutePath];
                        context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
                    }
                });
                var window = work.Windows[0];
                PhotoRequest Original(string path, string title) => new PhotoRequest { url = "http://127.0.0.1:" + port + path, quality = "original", title = title };
                // Four requests: two images, an HTML page, and one with only preview data and no
                // url.
                var job = new PrintJob { paper = "A5", count = 2, photos = { Original("/a.png", "Kırmızı"), Original("/sayfa", "Sayfa"), Original("/b.png", "Mavi"), new PhotoRequest { preview = "data:image/png;base64,iVBORw0KGgo=", title = "Önizleme" } } };
                Wait(window.ImportJob(job, false));
                // Only the two images are imported, in request order and with their titles.
                Assert.Equal(new[] { "Kırmızı", "Mavi" }, window.D.photos.Select(p => p.title));
                Assert.Equal("A5", window.D.settings.paper);
                Assert.Equal(2, window.D.settings.count);
                // Both failures are reported by name in dialogs: the HTML page as not a supported
                // photo, and the one image without an original address.
                Assert.Contains("Sayfa: Dosya desteklenen bir fotoğraf değil", dialogs.All);
                Assert.Contains("1 görselin asıl adresi yok", dialogs.All);
                window.FinishUiCheck();
            }
        }

        [Fact]
        public void PrintDrawsEveryPageAndStopsWhatDoesNotFitThePrinter()
        {
            var folder = NewFolder();
            using (var dialogs = new Dialogs())
            using (var work = Work(folder))
            {
                var window = work.Windows[0];
                Add(window, Picture(folder, "a.png", 300, 200, Color.Red), Picture(folder, "b.png", 200, 300, Color.Blue));
                // With the "Tek" layout, two photos give two pages, as asserted below.
                Click(window, "Tek");
                // The scan look is turned on for the blue photo only.
                window.D.photos[1].scanEnhance = true;
                string stopped = null;
                var pages = PrintOnOneGraphics(window, message => stopped = message);
                // Null means the stop callback was never called.
                Assert.Null(stopped);
                Assert.Equal(2, pages.Count);
                Assert.Equal(Color.Red.ToArgb(), pages[0].GetPixel(pages[0].Width / 2, pages[0].Height / 2).ToArgb());
                // The scan look turns the blue page grey.
                var grey = pages[1].GetPixel(pages[1].Width / 2, pages[1].Height / 2);
                Assert.True(grey.R == grey.G && grey.G == grey.B);

                // A landscape sheet is turned onto the upright page, the second page as the first:
                // the sheet's top half, where the fifth photo stands, is the page's right half.
                Add(window, Picture(folder, "c.png", 300, 200, Color.Yellow), Picture(folder, "d.png", 300, 200, Color.Yellow), Picture(folder, "e.png", 300, 200, Color.Green));
                // Five photos at four to a sheet make two pages.
                Click(window, "4 eşit fotoğraf");
                Find<CheckBox>(window, UiLocale.Tr("Yatay")).Checked = true;
                pages = PrintOnOneGraphics(window, message => stopped = message);
                Assert.Equal(2, pages.Count);
                // Width * 5 / 6 samples the page's right half at mid-height, where the fifth photo
                // is expected to land.
                Assert.Equal(Color.Green.ToArgb(), pages[1].GetPixel(pages[1].Width * 5 / 6, pages[1].Height / 2).ToArgb());

                // A printer whose printable area keeps 30 mm from each edge cannot take a row of
                // two ID boxes at their size.
                Find<CheckBox>(window, UiLocale.Tr("Yatay")).Checked = false;
                Click(window, "Kimlik · 1:1");
                // A zero margin leaves only the printer's own limit to decide whether the boxes
                // fit.
                Box(window, "Kenar · mm").Value = 0;
                var preview = new PreviewPrintController();
                using (var document = window.PrintDocument(message => stopped = message))
                {
                    // printableArea is private, so it is set by reflection. Units are hundredths
                    // of an inch: 30 mm is 30 / 25.4 * 100 ≈ 118.1, 827 × 1169 is A4, and 236.2
                    // removes both edges.
                    document.QueryPageSettings += (_, e) => typeof(System.Drawing.Printing.PageSettings).GetField("printableArea", BindingFlags.Instance | BindingFlags.NonPublic)
                        .SetValue(e.PageSettings, new RectangleF(118.1f, 118.1f, 827 - 236.2f, 1169 - 236.2f));
                    document.PrintController = preview;
                    document.Print();
                }
                Assert.StartsWith("Seçili düzen yazıcının basılabilir alanına sığmıyor.", stopped);
                // Nothing is drawn: the first box's centre is not red.
                foreach (var page in preview.GetPreviewPageInfo())
                    using (var image = new Bitmap(page.Image))
                        Assert.NotEqual(Color.Red.ToArgb(), image.GetPixel(image.Width * 60 / 210, image.Height / 2).ToArgb());
                // The refusal reaches the stop callback only; no message box is shown.
                Assert.Empty(dialogs.Seen);
                window.FinishUiCheck();
            }
        }

        /// <summary>
        /// Prints the way Mono's printer does, handing every page the same graphics, and keeps a
        /// copy of each page at 100 pixels an inch.
        /// </summary>
        static List<Bitmap> PrintOnOneGraphics(Editor window, Action<string> stop)
        {
            var controller = new OneGraphics();
            using (var document = window.PrintDocument(stop)) { document.PrintController = controller; document.Print(); }
            return controller.Pages;
        }

        /// <summary>
        /// On the first page it creates one bitmap the size of PageBounds at 100 dpi, so a
        /// hundredth of an inch is one pixel. Every page reuses that Graphics after clearing it
        /// white. OnEndPage clones the sheet, so each stored page is a separate image that later
        /// pages do not overwrite.
        /// </summary>
        sealed class OneGraphics : PrintController
        {
            Bitmap sheet; Graphics graphics;
            internal readonly List<Bitmap> Pages = new List<Bitmap>();
            public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
            {
                if (graphics == null) { sheet = new Bitmap(e.PageBounds.Width, e.PageBounds.Height); sheet.SetResolution(100, 100); graphics = Graphics.FromImage(sheet); }
                graphics.Clear(Color.White);
                return graphics;
            }
            public override void OnEndPage(PrintDocument document, PrintPageEventArgs e) => Pages.Add((Bitmap)sheet.Clone());
        }
    }
}
