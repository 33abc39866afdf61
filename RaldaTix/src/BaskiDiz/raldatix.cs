/*
 * Runs the application's message loop as a multi-window workspace: Workspace owns the list of
 * Editor windows, tracks the active one, and on an 800 ms timer polls folders under Program.Root
 * for a show request, a project-open request or a JSON print job, handing each to an editor. A
 * pause counter and an incoming flag keep that polling idle while dialogs, imports or busy editors
 * are running. On a normal launch the first window offers to restore autosaved sessions before the
 * timer starts, and a license monitor hides the windows and tray icon until authorization is
 * confirmed again. Photo caches bitmaps for one image, Canvas paints through a callback, and
 * UiChecks drives a test workspace through several window sizes and writes a report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using RaldaTix.Core;
using BaskiDiz.Shared;
using SFile = System.IO.File;

namespace BaskiDiz {
    sealed class Workspace : ApplicationContext {
        public readonly List<Editor> Windows = new List<Editor>();
        public Editor Active;
        /// <summary>
        /// Polling timer for the request folders; it starts only after the first window's startup
        /// work ends (or at once in background mode) and is stopped while authorization is
        /// rechecked.
        /// </summary>
        readonly System.Windows.Forms.Timer inbox = new System.Windows.Forms.Timer { Interval = 800 };
        WhatsAppTransfer whatsApp;
        NotifyIcon tray;
        /// <summary>
        /// pauses counts live Pause tokens and keeps Scan idle while above zero; serial only grows
        /// and feeds NextTitle.
        /// </summary>
        int pauses, serial;
        /// <summary>
        /// Set while one request is handled, so a tick that fires during an await returns instead
        /// of taking a second file.
        /// </summary>
        bool incoming;

        public Workspace(string[] args, bool testing = false, string testSession = null) {
            // In test mode only one editor is created, unshown, on the given session folder, and
            // none of the licensing, tray or polling setup runs.
            if (testing) { New(testSession, false); return; }
            // Installed before any await so continuations in the handlers below resume on the UI
            // thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            LicenseManager.Shared.IsBackgroundLaunch = args.Contains("--background");
            // Without authorization the process ends before any window or tray icon exists.
            if (!LicenseManager.Shared.EnsureAuthorizedOnLaunch()) { Environment.Exit(0); return; }
            LicenseManager.Shared.HasVisibleWindowProvider = () => Windows.Count > 0;
            // On a monitor callback the timer stops and all windows and the tray are hidden, then
            // authorization is checked again; success brings the same windows and tray back and
            // restarts polling, failure exits the process.
            LicenseManager.Shared.StartMonitoring(_ => {
                inbox.Stop();
                if (tray != null) tray.Visible = false;
                foreach (var window in Windows.ToArray()) window.Hide();
                if (LicenseManager.Shared.EnsureAuthorizedOnLaunch()) {
                    if (tray != null) tray.Visible = true;
                    foreach (var window in Windows.ToArray()) window.Show();
                    inbox.Start();
                } else { ExitThread(); Environment.Exit(0); }
            });
            whatsApp = new WhatsAppTransfer(this);
            if (Program.BackgroundEnabled) StartTray();
            inbox.Tick += async (_, __) => await Scan();
            // Background launch opens no window and only starts polling, so later requests or the
            // tray create editors.
            if (args.Contains("--background")) { inbox.Start(); return; }
            var first = New(testSession, false);
            // Startup work waits for Shown so message boxes have a visible owner; the Pause token
            // keeps Scan idle throughout, and the timer starts only after the block ends.
            first.Shown += async (_, __) => {
                using (Pause()) {
                    var sessions = Path.Combine(Program.Root, "Sessions");
                    var recoverable = new List<Tuple<string, Recovery>>();
                    if (Directory.Exists(sessions)) foreach (var directory in Directory.GetDirectories(sessions)) {
                        try {
                            var file = Path.Combine(directory, "recovery.json");
                            if (!SFile.Exists(file)) continue;
                            var data = Codec.Read<Recovery>(SFile.ReadAllBytes(file));
                            data.document.Validate();
                            // A session is recoverable only at format version 1 and when it holds
                            // photos, has a project path, or its fingerprint differs from the
                            // saved one; unreadable or invalid files are passed over by the empty
                            // catch.
                            if (data.version == 1 && (data.document.photos.Count > 0 || data.projectPath != null || data.document.Fingerprint() != data.savedFingerprint))
                                recoverable.Add(Tuple.Create(directory, data));
                        } catch { }
                    }
                    if (recoverable.Count > 0 && MessageBox.Show(first, recoverable.Count + " önceki çalışma bulundu. Son otomatik kayıtları geri yüklensin mi? Hayır seçerseniz kayıtlar korunur.", "Çalışmaları kurtar", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                        // Each recoverable session opens in its own new window on its own folder,
                        // and the blank first window is then closed; answering No leaves the
                        // recovery files untouched.
                        foreach (var work in recoverable) await New(work.Item1).Restore(work.Item2);
                        first.Close();
                    }
                    // Project paths from the command line open after recovery, each through Open
                    // so an already open project reuses its window.
                    foreach (var file in args.Where(x => x.EndsWith(".raldatix", StringComparison.OrdinalIgnoreCase))) await Open(file);
                }
                inbox.Start();
            };
            first.Show();
        }

        public Editor New(string session = null, bool show = true) {
            var w = new Editor(this, session);
            // The Activated handler keeps Active pointing at the window the user last focused.
            Windows.Add(w); w.Activated += (_, __) => Active = w;
            w.FormClosed += (_, __) => {
                // On close the last remaining window becomes Active; when none remain the app
                // exits, unless background mode keeps it alive, in which case NotifyOffline(false)
                // is called instead.
                Windows.Remove(w); RefreshNames(); Active = Windows.LastOrDefault();
                if (Active == null) { if (!Program.BackgroundEnabled) ExitThread(); else LicenseManager.Shared.NotifyOffline(false); }
            };
            // show is false for the first and test windows so their callers decide when they
            // appear.
            if (show) w.Show(); Active = w; RefreshNames(); return w;
        }
        /// <summary>
        /// Called after every add and close because each window's RefreshWorks depends on the
        /// current window list.
        /// </summary>
        public void RefreshNames() { foreach (var window in Windows.ToArray()) window.RefreshWorks(); }
        public async Task Open(string file) {
            // Paths are compared as plain strings ignoring case, so C:\A.raldatix and
            // c:\a.raldatix match and the existing window is only brought forward.
            var existing = Windows.FirstOrDefault(e => string.Equals(e.ProjectPath, file, StringComparison.OrdinalIgnoreCase));
            if (existing != null) { existing.Activate(); return; }
            // The active window is reused only when it is idle, not dirty, has no photos and no
            // project; otherwise a new window opens.
            var target = Active != null && !Active.Busy && !Active.Dirty && Active.D.photos.Count == 0 && Active.ProjectPath == null ? Active : New();
            await target.OpenProject(file);
        }
        public static string LibraryFolder { get { return Path.Combine(Program.Root, "Projects"); } }
        /// <summary>
        /// Lists the .raldatix files of the Projects folder, sorted by file name, in a modal dialog
        /// that can open, delete or hand off to the file picker; any exception ends in a message
        /// box.
        /// </summary>
        public async Task ChooseSavedWork() {
            try {
                Directory.CreateDirectory(LibraryFolder);
                var files = Directory.GetFiles(LibraryFolder, "*.raldatix").OrderBy(file => Path.GetFileName(file),
                    StringComparer.CurrentCultureIgnoreCase).ToList();
                using (Pause()) using (var dialog = new Form { Text = "Kayıtlı çalışmalar", Width = 460, Height = 350,
                    StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false })
                using (var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false }) {
                    list.Items.AddRange(files.Select(file => (object)Path.GetFileNameWithoutExtension(file)).ToArray());
                    if (files.Count > 0) list.SelectedIndex = 0;
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(5) };
                    var open = new Button { Text = "Çalışmayı aç", AutoSize = true, Enabled = files.Count > 0, DialogResult = DialogResult.OK };
                    var fromFile = new Button { Text = "Dosyadan aç…", AutoSize = true, DialogResult = DialogResult.Retry };
                    var close = new Button { Text = "Kapat", AutoSize = true, DialogResult = DialogResult.Cancel };
                    var delete = new Button { Text = "Seçili işi sil", AutoSize = true, Enabled = files.Count > 0 };
                    delete.Click += (_, __) => {
                        // files and list items stay aligned by removing the same index from both;
                        // the item that slid into place is selected, e.g. deleting index 2 of 3
                        // leaves 2 files and selects index 1.
                        var at = list.SelectedIndex;
                        if (at < 0) return;
                        if (MessageBox.Show(dialog, "“" + Path.GetFileNameWithoutExtension(files[at]) + "” silinsin mi?",
                            "Kayıtlı işi sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                        try {
                            SFile.Delete(files[at]); files.RemoveAt(at); list.Items.RemoveAt(at);
                            if (files.Count > 0) list.SelectedIndex = Math.Min(at, files.Count - 1);
                            open.Enabled = delete.Enabled = files.Count > 0;
                        } catch (Exception x) { MessageBox.Show(dialog, x.Message, "İş silinemedi"); }
                    };
                    buttons.Controls.AddRange(new Control[] { open, delete, fromFile, close });
                    dialog.Controls.Add(list);
                    if (files.Count == 0) dialog.Controls.Add(new Label { Text = "Henüz kayıtlı çalışma yok. Kaydet ile ilk çalışmanı ekle.", Dock = DockStyle.Top, Height = 34 });
                    dialog.Controls.Add(buttons); dialog.AcceptButton = open; dialog.CancelButton = close;
                    // Double-click closes the dialog with OK, the same as the accept button.
                    list.DoubleClick += (_, __) => { if (list.SelectedIndex >= 0) dialog.DialogResult = DialogResult.OK; };
                    // The dialog is modal, so the chosen project opens after it closes while the
                    // pause is still held; Retry from the file button hands off to ChooseOpen.
                    var result = dialog.ShowDialog(Active);
                    if (result == DialogResult.OK && list.SelectedIndex >= 0) await Open(files[list.SelectedIndex]);
                    else if (result == DialogResult.Retry) await ChooseOpen();
                }
            } catch (Exception x) { MessageBox.Show(Active, x.Message, "Kayıtlı çalışmalar"); }
        }
        public async Task ChooseOpen() {
            // The pause covers both the picker and the open that follows it.
            using (Pause())
            using (var dialog = new OpenFileDialog { Filter = "SolsaRex projesi|*.raldatix" })
                if (dialog.ShowDialog(Active) == DialogResult.OK) await Open(dialog.FileName);
        }
        async Task Scan() {
            // One tick handles at most one request, in priority order: show request, then the
            // oldest OpenJobs text file, then the oldest Jobs JSON file.
            if (incoming || pauses > 0 || Windows.Any(e => e.Busy) || (Form.ActiveForm != null && Form.ActiveForm.Modal)) return;
            if (SFile.Exists(Program.ShowRequest)) { SFile.Delete(Program.ShowRequest); ShowEditor(); }
            var openDirectory = Path.Combine(Program.Root, "OpenJobs");
            if (Directory.Exists(openDirectory)) {
                // Only files whose name parses as a GUID are considered, and the one written
                // earliest goes first.
                var requestFile = Directory.GetFiles(openDirectory, "*.txt").Where(f => Guid.TryParse(Path.GetFileNameWithoutExtension(f), out var g))
                    .OrderBy(f => SFile.GetLastWriteTimeUtc(f)).FirstOrDefault();
                if (requestFile != null) {
                    incoming = true;
                    try {
                        // The request holds nothing but a project path, so anything over 32 KB is
                        // deleted and rejected before it is read.
                        if (new FileInfo(requestFile).Length > 32 * 1024) { SFile.Delete(requestFile); throw new Exception("Proje yolu çok uzun."); }
                        // The request is deleted as soon as it is read, so it is not picked up
                        // again even if opening fails.
                        var projectFile = SFile.ReadAllText(requestFile); SFile.Delete(requestFile);
                        if (!projectFile.EndsWith(".raldatix", StringComparison.OrdinalIgnoreCase) || !SFile.Exists(projectFile))
                            throw new Exception("Proje bulunamadı.");
                        await Open(projectFile); if (Active != null) Active.Activate();
                    } catch (Exception x) { using (Pause()) MessageBox.Show(Active, x.Message, "Proje açılamadı"); }
                    finally { incoming = false; }
                    return;
                }
            }
            var directory = Path.Combine(Program.Root, "Jobs");
            if (!Directory.Exists(directory)) return;
            var file = Directory.GetFiles(directory, "*.json").Where(f => Guid.TryParse(Path.GetFileNameWithoutExtension(f), out _))
                .OrderBy(f => SFile.GetLastWriteTimeUtc(f)).FirstOrDefault();
            if (file == null) return;
            incoming = true;
            try {
                // Jobs over 8 MB are refused before parsing, and the serializer limit matches that
                // size.
                if (new FileInfo(file).Length > 8 * 1024 * 1024) throw new Exception("Aktarım çok büyük.");
                var job = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Deserialize<PrintJob>(SFile.ReadAllText(file));
                // A job is accepted only with version 1, 1 to 100 photos, a count from 1 to 36,
                // paper A3, A4 or A5, and every photo passing Layout.IsTransferPhoto; anything
                // else takes the failure path.
                if (job == null || job.version != 1 || job.photos == null || job.photos.Count < 1 || job.photos.Count > 100 || job.count < 1 || job.count > 36 || !new[] { "A3", "A4", "A5" }.Contains(job.paper) || job.photos.Any(p => !Layout.IsTransferPhoto(p))) throw new Exception("Geçersiz aktarım; yalnızca asıl görseller kabul edilir.");
                var visibleTarget = Active;
                var appendToActive = false;
                // When the active editor cannot start an import, the user decides: Yes appends to
                // it, No opens a new window, Cancel deletes the job file without importing.
                if (visibleTarget != null && !visibleTarget.CanStartImport) {
                    if (visibleTarget.WindowState == FormWindowState.Minimized) visibleTarget.WindowState = FormWindowState.Normal;
                    visibleTarget.Activate();
                    var decision = MessageBox.Show(visibleTarget, job.photos.Count + " görsel “" + visibleTarget.D.title + "” çalışmasına eklensin mi?\n\nEvet: Mevcut çalışmaya ekle\nHayır: Yeni çalışma aç", "Tarayıcıdan gelen görseller", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (decision == DialogResult.Cancel) { SFile.Delete(file); return; }
                    appendToActive = decision == DialogResult.Yes;
                }
                // With no active window a new one is made; an active window that can import, or
                // one the user chose to append to, is used directly, e.g. after No the job goes to
                // New().
                var target = appendToActive || visibleTarget?.CanStartImport == true ? visibleTarget : New();
                if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal;
                // The job file is deleted before the import so no later tick can take it while the
                // await runs.
                SFile.Delete(file); await target.ImportJob(job, appendToActive); target.Activate();
            } catch (Exception x) {
                var failure = Path.Combine(Program.Root, "FailedJobs"); Directory.CreateDirectory(failure);
                // A failed job still on disk is moved to FailedJobs under a fresh GUID name, which
                // keeps it out of the Jobs scan.
                if (SFile.Exists(file)) SFile.Move(file, Path.Combine(failure, Guid.NewGuid() + ".json"));
                MessageBox.Show(Active, x.Message, "Chrome aktarımı");
            } finally { incoming = false; }
        }

        public bool TransferAvailable {
            get {
                // Same idle conditions as Scan, plus authorization; the tray exit item relies on
                // it.
                if (!LicenseManager.Shared.IsAuthorized || incoming || pauses != 0) return false;
                if (Windows.Any(e => e.Busy) || (Form.ActiveForm != null && Form.ActiveForm.Modal)) return false;
                return true;
            }
        }

        internal Editor ShowEditor() {
            // Returns null when unauthorized; otherwise reuses Active or creates a shown window,
            // restores it from minimized and brings it forward.
            if (!LicenseManager.Shared.IsAuthorized) return null;
            var target = Active ?? New(null, true);
            if (target.WindowState == FormWindowState.Minimized) target.WindowState = FormWindowState.Normal;
            target.Show(); target.Activate(); LicenseManager.Shared.CheckNowInBackground(); return target;
        }
        internal async Task ImportWhatsApp(string[] files) {
            if (!LicenseManager.Shared.IsAuthorized) return;
            // Files are imported into whichever editor ShowEditor returned, so a new window
            // appears when none is open.
            var target = ShowEditor(); if (target == null) return; await target.ImportTransferredFiles(files);
        }
        void StartTray() {
            var menu = new ContextMenuStrip();
            menu.Items.Add("SolsaRex’yı aç", null, (_, __) => ShowEditor());
            menu.Items.Add("Kısayol yardımcısından çık", null, (_, __) => {
                // Exiting from the tray is refused while any window is open or a request could
                // still be in progress.
                if (Windows.Count != 0 || !TransferAvailable) { MessageBox.Show("Önce aktarımı tamamlayın ve SolsaRex pencerelerini kapatın.", "SolsaRex"); return; }
                ExitThread();
            });
            tray = new NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "SolsaRex WhatsApp kısayolu", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += (_, __) => ShowEditor();
        }
        protected override void ExitThreadCore() {
            // Monitoring, timer, transfer and tray icon are shut down before the base class ends
            // the message loop.
            LicenseManager.Shared.StopMonitoring(); LicenseManager.Shared.NotifyOffline(true); inbox.Stop();
            if (whatsApp != null) whatsApp.Dispose(); if (tray != null) tray.Dispose();
            base.ExitThreadCore();
        }
        /// <summary>
        /// Titles count from 1 per workspace, e.g. the third call returns "Çalışma 3".
        /// </summary>
        public string NextTitle() { return "Çalışma " + (++serial); }
        /// <summary>
        /// Each call raises pauses; disposing the token lowers it once, and a second Dispose does
        /// nothing because the action is cleared.
        /// </summary>
        public IDisposable Pause() { pauses++; return new PauseToken(() => pauses--); }
        sealed class PauseToken : IDisposable {
            Action action;
            public PauseToken(Action a) { action = a; }
            public void Dispose() { if (action != null) action(); action = null; }
        }
    }


    sealed class Photo : IDisposable {
        public string Path;
        public int Width, Height;
        public Bitmap Preview;
        public Bitmap EnhancedPreview;
        public Bitmap GetEnhancedPreview() {
            // The enhanced bitmap is built once from Preview and cached; with neither bitmap set,
            // null is returned.
            if (EnhancedPreview == null && Preview != null) EnhancedPreview = DocumentScanner.Enhance(Preview);
            return EnhancedPreview ?? Preview;
        }
        public void Dispose() { if (Preview != null) Preview.Dispose(); if (EnhancedPreview != null) EnhancedPreview.Dispose(); }
    }

    sealed class Canvas : Control {
        public Action<Graphics, Rectangle> Render;
        /// <summary>
        /// Double buffering and ResizeRedraw make each resize repaint the whole client area through
        /// Render without flicker.
        /// </summary>
        public Canvas() { DoubleBuffered = true; BackColor = Color.FromArgb(232, 239, 237); Dock = DockStyle.Fill; ResizeRedraw = true; }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); if (Render != null) Render(e.Graphics, ClientRectangle); }
    }

    static class UiChecks {
        /// <summary>
        /// Builds a test workspace in a timestamped Diagnostics folder, lays the first editor out
        /// at seven client sizes in normal and equal mode, records layout issues and a screenshot
        /// per case, then adds the pixel check.
        /// </summary>
        internal static void Run() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            var folder = Path.Combine(Program.Root, "Diagnostics", "UI-0.5.43-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(folder); var lines = new List<string> { "SolsaRex 0.5.43 - gerçek Windows arayüz denetimi", "Bu test yalnız çalıştırıldığı Windows DPI ayarını ölçer." }; int failures = 0;
            try {
                using (var work = new Workspace(new string[0], true, Path.Combine(folder, "session"))) {
                    var window = work.Windows[0]; window.ShowInTaskbar = false; window.Show(); Application.DoEvents(); window.SeedUiCheckPhoto();
                    foreach (var equal in new[] { false, true }) foreach (var size in new[] { new Size(640, 480), new Size(800, 600), new Size(1024, 600), new Size(1280, 720), new Size(1366, 768), new Size(1600, 900), new Size(1920, 1080) }) {
                        // MinimumSize is cleared first so small sizes such as 640x480 are not
                        // clamped by the window's minimum.
                        window.SetEqualUiCheck(equal); window.MinimumSize = Size.Empty; window.ClientSize = size; window.PerformLayout(); Application.DoEvents();
                        var issues = window.CheckUiLayout(); failures += issues.Count; lines.Add((equal ? "Eşit ölçü " : "Normal ") + size.Width + "x" + size.Height + " @ " + window.DeviceDpi + " DPI: " + (issues.Count == 0 ? "PASS" : string.Join("; ", issues)));
                        using (var bitmap = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, window.Size)); bitmap.Save(Path.Combine(folder, (equal ? "esit-" : "normal-") + size.Width + "x" + size.Height + ".png")); }
                    }
                    var pixelIssues = window.CheckEqualPixels(folder); lines.AddRange(pixelIssues); failures += pixelIssues.Count;
                    window.FinishUiCheck();
                }
            } catch (Exception x) { failures++; lines.Add(x.ToString()); }
            // An exception counts as one failure with its full text; the exit code is 0 only when
            // no issue was recorded.
            lines.Add("Hata: " + failures); File.WriteAllLines(Path.Combine(folder, "Sonuc.txt"), lines, System.Text.Encoding.UTF8); Environment.ExitCode = failures == 0 ? 0 : 1;
        }
    }

}
