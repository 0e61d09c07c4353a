/*
 * Each test runs the program from its first window through one job inside its own Installer, which
 * clears files, processes and the activation record around it. Afterwards the test checks the
 * products folder and the activation record. Windows are matched by exact name, so a changed label
 * or title breaks the tests that wait for it.
 */
using System;
using System.IO;
using BlobInstallMgr;
using Xunit;

namespace BlobInstallMgr.Tests
{
    // The installer's jobs, run from the program's start as a user runs them.
    public class InstallerTests
    {
        private const string Title = "Blob Installation Manager";
        /// <summary>
        /// Sent as the site address so that requests for patches and packages get nothing back.
        /// </summary>
        private const string NoSite = "http://127.0.0.1:9";

        /// <summary>
        /// With no products and no activation record, the main window shows the not-installed label
        /// (trailing space included) and the four install choices.
        /// </summary>
        [Fact]
        public void StartWithNothingInstalledOffersTheNewInstallChoices()
        {
            using (Installer installer = new Installer())
            {
                installer.Start();
                installer.WaitFor(Title);
                Assert.NotNull(installer.Window("Blob is not installed. "));
                foreach (string sku in new string[] { "Free", "Trial", "Lite", "Premium" })
                {
                    Assert.NotNull(installer.Window("Install the " + sku + " version of Blob"));
                }
            }
        }

        /// <summary>
        /// /path points the program at Work, where Blob.msi was written. Each Return presses the
        /// dialog's default button, and the record's Sku must be Corporate 0x10 with Free 0x01,
        /// built as InstallBlob combines them.
        /// </summary>
        [Fact]
        public void InstallFreeAsksTheDeploymentThenInstallsThePackage()
        {
            using (Installer installer = new Installer())
            {
                installer.Package("Blob.msi", "1.0.0");
                installer.Start("/path", installer.Work);
                installer.Click("Install the Free version of Blob");
                installer.Key("Return");
                installer.Click("&Corporate: at work, in a business or an organization");
                installer.Key("Return");

                Assert.True(installer.HasExited());
                Assert.Equal("1.0.0", installer.InstalledVersion());
                Assert.Equal(SKU.SKUTYPE_CORP | SKU.SKUTYPE_FREE, Licensing.GetActivationRecord().Sku);
            }
        }

        /// <summary>
        /// A Home Free record with nothing installed makes the program offer a reinstall. No /path
        /// is given, so the package is found through the working folder that Start sets.
        /// </summary>
        [Fact]
        public void ReinstallOfferInstallsThePreviousHomeSkuFromTheWorkingFolder()
        {
            using (Installer installer = new Installer())
            {
                Licensing.CreateFreeActivationRecord(SKU.Home);
                installer.Package("Blob.msi", "1.0.0");
                installer.Start();
                installer.Click("Yes");

                Assert.True(installer.HasExited());
                Assert.Equal("1.0.0", installer.InstalledVersion());
            }
        }

        /// <summary>
        /// The first Trial install creates a Home Trial record of 45 days. After the record is
        /// expired and the product file removed, "No" declines the reinstall offer, and both Free
        /// and Trial installs still succeed. The record stays the expired trial, as InstallBlob
        /// keeps any existing trial record.
        /// </summary>
        [Fact]
        public void TrialIsCreatedOnceAndNeverRenewed()
        {
            using (Installer installer = new Installer())
            {
                installer.Package("Blob.msi", "1.0.0");
                installer.Start("/path", installer.Work);
                installer.Click("Install the Trial version of Blob");
                installer.Key("Return");
                installer.WaitFor("Blob Deployment Type");
                installer.Key("Return");
                Assert.True(installer.HasExited());
                ActivationRecord trial = Licensing.GetActivationRecord();
                Assert.Equal(SKU.Home | SKU.SKUTYPE_TRIAL, trial.Sku);
                Assert.Equal(45, trial.ExpiresInDays);

                Assert.True(Licensing.ExpireTrialActivationRecord());
                foreach (string sku in new string[] { "Free", "Trial" })
                {
                    File.Delete(Path.Combine(installer.Products, Installer.Code));
                    installer.Start("/path", installer.Work);
                    installer.Click("No");
                    installer.Click("Install the " + sku + " version of Blob");
                    installer.Key("Return");
                    installer.WaitFor("Blob Deployment Type");
                    installer.Key("Return");

                    Assert.True(installer.HasExited());
                    Assert.Equal("1.0.0", installer.InstalledVersion());
                }
                Assert.True(Licensing.GetActivationRecord().GetExpiryDate() < DateTime.Today);
            }
        }

        /// <summary>
        /// An empty key and then the typed key both bring up Invalid Key. Escape cancels the
        /// dialog, so InstallBlob returns false, the main window returns, and no product or record
        /// is left.
        /// </summary>
        [Fact]
        public void LiteKeyDialogRefusesAnEmptyKeyAndAFreeKeyAndInstallsNothing()
        {
            using (Installer installer = new Installer())
            {
                installer.Package("Blob.msi", "1.0.0");
                installer.Start("/path", installer.Work);
                installer.Click("Install the Lite version of Blob");
                installer.Key("Return");
                installer.WaitFor("Blob Deployment Type");
                installer.Key("Return");
                installer.WaitFor("Blob License Key");
                installer.Key("Return");
                installer.WaitFor("Invalid Key");
                installer.Key("Return");
                installer.WaitFor("Blob License Key");
                installer.Type("BGMF-S4ZV-AJ7B-T92K");
                installer.Key("Return");
                installer.WaitFor("Invalid Key");
                installer.Key("Return");
                installer.WaitFor("Blob License Key");
                installer.Key("Escape");

                installer.WaitFor("Blob is not installed. ");
                Assert.Null(installer.Window("Blob License Key"));
                Assert.Null(installer.InstalledVersion());
                Assert.Null(Licensing.GetActivationRecord());
            }
        }

        /// <summary>
        /// Two Blob products are installed, and the message must show 1.10.0, so the versions are
        /// compared by number: a text comparison would rank 1.9.0 higher.
        /// </summary>
        [Fact]
        public void ExistingInstallShowsTheNewestInstanceAndTheUpdateChoices()
        {
            using (Installer installer = new Installer())
            {
                Licensing.CreateFreeActivationRecord(SKU.Home);
                installer.Installed("1.9.0", "{B10B0000-0000-0000-0000-000000000000}");
                installer.Installed("1.10.0");
                installer.Start();

                installer.WaitFor("Version 1.10.0 of Blob \"Home Free\" is currently installed.");
                foreach (string choice in new string[] { "Update Blob", "Repair Blob (or update license information)", "Un-Install Blob", "Upgrade to a different or newer major release of Blob" })
                {
                    Assert.NotNull(installer.Window(choice));
                }
            }
        }

        /// <summary>
        /// Two patches chain 1.0.0 to 1.0.1 to 1.0.2, so only applying both in order gives 1.0.2.
        /// </summary>
        [Fact]
        public void UpdateAppliesEachPatchInTurn()
        {
            using (Installer installer = new Installer())
            {
                installer.Installed("1.0.0");
                installer.Patch("1.0.0", "1.0.1");
                installer.Patch("1.0.1", "1.0.2");
                installer.Start("/path", installer.Work);
                installer.Click("Update Blob");
                installer.Key("Return");
                installer.WaitFor("Updating Blob");
                installer.Key("Return");

                Assert.True(installer.HasExited());
                Assert.Equal("1.0.2", installer.InstalledVersion());
            }
        }

        /// <summary>
        /// With no patch files and no reachable site, the update check ends with a message and the
        /// version stays 1.0.0.
        /// </summary>
        [Fact]
        public void UpdateWithNoPatchSaysNoneIsAvailable()
        {
            using (Installer installer = new Installer())
            {
                installer.Site = NoSite;
                installer.Installed("1.0.0");
                installer.Start("/path", installer.Work);
                installer.Click("Update Blob");
                installer.Key("Return");
                installer.WaitFor("Update Check Completed");
                installer.Key("Return");

                Assert.True(installer.HasExited());
                Assert.Equal("1.0.0", installer.InstalledVersion());
            }
        }

        /// <summary>
        /// Installed does not create Work/Blob, so the folder existing afterwards shows that the
        /// reinstall ran.
        /// </summary>
        [Fact]
        public void RepairReinstallsTheProduct()
        {
            using (Installer installer = new Installer())
            {
                installer.Installed("1.0.0");
                installer.Start();
                installer.Click("Repair Blob (or update license information)");
                installer.Key("Return");

                Assert.True(installer.HasExited());
                Assert.True(Directory.Exists(Path.Combine(installer.Work, "Blob")));
                Assert.Equal("1.0.0", installer.InstalledVersion());
            }
        }

        /// <summary>
        /// Un-install removes the product file but keeps the record, which makes the next start
        /// offer a reinstall.
        /// </summary>
        [Fact]
        public void UninstallRemovesTheProductButKeepsTheRecordForTheNextStart()
        {
            using (Installer installer = new Installer())
            {
                Licensing.CreateFreeActivationRecord(SKU.Home);
                installer.Installed("1.0.0");
                installer.Start();
                installer.Click("Un-Install Blob");
                installer.Key("Return");

                Assert.True(installer.HasExited());
                Assert.Null(installer.InstalledVersion());
                Assert.NotNull(Licensing.GetActivationRecord());
                installer.Start();
                installer.WaitFor("Reinstall The Previous Version Of Blob?");
            }
        }

        /// <summary>
        /// The upgrade choice leads to DigitalMgr.msi, which has its own product code, and that
        /// code must end up installed at 2.0.0.
        /// </summary>
        [Fact]
        public void UpgradeInstallsTheDigitalMgrPackage()
        {
            using (Installer installer = new Installer())
            {
                const string upgrade = "{B10B0000-0000-0000-0000-000000000002}";
                Licensing.CreateFreeActivationRecord(SKU.Home);
                installer.Installed("1.0.0");
                installer.Package("DigitalMgr.msi", "2.0.0", upgrade);
                installer.Start("/path", installer.Work);
                installer.Click("Upgrade to a different or newer major release of Blob");
                installer.Key("Return");
                installer.Click("Yes");

                Assert.True(installer.HasExited());
                Assert.Equal("2.0.0", installer.InstalledVersion(upgrade));
            }
        }

        /// <summary>
        /// /file names the package directly. A 3.0.0 package must end with the Cannot Install Blob
        /// box and nothing installed.
        /// </summary>
        [Fact]
        public void PackageAboveTheKeysMajorVersionIsRefused()
        {
            using (Installer installer = new Installer())
            {
                Licensing.CreateFreeActivationRecord(SKU.Home);
                installer.Start("/file", installer.Package("Blob3.msi", "3.0.0"));
                installer.Click("Yes");
                installer.WaitFor("Cannot Install Blob");

                Assert.Null(installer.InstalledVersion());
            }
        }

        /// <summary>
        /// With no package in Work, the first run gets 1.0.0 from the site given by the test run's
        /// environment. The second run, with NoSite, has no package to use and must report failure.
        /// </summary>
        [Fact]
        public void PackageIsDownloadedWhenNoneIsAtHandAndReportedWhenNoneCanBe()
        {
            using (Installer installer = new Installer())
            {
                Licensing.CreateFreeActivationRecord(SKU.Home);
                installer.Start();
                installer.Click("Yes");
                Assert.True(installer.HasExited());
                Assert.Equal("1.0.0", installer.InstalledVersion());

                File.Delete(Path.Combine(installer.Products, Installer.Code));
                installer.Site = NoSite;
                installer.Start();
                installer.Click("Yes");
                installer.WaitFor("Cannot Install Blob");
                Assert.Null(installer.InstalledVersion());
            }
        }

        /// <summary>
        /// /quiet alone leaves 1.0.0 unchanged. Adding /update moves it to 1.0.1 with no patch file
        /// in Work, so the patch comes from the site.
        /// </summary>
        [Fact]
        public void QuietOptionsRunWithNoWindow()
        {
            using (Installer installer = new Installer())
            {
                installer.Installed("1.0.0");
                installer.Start("/quiet");
                Assert.True(installer.HasExited());
                Assert.Equal("1.0.0", installer.InstalledVersion());

                installer.Start("/quiet", "/update");
                Assert.True(installer.HasExited());
                Assert.Equal("1.0.1", installer.InstalledVersion());
            }
        }

        /// <summary>
        /// /? exits once the usage box is closed. An unknown option shows the same box but then
        /// goes on to the main window.
        /// </summary>
        [Fact]
        public void HelpOptionShowsUsageAndExitsButAnUnknownOptionGoesOn()
        {
            using (Installer installer = new Installer())
            {
                installer.Start("/?");
                installer.WaitFor("Usage Help");
                installer.Key("Return");
                Assert.True(installer.HasExited());

                installer.Start("/bogus");
                installer.WaitFor("Usage Help");
                installer.Key("Return");
                installer.WaitFor(Title);
            }
        }

        [Fact]
        public void HelpLinkExplainsWhichInstallsCanBeDetected()
        {
            using (Installer installer = new Installer())
            {
                installer.Start();
                installer.Click("Was an installed version of Blob not detected?");
                installer.WaitFor("Installer Help");
            }
        }

        /// <summary>
        /// Neither button may end the program within two seconds or bring up the terminated box.
        /// </summary>
        [Fact]
        public void BuyButtonAndProductsLinkLeaveTheInstallerRunning()
        {
            using (Installer installer = new Installer())
            {
                installer.Start();
                installer.Click("&Buy");
                installer.Click("https://www.obrotec.example/products");

                Assert.False(installer.HasExited(2));
                Assert.Null(installer.Window("Blob Installer Terminated"));
            }
        }

        [Fact]
        public void UnexpectedErrorShowsTheTerminatedBoxAndExits()
        {
            using (Installer installer = new Installer())
            {
                // The program without the Windows Installer it needs.
                string folder = Path.Combine(installer.Work, "program");
                Directory.CreateDirectory(folder);
                // Every file of the built program except the .so shared libraries is copied.
                foreach (string file in Directory.GetFiles(Installer.ProgramFolder))
                {
                    if (!file.EndsWith(".so"))
                    {
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                    }
                }

                installer.StartFrom(folder);
                installer.WaitFor("Blob Installer Terminated");
                installer.Key("Return");

                Assert.True(installer.HasExited());
                // The program must end with a non-zero exit code once the box is closed.
                Assert.NotEqual(0, installer.ExitCode);
            }
        }
    }
}
