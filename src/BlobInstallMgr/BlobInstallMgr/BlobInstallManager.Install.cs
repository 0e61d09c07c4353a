/*
 * Finds the installed Blob products, reads package versions, and runs install, patch, repair and
 * un-install through msi.dll, all driven by OKButtonClicked on the form. EnumerateCurrentInstalls
 * rebuilds the shared detected list and bAdmin. OKButtonClicked reads that list to choose between
 * maintenance and new-install actions, and UpdateBlob re-reads it after patching. InstallBlob
 * settles the SKU and activation record first, then locates the package, checks its version
 * against the key and installs it. Every installer result passes through CheckInstallerResult, and
 * a finished action ends the program through TerminateApp.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net;


namespace BlobInstallMgr
{
    // Windows Installer's INSTALLUILEVEL values that the installer passes.
    public enum tagINSTALLUILEVEL
    {
        INSTALLUILEVEL_NONE = 2
    }

    // The installs, updates, repairs and un-installs, through the Windows Installer API.
    public partial class BlobInstallManager
    {
        private const uint ERROR_SUCCESS = 0;
        // Success too: the change is made, and Windows restarts, or must be restarted, to finish it.
        private const uint ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        private const uint ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        /// <summary>
        /// Opens a package only to read its properties, without matching it against what is already
        /// installed on the machine.
        /// </summary>
        private const uint MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE = 1;
        private const int INSTALLTYPE_DEFAULT = 0;
        private const int INSTALLLEVEL_DEFAULT = 0;
        /// <summary>
        /// Passed to MsiConfigureProduct as the target state, which removes the product.
        /// </summary>
        private const int INSTALLSTATE_ABSENT = 2;
        // "omus": REINSTALLMODE_FILEOLDERVERSION | REINSTALLMODE_MACHINEDATA | REINSTALLMODE_USERDATA | REINSTALLMODE_SHORTCUT
        private const uint REINSTALLMODE_REPAIR = 0x00000004 | 0x00000080 | 0x00000100 | 0x00000200;

        /// <summary>
        /// CharSet.Auto binds the Unicode entry points on Windows NT systems, so StringBuilder
        /// capacities and length arguments count characters, not bytes.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiEnumProducts(uint iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiGetProductInfo(String szProduct, String szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiOpenPackageEx(String szPackagePath, uint dwOptions, out uint hProduct);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiGetProductProperty(uint hProduct, String szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(uint hAny);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiInstallProduct(String szPackagePath, String szCommandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiApplyPatch(String szPatchPackage, String szInstallPackage, int eInstallType, String szCommandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiReinstallProduct(String szProduct, uint szReinstallMode);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiConfigureProduct(String szProduct, int iInstallLevel, int eInstallState);

        /// <summary>
        /// Reads one property of an installed product into a 1024-character buffer. Any non-success
        /// result, including an unknown product or a value too long for the buffer, gives null
        /// rather than an error code.
        /// </summary>
        private static String GetProductInfo(String productCode, String property)
        {
            uint len = 1024;
            StringBuilder value = new StringBuilder((int)len);
            if (MsiGetProductInfo(productCode, property, value, ref len) != ERROR_SUCCESS)
            {
                return null;
            }

            return value.ToString();
        }

        private void EnumerateCurrentInstalls()
        {
            // Rebuilt from scratch on every call, so a caller such as UpdateBlob sees the state
            // after its own change.
            detected = new List<BlobInstance>();
            bAdmin = RunningWithAdminPrivileges();

            // Holds the 38 characters of a braced product GUID plus the terminating null.
            StringBuilder productCode = new StringBuilder(39);
            // Product indexes are enumerated from 0 upward, and the loop ends at the first index
            // the call does not answer with success.
            for (uint i = 0; MsiEnumProducts(i, productCode) == ERROR_SUCCESS; i++)
            {
                String code = productCode.ToString();
                // Case-insensitive match on the whole name. A product whose name cannot be read
                // gives null, which compares unequal, so that product is skipped.
                if (String.Compare(GetProductInfo(code, "ProductName"), "Blob", true) == 0)
                {
                    BlobInstance bi = new BlobInstance();
                    bi.ProductCode = code;
                    // Version and Location are null when their property cannot be read.
                    bi.Version = GetProductInfo(code, "VersionString");
                    bi.Location = GetProductInfo(code, "InstallLocation");
                    detected.Add(bi);
                }
            }

            // Runs on the completed list, before any caller reads detected[0].
            RemoveDuplicateBlobInstances();
        }

        // The ProductVersion of a package, or null when the file is no package.
        private String GetMSIVersion(String msiPath, Boolean bDisplayUI)
        {
            String version = null;
            uint hProduct;

            // The order of the checks matters: the handle is opened only for an existing path, and
            // it is closed only on the branch where it was opened.
            if (!String.IsNullOrEmpty(msiPath) && File.Exists(msiPath) &&
                MsiOpenPackageEx(msiPath, MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE, out hProduct) == ERROR_SUCCESS)
            {
                uint len = 256;
                StringBuilder value = new StringBuilder((int)len);
                // A successful read of an empty value still yields null, so callers can treat null
                // as meaning no usable version.
                if (MsiGetProductProperty(hProduct, "ProductVersion", value, ref len) == ERROR_SUCCESS && value.Length > 0)
                {
                    version = value.ToString();
                }
                MsiCloseHandle(hProduct);
            }

            return version;
        }

        // Downloads url as fileName into folder (a new temporary folder when it is null): the file's path, or null.
        private String DownloadFile(String url, String folder, String fileName, Boolean bDisplayUI)
        {
            try
            {
                // Each call without a folder gets its own random folder under the temp path.
                if (String.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Directory.CreateDirectory(folder);
                }

                String localFile = Path.Combine(folder, fileName);
                // The wait cursor is set only when UI is shown, and the finally block below resets
                // it on both the success and the failure path.
                if (bDisplayUI)
                {
                    Cursor.Current = Cursors.WaitCursor;
                }

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, localFile);
                }

                return localFile;
            }
            catch (Exception) { }
            finally
            {
                if (bDisplayUI)
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            // Reached only when creating the folder or downloading threw, since every exception is
            // caught above.
            return null;
        }

        private Boolean CheckInstallerResult(uint err, String action)
        {
            // 1641 and 3010 count as success because the change itself was made; only the restart
            // is pending or already started.
            if ((err == ERROR_SUCCESS) || (err == ERROR_SUCCESS_REBOOT_INITIATED) || (err == ERROR_SUCCESS_REBOOT_REQUIRED))
            {
                return true;
            }

            // In quiet runs no box is shown, and the caller just gets false.
            if (bShowMainUI)
            {
                MessageBox.Show("Windows Installer could not " + action + " Blob (error " + err + ").", "Blob Installation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        // Applies a patch: the version installed now, or null.
        private String UpdateBlob(BlobInstance bi, String patchFile)
        {
            // With a null installed-package argument, Windows Installer itself picks the products
            // that the patch targets.
            if (!CheckInstallerResult(MsiApplyPatch(patchFile, null, INSTALLTYPE_DEFAULT, null), "update"))
            {
                return null;
            }

            // Re-enumerates so that the returned version is read after the patch, from the first
            // detected entry.
            EnumerateCurrentInstalls();
            if (detected.Count == 0)
            {
                return null;
            }

            GenerateAnalyticsEvent("Installer", "Update", detected[0].Version, null);
            return detected[0].Version;
        }

        private Boolean InstallBlob(SKU sku)
        {
            SKU deployment = GetDeploymentTypeFromUser(sku, "Where will you use Blob \"" + Licensing.GetSKUTypeName(sku) + "\"?");
            if (deployment == SKU.None)
            {
                return false;
            }
            // Keeps every bit of the deployment choice but only the type bits of the requested
            // SKU. For example, Free 0x01 with Corporate 0x10 gives 0x11.
            sku = deployment | (sku & SKU.SKUMask);

            String key = null;
            try
            {
                ActivationRecord ar = Licensing.GetActivationRecord();
                SKU skuType = sku & SKU.SKUMask;
                if ((skuType == SKU.SKUTYPE_FREE) || (skuType == SKU.SKUTYPE_TRIAL))
                {
                    // A trial is kept, never renewed: once it has ended it works as Free.
                    if ((ar == null) || ((ar.Sku & SKU.SKUMask) != SKU.SKUTYPE_TRIAL))
                    {
                        ar = (skuType == SKU.SKUTYPE_FREE) ? Licensing.CreateFreeActivationRecord(sku) : Licensing.CreateTrialActivationRecord(sku);
                    }
                }
                else
                {
                    // Paid SKUs need a key. An empty key, as from a cancelled dialog, returns
                    // false with no message.
                    key = GetLicenseKeyFromUser(sku);
                    if (String.IsNullOrEmpty(key))
                    {
                        return false;
                    }

                    // After a successful activation the record is read back from storage, not
                    // built here.
                    ar = Licensing.ActivateKey(key, sku) ? Licensing.GetActivationRecord() : null;
                }

                if (ar == null)
                {
                    throw new Exception("Cannot save the Blob license information.");
                }
                // From here on the key comes from the record, so Free and Trial installs also
                // check the version limit against the record's key.
                key = ar.Key;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Cannot Install Blob", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The second lookup, with its last argument true, runs only when the first one finds
            // nothing. The error box below covers both attempts.
            String msiFile = FindBlobMSI(bShowMainUI, false);
            if (String.IsNullOrEmpty(msiFile))
            {
                msiFile = FindBlobMSI(bShowMainUI, true);
            }
            if (String.IsNullOrEmpty(msiFile))
            {
                MessageBox.Show("Cannot find or download the Blob installation package.", "Cannot Install Blob", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            String version = GetMSIVersion(msiFile, false);
            // A package whose major version is above the key's maximum is refused before anything
            // is installed. The tests expect a 3.0.0 package to be refused for a Home Free record.
            if (GetMajorVersion(version) > LicenseKey.GetMaxMajorVersion(key))
            {
                MessageBox.Show("Your \"" + Licensing.GetSKUName(sku) + "\" license does not cover version " + version + " of Blob.", "Cannot Install Blob", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The form stays minimized while Windows Installer runs; OKButtonClicked sets it back
            // to Normal in its finally block.
            WindowState = FormWindowState.Minimized;
            if (!CheckInstallerResult(MsiInstallProduct(msiFile, null), "install"))
            {
                return false;
            }

            GenerateAnalyticsEvent("Installer", "Install", version, null);
            return true;
        }

        private void OKButtonClicked(object sender, EventArgs e)
        {
            Boolean bDone = false;
            nextButton.Enabled = false;
            try
            {
                // The maintenance choices apply only when a Blob product was detected and no
                // upgrade is under way. Otherwise the same four radio buttons select Free, Trial,
                // Lite or Premium.
                if ((detected != null) && (detected.Count > 0) && !bUpgrade)
                {
                    BlobInstance bi = detected[0];
                    if (radioButton1.Checked)
                    {
                        UpdateExistingInstallation();
                        // Counted as done whatever UpdateExistingInstallation reports.
                        bDone = true;
                    }
                    else if (radioButton2.Checked)
                    {
                        // Blob's processes are stopped first, and the background processes are
                        // restarted even when the repair fails.
                        StopActiveProcesses(bi);
                        bDone = CheckInstallerResult(MsiReinstallProduct(bi.ProductCode, REINSTALLMODE_REPAIR), "repair");
                        RestartBackgroundProcesses(bi, false);
                    }
                    else if (radioButton3.Checked)
                    {
                        StopActiveProcesses(bi);
                        // Nothing is restarted after an un-install.
                        bDone = CheckInstallerResult(MsiConfigureProduct(bi.ProductCode, INSTALLLEVEL_DEFAULT, INSTALLSTATE_ABSENT), "un-install");
                    }
                    else if (radioButton4.Checked)
                    {
                        // bDone stays false, so the program keeps running. Because bUpgrade is now
                        // set, the next click takes the new-install branch.
                        bUpgrade = true;
                        radioButton4.Checked = false;
                        InitiateNewInstall();
                    }
                }
                else if (radioButton1.Checked)
                {
                    bDone = InstallBlob(SKU.SKUTYPE_FREE);
                }
                else if (radioButton2.Checked)
                {
                    bDone = InstallBlob(SKU.SKUTYPE_TRIAL);
                }
                else if (radioButton3.Checked)
                {
                    bDone = InstallBlob(SKU.Lite);
                }
                else if (radioButton4.Checked)
                {
                    bDone = InstallBlob(SKU.Premium);
                }
            }
            finally
            {
                // An exception still passes through here with bDone false, so the button is
                // re-enabled and the window restored before the exception propagates.
                if (bDone)
                {
                    TerminateApp();
                }

                nextButton.Enabled = true;
                WindowState = FormWindowState.Normal;
            }
        }
    }
}
