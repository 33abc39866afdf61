using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BaskiDiz {
    /// <summary>
    /// The Ctrl+Shift+Y shortcut for WhatsApp Desktop: copies the photos selected there and hands
    /// them to the workspace. Pressed in another program, the key goes on to that program (Chrome
    /// takes the same shortcut). Where the hot key cannot be registered the transfer stays off.
    /// </summary>
    sealed class WhatsAppTransfer : IDisposable {
        const int HotKeyId = 0x5259, WmHotKey = 0x0312, ModControl = 0x2, ModShift = 0x4, KeyUp = 0x2;
        static readonly string[] ImageTypes = { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp" };
        readonly Workspace workspace;
        HotKeyWindow window;

        public WhatsAppTransfer(Workspace workspace) {
            this.workspace = workspace;
            try {
                // Where there is no user32 (Mono) this throws before any window is made.
                GetForegroundWindow();
                window = new HotKeyWindow(this);
                window.CreateHandle(new CreateParams());
                if (RegisterHotKey(window.Handle, HotKeyId, ModControl | ModShift, (uint)Keys.Y)) return;
                // Another program holds the hot key: the transfer stays off.
                window.DestroyHandle();
            } catch (Exception x) when (x is DllNotFoundException || x is EntryPointNotFoundException) { }
            window = null;
        }

        async void OnHotKey() {
            if (!FromWhatsApp()) {
                // The hot key is let go while Y is sent on (the user still holds Ctrl and Shift),
                // then taken again.
                UnregisterHotKey(window.Handle, HotKeyId);
                keybd_event((byte)Keys.Y, 0, 0, UIntPtr.Zero); keybd_event((byte)Keys.Y, 0, KeyUp, UIntPtr.Zero);
                RegisterHotKey(window.Handle, HotKeyId, ModControl | ModShift, (uint)Keys.Y);
                return;
            }
            if (!workspace.TransferAvailable) return;
            // The user still holds Shift; it is released first so the copy is a plain Ctrl+C.
            keybd_event((byte)Keys.ShiftKey, 0, KeyUp, UIntPtr.Zero);
            Clipboard.Clear();
            keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero); keybd_event((byte)Keys.C, 0, 0, UIntPtr.Zero);
            keybd_event((byte)Keys.C, 0, KeyUp, UIntPtr.Zero); keybd_event((byte)Keys.ControlKey, 0, KeyUp, UIntPtr.Zero);
            var folder = Path.Combine(Program.Root, "WhatsApp", Guid.NewGuid().ToString("N"));
            string[] files = null;
            // WhatsApp fills the clipboard a moment after the keys; it is read for up to 3 seconds.
            for (int i = 0; i < 30 && (files == null || files.Length == 0); i++) {
                Thread.Sleep(100); Application.DoEvents();
                try { files = ReadClipboard(folder); } catch (ExternalException) { }
            }
            if (files == null || files.Length == 0) { MessageBox.Show("WhatsApp’ta kopyalanacak fotoğraf bulunamadı. Fotoğrafları seçip yeniden deneyin.", UiLocale.Brand); return; }
            try { await workspace.ImportWhatsApp(files); } finally { try { Directory.Delete(folder, true); } catch { } }
        }

        static bool FromWhatsApp() {
            GetWindowThreadProcessId(GetForegroundWindow(), out var id);
            try { using (var process = Process.GetProcessById((int)id)) return process.ProcessName.Equals("WhatsApp", StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Copies the clipboard's image files into a fresh folder, or saves its image there as PNG,
        /// and returns the files; none when the clipboard holds neither.
        /// </summary>
        internal static string[] ReadClipboard(string folder) {
            var result = new List<string>();
            if (Clipboard.ContainsFileDropList()) {
                foreach (var file in Clipboard.GetFileDropList().Cast<string>().Where(f => File.Exists(f) && ImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant()))) {
                    Directory.CreateDirectory(folder);
                    var copy = Path.Combine(folder, Path.GetFileName(file));
                    File.Copy(file, copy, true); result.Add(copy);
                }
            } else if (Clipboard.ContainsImage()) {
                using (var image = Clipboard.GetImage()) if (image != null) {
                    Directory.CreateDirectory(folder);
                    var file = Path.Combine(folder, "WhatsApp-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                    image.Save(file, ImageFormat.Png); result.Add(file);
                }
            }
            return result.ToArray();
        }

        public void Dispose() {
            if (window == null) return;
            UnregisterHotKey(window.Handle, HotKeyId); window.DestroyHandle(); window = null;
        }

        sealed class HotKeyWindow : NativeWindow {
            readonly WhatsAppTransfer owner;
            public HotKeyWindow(WhatsAppTransfer owner) { this.owner = owner; }
            protected override void WndProc(ref Message m) {
                if (m.Msg == WmHotKey && (int)m.WParam == HotKeyId) owner.OnHotKey();
                base.WndProc(ref m);
            }
        }

        [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
    }
}
