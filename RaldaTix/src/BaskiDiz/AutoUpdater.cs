/*
 * Shows an update dialog for an UpdatePayload, then downloads, checks and applies the update,
 * ending the running process on success. The install button's handler runs the whole pipeline on
 * the UI thread between awaits: HTTPS-only download with live progress, SHA-256 comparison, then
 * ExtractAndLaunchUpdater on the thread pool. ExtractAndLaunchUpdater unpacks the zip into a fresh
 * temp folder and starts a separate updater executable, or a PowerShell script if none exists,
 * passing it this process's id. Two local flags, installing and completed, are shared by the
 * button, closing and post-dialog logic to block dismissal mid-install and to decide whether to
 * exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BaskiDiz.Shared;

namespace BaskiDiz
{
    /// <summary>
    /// 1.1.2 sürümünden yükseltme ekranı.
    /// </summary>
    internal static class AutoUpdater
    {
        /// <summary>
        /// Returns to the caller only when the update is optional and was not installed; a
        /// successful install ends the process inside the click handler, and a dismissed mandatory
        /// update ends it after the dialog closes.
        /// </summary>
        internal static void PromptAndInstall(UpdatePayload update)
        {
            // The using declaration disposes the form and its child controls once ShowDialog
            // returns.
            using var form = new Form();
            form.Text = "SolsaRex Güncelleme";
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.TopMost = true;
            form.ClientSize = new Size(540, 385);
            form.BackColor = Color.FromArgb(246, 243, 236);
            form.Font = new Font("Segoe UI", 9.5f);

            // The badge text and its red or green colours depend only on update.mandatory.
            var badge = new Label
            {
                Text = update.mandatory ? "ZORUNLU GÜNCELLEME" : "YENİ SÜRÜM HAZIR",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = update.mandatory ? Color.FromArgb(166, 52, 52) : Color.FromArgb(38, 107, 71),
                BackColor = update.mandatory ? Color.FromArgb(244, 228, 226) : Color.FromArgb(229, 240, 232),
                Location = new Point(28, 22),
                AutoSize = true,
                Padding = new Padding(8, 4, 8, 4)
            };
            var title = new Label
            {
                Text = "SolsaRex v" + update.version + " Güncellemesi Hazır",
                Font = new Font("Segoe UI", 14.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(42, 38, 34),
                Location = new Point(26, 56),
                AutoSize = true
            };
            // Only the right-hand version comes from the payload; the current version is fixed
            // text.
            var lblVersionInfo = new Label
            {
                Text = "Mevcut sürüm: v1.1.2   →   Yeni sürüm: v" + update.version,
                Font = new Font("Consolas", 9.5f),
                ForeColor = Color.FromArgb(120, 113, 104),
                Location = new Point(28, 88),
                AutoSize = true
            };
            var notesHeader = new Label
            {
                Text = "Bu sürümdeki yenilikler:",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(82, 76, 69),
                Location = new Point(14, 12),
                AutoSize = true
            };
            // A null, empty or whitespace-only releaseNotes falls back to the generic sentence.
            var lblNotes = new Label
            {
                Text = string.IsNullOrWhiteSpace(update.releaseNotes) ? "Performans iyileştirmeleri ve hata düzeltmeleri içerir." : update.releaseNotes,
                Font = new Font("Segoe UI", 9.8f),
                ForeColor = Color.FromArgb(42, 38, 34),
                Location = new Point(14, 36),
                Size = new Size(454, 80)
            };
            // notesHeader and lblNotes use coordinates relative to this panel, not to the form.
            var summaryPanel = new Panel
            {
                Location = new Point(28, 118),
                Size = new Size(484, 128),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            summaryPanel.Controls.AddRange(new Control[] { notesHeader, lblNotes });
            
            // Stays hidden until installation starts; the 0–100 range matches the percentage
            // computed during the download.
            var progress = new ProgressBar
            {
                Location = new Point(28, 260),
                Size = new Size(484, 18),
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Visible = false
            };

            var lblStatus = new Label
            {
                Text = update.mandatory
                    ? "Devam etmek için güncellemeyi yüklemeniz gerekiyor. İşlem ~15 saniye sürer ve program otomatik yeniden açılır."
                    : "Güncelleme arka planda indirilir ve program otomatik yeniden başlatılır.",
                Font = new Font("Segoe UI", 8.8f),
                ForeColor = Color.FromArgb(120, 113, 104),
                Location = new Point(28, 284),
                Size = new Size(484, 34)
            };

            // Both flags are captured by the lambdas below, so every handler and the code after
            // ShowDialog see the same values.
            bool installing = false;
            bool completed = false;

            var btnLater = new Button
            {
                Text = update.mandatory ? "Çıkış" : "Daha Sonra",
                Location = new Point(28, 328),
                Size = new Size(135, 38),
                FlatStyle = FlatStyle.System
            };
            var btnInstall = new Button
            {
                Text = "Şimdi İndir ve Yükle",
                Location = new Point(312, 328),
                Size = new Size(200, 38),
                FlatStyle = FlatStyle.System
            };

            // Ignored while installing, so the dialog cannot be dismissed during a download.
            btnLater.Click += (_, __) =>
            {
                if (installing) return;
                form.Close();
            };

            // After each await without ConfigureAwait the handler resumes on the UI thread, which
            // is why it updates progress and labels directly.
            btnInstall.Click += async (_, __) =>
            {
                if (installing) return;
                installing = true;
                btnInstall.Enabled = false;
                btnLater.Enabled = false;
                btnInstall.Text = "İndiriliyor...";
                progress.Visible = true;
                progress.Value = 0;
                lblStatus.Text = "Güncelleme paketi indiriliyor... %0";

                try
                {
                    // A relative URL or any scheme other than https throws here and lands in the
                    // catch block like any other failure.
                    if (!Uri.TryCreate(update.downloadUrl, UriKind.Absolute, out var updateUri) || updateUri.Scheme != Uri.UriSchemeHttps)
                        throw new InvalidOperationException("Güncelleme adresi yalnızca HTTPS olabilir.");

                    // 1) İndirme ASYNC + gerçek yüzde
                    byte[] zipBytes;
                    // ResponseHeadersRead returns as soon as headers arrive, so the body can be
                    // read in chunks and progress reported during the download.
                    using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
                    using (var resp = await client.GetAsync(updateUri, HttpCompletionOption.ResponseHeadersRead))
                    {
                        resp.EnsureSuccessStatusCode();
                        // ContentLength can be null, for example with chunked responses; then the
                        // bar stays at 0 and the status text is not updated.
                        long? total = resp.Content.Headers.ContentLength;
                        using (var stream = await resp.Content.ReadAsStreamAsync())
                        using (var ms = new MemoryStream())
                        {
                            var buffer = new byte[64 * 1024];
                            long readTotal = 0;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, read);
                                readTotal += read;
                                if (total.HasValue && total.Value > 0)
                                {
                                    // Example: 3 MB read of 12 MB declared gives 3*100/12 = 25;
                                    // Math.Min keeps the bar at 100 if more bytes arrive than were
                                    // declared.
                                    int pct = (int)Math.Min(100, readTotal * 100 / total.Value);
                                    progress.Value = pct;
                                    double mbDone = readTotal / (1024.0 * 1024.0);
                                    double mbTotal = total.Value / (1024.0 * 1024.0);
                                    lblStatus.Text = $"İndiriliyor... %{pct} ({mbDone:F1} / {mbTotal:F1} MB)";
                                }
                            }
                            zipBytes = ms.ToArray();
                        }
                    }

                    // 2) SHA-256
                    lblStatus.Text = "Güvenlik (SHA-256) doğrulaması yapılıyor...";
                    // Hashing runs off the UI thread; the comparison trims the expected value and
                    // ignores hex letter case.
                    var sha = await Task.Run(() => HardwareIdentity.Sha256Hex(zipBytes));
                    if (!string.Equals(sha, update.sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("İndirilen güncelleme paketinin SHA-256 doğrulaması başarısız.");

                    // 3) Çıkart + Yeniden Başlatma Yöneticisi
                    lblStatus.Text = "Paket açılıyor ve SolsaRex yeniden başlatılıyor...";
                    // Exceptions thrown inside, such as the archive path check, reach the catch
                    // below through the await.
                    await Task.Run(() => ExtractAndLaunchUpdater(zipBytes));

                    // completed is set before Close so the FormClosing handler does not cancel
                    // this close.
                    completed = true;
                    form.Close();
                    Application.Exit();
                    // Environment.Exit ends the process at once, which is the signal the launched
                    // updater or script can wait for through the process id.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    // Resetting installing lets the user retry or close the dialog after a
                    // failure.
                    installing = false;
                    btnInstall.Enabled = true;
                    btnLater.Enabled = true;
                    btnInstall.Text = "Tekrar Dene";
                    lblStatus.Text = "Hata: " + ex.Message;
                    MessageBox.Show(form, "Güncelleme tamamlanamadı: " + ex.Message, "SolsaRex Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Cancels every close attempt, including the title bar button, while a download or
            // extraction is in progress.
            form.FormClosing += (_, e) =>
            {
                if (installing && !completed)
                    e.Cancel = true;
            };

            // Pressing Enter starts the install.
            form.AcceptButton = btnInstall;
            form.Controls.AddRange(new Control[] { badge, title, lblVersionInfo, summaryPanel, progress, lblStatus, btnLater, btnInstall });
            UiLocale.Apply(form);
            form.ShowDialog();
            // Reached after any close that did not complete an install, such as the Exit button or
            // a failed attempt followed by closing.
            if (update.mandatory && !completed)
            {
                Application.Exit();
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and leaves the temp folder in place, because the launched
        /// updater reads files from it after this process exits.
        /// </summary>
        private static void ExtractAndLaunchUpdater(byte[] zipBytes)
        {
            // The "N" GUID format yields 32 hex digits without dashes, giving each attempt its own
            // folder.
            var pkgDir = Path.Combine(Path.GetTempPath(), "RaldaTixUpdate-" + Guid.NewGuid().ToString("N"));
            var filesDir = Path.Combine(pkgDir, "files");
            Directory.CreateDirectory(filesDir);
            var zipPath = Path.Combine(pkgDir, "update.zip");
            File.WriteAllBytes(zipPath, zipBytes);

            // The trailing separator keeps a sibling such as "files2" from passing the prefix
            // check below.
            var rootFull = Path.GetFullPath(filesDir) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries; folders are created from
                    // file paths instead.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    // Example: an entry "../x.dll" resolves to pkgDir\x.dll, which does not start
                    // with the files folder prefix, so extraction stops with an error.
                    var destination = Path.GetFullPath(Path.Combine(filesDir, entry.FullName));
                    if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Güncelleme arşivinde geçersiz dosya yolu tespit edildi.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Overwrite is on, so a later entry with the same path replaces an earlier
                    // one.
                    entry.ExtractToFile(destination, true);
                }
            }

            // BaseDirectory ends with a separator; left in place, a trailing backslash before the
            // closing quote in the argument string would be read as escaping that quote.
            var currentDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var currentExe = Application.ExecutablePath;
            var pid = Process.GetCurrentProcess().Id;

            // Paket RaldaTix.Updater.exe içermiyorsa kurulu olan yönetici kullanılır.
            var tempUpdater = Path.Combine(filesDir, "RaldaTix.Updater.exe");
            // Priority order: the updater in the package, then the installed one next to the
            // running program, then the PowerShell fallback.
            if (!File.Exists(tempUpdater))
            {
                var installedUpdater = Path.Combine(currentDir, "RaldaTix.Updater.exe");
                if (File.Exists(installedUpdater)) tempUpdater = installedUpdater;
            }

            if (File.Exists(tempUpdater))
            {
                // Önce exe'yi PAKETİN DIŞINA al: splice sırasında güncelleyen kendi dosyasını kopyalayamaz.
                var runnerPath = Path.Combine(pkgDir, "RaldaTix.Updater.exe");
                File.Copy(tempUpdater, runnerPath, true);

                // args: PID, PKG(yol+files), CURRENT_DIR, CURRENT_EXE
                var uInfo = new ProcessStartInfo
                {
                    FileName = runnerPath,
                    Arguments = $"{pid} \"{filesDir}\" \"{currentDir}\" \"{currentExe}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The updater is started without waiting; the caller then exits so the updater can
                // proceed.
                Process.Start(uInfo);
                return;
            }

            // Yedek yol: süreç kapanınca bekle-kopyala-aç (PowerShell).
            var psPath = Path.Combine(pkgDir, "apply-update.ps1");
            // The script polls every 250 ms until the given process id is gone, recursively copies
            // the extracted files over the install folder with overwrite, then starts the
            // executable.
            var psScript = string.Join(Environment.NewLine, new[]
            {
                "param($PidToWait, $SrcDir, $DstDir, $ExeToRun)",
                "while (Get-Process -Id $PidToWait -ErrorAction SilentlyContinue) { Start-Sleep -Milliseconds 250 }",
                "Copy-Item -Path (Join-Path $SrcDir '*') -Destination $DstDir -Recurse -Force",
                "Start-Process -FilePath $ExeToRun"
            });
            // Written without a byte-order mark.
            File.WriteAllText(psPath, psScript, new UTF8Encoding(false));

            var psInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{psPath}\" {pid} \"{filesDir}\" \"{currentDir}\" \"{currentExe}\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(psInfo);
        }
    }
}
