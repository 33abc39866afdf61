/*
 * Runs one editing window for a print layout of photos. Every edit goes through Change, which
 * works on a copy of the Document, clamps the selection and page, validates the copy, remembers
 * the old document in History and calls Sync. Sync writes the document back into every control
 * while the syncing flag is set, so the control events it fires are ignored by their handlers
 * instead of looping back into Change. Photos are copied into the session's Assets folder under
 * random names and decoded into previews kept by asset name. Boxes turns the settings into frames
 * in mm, which Render draws on screen through PixelRect and PrintDocument draws in millimetres,
 * both through DrawPhoto. A change restarts a short timer that writes recovery.json, while Save
 * records the document's fingerprint so that Dirty can tell on closing whether anything is
 * unsaved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using SkiaSharp;
using RaldaTix.Core;
using RaldaTix.Imaging;
using BaskiDiz.Shared;
using Path = System.IO.Path;
using SFile = System.IO.File;
using PageSettings = RaldaTix.Core.PageSettings;

namespace BaskiDiz {
    /// <summary>
    /// One editor window: its document, the photos' previews, the page canvas and the layout
    /// settings. Every change goes through Change, so it is remembered, validated, redrawn and
    /// autosaved into the window's session folder.
    /// </summary>
    sealed class Editor : Form {
        /// <summary>
        /// LeftWidth and RightWidth are the side panels' pixel widths, and SectionWidth is the
        /// width at which labels wrap. MaxPhotos caps AddPhotos. DownloadLimit is 20 × 1024 × 1024
        /// = 20,971,520 bytes, checked against both the Content-Length header and the bytes
        /// actually read.
        /// </summary>
        const int LeftWidth = 190, RightWidth = 300, SectionWidth = 250, MaxPhotos = 100, DownloadLimit = 20 * 1024 * 1024;
        /// <summary>
        /// The order matters: the paper box's index is read back as Papers[index], and Sync finds
        /// the index with Array.IndexOf. A paper setting missing from this list gives -1, which
        /// leaves the box with no selection.
        /// </summary>
        static readonly string[] Papers = { "A3", "A4", "A5" };
        /// <summary>
        /// The common photo sizes in mm, in the order of the size list; the list's last entry is
        /// Özel ölçü.
        /// </summary>
        static readonly double[][] CommonSizes = { new[] { 100.0, 140 }, new[] { 100.0, 150 }, new[] { 130.0, 180 }, new[] { 90.0, 130 }, new[] { 60.0, 90 } };
        /// <summary>
        /// One client is shared by every window; the one-minute timeout applies to each request
        /// made in Download.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };

        readonly Workspace workspace;
        /// <summary>
        /// session holds recovery.json and the temporary paste folders and is deleted when the
        /// window closes. assets holds the photo files under GUID names.
        /// </summary>
        readonly string session, assets;
        /// <summary>
        /// D is replaced by Change, Step and Replace. Navigation alone (list selection, Turn, a
        /// click on the canvas) writes D.selected and D.page in place, which records no history and
        /// starts no autosave.
        /// </summary>
        public Document D;
        readonly History history = new History();
        public string ProjectPath;
        /// <summary>
        /// This is the fingerprint at creation, open, restore or the last save; Dirty compares the
        /// current document's fingerprint with it.
        /// </summary>
        string savedFingerprint;
        /// <summary>
        /// Previews by asset name. Removed photos keep theirs, so undo can bring them back.
        /// </summary>
        Dictionary<string, Photo> photos = new Dictionary<string, Photo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Busy is set while photos are added, a project is opened or restored, or a job prints. It
        /// makes closing refuse and CanStartImport false.
        /// </summary>
        public bool Busy { get; private set; }
        /// <summary>
        /// syncing is set while Sync or RefreshWorks write the controls. finishing skips the save
        /// question when FinishUiCheck closes the window. customSize keeps Özel ölçü chosen even
        /// when the entered size matches a common one. tabsMode records where the sections
        /// currently sit.
        /// </summary>
        bool syncing, finishing, customSize, tabsMode;
        /// <summary>
        /// Each change stops and restarts the timer, so a burst of changes is written once, 700 ms
        /// after the last. The Tick handler stops the timer before writing.
        /// </summary>
        readonly Timer autosave = new Timer { Interval = 700 };

        readonly Canvas canvas = new Canvas();
        readonly ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly ComboBox works = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        readonly Label status = new Label { AutoSize = true, Margin = new Padding(8, 9, 3, 3) };
        readonly Label pageLabel = new Label { AutoSize = true, Margin = new Padding(6, 9, 6, 3) };
        readonly Button undo, redo;
        readonly ComboBox paper = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        readonly CheckBox landscape = new CheckBox { Text = "Yatay", AutoSize = true };
        /// <summary>
        /// margin and gap are in mm and count is a number of cells. customWidth and customHeight
        /// are in cm with two decimals. frameWidth and frameHeight are the selected photo's box
        /// size in mm.
        /// </summary>
        readonly NumericUpDown margin, gap, count, customWidth, customHeight, frameWidth, frameHeight;
        /// <summary>
        /// Each entry holds a button, its untranslated label and a test of whether the settings
        /// match it. Sync rebuilds each label from the untranslated one every time, so the check
        /// mark never piles up.
        /// </summary>
        readonly List<Tuple<Button, string, Func<PageSettings, bool>>> templates = new List<Tuple<Button, string, Func<PageSettings, bool>>>();
        readonly RadioButton fill = new RadioButton { Text = "Doldur", AutoSize = true }, fitAll = new RadioButton { Text = "Tamamı görünsün", AutoSize = true };
        readonly CheckBox cutMarks = new CheckBox { Text = "Kesim çizgisi (giyotin / makas)", AutoSize = true };
        readonly CheckBox equal = new CheckBox { Text = "Hepsini aynı ölçüde bas", AutoSize = true };
        readonly ComboBox sizes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        readonly RadioButton keepRatio = new RadioButton { Text = "Oranı koru", AutoSize = true, Checked = true }, freeSize = new RadioButton { Text = "Serbest boyut", AutoSize = true };
        readonly CheckBox fitEntire = new CheckBox { Text = "Seçili fotoğrafı kırpma", AutoSize = true };
        readonly FlowLayoutPanel photoControls;
        readonly Label noPhoto = new Label { Text = "Bir fotoğraf seçin.", AutoSize = true };
        readonly FlowLayoutPanel[] sections;
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        readonly Panel stack = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        readonly FlowLayoutPanel stackColumn = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        readonly ContextMenuStrip menu = new ContextMenuStrip();

        // The view of the last paint: pixels per mm and where the sheet's corner lies.
        float viewScale = 1; PointF viewOrigin;
        // A drag in progress: the handle (-1 moves), where it started and the frame it gives now.
        int dragHandle; Point dragStart; Frame dragFrom, dragFrame;

        /// <summary>
        /// Builds and wires all controls. session may be null, and the Assets folder is created at
        /// once so photos can be written before anything else happens.
        /// </summary>
        public Editor(Workspace workspace, string session) {
            this.workspace = workspace;
            // A null session gets a fresh folder, named by a GUID, under Program.Root/Sessions.
            this.session = session ?? Path.Combine(Program.Root, "Sessions", Guid.NewGuid().ToString("N"));
            assets = Path.Combine(this.session, "Assets");
            Directory.CreateDirectory(assets);
            D = new Document { title = workspace.NextTitle() };
            // Taking the fingerprint here means a new, untouched document is not Dirty.
            savedFingerprint = D.Fingerprint();
            ClientSize = new Size(1280, 760); MinimumSize = new Size(640, 480); StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;

            // Undo and redo bypass Change: the document history hands back is neither validated
            // nor clamped, but Sync(true) still autosaves it.
            undo = Btn("Geri al", (_, __) => Step(history.Undo));
            redo = Btn("Yinele", (_, __) => Step(history.Redo));
            // The list holds workspace.Windows in order. Picking another window restores and
            // activates it, then RefreshWorks points this list back at this window.
            works.SelectedIndexChanged += (_, __) => {
                if (syncing || works.SelectedIndex < 0 || works.SelectedIndex >= workspace.Windows.Count) return;
                var target = workspace.Windows[works.SelectedIndex];
                if (target != this) { if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal; target.Show(); target.Activate(); RefreshWorks(); }
            };
            var top = Flow(DockStyle.Top, undo, redo, Btn("Yazdır / PDF", (_, __) => Print()), new Label { Text = "Çalışma:", AutoSize = true, Margin = new Padding(12, 9, 0, 3) }, works,
                Btn("Yeni iş", (_, __) => workspace.New()), Btn("Kayıtlı", async (_, __) => await workspace.ChooseSavedWork()), Btn("Kaydet", (_, __) => Save()), status);

            // Picking a row selects that photo and moves to its page; for example, with 4 per page
            // row 6 (index 5) gives page 1. Sync(false) records no history and starts no autosave.
            list.SelectedIndexChanged += (_, __) => {
                if (syncing || list.SelectedIndex < 0) return;
                D.selected = list.SelectedIndex; D.page = D.selected / PerPage(D); Sync(false);
            };
            var left = new Panel { Dock = DockStyle.Left, Width = LeftWidth, Padding = new Padding(6) };
            left.Controls.Add(list);
            left.Controls.Add(Flow(DockStyle.Bottom, Btn("+ Fotoğraf ekle", async (_, __) => await ChooseFiles()), Btn("Yapıştır · Ctrl+V", async (_, __) => await Paste()),
                Btn("↑ Yukarı", (_, __) => MoveSelected(-1)), Btn("↓ Aşağı", (_, __) => MoveSelected(1)), Btn("Kaldır", (_, __) => RemoveSelected()), Btn("Temizle", (_, __) => ClearPhotos())));

            // The canvas calls Render with its graphics and area; Render also recomputes viewScale
            // and viewOrigin, which mouse handling then uses.
            canvas.Render = (g, area) => Render(g, area);
            canvas.MouseDown += CanvasDown; canvas.MouseMove += CanvasMove; canvas.MouseUp += CanvasUp; canvas.MouseWheel += CanvasWheel;
            // Focusing on mouse enter lets wheel events reach the canvas without a click first.
            canvas.MouseEnter += (_, __) => canvas.Focus();
            // turns cycles 0, 1, 2, 3, 0. DrawPhoto rotates by 90° for each turn, which in GDI+
            // with y pointing down is clockwise.
            var turn = new ToolStripMenuItem("90° döndür", null, (_, __) => EditSelected(p => p.turns = (p.turns + 1) % 4));
            var scan = new ToolStripMenuItem("Taranmış belge görünümü", null, (_, __) => EditSelected(p => p.scanEnhance = !p.scanEnhance));
            menu.Items.AddRange(new ToolStripItem[] { turn, scan });
            // With no selection the menu does not open; otherwise the scan entry's check mark
            // shows the selected photo's scanEnhance.
            menu.Opening += (_, e) => { if (D.selected < 0) e.Cancel = true; else scan.Checked = D.photos[D.selected].scanEnhance; };
            var middle = new Panel { Dock = DockStyle.Fill };
            middle.Controls.Add(canvas);
            middle.Controls.Add(Flow(DockStyle.Bottom, Btn("‹ Önceki", (_, __) => Turn(-1)), pageLabel, Btn("Sonraki ›", (_, __) => Turn(1))));

            // Num takes minimum, maximum, decimal places and a handler. Margin and gap changes
            // re-run the automatic arrangement.
            margin = Num(0, 30, 0, v => Settings(s => s.margin = (int)v, true));
            gap = Num(0, 20, 0, v => Settings(s => s.gap = (int)v, true));
            // A new count re-applies the grid on the current paper with that many cells.
            count = Num(1, 36, 0, v => Change(d => d.ApplyGridLayout(d.settings.paper, (int)v)));
            // The boxes are in cm and the settings in mm, so 10.5 becomes 105. The arrangement is
            // redone only in equal-size mode.
            customWidth = Num(0.5m, 42, 2, v => Settings(s => s.photoWidth = (double)v * 10, D.settings.equalSize));
            customHeight = Num(0.5m, 42, 2, v => Settings(s => s.photoHeight = (double)v * 10, D.settings.equalSize));
            // Handle 3 is the right-middle handle and 5 the bottom-middle one in Handles' order,
            // so typing a width moves only the right edge and typing a height only the bottom
            // edge.
            frameWidth = Num(0.5m, 420, 1, v => ResizeSelected(3, (double)v, 0));
            frameHeight = Num(0.5m, 420, 1, v => ResizeSelected(5, 0, (double)v));
            paper.Items.AddRange(Papers);
            paper.SelectedIndexChanged += (_, __) => { if (!syncing) Settings(s => s.paper = Papers[paper.SelectedIndex], true); };
            landscape.CheckedChanged += (_, __) => { if (!syncing) Settings(s => s.horizontal = landscape.Checked, true); };
            // Both radio buttons fire when the choice flips; only the one becoming checked acts,
            // so one click makes one change.
            fill.CheckedChanged += (_, __) => { if (!syncing && fill.Checked) Settings(s => s.cropToFill = true, false); };
            fitAll.CheckedChanged += (_, __) => { if (!syncing && fitAll.Checked) Settings(s => s.cropToFill = false, false); };
            cutMarks.CheckedChanged += (_, __) => { if (!syncing) Settings(s => s.cutMarks = cutMarks.Checked, false); };
            equal.CheckedChanged += (_, __) => {
                if (syncing) return;
                // Turning equal size on also turns automatic layout off and sets version to 2
                // before arranging; turning it off only clears equalSize.
                Change(d => { d.settings.equalSize = equal.Checked; if (equal.Checked) { d.settings.automaticLayout = false; d.version = 2; } d.ArrangeAutomatically(); });
            };
            // Entries 0–4 match CommonSizes in order; Özel ölçü sits at index CommonSizes.Length
            // (5).
            sizes.Items.AddRange(new object[] { "10 × 14 cm", "10 × 15 cm", "13 × 18 cm", "9 × 13 cm", "6 × 9 cm", "Özel ölçü" });
            sizes.SelectedIndexChanged += (_, __) => {
                if (syncing) return;
                // Choosing Özel ölçü changes no setting; Sync only enables the cm boxes, whose own
                // changes then set the size.
                customSize = sizes.SelectedIndex == CommonSizes.Length;
                if (customSize) { Sync(false); return; }
                var size = CommonSizes[sizes.SelectedIndex];
                // size is captured before Settings runs; the arrangement is redone only in
                // equal-size mode.
                Settings(s => { s.photoWidth = size[0]; s.photoHeight = size[1]; }, D.settings.equalSize);
            };
            fitEntire.CheckedChanged += (_, __) => { if (!syncing) EditSelected(p => p.fitEntireImage = fitEntire.Checked); };

            var paperSection = Section(Row(Lbl("Kâğıt"), paper), landscape, Row(Lbl("Kenar · mm"), margin), Row(Lbl("Ara · mm"), gap));
            var printSection = Section(Lbl("Hazır baskı seç", true));
            // Template takes a section, a label, a test that marks the button when the settings
            // match, and the edit to apply.
            Template(printSection, "Otomatik · Tamamı görünsün", s => s.automaticLayout, d => { d.settings.automaticLayout = true; d.settings.equalSize = false; d.ArrangeAutomatically(); });
            Template(printSection, "Tam sayfa", s => Grid(s, 1) && s.margin == 0, d => { d.ApplyGridLayout(d.settings.paper, 1); d.settings.margin = 0; });
            Template(printSection, "2 eşit fotoğraf", s => Grid(s, 2) && !Cover(s), d => d.ApplyGridLayout(d.settings.paper, 2));
            Template(printSection, "4 eşit fotoğraf", s => Grid(s, 4), d => d.ApplyGridLayout(d.settings.paper, 4));
            Template(printSection, "Cüzdan · 9’lu", s => Grid(s, 9), d => d.ApplyGridLayout(d.settings.paper, 9));
            // With no edit, the button opens the Vesikalık dialog through Passport instead of
            // calling Change.
            Template(printSection, "Vesikalık…", s => Equal(s, 45, 60), null);
            // The cover layout always uses landscape A4, whatever paper was set before.
            Template(printSection, "2 × A5 · Kapak", s => Grid(s, 2) && Cover(s), d => { d.settings.horizontal = true; d.ApplyGridLayout("A4", 2); });
            Template(printSection, "Kimlik · 1:1", s => Equal(s, 85.6, 54), d => EqualSize(d, 85.6, 54));
            printSection.Controls.AddRange(new Control[] { Lbl("Fotoğrafın yerleşimi", true), Row(fill, fitAll), cutMarks,
                Lbl("Otomatik düzende fotoğrafların tamamı görünür. Kimlik 1:1 gerçek 85,6×54 mm ölçüsündedir.") });
            var gridSection = Section(Row(Lbl("Sayfada en fazla (1–36)"), count), Btn("Tek", (_, __) => Change(d => d.ApplyGridLayout(d.settings.paper, 1))),
                Btn("Yerleştir", (_, __) => Change(d => Arrange(d, SmartLayout.Arrange))), Btn("Boş alan", (_, __) => Change(d => Arrange(d, SmartLayout.ArrangeNatural))));
            var sizeSection = Section(Lbl("Hazır fotoğraf ölçüleri", true), equal, Lbl("Ortak fotoğraf ölçüsü"), sizes, Row(Lbl("En · cm"), customWidth), Row(Lbl("Boy · cm"), customHeight));
            photoControls = Section(Lbl("Boyutlandırma"), Row(keepRatio, freeSize), Row(Lbl("En · mm"), frameWidth), Row(Lbl("Boy · mm"), frameHeight),
                Btn("Boyutu / konumu sıfırla", (_, __) => EditSelected(p => { p.frame = null; p.zoom = 1; })), fitEntire);
            var photoSection = Section(Lbl("Seçili fotoğraf", true), photoControls, noPhoto,
                Lbl("Fotoğrafı tutup taşıyın; kenar ve köşelerinden boyutlandırın. Tarayıcıdan gelen yeni seçimi mevcut çalışmaya ekleyebilirsiniz."));
            // The section order must match names, the tab pages and the column headings.
            // UseSections places section i at index 2i+1 in the column, right after its heading.
            sections = new[] { paperSection, printSection, gridSection, sizeSection, photoSection };
            var names = new[] { "Kâğıt", "Baskı", "Düzen", "Ölçü", "Fotoğraf" };
            // Only tab pages and headings are made here; UseSections moves the sections themselves
            // in.
            for (int i = 0; i < sections.Length; i++) {
                tabs.TabPages.Add(new TabPage(names[i]) { AutoScroll = true, Padding = new Padding(6) });
                stackColumn.Controls.Add(Lbl(names[i], true));
            }
            stack.Controls.Add(stackColumn);
            var right = new Panel { Dock = DockStyle.Right, Width = RightWidth, Padding = new Padding(6) };
            right.Controls.Add(tabs); right.Controls.Add(stack);
            right.Controls.Add(new Label { Text = "Sayfa düzeni", Dock = DockStyle.Top, Height = 26, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) });

            Controls.Add(middle); Controls.Add(left); Controls.Add(right); Controls.Add(top);
            // tabsMode starts true so that UseSections(false) is not skipped and first puts every
            // section into the column. Load and Resize then choose by width and DPI.
            tabsMode = true; UseSections(false);
            UiLocale.Apply(this);
            // Shows whether the recovery write succeeded; a failure only changes the status text.
            autosave.Tick += (_, __) => { autosave.Stop(); SetStatus(WriteRecovery() ? "Otomatik korunuyor" : "Otomatik kayıt hatası"); };
            Resize += (_, __) => UseSections(DesktopLayout.UseTabs(Width, DeviceDpi));
            Load += (_, __) => UseSections(DesktopLayout.UseTabs(Width, DeviceDpi));
            // The first Sync fills every control from the new document without starting autosave.
            Sync(false);
        }

        /// <summary>
        /// Mono's WinForms has no Control.DeviceDpi; where it is missing the screen's DPI comes
        /// from GDI+.
        /// </summary>
        public new int DeviceDpi {
            get {
                // Reflection reaches the base Control's property whenever the runtime has it,
                // because this member hides it.
                var dpi = typeof(Control).GetProperty("DeviceDpi")?.GetValue(this);
                if (dpi != null) return (int)dpi;
                using (var g = CreateGraphics()) return (int)Math.Round(g.DpiX);
            }
        }

        /// <summary>
        /// Mono's Control.DrawToBitmap paints the control alone; there the children are painted
        /// over it as Windows does, so the picture shows the whole window.
        /// </summary>
        public new void DrawToBitmap(Bitmap bitmap, Rectangle target) {
            // On runtimes other than Mono the base call already draws the whole window, so it
            // returns early.
            base.DrawToBitmap(bitmap, target);
            if (Type.GetType("Mono.Runtime") == null) return;
            // The client area's screen corner minus the window's Left and Top gives the border and
            // title-bar offset. For example, a client at (108, 131) in a window at (100, 100) puts
            // children 8 across and 31 down.
            var client = PointToScreen(Point.Empty);
            using (var g = Graphics.FromImage(bitmap))
                DrawChildren(g, this, new Rectangle(target.X + client.X - Left, target.Y + client.Y - Top, ClientSize.Width, ClientSize.Height));
        }
        /// <summary>
        /// Paints each visible child into its own bitmap and onto g inside the parent's client
        /// rectangle, then recurses into that child's client area.
        /// </summary>
        static void DrawChildren(Graphics g, Control parent, Rectangle client) {
            // Index 0 of Controls is the front of the z-order, so walking the collection reversed
            // paints the back first and the front last.
            foreach (var child in parent.Controls.Cast<Control>().Reverse().Where(c => c.Visible && c.Width > 0 && c.Height > 0)) {
                var bounds = new Rectangle(client.X + child.Left, client.Y + child.Top, child.Width, child.Height);
                using (var image = new Bitmap(child.Width, child.Height)) {
                    child.DrawToBitmap(image, new Rectangle(Point.Empty, child.Size));
                    // The clip stops a child that reaches past its parent's client area from
                    // painting outside it.
                    g.SetClip(client); g.DrawImage(image, bounds.Location); g.ResetClip();
                }
                // The gap between the child's client rectangle and its full bounds on screen is
                // its border, which shifts where its own children go.
                var inner = child.RectangleToScreen(child.ClientRectangle); var outer = child.RectangleToScreen(new Rectangle(Point.Empty, child.Size));
                DrawChildren(g, child, Rectangle.Intersect(client, new Rectangle(bounds.X + inner.X - outer.X, bounds.Y + inner.Y - outer.Y, inner.Width, inner.Height)));
            }
        }

        public bool Dirty => D.Fingerprint() != savedFingerprint;
        /// <summary>
        /// An import may start only into an idle window that has no photos and no project file.
        /// </summary>
        public bool CanStartImport => !Busy && D.photos.Count == 0 && ProjectPath == null;

        static Button Btn(string text, EventHandler click) {
            var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 27), Padding = new Padding(3, 0, 3, 0) };
            button.Click += click; return button;
        }
        static Label Lbl(string text, bool bold = false) {
            // A MaximumSize of SectionWidth wide and 0 high makes the label wrap at 250 px and
            // grow downward.
            var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(SectionWidth, 0), Margin = new Padding(3, bold ? 10 : 7, 3, 3) };
            if (bold) label.Font = new Font(label.Font, FontStyle.Bold);
            return label;
        }
        NumericUpDown Num(decimal min, decimal max, int places, Action<decimal> changed) {
            // Boxes with decimals step by 0.1 and whole-number boxes by 1.
            var box = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = places, Increment = places > 0 ? 0.1m : 1, Width = 76 };
            // Values set by Sync are ignored, so only user edits reach the handler.
            box.ValueChanged += (_, __) => { if (!syncing) changed(box.Value); };
            return box;
        }
        static FlowLayoutPanel Flow(DockStyle dock, params Control[] controls) {
            var flow = new FlowLayoutPanel { Dock = dock, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4) };
            flow.Controls.AddRange(controls); return flow;
        }
        static FlowLayoutPanel Row(params Control[] controls) {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
            row.Controls.AddRange(controls); return row;
        }
        static FlowLayoutPanel Section(params Control[] controls) {
            var section = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
            section.Controls.AddRange(controls); return section;
        }

        /// <summary>
        /// A quick template button; its label carries " ✓" while the settings match it. Vesikalık
        /// asks for its copies instead.
        /// </summary>
        void Template(FlowLayoutPanel section, string text, Func<PageSettings, bool> matches, Action<Document> apply) {
            // When apply is null the button opens Passport; otherwise the edit goes through
            // Change.
            var button = Btn(text, (_, __) => { if (apply == null) Passport(); else Change(apply); });
            templates.Add(Tuple.Create(button, text, matches)); section.Controls.Add(button);
        }
        /// <summary>
        /// A grid template matches only a fixed grid of exactly n cells, not automatic or
        /// equal-size layouts.
        /// </summary>
        static bool Grid(PageSettings s, int n) => !s.automaticLayout && !s.equalSize && s.count == n;
        static bool Cover(PageSettings s) => s.paper == "A4" && s.horizontal;
        /// <summary>
        /// The sizes are compared within 0.01 mm, so floating-point results of the mm/cm conversion
        /// still match.
        /// </summary>
        static bool Equal(PageSettings s, double w, double h) => s.equalSize && !s.automaticLayout && Math.Abs(s.CommonWidth - w) < .01 && Math.Abs(s.CommonHeight - h) < .01;
        /// <summary>
        /// Sets equal-size mode with a common box of w × h mm, turns automatic layout off, sets
        /// version 2 and re-arranges.
        /// </summary>
        static void EqualSize(Document d, double w, double h) {
            d.settings.equalSize = true; d.settings.automaticLayout = false; d.settings.photoWidth = w; d.settings.photoHeight = h; d.version = 2; d.ArrangeAutomatically();
        }

        /// <summary>
        /// Sections sit in tabs on a narrow window and in one scrolling column on a wide one.
        /// </summary>
        void UseSections(bool useTabs) {
            // Returning when the mode is unchanged keeps every Resize event from moving all the
            // sections again.
            if (useTabs == tabsMode) return;
            tabsMode = useTabs;
            SuspendLayout();
            for (int i = 0; i < sections.Length; i++) {
                // Adding a control to a new parent takes it out of its old one, so each section
                // lives in one place.
                if (useTabs) tabs.TabPages[i].Controls.Add(sections[i]);
                else { stackColumn.Controls.Add(sections[i]); stackColumn.Controls.SetChildIndex(sections[i], 2 * i + 1); }
            }
            tabs.Visible = useTabs; stack.Visible = !useTabs;
            ResumeLayout(true);
        }

        // ---- Changes -----------------------------------------------------------------------

        /// <summary>
        /// Edits a copy of the document; only a copy that passes Validate replaces it, after the
        /// old one is remembered. A rejected edit is shown and changes nothing.
        /// </summary>
        bool Change(Action<Document> edit) {
            // The edit runs on a copy, so an exception leaves D untouched.
            var next = D.Copy();
            try {
                edit(next);
                // Clamps the selection into -1..Count−1. Removing the last of three photos while
                // index 2 is selected leaves index 1 selected.
                next.selected = Math.Max(-1, Math.Min(next.selected, next.photos.Count - 1));
                // Clamps the page into 0..PageCount−1, for example after photos are removed or the
                // number per page grows.
                next.page = Math.Max(0, Math.Min(next.page, PageCount(next) - 1));
                next.Validate();
            } catch (Exception x) when (x is InvalidDataException || x is ArgumentException) {
                // The control that triggered the edit already shows the rejected value, so Sync
                // puts it back to D's value.
                Sync(false);
                MessageBox.Show(this, x.Message, UiLocale.Brand, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // The old document is remembered before D is replaced, so Undo returns to it.
            history.Remember(D); D = next; Sync(true);
            return true;
        }
        void Settings(Action<PageSettings> edit, bool relayout) => Change(d => { edit(d.settings); if (relayout) d.ArrangeAutomatically(); });
        /// <summary>
        /// Does nothing when no photo is selected.
        /// </summary>
        void EditSelected(Action<PhotoData> edit) { if (D.selected >= 0) Change(d => edit(d.photos[d.selected])); }
        void Step(Func<Document, Document> step) { D = step(D); Sync(true); }

        /// <summary>
        /// Redraws and brings every control in line with the document; after a change the
        /// recovery file is written shortly after.
        /// </summary>
        void Sync(bool changed) {
            // syncing stays set until finally, so every control event fired below is ignored even
            // if a step throws.
            syncing = true;
            try {
                var s = D.settings;
                Text = UiLocale.Brand + " — " + D.title;
                undo.Enabled = history.CanUndo; redo.Enabled = history.CanRedo;
                list.BeginUpdate(); list.Items.Clear();
                for (int i = 0; i < D.photos.Count; i++) list.Items.Add((i + 1) + ". " + D.photos[i].title);
                // A selection of -1 leaves the list with no selected row.
                list.SelectedIndex = D.selected; list.EndUpdate();
                pageLabel.Text = (D.page + 1) + " / " + PageCount(D);
                paper.SelectedIndex = Array.IndexOf(Papers, s.paper); landscape.Checked = s.horizontal;
                margin.Value = s.margin; gap.Value = s.gap; count.Value = s.count;
                fill.Checked = s.cropToFill; fitAll.Checked = !s.cropToFill; cutMarks.Checked = s.cutMarks; equal.Checked = s.equalSize;
                // The label is rebuilt from its untranslated text each time, so the check mark
                // follows the current settings.
                foreach (var template in templates) template.Item1.Text = UiLocale.Tr(template.Item2 + (template.Item3(s) ? " ✓" : ""));
                int common = Array.FindIndex(CommonSizes, c => Math.Abs(c[0] - s.CommonWidth) < .01 && Math.Abs(c[1] - s.CommonHeight) < .01);
                // The custom entry is shown when the user chose it or when the size matches none
                // of the common ones.
                sizes.SelectedIndex = customSize || common < 0 ? CommonSizes.Length : common;
                // The settings are in mm and the boxes in cm; Clamp keeps the value inside each
                // box's range.
                customWidth.Value = Clamp(customWidth, s.CommonWidth / 10); customHeight.Value = Clamp(customHeight, s.CommonHeight / 10);
                customWidth.Enabled = customHeight.Enabled = sizes.SelectedIndex == CommonSizes.Length;
                // BoxOf gives null when the layout cannot be built, which hides the photo controls
                // as if nothing were selected.
                var box = D.selected >= 0 ? BoxOf(D.selected) : null;
                photoControls.Visible = box != null; noPhoto.Visible = box == null;
                if (box != null) {
                    frameWidth.Value = Clamp(frameWidth, box.w); frameHeight.Value = Clamp(frameHeight, box.h);
                    // In equal-size mode every box shares one size, so the per-photo size boxes
                    // are disabled.
                    frameWidth.Enabled = frameHeight.Enabled = !s.equalSize;
                    fitEntire.Checked = D.photos[D.selected].fitEntireImage;
                }
            } finally { syncing = false; }
            // The repaint comes after syncing is cleared. Only a real change restarts the autosave
            // timer.
            canvas.Invalidate();
            if (changed) { autosave.Stop(); autosave.Start(); }
        }
        /// <summary>
        /// Rounds to the box's decimal places, then clamps to its range; for example, 423.7 mm in
        /// frameWidth becomes 420.
        /// </summary>
        static decimal Clamp(NumericUpDown box, double value) => Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)Math.Round(value, box.DecimalPlaces)));
        void SetStatus(string text) { status.Text = UiLocale.Tr(text); }

        /// <summary>
        /// Paging is navigation: the page is clamped into 0..PageCount−1 and no history is
        /// recorded.
        /// </summary>
        void Turn(int step) { D.page = Math.Max(0, Math.Min(PageCount(D) - 1, D.page + step)); Sync(false); }
        /// <summary>
        /// Swaps the selected photo with its neighbour in the order, keeps it selected and moves to
        /// the page it lands on.
        /// </summary>
        void MoveSelected(int step) {
            int at = D.selected, to = at + step;
            // Nothing happens at either end of the list or with no selection.
            if (at < 0 || to < 0 || to >= D.photos.Count) return;
            Change(d => { var photo = d.photos[at]; d.photos[at] = d.photos[to]; d.photos[to] = photo; d.selected = to; d.page = to / PerPage(d); });
        }
        void RemoveSelected() { if (D.selected >= 0) Change(d => d.photos.RemoveAt(d.selected)); }
        void ClearPhotos() {
            // Clearing asks first; with no photos, or any answer but Yes, nothing happens.
            if (D.photos.Count == 0 || MessageBox.Show(this, "Tüm fotoğraflar kaldırılsın mı?", UiLocale.Brand, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Change(d => { d.photos.Clear(); d.page = 0; });
        }
        /// <summary>
        /// Turns a typed size into a drag of the right or bottom handle by the difference; a 100 mm
        /// box set to 120 mm drags handle 3 by 20. The ratio option is passed to Frame.Resize.
        /// </summary>
        void ResizeSelected(int handle, double width, double height) {
            var box = D.selected >= 0 ? BoxOf(D.selected) : null;
            if (box == null) return;
            var frame = Frame.Resize(box, handle, handle == 3 ? width - box.w : 0, handle == 5 ? height - box.h : 0, keepRatio.Checked, D.settings);
            Change(d => d.photos[d.selected].frame = frame);
        }

        /// <summary>
        /// Frames every page's photos inside the margins with one of SmartLayout's arrangements.
        /// </summary>
        void Arrange(Document d, Func<Frame, double, IReadOnlyList<double>, Frame[]> arrange) {
            // Splits the photos into pages of PerPage each and arranges each page separately
            // inside the margins, from the photos' drawn ratios.
            var s = d.settings; int per = PerPage(d);
            for (int first = 0; first < d.photos.Count; first += per) {
                var page = d.photos.Skip(first).Take(per).ToList();
                var frames = arrange(Inside(s), s.gap, page.Select(Ratio).ToList());
                // Each arranged photo gets its frame and has its zoom reset to 1.
                for (int i = 0; i < page.Count; i++) { page[i].frame = frames[i]; page[i].zoom = 1; }
            }
        }

        /// <summary>
        /// Vesikalık: the selected photo and its copies, sharing one copyGroup, in equal
        /// 45 × 60 mm boxes, as many to a page as were asked for.
        /// </summary>
        void Passport() {
            // Without a selection, a message is shown and nothing happens.
            if (D.selected < 0) { MessageBox.Show(this, UiLocale.Tr("Bir fotoğraf seçin."), UiLocale.Brand); return; }
            int copies;
            using (var dialog = new Form { Text = "Vesikalık", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink }) {
                var number = new NumericUpDown { Minimum = 1, Maximum = 36, Value = 4, Width = 70 };
                var ok = new Button { Text = "Tamam", AutoSize = true, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "İptal", AutoSize = true, DialogResult = DialogResult.Cancel };
                var body = Section(Lbl("Seçili fotoğraftan kaç vesikalık basılsın? (1–36)"), number, Row(ok, cancel));
                body.Padding = new Padding(10); dialog.Controls.Add(body); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // Cancelling the dialog changes nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                copies = (int)number.Value;
            }
            // An existing copyGroup is reused, so more copies of a copy join the same group.
            var source = D.photos[D.selected]; var group = source.copyGroup ?? Guid.NewGuid().ToString("N");
            var added = new List<PhotoData>();
            try {
                // The selected photo counts as the first copy, so asking for 4 makes 3 new ones.
                for (int i = 1; i < copies; i++) {
                    var asset = Guid.NewGuid().ToString("N");
                    // Each copy gets its own asset file, copied from the source's file, under a
                    // new name.
                    SFile.Copy(Store.Source(assets, source.asset), Path.Combine(assets, asset));
                    // Copies share the source's preview object; this is why disposal walks
                    // photos.Values.Distinct().
                    photos[asset] = photos[source.asset];
                    added.Add(new PhotoData { title = source.title, asset = asset, turns = source.turns, copyGroup = group, fitEntireImage = source.fitEntireImage, scanEnhance = source.scanEnhance });
                }
            } catch (Exception x) { MessageBox.Show(this, x.Message, UiLocale.Brand); return; }
            // The copies go right after the source, the cell count becomes the number of copies,
            // and the 45 × 60 mm equal size is applied.
            Change(d => { EqualSize(d, 45, 60); d.settings.count = copies; d.photos[d.selected].copyGroup = group; d.photos.InsertRange(d.selected + 1, added); });
        }

        // ---- Layout -----------------------------------------------------------------------

        /// <summary>
        /// The sheet inside its margins, where automatic and arranged frames go.
        /// </summary>
        static Frame Inside(PageSettings s) => new Frame(s.margin, s.margin, s.Width - 2 * s.margin, s.Height - 2 * s.margin);
        /// <summary>
        /// PerPage is at least 1, so the page divisions elsewhere never divide by zero.
        /// </summary>
        static int PerPage(Document d) => Math.Max(1, d.settings.PhotosPerPage);
        /// <summary>
        /// This is a ceiling division, with at least one page. For example, 10 photos at 4 per page
        /// give (10 + 3) / 4 = 3 pages, and no photos give 1.
        /// </summary>
        static int PageCount(Document d) => Math.Max(1, (d.photos.Count + PerPage(d) - 1) / PerPage(d));

        /// <summary>
        /// Width over height of the photo as drawn: an odd number of turns swaps its sides.
        /// </summary>
        double Ratio(PhotoData p) {
            Photo photo;
            // A photo with no preview is treated as square.
            if (!photos.TryGetValue(p.asset, out photo)) return 1;
            // A 4000 × 3000 preview gives 1.33, or 0.75 with one turn.
            return p.turns % 2 == 1 ? (double)photo.Height / photo.Width : (double)photo.Width / photo.Height;
        }

        /// <summary>
        /// Where each photo of a page goes, in mm. A photo with its own frame keeps it; the rest
        /// follow the page's mode: automatic, equal size or the grid of cells.
        /// </summary>
        Frame[] Boxes(Document d, int page) {
            // first is the index of the page's first photo and n is how many photos it holds. For
            // example, 10 photos at 4 per page give page 2 first = 8 and n = 2.
            var s = d.settings; int per = PerPage(d), first = page * per, n = Math.Max(0, Math.Min(per, d.photos.Count - first));
            var boxes = new Frame[n];
            if (n == 0) return boxes;
            // Automatic layout arranges this page's photos by their ratios inside the margins.
            if (s.automaticLayout)
                boxes = SmartLayout.ArrangeNatural(Inside(s), s.gap, d.photos.Skip(first).Take(n).Select(Ratio).ToList());
            else if (s.equalSize) for (int i = 0; i < n; i++) boxes[i] = EqualLayout.Box(s, first + i, d.photos.Count);
            else {
                // The grid cells come from the sheet size, margin, gap, cell count and the number
                // of photos on the page.
                var cells = BaskiDiz.Shared.Layout.Cells(s.Width, s.Height, s.margin, s.gap, s.count, n);
                for (int i = 0; i < n; i++) boxes[i] = new Frame(cells[i].X, cells[i].Y, cells[i].Width, cells[i].Height);
            }
            // A photo's own frame replaces its computed box. It is copied so that changes to the
            // returned boxes never reach the document.
            for (int i = 0; i < n; i++) if (d.photos[first + i].frame != null) boxes[i] = d.photos[first + i].frame.Copy();
            // While dragging, the live frame stands in for the selected photo's box, but only when
            // the canvas's own document is being laid out.
            if (d == D && dragFrame != null && D.selected >= first && D.selected < first + n) boxes[D.selected - first] = dragFrame;
            return boxes;
        }
        Frame BoxOf(int index) {
            // Boxes may throw ArgumentException; callers then get null, meaning no usable box.
            try { return Boxes(D, index / PerPage(D))[index % PerPage(D)]; } catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The image's rectangle inside its box: whole in automatic mode, else filling or fitting
        /// the box, then scaled by zoom about the box's centre. Drawing clips it to the box.
        /// </summary>
        Frame ImageRect(PhotoData p, Frame box) {
            var s = D.settings; double ratio = Ratio(p);
            // The image fills its box, cropped, only when the layout is not automatic,
            // crop-to-fill is on and the photo is not marked to show whole; otherwise it fits
            // inside the box.
            var image = EqualLayout.FitImage(ratio, 1, box, !s.automaticLayout && s.cropToFill && !p.fitEntireImage);
            double cx = box.x + box.w / 2, cy = box.y + box.h / 2;
            // Zoom scales the image about the box centre. With a centre at 50, x at 10 and zoom 2,
            // x becomes 50 + (10 − 50) × 2 = −30 and the width doubles.
            return new Frame(cx + (image.x - cx) * p.zoom, cy + (image.y - cy) * p.zoom, image.w * p.zoom, image.h * p.zoom);
        }

        /// <summary>
        /// Draws one photo into its box; map turns mm into the drawing's units.
        /// </summary>
        void DrawPhoto(Graphics g, Image image, PhotoData p, Frame box, Func<Frame, RectangleF> map) {
            // The box in drawing units is the clip, and r is where the whole image goes.
            var clip = map(box); var r = map(ImageRect(p, box));
            var state = g.Save();
            g.SetClip(clip, CombineMode.Intersect);
            // The rotation happens about r's centre, so the turned image stays centred in r.
            g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2); g.RotateTransform(90 * p.turns);
            // With an odd number of turns the image is drawn with its sides swapped, so after the
            // quarter turn it covers r. For example, an r of 60 × 40 is drawn as 40 × 60.
            var size = p.turns % 2 == 1 ? new SizeF(r.Height, r.Width) : r.Size;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, -size.Width / 2, -size.Height / 2, size.Width, size.Height);
            // Restoring the saved state drops the clip, transform and interpolation mode for the
            // next photo.
            g.Restore(state);
        }

        /// <summary>
        /// Short guide lines just outside each corner of every box, for a guillotine or scissors.
        /// </summary>
        static void DrawCutMarks(Graphics g, IEnumerable<Frame> boxes, Func<Frame, RectangleF> map, Pen pen, float length) {
            // Each corner gets one horizontal and one vertical mark pointing away from the box,
            // running from length/4 to length outside it. With length 4 mm, a mark runs from 1 to
            // 4 mm away, leaving a gap at the corner.
            foreach (var r in boxes.Select(map)) {
                foreach (var x in new[] { r.Left, r.Right }) foreach (var y in new[] { r.Top, r.Bottom }) {
                    float sx = x == r.Left ? -1 : 1, sy = y == r.Top ? -1 : 1;
                    g.DrawLine(pen, x + sx * length / 4, y, x + sx * length, y);
                    g.DrawLine(pen, x, y + sy * length / 4, x, y + sy * length);
                }
            }
        }

        /// <summary>
        /// Every edge is rounded to whole pixels, so equal boxes are drawn the same size;
        /// CheckEqualPixels tests this.
        /// </summary>
        RectangleF PixelRect(Frame f) => new RectangleF((float)Math.Round(viewOrigin.X + f.x * viewScale), (float)Math.Round(viewOrigin.Y + f.y * viewScale), (float)Math.Round(f.w * viewScale), (float)Math.Round(f.h * viewScale));

        void Render(Graphics g, Rectangle area) {
            var s = D.settings;
            // Leaves 16 px around the sheet. For example, an 800 × 600 area and a 210 × 297 mm
            // sheet give min(768/210, 568/297) ≈ 1.91 px per mm.
            viewScale = (float)Math.Min((area.Width - 32) / s.Width, (area.Height - 32) / s.Height);
            // A canvas too small for the border draws nothing and keeps the previous view values.
            if (viewScale <= 0) return;
            // Centres the sheet in the area, rounded to whole pixels.
            viewOrigin = new PointF(area.X + (float)Math.Round((area.Width - s.Width * viewScale) / 2), area.Y + (float)Math.Round((area.Height - s.Height * viewScale) / 2));
            var sheet = PixelRect(new Frame(0, 0, s.Width, s.Height));
            g.FillRectangle(Brushes.White, sheet); g.DrawRectangle(Pens.Gray, sheet.X, sheet.Y, sheet.Width, sheet.Height);
            Frame[] boxes;
            // A layout that cannot be built is shown as its message on the blank sheet.
            try { boxes = Boxes(D, D.page); } catch (ArgumentException x) { g.DrawString(x.Message, Font, Brushes.Firebrick, sheet); return; }
            int first = D.page * PerPage(D);
            for (int i = 0; i < boxes.Length; i++) {
                var p = D.photos[first + i]; Photo photo;
                // The enhanced preview is used when the photo asks for the scanned look; a photo
                // with no preview is a grey box.
                if (photos.TryGetValue(p.asset, out photo) && photo.Preview != null) DrawPhoto(g, p.scanEnhance ? photo.GetEnhancedPreview() : photo.Preview, p, boxes[i], PixelRect);
                else g.FillRectangle(Brushes.LightGray, PixelRect(boxes[i]));
            }
            // Cut marks are 4 mm long at the current scale, but never shorter than 4 px.
            if (s.cutMarks) DrawCutMarks(g, boxes, PixelRect, Pens.DimGray, Math.Max(4, 4 * viewScale));
            if (D.selected >= first && D.selected < first + boxes.Length) {
                var r = PixelRect(boxes[D.selected - first]);
                using (var pen = new Pen(Color.FromArgb(0, 120, 215), 2)) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                // The resize handles are hidden in equal-size mode, matching CanvasDown, which
                // starts no handle drag there.
                if (!s.equalSize) foreach (var h in Handles(r)) { g.FillRectangle(Brushes.White, h.X - 4, h.Y - 4, 8, 8); g.DrawRectangle(Pens.SteelBlue, h.X - 4, h.Y - 4, 8, 8); }
            }
        }

        /// <summary>
        /// The 8 handles in the order Frame.Resize reads them: clockwise from the top-left corner.
        /// </summary>
        static PointF[] Handles(RectangleF r) {
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            // Handles 3 and 5 are the right-middle and bottom-middle points that ResizeSelected
            // uses.
            return new[] { new PointF(r.Left, r.Top), new PointF(cx, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, cy), new PointF(r.Right, r.Bottom), new PointF(cx, r.Bottom), new PointF(r.Left, r.Bottom), new PointF(r.Left, cy) };
        }

        /// <summary>
        /// The photo of the current page under a point; the one drawn last wins.
        /// </summary>
        int HitTest(Point point) {
            Frame[] boxes;
            try { boxes = Boxes(D, D.page); } catch (ArgumentException) { return -1; }
            // Walks from the last box to the first, so where boxes overlap the one drawn on top is
            // hit.
            for (int i = boxes.Length - 1; i >= 0; i--) if (PixelRect(boxes[i]).Contains(point)) return D.page * PerPage(D) + i;
            return -1;
        }

        /// <summary>
        /// dragHandle is -2 for no drag, -1 for a move, and 0–7 for a handle.
        /// </summary>
        void CanvasDown(object sender, MouseEventArgs e) {
            canvas.Focus();
            var selected = D.selected >= 0 ? BoxOf(D.selected) : null;
            dragHandle = -2;
            // A handle can be grabbed only with the left button, within 6 px, on a selected photo
            // shown on this page and not in equal-size mode.
            if (e.Button == MouseButtons.Left && selected != null && !D.settings.equalSize && D.selected / PerPage(D) == D.page)
                dragHandle = Array.FindIndex(Handles(PixelRect(selected)), h => Math.Abs(h.X - e.X) <= 6 && Math.Abs(h.Y - e.Y) <= 6);
            if (dragHandle < 0) {
                int hit = HitTest(e.Location);
                // A click that changes the selection is navigation: no history, no autosave.
                if (hit != D.selected) { D.selected = hit; Sync(false); }
                dragHandle = hit >= 0 ? -1 : -2;
            }
            // The right button selects the photo under the pointer, starts no drag and opens the
            // menu if something is selected.
            if (e.Button == MouseButtons.Right) { dragHandle = -2; if (D.selected >= 0) menu.Show(canvas, e.Location); return; }
            // The starting box is captured once; every move is measured against it and not against
            // the last frame.
            if (dragHandle > -2) { dragStart = e.Location; dragFrom = BoxOf(D.selected); }
        }
        void CanvasMove(object sender, MouseEventArgs e) {
            if (dragHandle < -1 || dragFrom == null || e.Button != MouseButtons.Left) return;
            // Converts pixels to mm with the last paint's scale; for example, 38 px at 1.9 px per
            // mm is 20 mm.
            double dx = (e.X - dragStart.X) / viewScale, dy = (e.Y - dragStart.Y) / viewScale;
            // Only dragFrame changes while dragging. Boxes shows it, and the document is untouched
            // until the button is released.
            dragFrame = dragHandle < 0 ? Frame.Move(dragFrom, dx, dy, D.settings) : Frame.Resize(dragFrom, dragHandle, dx, dy, keepRatio.Checked, D.settings);
            SetStatus("Konum: " + Math.Round(dragFrame.x) + ", " + Math.Round(dragFrame.y));
            canvas.Invalidate();
        }
        void CanvasUp(object sender, MouseEventArgs e) {
            // A click without movement leaves dragFrame null, so no change is recorded; the drag
            // state is reset either way.
            var frame = dragFrame; dragFrame = null; dragFrom = null; dragHandle = -2;
            if (frame != null) Change(d => d.photos[d.selected].frame = frame);
        }
        void CanvasWheel(object sender, MouseEventArgs e) {
            // The wheel acts only over the selected photo.
            if (D.selected < 0 || HitTest(e.Location) != D.selected) return;
            // Each notch multiplies the zoom by 1.1 or divides it by 1.1, kept within 1–20.
            // Scrolling down at 1.0 stays 1.0.
            double zoom = Math.Max(1, Math.Min(20, D.photos[D.selected].zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
            // An unchanged zoom makes no change, so no history entry is added.
            if (zoom != D.photos[D.selected].zoom) EditSelected(p => p.zoom = zoom);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Ctrl+V pastes photos except in number boxes, where it reaches the box. The task is
            // not awaited, so the key returns at once.
            if (keyData == (Keys.Control | Keys.V) && !(ActiveControl is UpDownBase)) { var _ = Paste(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- Photos -----------------------------------------------------------------------

        /// <summary>
        /// Decodes a preview, turned upright by the photo's EXIF origin.
        /// </summary>
        static Photo LoadPhoto(string path) {
            // Width and Height are taken as DecodedPhoto reports them; the bitmap is turned
            // afterward by ToBitmap.
            using (var decoded = ImageDecoder.Read(path, ImageDecoder.PreviewSide))
                return new Photo { Path = path, Width = decoded.Width, Height = decoded.Height, Preview = ToBitmap(decoded) };
        }
        /// <summary>
        /// Copies the decoded pixels row by row, because the source's RowBytes and the bitmap's
        /// Stride can differ. Only Width × 4 bytes of each row are copied.
        /// </summary>
        static Bitmap ToBitmap(DecodedPhoto decoded) {
            var source = decoded.Bitmap;
            var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try {
                var bytes = source.Bytes;
                // The bytes go in as they are, with no conversion to the premultiplied format
                // named above.
                for (int y = 0; y < source.Height; y++) Marshal.Copy(bytes, y * source.RowBytes, data.Scan0 + y * data.Stride, source.Width * 4);
            } finally { bitmap.UnlockBits(data); }
            bitmap.RotateFlip(Upright(decoded.Origin));
            return bitmap;
        }
        /// <summary>
        /// Maps an EXIF origin to the rotate-and-flip that makes the bitmap upright; TopLeft and
        /// any other value need none.
        /// </summary>
        static RotateFlipType Upright(SKEncodedOrigin origin) {
            switch (origin) {
                case SKEncodedOrigin.TopRight: return RotateFlipType.RotateNoneFlipX;
                case SKEncodedOrigin.BottomRight: return RotateFlipType.Rotate180FlipNone;
                case SKEncodedOrigin.BottomLeft: return RotateFlipType.RotateNoneFlipY;
                case SKEncodedOrigin.LeftTop: return RotateFlipType.Rotate90FlipX;
                case SKEncodedOrigin.RightTop: return RotateFlipType.Rotate90FlipNone;
                case SKEncodedOrigin.RightBottom: return RotateFlipType.Rotate270FlipX;
                case SKEncodedOrigin.LeftBottom: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// Writes each source into Assets/ under a new name and decodes it off the UI thread. The
        /// photos that work are added in one change (after before, when given); the rest are named
        /// in one message with the problems already found.
        /// </summary>
        async Task AddPhotos(IEnumerable<(string name, string title, Func<string, Task> write)> sources, List<string> problems, Action<Document> before = null) {
            // added collects the new photos so they enter the document in a single change, and
            // thus a single undo step.
            var added = new List<PhotoData>();
            // Busy and the wait cursor last while sources are written and decoded.
            Busy = true; UseWaitCursor = true;
            try {
                foreach (var source in sources) {
                    // The limit counts photos already added in this call, so a 100-photo document
                    // refuses every further source.
                    if (D.photos.Count + added.Count >= MaxPhotos) { problems.Add(source.name + ": en fazla " + MaxPhotos + " fotoğraf eklenebilir."); continue; }
                    var asset = Guid.NewGuid().ToString("N"); var path = Path.Combine(assets, asset);
                    try {
                        // A failed write or decode records a problem and deletes the partly
                        // written file.
                        await source.write(path);
                        photos[asset] = await Task.Run(() => LoadPhoto(path));
                        // Titles are cut to 300 characters.
                        added.Add(new PhotoData { title = source.title.Length > 300 ? source.title.Substring(0, 300) : source.title, asset = asset });
                    } catch (Exception x) {
                        problems.Add(source.name + ": " + x.Message);
                        try { SFile.Delete(path); } catch { }
                    }
                }
            } finally { Busy = false; UseWaitCursor = false; }
            // Change runs even with nothing added when before is given, so an imported job's grid
            // is still applied.
            if (added.Count > 0 || before != null) Change(d => {
                before?.Invoke(d);
                d.photos.AddRange(added);
                // Selects the first new photo and its page; for example, 5 existing photos plus 3
                // new ones select index 5.
                if (added.Count > 0) { d.selected = d.photos.Count - added.Count; d.page = d.selected / PerPage(d); }
            });
            if (problems.Count > 0) MessageBox.Show(this, string.Join("\n", problems), UiLocale.Brand, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Task AddFiles(IEnumerable<string> files) {
            // The file name with its extension names the file in messages, the name without
            // extension becomes the title, and the copy runs on a pool thread.
            return AddPhotos(files.Select(file => (Path.GetFileName(file), Path.GetFileNameWithoutExtension(file), (Func<string, Task>)(path => Task.Run(() => SFile.Copy(file, path))))), new List<string>());
        }
        async Task ChooseFiles() {
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "Fotoğraflar|*.jpg;*.jpeg;*.png;*.webp;*.gif;*.bmp|Tüm dosyalar|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK) await AddFiles(dialog.FileNames);
        }
        async Task Paste() {
            // Pasted files land in a fresh folder under the session first; AddFiles then copies
            // them into Assets.
            var folder = Path.Combine(session, "Paste", Guid.NewGuid().ToString("N"));
            try {
                var files = WhatsAppTransfer.ReadClipboard(folder);
                // An empty clipboard only shows a message.
                if (files.Length == 0) MessageBox.Show(this, "Panoda fotoğraf yok.", UiLocale.Brand);
                else await AddFiles(files);
            } catch (ExternalException x) { MessageBox.Show(this, x.Message, UiLocale.Brand); }
            finally { try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { } }
        }
        public Task ImportTransferredFiles(string[] files) => AddFiles(files);

        /// <summary>
        /// Downloads the job's original photos; photos with no original are counted, not fetched.
        /// Unless appending, the job's paper and count are applied with them.
        /// </summary>
        public Task ImportJob(PrintJob job, bool append) {
            var problems = new List<string>();
            // Photos without an original are counted and reported in one line instead of being
            // fetched.
            int skipped = job.photos.Count(p => !BaskiDiz.Shared.Layout.IsOriginalPhoto(p));
            if (skipped > 0) problems.Add(skipped + " görselin asıl adresi yok; küçük önizlemeler indirilmedi.");
            // The job photo's title serves as both the name in messages and the title. Appending
            // passes no before, so paper and count stay as they are.
            return AddPhotos(job.photos.Where(BaskiDiz.Shared.Layout.IsOriginalPhoto).Select(p => (p.title, p.title, (Func<string, Task>)(path => DownloadOriginal(p.url, path)))),
                problems, append ? null : (Action<Document>)(d => d.ApplyIncomingGrid(job.paper, job.count)));
        }
        static async Task DownloadOriginal(string url, string path) {
            // If the download fails and Layout offers another address for this url, that one is
            // tried once; otherwise the exception propagates to AddPhotos.
            try { await Download(url, path); }
            catch (Exception) when (BaskiDiz.Shared.Layout.PinterestOriginalPng(url) != null) { await Download(BaskiDiz.Shared.Layout.PinterestOriginalPng(url), path); }
        }
        static async Task Download(string url, string path) {
            // Reading only the headers first allows a declared oversize download to be refused
            // before its body is read.
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength > DownloadLimit) throw new InvalidDataException("Fotoğraf 20 MB sınırını aşıyor.");
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = SFile.Create(path)) {
                    var buffer = new byte[81920]; long total = 0; int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                        // A running total catches bodies whose header is missing or understates
                        // the size; the download stops at the first chunk that crosses the limit.
                        if ((total += read) > DownloadLimit) throw new InvalidDataException("Fotoğraf 20 MB sınırını aşıyor.");
                        await output.WriteAsync(buffer, 0, read);
                    }
                }
            }
        }

        // ---- Projects -----------------------------------------------------------------------

        bool WriteRecovery() {
            try {
                // The project path and saved fingerprint are stored with the document, so Restore
                // brings back whether it was saved. Any failure returns false.
                Store.AtomicWrite(Path.Combine(session, "recovery.json"), Codec.Bytes(new Recovery { document = D, projectPath = ProjectPath, savedFingerprint = savedFingerprint }));
                return true;
            } catch (Exception) { return false; }
        }
        bool Save() {
            try {
                Directory.CreateDirectory(Workspace.LibraryFolder);
                // The first save picks a new path in the library folder from the title; later
                // saves reuse ProjectPath.
                var path = ProjectPath ?? DesktopLayout.NewProjectPath(Workspace.LibraryFolder, D.title);
                Store.Save(D, assets, path);
                // The fingerprint is taken only after a successful save, so a failed save leaves
                // the document Dirty.
                ProjectPath = path; savedFingerprint = D.Fingerprint();
                // The recovery file is rewritten so it records the saved state.
                WriteRecovery(); SetStatus("Kaydedildi"); workspace.RefreshNames();
                return true;
            } catch (Exception x) {
                MessageBox.Show(this, x.Message, "Kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
        Dictionary<string, Photo> LoadPreviews(Document document) {
            var loaded = new Dictionary<string, Photo>(StringComparer.OrdinalIgnoreCase);
            // Decodes every photo's asset; any failure throws out and the caller's document stays
            // unchanged.
            foreach (var p in document.photos) loaded[p.asset] = LoadPhoto(Store.Source(assets, p.asset));
            return loaded;
        }
        void Replace(Document document, Dictionary<string, Photo> loaded) {
            // Distinct disposes each preview once, even though Passport copies share one.
            foreach (var photo in photos.Values.Distinct()) photo.Dispose();
            // History is cleared because its documents refer to assets whose previews were just
            // disposed.
            photos = loaded; D = document; history.Clear();
        }
        public async Task OpenProject(string file) {
            Busy = true;
            try {
                // Opening and decoding run off the UI thread; the window is replaced only if both
                // succeed.
                var opened = await Task.Run(() => { var document = Store.Open(file, assets); return Tuple.Create(document, LoadPreviews(document)); });
                Replace(opened.Item1, opened.Item2); ProjectPath = file; savedFingerprint = D.Fingerprint();
                Sync(false); workspace.RefreshNames();
            } catch (Exception x) {
                MessageBox.Show(this, x.Message, "Proje açılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally { Busy = false; }
        }
        public async Task Restore(Recovery r) {
            Busy = true;
            try {
                var loaded = await Task.Run(() => LoadPreviews(r.document));
                // The saved fingerprint comes from the recovery file, so a work that had unsaved
                // changes is still Dirty.
                Replace(r.document, loaded); ProjectPath = r.projectPath; savedFingerprint = r.savedFingerprint;
                Sync(false); workspace.RefreshNames();
            } catch (Exception x) {
                MessageBox.Show(this, x.Message, "Çalışmalar kurtarılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally { Busy = false; }
        }

        public void RefreshWorks() {
            syncing = true;
            try {
                works.Items.Clear();
                foreach (var window in workspace.Windows) works.Items.Add(window.D.title);
                // syncing keeps this from firing the selection handler, which would switch
                // windows.
                works.SelectedIndex = workspace.Windows.IndexOf(this);
            } finally { syncing = false; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The base call runs first, so a cancel by another handler is respected before any
            // question is asked.
            base.OnFormClosing(e);
            if (e.Cancel || finishing) return;
            // A busy window refuses to close.
            if (Busy) { e.Cancel = true; return; }
            if (!Dirty) return;
            var answer = MessageBox.Show(this, "“" + D.title + "” kaydedilsin mi?", UiLocale.Brand, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the window, and so does Yes followed by a failed Save; No closes
            // without saving.
            if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !Save())) e.Cancel = true;
        }
        protected override void OnFormClosed(FormClosedEventArgs e) {
            autosave.Stop();
            foreach (var photo in photos.Values.Distinct()) photo.Dispose();
            photos.Clear();
            // Deleting the session removes its Assets and recovery.json too, so after closing only
            // a saved project keeps the work.
            try { Directory.Delete(session, true); } catch { }
            base.OnFormClosed(e);
        }

        // ---- Print -----------------------------------------------------------------------

        void Print() {
            if (D.photos.Count == 0) { MessageBox.Show(this, "Yazdırılacak fotoğraf yok. Önce fotoğraf ekleyin.", UiLocale.Brand); return; }
            string stopped = null;
            // The stop callback records the message of a layout that cannot be printed, shown
            // after the dialog closes.
            using (var document = PrintDocument(message => stopped = message))
            using (var dialog = new PrintDialog { Document = document, UseEXDialog = true }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Busy = true;
                // Errors from printing are shown the same way as a refused layout.
                try { document.Print(); } catch (Exception x) { stopped = x.Message; } finally { Busy = false; }
            }
            if (stopped != null) MessageBox.Show(this, stopped, "Yazdırılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Prints every page as the canvas shows it, each photo decoded at print size. A layout
        /// that FitToPrinter refuses cancels the job before its first page and is told to stop.
        /// </summary>
        internal PrintDocument PrintDocument(Action<string> stop) {
            var document = new PrintDocument { DocumentName = D.title };
            Frame[][] pages = null; int page = 0;
            // Resetting at BeginPrint makes a second print of the same document lay out its pages
            // again from the first.
            document.BeginPrint += (_, __) => { pages = null; page = 0; };
            document.QueryPageSettings += (_, e) => {
                e.PageSettings.Landscape = D.settings.horizontal;
                // A paper size matches by its name or by its PaperKind name, so "A4" matches
                // PaperKind.A4.
                var size = e.PageSettings.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.PaperName.Equals(D.settings.paper, StringComparison.OrdinalIgnoreCase) || p.Kind.ToString() == D.settings.paper);
                if (size != null) e.PageSettings.PaperSize = size;
            };
            document.PrintPage += (_, e) => {
                var area = e.PageSettings.PrintableArea;
                // Mono reports no printable area at all; the whole sheet is taken then.
                var printable = area.Width > 0 && area.Height > 0 ? new Frame(area.X * .254, area.Y * .254, area.Width * .254, area.Height * .254) : new Frame(0, 0, D.settings.Width, D.settings.Height);
                try {
                    // All pages are fitted on the first page event and kept; a refusal cancels
                    // before anything is drawn.
                    pages = pages ?? Enumerable.Range(0, PageCount(D)).Select(i => SmartLayout.FitToPrinter(Boxes(D, i), printable, D.settings.equalSize)).ToArray();
                } catch (Exception x) when (x is ArgumentException || x is InvalidDataException) { stop(x.Message); e.Cancel = true; return; }
                // Mono hands every page the same graphics; each page starts from the state it was given.
                var g = e.Graphics; var state = g.Save();
                // With millimetres as the unit, the frames draw directly and map only copies their
                // numbers.
                g.PageUnit = GraphicsUnit.Millimeter;
                // The graphics start at the printer's hard margin; moving back puts (0, 0) on the
                // paper's corner, where the frames are measured from.
                g.TranslateTransform(-e.PageSettings.HardMarginX * .254f, -e.PageSettings.HardMarginY * .254f);
                // A printer that keeps the page upright (Mono's does) gets the landscape sheet
                // turned onto it.
                if (D.settings.horizontal && e.PageBounds.Width < e.PageBounds.Height) { g.TranslateTransform(e.PageBounds.Width * .254f, 0); g.RotateTransform(90); }
                Func<Frame, RectangleF> map = f => new RectangleF((float)f.x, (float)f.y, (float)f.w, (float)f.h);
                int first = page * PerPage(D);
                for (int i = 0; i < pages[page].Length; i++) {
                    var p = D.photos[first + i]; var box = pages[page][i];
                    var photo = photos[p.asset];
                    bool turned = p.turns % 2 == 1;
                    // The decode size is chosen from the image's rectangle on the page, with the
                    // sides as drawn, swapped for odd turns.
                    int side = EqualLayout.DecodeSide(turned ? photo.Height : photo.Width, turned ? photo.Width : photo.Height, ImageRect(p, box), true, false);
                    // Each photo is decoded again from its file at that size and disposed right
                    // after drawing, so only one full-size image is held at a time.
                    using (var decoded = ImageDecoder.Read(photo.Path, side))
                    using (var bitmap = ToBitmap(decoded))
                    using (var scanned = p.scanEnhance ? DocumentScanner.Enhance(bitmap) : null)
                        DrawPhoto(g, scanned ?? bitmap, p, box, map);
                }
                // Printed cut marks are 4 mm long with a 0.2 mm pen.
                if (D.settings.cutMarks) using (var pen = new Pen(Color.DimGray, .2f)) DrawCutMarks(g, pages[page], map, pen, 4);
                g.Restore(state);
                // page counts printed pages; printing stops after the last fitted page.
                e.HasMorePages = ++page < pages.Length;
            };
            return document;
        }

        // ---- UI self-check -----------------------------------------------------------------

        public void SeedUiCheckPhoto() {
            // Writes a 1200 × 800 PNG into Assets and adds it through Change, so it behaves like
            // an added photo.
            var asset = Guid.NewGuid().ToString("N"); var path = Path.Combine(assets, asset);
            using (var image = new Bitmap(1200, 800))
            using (var g = Graphics.FromImage(image)) {
                g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Gold, 120, 120, 560, 560); g.FillRectangle(Brushes.White, 720, 260, 360, 420);
                image.Save(path, ImageFormat.Png);
            }
            photos[asset] = LoadPhoto(path);
            Change(d => { d.photos.Add(new PhotoData { title = "Denetim fotoğrafı", asset = asset }); d.selected = d.photos.Count - 1; });
        }
        /// <summary>
        /// Setting the check box fires its handler as a user click would.
        /// </summary>
        public void SetEqualUiCheck(bool on) { equal.Checked = on; }

        /// <summary>
        /// Lists each visible control outside its parent's client area (children of scrolling
        /// panels aside), overlapping a visible sibling, or a button, check box or radio button
        /// smaller than its preferred size.
        /// </summary>
        public List<string> CheckUiLayout() {
            var issues = new List<string>();
            CheckChildren(this, issues);
            return issues;
        }
        static void CheckChildren(Control parent, List<string> issues) {
            var visible = parent.Controls.Cast<Control>().Where(c => c.Visible).ToList();
            // Children of scrolling panels may lie outside the client area, so that test is
            // skipped for them.
            bool scrolls = parent is ScrollableControl && ((ScrollableControl)parent).AutoScroll;
            for (int i = 0; i < visible.Count; i++) {
                var c = visible[i];
                if (!scrolls && !parent.ClientRectangle.Contains(c.Bounds)) issues.Add(Describe(c) + " dışarıda " + c.Bounds + " / " + parent.ClientRectangle);
                // Every pair of visible siblings is compared once, and each overlap is listed.
                for (int j = i + 1; j < visible.Count; j++) if (c.Bounds.IntersectsWith(visible[j].Bounds)) issues.Add(Describe(c) + " ile " + Describe(visible[j]) + " üst üste");
                if (c is ButtonBase) {
                    var preferred = c.GetPreferredSize(Size.Empty);
                    // Buttons, check boxes and radio buttons are flagged when smaller than their
                    // preferred size, which means cut-off text.
                    if (c.Width < preferred.Width || c.Height < preferred.Height) issues.Add(Describe(c) + " kesik " + c.Size + " < " + preferred);
                }
                // An up-down box's spinner and text box are its own parts, laid over each other by design.
                if (!(c is UpDownBase)) CheckChildren(c, issues);
            }
        }
        static string Describe(Control c) => c.GetType().Name + " “" + c.Text + "”";

        /// <summary>
        /// Paints the page as the canvas does into a PNG in folder and lists equal-size boxes
        /// whose pixel sizes differ from the first by more than 1.
        /// </summary>
        public List<string> CheckEqualPixels(string folder) {
            var issues = new List<string>();
            // The bitmap is at least 64 × 64 px, so a collapsed canvas still gets painted.
            using (var bitmap = new Bitmap(Math.Max(64, canvas.Width), Math.Max(64, canvas.Height))) {
                // Render also sets viewScale and viewOrigin for this bitmap, and the PixelRect
                // calls below use them.
                using (var g = Graphics.FromImage(bitmap)) { g.Clear(canvas.BackColor); Render(g, new Rectangle(Point.Empty, bitmap.Size)); }
                bitmap.Save(Path.Combine(folder, "sayfa.png"), ImageFormat.Png);
            }
            // The PNG is always written; the size comparison runs only in equal-size mode.
            if (!D.settings.equalSize) return issues;
            var rects = Boxes(D, D.page).Select(PixelRect).ToList();
            foreach (var r in rects.Skip(1))
                if (Math.Abs(r.Width - rects[0].Width) > 1 || Math.Abs(r.Height - rects[0].Height) > 1) issues.Add("Eşit ölçü kutusu farklı: " + r.Size + " / " + rects[0].Size);
            return issues;
        }
        /// <summary>
        /// finishing makes OnFormClosing skip the save question.
        /// </summary>
        public void FinishUiCheck() { finishing = true; Close(); }
    }
}
