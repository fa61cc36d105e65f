using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;


namespace Calretix.inst
{
    /// <summary>
    /// Holds only static members: Main does the work in sequence and the helpers below handle file
    /// copying, child processes, logging and service control.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns 1 when the arguments are too few, and 0 when the run reaches its end. An
        /// exception thrown outside a try ends the process and leaves the later steps undone.
        /// Letters are tested with IndexOf, so a flag counts wherever it appears. Some steps
        /// compare the whole mode instead; for example, only exactly "CI" registers the service.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1) return 1;
            // Upper-cases the mode and strips every '-' and '/', so "/ci", "-CI" and "ci" all
            // become "CI".
            string mMode = args[0].ToUpper().Replace("-", "").Replace("/", "");
            string mHomePath = "";
            string mPortNo = "5656";
            string mDbHome = "";
            string mInstalLogPath = "";
            // An install without C needs the home path as its second argument. With only the mode
            // given, the run stops here before anything is logged.
            if (args.Length < 2 && mMode.IndexOf("I") > -1 && mMode.IndexOf("C") < 0) return 1;
            // The second argument is used only when the mode has neither U nor C; otherwise the
            // home is the parent of the folder holding this executable. For example, "CI D:\x" run
            // from D:\app\programs ignores D:\x and uses D:\app.
            if (args.Length < 2 || mMode.IndexOf("U") > -1 || mMode.IndexOf("C") > -1)
            {
                mHomePath = Directory.GetParent(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)).FullName;
            }
            else
            {
                mHomePath = args[1];
            }
            // Adds a trailing backslash so later concatenations such as mHomePath + "programs"
            // form valid paths: "D:\app" becomes "D:\app\".
            if (mHomePath.Length > 0 && mHomePath.Substring(mHomePath.Length - 1) != "\\")
            {
                mHomePath = mHomePath + "\\";
            }
            // Everything database-related lives under <home>calretix_home, and the log is appended
            // to <home>installLog.txt. Both are fixed for the rest of the run.
            mDbHome = mHomePath + "calretix_home";
            mInstalLogPath = mHomePath + "installLog.txt";
            // The log file is created by the first write, and every later line is appended to it,
            // so runs accumulate in one file.
            WriteTextFile(mInstalLogPath, "[START] MODE : " + mMode);
            WriteTextFile(mInstalLogPath, "[START] " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Calretix Service Stop
            if (mMode.IndexOf("C") > -1)
            {
                // This is the same folder as the default home path but without the trailing
                // backslash. It is used below as a case-insensitive substring to choose which
                // processes to kill.
                string mCurrentPath = Directory.GetParent(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)).FullName;
                WriteTextFile(mInstalLogPath, "[START] Stop Service");
                // A normal stop is waited on for up to 120 * 1000 = 120000 ms, that is two
                // minutes. If that throws or times out, KillWindowsService sends a custom control
                // code and waits just as long; its result is not checked.
                if (!StopWindowsService("calretixdsvc", 120 * 1000))
                {
                    KillWindowsService("calretixdsvc", 120 * 1000);
                }
                // Each listed name is looked up, and every process found under it is checked
                // against the install folder before it is killed.
                string[] mProcessNames = { "machwin", "machwin.exe", "python.exe", "python", "calretixd.exe", "calretixd" };
                foreach (string sProcName in mProcessNames)
                {
                    foreach (Process mProcess in Process.GetProcessesByName(sProcName))
                    {
                        // Reading MainModule can throw for processes this one cannot inspect, or
                        // that have exited meanwhile; such a process is skipped.
                        string mFileName = "";
                        try { mFileName = mProcess.MainModule.FileName; }
                        catch { }
                        // Only executables whose path contains the install folder are killed, so
                        // programs with the same name elsewhere keep running. A process whose path
                        // could not be read has an empty name and is left alone.
                        if (mFileName.ToLower().Contains(mCurrentPath.ToLower()))
                        {
                            mProcess.Kill();
                        }
                    }
                }
                WriteTextFile(mInstalLogPath, "[END]   Stop Service");

                WriteTextFile(mInstalLogPath, "[START] Fix program compatibility issues");
                // HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Persisted
                // CreateSubKey on each level opens the key if it exists and creates it if not, so
                // this chain also works on a profile that never had these keys.
                RegistryKey mRegKey = Registry.CurrentUser.CreateSubKey("SOFTWARE").CreateSubKey("Microsoft").CreateSubKey("Windows NT").CreateSubKey("CurrentVersion").CreateSubKey("AppCompatFlags").CreateSubKey("Compatibility Assistant").CreateSubKey("Persisted");
                // Integer values are stored as DWORDs, each under a value name that is the full
                // executable path.
                mRegKey.SetValue(mHomePath + "programs\\machset.exe", 1);
                mRegKey.SetValue(mHomePath + "programs\\machwin.exe", 2);
                try
                {
                    DirectoryInfo mDir = new DirectoryInfo(mHomePath);
                    // The newest mach*.exe directly in the home folder, by last write time, also
                    // gets an entry. A failure while listing is ignored so the step still
                    // finishes.
                    FileInfo mLatestFile = mDir.GetFiles("mach*.exe").OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                    if (mLatestFile != null)
                    {
                        mRegKey.SetValue(mLatestFile.FullName, 1);
                    }
                }
                catch { }
                // Closed before mRegKey is reused for the Layers key.
                mRegKey.Close();
                
                // HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers
                mRegKey = Registry.CurrentUser.CreateSubKey("SOFTWARE").CreateSubKey("Microsoft").CreateSubKey("Windows NT").CreateSubKey("CurrentVersion").CreateSubKey("AppCompatFlags").CreateSubKey("Layers");
                // Gives programs\machwin.exe the ELEVATECREATEPROCESS compatibility layer for the
                // current user.
                mRegKey.SetValue(mHomePath + "programs\\machwin.exe", "ELEVATECREATEPROCESS");
                mRegKey.Close();

                WriteTextFile(mInstalLogPath, "[END]   Fix program compatibility issues");

                // Plain "C" ends here with 0. Combined modes such as "CI" or "CU" go on to their
                // install or uninstall steps.
                if (mMode == "C")
                {
                    return 0;
                }
            }


            // Reads the machine PATH, falling back to this process's PATH when no machine value
            // exists. It then removes this install's bin, lib and programs entries so they are
            // never added twice. Each entry is first removed with its separator, then without one
            // to catch an entry at the end. For example, "D:\app\calretix_home\bin;C:\Windows"
            // becomes "C:\Windows".
            string mEnvVariable = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? Environment.GetEnvironmentVariable("PATH");
            mEnvVariable = mEnvVariable.Replace(mDbHome + "\\bin;", "").Replace(mDbHome + "\\bin", "");
            mEnvVariable = mEnvVariable.Replace(mDbHome + "\\lib;", "").Replace(mDbHome + "\\lib", "");
            mEnvVariable = mEnvVariable.Replace(mHomePath + "programs;", "").Replace(mHomePath + "programs", "");
            // Calretix Enviroment Setting
            if (mMode.IndexOf("I") > -1)
            {
                WriteTextFile(mInstalLogPath, "[START] Set Environment variables");
                // Values are set in both scopes. The process values reach the tools this run
                // starts later, machCheckEnv.exe and machadmin.exe, and the machine values persist
                // for other programs.
                Environment.SetEnvironmentVariable("CALRETIX_HOME", mDbHome, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("CALRETIX_PORT_NO", mPortNo, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", mDbHome + "\\lib", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("CALRETIX_HOME", mDbHome, EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("CALRETIX_PORT_NO", mPortNo, EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", mDbHome + "\\lib", EnvironmentVariableTarget.Machine);
                // "SI" leaves the programs folder out of PATH, while "I" and "CI" add it after bin
                // and lib. New entries go first, so they are found before older entries on PATH.
                if (mMode == "SI")
                {
                    mEnvVariable = mDbHome + "\\bin;" + mDbHome + "\\lib;" + mEnvVariable;
                }
                else
                {
                    mEnvVariable = mDbHome + "\\bin;" + mDbHome + "\\lib;" + mHomePath + "programs;" + mEnvVariable;
                }
                Environment.SetEnvironmentVariable("PATH", mEnvVariable, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("PATH", mEnvVariable, EnvironmentVariableTarget.Machine);
                WriteTextFile(mInstalLogPath, "[END]   Set Environment variables");
            }
            else if (mMode.IndexOf("U") > -1)
            {
                WriteTextFile(mInstalLogPath, "[START] Reset Environment variables");
                // An empty value removes each variable in that scope.
                Environment.SetEnvironmentVariable("CALRETIX_HOME", "", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("CALRETIX_PORT_NO", "", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", "", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("CALRETIX_HOME", "", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("CALRETIX_PORT_NO", "", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", "", EnvironmentVariableTarget.Machine);
                // PATH is written back with only this install's entries removed, as computed
                // above.
                Environment.SetEnvironmentVariable("PATH", mEnvVariable, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("PATH", mEnvVariable, EnvironmentVariableTarget.Machine);
                WriteTextFile(mInstalLogPath, "[END]   Reset Environment variables");
            }
            // Setting Configuration file
            if (mMode.IndexOf("I") > -1)
            {
                WriteTextFile(mInstalLogPath, "[START] set configuration file");
                // An existing calretix.conf is never overwritten. It is only created from the
                // sample when absent, so user settings survive reinstall.
                if (!File.Exists(mDbHome + "\\conf\\calretix.conf"))
                {
                    string sTemp = "";
                    using (StreamReader SR = new StreamReader(mDbHome + "\\conf\\calretix.conf.sample"))
                    {
                        sTemp = SR.ReadToEnd();
                    }
                    // Every occurrence of the text 5656 in the sample is replaced by mPortNo,
                    // wherever it appears.
                    sTemp = sTemp.Replace("5656", mPortNo);
                    using (StreamWriter SW = new StreamWriter(mDbHome + "\\conf\\calretix.conf"))
                    {
                        SW.Write(sTemp);
                    }
                }
                // machcollector.conf is copied from a sample that stays in place. The other three
                // sources are deleted after the copy step because aDelete is true, even when the
                // destination already existed.
                CopyFileIfMissing(mDbHome + "\\conf\\machcollector.conf.sample", mDbHome + "\\conf\\machcollector.conf");
                CopyFileIfMissing(mDbHome + "\\conf\\license.dat-community", mDbHome + "\\conf\\license.dat", true);
                CopyFileIfMissing(mDbHome + "\\webadmin\\flask\\MWA.conf.sample", mDbHome + "\\webadmin\\flask\\MWA.conf", true);
                CopyFileIfMissing(mDbHome + "\\webadmin\\flask\\mail.conf.sample", mDbHome + "\\webadmin\\flask\\mail.conf", true);
                WriteTextFile(mInstalLogPath, "[END]   set configuration file");
            }

            // Setting Register ODBC
            bool bODBC32 = false;
            // Written on install and read back on uninstall so both use the same registry view.
            string mCheckEnvPath = mHomePath + "programs\\version.info";
            string mConsoleResult = "";
            string mDsnName = "CALRETIX_ODBC_DSN";
            string mDriverName = "CalretixODBC";
            // Any mode containing S uses the SDK DSN and driver names, both when registering and
            // when removing.
            if (mMode.IndexOf("S") > -1)
            {
                mDsnName = "CALRETIX_SDK_DSN";
                mDriverName = "CalretixSDK";
            }
            RegistryKey mRegKey2 = null;
            RegistryKey mLocalReg = null;
            if (mMode.IndexOf("I") > -1)
            {
                WriteTextFile(mInstalLogPath, "[START] register ODBC");
                string mConsoleErr = "";
                // Runs the checker with -v and waits without limit. Its whole standard output is
                // saved to version.info, replacing any earlier copy.
                ExecuteConsole(out mConsoleResult, out mConsoleErr, mDbHome + "\\bin\\machCheckEnv.exe", "-v");
                using (StreamWriter SW = new StreamWriter(mCheckEnvPath))
                {
                    SW.Write(mConsoleResult);
                }
                // Output containing "-32" selects the _32 driver DLL. On 64-bit Windows it also
                // selects the Wow6432Node branch, where the registry keeps 32-bit program
                // settings.
                if (mConsoleResult.Contains("-32"))
                {
                    bODBC32 = true;
                }
                if (Environment.Is64BitOperatingSystem && bODBC32)
                {
                    mLocalReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("Wow6432Node", true);
                }
                else
                {
                    mLocalReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                }
                // CreateSubKey opens or creates ODBC as a writable key. The key stays in mLocalReg
                // for all the writes below and is closed after the DSN values.
                mLocalReg = mLocalReg.CreateSubKey("ODBC");

                mRegKey2 = mLocalReg.CreateSubKey("ODBCINST.INI");
                mRegKey2 = mRegKey2.CreateSubKey("ODBC Drivers");
                // Lists the driver name under ODBC Drivers. The driver's own subkey, written next,
                // holds the Driver and Setup DLL paths.
                mRegKey2.SetValue(mDriverName, "installed");
                mRegKey2.Close();
                // The two branches differ only in the DLL file name under lib.
                if (bODBC32)
                {
                    mRegKey2 = mLocalReg.CreateSubKey("ODBCINST.INI");
                    mRegKey2 = mRegKey2.CreateSubKey(mDriverName);
                    mRegKey2.SetValue("Driver", mDbHome + "\\lib\\machbaseodbc_32.dll");
                    mRegKey2.SetValue("Setup", mDbHome + "\\lib\\machbaseodbc_32.dll");
                    mRegKey2.Close();
                }
                else
                {
                    mRegKey2 = mLocalReg.CreateSubKey("ODBCINST.INI");
                    mRegKey2 = mRegKey2.CreateSubKey(mDriverName);
                    mRegKey2.SetValue("Driver", mDbHome + "\\lib\\machbaseodbc.dll");
                    mRegKey2.SetValue("Setup", mDbHome + "\\lib\\machbaseodbc.dll");
                    mRegKey2.Close();
                }
                mRegKey2 = mLocalReg.CreateSubKey("ODBC.INI");
                mRegKey2 = mRegKey2.CreateSubKey("ODBC Data Sources");
                // The DSN named here is mapped to the driver name. Its subkey holds the connection
                // defaults, with the port taken from mPortNo so it matches the CALRETIX_PORT_NO
                // variable.
                mRegKey2.SetValue(mDsnName, mDriverName);
                mRegKey2.Close();
                if (bODBC32)
                {
                    mRegKey2 = mLocalReg.CreateSubKey("ODBC.INI");
                    mRegKey2 = mRegKey2.CreateSubKey(mDsnName);
                    mRegKey2.SetValue("DBNAME", "mhdb");
                    mRegKey2.SetValue("Driver", mDbHome + "\\lib\\machbaseodbc_32.dll");
                    mRegKey2.SetValue("NLS_USE", "MS949");
                    mRegKey2.SetValue("PORT_NO", mPortNo);
                    mRegKey2.SetValue("PWD", "MANAGER");
                    mRegKey2.SetValue("SERVER", "127.0.0.1");
                    mRegKey2.SetValue("SHOW_HIDDEN_COLS", "0");
                    mRegKey2.SetValue("UID", "SYS");
                    mRegKey2.Close();
                }
                else
                {
                    mRegKey2 = mLocalReg.CreateSubKey("ODBC.INI");
                    mRegKey2 = mRegKey2.CreateSubKey(mDsnName);
                    mRegKey2.SetValue("DBNAME", "mhdb");
                    mRegKey2.SetValue("Driver", mDbHome + "\\lib\\machbaseodbc.dll");
                    mRegKey2.SetValue("NLS_USE", "MS949");
                    mRegKey2.SetValue("PORT_NO", mPortNo);
                    mRegKey2.SetValue("PWD", "MANAGER");
                    mRegKey2.SetValue("SERVER", "127.0.0.1");
                    mRegKey2.SetValue("SHOW_HIDDEN_COLS", "0");
                    mRegKey2.SetValue("UID", "SYS");
                    mRegKey2.Close();
                }
                mLocalReg.Close();
                WriteTextFile(mInstalLogPath, "[END]   register ODBC");

                //Set 'WaitToKillServiceTimeout'
                if (mMode.IndexOf("S") < 0)
                {
                    WriteTextFile(mInstalLogPath, "[START] Set 'WaitToKillServiceTimeout'");
                    mLocalReg = Registry.LocalMachine.OpenSubKey("SYSTEM", true).OpenSubKey("CurrentControlSet", true);
                    mRegKey2 = mLocalReg.OpenSubKey("Control", true);
                    //Save Old
                    string mOld = (string)mRegKey2.GetValue("WaitToKillServiceTimeout");
                    string mNew = "120000";
                    using (StreamWriter SW = new StreamWriter(mHomePath + "programs\\waiting.info"))
                    {
                        SW.Write(mOld);
                    }
                    mRegKey2.SetValue("WaitToKillServiceTimeout", mNew);
                    mRegKey2.Close();
                    mLocalReg.Close();
                    WriteTextFile(mInstalLogPath, "[END]   Set 'WaitToKillServiceTimeout'");
                }
            }
            else if (mMode.IndexOf("U") > -1)
            {
                WriteTextFile(mInstalLogPath, "[START] unregister ODBC");
                // Without version.info, bODBC32 stays false and the plain SOFTWARE\ODBC branch is
                // used. This read must happen before the file removal step below, which deletes
                // the programs folder holding the file.
                if (File.Exists(mCheckEnvPath))
                {
                    using (StreamReader SR = new StreamReader(mCheckEnvPath))
                    {
                        mConsoleResult = SR.ReadToEnd();
                    }
                    if (mConsoleResult.Contains("-32"))
                    {
                        bODBC32 = true;
                    }
                }
                if (Environment.Is64BitOperatingSystem && bODBC32)
                {
                    mLocalReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("Wow6432Node", true).OpenSubKey("ODBC", true);
                }
                else
                {
                    mLocalReg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("ODBC", true);
                }
                // Each removal has its own try, so a missing key or value only skips that removal.
                // A missing key makes OpenSubKey return null, and a missing value makes
                // DeleteValue throw.
                try
                {
                    mRegKey2 = mLocalReg.OpenSubKey("ODBCINST.INI", true);
                    mRegKey2 = mRegKey2.OpenSubKey("ODBC Drivers", true);
                    mRegKey2.DeleteValue(mDriverName);
                    mRegKey2.Close();
                }
                catch { }
                try
                {
                    mRegKey2 = mLocalReg.OpenSubKey("ODBCINST.INI", true);
                    mRegKey2.DeleteSubKeyTree(mDriverName);
                    mRegKey2.Close();
                }
                catch { }
                try
                {
                    mRegKey2 = mLocalReg.OpenSubKey("ODBC.INI", true);
                    mRegKey2 = mRegKey2.OpenSubKey("ODBC Data Sources", true);
                    mRegKey2.DeleteValue(mDsnName);
                    mRegKey2.Close();
                }
                catch { }
                try
                {
                    mRegKey2 = mLocalReg.OpenSubKey("ODBC.INI", true);
                    mRegKey2.DeleteSubKeyTree(mDsnName);
                    mRegKey2.Close();
                }
                catch { }
                mLocalReg.Close();

                // Restores the timeout saved at install and deletes waiting.info. The "20000"
                // default is replaced by whatever the file holds.
                if (mMode.IndexOf("S") < 0)
                {
                    mLocalReg = Registry.LocalMachine.OpenSubKey("SYSTEM", true).OpenSubKey("CurrentControlSet", true);
                    mRegKey2 = mLocalReg.OpenSubKey("Control", true);
                    string mNew = "20000";
                    string mOldFilePath = mHomePath + "programs\\waiting.info";
                    using (StreamReader SR = new StreamReader(mOldFilePath))
                    {
                        mNew = SR.ReadToEnd();
                    }
                    File.Delete(mOldFilePath);
                    mRegKey2.SetValue("WaitToKillServiceTimeout", mNew);
                    mRegKey2.Close();
                    mLocalReg.Close();
                }
                WriteTextFile(mInstalLogPath, "[END]   unregister ODBC");
            }

            // Windows Service register and unregister
            string mWindowService = mHomePath + "programs\\machbasedsvc.exe";
            // Only the exact modes "CI" and "CU" register or remove the service, through the
            // installer classes in programs\machbasedsvc.exe. Any failure is ignored after the
            // start line is logged.
            if (mMode == "CI")
            {
                WriteTextFile(mInstalLogPath, "[START] register Window Service");
                try
                {
                    ManagedInstallerClass.InstallHelper(new string[] { mWindowService });
                }
                catch { }
                WriteTextFile(mInstalLogPath, "[END]   register Window Service");
            }
            else if (mMode == "CU")
            {
                WriteTextFile(mInstalLogPath, "[START] unregister Window Service");
                try
                {
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", mWindowService });
                }
                catch { }
                WriteTextFile(mInstalLogPath, "[END]   unregister Window Service");
            }

            if (mMode.IndexOf("I") > -1)
            {
                WriteTextFile(mInstalLogPath, "[START] Create (dbs & trc) folder");
                // dbs and webadmin\flask\output are made only for "I" and "CI"; trc, meta and msg
                // are made for any mode with I.
                if (mMode == "I" || mMode == "CI")
                {
                    if (!Directory.Exists(mDbHome + "\\dbs"))
                    {
                        Directory.CreateDirectory(mDbHome + "\\dbs");
                    }
                    if (!Directory.Exists(mDbHome + "\\webadmin\\flask\\output"))
                    {
                        Directory.CreateDirectory(mDbHome + "\\webadmin\\flask\\output");
                    }
                }
                if (!Directory.Exists(mDbHome + "\\trc"))
                {
                    Directory.CreateDirectory(mDbHome + "\\trc");
                }
                if (!Directory.Exists(mDbHome + "\\meta"))
                {
                    Directory.CreateDirectory(mDbHome + "\\meta");
                }
                if (!Directory.Exists(mDbHome + "\\msg"))
                {
                    Directory.CreateDirectory(mDbHome + "\\msg");
                }
                WriteTextFile(mInstalLogPath, "[END]   Create (dbs & trc) folder");
            }
            // Check File Delete
            else if (mMode.IndexOf("U") > -1 && mMode.IndexOf("C") < 0)
            {
                // Runs for U modes without C, such as "U" and "SU". Each deletion has its own try,
                // so a locked file or folder does not stop the rest.
                WriteTextFile(mInstalLogPath, "[START] Remove remaining files");
                if (Directory.Exists(mDbHome + "\\webadmin\\flask\\Python"))
                {
                    try { Directory.Delete(mDbHome + "\\webadmin\\flask\\Python", true); }
                    catch { }
                }
                if (Directory.Exists(mDbHome + "\\webadmin\\flask\\MWA"))
                {
                    try
                    {
                        DirectoryInfo mDirectory = new DirectoryInfo(mDbHome + "\\webadmin\\flask\\MWA");
                        foreach (FileInfo sFile in mDirectory.GetFiles("*.pyc"))
                        {
                            sFile.Delete();
                        }
                    }
                    catch { }
                }
                if (Directory.Exists(mDbHome + "\\conf"))
                {
                    try
                    {
                        DirectoryInfo mDirectory = new DirectoryInfo(mDbHome + "\\conf");
                        // Removes .pid files and any file whose name contains ".lock" in conf,
                        // keeping the configuration files themselves.
                        foreach (FileInfo sFile in mDirectory.GetFiles("*.pid"))
                        {
                            sFile.Delete();
                        }
                        foreach (FileInfo sFile in mDirectory.GetFiles("*.lock*"))
                        {
                            sFile.Delete();
                        }
                    }
                    catch { }
                }
                if (Directory.Exists(mDbHome + "\\msg"))
                {
                    try { Directory.Delete(mDbHome + "\\msg", true); }
                    catch { }
                }
                if (Directory.Exists(mDbHome + "\\sample"))
                {
                    try { Directory.Delete(mDbHome + "\\sample", true); }
                    catch { }
                }
                if (Directory.Exists(mHomePath + "programs"))
                {
                    try { Directory.Delete(mHomePath + "programs", true); }
                    catch { }
                }
                // Only "SU" also deletes the whole home folder.
                if (mMode == "SU" && Directory.Exists(mHomePath))
                {
                    try { Directory.Delete(mHomePath, true); }
                    catch { }
                }
                WriteTextFile(mInstalLogPath, "[END]   Remove remaining files");
            }
            // Reinstall file deletion
            else if (mMode == "RM")
            {
                // "RM" contains none of C, I, U or S, so of the earlier steps only the PATH
                // computation ran, and nothing was written.
                WriteTextFile(mInstalLogPath, "[START] Remove files");
                // On reinstall ("RM"), every folder directly under calretix_home except conf, dbs,
                // trc and webadmin is removed. Databases, traces and configuration are kept.
                string[] mIgnFolders = { "conf", "dbs", "trc", "webadmin" };
                DirectoryInfo mDbHomeDir = new DirectoryInfo(mDbHome);
                foreach (DirectoryInfo mDir in mDbHomeDir.GetDirectories())
                {
                    // Folder names are compared exactly against the four kept names.
                    if (!mIgnFolders.Contains(mDir.Name))
                    {
                        try { Directory.Delete(mDir.FullName, true); }
                        catch { }
                    }
                }
                // Removes the bundled runtime and web assets under webadmin; other data outside
                // these folders stays.
                string[] mFoldsInWebadmin = { @"\webadmin\flask\Python", @"\webadmin\flask\MWA\static", @"\webadmin\flask\MWA\templates", @"\webadmin\flask\MWA\data\collector", @"\webadmin\flask\MWA\data\iotboard", @"\webadmin\flask\MWA\data\default" };
                foreach (string sFolder in mFoldsInWebadmin)
                {
                    if (Directory.Exists(mDbHome + sFolder))
                    {
                        try { Directory.Delete(mDbHome + sFolder, true); }
                        catch { }
                    }
                }
                if (Directory.Exists(mDbHome + "\\conf"))
                {
                    try
                    {
                        DirectoryInfo mDirectory = new DirectoryInfo(mDbHome + "\\conf");
                        foreach (FileInfo sFile in mDirectory.GetFiles("*.*"))
                        {
                            // In conf, only .conf and .dat files survive, which keeps calretix.conf
                            // and license.dat. In flask, .conf and .db files are kept. Loose files
                            // in MWA are all removed.
                            if (sFile.Extension != ".conf" && sFile.Extension != ".dat")
                            {
                                sFile.Delete();
                            }
                        }
                    }
                    catch { }
                }
                if (Directory.Exists(mDbHome + "\\webadmin\\flask"))
                {
                    try
                    {
                        DirectoryInfo mDirectory = new DirectoryInfo(mDbHome + "\\webadmin\\flask");
                        // In flask, only files directly in the folder are checked, and those not
                        // ending in .conf or .db are deleted.
                        foreach (FileInfo sFile in mDirectory.GetFiles("*.*"))
                        {
                            if (sFile.Extension != ".conf" && sFile.Extension != ".db")
                            {
                                sFile.Delete();
                            }
                        }
                    }
                    catch { }
                }
                // Every file directly in MWA is deleted. Its subfolders other than those removed
                // above stay.
                if (Directory.Exists(mDbHome + "\\webadmin\\flask\\MWA"))
                {
                    try
                    {
                        DirectoryInfo mDirectory = new DirectoryInfo(mDbHome + "\\webadmin\\flask\\MWA");
                        foreach (FileInfo sFile in mDirectory.GetFiles("*.*"))
                        {
                            sFile.Delete();
                        }
                    }
                    catch { }
                }
                if (Directory.Exists(mHomePath + "programs"))
                {
                    try { Directory.Delete(mHomePath + "programs", true); }
                    catch { }
                }
                // The tools folder under the home path is removed along with programs.
                if (Directory.Exists(mHomePath + "tools"))
                {
                    try { Directory.Delete(mHomePath + "tools", true); }
                    catch { }
                }
                WriteTextFile(mInstalLogPath, "[END]   Remove files");
            }

            // Create Database folder in Calretix
            if (mMode == "I" || mMode == "CI")
            {
                // machadmin.exe -c runs first with its output discarded and is waited on without
                // limit. After it exits, NET START starts the calretixdsvc service.
                WriteTextFile(mInstalLogPath, "[START] Create Database");
                Process mConsole = new Process()
                {
                    StartInfo =
                    {
                        FileName = mDbHome + "\\bin\\machadmin.exe",
                        Arguments = "-c",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    }
                };
                mConsole.Start();
                // Both redirected streams are drained, so a tool that writes much does not block.
                mConsole.BeginOutputReadLine();
                mConsole.BeginErrorReadLine();
                mConsole.WaitForExit();
                mConsole.Close();

                Process mNetStartProcess = new Process()
                {
                    StartInfo =
                    {
                        FileName = "NET",
                        Arguments = "START calretixdsvc",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    }
                };
                // NET START's output is redirected but not read, and the process is waited on
                // without limit.
                mNetStartProcess.Start();
                mNetStartProcess.WaitForExit();
                mNetStartProcess.Close();
                WriteTextFile(mInstalLogPath, "[END]   Create Database");
            }

            // Create Shortcut to Calretix
            if (mMode == "I" || mMode == "CI")
            {
                WriteTextFile(mInstalLogPath, "[START] Create Shortcut");
                // Existing desktop shortcuts for all users and for the current user are both
                // deleted, but the new shortcut is created only on the current user's desktop.
                string mShortPathCommon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Calretix") + ".lnk";
                FileInfo mLinkFileCommon = new FileInfo(mShortPathCommon);
                if (mLinkFileCommon.Exists)
                {
                    mLinkFileCommon.Delete();
                    WriteTextFile(mInstalLogPath, "Deleted Shortcut Path is \"" + mShortPathCommon + "\"");
                }
                string mShortPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Calretix") + ".lnk";
                FileInfo mLinkFile = new FileInfo(mShortPath);
                if (mLinkFile.Exists)
                {
                    mLinkFile.Delete();
                    WriteTextFile(mInstalLogPath, "Deleted Shortcut Path is \"" + mShortPath + "\"");
                }
                // CreateShortcut builds the shortcut in memory; nothing is written to disk until
                // Save.
                IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();
                IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(mShortPath);
                link.Description = "Calretix";
                link.WorkingDirectory = mDbHome;
                link.IconLocation = mHomePath + "programs\\Resources\\mach_favi_128.ico";
                link.TargetPath = mHomePath + "programs\\machwin.exe";
                link.Save();

                // The Start Menu entry goes in a subfolder of the all-users Start Menu, created if
                // absent. It uses the same target, icon and working directory as the desktop
                // shortcut.
                string mStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"programs\Calretix");
                DirectoryInfo mDInfo = new DirectoryInfo(mStartMenuPath);
                if (!mDInfo.Exists)
                {
                    Directory.CreateDirectory(mStartMenuPath);
                }
                string mStartMenuLinkPath = Path.Combine(mStartMenuPath, "Calretix") + ".lnk";
                FileInfo mStartMenuLinkFile = new FileInfo(mStartMenuLinkPath);
                if (mStartMenuLinkFile.Exists)
                {
                    mStartMenuLinkFile.Delete();
                    WriteTextFile(mInstalLogPath, "Deleted StartMenu Shortcut Path is \"" + mStartMenuLinkPath + "\"");
                }
                IWshRuntimeLibrary.IWshShortcut alink = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(mStartMenuLinkPath);
                alink.Description = "Calretix";
                alink.WorkingDirectory = mDbHome;
                alink.IconLocation = mHomePath + "programs\\Resources\\mach_favi_128.ico";
                alink.TargetPath = mHomePath + "programs\\machwin.exe";
                alink.Save();
                WriteTextFile(mInstalLogPath, "[END]   Create Shortcut");
            }
            else if (mMode == "U" || mMode == "CU")
            {
                // Only "U" and "CU" remove both desktop shortcuts and the whole Start Menu
                // subfolder, so "SU" leaves them.
                WriteTextFile(mInstalLogPath, "[START] Remove Shortcut");
                string mShortPathCommon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Calretix") + ".lnk";
                FileInfo mLinkFileCommon = new FileInfo(mShortPathCommon);
                if (mLinkFileCommon.Exists)
                {
                    mLinkFileCommon.Delete();
                    WriteTextFile(mInstalLogPath, "Deleted Shortcut Path is \"" + mShortPathCommon + "\"");
                }
                string mShortPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Calretix") + ".lnk";
                FileInfo mLinkFile = new FileInfo(mShortPath);
                if (mLinkFile.Exists)
                {
                    mLinkFile.Delete();
                    WriteTextFile(mInstalLogPath, "Deleted Shortcut Path is \"" + mShortPath + "\"");
                }

                string mStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"programs\Calretix");
                DirectoryInfo mDInfo = new DirectoryInfo(mStartMenuPath);
                if (mDInfo.Exists)
                {
                    mDInfo.Delete(true);
                    WriteTextFile(mInstalLogPath, "Deleted StartMenu Shortcut Path is \"" + mStartMenuPath + "\"");
                }
                WriteTextFile(mInstalLogPath, "[END]   Remove Shortcut");
            }

            // Only plain "U" shows the reboot notice. A 1x1 form is shown, focused and made
            // topmost as the box's owner, so the box opens above other windows. The form is
            // disposed once OK is clicked.
            if (mMode == "U")
            {
                Form fNewForm = new Form() { Size = new Size(1, 1), StartPosition = FormStartPosition.Manual };
                Rectangle screen = SystemInformation.VirtualScreen;
                fNewForm.Location = new Point(screen.Bottom + 10, screen.Right + 10);
                fNewForm.Show();
                fNewForm.Focus();
                fNewForm.BringToFront();
                fNewForm.TopMost = true;
                fNewForm.TopLevel = true;
                MessageBox.Show(fNewForm, "Please reboot after uninstallation is complete.", "Calretix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                fNewForm.Dispose();
            }
            // Closes the run's log entry with a timestamp and a separator line, so runs appended
            // to the same file stay apart.
            WriteTextFile(mInstalLogPath, "[END]   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            WriteTextFile(mInstalLogPath, "-------");

            return 0;
        }

        /// <summary>
        /// Copies aSrcFile to aDstFile only when aDstFile is absent, so an edited file is kept.
        /// With aDelete, the source is then removed whenever it still exists, whether or not a copy
        /// was made. Copy and delete errors are ignored, so a missing source leaves the destination
        /// absent without stopping the caller.
        /// </summary>
        private static void CopyFileIfMissing(string aSrcFile, string aDstFile, bool aDelete = false)
        {
            if (!File.Exists(aDstFile))
            {
                try { File.Copy(aSrcFile, aDstFile); }
                catch { }
            }
            if (aDelete && File.Exists(aSrcFile))
            {
                try { File.Delete(aSrcFile); }
                catch { }
            }
        }

        /// <summary>
        /// Starts aCommand hidden, with both output streams redirected, and returns their text.
        /// Standard output is read to its end before standard error. The wait that follows, aWait
        /// milliseconds with -1 meaning no limit, kills the process if it has not exited by then. A
        /// start failure, such as a missing file, throws to the caller.
        /// </summary>
        private static void ExecuteConsole(out string aConsoleResult, out string aConsoleError, string aCommand = "", string aArg = "", int aWait = -1)
        {
            Process mProcess = new Process();
            mProcess.StartInfo.FileName = aCommand;
            mProcess.StartInfo.Arguments = aArg;
            mProcess.StartInfo.CreateNoWindow = true;
            mProcess.StartInfo.UseShellExecute = false;
            mProcess.StartInfo.RedirectStandardOutput = true;
            mProcess.StartInfo.RedirectStandardError = true;
            mProcess.StartInfo.ErrorDialog = false;
            mProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            mProcess.Start();
            aConsoleResult = mProcess.StandardOutput.ReadToEnd();
            aConsoleError = mProcess.StandardError.ReadToEnd();
            if (!mProcess.WaitForExit(aWait))
            {
                mProcess.Kill();
            }
            mProcess.Close();
        }

        /// <summary>
        /// Appends aText and a line break to aFile, creating the file when absent, then closes it
        /// at once. Each log line is therefore on disk before the next step, and earlier lines
        /// survive a later exception.
        /// </summary>
        private static void WriteTextFile(string aFile, string aText)
        {
            StreamWriter SW = File.AppendText(aFile);
            SW.AutoFlush = true;
            SW.WriteLine(aText);
            SW.Close();
        }

        /// <summary>
        /// Asks the service to stop and waits for Stopped: without limit when aTimeout is zero or
        /// less, otherwise for aTimeout milliseconds. Returns false when anything throws, such as
        /// an unknown service, a service that cannot stop, or the wait timing out; otherwise true.
        /// </summary>
        private static bool StopWindowsService(string aServiceName, int aTimeout)
        {
            bool oResult = true;
            using (ServiceController mService = new ServiceController(aServiceName))
            {
                try
                {
                    mService.Stop();
                    if (aTimeout <= 0)
                    {
                        mService.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    else
                    {
                        TimeSpan ts = TimeSpan.FromMilliseconds(aTimeout);
                        mService.WaitForStatus(ServiceControllerStatus.Stopped, ts);
                    }
                }
                catch
                {
                    oResult = false;
                }
            }
            return oResult;
        }

        /// <summary>
        /// Works like StopWindowsService, but sends custom control code 255 instead of a stop
        /// request, then waits for Stopped with the same timeout rules and the same false on any
        /// exception.
        /// </summary>
        private static bool KillWindowsService(string aServiceName, int aTimeout)
        {
            bool oResult = true;
            using (ServiceController mService = new ServiceController(aServiceName))
            {
                try
                {
                    mService.ExecuteCommand(255);
                    if (aTimeout <= 0)
                    {
                        mService.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    else
                    {
                        TimeSpan ts = TimeSpan.FromMilliseconds(aTimeout);
                        mService.WaitForStatus(ServiceControllerStatus.Stopped, ts);
                    }
                }
                catch
                {
                    oResult = false;
                }
            }
            return oResult;
        }
    }
}
