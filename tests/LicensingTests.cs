/*
 * Exercises the licensing code end to end: key validation and decoding, SKU naming and ordering,
 * activation records as bytes and as a file on disk, trial expiry, the licence server calls and
 * the free-edition container limit. Most tests share one activation record file, so the
 * constructor and Dispose clear it around every test and no test relies on what another left
 * behind. Keys are plain strings of four dash-separated groups, and the expected SKU values and
 * ids are fixed results taken from the code under test.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using BlobInstallMgr;
using Xunit;

namespace BlobInstallMgr.Tests
{
    // The licensing classes, as Blob's programs call them. Each test leaves no activation record.
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// Two keys that pass validation; the tests below pin their decoded expiry of -1 and 45
        /// days and their maximum major versions of 2 and 1.
        /// </summary>
        private const string HomeFree = "BGMF-S4ZV-AJ7B-T92K";
        private const string HomeTrial = "BJ43-RGVV-AHRL-4MPB";

        /// <summary>
        /// xUnit builds a new instance for each test, so this delete runs before every test and
        /// removes any record a failed earlier run left on disk.
        /// </summary>
        public LicensingTests()
        {
            Licensing.DeleteActivationRecord();
        }

        /// <summary>
        /// Runs after every test, even a failing one, so the saved record does not reach the next
        /// test.
        /// </summary>
        public void Dispose()
        {
            Licensing.DeleteActivationRecord();
        }

        [Fact]
        public void ValidateKeyNamesEachFault()
        {
            // One variable is reused across the calls, so the final Assert.Null shows that a
            // successful validation resets the message to null.
            string err = null;
            Assert.False(LicenseKey.ValidateKey("", ref err));
            Assert.Equal("Cannot validate empty key", err);
            Assert.False(LicenseKey.ValidateKey("BGMF-S4ZV-AJ7B", ref err));
            // The count comes after dashes are removed: three groups of four give 12, not the 14
            // characters typed.
            Assert.Equal("License key must have 16 characters, but the key you entered has 12 characters", err);
            Assert.False(LicenseKey.ValidateKey("BGMF-S4ZV-AJ7B-T91O", ref err));
            // Every disallowed character in the key is listed in one message, separated by a
            // comma.
            Assert.Equal("License key contains disallowed character \"1, O\"", err);
            // Differs from the valid HomeFree key only in its last character, so it fails a check
            // over the whole key rather than the length or alphabet checks.
            Assert.False(LicenseKey.ValidateKey("BGMF-S4ZV-AJ7B-T92L", ref err));
            Assert.Equal("This license key is invalid.", err);
            // Surrounding spaces and a space used as a group separator are accepted just as dashes
            // are.
            Assert.True(LicenseKey.ValidateKey(" BGMF S4ZV-AJ7B-T92K ", ref err));
            Assert.Null(err);
        }

        [Fact]
        public void KeysDecodeToTheirSkuExpiryAndMaximumVersion()
        {
            Assert.Equal((SKU)0x09, LicenseKey.GetSKU(HomeFree));
            Assert.Equal((SKU)0x0A, LicenseKey.GetSKU(HomeTrial));
            Assert.Equal((SKU)0x12, LicenseKey.GetSKU("CM4R-YHAK-AETD-6MMN"));
            Assert.Equal((SKU)0x11, LicenseKey.GetSKU("CGDD-MU4P-AK3T-R95C"));
            Assert.Equal((SKU)0x19, LicenseKey.GetSKU("DGSC-A3DT-AHNG-594T"));
            Assert.Equal((SKU)0x21, LicenseKey.GetSKU("EEK4-2NVE-AGUL-Z97C"));
            // -1 means the key never expires.
            Assert.Equal(-1, LicenseKey.GetExpiresInDays(HomeFree));
            Assert.Equal(45, LicenseKey.GetExpiresInDays(HomeTrial));
            Assert.Equal(2, LicenseKey.GetMaxMajorVersion(HomeFree));
            Assert.Equal(1, LicenseKey.GetMaxMajorVersion(HomeTrial));

            // A key that fails its check decodes to nothing.
            Assert.Equal(SKU.None, LicenseKey.GetSKU("BGMF-S4ZV-AJ7B-T92L"));
            // A key that fails its check still yields 45 days and version 1, the same values as
            // the trial key, rather than an error value.
            Assert.Equal(45, LicenseKey.GetExpiresInDays("BGMF-S4ZV-AJ7B-T92L"));
            Assert.Equal(1, LicenseKey.GetMaxMajorVersion("BGMF-S4ZV-AJ7B-T92L"));

            BitArray bits = LicenseKey.ToBits(HomeTrial);
            // 16 characters at 5 bits each give 80 bits.
            Assert.Equal(80, bits.Count);
            Assert.Equal(HomeTrial, LicenseKey.FromBits(bits));
            // Conversion needs a full key in one direction and a full 80 bits in the other, and
            // returns null for anything shorter.
            Assert.Null(LicenseKey.ToBits("BJ43-RGVV"));
            Assert.Null(LicenseKey.FromBits(new BitArray(40)));
        }

        [Fact]
        public void SkuNamesIdsAndOrder()
        {
            Assert.Equal("Home Lite", Licensing.GetSKUName(SKU.Home | SKU.Lite));
            Assert.Equal("Corporate Premium", Licensing.GetSKUName(SKU.SKUTYPE_CORP | SKU.Premium));
            Assert.Equal("Trial", Licensing.GetSKUName(SKU.SKUTYPE_TRIAL));
            Assert.Equal("Cloud", Licensing.GetSKUName(SKU.SKUTYPE_CLOUD));
            Assert.Equal("Unknown", Licensing.GetSKUName(SKU.None));
            Assert.Equal("Home Free", Licensing.GetSKUName((ActivationRecord)null));
            // An SKU type value that has no name falls back to "Unknown" instead of throwing.
            Assert.Equal("Unknown", Licensing.GetSKUTypeName(SKU.Home | (SKU)0x07));

            Assert.Equal(176, Licensing.GetSKUId(SKU.Home | SKU.SKUTYPE_FREE));
            Assert.Equal(1669, Licensing.GetSKUId(SKU.SKUTYPE_CORP | SKU.Lite));
            Assert.Equal(164, Licensing.GetSKUId(SKU.Home | SKU.Premium | SKU.SingleUser));
            // Combining two deployment types gives no id, and the result is -1.
            Assert.Equal(-1, Licensing.GetSKUId(SKU.SKUTYPE_CORP | SKU.SKUTYPE_FREE));

            // The comparison looks only at the edition: Home Lite and Corporate Lite rank equal.
            // The next two lines put Premium above Trial and Free below Lite.
            Assert.Equal(0, Licensing.CompareSKUs(SKU.Home | SKU.Lite, SKU.SKUTYPE_CORP | SKU.Lite));
            Assert.Equal(1, Licensing.CompareSKUs(SKU.Premium, SKU.SKUTYPE_TRIAL));
            Assert.Equal(-1, Licensing.CompareSKUs(SKU.SKUTYPE_FREE, SKU.Lite));
        }

        [Fact]
        public void ActivationRecordRoundTripsThroughProtectedBytes()
        {
            ActivationRecord ar = new ActivationRecord();
            ar.Sku = SKU.Home | SKU.SKUTYPE_TRIAL;
            ar.Key = HomeTrial;
            ar.HostName = "host";
            // The markup characters check that the record's byte form keeps such text unchanged.
            ar.LicensedToName = "Ann <&>";
            ar.LicensedToEmail = "ann@example.com";
            ar.CreatedOn = new DateTime(2026, 3, 4, 5, 6, 0);
            ar.MajorVersion = 1;
            ar.MaxMajorVersion = 2;
            ar.ExpiresInDays = 30;

            ActivationRecord back = new ActivationRecord(ar.ToBytes());
            Assert.Equal(ar.Sku, back.Sku);
            Assert.Equal(ar.Key, back.Key);
            Assert.Equal(ar.HostName, back.HostName);
            Assert.Equal(ar.LicensedToName, back.LicensedToName);
            Assert.Equal(ar.LicensedToEmail, back.LicensedToEmail);
            Assert.Equal(ar.CreatedOn, back.CreatedOn);
            Assert.Equal(2, back.MaxMajorVersion);
            Assert.Equal(30, back.ExpiresInDays);

            // Bytes that were not protected here read as an empty record.
            ActivationRecord garbage = new ActivationRecord(new byte[] { 1, 2, 3 });
            Assert.Equal(SKU.None, garbage.Sku);
            Assert.Null(garbage.Key);
            Assert.Equal(45, garbage.ExpiresInDays);
        }

        [Fact]
        public void ExpiryDateFollowsTheRecordTheTrialCapAndTheKey()
        {
            ActivationRecord ar = new ActivationRecord();
            ar.CreatedOn = new DateTime(2026, 1, 1);
            ar.Sku = SKU.Home | SKU.SKUTYPE_TRIAL;
            ar.ExpiresInDays = 200;
            // With no key, a trial record's 200 days are capped, and the expected date is 90 days
            // after creation.
            Assert.Equal(new DateTime(2026, 4, 1), ar.GetExpiryDate());

            ar.Key = HomeTrial;
            // Once a key is set, its own 45 days decide the expiry, even though the record holds
            // 200.
            Assert.Equal(new DateTime(2026, 2, 15), ar.GetExpiryDate());

            ar.Sku = SKU.Home | SKU.SKUTYPE_FREE;
            ar.Key = HomeFree;
            ar.ExpiresInDays = -1;
            Assert.Equal(DateTime.MaxValue, ar.GetExpiryDate());

            // A fresh record with no SKU, key or creation date never expires.
            Assert.Equal(DateTime.MaxValue, new ActivationRecord().GetExpiryDate());
        }

        [Fact]
        public void RecordFileIsSavedReadCheckedAndDeleted()
        {
            // SKU.None is rejected with null and no file is written.
            Assert.Null(Licensing.CreateFreeActivationRecord(SKU.None));
            ActivationRecord ar = Licensing.CreateFreeActivationRecord(SKU.SKUTYPE_CORP);
            Assert.Equal((SKU)0x11, ar.Sku);
            Assert.True(File.Exists(Licensing.GetActivationRecordFilePath()));

            ActivationRecord read = Licensing.GetActivationRecord();
            Assert.Equal("CGDD-MU4P-AK3T-R95C", read.Key);
            Assert.Equal((SKU)0x11, read.Sku);
            Assert.Equal(Environment.MachineName, read.HostName);
            Assert.Equal("Corporate Free", Licensing.GetSKUName(read));

            // A record whose SKU type is not its key's is refused; saving over a read-only file works.
            read.Sku = SKU.SKUTYPE_CORP | SKU.Premium;
            // The save itself succeeds; only reading the record back checks the SKU type against
            // the key.
            Assert.True(Licensing.SaveActivationRecord(read));
            Assert.Null(Licensing.GetActivationRecord());

            Assert.True(Licensing.DeleteActivationRecord());
            // The second delete finds no file and returns false rather than throwing.
            Assert.False(Licensing.DeleteActivationRecord());
            Assert.Null(Licensing.GetActivationRecord());
        }

        [Fact]
        public void TrialRecordExpiresAndChangesDeployment()
        {
            ActivationRecord trial = Licensing.CreateTrialActivationRecord(SKU.Home);
            Assert.Equal(SKU.Home | SKU.SKUTYPE_TRIAL, trial.Sku);
            // Only the date part is compared, so the time of creation does not matter.
            Assert.Equal(DateTime.Today.AddDays(45), trial.GetExpiryDate().Date);
            Assert.False(Licensing.HasProductExpired());

            Assert.True(Licensing.ExpireTrialActivationRecord());
            Assert.True(Licensing.GetActivationRecord().GetExpiryDate() < DateTime.Today);
            // Expiring an already expired trial succeeds again, so the call can be repeated.
            Assert.True(Licensing.ExpireTrialActivationRecord());

            ActivationRecord moved = Licensing.UpdateActivationRecordDeploymentType(SKU.SKUTYPE_CORP);
            // The deployment type is replaced while the trial part of the SKU is kept, and the
            // change is saved to disk.
            Assert.Equal(SKU.SKUTYPE_CORP | SKU.SKUTYPE_TRIAL, moved.Sku);
            Assert.Equal(moved.Sku, Licensing.GetActivationRecord().Sku);

            Licensing.CreateFreeActivationRecord(SKU.Home);
            // Once a free record replaces the trial there is nothing to expire, so the call
            // returns false.
            Assert.False(Licensing.ExpireTrialActivationRecord());
            Assert.Null(Licensing.CreateTrialActivationRecord(SKU.None));
        }

        [Fact]
        public void LicenceServerRefusesEveryRequest()
        {
            SKU lite = SKU.Home | SKU.Lite;
            // Timed so the test fails if any request below waits on a network connection instead
            // of failing fast.
            Stopwatch watch = Stopwatch.StartNew();
            Exception e = Assert.Throws<Exception>(() => Licensing.ActivateKey(HomeFree, lite));
            Assert.Equal("Cannot activate license key \"" + HomeFree + "\".", e.Message);
            e = Assert.Throws<Exception>(() => Licensing.DeactivateKey(HomeFree, lite));
            Assert.Equal("Cannot de-activate license key \"" + HomeFree + "\".", e.Message);
            e = Assert.Throws<Exception>(() => Licensing.ValidateLicenseKeyWithServer(HomeFree, SKU.SKUTYPE_CORP | SKU.Premium));
            Assert.Equal("Cannot validate license key \"" + HomeFree + "\".", e.Message);
            // No record is written by failed activation or validation calls.
            Assert.Null(Licensing.GetActivationRecord());

            e = Assert.Throws<Exception>(() => Licensing.ValidateLicenseKeyWithServer("", lite));
            // An empty key is rejected before any server call, with a message naming the SKU.
            Assert.Equal("Your \"Home Lite\" license key is invalid.", e.Message);
            Assert.Throws<Exception>(() => Licensing.ActivateKey(null, lite));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "A licence request waited for a connection.");

            // Free and trial records need no server.
            Licensing.CreateFreeActivationRecord(SKU.Home);
            // Validation succeeds here from the local free record, with no server call.
            Assert.True(Licensing.ValidateLicenseKey());
        }

        [Fact]
        public void UnreachableLicenceServerIsAnError()
        {
            // The old value is kept so the finally block can put it back; a null value removes the
            // variable again.
            string site = Environment.GetEnvironmentVariable("OBROTEC_SITE");
            try
            {
                // Points the server address at a local port where no request is expected to
                // succeed, so activation must throw.
                Environment.SetEnvironmentVariable("OBROTEC_SITE", "http://127.0.0.1:9");
                Assert.Throws<Exception>(() => Licensing.ActivateKey(HomeFree, SKU.Home | SKU.Lite));
            }
            finally
            {
                Environment.SetEnvironmentVariable("OBROTEC_SITE", site);
            }
        }

        [Fact]
        public void FreeSkuAllowsAtMostFiveContainers()
        {
            string metadata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotec", "Metadata");
            // The test requires that no metadata folder exists beforehand, since the finally block
            // deletes the whole folder.
            Assert.False(Directory.Exists(metadata));
            try
            {
                Directory.CreateDirectory(metadata);
                // A file that holds no container list sits in the folder throughout the loop.
                File.WriteAllText(Path.Combine(metadata, "other.xml"), "<Other/>");
                for (int i = 0; i < 6; i++)
                {
                    // Checked before each write, so it must pass with zero through five container
                    // files present.
                    Assert.True(Licensing.VerifyFreeSKU());
                    File.WriteAllText(Path.Combine(metadata, "c" + i + ".xml"), "<Containers><Container/><CreatedOn>2026-01-01</CreatedOn></Containers>");
                }
                // After the sixth container file the free SKU check fails.
                Assert.False(Licensing.VerifyFreeSKU());
            }
            finally
            {
                // Recursive delete removes the folder and every file the test wrote, even if an
                // assertion failed.
                Directory.Delete(metadata, true);
            }
        }
    }
}
