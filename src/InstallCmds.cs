/*
 * Finishes an installation by launching helper executables found under an install folder and
 * waiting for each one to exit. InstallCommands and UninstallCommands pick the steps to run from
 * the keys present in the options dictionary. Only the PDF and Debug steps read a key's value, as
 * a second folder path. Most steps catch their own failures, log them through
 * SetupTools.ExceptionControl and show a message box, so one failing step does not stop later
 * ones. The debug step copies files, compares their versions with the versions already registered
 * under HKLM, and registers the newer ones through InstallComFile.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CompleteInstall
{
    public class InstallCmds
    {
        /// <summary>
        /// Shell call that fills lpszPath with the path of the special folder numbered nFolder;
        /// with fCreate false the folder is not created when it is missing.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [System.Runtime.InteropServices.Out] System.Text.StringBuilder lpszPath,
                                   int nFolder, bool fCreate);

        /// <summary>
        /// Steps run in a fixed order: KBDBlock, PDF, HardKey, Debug, Eval. RegisterFiles runs
        /// every time, even when the dictionary is empty.
        /// </summary>
        public static void InstallCommands(string path, Dictionary<string, string> options)
        {
            //Install KBDBlock
            if (options.ContainsKey("KBDBlock"))
            {
                InstallKBDBlock(true, path);
            }

            //Install PDF
            if (options.ContainsKey("PDF"))
            {
                // Here the option value is the folder that holds the PDF installer, not the
                // install path.
                InstallPDF(options["PDF"], path);
            }

            //Installs HardKey
            if (options.ContainsKey("HardKey"))
            {
                InstallHardKey(path);
            }

            //Install debug dependencies
            if (options.ContainsKey("Debug"))
            {
                // The value is the target folder for the debug files. The bool result is ignored
                // here because the method reports its own failures.
                InstallDebugDependencies(options["Debug"], path);
            }

            //Run eval
            if (options.ContainsKey("Eval"))
            {
                RunEval(path);
            }

            RegisterFiles(path);
        }

        /// <summary>
        /// Handles only the KBDBlock, PDF and Debug keys, and reads no option values; HardKey and
        /// Eval keys have no effect on uninstall.
        /// </summary>
        public static void UninstallCommands(string path, Dictionary<string, string> options)
        {

            //-k
            if (options.ContainsKey("KBDBlock"))
            {
                InstallKBDBlock(false, path);
            }

            //-p
            if (options.ContainsKey("PDF"))
            {
                UninstPDF(path);
            }

            //-d
            if (options.ContainsKey("Debug"))
            {
                UninstallDebugDependencies(path);
            }
        }



        /// <summary>
        /// Starts the manager executable under Bin with /install and blocks until it exits; its
        /// exit code is not checked. Any failure to start, including a missing file, is logged and
        /// shown.
        /// </summary>
        public static void RunEval(string path)
        {
            Process myProcess = null;
            string fPath = null;

            try
            {
                fPath = Path.Combine(path, "Bin\\Studio Manager.exe");
                myProcess = Process.Start(fPath, " /install");
                myProcess.WaitForExit();
                myProcess.Dispose();
            }
            catch
            {
                Exception e = new Exception("Could not run Studio Manager.exe");
                SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                ee.WriteLog();
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not run Studio Manager.exe");
            }
        }

        /// <summary>
        /// install true installs and false removes, using the same installer.
        /// </summary>
        public static void InstallKBDBlock(bool install, string path)
        {
            Process Proc = null;
            string arguments = null;

            // The x64 installer is tried first; the x86 path replaces it only in the inner catch.
            String fPath = Path.Combine(path, "Redist\\KBDBlock\\kbdblockinstallx64\\KBDBLOCKINSTALL.EXE");

            if (install)
            {
                arguments = " /install /silent";
            }
            else
            {
                arguments = " /uninstall /silent";
            }


            try
            {
                // The inner catch falls back to the x86 installer when the x64 attempt throws,
                // whether on start or while waiting. The outer catch therefore only sees a failure
                // of the x86 attempt.
                try
                {
                    //x64
                    Proc = Process.Start(fPath, arguments);
                    Proc.WaitForExit();
                    Proc.Dispose();
                }
                catch
                {
                    //x86
                    fPath = Path.Combine(path, "Redist\\KBDBlock\\kbdblockinstallx86\\KBDBLOCKINSTALL.EXE");
                    Proc = Process.Start(fPath, arguments);
                    Proc.WaitForExit();
                    Proc.Dispose();
                }
            }
            catch
            {
                // On uninstall, a failure of both attempts is silent, so removing a component that
                // is absent shows no error.
                if (arguments.Contains("/uninstall"))
                {
                    return;
                }

                Exception e = new Exception("Could not install KBDBlock");
                SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                ee.WriteLog();
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not install KBDBlock");
            }
        }



        /// <summary>
        /// Runs the installer from installerPath silently and waits for it, without checking its
        /// exit code.
        /// </summary>
        public static void InstallPDF(string installerPath, string installPath)
        {
            Process myProcess = null;
            string arguments = null;
            string fPath = Path.Combine(installerPath, "novapk.exe");

            //give the parameters for silent installation
            arguments = " /ApplicationName=" + '"' + "Studio" + '"' + " /CompanyName=" + '"' + "BRADARIA" + '"' + " /VERYSILENT /RegisterWin32COM /SUPPRESSMSGBOXES /NOCANCEL /NORESTART /GROUP=StudioPDFTmp "
                     + " /DIR=" + '"' + installPath + "\\Bin\\" + '"' + " /PrinterName=" + '"' + "Studio PDF2" + '"';



            // The quoted /DIR argument points inside the install folder; for installPath C:\App it
            // becomes /DIR="C:\App\Bin\".
            try
            {
                myProcess = Process.Start(fPath, arguments);
                myProcess.WaitForExit();
                myProcess.Dispose();
            }
            catch
            {
                Exception e = new Exception("Could not install PDF");
                SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                ee.WriteLog();
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not install PDF");
            }
        }


        public static void UninstPDF(string path)
        {
            Process myProcess = null;
            string arguments = null;
            String fPath = Path.Combine(path, "Bin\\unins000.exe");

            if (File.Exists(fPath))
            {
                arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

                try
                {
                    myProcess = Process.Start(fPath, arguments);
                    myProcess.WaitForExit();
                    myProcess.Dispose();
                }
                catch
                {
                    Exception e = new Exception("Could not uninstall PDF");
                    SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                    ee.WriteLog();
                    System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not uninstall PDF");
                }
            }
        }

        /// <summary>
        /// Runs REGINI.exe from Bin\PROTEQ and passes the ini file by bare name, without a
        /// directory. It waits for the process, and start failures are logged and shown.
        /// </summary>
        public static void InstallHardKey(string path)
        {
            Process myProcess = null;

            String fPath = Path.Combine(path, "Bin\\PROTEQ\\REGINI.exe");
            string arguments = " PROTEQ.ini";

            try
            {
                myProcess = Process.Start(fPath, arguments);
                myProcess.WaitForExit();
                myProcess.Dispose();
            }
            catch
            {
                Exception e = new Exception("Could not install the HardKey");
                SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                ee.WriteLog();
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not install the HardKey");
            }

        }

        /// <summary>
        /// Runs two registration helpers from Bin, each with /s. They sit in separate try blocks,
        /// so the second still runs when the first cannot be started.
        /// </summary>
        public static void RegisterFiles(string path)
        {
            Process myProcess = null;
            string fPath = null;

            try
            {
                fPath = Path.Combine(path, "Bin\\OPCServerReg.exe");
                myProcess = Process.Start(fPath, " /s");
                myProcess.WaitForExit();
                myProcess.Dispose();
            }
            catch
            {
                Exception e = new Exception("Could not register OPCServerReg.exe");
                SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                ee.WriteLog();
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not register OPCServerReg.exe");
            }

            try
            {
                fPath = Path.Combine(path, "Bin\\StudioOleServerReg.exe");
                myProcess = Process.Start(fPath, " /s");
                myProcess.WaitForExit();
                myProcess.Dispose();
            }
            catch
            {
                Exception e = new Exception("Could not register StudioOleServerReg.exe");
                SetupTools.ExceptionControl ee = new SetupTools.ExceptionControl(e, "CompleteInstall");
                ee.WriteLog();
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe: Could not register StudioOleServerReg.exe");
            }
        }

        /// <summary>
        /// Fills a 260-character buffer with a special folder path; the call's bool result is
        /// ignored. InstallComFile treats an empty string as failure and otherwise copies files
        /// into this folder.
        /// </summary>
        private static string GetSystemDirectory()
        {
            System.Text.StringBuilder path = new System.Text.StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, 0x0029, false);
            return path.ToString();
        }

        /// <summary>
        /// Builds a four-part string from the file's version resource; for example, major 10, minor
        /// 0, build 1234 and private 5 give "10.0.1234.5". Returns false when the path is empty or
        /// the file is missing.
        /// </summary>
        private static bool GetFileVersion(out string fileVersion, string filePath)
        {
            fileVersion = "";

            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            if (!File.Exists(filePath))
            {
                return false;
            }

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
            if (versionInfo == null)
            {
                return false;
            }

            fileVersion = versionInfo.FileMajorPart.ToString();
            fileVersion += "." + versionInfo.FileMinorPart.ToString();
            fileVersion += "." + versionInfo.FileBuildPart.ToString();
            fileVersion += "." + versionInfo.FilePrivatePart.ToString();

            return true;
        }

        /// <summary>
        /// Opens keyName under HKLM, reads valueName as a file path and returns that file's
        /// version. Returns false when the key, the value or the file is missing; the key is closed
        /// before the file is read.
        /// </summary>
        private static bool GetFileVersionFromRegistry(out string fileVersion, string keyName, string valueName)
        {
            fileVersion = "";

            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName);
            if (key == null)
            {
                return false;
            }

            object oValue = key.GetValue(valueName);
            key.Close();
            if (oValue == null)
            {
                return false;
            }

            string filePath = oValue.ToString();
            if (!GetFileVersion(out fileVersion, filePath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the key's default (unnamed) value, which for the COM server keys used below holds
        /// the registered file's path.
        /// </summary>
        private static bool GetFileVersionFromRegistry(out string fileVersion, string keyName)
        {
            return GetFileVersionFromRegistry(out fileVersion, keyName, "");
        }

        //return value:
        //> 0  : version1 > version2
        //0    : version1 = version2
        //< 0  : version1 < version2
        private static int CompareFileVersion(string version1, string version2)
        {
            // Compares part by part over the shorter length, and any part that is not an integer
            // counts as 0; for example, "1.10" against "1.9" gives 10 - 9 = 1. When all shared
            // parts match, the part count decides: "1.2.3" against "1.2" gives 3 - 2 = 1.
            string[] v1 = version1.Split('.');
            string[] v2 = version2.Split('.');

            int length = Math.Min(v1.GetLength(0), v2.GetLength(0));
            int v1Value = 0;
            int v2Value = 0;
            for (int i = 0; i < length; i++)
            {
                if (!int.TryParse(v1[i], out v1Value))
                {
                    v1Value = 0;
                }

                if (!int.TryParse(v2[i], out v2Value))
                {
                    v2Value = 0;
                }

                if (v1Value != v2Value)
                {
                    return v1Value - v2Value;
                }
            }

            return v1.GetLength(0) - v2.GetLength(0);
        }

        /// <summary>
        /// Registers (register true) or unregisters a COM server file and returns true once the
        /// helper process exits; the exit code is not checked. Exceptions from copying or starting
        /// propagate to the caller. Returns false only for an empty path or when the file name or
        /// system folder cannot be found.
        /// </summary>
        private static bool InstallComFile(string filePath, bool register, bool copyToSystem)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            filePath.Trim();
            filePath.ToLower();

            // With copyToSystem, the file is first copied into the folder from GetSystemDirectory,
            // overwriting any existing file, and the copy is what gets registered. For example,
            // C:\Dbg\bin\pdm.dll splits on '\' to the file name pdm.dll.
            if (copyToSystem)
            {
                string[] pathSplit = filePath.Split('\\');
                int pathCnt = pathSplit.GetLength(0);
                if (pathCnt <= 0)
                {
                    return false;
                }

                string fileName = pathSplit[pathCnt - 1];
                if (string.IsNullOrEmpty(fileName))
                {
                    return false;
                }

                string systemDirPath = GetSystemDirectory();
                if (string.IsNullOrEmpty(systemDirPath))
                {
                    return false;
                }

                systemDirPath = systemDirPath + "\\" + fileName;
                File.Copy(filePath, systemDirPath, true);

                filePath = systemDirPath;
            }

            string arguments = "";
            string program = "";

            // An .exe is treated as a self-registering server and gets /regserver or /unregserver.
            // Any other file goes to regsvr32 with its path quoted, /s for silent and /u to
            // unregister.
            bool isExe = filePath.EndsWith(".exe");

            if (isExe)
            {
                program = filePath;
                arguments = register ? " /regserver" : " /unregserver";
            }
            else
            {
                program = "regsvr32.exe";
                arguments = "\"" + filePath + "\"";
                arguments += register ? " /s" : " /s /u";
            }

            Process pc = Process.Start(program, arguments);
            pc.WaitForExit();
            pc.Dispose();

            return true;
        }


        /// <summary>
        /// Copies three files from path\bin into target\bin, creating the folder if needed, then
        /// hands each copy to InstallComFile. That call copies it on into the system folder and
        /// registers it there. Any exception, such as a missing source file, aborts the rest, is
        /// logged and returns false.
        /// </summary>
        public static bool InstallDebugDependencies(string target, string path)
        {
            bool isSuccessful = true;

            try
            {
                Dictionary<string, string> registryList = new Dictionary<string, string>();

                string targetBinPath = target + "\\bin";
                if (!Directory.Exists(targetBinPath))
                {
                    Directory.CreateDirectory(targetBinPath);
                }

                //CLSID {78A51822-51F4-11D0-8F20-00805F2CD064}:  pdm
                //CLSID {0C0A3666-30C9-11D0-8F20-00805F2CD064}:  mdm
                //Interface {51973C2A-CB0C-11D0-B5C9-00A0244A0E7A}: msdbg2 ProxyStub

                string relPdmPath = "bin\\pdm.dll";
                string relMdmPath = "bin\\mdm.exe";
                string relMsdbg2Path = "bin\\msdbg2.dll";

                //copy files
                string filePath = Path.Combine(path, relPdmPath);
                string fileTargetPath = Path.Combine(target, relPdmPath);
                File.Copy(filePath, fileTargetPath, true);

                filePath = Path.Combine(path, relMdmPath);
                fileTargetPath = Path.Combine(target, relMdmPath);
                File.Copy(filePath, fileTargetPath, true);

                filePath = Path.Combine(path, relMsdbg2Path);
                fileTargetPath = Path.Combine(target, relMsdbg2Path);
                File.Copy(filePath, fileTargetPath, true);

                // Maps each copied file to the HKLM key whose default value names the file
                // currently registered for its COM class.
                registryList[target + "\\bin\\pdm.dll"] = "SOFTWARE\\Classes\\CLSID\\{78A51822-51F4-11D0-8F20-00805F2CD064}\\InprocServer32";
                registryList[target + "\\bin\\mdm.exe"] = "SOFTWARE\\Classes\\CLSID\\{0C0A3666-30C9-11D0-8F20-00805F2CD064}\\LocalServer32";
                //Read classid of msdbg2.dll
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\Interface\\{51973C2A-CB0C-11D0-B5C9-00A0244A0E7A}\\ProxyStubClsid32"))
                {
                    string classidPath = null;
                    if (key != null)
                    {
                        object oClassid = key.GetValue("");
                        if (oClassid != null)
                        {
                            classidPath = oClassid.ToString();
                        }
                    }

                    registryList[target + "\\bin\\msdbg2.dll"] = string.IsNullOrEmpty(classidPath) ? "" : "SOFTWARE\\Classes\\CLSID\\" + classidPath + "\\InprocServer32";
                }

                //install only if file version is greater than file version defined in registry
                string currentFileVersion = "";
                string registryFileVersion = "";
                // Decision for each file: with no key path, or no readable registered file, the
                // file is installed. Otherwise it is installed only when the copied version is
                // strictly greater; equal versions are skipped. For example, copied 10.0.2 against
                // registered 10.0.1 gives 1 > 0, so it is installed.
                foreach (KeyValuePair<string, string> kpRegister in registryList)
                {
                    if (!string.IsNullOrEmpty(kpRegister.Value) &&
                        GetFileVersionFromRegistry(out registryFileVersion, kpRegister.Value))
                    {
                        // A copied file without a readable version is reported and skipped, and
                        // the overall result becomes false while the other files are still
                        // processed.
                        if (!GetFileVersion(out currentFileVersion, kpRegister.Key))
                        {
                            MessageBox.Show("Error in CompleteInstall.exe (InstallDebugDependencies): \n"
                                            + " Could not get the file version for the following file:\n" + kpRegister.Key);
                            isSuccessful = false;

                            continue;
                        }

                        if (CompareFileVersion(currentFileVersion, registryFileVersion) <= 0)
                        {
                            continue;
                        }
                    }

                    // Once any file has failed, isSuccessful stays false; a later success does not
                    // reset it.
                    isSuccessful = InstallComFile(kpRegister.Key, true, true) ? isSuccessful : false;
                }
            }
            catch (Exception e)
            {
                Exception ee = new Exception("Failed to install debug dependencies: " + e.Message);
                SetupTools.ExceptionControl eee = new SetupTools.ExceptionControl(ee, "InstallDebugDependencies");
                eee.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe (InstallDebugDependencies): \n" + ee.Message);

                return false;
            }

            if (!isSuccessful)
            {
                System.Windows.Forms.MessageBox.Show("Error in CompleteInstall.exe:" + "\n" + "Fail to install debug dependencies!");
            }

            return isSuccessful;
        }

        /// <summary>
        /// Unregisters the three files that InstallDebugDependencies registers, from path\bin. One
        /// failure marks the result false, but the remaining files are still processed.
        /// </summary>
        public static bool UninstallDebugDependencies(string path)
        {
            bool isSuccessful = true;

            try
            {
                foreach (string relPath in new string[] { "bin\\pdm.dll", "bin\\mdm.exe", "bin\\msdbg2.dll" })
                {
                    // copyToSystem is false, so the files at path\bin are unregistered where they
                    // are, with no copying. An exception skips the remaining files and returns
                    // false through the catch.
                    isSuccessful = InstallComFile(Path.Combine(path, relPath), false, false) ? isSuccessful : false;
                }
            }
            catch (Exception e)
            {
                Exception ee = new Exception("Failed to uninstall debug dependencies: " + e.Message);
                SetupTools.ExceptionControl eee = new SetupTools.ExceptionControl(ee, "UninstallDebugDependencies");
                eee.WriteLog();

                MessageBox.Show("Error in CompleteInstall.exe (UninstallDebugDependencies): \n" + ee.Message);

                return false;
            }

            return isSuccessful;
        }

    }
}
