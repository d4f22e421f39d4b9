/*
 * Exercises the licence layer when no valid licence is present. It covers the Crypt round trip
 * with a right and a wrong key, and tsLicense loading from a fresh folder that is empty or holds a
 * file that is not a licence. It also checks that the two licence services and the production
 * switches then refuse every feature. Each folder test creates a uniquely named directory under
 * the temp path and deletes it in finally, so runs never see each other's files.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeBase.Licensing;
using Xunit;

namespace TubeBase.Tests
{
    public class LicensingTests
    {
        private static readonly byte[] Data = System.Text.Encoding.ASCII.GetBytes("roll 42, lane 3, repeat 1000");

        [Fact]
        public void Crypt_DecryptsWhatItEncryptsWithTheSameKey_AndNotWithAnother()
        {
            byte[] cipher = Crypt.EncryptBytesToBytes(Data, "4102858123");

            Assert.NotEqual(Data, cipher);
            Assert.Equal(Data, Crypt.DecryptBytesFromBytes(cipher, "4102858123"));
            // A key that differs in its last character makes decryption throw, instead of
            // returning altered bytes.
            Assert.Throws<CryptographicException>(() => Crypt.DecryptBytesFromBytes(cipher, "4102858124"));
        }

        [Fact]
        public void TsLicense_WithNoLicenceFile_ReportsNoLicence()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Assert.False(tsLicense.InstallLicense(new[] { "4102858123" }, dir, "SIM0001"));
                // Null FeatureProtection and InstallationCode after the failed install show that
                // nothing from the attempt is kept.
                Assert.Null(tsLicense.FeatureProtection);
                Assert.Null(tsLicense.InstallationCode);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TsLicense_WithALicenceFileHoldingNoLicence_RefusesIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The file holds plain bytes that Crypt never produced, so no id can decrypt it
                // into a licence.
                File.WriteAllBytes(Path.Combine(dir, "ffe_16244_037_TubeScan.lic"), Data);

                // every id (simulation, system, processor) is tried on the file; the last refusal reaches the caller
                var refused = Assert.Throws<Exception>(() => tsLicense.InstallLicense(null, dir, "SIM-4711"));
                Assert.Equal("No valid license file found", refused.Message);
                Assert.Null(tsLicense.FeatureProtection);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LicenceService_WithoutLicence_RefusesEveryFeature()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var service = new BaseLicenseService();

                Assert.False(service.InstallLicense(new[] { "4102858123" }, dir, null));
                Assert.False(service.IsValid);
                // Iterating Enum.GetValues also covers any feature later added to Licenses.
                foreach (Licenses feature in Enum.GetValues(typeof(Licenses)))
                {
                    Assert.False(service.IsLicenseFeatureEnabled(feature));
                    // An absent licence shows for each feature as -1 days and LICENCE_INVALID.
                    Assert.Equal(-1, service.LicenseFeatureDaysAvailable(feature));
                    Assert.Equal(LicenseType.LICENCE_INVALID, service.GetLicenseType(feature));
                }
                Assert.Empty(service.AvailableLicenses);
                // The concatenation equals "" only if each of the four strings is empty or null.
                Assert.Equal("", service.LicenseCustomer + service.LicenseSystemSN + service.LicenseProject + service.LicenseID);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RegisteredLicenceService_WithoutSerialNumberService_StaysUninitialisedAndRefuses()
        {
            var service = new LicenseService();
            // The lookup runs before Initialize; Assert.Same below shows that constructing
            // LicenseService already put it in the registry under ServiceType.License.
            var found = ServiceExtensions.Registry[ServiceType.License] as ILicenseService;

            // No serial number service is registered in this test, and Initialize leaves
            // Initialized false.
            service.Initialize();

            Assert.Same(service, found);
            Assert.False(service.Initialized);
            Assert.False(found.IsValid);
            Assert.False(found.IsQLinkRewinder());
            // The uninitialised service reports OFF, unlike LICENCE_INVALID from
            // BaseLicenseService above.
            Assert.Equal(LicenseType.OFF, found.GetLicenseType(Licenses.Connect));
            Assert.Equal(string.Empty, found.LicenseID);
        }

        [Fact]
        public void ProductionLicenceSwitches_RefuseWithoutLicence()
        {
            // xunit's test domain has no entry assembly: the override rule stays off and the licence file decides
            Assert.Null(Assembly.GetEntryAssembly());
            Assert.Null(tsLicense.FeatureProtection);
            Assert.False(tsProductionLicense.LicenseFeatureCoarseInspection);
            Assert.False(tsProductionLicense.IsDistanceMonitoringEnabled);
            // The integer overloads refuse just as the named properties do.
            Assert.False(tsProductionLicense.IsLicenseFeatureEnabled(11));
            Assert.Equal(-1, tsProductionLicense.LicenseFeatureDaysAvailable(0));
        }
    }
}
