/*
 * Drives the Editor window the way a user would, through its buttons, fields, context menu and
 * canvas mouse events, and checks `window.D` after each step. Each test makes coloured pictures in
 * a fresh folder and opens a workspace with `Work`. `Dialogs` records every message box, and
 * `FinishUiCheck` closes the run. The canvas helpers map page coordinates to canvas pixels, so a
 * drawn pixel or a drag point can be tied to a frame on the page.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RaldaTix.Core;
using Xunit;
using static BaskiDiz.Tests.Support;

namespace BaskiDiz.Tests
{
    public class EditorTests
    {
        /// <summary>
        /// Returns the rendered colour at the centre of `frame`. The page is scaled to fit the
        /// canvas less 16 pixels on each side and then centred. For example, a 632×432 canvas and a
        /// 300×200 page give min(600/300, 400/200) = 2 and an x offset of (632−600)/2 = 16. A frame
        /// at x 10 with width 20 then has its centre at 16 + 20·2 = 56.
        /// </summary>
        static Color CanvasPixel(Editor window, Frame frame)
        {
            // Single throws unless the window holds exactly one Canvas.
            var canvas = All(window).OfType<Canvas>().Single();
            using (var image = new Bitmap(canvas.Width, canvas.Height))
            {
                // DrawToBitmap renders the control into the bitmap, so the pixel does not depend
                // on what is on screen.
                canvas.DrawToBitmap(image, new Rectangle(Point.Empty, canvas.Size));
                var scale = Math.Min((canvas.Width - 32) / window.D.settings.Width, (canvas.Height - 32) / window.D.settings.Height);
                var x = (canvas.Width - window.D.settings.Width * scale) / 2 + (frame.x + frame.w / 2) * scale;
                var y = (canvas.Height - window.D.settings.Height * scale) / 2 + (frame.y + frame.h / 2) * scale;
                // The pixel position is truncated to whole pixels.
                return image.GetPixel((int)x, (int)y);
            }
        }

        [Fact]
        public void PastedPhotosAreAddedOrderedRemovedAndDrawn()
        {
            var folder = NewFolder();
            var red = Picture(folder, "kirmizi.png", 300, 200, Color.Red);
            var blue = Picture(folder, "mavi.png", 200, 300, Color.Blue);
            var broken = Path.Combine(folder, "bozuk.jpg");
            // The file has a .jpg extension but holds text, so the paste has to refuse it by its
            // content; its name is then expected in a dialog.
            File.WriteAllText(broken, "<html>not a photo</html>");
            using (var dialogs = new Dialogs())
            using (var work = Work(folder))
            {
                var window = work.Windows[0];
                // The broken file sits between the two good ones, so the result shows it is
                // skipped while the order of the rest is kept.
                Clipboard.SetFileDropList(new StringCollection { red, broken, blue });
                Click(window, "Yapıştır · Ctrl+V");
                // Pump waits until a dialog has been shown before the photos are checked.
                Pump(() => dialogs.Seen.Count > 0);
                Assert.Equal(new[] { "kirmizi", "mavi" }, window.D.photos.Select(p => p.title));
                Assert.Contains("bozuk.jpg", dialogs.All);
                // The list shows 1-based positions with the file names without their extensions.
                Assert.Equal(new object[] { "1. kirmizi", "2. mavi" }, All(window).OfType<ListBox>().Single().Items.Cast<object>());
                var s = window.D.settings; var cell = BaskiDiz.Shared.Layout.Cells(s.Width, s.Height, s.margin, s.gap, s.count, 2)[0];
                // The red photo is first, so the centre of the first layout cell must be drawn
                // pure red.
                Assert.Equal(Color.Red.ToArgb(), CanvasPixel(window, new Frame(cell.X, cell.Y, cell.Width, cell.Height)).ToArgb());

                // Down moves the first photo to second place and Up moves it back. Kaldır then
                // removes kirmizi, leaving only mavi.
                window.D.selected = 0;
                Click(window, "↓ Aşağı");
                Assert.Equal(new[] { "mavi", "kirmizi" }, window.D.photos.Select(p => p.title));
                Click(window, "↑ Yukarı");
                Click(window, "Kaldır");
                Assert.Equal(new[] { "mavi" }, window.D.photos.Select(p => p.title));
                Click(window, "Geri al");
                Assert.Equal(2, window.D.photos.Count);
                // Temizle asks first; the Yes answer lets it clear every photo.
                dialogs.Answer = DialogResult.Yes;
                Click(window, "Temizle");
                Assert.Empty(window.D.photos);
                window.FinishUiCheck();
            }
        }
    
        [Fact]
        public void LayoutChoicesChangeThePageAndRefusedOnesLeaveIt()
        {
            var folder = NewFolder();
            using (var dialogs = new Dialogs())
            using (var work = Work(folder))
            {
                var window = work.Windows[0];
                // The three pictures have width-to-height ratios 2, .5 and 1, the same values
                // checked after Boş alan.
                Add(window, Picture(folder, "a.png", 400, 200, Color.Red), Picture(folder, "b.png", 200, 400, Color.Green), Picture(folder, "c.png", 300, 300, Color.Blue));
                Click(window, "Cüzdan · 9’lu");
                Assert.Equal(9, window.D.settings.count);
                // The current layout button carries a ✓ in its text.
                Assert.NotNull(Find<Button>(window, UiLocale.Tr("Cüzdan · 9’lu ✓")));
                Click(window, "Tek");
                Assert.Equal(1, window.D.settings.count);
                // With one photo per page, the three photos fill three pages, and Sonraki moves
                // from page 0 to page 1.
                Click(window, "Sonraki ›");
                Assert.Equal(1, window.D.page);

                Click(window, "Otomatik · Tamamı görünsün");
                Assert.True(window.D.settings.automaticLayout);
                Click(window, "Boş alan");
                Assert.All(window.D.photos.Zip(new[] { 2.0, .5, 1 }, (p, ratio) => p.frame.w / p.frame.h - ratio), d => Assert.InRange(d, -.001, .001));

                Click(window, "Kimlik · 1:1");
                Assert.True(window.D.settings.equalSize && window.D.version == 2 && window.D.settings.CommonWidth == 85.6);
                // The fingerprint is taken before the refused Yerleştir, so an equal fingerprint
                // afterwards shows the refusal changed nothing.
                var before = window.D.Fingerprint();
                Click(window, "Yerleştir");
                Assert.Contains("Eşit ölçü modundaki fotoğraf kutuları aynı ölçüde olmalı.", dialogs.All);
                Assert.Equal(before, window.D.Fingerprint());

                // The paper-size list is found by its count of six items. Index 2 sets a common
                // height of 180, and index 5 lets the width box set the size, with 12.5 cm
                // becoming 125.
                var sizes = All(window).OfType<ComboBox>().Single(c => c.Items.Count == 6);
                sizes.SelectedIndex = 2;
                Assert.Equal(180, window.D.settings.CommonHeight);
                sizes.SelectedIndex = 5;
                Box(window, "En · cm").Value = 12.5m;
                Assert.Equal(125, window.D.settings.CommonWidth, 6);
                Find<RadioButton>(window, UiLocale.Tr("Doldur")).Checked = true;
                Assert.True(window.D.settings.cropToFill);

                Click(window, "4 eşit fotoğraf");
                Find<ComboBox>(window, "A4").SelectedIndex = 2;
                Box(window, "Kenar · mm").Value = 30;
                Box(window, "Ara · mm").Value = 20;
                // A 30 mm margin and a 20 mm gap leave no room for 36 photos. The count is refused
                // with a message, and both the setting and the box stay at 4.
                Box(window, "Sayfada en fazla (1–36)").Value = 36;
                Assert.Contains("Boşluklar kâğıt için çok büyük.", dialogs.All);
                Assert.Equal(4, window.D.settings.count);
                Assert.Equal(4m, Box(window, "Sayfada en fazla (1–36)").Value);

                // The refused count leaves the gap as the last change, so Geri al takes it back to
                // 3 and Yinele restores 20.
                Click(window, "Geri al");
                Assert.Equal(3, window.D.settings.gap);
                Click(window, "Yinele");
                Assert.Equal(20, window.D.settings.gap);
                window.FinishUiCheck();
            }
        }

        [Fact]
        public void TheCanvasMovesResizesZoomsAndTurnsTheSelectedPhoto()
        {
            var folder = NewFolder();
            using (var dialogs = new Dialogs())
            using (var work = Work(folder))
            {
                var window = work.Windows[0];
                Add(window, Picture(folder, "a.png", 300, 200, Color.Red));
                Click(window, "Tek");
                var canvas = All(window).OfType<Canvas>().Single();
                var s = window.D.settings;
                float scale = (float)Math.Min((canvas.Width - 32) / s.Width, (canvas.Height - 32) / s.Height);
                // Converts a page position into rounded canvas pixels, using the same
                // fit-and-centre scale as CanvasPixel.
                Point At(double x, double y) => new Point((int)Math.Round((canvas.Width - s.Width * scale) / 2 + x * scale), (int)Math.Round((canvas.Height - s.Height * scale) / 2 + y * scale));
                // A full left-button drag: press, one move straight to the target, then release.
                void Drag(Point from, Point to)
                {
                    Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
                    Raise(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
                    Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
                }
                var cell = BaskiDiz.Shared.Layout.Cells(s.Width, s.Height, s.margin, s.gap, 1, 1)[0];
                // With nothing selected, a press at page position 100,100, inside the only cell,
                // must select photo 0.
                window.D.selected = -1;
                Raise(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, At(100, 100).X, At(100, 100).Y, 0));
                Assert.Equal(0, window.D.selected);
                Raise(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, At(100, 100).X, At(100, 100).Y, 0));

                // The bottom-right handle (4) with Oranı koru halves the frame and keeps its ratio.
                Drag(At(cell.X + cell.Width, cell.Y + cell.Height), At(cell.X + cell.Width / 2, cell.Y + cell.Height / 2));
                var frame = window.D.photos[0].frame;
                Assert.InRange(frame.w, cell.Width / 2 - 1, cell.Width / 2 + 1);
                Assert.InRange(frame.w / frame.h, cell.Width / cell.Height - .01, cell.Width / cell.Height + .01);
                // Dragging from the frame centre by 20,10 page units moves the frame by about 20;
                // the range allows for pixel rounding.
                Drag(At(frame.x + frame.w / 2, frame.y + frame.h / 2), At(frame.x + frame.w / 2 + 20, frame.y + frame.h / 2 + 10));
                Assert.InRange(window.D.photos[0].frame.x - frame.x, 19, 21);
                // The position label shows the frame's rounded x and y.
                Assert.Equal(UiLocale.Tr("Konum: " + Math.Round(window.D.photos[0].frame.x) + ", " + Math.Round(window.D.photos[0].frame.y)), All(window).OfType<Label>().First(l => l.Text.StartsWith(UiLocale.Tr("Konum: "))).Text);

                var middle = At(window.D.photos[0].frame.x + 10, window.D.photos[0].frame.y + 10);
                // A wheel delta of 120 is one notch and raises the zoom from 1 to 1.1.
                Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, middle.X, middle.Y, 120));
                Assert.Equal(1.1, window.D.photos[0].zoom, 6);
                // The context menu is a private field, read by reflection. Its first two items
                // turn the photo once and switch on scanEnhance.
                var menu = (ContextMenuStrip)typeof(Editor).GetField("menu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(window);
                menu.Items[0].PerformClick(); menu.Items[1].PerformClick();
                Assert.True(window.D.photos[0].turns == 1 && window.D.photos[0].scanEnhance);
                Click(window, "Boyutu / konumu sıfırla");
                Assert.True(window.D.photos[0].frame == null && window.D.photos[0].zoom == 1);
                // None of the steps above may have shown a dialog.
                Assert.Empty(dialogs.Seen);
                window.FinishUiCheck();
            }
        }
}
}
