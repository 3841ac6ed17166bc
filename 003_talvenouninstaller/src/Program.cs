/*
 * Resets the current user's Outlook registry state for the talveno.outlook add-in, then runs the
 * agent uninstall, swallowing any exception. ClearRegistry first sets the add-in's LoadBehavior,
 * then walks Office versions newest first. For each version it deletes a binary DisabledItems
 * value whose text mentions the add-in, and it stops after the first version where one is deleted.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using static Talveno.Controller.Shared.Action;

namespace talveno.uninstaller
{
    class Program
    {

        static void Main(string[] args)
        {
            try
            {

                ClearRegistry();
                // ClearRegistry catches its own exceptions, so this cleanup runs whether or not
                // the registry work succeeded.
                remove.AgentCleanUp();
            }
            catch
            {
            }
        }


        private static void ClearRegistry()
        {
            try
            {
                RemoveInactive();
                // Versions run newest first, and the loop breaks on the first deletion, so older
                // versions' lists stay untouched once a match is removed.
                string[] vers = new string[5] { "16.0", "15.0", "14.0", "12.0", "11.0" };
                string RegPath = "";
                foreach (string si in vers)
                {

                    RegPath = "Software\\Microsoft\\Office\\" + si.Trim() + "\\Outlook\\Resiliency\\DisabledItems";
                    if (RemoveDisabled(RegPath))
                    {
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        private static bool RemoveDisabled(string RegPath)
        {
            bool removed = false;
            try
            {

                using RegistryKey rDisabled = Registry.CurrentUser.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                // The key is null when that Office version has no DisabledItems list, so false is
                // returned and the next version is tried.
                if (rDisabled != null)
                {
                    string[] valNames = rDisabled.GetValueNames();
                    foreach (string sval in valNames)
                    {
                        RegistryValueKind rvalk = rDisabled.GetValueKind(sval);
                        if (rvalk == RegistryValueKind.Binary)
                        {
                            byte[] bytes = (byte[])rDisabled.GetValue(sval);
                            using (BinaryReader br = new BinaryReader(new MemoryStream(bytes)))
                            {
                                br.ReadInt32();
                                br.ReadInt32();
                            }

                            // The whole value, including any leading header bytes, is decoded as
                            // UTF-16, and the lower-casing makes the match case-insensitive.
                            string data = System.Text.Encoding.Unicode.GetString(bytes);
                            if (data.ToLower().Contains("talveno.outlook"))
                            {
                                rDisabled.DeleteValue(sval);
                                removed = true;
                                // Only the first matching value in this key is deleted.
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // False also covers an exception thrown before any deletion.
            return removed;
        }
        private static void RemoveInactive()
        {
            try
            {
                using RegistryKey rClientSetup = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\Outlook\\Addins\\talveno.outlook", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (rClientSetup != null)
                {
                    string[] valNames = rClientSetup.GetValueNames();
                    foreach (string sval in valNames)
                    {

                        // Only an existing LoadBehavior value is changed, matched
                        // case-insensitively after trimming. None is created if the add-in key
                        // lacks it.
                        if (sval.ToLower().Trim() == "loadbehavior")
                        {
                            // An int is written as a DWORD, and 3 tells Office to load the add-in
                            // at startup.
                            rClientSetup.SetValue(sval, 3);
                            break;
                        }
                    }
                }

            }
            catch { }
        }
    }

}
