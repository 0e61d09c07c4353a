/*
 * Gives each test its own work folder, starts the program under mono with environment variables
 * that point it at that folder and at the chosen site, and drives its windows with xdotool.
 * Construction creates the folders and clears the activation record. Start launches a process and
 * keeps its combined output for failure messages; WaitFor, Click, Key and Type then act on that
 * process. Package, Patch and Installed write the property-list files the program reads. Dispose
 * kills a program that is still running and deletes the folder, and the assembly attribute makes
 * tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BlobInstallMgr;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlobInstallMgr.Tests
{
    // Runs BlobInstallMgr.exe as a user would, in its own process under the test display (xdotool
    // finds its windows by name and clicks or types), with the Windows Installer stand-in's products
    // in a folder of the test's own. The activation record is removed before and after.
    sealed class Installer : IDisposable
    {
        /// <summary>
        /// The default product code for Package, Patch, Installed and InstalledVersion.
        /// </summary>
        public const string Code = "{B10B0000-0000-0000-0000-000000000001}";
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets a distinct
        /// folder name.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "blob-test-" + Guid.NewGuid().ToString("N"));
        public string Products { get { return Path.Combine(Work, "products"); } }
        /// <summary>
        /// Read from the test run's environment at construction. A test may overwrite it before
        /// Start, and each Start passes the current value on as OBROTEC_SITE.
        /// </summary>
        public string Site = Environment.GetEnvironmentVariable("OBROTEC_SITE");
        private Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Installer()
        {
            Directory.CreateDirectory(Products);
            Licensing.DeleteActivationRecord();
        }

        public static string ProgramFolder
        {
            get
            {
                DirectoryInfo tests = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Climbs four levels from the test binaries to the repository root and reuses the
                // last two folder names. For example, tests/bin/Debug/X maps to
                // src/BlobInstallMgr/BlobInstallMgr/bin/Debug/X.
                return Path.Combine(tests.Parent.Parent.Parent.Parent.FullName, "src", "BlobInstallMgr", "BlobInstallMgr", "bin", tests.Parent.Name, tests.Name);
            }
        }

        public void Start(params string[] args)
        {
            StartFrom(ProgramFolder, args);
        }

        public void StartFrom(string folder, params string[] args)
        {
            // The executable path and each argument are wrapped in double quotes, so paths with
            // spaces stay one argument.
            StringBuilder line = new StringBuilder("\"" + Path.Combine(folder, "BlobInstallMgr.exe") + "\"");
            foreach (string arg in args)
            {
                line.Append(" \"" + arg + "\"");
            }

            ProcessStartInfo start = new ProcessStartInfo("mono", line.ToString());
            start.UseShellExecute = false;
            start.WorkingDirectory = Work;
            // MONO_IOMAP=all lets mono resolve Windows-style paths and letter case.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Points the program at Products, where each installed product is a file named by its
            // product code.
            start.EnvironmentVariables["MSI_STUB_DIR"] = Products;
            start.EnvironmentVariables["OBROTEC_SITE"] = Site;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // Replaces any earlier process, so Start can be called again once the previous run has
            // exited, as several tests do.
            process = Process.Start(start);
            // The handlers run on other threads, so appends are locked. Reading starts only after
            // both handlers are attached.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public bool HasExited(int seconds = 30)
        {
            // Waits at most the given seconds and returns false if the program is still running;
            // it does not stop the program.
            return process.WaitForExit(seconds * 1000);
        }

        /// <summary>
        /// Only valid once HasExited has returned true.
        /// </summary>
        public int ExitCode { get { return process.ExitCode; } }

        // A package or patch: a plain text property list.
        public string WriteFile(string name, params string[] properties)
        {
            string path = Path.Combine(Work, name);
            // One property per line, each ending in a newline.
            File.WriteAllText(path, string.Join("\n", properties) + "\n");
            return path;
        }

        public string Package(string name, string version, string code = Code)
        {
            // INSTALLDIR is Work/Blob, the folder that the repair test expects to exist
            // afterwards.
            return WriteFile(name, "ProductName=Blob", "ProductVersion=" + version, "ProductCode=" + code, "INSTALLDIR=" + Path.Combine(Work, "Blob"));
        }

        public string Patch(string from, string to)
        {
            // For example, Patch("1.0.0", "1.0.1") writes Blobv1.0.0.msp, which targets Code and
            // moves the product to 1.0.1.
            return WriteFile("Blobv" + from + ".msp", "TargetProductCode=" + Code, "ProductVersion=" + to);
        }

        // Sets up a product that Windows Installer reports as installed.
        public void Installed(string version, string code = Code)
        {
            // Uses the keys that EnumerateCurrentInstalls reads: ProductName, VersionString and
            // InstallLocation.
            File.WriteAllText(Path.Combine(Products, code), "ProductName=Blob\nVersionString=" + version + "\nInstallLocation=" + Path.Combine(Work, "Blob") + "\n");
        }

        // The installed product's version, or null when it is not installed.
        public string InstalledVersion(string code = Code)
        {
            string file = Path.Combine(Products, code);
            if (!File.Exists(file))
            {
                return null;
            }

            // The first VersionString line wins.
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith("VersionString="))
                {
                    return line.Substring("VersionString=".Length);
                }
            }
            return null;
        }

        private static string Xdotool(string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", args);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process xdotool = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit. Trim drops the trailing
                // newline.
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output.Trim();
            }
        }

        // The newest window whose name is exactly name, or null.
        public string Window(string name)
        {
            // Escapes regular-expression characters and anchors both ends, so only the exact name
            // matches. For example, "Blob is not installed. " becomes ^Blob is not installed\. $.
            StringBuilder pattern = new StringBuilder("^");
            foreach (char c in name)
            {
                if ("\\.[]()*+?{}|^$".IndexOf(c) >= 0)
                {
                    pattern.Append('\\');
                }
                pattern.Append(c);
            }

            string[] found = Xdotool("search --name \"" + pattern.Append('$').Replace("\"", "\\\"") + "\"").Split('\n');
            // xdotool prints one window id per line and the last line is taken. Empty output
            // splits into a single empty string, which gives null.
            string last = found[found.Length - 1];
            return (last.Length > 0) ? last : null;
        }

        public void WaitFor(string name, int seconds = 30)
        {
            // Polls every 200 ms. It fails on timeout, or when the program has exited, with the
            // captured output in the message. After the window appears it waits another half
            // second before returning.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Window(name) == null)
            {
                Assert.True(DateTime.Now < end, "No window \"" + name + "\" appeared.");
                if (process.HasExited)
                {
                    process.WaitForExit();
                    Assert.Fail("The program ended (" + process.ExitCode + ") before \"" + name + "\" appeared: " + output);
                }
                Thread.Sleep(200);
            }
            Thread.Sleep(500);
        }

        public void Click(string name)
        {
            WaitFor(name);
            string window = Window(name);
            string[] size = Xdotool("getwindowgeometry --shell " + window).Split('\n');
            int width = int.Parse(size[3].Substring("WIDTH=".Length));
            int height = int.Parse(size[4].Substring("HEIGHT=".Length));
            // Clicks the centre relative to the window. A 200 by 30 control is clicked at 100, 15.
            Xdotool("mousemove --window " + window + " " + (width / 2) + " " + (height / 2) + " click 1");
            Thread.Sleep(300);
        }

        public void Key(string key)
        {
            // Sends the key, such as Return or Escape, to whatever window has focus.
            Xdotool("key " + key);
            Thread.Sleep(300);
        }

        public void Type(string text)
        {
            // Types 20 ms apart per character, with no pause afterwards.
            Xdotool("type --delay 20 \"" + text + "\"");
        }

        public void Dispose()
        {
            // Kills a program that is still running before the folder it works in is deleted.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            Licensing.DeleteActivationRecord();
            Directory.Delete(Work, true);
        }
    }
}
