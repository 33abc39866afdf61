/*
 * Gates the application on a license key that control servers verify, with the last stored
 * verification deciding when none answers. The launch path and the periodic heartbeat both go
 * through Check, which has Verify post the key, hardware id, version and visibility to each server
 * in turn, saves the signed answer, and sets IsAuthorized from LicenseStorage's offline evaluation
 * of the resulting state. The single Shared instance holds the captured UI context, the timer, the
 * lock callback and the update versions already offered. The dialogs are built from the small
 * Dialog, Text and Button factories and call Check synchronously from their click handlers. When
 * no UI context has been captured, OnUi runs actions on whichever thread calls it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BaskiDiz.Shared;

namespace BaskiDiz
{
    /// <summary>
    /// Asks the control server whether the stored key may run this copy, keeps the answer with
    /// LicenseStorage and falls back on it offline, and shows the activation and locked dialogs.
    /// </summary>
    internal sealed class LicenseManager
    {
        /// <summary>
        /// The one instance used by the process, so the timer, callback, context and offered-update
        /// set below are shared by all callers.
        /// </summary>
        internal static readonly LicenseManager Shared = new LicenseManager();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Add returns false for a version already offered, so each version string (compared
        /// case-insensitively) prompts at most once per process, however many heartbeats report it.
        /// </summary>
        private readonly HashSet<string> offeredUpdates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private System.Threading.Timer timer;
        private SynchronizationContext ui;
        private Action<string> onLocked;
        /// <summary>
        /// 0 while idle and 1 while a heartbeat runs; it is an int so Interlocked can swap it.
        /// </summary>
        private int checking;

        internal bool IsBackgroundLaunch { get; set; }
        internal Func<bool> HasVisibleWindowProvider { get; set; }
        internal bool IsAuthorized { get; private set; }

        /// <summary>
        /// False when no provider has been set.
        /// </summary>
        private bool WindowVisible { get { return HasVisibleWindowProvider != null && HasVisibleWindowProvider(); } }

        /// <summary>
        /// No stored key opens the activation dialog; a stored key is verified and a refusal opens
        /// the locked dialog. A background launch with no visible window shows neither.
        /// </summary>
        internal bool EnsureAuthorizedOnLaunch()
        {
            // A call from a thread with no context keeps the context captured earlier.
            ui = SynchronizationContext.Current ?? ui;
            // Example: a background launch with no visible window gives false, so either failure
            // path returns false without showing anything.
            bool dialogs = !IsBackgroundLaunch || WindowVisible;
            StoredLicenseState stored = LicenseStorage.Load();
            // A whitespace-only key counts as no key.
            if (stored == null || string.IsNullOrWhiteSpace(stored.licenseKey))
                return dialogs && ShowActivation();
            string reason;
            if (Check(stored.licenseKey, out reason)) return true;
            return dialogs && ShowLocked(reason);
        }

        /// <summary>
        /// Verifies the key with the first server that answers. The answer for the stored key is
        /// saved; a new key is saved only when it is allowed. With no server, the cached state of
        /// that key decides.
        /// </summary>
        internal bool Check(string key, out string reason)
        {
            // A blank key skips the network, leaving envelope null so the cached state decides.
            SignedLicenseEnvelope envelope = string.IsNullOrWhiteSpace(key) ? null : Verify(key);
            UpdatePayload update = envelope?.payload?.update;
            // OnUi uses Send, so a heartbeat thread waits here until the update prompt returns.
            if (update != null && update.available && update.version != null && offeredUpdates.Add(update.version))
                OnUi(() => AutoUpdater.PromptAndInstall(update));
            StoredLicenseState stored = LicenseStorage.Load();
            // The cache is used only when its key equals this one exactly, so a cache saved for
            // another key never decides for a newly typed key.
            StoredLicenseState state = stored != null && stored.licenseKey == key ? stored : null;
            if (envelope?.payload != null)
            {
                // The fresh answer replaces the cached state for this evaluation even when it is
                // not saved; verifiedAt is a UTC round-trip timestamp.
                state = new StoredLicenseState { licenseKey = key, envelope = envelope, verifiedAt = DateTimeOffset.UtcNow.ToString("o") };
                // A refusal for a newly typed key is not saved, so a wrong key typed in the
                // activation dialog cannot overwrite the stored key; a refusal for the stored key
                // is saved so later offline checks see it.
                if (stored?.licenseKey == key || envelope.payload.allowed) LicenseStorage.Save(state);
            }
            // Even with a fresh server answer, the result and reason come from EvaluateOffline on
            // the state, not from payload.allowed directly.
            IsAuthorized = LicenseStorage.EvaluateOffline(state, out reason);
            return IsAuthorized;
        }

        private SignedLicenseEnvelope Verify(string key)
        {
            // The visible flag follows the same rule as the launch dialogs.
            string body = Json.Serialize(new { licenseKey = key, hwid = HardwareIdentity.GetHwid(), appVersion = ControlConfig.AppVersion, visible = !IsBackgroundLaunch || WindowVisible });
            // Servers are tried in order; an error status returns null and a failed request or
            // unreadable answer throws, and both move on to the next URL.
            foreach (string url in ControlConfig.GetCandidateServerUrls())
            {
                try
                {
                    string answer = Post(url + "/api/license/verify", body, TimeSpan.FromSeconds(15));
                    if (answer != null) return Json.Deserialize<SignedLicenseEnvelope>(answer);
                }
                catch (Exception) { }
            }
            // Null means no server gave a usable answer.
            return null;
        }

        /// <summary>
        /// Returns the answer's text, or null for an error status. Runs off the calling thread so a
        /// UI caller cannot deadlock on its own context.
        /// </summary>
        private static string Post(string url, string json, TimeSpan timeout)
        {
            // A new client with the given timeout is made per call; GetAwaiter().GetResult()
            // rethrows the task's own exception rather than wrapping it, and the callers catch it.
            return Task.Run(async () =>
            {
                using (var client = new HttpClient { Timeout = timeout })
                using (var response = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")))
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
            }).GetAwaiter().GetResult();
        }

        private void OnUi(Action action)
        {
            // Runs inline when there is no context or the caller is already on it; otherwise Send
            // blocks the caller until the action finishes on the UI thread.
            if (ui == null || SynchronizationContext.Current == ui) action();
            else ui.Send(_ => action(), null);
        }

        /// <summary>
        /// Verifies every HeartbeatIntervalMs off the UI thread; a refusal calls back on the UI
        /// thread with its reason.
        /// </summary>
        internal void StartMonitoring(Action<string> callback)
        {
            // Calling again replaces the callback and restarts the timer.
            ui = SynchronizationContext.Current ?? ui;
            onLocked = callback;
            // Disposing any earlier timer first keeps only one running.
            StopMonitoring();
            // The first tick comes after one full interval, not at once.
            timer = new System.Threading.Timer(_ => Heartbeat(), null, ControlConfig.HeartbeatIntervalMs, ControlConfig.HeartbeatIntervalMs);
        }

        internal void StopMonitoring()
        {
            timer?.Dispose();
            timer = null;
        }

        internal void CheckNowInBackground()
        {
            // One check on a pool thread; it is skipped if a heartbeat is already running.
            Task.Run(() => Heartbeat());
        }

        private void Heartbeat()
        {
            // One check at a time; a tick that comes while the last one (or its dialog) is still
            // open is skipped.
            if (Interlocked.Exchange(ref checking, 1) == 1) return;
            try
            {
                StoredLicenseState stored = LicenseStorage.Load();
                string reason;
                // A missing stored key passes null to Check, which then has no state to evaluate;
                // an allowed result or no callback ends here.
                if (Check(stored?.licenseKey, out reason) || onLocked == null) return;
                // Because this uses Send, checking stays 1 until the callback returns.
                OnUi(() => onLocked(reason));
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref checking, 0); }
        }

        /// <summary>
        /// Best effort: tells the server this copy went offline; any failure is ignored.
        /// </summary>
        internal void NotifyOffline(bool exiting)
        {
            StoredLicenseState stored = LicenseStorage.Load();
            // With no stored key nothing is sent.
            if (stored == null || string.IsNullOrWhiteSpace(stored.licenseKey)) return;
            string body = Json.Serialize(new { licenseKey = stored.licenseKey, hwid = HardwareIdentity.GetHwid(), exiting });
            // A non-exiting call returns at once while this task keeps going in the background.
            Task post = Task.Run(() =>
            {
                foreach (string url in ControlConfig.GetCandidateServerUrls())
                {
                    // The first server that accepts the notice ends the loop.
                    try { if (Post(url + "/api/license/offline", body, TimeSpan.FromSeconds(5)) != null) return; }
                    catch (Exception) { }
                }
            });
            // An exiting process waits a moment, or the call would die with it.
            if (exiting) post.Wait(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// The caller owns the form and disposes it with using.
        /// </summary>
        private static Form Dialog(string title, int height)
        {
            return new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false, MinimizeBox = false, TopMost = true, ClientSize = new Size(520, height),
                BackColor = Color.FromArgb(246, 243, 236), Font = new Font("Segoe UI", 9.5f)
            };
        }

        /// <summary>
        /// Labels sit 28 pixels from the left and are 464 wide, leaving a 28-pixel margin on each
        /// side of the 520-wide client area.
        /// </summary>
        private static Label Text(string text, float size, FontStyle style, int top, int height)
        {
            return new Label { Text = text, Font = new Font("Segoe UI", size, style), Location = new Point(28, top), Size = new Size(464, height) };
        }

        private static Button Button(string text, int left, int width)
        {
            // Top is 0 here; each dialog sets it afterwards.
            return new Button { Text = text, Location = new Point(left, 0), Size = new Size(width, 36), FlatStyle = FlatStyle.System };
        }

        /// <summary>
        /// Returns true once a typed key is allowed; Çıkış or closing returns false.
        /// </summary>
        private bool ShowActivation()
        {
            using (Form form = Dialog("SolsaRex — Lisans Aktivasyonu", 300))
            {
                var key = new TextBox { Location = new Point(28, 124), Width = 464, Font = new Font("Consolas", 11f) };
                var message = Text("", 9f, FontStyle.Regular, 160, 60);
                message.ForeColor = Color.FromArgb(166, 52, 52);
                var paste = Button("Yapıştır", 28, 110);
                var exit = Button("Çıkış", 246, 110);
                var activate = Button("Etkinleştir", 366, 126);
                foreach (var button in new[] { paste, exit, activate }) button.Top = 240;
                // The pasted text is trimmed like the typed one.
                paste.Click += (_, __) => { if (Clipboard.ContainsText()) key.Text = Clipboard.GetText().Trim(); };
                exit.Click += (_, __) => form.DialogResult = DialogResult.Cancel;
                activate.Click += (_, __) =>
                {
                    string value = key.Text.Trim();
                    // An empty key shows a message without any network call.
                    if (value.Length == 0)
                    {
                        message.Text = UiLocale.Tr("Lisans anahtarını girin.");
                        key.Focus();
                        return;
                    }
                    // Check runs on the UI thread, so the dialog is frozen while servers answer,
                    // up to 15 seconds each; the wait cursor is only visual.
                    form.UseWaitCursor = true;
                    string reason;
                    // An allowed key is saved by Check, so later launches find it.
                    bool allowed = Check(value, out reason);
                    form.UseWaitCursor = false;
                    // Setting DialogResult closes the modal form with that result.
                    if (allowed) form.DialogResult = DialogResult.OK;
                    else message.Text = reason;
                };
                form.Controls.AddRange(new Control[]
                {
                    Text("SolsaRex Lisans Aktivasyonu", 14f, FontStyle.Bold, 24, 32),
                    Text("Devam etmek için işletmenize verilen lisans anahtarını girin veya yapıştırın (ör. KB-XXXX-XXXX-XXXX):", 9.5f, FontStyle.Regular, 66, 48),
                    key, message, paste, exit, activate
                });
                // Enter triggers Etkinleştir and Escape triggers Çıkış.
                form.AcceptButton = activate;
                form.CancelButton = exit;
                UiLocale.Apply(form);
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Returns true when a new check passes; Farklı Anahtar Gir leads to the activation dialog.
        /// </summary>
        private bool ShowLocked(string reason)
        {
            // Kept outside the form so it can be read after the form is disposed.
            bool changeKey = false;
            using (Form form = Dialog("SolsaRex — Erişim Kilitli", 330))
            {
                var badge = new Label
                {
                    Text = "ERİŞİM ASKIYA ALINDI", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), AutoSize = true, Location = new Point(28, 22),
                    ForeColor = Color.FromArgb(166, 52, 52), BackColor = Color.FromArgb(244, 228, 226), Padding = new Padding(8, 4, 8, 4)
                };
                // This label is reused to show the reason from each later check.
                var why = Text(reason, 10f, FontStyle.Regular, 100, 80);
                var close = Button("Uygulamayı Kapat", 28, 140);
                var other = Button("Farklı Anahtar Gir", 176, 150);
                var again = Button("Tekrar Kontrol Et", 334, 158);
                foreach (var button in new[] { close, other, again }) button.Top = 272;
                close.Click += (_, __) => form.DialogResult = DialogResult.Cancel;
                // Closes like the close button but marks that the activation dialog should follow.
                other.Click += (_, __) => { changeKey = true; form.DialogResult = DialogResult.Cancel; };
                again.Click += (_, __) =>
                {
                    form.UseWaitCursor = true;
                    StoredLicenseState stored = LicenseStorage.Load();
                    string next;
                    // Rechecks the stored key, not a new one.
                    bool allowed = Check(stored?.licenseKey, out next);
                    form.UseWaitCursor = false;
                    if (allowed) form.DialogResult = DialogResult.OK;
                    else why.Text = next;
                };
                form.Controls.AddRange(new Control[]
                {
                    badge, Text("SolsaRex Kullanımı Geçici Olarak Kilitli", 14f, FontStyle.Bold, 56, 34), why,
                    Text("Ödemeniz onaylandığında \"Tekrar Kontrol Et\" düğmesine basarak kaldığınız yerden devam edebilirsiniz.", 9f, FontStyle.Italic, 196, 56),
                    close, other, again
                });
                form.CancelButton = close;
                UiLocale.Apply(form);
                // Success returns before the activation dialog is considered.
                if (form.ShowDialog() == DialogResult.OK) return true;
            }
            // The activation dialog opens only after the locked form is disposed; Uygulamayı Kapat
            // or closing the window leaves changeKey false and returns false.
            return changeKey && ShowActivation();
        }
    }
}
