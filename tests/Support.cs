using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// The tests share Program.Root, the registry, the clipboard and environment variables.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BaskiDiz.Tests
{
    static class Support
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Configuration = new DirectoryInfo(Path.Combine(Output, "..")).Name;

        internal static string Repo(string path) => Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", path));
        internal static string Built(string part, string file) => Repo(Path.Combine(part, "bin", Configuration, "net48", file));

        internal static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "baskidiz-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Opens one editor window the way --ui-check does: behind the licence, with no tray or
        /// inbox.
        /// </summary>
        internal static Workspace Work(string folder)
        {
            var work = new Workspace(new string[0], true, Path.Combine(folder, "session"));
            work.Windows[0].ClientSize = new Size(1280, 760);
            work.Windows[0].Show();
            Application.DoEvents();
            return work;
        }

        internal static string Picture(string folder, string name, int width, int height, Color color)
        {
            var path = Path.Combine(folder, name);
            using (var image = new Bitmap(width, height))
            using (var g = Graphics.FromImage(image)) { g.Clear(color); image.Save(path, ImageFormat.Png); }
            return path;
        }

        /// <summary>
        /// Runs a program under Mono as its callers do and returns its exit code and output.
        /// </summary>
        internal static (int code, byte[] output) Run(string exe, string arguments, byte[] input = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                process.StandardInput.Close();
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                Assert(process.WaitForExit(60000), exe + " did not end");
                return (process.ExitCode, output.ToArray());
            }
        }
        static void Assert(bool condition, string message) { if (!condition) throw new TimeoutException(message); }

        /// <summary>
        /// Starts the licence server stand-in on a free port and returns its address.
        /// </summary>
        internal static Process LicenseServer(out string url, string arguments = "")
        {
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + Repo("stubs/license_server.py") + "\" --port 0 " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            url = server.StandardOutput.ReadLine().Replace("listening on ", "");
            return server;
        }

        /// <summary>
        /// Pumps the message loop until done, as the window's own awaits need.
        /// </summary>
        internal static void Pump(Func<bool> done, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }
        internal static void Wait(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
        internal static void Add(Editor window, params string[] files) => Wait(window.ImportTransferredFiles(files));

        internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        internal static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);
        /// <summary>
        /// The up-down box that stands beside its label.
        /// </summary>
        internal static NumericUpDown Box(Control root, string label) => Find<Label>(root, UiLocale.Tr(label)).Parent.Controls.OfType<NumericUpDown>().Single();
        internal static void Click(Control root, string text) { Find<Button>(root, UiLocale.Tr(text)).PerformClick(); Application.DoEvents(); }

        /// <summary>
        /// Calls a control's protected On… method, as the window system would with a real event.
        /// </summary>
        internal static void Raise(Control control, string method, EventArgs e)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
        }
    }

    /// <summary>
    /// While it lives, answers each message box (Mono's MessageBoxForm) with Answer and keeps its
    /// text.
    /// </summary>
    sealed class Dialogs : IDisposable
    {
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30 };
        public readonly List<string> Seen = new List<string>();
        public DialogResult Answer = DialogResult.OK;

        public Dialogs()
        {
            timer.Tick += (_, __) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form);
                    Seen.Add(form.Text + ": " + text);
                    form.DialogResult = Answer;
                }
            };
            timer.Start();
        }
        public string All => string.Join("\n", Seen);
        public void Dispose() { timer.Dispose(); }
    }
}
