/*
 * Host-side license check that uses only the cached state: a missing or undecryptable file yields
 * an activation prompt, and otherwise the offline evaluation decides.
 */
namespace BaskiDiz.Shared
{
    internal static class LicenseGate
    {
        internal static bool VerifyCachedForHost(out string lockError)
        {
            StoredLicenseState stored = LicenseStorage.Load();
            if (stored == null)
            {
                lockError = "SolsaRex lisansı etkinleştirilmemiş. Lütfen önce SolsaRex uygulamasını açıp lisans anahtarınızı girin.";
                return false;
            }
            return LicenseStorage.EvaluateOffline(stored, out lockError);
        }
    }
}
