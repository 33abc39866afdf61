/*
 * Runs as the application's entry point with a per-user single-instance guard. A `--ui-check`
 * argument runs UI checks and exits. A second launch does not open a window; it writes requests as
 * files under Root, one per existing .raldatix argument or a show request when there are no
 * arguments, and then returns. The first launch runs the Workspace message loop while holding the
 * mutex. BackgroundEnabled reports whether a value named StartupName exists under the user's Run
 * key.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RaldaTix.Core;
using Microsoft.Win32;

namespace BaskiDiz
{
    static class Program
    {
        /// <summary>
        /// The current user's Run key; a value there starts a program at sign-in.
        /// </summary>
        internal const string StartupKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        internal const string StartupName = "RaldaTixWhatsApp";

        internal static bool BackgroundEnabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(StartupKey))
                {
                    // True only when the key exists and the value is a string; a missing key
                    // yields false through the null-conditional.
                    return key?.GetValue(StartupName) is string;
                }
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Only an argument list of exactly this one flag triggers the check mode.
            if (args.Length == 1 && args[0] == "--ui-check")
            {
                UiChecks.Run();
                return;
            }

            // Restricts protocols to TLS 1.2 and 1.3 for connections that honour
            // ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            bool createdNew;
            // The Local prefix scopes the mutex to the sign-in session, and the user name
            // separates users. createdNew is false when another instance already holds it.
            using (var mutex = new Mutex(true, "Local\\RaldaTix05-" + Environment.UserName, out createdNew))
            {
                if (!createdNew)
                {
                    // Zaten çalışan örneğe açılacak işleri ve göster isteğini ilet.
                    var openJobs = Path.Combine(Root, "OpenJobs");
                    Directory.CreateDirectory(openJobs);
                    // Only existing .raldatix files are handed on. Each gets a new GUID file
                    // name, so several launches never overwrite each other's requests.
                    foreach (var file in args.Where(x => x.EndsWith(".raldatix", StringComparison.OrdinalIgnoreCase) && File.Exists(x)))
                    {
                        Store.AtomicWrite(Path.Combine(openJobs, Guid.NewGuid().ToString("N") + ".txt"), Encoding.UTF8.GetBytes(Path.GetFullPath(file)));
                    }
                    // A show request is written only with no arguments at all; arguments with no
                    // matching file send nothing.
                    if (args.Length == 0)
                    {
                        Store.AtomicWrite(ShowRequest, new byte[] { 1 });
                    }
                    return;
                }

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Blocks until the main Workspace window closes.
                    Application.Run(new Workspace(args, false, null));
                }
                finally
                {
                    // Runs on the thread that created and owns the mutex, which ReleaseMutex
                    // requires; second instances never owned it and only dispose it.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Shared folder under LocalApplicationData where later launches drop OpenJobs requests and
        /// the ShowWindow marker.
        /// </summary>
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BaskiDiz");
        internal static readonly string ShowRequest = Path.Combine(Root, "ShowWindow");
    }
}
