/*
 * Runs the built programs as their callers do. The native-messaging host gets length-prefixed JSON
 * on standard input, the updater gets command-line arguments, and the installer form is clicked
 * while the registry and files it writes are checked. Framed and Reply build and read the host's
 * 4-byte-length messages. KeptUserKeys snapshots the CurrentUser keys the installer touches and
 * restores them afterwards. The installer test ends by pinging the host it installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static BaskiDiz.Tests.Support;

namespace BaskiDiz.Tests
{
    /// <summary>
    /// The host, the updater and the installer, run as their callers run them.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Prefixes the UTF-8 body with its length as a 4-byte int in machine byte order. For
        /// example, "{}" becomes 2,0,0,0 followed by the two bytes of "{}".
        /// </summary>
        static byte[] Framed(string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
        }
        /// <summary>
        /// Reads the length from the first 4 bytes and decodes exactly that many bytes after them;
        /// anything further in the output is ignored.
        /// </summary>
        static string Reply(byte[] output) => Encoding.UTF8.GetString(output, 4, BitConverter.ToInt32(output, 0));

        [Fact]
        public void HostAnswersThePingAndQueuesNothingWithoutALicence()
        {
            var host = Built("BaskiDiz.Host", "BaskiDiz.Host.exe");
            var ping = Run(host, "", Framed("{\"type\":\"raldatix-ping\"}"));
            Assert.Equal(0, ping.code);
            // The reply is compared as exact text, so field order and the reported version both
            // count. Here "found" is false.
            Assert.Equal("{\"ok\":true,\"version\":\"1.1.0\",\"protocol\":1,\"installed\":true,\"found\":false}", Reply(ping.output));

            // A print job without an activated licence is refused: exit code 1 and an "ok":false
            // reply naming the missing activation.
            var job = Run(host, "", Framed("{\"version\":1,\"paper\":\"A4\",\"count\":4,\"photos\":[{\"url\":\"https://ornek.example/a.jpg\",\"quality\":\"original\",\"title\":\"a\"}]}"));
            Assert.Equal(1, job.code);
            Assert.Contains("\"ok\":false", Reply(job.output));
            Assert.Contains("etkinleştirilmemiş", Reply(job.output));
            // A frame that declares one byte and carries only "{", which is not complete JSON,
            // must also exit with 1.
            Assert.Equal(1, Run(host, "", new byte[] { 1, 0, 0, 0, 0x7b }).code);
        }

        [Fact]
        public void UpdaterCopiesTheStagedFilesOverTheInstall()
        {
            var updater = Built("RaldaTix.Updater", "RaldaTix.Updater.exe");
            var staging = NewFolder(); var install = NewFolder();
            Directory.CreateDirectory(Path.Combine(staging, "x64"));
            File.WriteAllText(Path.Combine(staging, "RaldaTix.exe"), "yeni");
            File.WriteAllText(Path.Combine(staging, "x64", "libSkiaSharp.so"), "yerel");
            File.WriteAllText(Path.Combine(install, "RaldaTix.exe"), "eski");
            // With only "0" and the staging folder and no install folder, the updater exits with
            // 1.
            Assert.Equal(1, Run(updater, "0 \"" + staging + "\"").code);
            // A file that can never be written (a link into a missing folder, as a file Windows
            // keeps locked) fails the update: 1, and the staged files stay for the next try.
            var update = "0 \"" + staging + "\" \"" + install + "\" \"" + Path.Combine(install, "yok.exe") + "\"";
            Directory.CreateDirectory(Path.Combine(install, "x64"));
            var locked = Path.Combine(install, "x64", "libSkiaSharp.so");
            // ln -s makes a link to a path inside the missing folder "yok", so writing through the
            // link fails.
            Process.Start("ln", "-s \"" + Path.Combine(install, "yok", "x") + "\" \"" + locked + "\"").WaitForExit();
            Assert.Equal(1, Run(updater, update).code);
            // The failed run leaves the staged file in place.
            Assert.True(File.Exists(Path.Combine(staging, "x64", "libSkiaSharp.so")));
            File.Delete(locked);
            // Once the link is gone, the same arguments succeed, the staged contents replace the
            // old ones, and the staging folder is removed.
            Assert.Equal(0, Run(updater, update).code);
            Assert.Equal("yeni", File.ReadAllText(Path.Combine(install, "RaldaTix.exe")));
            Assert.Equal("yerel", File.ReadAllText(Path.Combine(install, "x64", "libSkiaSharp.so")));
            Assert.False(Directory.Exists(staging));
        }

        [Fact]
        public void EmbeddedPayloadCarriesItsHashAndThePrograms()
        {
            var assembly = typeof(Installer).Assembly;
            using (var zip = assembly.GetManifestResourceStream("payload.zip"))
            using (var hash = new StreamReader(assembly.GetManifestResourceStream("payload.sha256")))
            using (var sha = SHA256.Create())
            {
                // The stored hash is compared as lowercase hex without dashes against the trimmed
                // resource text.
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant(), hash.ReadToEnd().Trim());
                // ComputeHash read the stream to its end, so it is rewound before the archive is
                // opened.
                zip.Position = 0;
                using (var archive = new ZipArchive(zip))
                    Assert.Empty(new[] { "Baglantiyi-kaldir.cmd", "windows/RaldaTix.exe", "windows/RaldaTix.Updater.exe", "windows/BaskiDiz.Host.exe", "windows/SkiaSharp.dll", "windows/x64/libSkiaSharp.so" }
                        .Except(archive.Entries.Select(e => e.FullName)));
            }
        }

        [Fact]
        public void InstallerUnpacksRegistersAndConnectsChrome()
        {
            // The test needs MONO_REGISTRY_PATH set, because the machine-wide keys are read from
            // there.
            var registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            Assert.False(string.IsNullOrEmpty(registry), "the test command points MONO_REGISTRY_PATH at a fresh folder");
            var release = Path.Combine(registry, "LocalMachine", "software", "microsoft", "net framework setup");
            // The .NET Framework setup keys are deleted so the first install finds no .NET 4.8 and
            // stops with a message.
            if (Directory.Exists(release)) Directory.Delete(release, true);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BaskiDiz", "Program", "Current");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            const string key = @"Software\Google\Chrome\NativeMessagingHosts\com.baskidiz.bridge";
            // The four user keys are snapshotted here and restored after both installs, since they
            // are written outside the test's registry folder.
            using (new KeptUserKeys(@"Software\Classes\.raldatix", @"Software\Classes\RaldaTix.Project", Program.StartupKey, key))
            {
                using (var dialogs = new Dialogs())
                using (var installer = new Installer())
                {
                    installer.Show();
                    // With the startup box cleared, no Run value may be written.
                    Find<CheckBox>(installer, "Windows açıldığında WhatsApp kısayolunu etkinleştir").Checked = false;
                    Click(installer, "1. Programı kur");
                    Assert.Contains(".NET Framework 4.8 gerekiyor", dialogs.All);
                    Assert.False(File.Exists(Path.Combine(folder, "windows", "RaldaTix.exe")));

                    // The script writes registry values that make .NET 4.8 look installed, so the
                    // second click installs.
                    Assert.Equal(0, System.Diagnostics.Process.Start("sh", "\"" + Repo("stubs/net48-registry.sh") + "\"").WaitForExitCode());
                    Click(installer, "1. Programı kur");
                    Assert.True(File.Exists(Path.Combine(folder, "Baglantiyi-kaldir.cmd")));
                    Assert.True(File.Exists(Path.Combine(folder, "windows", "RaldaTix.Updater.exe")));
                    // The project file type opens with the installed RaldaTix.exe and passes the
                    // file as "%1".
                    using (var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes\RaldaTix.Project\shell\open\command"))
                        Assert.Equal("\"" + Path.Combine(folder, "windows", "RaldaTix.exe") + "\" \"%1\"", classes.GetValue(""));
                    using (var run = Registry.CurrentUser.OpenSubKey(Program.StartupKey))
                        Assert.Null(run?.GetValue(Program.StartupName));

                    // An id shorter than 32 letters is refused with a message.
                    All(installer).OfType<TextBox>().Single().Text = "kimlik";
                    Click(installer, "3. Chrome bağlantısını tamamla");
                    Assert.Contains("32 harfli kimliğini girin", dialogs.All);
                    All(installer).OfType<TextBox>().Single().Text = "bhinfkoclgimeklmgkknbmofnnnnhgfh";
                    Click(installer, "3. Chrome bağlantısını tamamla");
                    var manifest = Path.Combine(folder, "windows", "com.baskidiz.bridge.json");
                    // The Chrome host key's default value points at the manifest that was written.
                    using (var chrome = Registry.CurrentUser.OpenSubKey(key)) Assert.Equal(manifest, chrome.GetValue(""));

                }
                // A second install keeps the extension that was connected.
                using (var dialogs = new Dialogs())
                using (var installer = new Installer())
                {
                    installer.Show();
                    Click(installer, "1. Programı kur");
                    var manifest = Path.Combine(folder, "windows", "com.baskidiz.bridge.json");
                    var text = File.ReadAllText(manifest);
                    // The reinstall rewrites the manifest but keeps the extension origin connected
                    // before, along with the installed host path.
                    Assert.Contains("chrome-extension://bhinfkoclgimeklmgkknbmofnnnnhgfh/", text);
                    Assert.Contains("\"path\":\"" + Path.Combine(folder, "windows", "BaskiDiz.Host.exe") + "\"", text);
                    Assert.StartsWith("Güncelleme tamamlandı.", installer.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Bottom).Text);
                }
                var ping = Run(Path.Combine(folder, "windows", "BaskiDiz.Host.exe"), "", Framed("{\"type\":\"raldatix-ping\"}"));
                // The installed host now reports "found":true, unlike the ping from the build
                // folder.
                Assert.Contains("\"found\":true", Reply(ping.output));
            }
        }
    }

    /// <summary>
    /// Puts back the user's own registry keys that the installer writes: Mono keeps CurrentUser
    /// under $HOME whatever MONO_REGISTRY_PATH says. A key that was missing goes away again from
    /// its highest missing parent below the top level.
    /// </summary>
    sealed class KeptUserKeys : IDisposable
    {
        /// <summary>
        /// A snapshot of one key: each value with its kind, and each subkey as a nested Tree.
        /// </summary>
        sealed class Tree
        {
            internal readonly Dictionary<string, (object value, RegistryValueKind kind)> Values = new Dictionary<string, (object, RegistryValueKind)>();
            internal readonly Dictionary<string, Tree> Keys = new Dictionary<string, Tree>();
        }
        readonly Dictionary<string, Tree> kept = new Dictionary<string, Tree>();

        /// <summary>
        /// For each path, climbs to the highest missing ancestor below the top level and snapshots
        /// it, or records null if it is missing. For example, if Software\Google is absent, the
        /// Chrome host path is kept as Software\Google with a null snapshot, so Dispose removes the
        /// whole chain the installer created.
        /// </summary>
        internal KeptUserKeys(params string[] paths)
        {
            foreach (var wanted in paths)
            {
                var path = wanted;
                // Mono answers for a top-level key such as Software even when it holds nothing.
                for (var parent = Parent(path); parent.Contains('\\') && !Exists(parent); parent = Parent(path)) path = parent;
                kept[path] = Read(path);
            }
        }
        static string Parent(string path) => path.Substring(0, path.LastIndexOf('\\'));
        static bool Exists(string path) { using (var key = Registry.CurrentUser.OpenSubKey(path)) return key != null; }
        static Tree Read(string path) { using (var key = Registry.CurrentUser.OpenSubKey(path)) return key == null ? null : Read(key); }
        static Tree Read(RegistryKey key)
        {
            var tree = new Tree();
            // DoNotExpandEnvironmentNames keeps expandable strings unexpanded, so writing them
            // back gives the same stored text.
            foreach (var name in key.GetValueNames()) tree.Values[name] = (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name));
            foreach (var name in key.GetSubKeyNames()) using (var sub = key.OpenSubKey(name)) tree.Keys[name] = Read(sub);
            return tree;
        }
        static void Write(RegistryKey key, Tree tree)
        {
            foreach (var value in tree.Values) key.SetValue(value.Key, value.Value.value, value.Value.kind);
            foreach (var sub in tree.Keys) using (var child = key.CreateSubKey(sub.Key)) Write(child, sub.Value);
        }
        /// <summary>
        /// Each kept key is deleted (false means a missing key raises no error) and then rebuilt
        /// from its snapshot. A key that was missing stays deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (var path in kept)
            {
                Registry.CurrentUser.DeleteSubKeyTree(path.Key, false);
                if (path.Value != null) using (var key = Registry.CurrentUser.CreateSubKey(path.Key)) Write(key, path.Value);
            }
        }
    }

    static class ProcessExtensions
    {
        /// <summary>
        /// Waits for the process to end and returns its exit code.
        /// </summary>
        internal static int WaitForExitCode(this System.Diagnostics.Process process) { process.WaitForExit(); return process.ExitCode; }
    }
}
