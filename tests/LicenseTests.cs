using System;
using BaskiDiz.Shared;
using Xunit;
using static BaskiDiz.Tests.Support;

namespace BaskiDiz.Tests
{
    /// <summary>
    /// The licence stays in force: the stand-in server refuses every key, and no test stores an
    /// allowed state.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        public LicenseTests()
        {
            LicenseStorage.Clear();
            LicenseManager.Shared.IsBackgroundLaunch = true;
        }

        public void Dispose()
        {
            LicenseStorage.Clear();
            Environment.SetEnvironmentVariable("RALDATIX_CONTROL_URL", null);
        }

        [Fact]
        public void TheServersRefusalLocksAndIsKeptOnlyForTheStoredKey()
        {
            using (var server = LicenseServer(out var url))
            {
                Environment.SetEnvironmentVariable("RALDATIX_CONTROL_URL", url);
                try
                {
                    // A background launch with no stored key shows no dialog and does not run.
                    Assert.False(LicenseManager.Shared.EnsureAuthorizedOnLaunch());

                    // A typed key that is refused is not kept.
                    Assert.False(LicenseManager.Shared.Check("KB-TEST-0001", out var reason));
                    Assert.Contains("KB-TEST-0001", reason);
                    Assert.Null(LicenseStorage.Load());

                    // The answer for the stored key replaces the stored state.
                    LicenseStorage.Save(new StoredLicenseState { licenseKey = "KB-TEST-0002" });
                    Assert.False(LicenseManager.Shared.EnsureAuthorizedOnLaunch());
                    var stored = LicenseStorage.Load();
                    Assert.False(stored.envelope.payload.allowed);
                    Assert.Contains("KB-TEST-0002", stored.envelope.payload.lockMessage);
                    Assert.False(LicenseManager.Shared.IsAuthorized);
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void WithNoServerTheCachedStateDecides()
        {
            Environment.SetEnvironmentVariable("RALDATIX_CONTROL_URL", "http://127.0.0.1:9");
            var refused = new LicensePayload { allowed = false, lockMessage = "Önbellekteki kilit", serverTime = DateTimeOffset.UtcNow.ToString("o") };
            LicenseStorage.Save(new StoredLicenseState { licenseKey = "KB-TEST-0003", envelope = new SignedLicenseEnvelope { payload = refused } });
            Assert.False(LicenseManager.Shared.Check("KB-TEST-0003", out var reason));
            Assert.Equal("Önbellekteki kilit", reason);
            // The cached state of another key does not count for a typed key.
            Assert.False(LicenseManager.Shared.Check("KB-TEST-0004", out reason));
            Assert.Equal("SolsaRex lisansı doğrulanmadı.", reason);
        }
    }
}
