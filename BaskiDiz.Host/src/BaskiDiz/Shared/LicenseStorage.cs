/*
 * Stores the license state as JSON encrypted with DPAPI under the current Windows user plus a
 * fixed entropy, and judges it without network access. Load and Save must use the same entropy and
 * scope or Unprotect fails, which Load turns into null. EvaluateOffline applies its checks in a
 * fixed order and reports the first failing reason.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BaskiDiz.Shared
{
    internal static class LicenseStorage
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RaldaTix.LicenseState.v1");

        internal static string StateFilePath
        {
            get { return Path.Combine(ControlConfig.RootFolder, "license-state.dat"); }
        }

        /// <summary>
        /// Any failure returns null, so callers treat it as not activated. This covers a missing
        /// file, a file written by another user and corrupted JSON.
        /// </summary>
        internal static StoredLicenseState Load()
        {
            try
            {
                string path = StateFilePath;
                if (!File.Exists(path)) return null;
                byte[] blob = File.ReadAllBytes(path);
                byte[] plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
                string text = Encoding.UTF8.GetString(plain);
                return Json.Deserialize<StoredLicenseState>(text);
            }
            catch
            {
                return null;
            }
        }

        internal static void Save(StoredLicenseState state)
        {
            Directory.CreateDirectory(ControlConfig.RootFolder);
            string json = Json.Serialize(state);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            byte[] blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            string path = StateFilePath;
            // Writes to a temporary file first so a crash mid-write leaves the old state intact.
            // The existing file is deleted because File.Move will not overwrite, and exceptions
            // propagate to the caller.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, blob);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        internal static void Clear()
        {
            try
            {
                string path = StateFilePath;
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        internal static bool EvaluateOffline(StoredLicenseState state, out string reason)
        {
            reason = "SolsaRex lisansı doğrulanmadı.";
            if (state == null || state.envelope == null || state.envelope.payload == null)
                return false;

            LicensePayload payload = state.envelope.payload;
            if (!payload.allowed)
            {
                reason = string.IsNullOrWhiteSpace(payload.lockMessage)
                    ? "Aboneliğiniz askıya alındı."
                    : payload.lockMessage;
                return false;
            }

            DateTimeOffset serverClock;
            if (!DateTimeOffset.TryParse(payload.serverTime, out serverClock))
            {
                reason = "Lisans zaman damgası geçersiz.";
                return false;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Rejects a local clock more than five minutes behind the server stamp: with
            // serverTime 12:00, a local 11:54 (−6 min) fails and 11:56 passes.
            if ((now - serverClock).TotalMinutes < -5)
            {
                reason = "Sistem saati tutarsız görünüyor. Lütfen tarih/saati düzeltip tekrar deneyin.";
                return false;
            }

            DateTimeOffset expires;
            // A missing or unparseable expiresAt does not count as expired; only a parsed instant
            // at or before now locks.
            if (!string.IsNullOrWhiteSpace(payload.expiresAt) &&
                DateTimeOffset.TryParse(payload.expiresAt, out expires) &&
                now >= expires)
            {
                reason = "Abonelik süreniz doldu. Lütfen yenileme için iletişime geçin.";
                return false;
            }

            // Grace counts hours since the server stamp: with 24 hours of grace, a stamp 25 hours
            // old locks and one 23 hours old passes.
            int grace = payload.offlineGraceHours > 0 ? payload.offlineGraceHours : 24;
            if ((now - serverClock).TotalHours > grace)
            {
                reason = "Çevrimdışı kullanım süresi (" + grace + " saat) doldu. Doğrulama için internete bağlanın.";
                return false;
            }

            reason = "";
            return true;
        }
    }
}
