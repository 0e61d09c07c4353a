/*
 * Builds the Windows Forms front end that installs, updates, repairs or removes Blob, and decides
 * during construction which of those paths to take. Before any window exists,
 * RelocateInstallerIfNeeded resets state, parses the command line and may copy this executable to
 * a temporary folder, relaunch it there and end the current process. ManageBlobInstalls then
 * branches on the detected list: existing installs get update, repair, uninstall and upgrade
 * choices or a quiet patch run, and no install gets edition choices. The path to the install
 * source (filePath), the detected installs and the mode flags are fields shared by the parser, the
 * MSI and patch locators and the update loop. Several paths end the program by killing their own
 * process.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using System.Security;
using System.Security.Principal;
using System.Net;


namespace BlobInstallMgr
{
    public partial class BlobInstallManager : Form
    {
        /// <summary>
        /// When set, DisplayErrorAndExit removes this handler from Application.ThreadException
        /// before it ends the process.
        /// </summary>
        public static ThreadExceptionEventHandler uiThreadExceptionHandler = null;
        /// <summary>
        /// Comes from the /path or /file option. It holds either an existing file or a folder
        /// ending in a backslash, so file names can be appended directly. FindBlobMSI replaces it
        /// with the path of a downloaded MSI.
        /// </summary>
        private String filePath = null;
        /// <summary>
        /// Installations found on this machine. Every reader treats element 0 as the current
        /// install, and a null or empty list means nothing is installed.
        /// </summary>
        private List<BlobInstance> detected = null;
        /// <summary>
        /// Cleared by /quiet. When false, messages are suppressed and the process ends after its
        /// work instead of staying on the form.
        /// </summary>
        private Boolean bShowMainUI = true;
        /// <summary>
        /// Set by /update. In quiet mode it is the only reason the program continues past parsing.
        /// </summary>
        private Boolean bUpdate = false;
        /// <summary>
        /// Only read by LinkLabelClicked, to choose the help text. Initialize resets it to false.
        /// </summary>
        private Boolean bAdmin = false;
        /// <summary>
        /// Chooses the upgrade MSI name in FindBlobMSI. LinkLabelClicked sets it when the user asks
        /// to upgrade an existing install.
        /// </summary>
        private Boolean bUpgrade = false;
        private Button nextButton;
        private Button cancelButton;
        private Button buyButton;
        private LinkLabel dmLinkLabel;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private RadioButton radioButton3;
        private RadioButton radioButton4;
        private TextBox textBox1;
        private TextBox textBox2;
        private TextBox headerTextBox;
        private LinkLabel linkLabel1;
        private TextBox textBox3;
        private TextBox textBox4;
        /// <summary>
        /// Container for designer components, released in Dispose.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Windows Installer call that sets the UI level for later installs started from this
        /// process. It returns the previous level, which the caller here ignores.
        /// </summary>
        [DllImport("msi.dll")]
        private static extern tagINSTALLUILEVEL MsiSetInternalUI(tagINSTALLUILEVEL dwUILevel, IntPtr phWnd);

        /// <summary>
        /// The order matters. Relocation runs first because it may relaunch a copy and end this
        /// process before any window is built. InitializeComponent must come before
        /// ManageBlobInstalls, because the latter writes the texts of the radio buttons and text
        /// boxes.
        /// </summary>
        public BlobInstallManager(String[] args)
        {
            // Becomes true only when every step finished. If any step throws, the finally block
            // disposes the half-built form and the exception still propagates to the caller.
            Boolean bJustReturn = false;
            try
            {
                RelocateInstallerIfNeeded(args);

                InitializeComponent();
                ManageBlobInstalls(args);

                bJustReturn = true;
            }
            // Clenup in case the constructor fails.
            finally
            {
                if (!bJustReturn)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Same sequence as the other constructor, with null arguments, so ParseCommandLine leaves
        /// every flag at its Initialize default.
        /// </summary>
        public BlobInstallManager()
        {
            // Becomes true only after all steps succeed. Otherwise the finally block disposes the
            // form while the exception continues outward.
            Boolean bJustReturn = false;
            try
            {
                RelocateInstallerIfNeeded(null);

                InitializeComponent();
                ManageBlobInstalls(null);

                bJustReturn = true;
            }
            // Clenup in case the constructor fails.
            finally
            {
                if (!bJustReturn)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Shows a fixed error text, with the exception message inserted when there is one, for
        /// example "...internal error (Access is denied) and will be terminated.". It then exits
        /// with the exception's HRESULT as the process exit code. Failures while showing the box
        /// are swallowed, so the exit still happens.
        /// </summary>
        public static void DisplayErrorAndExit(Exception e)
        {
            String texttoshow = null;
            try
            {
                texttoshow = "BlobInstallMgr has generated an unexpected internal error";
                if (e != null)
                {
                    texttoshow = texttoshow + " (" + e.Message + ")";
                }
                texttoshow = texttoshow + " and will be terminated.";

                MessageBox.Show(texttoshow, "Blob Installer Terminated", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
            finally
            {
                // Unsubscribing first means a failure during shutdown cannot be routed back into
                // this handler through Application.ThreadException.
                if (uiThreadExceptionHandler != null)
                {
                    Application.ThreadException -= uiThreadExceptionHandler;
                }
            }

            System.Environment.Exit(Marshal.GetHRForException(e));
        }
        
        /// <summary>
        /// Signature for AppDomain.UnhandledException. ExceptionObject can be a non-Exception
        /// object; the guarded cast then fails, e stays null, and the generic message without
        /// details is shown.
        /// </summary>
        public static void UnhandledExceptionHandler (object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = null;
            try
            {
                if ((args != null) && (args.ExceptionObject != null))
                {
                    e = (Exception)(args.ExceptionObject);
                }
            }
            catch { }

            DisplayErrorAndExit(e);
        }
		
        /// <summary>
        /// Signature for Application.ThreadException. A null args value still leads to the generic
        /// error and exit.
        /// </summary>
        public static void UIThreadExceptionHandler (object sender, ThreadExceptionEventArgs args)
        {
            Exception e = null;

            if (args != null)
            {
                e = args.Exception;
            }
 
            DisplayErrorAndExit(e);
        }
		
        /// <summary>
        /// Puts every mode flag and path back to its default. Both constructors reach this through
        /// RelocateInstallerIfNeeded, so it must run before ParseCommandLine or parsed values would
        /// be overwritten.
        /// </summary>
        private void Initialize()
        {
            detected = null;
            bShowMainUI = true;
            bUpdate = false;
            bUpgrade = false;
            bAdmin = false;
            filePath = null;

            // Ensure we can secure connect, etc.
            try
            {
                // Process-wide setting that allows TLS 1.2, 1.1 and 1.0 for the later downloads.
                // The assignment can throw NotSupportedException where a protocol value is not
                // available, and that is ignored.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12
                    | System.Net.SecurityProtocolType.Tls11
                    | System.Net.SecurityProtocolType.Tls;
            }
            catch { }
        }
        
        /// <summary>
        /// Walks the switches once, left to right, comparing each without regard to case in both
        /// "/" and "-" forms. A null or empty array changes nothing. Unknown switches are reported
        /// rather than fatal, and the process is ended here for help requests or for quiet runs
        /// with nothing to update.
        /// </summary>
        private void ParseCommandLine(String[] args)
        {
            if ((args != null) && (args.Length > 0))
            {
                Boolean bShowHelp = false;
                Boolean bExitAfterParsing = false;
                String errString = null;
                
                for (int i = 0; i < args.Length; i++)
                {
                    String arg = args[i];
                    
                    if (String.Compare(arg, "/quiet", true) == 0 ||
                        String.Compare(arg, "-quiet", true) == 0 ||
                        String.Compare(arg, "/q", true) == 0 ||
                        String.Compare(arg, "-q", true) == 0)
                    {
                        bShowMainUI = false;
                    }
                    else if (String.Compare(arg, "/update", true) == 0 ||
                             String.Compare(arg, "-update", true) == 0 ||
                             String.Compare(arg, "/u", true) == 0 ||
                             String.Compare(arg, "-u", true) == 0)
                    {
                        bUpdate = true;
                    }
                    else if (String.Compare(arg, "/path", true) == 0 ||
                             String.Compare(arg, "-path", true) == 0 ||
                             String.Compare(arg, "/p", true) == 0 ||
                             String.Compare(arg, "-p", true) == 0 ||
                             String.Compare(arg, "/f", true) == 0 ||
                             String.Compare(arg, "-f", true) == 0 ||
                             String.Compare(arg, "/file", true) == 0 ||
                             String.Compare(arg, "-file", true) == 0)
                    {
                        // The path switch consumes the next argument. When it is the last
                        // argument, the switch is ignored and no index is skipped.
                        if (i < (args.Length - 1))
                        {
                            filePath = args[i + 1];
                            try
                            {
                                // Relative paths are resolved against the current directory. If
                                // GetFullPath throws on an invalid path, filePath keeps the raw
                                // text.
                                if (!Path.IsPathRooted(filePath))
                                {
                                    filePath = Path.GetFullPath(filePath);
                                }
                            }
                            catch { }

                            // A name that is neither an existing file nor an existing folder is
                            // kept as it is, and the locators later fail to find anything under
                            // it.
                            if (String.IsNullOrEmpty(filePath) || (!File.Exists(filePath)))
                            {
                                if (!String.IsNullOrEmpty(filePath) && Directory.Exists(filePath))
                                {
                                    // Folders get a trailing backslash so file names can be
                                    // appended directly, e.g. "/p C:\Setup" becomes "C:\Setup\"
                                    // and FindBlobMSI tries "C:\Setup\Blob.msi".
                                    if (!filePath.EndsWith("\\"))
                                    {
                                        filePath = filePath + "\\";
                                    }
                                }
                            }
                            // Skips the value that was just consumed so it is not parsed as a
                            // switch.
                            i++;
                        }
                    }
                    else if (String.Compare(arg, "/help", true) == 0 ||
                             String.Compare(arg, "-help", true) == 0 ||
                             String.Compare(arg, "/?", true) == 0 ||
                             String.Compare(arg, "-?", true) == 0 ||
                             String.Compare(arg, "/h", true) == 0 ||
                             String.Compare(arg, "-h", true) == 0)
                    {
                        bShowHelp = true;
                        bExitAfterParsing = true;
                    }
                    else
                    {
                        // An unknown switch turns on help but not exit. Each rejected switch adds
                        // a line ending in a newline, and a further newline is inserted before the
                        // next one, so the entries are separated by blank lines.
                        bShowHelp = true;
                        if (!String.IsNullOrEmpty(errString))
                        {
                            errString = errString + Environment.NewLine;
                        }

                        errString = errString + "Ignoring unsupported option \"" + arg + "\"." + Environment.NewLine;
                    }
                }

                // Quiet mode without /update has nothing to do, so "/q" alone exits, while "/q /u"
                // continues to the quiet update.
                if (!bShowMainUI && !bUpdate)
                {
                    bExitAfterParsing = true;
                }
                
                // Help is only shown when the UI is on. For "/q /?" no box appears but the process
                // still exits because of the help switch.
                if (bShowHelp && bShowMainUI)
                {
                    String showHelpString = null;

                    if (!String.IsNullOrEmpty(errString))
                    {
                        showHelpString = errString + Environment.NewLine + Environment.NewLine;
                    }

                    showHelpString = showHelpString + "This program installs, updates, repairs or un-installs the Obrotec Content Manager (Blob)." + Environment.NewLine + Environment.NewLine;
                    showHelpString = showHelpString + "Options:" + Environment.NewLine;
                    showHelpString = showHelpString + "\"/update\" or \"/u\": Update the current Blob installation." + Environment.NewLine +
                                                      Environment.NewLine;
                    showHelpString = showHelpString + "\"/path\" or \"/p\" <path>: Specify the folder where update/install files reside." + Environment.NewLine +
                                                      Environment.NewLine;
                    showHelpString = showHelpString + "\"/file\" or \"/f\" <file>: Specify the file to use to update/install Blob." + Environment.NewLine +
                                                      Environment.NewLine;
                    showHelpString = showHelpString + "\"/quiet\" or \"/q\": Do not show any messages while working." + Environment.NewLine +
                                                      Environment.NewLine;
                    showHelpString = showHelpString + "\"/help\",  \"/h\" or \"/?\": Print this usage help and exit." + Environment.NewLine;

                    MessageBox.Show(showHelpString, "Usage Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                if (bExitAfterParsing)
                {
                    // Kills this process, so the constructor never returns on this path.
                    TerminateApp();
                }
            }
        }

        /// <summary>
        /// Ends the program with Process.Kill on itself, which stops it at once without running
        /// pending finally blocks, Dispose or form closing. If the kill throws, the exception is
        /// swallowed and the caller carries on.
        /// </summary>
        private void TerminateApp()
        {
            try
            {
                Process curProcess = Process.GetCurrentProcess();
                if (curProcess != null)
                {
                    curProcess.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Reduces the detected list to the single entry with the highest version, keeping the
        /// first one on ties. For example, "2.10.0" beats "2.1", because Version compares each part
        /// as a number. The Version constructor throws on a null or malformed version string, and
        /// that is not caught here.
        /// </summary>
        private void RemoveDuplicateBlobInstances()
        {
            if (detected != null && detected.Count > 1)
            {
                BlobInstance maxVer = null;

                foreach (BlobInstance bi in detected)
                {
                    if (maxVer == null)
                    {
                        maxVer = bi;
                    }
                    else if (new Version(bi.Version).CompareTo(new Version(maxVer.Version)) > 0)
                    {
                        maxVer = bi;
                    }
                }

                detected = new List<BlobInstance>(1);
                detected.Add(maxVer);
            }
        }

        /// <summary>
        /// Starts an executable hidden and without the shell, and optionally blocks until it exits.
        /// True means the process was started (and, if waited on, has exited), not that it
        /// succeeded. False is returned for an empty or missing path, or when Start throws.
        /// </summary>
        private Boolean SpawnProcess(String path, String args, Boolean bWaitForExit)
        {
            if (!String.IsNullOrEmpty(path))
            {
                if (File.Exists(path))
                {
                    try
                    {
                        Process curProcess = new Process();

                        ProcessStartInfo processStartInfo = new ProcessStartInfo(path, args);
                        processStartInfo.CreateNoWindow = true;
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.UseShellExecute = false;
                        curProcess.StartInfo = processStartInfo;
                        curProcess.Start();

                        if (bWaitForExit)
                        {
                            curProcess.WaitForExit();
                        }

                        return true;
                    }
                    catch (Exception ) { }

                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a running process named "Blob" whose executable folder also holds
        /// Containers.dll, so a same-named program elsewhere does not count. Processes that have
        /// exited, or whose MainModule cannot be read (it can throw for processes this one may not
        /// inspect), are skipped through the inner catch.
        /// </summary>
        private Boolean IsBlobUIRunning(BlobInstance bi)
        {
            Process[] processlist = null;
            try
            {
                processlist = Process.GetProcessesByName("Blob");
                if (processlist == null || processlist.Length == 0)
                {
                    return false;
                }

                foreach (Process curProc in processlist)
                {
                    try
                    {
                        if (!(curProc.HasExited))
                        {
                            ProcessModule curModule = curProc.MainModule;
                            if (curModule != null)
                            {
                                String procPath = curModule.FileName;
                                if (!String.IsNullOrEmpty(procPath))
                                {
                                    String procFolder = Path.GetDirectoryName(procPath);
                                    // Makes sure the folder ends with a separator before
                                    // Containers.dll is appended. A null folder becomes a lone
                                    // backslash.
                                    if (String.IsNullOrEmpty(procFolder) || (!procFolder.EndsWith("\\")))
                                    {
                                        procFolder = procFolder + "\\";
                                    }

                                    if (File.Exists(procFolder + "Containers.dll"))
                                    {
                                        // Found from the correct folder.
                                        return true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Runs Wiper.exe from the install folder with a fixed identifier and the "-d" switch,
        /// waiting for it to finish. It returns false when the instance, the folder or Wiper.exe is
        /// missing, or when the start fails.
        /// </summary>
        private Boolean StopActiveProcesses(BlobInstance bi)
        {
            try
            {
                if (bi != null)
                {
                    String blobFolder = bi.Location;
                    if (!String.IsNullOrEmpty(blobFolder))
                    {
                        if (Directory.Exists(blobFolder))
                        {
                            if (!blobFolder.EndsWith("\\"))
                            {
                                blobFolder = blobFolder + "\\";
                            }

                            string strWiper = blobFolder + "Wiper.exe";
                            if (!File.Exists(strWiper))
                            {
                                return false;
                            }
                            else
                            {
                                string strArgs = "2049B233-37AC-4F17-B238-528331EB6BC7 -d";
                                return SpawnProcess(strWiper, strArgs, true);
                            }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Counterpart of StopActiveProcesses. It runs Wiper.exe with "-e" and waits, then launches
        /// Refresher, SpaceMgr and TaskManager, plus Blob.exe on request, without waiting. A
        /// failure in one step clears the result but the remaining steps still run. A null instance
        /// or missing folder returns false.
        /// </summary>
        private Boolean RestartBackgroundProcesses(BlobInstance bi, Boolean bRestartBlobUI)
        {
            Boolean bRetVal = true;
            try
            {
                if (bi != null)
                {
                    String blobFolder = bi.Location;
                    if (!String.IsNullOrEmpty(blobFolder))
                    {
                        if (Directory.Exists(blobFolder))
                        {
                            if (!blobFolder.EndsWith("\\"))
                            {
                                blobFolder = blobFolder + "\\";
                            }

                            String exePath = blobFolder + "Wiper.exe";
                            String strArgs = "2049B233-37AC-4F17-B238-528331EB6BC7 -e";
                            
                            if (!SpawnProcess(exePath, strArgs, true))
                            {
                                bRetVal = false;
                            }

                            exePath = blobFolder + "Refresher.exe";
                            if (!SpawnProcess(exePath, null, false))
                            {
                                bRetVal = false;
                            }

                            exePath = blobFolder + "SpaceMgr.exe";
                            if (!SpawnProcess(exePath, null, false))
                            {
                                bRetVal = false;
                            }

                            exePath = blobFolder + "TaskManager.exe";
                            if (!SpawnProcess(exePath, null, false))
                            {
                                bRetVal = false;
                            }

                            if (bRestartBlobUI)
                            {
                                exePath = blobFolder + "Blob.exe";
                                if (!SpawnProcess(exePath, null, false))
                                {
                                    bRetVal = false;
                                }
                            }

                            return bRetVal;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns a full MSI path or null, trying these sources in order: filePath (a file, or a
        /// folder plus the MSI name), a download when allowed, the bare name in the current
        /// directory, the AppDomain base folder, and the folder of the executing assembly. A source
        /// counts only when GetMSIVersion reports a version for it. The MSI name depends on
        /// bUpgrade.
        /// </summary>
        private String FindBlobMSI(Boolean bDisplayUI, Boolean bDownloadMSI)
        {
            String retVal = null;
            String blobinstmsi = null;
            String msifile = bUpgrade ? "DigitalMgr.msi" : "Blob.msi";

            try
            {
                String msiVersion = null;

                if (!String.IsNullOrEmpty(filePath))
                {
                    if (File.Exists(filePath))
                    {
                        // An explicit file is taken as it is, even when its name differs from the
                        // expected MSI name.
                        blobinstmsi = filePath;
                    }
                    else if (Directory.Exists(filePath))
                    {
                        String locfile = filePath + msifile;
                        if (File.Exists(locfile))
                        {
                            blobinstmsi = locfile;
                        }
                    }

                    // Runs even when the folder did not contain the MSI and blobinstmsi is still
                    // null, so the result depends on how GetMSIVersion treats null.
                    msiVersion = GetMSIVersion(blobinstmsi, false);
                }
                
                if (String.IsNullOrEmpty(msiVersion) && bDownloadMSI)
                {
                    // Downloaded from the "/bin/" folder of the licensing site, using the same
                    // file name.
                    String dldinstaller = Licensing.SiteAddress + "/bin/" + msifile;
                    blobinstmsi = DownloadFile(dldinstaller, null, msifile, bDisplayUI);
                    msiVersion = GetMSIVersion(blobinstmsi, false);
                    if (!String.IsNullOrEmpty(msiVersion) &&
                        File.Exists(blobinstmsi))
                    {
                        // Update the path to the downloaded location.
                        filePath = blobinstmsi;
                    }
                }

                if (String.IsNullOrEmpty(msiVersion))
                {
                    // A bare file name, so File.Exists and GetMSIVersion resolve it against the
                    // current working directory.
                    blobinstmsi = msifile;
                    msiVersion = GetMSIVersion(msifile, false);
                }

                if (String.IsNullOrEmpty(msiVersion))
                {
                    try
                    {
                        // The trailing backslash is trimmed and then added back, so there is
                        // exactly one, e.g. "C:\Setup\" becomes "C:\Setup\Blob.msi".
                        blobinstmsi = AppDomain.CurrentDomain.BaseDirectory;
                        if (!String.IsNullOrEmpty(blobinstmsi) && blobinstmsi.EndsWith("\\") && (blobinstmsi.Length > 1))
                        {
                            blobinstmsi = blobinstmsi.Remove(blobinstmsi.Length - 1, 1);
                        }
                        blobinstmsi = blobinstmsi + "\\" + msifile;

                        if (File.Exists(blobinstmsi))
                        {
                            msiVersion = GetMSIVersion(blobinstmsi, false);
                        }
                    }
                    catch { }
                }

                if (String.IsNullOrEmpty(msiVersion))
                {
                    try
                    {
                        // CodeBase is a URI. When the folder comes back with the "file:\" prefix,
                        // those six characters are removed, e.g. "file:\C:\Setup" becomes
                        // "C:\Setup".
                        blobinstmsi = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                        if (!String.IsNullOrEmpty(blobinstmsi) && blobinstmsi.StartsWith(@"file:\"))
                        {
                            blobinstmsi = blobinstmsi.Remove(0, 6);
                        }
                        if (!String.IsNullOrEmpty(blobinstmsi) && blobinstmsi.EndsWith("\\") && (blobinstmsi.Length > 1))
                        {
                            blobinstmsi = blobinstmsi.Remove(blobinstmsi.Length - 1, 1);
                        }
                        blobinstmsi = blobinstmsi + "\\" + msifile;

                        if (File.Exists(blobinstmsi))
                        {
                            msiVersion = GetMSIVersion(blobinstmsi, false);
                        }
                    }
                    catch { }
                }

                // Final check, so a name that reported a version but does not exist as a file is
                // not returned.
                if (!String.IsNullOrEmpty(msiVersion) && 
                    !String.IsNullOrEmpty(blobinstmsi) && 
                     File.Exists(blobinstmsi)) 
                {
                    retVal = blobinstmsi;
                }
            }
            catch { }

            return retVal;
        }

        /// <summary>
        /// Finds the patch for the installed version, named "Blobv" + version + ".msp", e.g.
        /// version 3.2.1 looks for "Blobv3.2.1.msp". It searches filePath, the current directory,
        /// the base folder, the assembly folder, and finally downloads it, showing download UI only
        /// when the main UI is on. It returns null for a null instance, an empty version, or when
        /// nothing is found.
        /// </summary>
        private String FindBlobUpdate(BlobInstance bi)
        {
            if (bi == null)
            {
                return null;
            }

            String blobmspFile;
            String curVersion = bi.Version;
            if (String.IsNullOrEmpty(curVersion))
            {
                return null;
            }

            try
            {
                blobmspFile = "Blobv" + curVersion + ".msp";
                if (!String.IsNullOrEmpty(filePath))
                {
                    if (File.Exists(filePath))
                    {
                        // An explicit file is used only when its name ends with the expected patch
                        // name, compared without regard to case. Any other file leaves the bare
                        // name, so the later searches still run.
                        if (filePath.EndsWith(blobmspFile, StringComparison.CurrentCultureIgnoreCase))
                        {
                            blobmspFile = filePath;
                        }
                    }
                    else if (Directory.Exists(filePath))
                    {
                        String locfile = filePath + blobmspFile;
                        if (File.Exists(locfile))
                        {
                            blobmspFile = locfile;
                        }
                    }
                }

                // With the bare name this checks the current working directory; with an explicit
                // path it confirms the file found above.
                if (!File.Exists(blobmspFile))
                {
                    String locfile = null;
                    Boolean bFound = false;
                    try
                    {
                        locfile = AppDomain.CurrentDomain.BaseDirectory;
                        if (!String.IsNullOrEmpty(locfile) && locfile.EndsWith("\\") && (locfile.Length > 1))
                        {
                            locfile = locfile.Remove(locfile.Length - 1, 1);
                        }
                        locfile = locfile + "\\" + blobmspFile;

                        if (File.Exists(locfile))
                        {
                            blobmspFile = locfile;
                            bFound = true;
                        }
                    }
                    catch { }

                    if (!bFound)
                    {
                        try
                        {
                            locfile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                            if ((!String.IsNullOrEmpty(locfile)) && locfile.StartsWith(@"file:\"))
                            {
                                locfile = locfile.Remove(0, 6);
                            }
                            if (!String.IsNullOrEmpty(locfile) && locfile.EndsWith("\\") && (locfile.Length > 1))
                            {
                                locfile = locfile.Remove(locfile.Length - 1, 1);
                            }
                            locfile = locfile + "\\" + blobmspFile;

                            if (File.Exists(locfile))
                            {
                                blobmspFile = locfile;
                                bFound = true;
                            }
                        }
                        catch { }
                    }

                    if (!bFound)
                    {
                        // Reached only when no local copy exists.
                        String dldpatch = Licensing.SiteAddress + "/bin/" + blobmspFile;
                        locfile = DownloadFile(dldpatch, null, blobmspFile, bShowMainUI);
                        if (!String.IsNullOrEmpty(locfile) && File.Exists(locfile))
                        {
                            blobmspFile = locfile;
                        }
                    }
                }

                if (!String.IsNullOrEmpty(blobmspFile) && File.Exists(blobmspFile))
                {
                    return blobmspFile;
                }
            }
            catch { }

            return null;
        }
        
        /// <summary>
        /// In quiet mode this runs the update when requested and then kills the process, so the
        /// form is never shown. With the UI on, it relabels the four choices for an existing
        /// install and hides the link, which LinkLabelClicked uses to switch to upgrade mode.
        /// </summary>
        private void ProcessExistingInstall()
        {
            if (!bShowMainUI)
            {
                if (bUpdate)
                {
                    UpdateExistingInstallation();
                }

                // We need to exit if the UI was not shown.
                TerminateApp();
            }

            // Set up offering update.
            ActivationRecord actRec = Licensing.GetActivationRecord();

            // The caller only comes here when detected has at least one entry.
            if ((detected != null) && (detected[0] != null))
            {
                headerTextBox.Text = "Version " + detected[0].Version + " of Blob \"" + Licensing.GetSKUName(actRec) + "\" is currently installed.";
            }
            radioButton1.Text = "Update Blob";
            textBox1.Text = "Install security and bug-fix updates to the current installation of Blob.";
            radioButton2.Text = "Repair Blob (or update license information)";
            textBox2.Text = "Repair the current installation of Blob.";
            radioButton3.Text = "Un-Install Blob";
            textBox3.Text = "Un-Install Blob and all related files.";
            radioButton4.Text = "Upgrade to a different or newer major release of Blob";
            textBox4.Text = "Upgrade from a free to paid version, from \"Home\" to \"Corporate\" or install a newer major release. You may need to buy a license from https://www.obrotec.example/products.";
            linkLabel1.TextAlign = ContentAlignment.MiddleLeft;
            linkLabel1.Text = "Upgrade to a newer version of Blob instead?";
            linkLabel1.Image = null;
            linkLabel1.Visible = false;
        }

        /// <summary>
        /// Patches the current install. It checks the license (warning only), finds a patch, may
        /// ask before closing a running Blob, stops background processes, applies patches in a
        /// chain and restarts the processes. Returning early when no patch exists leaves all
        /// processes untouched.
        /// </summary>
        private void UpdateExistingInstallation()
        {
            if (detected != null)
            {
                if (detected.Count > 0)
                {
                    BlobInstance curBlobInstance = detected[0];
                    if ((curBlobInstance != null) && (!String.IsNullOrEmpty(curBlobInstance.Version)))
                    {
                        String errStr = null;

                        // Validate the license.
                        try
                        {
                            // A failed or throwing license check only produces a warning, and the
                            // update still goes ahead. This box is shown even in quiet mode.
                            if (!Licensing.ValidateLicenseKey())
                            {
                                errStr = "Cannot validate license key.";
                            }
                        }
                        catch (Exception e)
                        {
                            errStr = e.Message;
                        }
                        if (!String.IsNullOrEmpty(errStr))
                        {
                            errStr = errStr + "." +
                                     Environment.NewLine + Environment.NewLine +
                                     "We'll continue to install security and bug-fix updates for now, but this can change anytime." +
                                     Environment.NewLine + Environment.NewLine +
                                     "Please purchase a license from https://www.obrotec.example/products";
                            MessageBox.Show(errStr, "Cannot Validate Blob License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        String newfile = FindBlobUpdate(curBlobInstance);
                        if (String.IsNullOrEmpty(newfile))
                        {
                            if (bShowMainUI)
                            {
                                MessageBox.Show("No Blob updates are available.", "Update Check Completed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            return;
                        }

                        Boolean bBlobUIRunning = IsBlobUIRunning(curBlobInstance);
                        // Quiet updates ask before closing a running Blob window, and "No" cancels
                        // before anything is stopped. With the UI on, the information box below is
                        // shown instead.
                        if (!bShowMainUI && bBlobUIRunning)
                        {
                            errStr = "Blob updates are available. Do you want to install them now?" + Environment.NewLine +
                                     Environment.NewLine + "We'll need to close and restart Blob (but not Windows), so please save or finish you Blob work first.";
                            if (MessageBox.Show(errStr, "Update Blob Now?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                            {
                                return;
                            }
                        }

                        if (bShowMainUI)
                        {
                            MessageBox.Show("Blob updates were found and will now be installed.", "Updating Blob", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Minimizing keeps the form from covering the installer windows that
                            // follow.
                            WindowState = FormWindowState.Minimized;
                        }

                        // We are updating this install quietly. So hide the update UI.
                        if (!bShowMainUI && !bBlobUIRunning)
                        {
                            // Fully silent installs happen only when quiet mode is on and Blob's
                            // window is not open. Otherwise the installer shows its default UI.
                            MsiSetInternalUI(tagINSTALLUILEVEL.INSTALLUILEVEL_NONE, IntPtr.Zero);
                        }
                        
                        // Background processes are stopped before patching. A false result here
                        // does not stop the update.
                        StopActiveProcesses(curBlobInstance);
                        String blobOrigVer = curBlobInstance.Version;
                        String blobCurVer = blobOrigVer;
                        try
                        {
                            // Applies patches one after another. Each UpdateBlob result becomes
                            // the version used for the next lookup, e.g. 3.2.0 applies
                            // Blobv3.2.0.msp, gets 3.2.1, then looks for Blobv3.2.1.msp. The loop
                            // ends when no version comes back, the version is unchanged, or no
                            // next patch is found.
                            do
                            {
                                String newVer = UpdateBlob(curBlobInstance, newfile);
                                if (String.IsNullOrEmpty(newVer) || (String.Compare(newVer, blobCurVer, true) == 0))
                                {
                                    break;
                                }

                                blobCurVer = newVer;

                                // Element 0 is read again so the next patch lookup uses the
                                // current entry. An empty list makes the instance null,
                                // FindBlobUpdate then returns null, and the loop ends.
                                if (detected != null && detected.Count > 0)
                                {
                                    curBlobInstance = detected[0];
                                }
                                else
                                {
                                    curBlobInstance = null;
                                }

                                newfile = FindBlobUpdate(curBlobInstance);
                            } while (!String.IsNullOrEmpty(newfile));
                        }
                        catch (Exception) { }

                        // Always attempted after the loop, even when a patch threw, so services
                        // are brought back. Blob's window is relaunched only if it was open
                        // before.
                        RestartBackgroundProcesses(curBlobInstance, bBlobUIRunning);

                        // The success box appears only with the UI on, when Blob's window had been
                        // open, and when the version actually changed.
                        if (bShowMainUI && 
                            bBlobUIRunning && 
                            String.Compare(blobOrigVer, blobCurVer, true) != 0)
                        {
                            MessageBox.Show("Updated Blob from version \"" + blobOrigVer + "\" to \"" + blobCurVer + "\".", "Update Succeeded", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        return;
                    }
                }
            }
            
            // Reached when no install was detected or element 0 has no version.
            if (bShowMainUI)
            {
                MessageBox.Show("Could not detect any currently installed Blob version to update.", "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Parses the text before the first dot as a positive integer, e.g. "3.2.1" gives 3. "0.9",
        /// "3" (no dot), ".5" and "x.1" all give -1.
        /// </summary>
        private int GetMajorVersion(String ver)
        {
            if (String.IsNullOrEmpty(ver))
            {
                return -1;
            }

            int retVal;
            String majorVerStr = null;
            int sepposn = ver.IndexOf(".");
            if (sepposn > 0)
            {
                majorVerStr = ver.Remove(sepposn);
                if (!String.IsNullOrEmpty(majorVerStr) &&
                    Int32.TryParse(majorVerStr, out retVal) &&
                    retVal > 0)
                {
                    return retVal;
                }
            }

            return -1;
        }

        /// <summary>
        /// Shows the key dialog until the user enters an acceptable key or cancels. Each "continue"
        /// jumps to the loop condition, which shows the dialog again, so errors are followed by
        /// another attempt. It returns null when the user cancels. SKU.None skips the edition
        /// match.
        /// </summary>
        private String GetLicenseKeyFromUser(SKU sku)
        {
            String errstr = null;

            UserLicenseKey entryForm = new UserLicenseKey();
            if (entryForm.ShowDialog() == DialogResult.OK)
            {
                String keyFromUser;
                do
                {
                    keyFromUser = entryForm.GetKey();

                    // Preset so the message box has text even if ValidateKey leaves the reference
                    // unchanged.
                    errstr = "Invalid Key";
                    if (!LicenseKey.ValidateKey(keyFromUser, ref errstr))
                    {
                        MessageBox.Show(errstr, "Invalid Key", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        continue;
                    }

                    if (SKU.None != sku)
                    {
                        SKU skuFromUser = LicenseKey.GetSKU(keyFromUser);
                        // The XOR of the two SKU bytes has a bit set wherever they differ. A key
                        // is rejected when they differ in any bit covered by SKUMask or by
                        // EditionMask; bits outside both masks may differ.
                        if (((((byte)skuFromUser) ^ ((byte)sku)) & (byte)(SKU.SKUMask)) != 0 ||
                            ((((byte)skuFromUser) ^ ((byte)sku)) & (byte)(SKU.EditionMask)) != 0)
                        {
                            errstr = "The key you entered is not a valid \"" + Licensing.GetSKUName(sku) + "\" product key.";
                            MessageBox.Show(errstr, "Invalid Key", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            continue;
                        }
                    }

                    return keyFromUser;
                }
                while (entryForm.ShowDialog() == DialogResult.OK);
            }

            return null;
        }

        /// <summary>
        /// Sets up the new-install screen: the header, four edition choices, a preselected choice
        /// taken from the last activation, and the "not detected" link with its image. When an
        /// earlier activation exists, it offers to reinstall that edition right away.
        /// LinkLabelClicked also uses this to switch an existing install into upgrade mode.
        /// </summary>
        private void InitiateNewInstall()
        {
            // Check for the license key before anything else.
            ActivationRecord lastActivationRecord = Licensing.GetActivationRecord();

            if ((detected != null) && (detected.Count > 0))
            {
                BlobInstance curBlobInstance = detected[0];
                if (curBlobInstance != null)
                {
                    headerTextBox.Text = "Version " + curBlobInstance.Version + " of Blob \"" + Licensing.GetSKUName(lastActivationRecord) + "\" is currently installed.";
                }
                else
                {
                    headerTextBox.Text = "Blob is not installed. ";
                }
            }
            else
            {
                headerTextBox.Text = "Blob is not installed. ";
            }

            radioButton1.Text = "Install the Free version of Blob";
            textBox1.Text = "You will NOT need to enter a license key. Supports restricted browse, search, organize and day-to-day use, but not backup tasks.";
            radioButton2.Text = "Install the Trial version of Blob";
            textBox2.Text = "You will NOT need to enter a license key. " +
                            "All Blob Premium features will be available for 45 days. After that, Blob will continue to work with features " +
                            "available in the Free version.";
            radioButton3.Text = "Install the Lite version of Blob";
            textBox3.Text = "You WILL need to enter a purchased license key. Supports unlimited browse, search, organize and day-to-day use, but not backup tasks.";
            radioButton4.Text = "Install the Premium version of Blob";
            textBox4.Text = "You WILL need to enter a purchased license key. Supports unlimited browse, search, organize, day-to-day use and backup tasks.";

            if (lastActivationRecord != null)
            {
                // Only the product bits are compared, so any edition or deployment bits of the
                // stored SKU do not affect which choice is preselected.
                int sku = ((byte)lastActivationRecord.Sku) & (byte)SKU.SKUMask;
                if (sku == (byte)SKU.Lite)
                {
                    radioButton3.Checked = true;
                }
                else if (sku == (byte)SKU.Premium)
                {
                    radioButton4.Checked = true;
                }
            }

            linkLabel1.TextAlign = ContentAlignment.MiddleCenter;
            linkLabel1.Text = "Was an installed version of Blob not detected?";
            linkLabel1.Visible = true;
            // The link image is reloaded from the form's resources, because ProcessExistingInstall
            // clears it.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BlobInstallManager));
            if (resources != null)
            {
                Object linkImg = resources.GetObject("linkLabel1.Image");
                if (linkImg != null)
                {
                    linkLabel1.Image = (Image)linkImg;
                }
            }

            if (lastActivationRecord != null)
            {
                String errstr;
                errstr = "You had previously installed the \"" + Licensing.GetSKUName(lastActivationRecord) + "\" version of Blob. Do you want to install that again?";
                if (MessageBox.Show(errstr, "Reinstall The Previous Version Of Blob?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    Boolean bInstallSucceeded = true;
                    try
                    {
                        // The OK button is disabled during the install so the user cannot start a
                        // second one.
                        nextButton.Enabled = false;
                        bInstallSucceeded = InstallBlob(lastActivationRecord.Sku);
                    }
                    catch { }
                    finally
                    {
                        // A successful reinstall ends the program. A false result brings the form
                        // back for another choice.
                        if (bInstallSucceeded)
                        {
                            TerminateApp();
                        }
                        else
                        {
                            nextButton.Enabled = true;
                            WindowState = FormWindowState.Normal;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// EnumerateCurrentInstalls runs first, and the resulting detected list decides which
        /// screen is prepared. With nothing installed, a quiet update has nothing to patch, so the
        /// process is killed before any new-install UI is set up.
        /// </summary>
        private void ManageBlobInstalls(String[] args)
        {
            EnumerateCurrentInstalls();

            // Offer choices.
            if (detected != null && detected.Count > 0)
            {
                ProcessExistingInstall();
            }
            else
            {
                if (!bShowMainUI && bUpdate)
                {
                    try
                    {
                        Process curProcess = Process.GetCurrentProcess();
                        if (curProcess != null)
                        {
                            curProcess.Kill();
                        }
                    }
                    catch { }
                }

                InitiateNewInstall();
            }
        }

        /// <summary>
        /// Marks the link as visited and opens the product page with the default handler. Failures
        /// to launch are ignored.
        /// </summary>
        private void DMWeblinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            dmLinkLabel.LinkVisited = true;
            try
            {
                System.Diagnostics.Process.Start("https://www.obrotec.example/products");
            }
            catch { }
        }

        /// <summary>
        /// The first click while an install is detected switches to upgrade mode: bUpgrade makes
        /// FindBlobMSI use the upgrade MSI name, and the screen is relabeled with the new-install
        /// choices. Later clicks, or clicks with nothing detected, show help about per-user
        /// detection.
        /// </summary>
        private void LinkLabelClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            String showHelpString = null;

            if (!bUpgrade)
            {
                if (detected != null && detected.Count > 0)
                {
                    bUpgrade = true;
                    InitiateNewInstall();
                    return;
                }
            }

            String strUsername = Environment.UserName;
            if (String.IsNullOrEmpty(strUsername))
            {
                // An unknown user name and a non-admin run produce different first sentences. With
                // a known name and bAdmin set, only the closing sentence is shown.
                showHelpString = "This Blob Installation Manager can only detect Blob installed for the currently logged-in user." +
                                 Environment.NewLine + Environment.NewLine;
            }
            else if (!bAdmin)
            {
                showHelpString = "This Blob Installation Manager is running as user \"" + strUsername + "\" and can only " +
                                 "detect Blob installed for this account." + Environment.NewLine + Environment.NewLine;
            }

            showHelpString = showHelpString + "If you installed Blob under a different user account, please log into that " + 
                                              "account and re-run this installer.";
            
            MessageBox.Show(showHelpString, "Installer Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the SKU with its deployment type filled in. Home editions get single-user
        /// without being asked. Other editions show the dialog, where Cancel returns SKU.None.
        /// </summary>
        private SKU GetDeploymentTypeFromUser(SKU sku, String prompt)
        {
            // Don't promt for a corporate edition when installing a home edition.
            uint skuVal = ((uint)sku) & (uint)SKU.EditionMask;
            if (skuVal == (uint)SKU.Home)
            {
                return (SKU)(((uint)SKU.Home) | ((uint)SKU.SingleUser));
            }

            GetDeploymentType dtForm = new GetDeploymentType(sku);

            if (!String.IsNullOrEmpty(prompt))
            {
                dtForm.Prompt = prompt;
            }

            if (dtForm.ShowDialog() != DialogResult.OK)
            {
                return SKU.None;
            }
            else
            {
                return dtForm.Sku;
            }
        }

        /// <summary>
        /// Posts one event hit as a form-encoded body with fixed tracking fields and URL-encoded
        /// category, action, label and optional value. It returns false unless the first three are
        /// non-empty, and true only for an HTTP 200 reply. Errors, including non-success statuses
        /// that GetResponse raises as WebException, also give false.
        /// </summary>
        private Boolean GenerateAnalyticsEvent(String category, String action, String label, String value)
        {
            if (!String.IsNullOrEmpty(category) && !String.IsNullOrEmpty(action) && !String.IsNullOrEmpty(label))
            {
                HttpWebResponse webResp = null;
                try
                {
                    String postData = "v=" + "1" +
                                      "&t=event" +
                                      "&tid=" + "YOUR_ANALYTICS_TRACKING_ID" +
                                      "&cid=555" +
                                      "&ec=" + AuthenticationHelper.OAuthBase.UrlEncode(category) +
                                      "&ea=" + AuthenticationHelper.OAuthBase.UrlEncode(action) +
                                      "&el=" + AuthenticationHelper.OAuthBase.UrlEncode(label);

                    if (!String.IsNullOrEmpty(value))
                    {
                        postData = postData + "&ev=" + AuthenticationHelper.OAuthBase.UrlEncode(value);
                    }

                    postData = postData + "&aip=1" +
                                          "&ds=app" +
                                          "&ua=" + AuthenticationHelper.OAuthBase.UrlEncode("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:60.0) Gecko/20100101 Firefox/60.0");

                    HttpWebRequest webReq = WebRequest.Create("https://www.google-analytics.com/collect") as HttpWebRequest;
                    webReq.Method = "POST";
                    webReq.ContentType = "application/x-www-form-urlencoded";

                    Byte[] postByteData = System.Text.Encoding.UTF8.GetBytes(postData);
                    if ((postByteData != null) && postByteData.Length > 0)
                    {
                        Stream writer = webReq.GetRequestStream();
                        writer.Write(postByteData, 0, postByteData.Length);
                        writer.Close();
                    }

                    webResp = webReq.GetResponse() as HttpWebResponse;
                    if ((webResp != null) && (webResp.StatusCode == HttpStatusCode.OK))
                    {
                        return true;
                    }

                    return false;
                }
                catch (Exception) { }
                finally
                {
                    // The response is closed whatever the outcome, so its connection is released.
                    if (webResp != null)
                    {
                        webResp.Close();
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the current token for the Administrators role. Under UAC a non-elevated token
        /// does not report that role, so this returns false until the program is run elevated.
        /// </summary>
        private Boolean RunningWithAdminPrivileges()
        {
            try
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Runs Initialize and ParseCommandLine for both constructors, relocating or not.
        /// Relocation happens only from a folder that holds Containers.dll, Blob.exe, Cataloger.exe
        /// and BlobInstallMgr.exe. The executable and any missing runtime DLLs are copied to a TEMP
        /// subfolder, the copy is started with the same arguments, and this process is killed. The
        /// copy's folder normally lacks those marker files, so it does not relocate again.
        /// </summary>
        private void RelocateInstallerIfNeeded(String[] args)
        {
            String[] VCRuntimeDlls = {
                                      "msvcp140.dll",
                                      "vcruntime140.dll",
                                      "vccorlib140.dll",
                                      "concrt140.dll"
                                     };
            
            // Relocate this program for better security if it has been copied to another folder from the installer folder.
            try
            {
                // Parsing here means quiet mode and help handling take effect before any copy is
                // made.
                Initialize();
                ParseCommandLine(args);
                
                // Falls back to the assembly's folder when the base directory is missing or does
                // not exist.
                String srcFolder = AppDomain.CurrentDomain.BaseDirectory;
                if (String.IsNullOrEmpty(srcFolder) || (!Directory.Exists(srcFolder)))
                {
                    // Could not get the base directory for this application. Use the location of this binary.
                    srcFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                    if ((!String.IsNullOrEmpty(srcFolder)) && srcFolder.StartsWith(@"file:\"))
                    {
                        srcFolder = srcFolder.Remove(0, 6);
                    }
                }
                
                // If we got a valid folder, check if we need to do the relocation.
                if (!String.IsNullOrEmpty(srcFolder) && Directory.Exists(srcFolder))
                {
                    if (!srcFolder.EndsWith("\\"))
                    {
                        srcFolder = srcFolder + "\\";
                    }

                    // Only relocate this installer when we are operating in the correct folder (obviously).
                    // We do not want to relocate if we are being run from another random location - copied to
                    // as a test for eamples.
                    if (!File.Exists(srcFolder + "Containers.dll"))
                    {
                        return;
                    }
                    if (!File.Exists(srcFolder + "Blob.exe"))
                    {
                        return;
                    }
                    if (!File.Exists(srcFolder + "Cataloger.exe"))
                    {
                        return;
                    }

                    String srcFile = srcFolder + "BlobInstallMgr.exe";
                    if (!File.Exists(srcFile))
                    {
                        return;
                    }

                    // With TEMP unset, the copy goes straight into the C: drive root, without a
                    // subfolder.
                    String dstFolder = System.Environment.GetEnvironmentVariable("TEMP");
                    if (String.IsNullOrEmpty(dstFolder))
                    {
                        dstFolder = "C:\\";
                    }
                    else
                    {
                        if (!dstFolder.EndsWith("\\"))
                        {
                            dstFolder = dstFolder + "\\";
                        }

                        dstFolder = dstFolder + "Obrotec";
                        if (!Directory.Exists(dstFolder))
                        {
                            Directory.CreateDirectory(dstFolder);
                        }

                        if (!dstFolder.EndsWith("\\"))
                        {
                            dstFolder = dstFolder + "\\";
                        }
                    }
                    
                    String dstFile = dstFolder + "BlobInstallMgr.exe";
                    // An old copy is deleted first. If that fails, for example because it is still
                    // running, the loop below picks BlobInstallMgr_1.exe, _2 and so on, giving up
                    // after 100000 and continuing in place.
                    if (File.Exists(dstFile))
                    {
                        try
                        {
                            File.Delete(dstFile);
                        }
                        catch { }
                    }

                    // Keep attempting to copy the file to the dest folder with extensions.
                    int extInd = 1;
                    while (File.Exists(dstFile))
                    {
                        dstFile = dstFolder + "BlobInstallMgr_" + extInd + ".exe";
                        extInd++;
                        if (extInd > 100000)
                        {
                            // Give up.
                            return;
                        }
                    }

                    File.Copy(srcFile, dstFile, true);                    
                    if (!File.Exists(dstFile))
                    {
                        return;
                    }

                    // Also copy the C runtime libs if we need to.
                    String newlyRelocatedInstaller = dstFile;
                    String srcVcFile;
                    foreach (String runtimeDll in VCRuntimeDlls)
                    {
                        // Runtime DLLs already in the destination are left as they are, and
                        // missing source DLLs are skipped.
                        dstFile = dstFolder + runtimeDll;
                        if (File.Exists(dstFile))
                        {
                            continue;
                        }

                        srcVcFile = srcFolder + runtimeDll;
                        if (File.Exists(srcVcFile))
                        {
                            File.Copy(srcVcFile, dstFile, true);
                        }
                    }

                    String strArgs = null;
                    if (args != null && args.Length > 0)
                    {
                        foreach (String arg in args)
                        {
                            String argStr = arg;
                            // The arguments are rebuilt into one command line. Values with spaces
                            // are quoted unless they already start or end with a quote, e.g. C:\My
                            // Files becomes "C:\My Files".
                            if (argStr.Contains(" ") && !argStr.StartsWith("\"") && !argStr.EndsWith("\""))
                            {
                                argStr = "\"" + argStr + "\"";
                            }

                            if (String.IsNullOrEmpty(strArgs))
                            {
                                strArgs = argStr;
                            }
                            else
                            {
                                strArgs = strArgs + " " + argStr;
                            }
                        }
                    }
                    
                    Process curProcess = new Process();

                    ProcessStartInfo processStartInfo = new ProcessStartInfo(newlyRelocatedInstaller, strArgs);
                    // In quiet mode the relaunched copy is asked to start without a visible
                    // window.
                    if (!bShowMainUI)
                    {
                        processStartInfo.CreateNoWindow = true;
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    }
                    curProcess.StartInfo = processStartInfo;
                    curProcess.Start();
                    
                    // Ends this instance so only the relocated copy goes on. Any exception in this
                    // method is swallowed, and the original then carries on from its current
                    // folder.
                    TerminateApp();
                }
            }
            catch { }
        }

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            // The designer components are released before the base form, and the finally block
            // makes sure the base still runs if that throws. Finalizer calls only reach the base.
            if (disposing)
            {
                try
                {
                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                base.Dispose(disposing);
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BlobInstallManager));
            this.nextButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.headerTextBox = new System.Windows.Forms.TextBox();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.dmLinkLabel = new System.Windows.Forms.LinkLabel();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.radioButton4 = new System.Windows.Forms.RadioButton();
            this.buyButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // nextButton
            // 
            this.nextButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.nextButton.Location = new System.Drawing.Point(577, 347);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new System.Drawing.Size(75, 23);
            this.nextButton.TabIndex = 0;
            this.nextButton.Text = "&OK";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.OKButtonClicked);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(471, 347);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButtonClicked);
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Font = new System.Drawing.Font("Segoe UI Semibold", 10.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButton1.ForeColor = System.Drawing.Color.DodgerBlue;
            this.radioButton1.Location = new System.Drawing.Point(37, 53);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(107, 23);
            this.radioButton1.TabIndex = 2;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "radioButton1";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Font = new System.Drawing.Font("Segoe UI Semibold", 10.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButton2.ForeColor = System.Drawing.Color.DodgerBlue;
            this.radioButton2.Location = new System.Drawing.Point(37, 121);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(109, 23);
            this.radioButton2.TabIndex = 3;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "radioButton2";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // radioButton3
            // 
            this.radioButton3.AutoSize = true;
            this.radioButton3.Font = new System.Drawing.Font("Segoe UI Semibold", 10.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButton3.ForeColor = System.Drawing.Color.DodgerBlue;
            this.radioButton3.Location = new System.Drawing.Point(37, 190);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(109, 23);
            this.radioButton3.TabIndex = 4;
            this.radioButton3.TabStop = true;
            this.radioButton3.Text = "radioButton3";
            this.radioButton3.UseVisualStyleBackColor = true;
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox1.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new System.Drawing.Point(56, 79);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(577, 36);
            this.textBox1.TabIndex = 5;
            this.textBox1.TabStop = false;
            // 
            // textBox2
            // 
            this.textBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox2.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox2.Location = new System.Drawing.Point(56, 147);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            this.textBox2.Size = new System.Drawing.Size(577, 36);
            this.textBox2.TabIndex = 6;
            this.textBox2.TabStop = false;
            // 
            // textBox3
            // 
            this.textBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox3.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox3.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox3.Location = new System.Drawing.Point(56, 216);
            this.textBox3.Multiline = true;
            this.textBox3.Name = "textBox3";
            this.textBox3.ReadOnly = true;
            this.textBox3.Size = new System.Drawing.Size(577, 36);
            this.textBox3.TabIndex = 7;
            this.textBox3.TabStop = false;
            // 
            // headerTextBox
            // 
            this.headerTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.headerTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.headerTextBox.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.headerTextBox.Location = new System.Drawing.Point(37, 17);
            this.headerTextBox.Name = "headerTextBox";
            this.headerTextBox.ReadOnly = true;
            this.headerTextBox.Size = new System.Drawing.Size(384, 18);
            this.headerTextBox.TabIndex = 8;
            // 
            // linkLabel1
            // 
            this.linkLabel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.linkLabel1.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linkLabel1.Image = ((System.Drawing.Image)(resources.GetObject("linkLabel1.Image")));
            this.linkLabel1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.linkLabel1.Location = new System.Drawing.Point(34, 347);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(317, 23);
            this.linkLabel1.TabIndex = 9;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Was an installed version of Blob not detected?";
            this.linkLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelClicked);
            // 
            // dmLinkLabel
            // 
            this.dmLinkLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.dmLinkLabel.AutoSize = true;
            this.dmLinkLabel.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            this.dmLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.dmLinkLabel.Location = new System.Drawing.Point(427, 17);
            this.dmLinkLabel.Name = "dmLinkLabel";
            this.dmLinkLabel.Size = new System.Drawing.Size(228, 17);
            this.dmLinkLabel.TabIndex = 10;
            this.dmLinkLabel.TabStop = true;
            this.dmLinkLabel.Text = "https://www.obrotec.example/products";
            this.dmLinkLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.dmLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.DMWeblinkClicked);
            // 
            // textBox4
            // 
            this.textBox4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox4.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox4.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox4.Location = new System.Drawing.Point(53, 285);
            this.textBox4.Multiline = true;
            this.textBox4.Name = "textBox4";
            this.textBox4.ReadOnly = true;
            this.textBox4.Size = new System.Drawing.Size(577, 36);
            this.textBox4.TabIndex = 12;
            this.textBox4.TabStop = false;
            // 
            // radioButton4
            // 
            this.radioButton4.AutoSize = true;
            this.radioButton4.Font = new System.Drawing.Font("Segoe UI Semibold", 10.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.radioButton4.ForeColor = System.Drawing.Color.DodgerBlue;
            this.radioButton4.Location = new System.Drawing.Point(34, 259);
            this.radioButton4.Name = "radioButton4";
            this.radioButton4.Size = new System.Drawing.Size(109, 23);
            this.radioButton4.TabIndex = 5;
            this.radioButton4.TabStop = true;
            this.radioButton4.Text = "radioButton4";
            this.radioButton4.UseVisualStyleBackColor = true;
            // 
            // buyButton
            // 
            this.buyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buyButton.Location = new System.Drawing.Point(369, 347);
            this.buyButton.Name = "buyButton";
            this.buyButton.Size = new System.Drawing.Size(75, 23);
            this.buyButton.TabIndex = 6;
            this.buyButton.Text = "&Buy";
            this.buyButton.UseVisualStyleBackColor = true;
            this.buyButton.Click += new System.EventHandler(this.BuyButtonClicked);
            // 
            // BlobInstallManager
            // 
            this.AcceptButton = this.nextButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(664, 391);
            this.Controls.Add(this.buyButton);
            this.Controls.Add(this.textBox4);
            this.Controls.Add(this.radioButton4);
            this.Controls.Add(this.dmLinkLabel);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.headerTextBox);
            this.Controls.Add(this.textBox3);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.radioButton3);
            this.Controls.Add(this.radioButton2);
            this.Controls.Add(this.radioButton1);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.nextButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "BlobInstallManager";
            this.Text = "Blob Installation Manager";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Closing the form ends the dialog, with Cancel as its result.
        /// </summary>
        private void CancelButtonClicked(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the product page with the default handler. Launch failures are ignored.
        /// </summary>
        private void BuyButtonClicked(object sender, EventArgs e)
        {
            try
            {
                Process.Start("https://www.obrotec.example/products");
            }
            catch { }
        }
    }
}
