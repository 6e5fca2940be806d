/*
 * Tests that run the installer's entry point in-process against a fresh folder tree built by
 * stubs/layout.sh, with PATH and SystemRoot pointed into that tree so the stub programs there
 * record each launch in STUB_LOG. The constructor builds the tree and sets the environment, Run
 * invokes Main while a timer closes and counts any message boxes, and each test compares the
 * recorded command lines with strings built by Call and Registration. SetupLog returns only what
 * was appended to the shared SetupTools.log during the test. Parallel runs are disabled because
 * tests change the process-wide current directory, environment variables and registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompleteInstall.Tests
{
    /// <summary>
    /// Each test starts the program's Main from Setup\ of a stand-in install folder made by
    /// stubs/layout.sh, and reads the lines that the stand-in programs append to STUB_LOG.
    /// </summary>
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// Read once, before any test prepends to PATH, so every constructor and Dispose start from
        /// the unmodified value and PATH does not grow from test to test.
        /// </summary>
        static readonly string originalPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// The same path ExceptionControl.WriteLog appends to, so tests can check which errors were
        /// logged.
        /// </summary>
        static readonly string setupLog = Path.Combine(Path.GetTempPath(), "SetupTools.log");

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random tree.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string dir;
        readonly string system;
        readonly string stubLog;
        /// <summary>
        /// Length of the shared log when the test started; if it held 120 characters, SetupLog
        /// returns the text from index 120 on.
        /// </summary>
        readonly long setupLogStart;
        /// <summary>
        /// Counts forms closed across all Run calls of one test and is never reset.
        /// </summary>
        int boxes;

        public InstallTests()
        {
            dir = Path.Combine(root, "My App");
            // Built with '/' so the expected command lines, such as system + "\\pdm.dll", match
            // the strings Main produces.
            system = dir + "/Windows/SysWOW64";
            stubLog = Path.Combine(root, "stub.log");
            string layout = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "layout.sh");
            // Waits for the script so the tree exists before the current directory moves into it.
            Process.Start("bash", "\"" + layout + "\" \"" + dir + "\"").WaitForExit();

            // With no /installpath, Main works on the parent of this folder, which is dir.
            Directory.SetCurrentDirectory(Path.Combine(dir, "Setup"));
            Environment.SetEnvironmentVariable("STUB_LOG", stubLog);
            Environment.SetEnvironmentVariable("SystemRoot", dir + "/Windows");
            // Puts the stub folder first, with ':' as separator, so names like regsvr32.exe
            // resolve to the stubs.
            Environment.SetEnvironmentVariable("PATH", system + ":" + originalPath);
            setupLogStart = File.Exists(setupLog) ? new FileInfo(setupLog).Length : 0;
        }

        public void Dispose()
        {
            // Leaves the tree before the recursive delete removes it.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Environment.SetEnvironmentVariable("PATH", originalPath);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs Main, closing each message box it shows, and returns the stand-ins' calls.
        /// </summary>
        string[] Run(params string[] args)
        {
            // Lets a test call Run several times and see only the calls from the latest run.
            File.Delete(stubLog);
            // A Windows Forms timer ticks through the message loop, which keeps running while Main
            // shows a modal message box, so each box is closed within about 300 ms.
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // Copies the list first, because closing a form changes Application.OpenForms
                // during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    form.Close();
                    boxes++;
                }
            };
            timer.Start();
            typeof(InstallCmds).Assembly.EntryPoint.Invoke(null, new object[] { args });
            timer.Dispose();
            // A missing log means no program was started.
            return File.Exists(stubLog) ? File.ReadAllLines(stubLog) : new string[0];
        }

        string SetupLog()
        {
            return File.Exists(setupLog) ? File.ReadAllText(setupLog).Substring((int)setupLogStart) : "";
        }

        string Call(string program, string arguments)
        {
            // Call("Bin/OPCServerReg.exe", "/s") gives dir + "/Bin/OPCServerReg.exe /s".
            return dir + "/" + program + " " + arguments;
        }

        string[] Registration()
        {
            return new[] { Call("Bin/OPCServerReg.exe", "/s"), Call("Bin/StudioOleServerReg.exe", "/s") };
        }

        [Fact]
        public void NoOptionRegistersInParentOfWorkingFolder()
        {
            Assert.Equal(Registration(), Run());
            Assert.Equal(0, boxes);
        }

        [Fact]
        public void InstallPathWithSpaceOverridesWorkingFolder()
        {
            // Moves away from Setup\ so only the /installpath value can lead Main to dir.
            Directory.SetCurrentDirectory(root);

            Assert.Equal(Registration(), Run("/installpath=" + dir));
            Assert.Equal(Registration(), Run("/installpath= " + dir));
            // A path ending in a quote followed by " -k" in one argument must still yield both the
            // path and the -k option.
            Assert.Equal(new[] { Call("Redist/KBDBlock/kbdblockinstallx64/KBDBLOCKINSTALL.EXE", "/install /silent") }.Concat(Registration()),
                         Run("/installpath=" + dir + "\" -k"));
        }

        [Fact]
        public void KBDBlockFallsBackToX86()
        {
            Directory.Delete(Path.Combine(dir, "Redist/KBDBlock/kbdblockinstallx64"), true);
            Assert.Equal(new[] { Call("Redist/KBDBlock/kbdblockinstallx86/KBDBLOCKINSTALL.EXE", "/install /silent") }.Concat(Registration()),
                         Run("-k"));
        }

        [Fact]
        public void HardKeyRunsRegini()
        {
            Assert.Equal(new[] { Call("Bin/PROTEQ/REGINI.exe", "PROTEQ.ini") }.Concat(Registration()), Run("-h"));
        }

        [Fact]
        public void EvalRunsStudioManager()
        {
            Assert.Equal(new[] { Call("Bin/Studio Manager.exe", "/install") }.Concat(Registration()), Run("-E"));
        }

        [Fact]
        public void FullRunsKBDBlockAndHardKeyPastThePDFError()
        {
            // The PDF install fails, yet KBDBlock and the hard key still run; the failure is
            // logged and shown in one box.
            string[] calls = Run("-f", "/parameterspdf=" + dir + "/PDF");

            Assert.Equal(new[] {
                Call("Redist/KBDBlock/kbdblockinstallx64/KBDBLOCKINSTALL.EXE", "/install /silent"),
                Call("Bin/PROTEQ/REGINI.exe", "PROTEQ.ini") }.Concat(Registration()), calls);
            Assert.Contains("CompleteInstall: Could not install PDF", SetupLog());
            Assert.Equal(1, boxes);
        }

        [Theory]
        [InlineData("-x", "CompleteInstall: -x is not a valid option")]
        [InlineData("/installpath=/no/such/folder", "CompleteInstall: The directory /no/such/folder is invalid")]
        public void ErrorIsLoggedAndShownBeforeAnyProgram(string argument, string logLine)
        {
            // Even with -k given first, the bad argument stops Main before any program starts.
            Assert.Empty(Run("-k", argument));
            Assert.Contains(logLine, SetupLog());
            Assert.Equal(1, boxes);
        }

        [Fact]
        public void DebugCopiesAndRegistersDependencies()
        {
            string target = Path.Combine(root, "target");

            string[] calls = Run("-d", "/parametersdebug=" + target);

            foreach (string name in new[] { "pdm.dll", "mdm.exe", "msdbg2.dll" })
            {
                Assert.True(File.Exists(Path.Combine(target, "bin", name)), name);
                Assert.True(File.Exists(Path.Combine(system, name)), name);
            }
            Assert.Equal(new[] {
                Call("Windows/SysWOW64/regsvr32.exe", system + "\\pdm.dll /s"),
                Call("Windows/SysWOW64/mdm.exe", "/regserver"),
                Call("Windows/SysWOW64/regsvr32.exe", system + "\\msdbg2.dll /s") }.Concat(Registration()), calls);
            Assert.Equal(0, boxes);
        }

        [Fact]
        public void DebugSkipsPdmWhenRegisteredVersionIsNotOlder()
        {
            const string pdmClass = "SOFTWARE\\Classes\\CLSID\\{78A51822-51F4-11D0-8F20-00805F2CD064}";
            // Registers pdm.dll from dir's Bin folder, a version not older than the one being
            // installed, so no regsvr32 call for pdm is expected.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(pdmClass + "\\InprocServer32"))
            {
                key.SetValue("", Path.Combine(dir, "Bin/pdm.dll"));
            }

            try
            {
                string[] calls = Run("-d", "/parametersdebug=" + Path.Combine(root, "target"));

                Assert.Equal(new[] {
                    Call("Windows/SysWOW64/mdm.exe", "/regserver"),
                    Call("Windows/SysWOW64/regsvr32.exe", system + "\\msdbg2.dll /s") }.Concat(Registration()), calls);
            }
            finally
            {
                // Removes the whole class key, so later tests see pdm as unregistered.
                Registry.LocalMachine.DeleteSubKeyTree(pdmClass);
            }
        }

        [Fact]
        public void UninstallRemovesDefaultSet()
        {
            Assert.Equal(new[] {
                Call("Redist/KBDBlock/kbdblockinstallx64/KBDBLOCKINSTALL.EXE", "/uninstall /silent"),
                Call("Bin/unins000.exe", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"),
                Call("Windows/SysWOW64/regsvr32.exe", dir + "/bin\\pdm.dll /s /u"),
                Call("bin/mdm.exe", "/unregserver"),
                Call("Windows/SysWOW64/regsvr32.exe", dir + "/bin\\msdbg2.dll /s /u") }, Run("/uninst"));
        }

        [Fact]
        public void UninstallInAnyCaseRemovesOnlyThePickedComponent()
        {
            Assert.Equal(new[] { Call("Redist/KBDBlock/kbdblockinstallx64/KBDBLOCKINSTALL.EXE", "/uninstall /silent") },
                         Run("/Uninst", "-k"));
        }

        [Fact]
        public void UninstallPDFWithoutUninstallerDoesNothing()
        {
            File.Delete(Path.Combine(dir, "Bin/unins000.exe"));

            // Without unins000.exe, removing the PDF part starts nothing, logs nothing and shows
            // no box.
            Assert.Empty(Run("/uninst", "-p"));
            Assert.Equal("", SetupLog());
            Assert.Equal(0, boxes);
        }
    }
}
