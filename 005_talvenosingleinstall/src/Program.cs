/*
 * Runs an embedded Windows Installer package that matches the installed Outlook's bitness, with a
 * Windows service stopped around it. Main resets the add-in's registry entries, stops the service,
 * parses the command line into static option fields, calls DoMSI and restarts the service. DoMSI
 * looks up a bitness in HKEY_LOCAL_MACHINE, first for the Office version named by the default mail
 * client entry and then for fixed versions, and passes it to CallMSI, which turns the option
 * fields into installer arguments, runs the package from the roaming AppData folder, waits for it
 * and deletes it. Each helper catches its own exceptions, some logging them with a per-method
 * event ID and some dropping them, so one failing helper does not stop those after it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace talveno.single.install
{
    class Program
    {

        /// <summary>
        /// Option fields filled by Main's argument loop and read by CallMSI; an empty string means
        /// the option was not given, and CallMSI starts the package with no arguments only when all
        /// five are empty.
        /// </summary>
        private static string _TargetDir = "";
        private static string _Uninstall = "";
        private static string _Install = "";
        private static string _Quiet = "";
        private static string _ForceOutlookShutdown = "";



        /// <summary>
        /// The service is stopped before the package runs and started after it whether or not the
        /// install worked, since DoMSI catches its own errors.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                ClearRegistry();
                StopService();

                #region Arguments
                if (args != null)
                {
                    string _ValueName = "";
                    string _OptionValue = "";

                    foreach (string arg in args)
                    {
                        // Arguments containing '=' are name=value options; the name is lowercased
                        // and matched by substring, so targetdir, TARGETDIR and /TargetDir all
                        // match, and only the text between the first and second '=' is kept as the
                        // value.
                        if (arg.Split('=').Count() > 1)
                        {
                            _ValueName = arg.Split('=')[0].ToLower().Trim();
                            _OptionValue = arg.Split('=')[1].Trim();

                            if (_ValueName.Contains("targetdir"))
                            {
                                // Quotes are stripped here and added back by CallMSI:
                                // targetdir="C:\App" stores C:\App.
                                _TargetDir = _OptionValue.Replace("'", "").Replace("\"", "");
                            }
                            if (_ValueName.Contains("forceoutlookshutdown"))
                            {
                                _ForceOutlookShutdown = _OptionValue;
                            }
                        }
                        else
                        {
                            // Flags are matched by substring on the lowercased argument, so /qn
                            // sets _Quiet to "/qn" and that exact text reaches the installer,
                            // while any argument containing /u is reduced to "/u".
                            if (arg.ToLower().Trim().Contains("/u"))
                            {
                                _Uninstall = "/u";
                            }
                            if (arg.ToLower().Trim().Contains("/q"))
                            {
                                _Quiet = arg.ToLower().Trim();
                            }
                            if (arg.ToLower().Trim().Contains("/i"))
                            {
                                // _Install is only tested for emptiness in CallMSI and is never
                                // added to the installer command.
                                _Install = arg.ToLower().Trim();
                            }

                        }
                    }
                }
                #endregion
                DoMSI();
                StartService();
            }
            catch (Exception ex)
            {
                // Every helper called here catches its own exceptions, so only a failure in the
                // argument loop reaches this handler, and it then skips DoMSI and StartService.
                Action.ErrorTracking.WriteEventException("Talveno", 10000, ex);
            }
        }
        #region MSI GuidGen Path

        /// <summary>
        /// When the default mail client entry yields a version, that block calls CallMSI exactly
        /// once, falling back to "86" when no Bitness value is found, and sets _EndAll so the
        /// fixed-version probes below are skipped.
        /// </summary>
        private static void DoMSI()
        {
            try
            {
                string _RegPath = "";
                string _Bit = "";
                bool _EndAll = false;

                #region use default email for bit version
                string _DefaultEmailVersion = GetDefaultEmailVersion();

                if (_DefaultEmailVersion.Trim() != "")
                {
                    _RegPath = GetRegPath(_DefaultEmailVersion.Trim());
                    _Bit = GetBitVersion(_RegPath.Trim());

                    if (_Bit != "")
                    {
                        CallMSI(_Bit);
                        _EndAll = true;
                    }
                    else 
                    {
                        CallMSI("86");
                        _EndAll = true;
                    }


                }
                #endregion
                #region 16
                // Fallback probes for when no default-client version was found, tried newest
                // first; each runs only while _EndAll is false, and if none finds a Bitness value
                // no package is run at all.
                if (!_EndAll)
                {
                    _Bit = "";
                    _RegPath = GetRegPath("16.0");
                    _Bit = GetBitVersion(_RegPath.Trim());

                    if (_Bit != "")
                    {

                        CallMSI(_Bit);
                        _EndAll = true;
                    }
                }
                #endregion
                #region 15
                if (!_EndAll)
                {
                    _Bit = "";
                    _RegPath = GetRegPath("15.0");
                    _Bit = GetBitVersion(_RegPath.Trim());

                    if (_Bit != "")
                    {
                        CallMSI(_Bit);
                    }
                }
                #endregion
                #region 14
                if (!_EndAll)
                {
                    _Bit = "";
                    _RegPath = GetRegPath("14.0");
                    _Bit = GetBitVersion(_RegPath.Trim());

                    if (_Bit != "")
                    {
                        CallMSI(_Bit);
                    }
                }
                #endregion
                #region 12
                if (!_EndAll)
                {
                    _Bit = "";
                    _RegPath = GetRegPath("12.0");
                    _Bit = GetBitVersion(_RegPath.Trim());

                    if (_Bit != "")
                    {
                        CallMSI(_Bit);
                    }
                }
                #endregion
                #region 11
                if (!_EndAll)
                {
                    _Bit = "";
                    _RegPath = GetRegPath("11.0");
                    _Bit = GetBitVersion(_RegPath.Trim());

                    if (_Bit != "")
                    {
                        CallMSI(_Bit);
                    }
                }
                #endregion


            } 
            catch (Exception ex)
            {
                // Event IDs differ per method (10000 Main, 10001 here, 10002 bitness, 10003 path,
                // 10004 package run, 10006 default version), so a logged entry points to the step
                // that failed.
                Action.ErrorTracking.WriteEventException("Talveno", 10001, ex);
            }
        }

        #region GetBitVersion

        /// <summary>
        /// Reads the Bitness string from the given path under HKEY_LOCAL_MACHINE; a missing key or
        /// value gives "", and a registry error is logged as 10002 and also gives "".
        /// </summary>
        private static string GetBitVersion(string Path)
        {
            string _Return = "";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Path, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey))
                {
                    if (key != null)
                    {
                        _Return = key.GetValue("Bitness", "").ToString().Trim();
                    }
                }

            }
            catch (Exception ex)
            {
                Action.ErrorTracking.WriteEventException("Talveno", 10002, ex);
            }

            return _Return;
        }

        #endregion
        #region GetRegPath

        private static string GetRegPath(string Version)
        {
            string _Return = "";
            try
            {
                switch (Version.Trim())
                {
                    case ("16.0"):
                        _Return = @"Software\Microsoft\Office\" + Version + @"\Outlook";
                        break;
                    case ("15.0"):
                        _Return = @"Software\Microsoft\Office\" + Version + @"\Outlook";
                        break;
                    case ("14.0"):
                        _Return = @"Software\Microsoft\Office\" + Version + @"\Outlook";
                        break;
                    case ("12.0"):
                        // 12.0 and 11.0 map to an empty path, as does any version not listed,
                        // since the switch has no default case.
                        _Return = @"";
                        break;
                    case ("11.0"):
                        _Return = @"";
                        break;
                }
            }
            catch (Exception ex)
            {
                Action.ErrorTracking.WriteEventException("Talveno", 10003, ex);
            }

            return _Return;
        }

        #endregion
        #region GetDefaultEmailVersion

        /// <summary>
        /// Reads the first string of the multi-string MSIOfficeLCID value under the Outlook
        /// mail-client key in HKEY_LOCAL_MACHINE and pulls a version out of it; "" means none was
        /// found.
        /// </summary>
        private static string GetDefaultEmailVersion()
        {
            string _Result = "";

            try
            {
                string _RegPath_00 = @"SOFTWARE\Clients\Mail\Microsoft Outlook";


                using (RegistryKey _Key_00 = Registry.LocalMachine.OpenSubKey(_RegPath_00, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey))
                {
                    if (_Key_00 != null)
                    {
                        // The cast needs a multi-string value; when the value is missing, the ""
                        // default fails the cast, which is logged as 10006 and leaves the result
                        // empty.
                        string[] _Data = (string[])_Key_00.GetValue("MSIOfficeLCID", "");

                        if (_Data.Count() > 0)
                        {
                            _Result = _Data[0].Trim();
                        }
                    }
                }

                if (_Result.Trim() != "")
                {
                    // The first backslash-separated segment containing a dot wins, so X\16.0\Y
                    // gives 16.0; if no segment has a dot, the whole first string is returned
                    // trimmed.
                    string[] _DefaultEmailArray = _Result.Split('\\');
                    for (int i = 0; i < _DefaultEmailArray.Count(); i++)
                    {
                        if (_DefaultEmailArray[i].Trim().Contains("."))
                        {
                            _Result = _DefaultEmailArray[i].Trim();
                            break;
                        }
                    }
                }
        

            }
            catch (Exception ex)
            {
                Action.ErrorTracking.WriteEventException("Talveno", 10006, ex);
            }

            return _Result.Trim();
        }

        #endregion
        #region CallMSI

        /// <summary>
        /// Any BitVersion containing "64", such as x64, selects the 64-bit resource and file name;
        /// everything else, including "86", selects the 32-bit one.
        /// </summary>
        private static void CallMSI(string BitVersion)
        {
            try
            {
                string _MSIname = "Contoso_Installer_86.msi";
                byte[] _MSI = Properties.Resources.Talveno_Installer_86;


                if (BitVersion.Trim().Contains("64"))
                {
                    _MSIname = "Contoso_Installer_64.msi";
                    _MSI = Properties.Resources.Talveno_Installer_64;

                }
                if (_Uninstall.Trim() != "")
                {
                    // This rewrites the shared field, so after the first call _Uninstall holds
                    // "/x", msiexec's uninstall switch, in place of the user's /u flag.
                    _Uninstall = _Uninstall.Trim().Replace("/u", "/x");
                }

                //Write MSI file
                string _MSIPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + _MSIname;


                if (File.Exists(_MSIPath))
                {
                    File.Delete(_MSIPath);
                }

                using (FileStream fileStream = new FileStream(_MSIPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    fileStream.Write(_MSI, 0, _MSI.Length);
                }


                Process _MSIProcess;

                // With no options at all, the package file is started by itself with no command
                // line.
                if (_TargetDir.Trim() == "" && _Quiet.Trim() == "" && _Install.Trim() == "" && _Uninstall.Trim() == "" && _ForceOutlookShutdown.Trim() == "")
                {
                    _MSIProcess = Process.Start(_MSIPath);
                }
                else
                {
                    // Example: /qn and targetdir=C:\App give /qn  TARGETDIR="C:\App"
                    // REBOOT="ReallySuppress" MSIRESTARTMANAGERCONTROL="1", the double space
                    // coming from the empty _Uninstall.
                    string _Cmd = _Quiet.Trim() + " " + _Uninstall.Trim();
                    if (_TargetDir.Trim() != "")
                    {
                        _Cmd = _Cmd + " TARGETDIR=\"" + _TargetDir.Trim() + "\"";
                    }
                    if (_ForceOutlookShutdown.Trim() != "")
                    {
                        _Cmd = _Cmd + " FORCEOUTLOOKSHUTDOWN=\"" + _ForceOutlookShutdown.Trim() + "\"";
                    }

                    // REBOOT=ReallySuppress is the Windows Installer property that suppresses any
                    // restart the package would ask for.
                    _Cmd = _Cmd + " REBOOT=\"ReallySuppress\"";

                    _Cmd = _Cmd + " MSIRESTARTMANAGERCONTROL=\"1\"";

                    
                    // An uninstall drops every other option: msiexec gets only /x, the quoted
                    // package path and the quiet flag.
                    if (_Cmd.Trim().Contains("/x"))
                    {
                        _Cmd = "/x \"" + _MSIPath +"\" " + _Quiet.Trim();
                        _MSIProcess = Process.Start("msiexec.exe", _Cmd);
                    }
                    else
                    {
                        // Installs pass the built command to the package file itself rather than
                        // to msiexec.
                        _MSIProcess = Process.Start(_MSIPath, _Cmd);
                    }

                }

                try
                {
                    // Polls every 250 ms until the process exits; the inner catch swallows any
                    // failure here, such as a null process from Process.Start, so the temporary
                    // package below is still deleted.
                    while (!_MSIProcess.HasExited)
                    {
                        Thread.Sleep(250);
                    }

                    _MSIProcess.Kill();
                }
                catch
                {

                }

                if (File.Exists(_MSIPath))
                {
                    File.Delete(_MSIPath);
                }

            }
            catch (Exception ex)
            {
                Action.ErrorTracking.WriteEventException("Talveno", 10004, ex);
            }
        }

        #endregion
        #region StopService

        /// <summary>
        /// Stops the named service when it is running; a missing service, a timeout after 30
        /// seconds or any other failure is swallowed without logging, and the install goes ahead.
        /// </summary>
        private static void StopService()
        {
            try
            {

                using (ServiceController windowsService = new ServiceController("Terminus - Signature"))
                {
                    if (windowsService != null)
                    {
                        if (windowsService.Status == ServiceControllerStatus.Running)
                        {
                            // Stop() does not wait for the Stopped state, so the wait follows
                            // it; the service must have let go of its files before the install.
                            windowsService.Stop();
                            windowsService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                    }

                }

            }
            catch
            {

            }

        }

        #endregion
        #region StartService

        /// <summary>
        /// Asks the service to start when it is not already running and returns without waiting for
        /// it to reach Running; any failure is dropped silently.
        /// </summary>
        private static void StartService()
        {
            try
            {

                using (ServiceController windowsService = new ServiceController("Terminus - Signature"))
                {
                    if (windowsService != null)
                    {
                        if (windowsService.Status != ServiceControllerStatus.Running)
                        {
                            windowsService.Start();
                        }
                    }

                }

            }
            catch
            {

            }

        }

        #endregion
        #region 3.5.0.0

        #region ClearRegistry

        /// <summary>
        /// Resets the add-in's load setting, then removes its entry from Outlook's DisabledItems
        /// list, trying Office versions newest first and stopping at the first version where a
        /// value was deleted.
        /// </summary>
        private static void ClearRegistry()
        {
            try
            {
                RemoveInactive();

                string[] _OfficeVersions = { "16.0", "15.0", "14.0", "12.0", "11.0" };
                string _RegPath = "";
                foreach (string _Version in _OfficeVersions)
                {
                    _RegPath = @"Software\Microsoft\Office\" + _Version.Trim() + @"\Outlook\Resiliency\DisabledItems";

                    if (RemoveDisabled(_RegPath))
                    {
                        break;
                    }
                }

            } 
            catch
            {

            }

        }

        #endregion
        #region RemoveDisabled

        /// <summary>
        /// Deletes the first binary value under DisabledItems whose UTF-16 text contains
        /// "talveno.outlook". It returns true only if a value was deleted.
        /// </summary>
        private static bool RemoveDisabled(string RegPath)
        {
            bool _Success = false;

            try
            {

                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);

                // FullControl is needed for DeleteValue; a missing key gives null and returns
                // false, while a refused open throws and also returns false through the catch.
                if (key != null)
                {
                    string[] _Names = key.GetValueNames();

                    foreach (string _Name in _Names)
                    {

                        RegistryValueKind _Type = key.GetValueKind(_Name);


                        if (_Type == RegistryValueKind.Binary)
                        {

                            byte[] _Data = (byte[])key.GetValue(_Name);


                            BinaryReader _Reader = new BinaryReader(new MemoryStream(_Data));


                            Int32 _Unknown = _Reader.ReadInt32();


                            Int32 _dwTime = _Reader.ReadInt32();

                            _Reader.Close();

                            // The whole blob, header bytes included, is decoded as UTF-16LE and
                            // lowercased, so the add-in name matches in any letter case anywhere
                            // in the data.
                            string _ConvertData = Encoding.Unicode.GetString(_Data);
                            if (_ConvertData.ToLower().Contains("talveno.outlook"))
                            {
                                // _Names was fetched before the loop, so deleting does not change
                                // what is iterated, and the break limits removal to one value per
                                // call.
                                key.DeleteValue(_Name);
                                _Success = true;
                                break;

                            }

                        }
                    }
                }

            }
            catch
            {

            }

            return _Success;


        }

        #endregion
        #region RemoveInactive

        /// <summary>
        /// Sets the add-in's LoadBehavior under HKEY_CURRENT_USER to 3, matching the value name in
        /// any letter case and storing a DWORD since an int is passed; nothing is created when the
        /// key or value is missing, and errors are dropped.
        /// </summary>
        private static void RemoveInactive()
        {

            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\talveno.outlook", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl);

                if (key != null)
                {
                    string[] _Names = key.GetValueNames();
                    foreach (string _Name in _Names)
                    {

                        if (_Name.ToLower().Trim() == "loadbehavior")
                        {
                            key.SetValue(_Name, 3);
                            break;
                        }
                    }
                }

            }
            catch
            {

            }

        }

        #endregion

        #endregion

        #endregion

    }
}
