/*
 * Provides the shared plumbing for a signature add-in and its agent: finding per-machine and
 * per-user configuration files, reading and updating XML settings keyed by mailbox address,
 * placing a banner signature in the Outlook signature folder, pointing the Outlook profile's
 * default-signature registry values at it, and logging. Most lookups start from
 * TalvenoOutlookConfig.xml in the common application data folder. Its USER entries give each
 * mailbox's CURRENT_USER_DIR, OUTLOOK_VERSION, CURRENT_USER_ID and ACCOUNT_NAME, and the per-user
 * TalvenoAgentConfig.xml in that directory adds the sync method, backup folder and saved default
 * names. Activation runs in a fixed order: read the current default, build the banner files, write
 * the registry default, then set mail and internet options. Nearly every method catches its own
 * exceptions, reports them through ErrorTracking and returns an empty string, false or null
 * instead of throwing, so callers test for those values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using HtmlAgilityPack;
using Microsoft.Win32;
namespace Talveno.Controller.Shared
{
    /// <summary>
    /// Holds only nested static classes and no fields, so all state lives in files and the
    /// registry. Each call rereads what it needs, and nothing is cached between calls.
    /// </summary>
    public class Action
    {
        #region "Shared Classes"
        /// <summary>
        /// Defines directory paths for nessessary path directories
        /// </summary>
        public static class CurrentUserDirectory
        {
            /// <summary>
            /// Get Path for Talveno Outlook Configuration path on local file system
            /// </summary>
            /// <returns>Returns full path and file name</returns>
            public static string GetTalvenoOutlookConfig()
            {
                string Path = "";
                try
                {
                    // The folder is per machine and shared by every Windows user on it. When it is
                    // missing, Path stays empty and no folder is created, unlike
                    // GetTalvenoDebugConfig. A caller such as
                    // ConfigurationFile.GetTalvenoOutlookConfig then fails on the empty path
                    // inside its own try block and returns empty data.
                    string FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\talveno";
                    if (Directory.Exists(FolderPath) == true)
                    {
                        // Only the path is built here; whether the XML file exists is left to the
                        // caller.
                        Path = FolderPath + @"\TalvenoOutlookConfig.xml";
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoOutlookConfig - PATH " + Path);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50043, ex);
                }
                return Path;
            }



            /// <summary>
            /// Get Path for Talveno Debug Config
            /// </summary>
            /// <returns>Returns full path and file name</returns>
            public static string GetTalvenoDebugConfig()
            {
                string ConfigPath = "";
                try
                {
                    // Creating the folder means the debug check never fails for want of a folder.
                    // The XML file itself is made only by ConfigurationFile.GetDebugConfig, so
                    // until that runs IsDebugEnabled finds no file and reports false.
                    string FilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\talveno";
                    if (!Directory.Exists(FilePath))
                    {
                        Directory.CreateDirectory(FilePath);
                    }
                    ConfigPath = FilePath + @"\TalvenoDebugConfig.xml";
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50054, ex);
                }
                return ConfigPath;

            }//end method




            /// <summary>
            /// Gets full path and filename for talveno.single.install.exe
            /// </summary>
            /// <returns></returns>
            public static string GetTalvenoUpdate()
            {
                string OutlookPath = "";
                try
                {
                    // The path is built without checking that the installer or its folder exists.
                    OutlookPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\talveno\talveno.single.install.exe";
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50054, ex);
                }
                return OutlookPath;
            }//end method



            /// <summary>
            /// Copies signature backup directory over to the MS Signatures directory
            /// </summary>
            /// <param name="SourceDirectory"></param>
            /// <param name="DestinationDirectory"></param>
            /// <param name="CopySubDirectory"></param>
            public static void DirectoryCopy(string SourceDirectory, string DestinationDirectory, bool CopySubDirectory)
            {
                // Files at each level are copied first, overwriting targets with the same name,
                // and subfolders follow when CopySubDirectory is set. Each recursive call has its
                // own try block, so a failure inside one subfolder is logged there and the loop
                // goes on with the next sibling.
                try
                {
                    DirectoryInfo SourceInfo = new DirectoryInfo(SourceDirectory);
                    if (!SourceInfo.Exists)
                    {
                        // The throw lands in the catch below, so a missing source is logged under
                        // its event id and never reaches the caller.
                        throw new DirectoryNotFoundException("Directory does not exist: " +
                              SourceDirectory);
                    }
                    DirectoryInfo[] Directories = SourceInfo.GetDirectories();
                    if (!Directory.Exists(DestinationDirectory))
                    {
                        Directory.CreateDirectory(DestinationDirectory);
                    }
                    FileInfo[] Files = SourceInfo.GetFiles();
                    foreach (FileInfo File in Files)
                    {
                        string TempPath = Path.Combine(DestinationDirectory, File.Name);
                        File.CopyTo(TempPath, true);
                    }
                    if (CopySubDirectory)
                    {
                        foreach (DirectoryInfo Dir in Directories)
                        {
                            string TempPath = Path.Combine(DestinationDirectory, Dir.Name);
                            // The child destination is the destination path plus the child's name,
                            // so A\x\y is copied to B\x\y with the same layout at every depth.
                            DirectoryCopy(Dir.FullName, TempPath, CopySubDirectory);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50056, ex);
                }
            }//end method



            #region "Helper Methods " 

            /// <summary>
            /// Get the Outlook signature directory for current user
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static string GetOutlookSignature(string Email)
            {
                string Path = "";
                try
                {
                    // CURRENT_USER_DIR points at the per-user data folder inside the roaming
                    // profile. Cutting at that folder gives the roaming root. For example,
                    // "C:\Users\a\AppData\Roaming\talveno\" becomes
                    // "C:\Users\a\AppData\Roaming\Microsoft\Signatures\".
                    Path = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_DIR", Email);
                    // An unknown mailbox returns "". Callers then build relative file names such
                    // as "Talveno.htm", which resolve against the current directory.
                    if (Path.Trim().Length > 0)
                    {
                        int Length = Path.LastIndexOf(@"\talveno\");
                        // The index must be above zero. A value that lacks \talveno\ is kept
                        // whole, and Microsoft\Signatures\ is added straight to it.
                        if (Length > 0)
                        {
                            Path = Path.Substring(0, Length);
                        }
                        // Both branches yield a path ending in a backslash, which is why callers
                        // append names such as Talveno.htm with no separator.
                        if (Path.Trim().EndsWith(@"\"))
                        {
                            Path = Path + @"Microsoft\Signatures\";
                        }
                        else
                        {
                            Path = Path + @"\Microsoft\Signatures\";
                        }

                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetOutlookSignature - PATH " + Path);
                }
                catch (Exception ex)
                {
                    DebugTracking.WriteDebugLine("Shared Action", "GetOutlookSignature - ERROR(50001) - PATH " + Path);
                    ErrorTracking.WriteEventException("Talveno", 50001, ex);
                }
                return Path;
            }//end method



            /// <summary>
            /// Get Folder Path where Signature backup data would be
            /// </summary>
            internal static string GetTalvenoRoot()
            {
                string Path = "";
                try
                {
                    // Unlike the other locations, this uses the roaming folder of the Windows user
                    // running the code rather than a CURRENT_USER_DIR lookup. Nothing is created,
                    // and the result ends with a backslash.
                    Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\talveno\";
                    DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoRoot - PATH " + Path);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50002, ex);
                }
                return Path;
            }//end method



            /// <summary>
            /// Returns path for TalvenoAgentConfig for logged in account
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static string GetTalvenoAgentConfig(string Email)
            {
                string Path = "";
                try
                {
                    // The agent config lives in the per-user directory recorded for the mailbox.
                    // Example: "...\Roaming\talveno" gives
                    // "...\Roaming\talveno\TalvenoAgentConfig.xml", and a value that already ends
                    // in a backslash gets no second one. An unknown mailbox returns an empty
                    // string.
                    Path = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_DIR", Email);
                    if (Path.Trim().Length > 0)
                    {
                        if (Path.Trim().EndsWith(@"\"))
                        {
                            Path = Path + @"TalvenoAgentConfig.xml";
                        }
                        else
                        {
                            Path = Path + @"\TalvenoAgentConfig.xml";
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoAgentConfig - PATH " + Path);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50004, ex);
                }
                return Path;
            }//end method



            /// <summary>
            /// Get the signature backup directory based on user email
            /// </summary>
            /// <param name="Email"></param>
            /// <returns>Signature backup directory path</returns>
            internal static string GetTalvenoBackupDirectoryByUser(string Email)
            {
                string Path = "";
                try
                {
                    // The lookup chain runs mailbox, then CURRENT_USER_DIR in the Outlook config,
                    // then the agent config file, then the matching USER, then
                    // SIGNATURE_BACKUP_DIR. Any missing link leaves the result empty.
                    string XMLFileName = GetTalvenoAgentConfig(Email);
                    if (XMLFileName.Trim().Length > 0)
                    {
                        string XMLData = ConfigurationFile.ReadConfigFile(XMLFileName);
                        if (XMLData.Trim().Length > 0)
                        {
                            XmlDocument XMLDoc = new XmlDocument();
                            XMLDoc.LoadXml(XMLData);
                            XmlNodeList Users = XMLDoc.GetElementsByTagName("USER");
                            if (XMLDoc != null)
                            {
                                // EMAIL elements are compared trimmed and ignoring case. Only the
                                // children of the matching EMAIL's own parent are searched for the
                                // backup element.
                                foreach (XmlNode Node in XMLDoc.GetElementsByTagName("EMAIL"))
                                {
                                    if (Node.InnerText != null)
                                    {
                                        if (Node.InnerText.ToLower().Trim() == Email.ToLower().Trim())
                                        {
                                            XmlNodeList ChildNodes = Node.ParentNode.ChildNodes;
                                            if (ChildNodes != null)
                                            {
                                                foreach (XmlNode ChildNode in ChildNodes)
                                                {
                                                    if (ChildNode.Name.ToUpper().Trim() == "SIGNATURE_BACKUP_DIR")
                                                    {
                                                        Path = ChildNode.InnerText.Trim();
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // The scan stops at the first mailbox that yields a non-blank
                                    // path. A matching entry without a backup element lets the
                                    // scan go on to later EMAIL elements.
                                    if (Path.Trim().Length > 0)
                                    {
                                        break;
                                    }
                                }
                            }
                            XMLDoc = null;
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoBackupDirectoryByUser - PATH " + Path);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50007, ex);
                }

                return Path;
            }//end method



            /// <summary>
            /// Confirm if file exist
            /// </summary>
            /// <param name="FilePath"></param>
            /// <returns></returns>
            internal static bool ConfigFileExist(string FilePath)
            {
                bool Success = false;
                try
                {
                    Success = File.Exists(FilePath);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50009, ex);
                }
                return Success;
            }//end method

            /// <summary>
            /// Creates the directory recorded as CURRENT_USER_DIR for the mailbox and returns true,
            /// also when it already existed. An unknown mailbox gives an empty path, which
            /// Directory.CreateDirectory rejects, so the result is false.
            /// </summary>
            internal static bool CreateTalvenoDirectory(string CurrentUser)
            {
                bool Success = false;
                try
                {
                    string UserDir = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_DIR", CurrentUser);
                    if (Directory.Exists(UserDir) == false)
                    {
                        Directory.CreateDirectory(UserDir);
                    }
                    Success = true;
                    DebugTracking.WriteDebugLine("Shared Action", "CreateTalvenoDirectory - PATH " + UserDir);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50010, ex);
                }
                return Success;
            }//end method
            #endregion "Helper Methods"
        }//end class

        
        /// <summary>
        /// Manages all configuration files
        /// </summary>
        public static class ConfigurationFile
        {
            #region "Debug"
            /// <summary>
            /// Returns the debug config path. It first creates the folder and, only when the file
            /// is missing, seeds it with a DEBUGSETTINGS root holding one DEBUGSETTING whose
            /// DEBUGCODE is FALSE, the shape IsDebugEnabled and SetDebugLogging read. An existing
            /// file is left untouched.
            /// </summary>
            public static string GetDebugConfig()
            {
                string FilePath = "";
                try
                {
                    string FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\talveno";
                    // The same file as CurrentUserDirectory.GetTalvenoDebugConfig, which
                    // IsDebugEnabled reads.
                    string filename = "TalvenoDebugConfig.xml";

                    FilePath = FolderPath + "\\" + filename;
                    if (!Directory.Exists(FolderPath))
                    {
                        Directory.CreateDirectory(FolderPath);
                    }

                    if (!File.Exists(FilePath))
                    {
                        FileStream fs = File.Create(FilePath);
                        fs.Close();

                        // The writer emits only the root element, in Windows-1252. The file is
                        // then reloaded as a DOM so the child elements can be appended and saved
                        // over it.
                        XmlTextWriter textWriter = new XmlTextWriter(FilePath, System.Text.Encoding.GetEncoding(1252));
                        textWriter.WriteStartDocument(true);
                        textWriter.Formatting = Formatting.Indented;
                        textWriter.Indentation = 2;
                        //create document root element//<DEBUGSETTINGS></DEBUGSETTINGS>
                        textWriter.WriteStartElement("DEBUGSETTINGS");
                        // WriteEndDocument closes the still-open DEBUGSETTINGS element, leaving an
                        // empty root that the DOM step below fills.
                        textWriter.WriteEndDocument();
                        //close writer
                        textWriter.Close();

                        string XmlData = ReadConfigFile(FilePath);
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(XmlData);

                        XmlElement RootElement = xmlDoc.CreateElement("DEBUGSETTING");
                        XmlElement ConfigKey = xmlDoc.CreateElement("DEBUGCODE");
                        XmlText KeyText = xmlDoc.CreateTextNode("FALSE");
                        ConfigKey.AppendChild(KeyText);
                        RootElement.AppendChild(ConfigKey);
                        xmlDoc.DocumentElement.AppendChild(RootElement);

                        xmlDoc.Save(FilePath);
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50049, ex);
                }
                return FilePath;
            }//end method


            /// <summary>
            /// Gets the list of users that have a previous install for talveno
            /// </summary>
            /// <returns>Arraylist</returns>
            public static ArrayList GetUsersFromTalvenoOutlookConfig()
            {
                // Collects the EMAIL text of each USER under the USERS root, in file order. A
                // missing file gives an empty list. A USER without an EMAIL child throws on the
                // missing element, and any failure returns null instead of a partial list, so
                // callers must allow for null.
                string FilePath = CurrentUserDirectory.GetTalvenoOutlookConfig();
                ArrayList UserList = new ArrayList();
                try
                {
                    // Unlike ConfigurationFile.GetTalvenoOutlookConfig, this read never creates
                    // the file.
                    if (File.Exists(FilePath.Trim()) == true)
                    {
                        XDocument xmlDoc = XDocument.Load(FilePath);
                        foreach (XElement xUsers in xmlDoc.Elements("USERS"))
                        {
                            foreach (XElement xUser in xUsers.Elements("USER"))
                            {
                                UserList.Add(xUser.Elements("EMAIL").FirstOrDefault().Value);
                            }
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetUsersFromTalvenoOutlookConfig - USERS EXIST IN OUTLOOK CONFIG " + UserList.Count.ToString());
                }
                catch (Exception ex)
                {
                    UserList = null;
                    ErrorTracking.WriteEventException("Talveno", 50044, ex);
                }
                return UserList;
            }//end method



            /// <summary>
            /// Get the value of Outlook config settings
            /// </summary>
            /// <param name="NodeName"></param>
            /// <param name="Email"></param>
            /// <returns></returns>
            public static string GetOutlookConfigValue(string NodeName, string Email)
            {
                string Result = "";
                try
                {
                    // Reads through GetTalvenoOutlookConfig, which writes an empty USERS root when
                    // the file is missing or blank. The first lookup on a machine can therefore
                    // leave that file behind.
                    string XmlData = ConfigurationFile.GetTalvenoOutlookConfig(true);
                    if (XmlData.Trim().Length > 0)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(XmlData);

                        if (xmlDoc != null)
                        {
                            foreach (XmlNode Node in xmlDoc.GetElementsByTagName("EMAIL"))
                            {
                                if (Node.InnerText != null)
                                {
                                    // The mailbox match is trimmed and ignores case. EMAIL is
                                    // itself a child of the USER, so asking for NodeName "EMAIL"
                                    // returns the address as stored; ActivateTalvenoSignature and
                                    // EmailTagging use this.
                                    if (Node.InnerText.ToLower().Trim() == Email.ToLower().Trim())
                                    {
                                        XmlNodeList ChildNodes = Node.ParentNode.ChildNodes;
                                        if (ChildNodes != null)
                                        {
                                            foreach (XmlNode ChildNode in ChildNodes)
                                            {
                                                // Node names are compared trimmed and ignoring case.
                                                // The first matching child wins, and its text is
                                                // returned untrimmed.
                                                if (ChildNode.Name.ToUpper().Trim() == NodeName.ToUpper().Trim())
                                                {
                                                    Result = ChildNode.InnerText;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                // A match whose value is empty does not stop the scan, so a later
                                // USER with the same address can still supply a value.
                                if (Result != "")
                                {
                                    break;
                                }
                            }
                        }
                        xmlDoc = null;
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetOutlookConfigValue - " + Result);
                }
                catch (Exception ex)
                {
                    DebugTracking.WriteDebugLine("Shared Action", "GetOutlookConfigValue - ERROR(50017) - " + Result);
                    ErrorTracking.WriteEventException("Talveno", 50017, ex);
                }
                return Result;
            }//end public method


            /// <summary>
            /// Gets the value of Talveno config settings
            /// </summary>
            /// <param name="NodeName"></param>
            /// <param name="Email"></param>
            /// <returns></returns>
            public static string GetTalvenoConfigValue(string NodeName, string Email)
            {
                string Result = "";
                try
                {
                    // Runs the same search as GetOutlookConfigValue against the mailbox's agent
                    // config, found through CURRENT_USER_DIR. ReadConfigFile returns empty text
                    // for a missing file, which yields an empty result rather than an error.
                    string FileName = CurrentUserDirectory.GetTalvenoAgentConfig(Email);
                    if (FileName.Trim().Length > 0)
                    {
                        string XmlMetaData = ReadConfigFile(FileName);
                        if (XmlMetaData.Trim().Length > 0)
                        {
                            XmlDocument xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(XmlMetaData);

                            if (xmlDoc != null)
                            {
                                foreach (XmlNode Node in xmlDoc.GetElementsByTagName("EMAIL"))
                                {
                                    if (Node.InnerText != null)
                                    {
                                        if (Node.InnerText.ToLower().Trim() == Email.ToLower().Trim())
                                        {
                                            XmlNodeList ChildNodes = Node.ParentNode.ChildNodes;
                                            if (ChildNodes != null)
                                            {
                                                foreach (XmlNode ChildNode in ChildNodes)
                                                {
                                                    if (ChildNode.Name.ToUpper().Trim() == NodeName.ToUpper().Trim())
                                                    {
                                                        Result = ChildNode.InnerText;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (Result != "")
                                    {
                                        break;
                                    }
                                }
                            }
                            xmlDoc = null;
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoConfigValue - NODE + " + NodeName + " EMAIL = " + Email + " Value = " + Result);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50040, ex);
                }
                return Result;
            }//end method
            #endregion "Debug"

            /// <summary>
            /// Is a user account telling us it is the outlook account
            /// </summary>
            /// <param name="InputEmail"></param>
            /// <returns></returns>
            public static bool IsCurrentOutlookUser(string InputEmail)
            {
                bool Result = false;
                try
                {
                    // Finds each CURRENT_PROFILE element whose text is true, ignoring case, and
                    // compares its sibling EMAIL with the input. Unlike the lookups above, this
                    // address compare trims but keeps case, so addresses that differ only in case
                    // do not match.
                    string XmlData = ConfigurationFile.GetTalvenoOutlookConfig(true);
                    if (XmlData.Trim().Length > 0)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(XmlData);

                        if (xmlDoc != null)
                        {
                            foreach (XmlNode Node in xmlDoc.GetElementsByTagName("CURRENT_PROFILE"))
                            {
                                if (Node.InnerText != null)
                                {
                                    if (Node.InnerText.ToLower().Trim() == "true")
                                    {
                                        XmlNodeList ChildNodes = Node.ParentNode.ChildNodes;
                                        if (ChildNodes != null)
                                        {
                                            foreach (XmlNode ChildNode in ChildNodes)
                                            {
                                                if (ChildNode.Name.ToUpper().Trim() == "EMAIL")
                                                {
                                                    if (InputEmail.Trim() == ChildNode.InnerText.Trim())
                                                    {
                                                        Result = true;
                                                        // The break leaves only the child loop. Later
                                                        // profiles are still scanned, but Result cannot go
                                                        // back to false.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        xmlDoc = null;
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "IsCurrentOutlookUser - EMAIL=" + InputEmail);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50047, ex);
                }
                return Result;
            }//end method


            /// <summary>
            /// Reports whether another mailbox in the Outlook config has the same
            /// OUTLOOK_SIGNATURE_DIR in its agent config as InputEmail. Example: two mailboxes both
            /// storing C:\Sig\ give true for either one. The name compare is exact and keeps case,
            /// and two empty values also count as equal.
            /// </summary>
            public static bool IsSharingSignatureDirectory(string InputEmail)
            {
                bool Result = false;
                try
                {
                    ArrayList Users = GetUsersFromTalvenoOutlookConfig();
                    string BaseSigDIR = GetTalvenoConfigValue("OUTLOOK_SIGNATURE_DIR",InputEmail);
                    string MatchSigDIR = "";
                    foreach (object user in Users)
                    {
                        MatchSigDIR = GetTalvenoConfigValue("OUTLOOK_SIGNATURE_DIR", user.ToString());
                        if ((user.ToString() != InputEmail) && (BaseSigDIR == MatchSigDIR))
                        {
                            Result = true;
                            break;
                        }
                    }
                    // MatchSigDIR holds the last value compared, which is not always a matching
                    // one.
                    DebugTracking.WriteDebugLine("Shared Action", "IsSharingSignatureDirectory - Email + " + InputEmail + " Path = " + MatchSigDIR);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 60007, ex);
                }
                return Result;
            }//end method


            

            #region "Helper Methods"

            /// <summary>
            /// Gets the primary configuration file for Outlook Addin
            /// </summary>
            /// <param name="IsOutlookOpening"></param>
            /// <returns></returns>
            internal static string GetTalvenoOutlookConfig(bool IsOutlookOpening = true)
            {
                string XmlData = "";
                try
                {
                    string Path = CurrentUserDirectory.GetTalvenoOutlookConfig();
                    // A missing file is created empty and then given the USERS root below, so
                    // every caller ends with the file present.
                    if (File.Exists(Path) == false)
                    {
                        FileStream fs = File.Create(Path);
                        fs.Close();
                    }


                    using (StreamReader sr = new StreamReader(Path))
                    {
                        XmlData = sr.ReadToEnd();
                    }
                    // Blank content, from a new or emptied file, is replaced by the root element
                    // and read again, so the returned text parses as XML.
                    if (XmlData.Trim().Length == 0)
                    {
                        CreateUserRootNode(Path);
                        using (StreamReader sr = new StreamReader(Path))
                        {
                            XmlData = sr.ReadToEnd();
                        }
                    }
                    // This is a plain substring search for "<USER>". A file holding only the root,
                    // which CreateUserRootNode writes as a self-closing USERS element, counts as
                    // having no users.
                    if (XmlData.Length > 0 && XmlData.Contains("<USER>"))
                    {
                        DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoOutlookConfig - " + XmlData);
                    }
                    else
                    {
                        DebugTracking.WriteDebugLine("Shared Action", "GetTalvenoOutlookConfig - XML DOES NOT EXIST ");
                        // Only a call passing false deletes a file with no users and returns
                        // empty. The calls in these classes all pass true, so they keep the
                        // root-only file.
                        if (IsOutlookOpening == false)
                        {
                            if (File.Exists(Path))
                            {
                                File.Delete(Path);
                                XmlData = "";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50003, ex);
                }
                return XmlData;
            }//end method

            /// <summary>
            /// Same outlook configuration data
            /// </summary>
            /// <param name="InputDocument"></param>
            /// <returns></returns>
            internal static bool SaveTalvenoOutlookConfig(XmlDocument InputDocument)
            {
                // Saves only over an existing file, so it never creates the config. With no file,
                // or the empty path given when the folder is missing, it returns false without
                // writing.
                bool Success = false;
                try
                {
                    string Path = CurrentUserDirectory.GetTalvenoOutlookConfig();
                    if (File.Exists(Path))
                    {
                        InputDocument.Save(Path);
                        Success = true;
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50042, ex);
                }
                DebugTracking.WriteDebugLine("Shared Action", "SaveTalvenoOutlookConfig - DID CONFIG FILE SAVE " + Success.ToString());
                return Success;
            }//end method


            /// <summary>
            /// Get users config user list
            /// </summary>
            /// <returns></returns>
            internal static ArrayList GetUsersFromAgentConfig(string Email)
            {
                // Unlike the Outlook-config version, there is no existence check. A known mailbox
                // whose agent file is missing makes XDocument.Load throw, and the result is null;
                // an unknown mailbox gives an empty list.
                string FilePath = CurrentUserDirectory.GetTalvenoAgentConfig(Email);
                ArrayList UserList = new ArrayList();
                try
                {
                    if (FilePath.Trim().Length > 0)
                    {
                        XDocument xmlDoc = XDocument.Load(FilePath);
                        foreach (XElement xUsers in xmlDoc.Elements("USERS"))
                        {
                            foreach (XElement xUser in xUsers.Elements("USER"))
                            {
                                UserList.Add(xUser.Elements("EMAIL").FirstOrDefault().Value);
                            }
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetUsersFromAgentConfig - USERS EXIST IN AGENT CONFIG " + UserList.Count.ToString());
                }
                catch (Exception ex)
                {
                    UserList = null;
                    ErrorTracking.WriteEventException("Talveno", 50011, ex);
                }
                return UserList;
            }//end method


            /// <summary>
            /// Append user data node
            /// </summary>
            /// <param name="NodeName"></param>
            /// <param name="NodeValue"></param>
            /// <param name="Doc"></param>
            /// <param name="Root"></param>
            /// <returns></returns>
            internal static bool AppendUserNode(string NodeName, string NodeValue, XmlDocument Doc, XmlElement Root)
            {
                // Adds an element to Root with the name trimmed and upper-cased and the value
                // trimmed; ("sync_method", " append ") gives SYNC_METHOD holding append. Root must
                // belong to Doc, and the change is only in memory, so the caller still has to save
                // Doc. A null Doc or blank name returns false.
                bool Success = false;
                try
                {
                    if ((Doc != null) && (NodeName.Trim().Length > 0))
                    {
                        XmlElement ConfigKey = Doc.CreateElement(NodeName.Trim().ToUpper());
                        XmlText KeyText = Doc.CreateTextNode(NodeValue.Trim());
                        ConfigKey.AppendChild(KeyText);
                        Root.AppendChild(ConfigKey);
                        Success = true;
                        DebugTracking.WriteDebugLine("Shared Action", "AppendUserNode - ADD VALUE TO CONFIG TRUE");
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50012, ex);
                }
                return Success;
            }//end method


            /// <summary>
            /// Read Configuration File
            /// </summary>
            /// <param name="FilePath"></param>
            /// <returns></returns>
            internal static string ReadConfigFile(string FilePath)
            {
                // Opening with FileShare.ReadWrite lets the read go ahead while another process
                // has the file open for writing. A blank path or missing file returns an empty
                // string, which callers treat as no data.
                string XmlData = "";
                try
                {
                    if (FilePath.Trim().Length > 0)
                    {
                        if (File.Exists(FilePath.Trim()))
                        {
                            using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    XmlData = sr.ReadToEnd();
                                    fs.Close();
                                }
                            }
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "ReadConfigFile - PATH " + XmlData);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50013, ex);
                }
                return XmlData;
            }//end method


            /// <summary>
            /// Create the root data structure for primary Outlook Addin Config file
            /// </summary>
            /// <param name="Path"></param>
            private static void CreateUserRootNode(string Path)
            {
                // Overwrites Path with an XML declaration marked standalone and an empty USERS
                // root, in Windows-1252. It has no try block; its caller, GetTalvenoOutlookConfig,
                // catches any failure.
                XmlTextWriter textWriter = new XmlTextWriter(Path, System.Text.Encoding.GetEncoding(1252));
                textWriter.WriteStartDocument(true);
                textWriter.Formatting = Formatting.Indented;
                textWriter.Indentation = 2;
                //create document root element//<USERS></USERS>
                textWriter.WriteStartElement("USERS");
                textWriter.WriteEndDocument();
                //close writer
                textWriter.Close();
            }//end method

            /// <summary>
            /// Changes Outlook Configuration Value Node
            /// </summary>
            /// <param name="Node"></param>
            /// <param name="Value"></param>
            internal static void UpdateOutlookConfigValue(string Node, string Value)
            {
                try
                {
                    // Sets every element with the upper-cased tag name anywhere in the config,
                    // across all USER entries rather than one mailbox; PROMPT_RESTART set to True
                    // marks every user that has that element. Tags not already in the file are not
                    // added.
                    string XmlData = GetTalvenoOutlookConfig(true);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(XmlData);

                    foreach (XmlNode xNode in xmlDoc.GetElementsByTagName(Node.ToUpper().Trim()))
                    {
                        xNode.InnerText = Value.Trim();
                    }
                    // The change reaches disk only through SaveTalvenoOutlookConfig, which writes
                    // only when the file exists.
                    SaveTalvenoOutlookConfig(xmlDoc);
                    DebugTracking.WriteDebugLine("Shared Action", "UpdateOutlookConfigValue - NODE = " + Node + " VALUE = " + Value);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 40005, ex);
                }
            }//end method

            /// <summary>
            /// Get Path for Talveno Debug Log
            /// </summary>
            /// <returns></returns>
            internal static string GetDebugLog()
            {
                // The path is always returned, but the folder and an empty log are created only
                // while debugging is on. WriteDebugLog calls this while debugging is on, so the
                // file exists before it reads it.
                string FilePath = "";
                try
                {
                    string FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\talveno";
                    string filename = "TalvenoDebugLog.txt";

                    FilePath = FolderPath + "\\" + filename;
                    if (DebugTracking.IsDebugEnabled())
                    {
                        if (!Directory.Exists(FolderPath))
                        {
                            Directory.CreateDirectory(FolderPath);
                        }

                        if (!File.Exists(FilePath))
                        {
                            FileStream fs = File.Create(FilePath);
                            fs.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50050, ex);
                }
                return FilePath;

            }//end method


            /// <summary>
            /// Write data to debug log file
            /// </summary>
            /// <param name="LogInput"></param>
            internal static void WriteDebugLog(string LogInput)
            {
                // Appends LogInput only when the log does not yet contain its first two
                // comma-separated fields. Example: "Shared Action,GetTalvenoRoot - PATH X,<time>"
                // has the key "Shared Action,GetTalvenoRoot - PATH X", so that message is written
                // once per log file whatever its time.
                try
                {
                    string[] Data = LogInput.Split(',');
                    string LogKey = "";
                    string DebugData = "";
                    bool FirstEncounter = false;
                    // Input that does not split into exactly three parts keeps an empty key. Every
                    // text contains the empty string, so such input is never appended.
                    if (Data.Length == 3)
                    {
                        LogKey = Data[0] + "," + Data[1];
                    }
                    using (StreamReader sr = new StreamReader(GetDebugLog()))
                    {
                        DebugData = sr.ReadToEnd();
                        if (!DebugData.Contains(LogKey))
                        {
                            FirstEncounter = true;
                        }
                    }
                    if (FirstEncounter == true)
                    {
                        // The whole log is read on every call. ClearLogFile deletes it once it
                        // passes 100000 bytes or is more than a day old.
                        File.AppendAllText(GetDebugLog(), LogInput + Environment.NewLine);
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50051, ex);
                }
            }//end method
            #endregion "Helper Methods"

        }//end class
        #endregion "Shared Classes"

        /// <summary>
        /// Manages all the functionality of handling the Outlook Signature.
        /// </summary>
        public static class Talveno
        {
            /*START: outlook signature getters */
            /// <summary>
            /// Process Recepient for signature token replacement
            /// </summary>
            /// <param name="Item"></param>
            /// <param name="Email"></param>
            /// <returns></returns>
            public static string EmailTagging(object Item, string Email)
            {
                // Builds the token used for recipient-based replacement: the one recipient's
                // address, "someone@" plus a single outside domain, or empty. For a sender at
                // domain A: recipients all at B give someone@B; all at A give someone@A;
                // recipients at B and C give an empty token.
                string TalvenoTag = "";
                try
                {
                    Microsoft.Office.Interop.Outlook.MailItem MailOut = (Microsoft.Office.Interop.Outlook.MailItem)Item;
                    Microsoft.Office.Interop.Outlook.Recipients MailRecipients = MailOut.Recipients;
                    string Address = "";
                    // Only recipients with a non-null Address are counted, so the branch taken can
                    // differ from Recipients.Count.
                    int CountEmails = GetRecipientCount(Item);
                    if (CountEmails == 1)
                    {
                        if (MailRecipients[1].Address != null)
                        {
                            Address = MailRecipients[1].Address;
                            // A non-SMTP address is replaced by the SMTP address read through the
                            // recipient's PropertyAccessor. If that is still not an address, the
                            // token for one recipient is empty.
                            if (!IsEmail(Address))
                            {
                                if (MailRecipients[1].PropertyAccessor != null)
                                {
                                    Address = GetSMTPAddress(MailRecipients[1].PropertyAccessor);
                                    if (!IsEmail(Address))
                                    {
                                        Address = "";
                                    }
                                }
                                else
                                {
                                    Address = "";
                                }
                            }
                        }
                        TalvenoTag = Address;
                    }
                    else if (CountEmails > 1)
                    {
                        // The sender's domain comes from the EMAIL stored for this mailbox. It is
                        // seeded first so it can be removed after the scan, which leaves only
                        // outside domains.
                        string EmailAddress = ConfigurationFile.GetOutlookConfigValue("EMAIL", Email);
                        string[] EmailArray = EmailAddress.Split('@');
                        ArrayList DomainList = new ArrayList();
                        if (EmailArray.Length != 0)
                        {
                            DomainList.Add(EmailArray[1]);
                        }
                        string Name = "";
                        // Recipients are walked by 1-based index; those without a usable address
                        // add no domain.
                        for (int i = 1; i < MailOut.Recipients.Count + 1; i++)
                        {
                            if (MailRecipients[i] != null)
                            {
                                if (MailRecipients[i].Address != null)
                                {
                                    Address = MailRecipients[i].Address;
                                    if (!IsEmail(Address))
                                    {
                                        if (MailRecipients[i].PropertyAccessor != null)
                                        {
                                            Address = GetSMTPAddress(MailRecipients[i].PropertyAccessor);
                                        }
                                    }
                                    if (IsEmail(Address))
                                    {
                                        // Domains are compared as written, so the same domain in
                                        // two different cases counts as two domains and gives an
                                        // empty token.
                                        if (Address.Split('@').Length != 0)
                                        {
                                            // The domain is the text after the first @; a second @
                                            // would end it there.
                                            Name = Address.Split('@')[1];
                                            if (!(DomainList.Contains(Name)))
                                            {
                                                DomainList.Add(Name);
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        }
                        DomainList.Remove(EmailArray[1]);
                        TalvenoTag = "someone@";
                        if (DomainList.Count == 0)
                        {
                            TalvenoTag = TalvenoTag + EmailArray[1];
                        }
                        else if (DomainList.Count == 1)
                        {
                            TalvenoTag = TalvenoTag + DomainList[0].ToString();
                        }
                        else
                        {
                            TalvenoTag = "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including an item that is not a mail item, gives an empty
                    // token.
                    ErrorTracking.WriteEventException("Talveno", 20015, ex);
                    TalvenoTag = "";
                }
                return TalvenoTag;
            }//end method


            /// <summary>
            /// Count number of recipients in recepient list
            /// </summary>
            /// <param name="Item"></param>
            /// <returns>Total Number of email address</returns>
            public static int GetRecipientCount(object Item)
            {
                int Count = 0;
                try
                {
                    // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                    // A failure part-way returns the count reached so far.
                    Microsoft.Office.Interop.Outlook.MailItem MailOut = (Microsoft.Office.Interop.Outlook.MailItem)Item;
                    Microsoft.Office.Interop.Outlook.Recipients MailRecipients = MailOut.Recipients;
                    for (int i = 1; i <= MailRecipients.Count; i++)
                    {
                        if (MailRecipients[i].Address != null)
                        {
                            Count = Count + 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 20012, ex);
                }
                return Count;
            }//end method

            /// <summary>
            /// Determine if email address is valid email address
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            public static bool IsEmail(string Email)
            {
                bool Success = false;
                try
                {
                    // Matched against the trimmed text, ignoring case. Any exception, such as from
                    // a null argument, makes the result false.
                    Success = System.Text.RegularExpressions.Regex.IsMatch(Email.Trim(), @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                catch
                {
                    Success = false;
                }
                return Success;
            }//end method


            /// <summary>
            /// Get SMTP Email Address for email recipient
            /// </summary>
            /// <param name="Input"></param>
            /// <returns>String</returns>
            public static string GetSMTPAddress(Microsoft.Office.Interop.Outlook.PropertyAccessor Input)
            {
                string Address = "";
                try
                {
                    // Reads the MAPI property that this schema URL names through the recipient's
                    // PropertyAccessor. A missing property or a null accessor throws, and the
                    // result is an empty string.
                    string PR_SMTP_ADDRESS = @"http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
                    Address = Input.GetProperty(PR_SMTP_ADDRESS).ToString();
                }
                catch
                {
                    Address = "";
                }
                return Address;
            }//end method

            /// <summary>
            /// Determines if a url belongs to Talveno
            /// </summary>
            /// <param name="FoundLink"></param>
            /// <returns>Boolean</returns>
            public static bool IsTalvenoLink(string FoundLink)
            {
                bool Result = false;
                try
                {                    
                    // The patterns are case-sensitive and unanchored, so they match anywhere in
                    // the link. The first needs /uc/, /c_ and /b_ segments in a row, each followed
                    // by 24 lowercase letters or digits. The fallback accepts /uc/, its
                    // 24-character id and a slash alone, so an uppercase letter in that id makes
                    // both fail.
                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"/uc/[a-z0-9]{24}/c_[a-z0-9]{24}/b_[a-z0-9]{24}");
                    if (r.IsMatch(FoundLink))
                    {
                        Result = true;
                    }
                    if (!Result)
                    {
                        r = new System.Text.RegularExpressions.Regex(@"/uc/[a-z0-9]{24}/");
                        if(r.IsMatch(FoundLink))
                        {
                            Result = true;
                        }
                    }
                }
                catch
                {
                }
                return Result;
            }//end method

            /// <summary>
            /// Determines the current banner id from the signature content
            /// </summary>
            /// <param name="html"></param>
            /// <returns>Current banner id within the signature</returns>
            public static string GetCurrentBanner(string html)
            {
                // Returns the first anchor href that IsTalvenoLink accepts, otherwise the first
                // such image src, otherwise an empty string. Anchors are searched before images,
                // so a banner whose link and image both match yields the link.
                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                string Link = "";
                string CampaignLink = "";

                doc.LoadHtml(html);

                List<HtmlNode> anchorList = doc.DocumentNode.Descendants("a").ToList();
                foreach (HtmlNode anchor in anchorList)
                {
                    Link = anchor.GetAttributeValue("href", "");
                    if (IsTalvenoLink(Link))
                    {
                        CampaignLink = Link;
                        return CampaignLink;
                    }
                }
                anchorList.Clear();
                anchorList = doc.DocumentNode.Descendants("img").ToList();
                foreach (HtmlNode anchor in anchorList)
                {
                    Link = anchor.GetAttributeValue("src", "");
                    if (IsTalvenoLink(Link))
                    {
                        CampaignLink = Link;
                        return CampaignLink;
                    }
                }
                return CampaignLink;
            }//end method


            /// <summary>
            /// Returns the Talveno Signature filename
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            public static string GetSignatureName(string Email)
            {
                // Callers compare names with this result ignoring case, since registry values and
                // file names are lowercased before the compare.
                string SignatureName = "Talveno";
                try
                {
                    // Only the first two version parts decide; "16.0.x.y" gives "16.0". Any other
                    // version, or none stored, keeps the plain name and skips the file work below.
                    string OutlookVersion = ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", Email);
                    string[] VersionArray = OutlookVersion.Split('.');
                    if (VersionArray.Count() > 1)
                    {
                        string OfficeVersion = (VersionArray[0] + "." + VersionArray[1]);
                        if (OfficeVersion == "16.0")
                        {
                            // With roaming signatures on, the name carries the mailbox address in
                            // parentheses, so each mailbox gets its own set of files.
                            if (RegistrySettings.HasRoamingSignatureEnabled(Email))
                            {
                                SignatureName = "Talveno (" + Email + ")";
                            }
                            // This block runs on every call for 16.0 clients, including the many
                            // calls made only to build a path, so each lookup also deletes the
                            // other name's files and creates any missing placeholder files.
                            try
                            {
                                //Remove any roaming temp files that may have accidently been created
                                string SignatureDir = CurrentUserDirectory.GetOutlookSignature(Email);
                                string RoamingSigName = "Talveno.htm";
                                // The name that is not in use is the one deleted. With roaming on,
                                // the plain "Talveno" files are removed, and with it off, the
                                // per-address files are removed.
                                if (SignatureName.Trim().Contains("Talveno (") == false)
                                {
                                    RoamingSigName = "Talveno (" + Email + ").htm";
                                }
                                if (File.Exists(SignatureDir + @"\" + RoamingSigName))
                                {
                                    File.Delete(SignatureDir + @"\" + RoamingSigName);
                                }
                                // DirName is the base name without .htm. It is used to find the
                                // matching .rtf, .txt and _files entries.
                                string DirName = RoamingSigName.Replace(".htm", "");
                                if (File.Exists(SignatureDir + @"\" + DirName + ".rtf"))
                                {
                                    File.Delete(SignatureDir + @"\" + DirName + ".rtf");
                                }
                                if (File.Exists(SignatureDir + @"\" + DirName + ".txt"))
                                {
                                    File.Delete(SignatureDir + @"\" + DirName + ".txt");
                                }
                                if (Directory.Exists(SignatureDir + @"\" + DirName + "_files"))
                                {
                                    Directory.Delete(SignatureDir + @"\" + DirName + "_files", true);
                                }

                                //Create roaming temp files to make it appear with roaming signatures in Outlook 2016
                                DirName = SignatureName.Replace(".htm", "");
                                // OpenOrCreate makes an empty file only where none exists, so a
                                // copied or edited file keeps its content, and each stream is
                                // closed at once.
                                File.Open(SignatureDir + @"\" + DirName + ".rtf", FileMode.OpenOrCreate).Close();
                                File.Open(SignatureDir + @"\" + DirName + ".txt", FileMode.OpenOrCreate).Close();
                                string DirFolder = DirName + "_files";
                                // CreateDirectory does nothing when the folder exists, so repeated
                                // calls keep its content.
                                Directory.CreateDirectory(SignatureDir + @"\" + DirFolder);
                                File.Open(SignatureDir + @"\" + DirFolder + @"\colorschememapping.xml", FileMode.OpenOrCreate).Close();
                                File.Open(SignatureDir + @"\" + DirFolder + @"\filelist.xml", FileMode.OpenOrCreate).Close();
                                File.Open(SignatureDir + @"\" + DirFolder + @"\themedata.thmx", FileMode.OpenOrCreate).Close();
                            }
                            catch
                            {

                            }
                        }
                    }
                }
                catch
                {

                }
                // The empty catches still return the name worked out so far, so a failure in the
                // file work never changes which name is returned.
                return SignatureName;
            }//end method
            /*END: outlook signature generation */




            /*Service Functionality*/
            /// <summary>
            /// Get the endpoints url for Talveno API
            /// </summary>
            /// <returns>Returns Talveno API URL</returns>
            internal static string GetTalvenoSignatureURL()
            {
                string Url = "";
                try
                {
                    // Returns a fixed endpoint string; no configuration is read.
                    Url = "https://signatures.example/all_content/";
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50018, ex);
                }
                return Url;
            }//end method
            
            /// <summary>
            /// Replaces the current signature with the talveno signature
            /// </summary>
            /// <param name="InputEmail"></param>
            /// <returns></returns>
            internal static bool ActivateTalvenoSignature(string InputEmail)
            {
                bool Success = false;
                try
                {
                    // The stored EMAIL also acts as a registration check. Activation runs only
                    // when the Outlook config has an entry matching InputEmail, ignoring case.
                    string OutlookAddress = ConfigurationFile.GetOutlookConfigValue("EMAIL", InputEmail);
                    string MSPath = CurrentUserDirectory.GetOutlookSignature(OutlookAddress);
                    // SYNC_METHOD comes from the agent config and is compared lower-cased and
                    // trimmed. A value other than overwrite or append skips both content steps but
                    // still sets the default and the registry options.
                    string SyncMethod = ConfigurationFile.GetTalvenoConfigValue("SYNC_METHOD", InputEmail);
                    DebugTracking.WriteDebugLine("Shared Action", "ActivateTalvenoSignature - EMAIL CONFIG FILE = " + OutlookAddress + " EMAIL OUTLOOK ACCOUNT = " + InputEmail);
                    if (OutlookAddress.ToLower().Trim() == InputEmail.ToLower().Trim())
                    {
                        switch (SyncMethod.ToLower().Trim())
                        {
                            case "overwrite":
                                // The old copy is removed first so CopyTalvenoFileToMsDirectory
                                // always starts from the current backup. GetDefaultSignature is
                                // still called for its side effect of recording the user's default
                                // in the agent config.
                                RemoveTalvenoCopy(InputEmail);
                                GetDefaultSignature(InputEmail);
                                CopyTalvenoFileToMsDirectory(InputEmail);
                                break;
                            // Append builds the banner from the user's own default: copy its files
                            // under the banner name, point its _files references at the new
                            // folder, then strip any old banner and add the campaign from the
                            // backup's NEW.htm. Each step reads files the step before it wrote, so
                            // this order must be kept.
                            case "append":
                                string DefaultName = GetDefaultSignature(InputEmail);
                                CreateTalvenoCopy(DefaultName, InputEmail);
                                ChangeTalvenoSignatureContent(InputEmail, DefaultName);
                                AppendCampaign(InputEmail);
                                break;
                        }
                        // Runs for every sync method once the content steps are done.
                        // SetDefaultSignature needs a profile path built from OUTLOOK_VERSION and
                        // CURRENT_USER_ID and writes nothing without one.
                        SetDefaultSignature(InputEmail);
                        RegistrySettings.SaveIESecurity(InputEmail);
                        RegistrySettings.SaveOutlookLinkImage(InputEmail);
                    }
                    // The bare signature-name temp file is removed on every call, whether or not
                    // activation ran.
                    string TempFile = MSPath + @"\" + GetSignatureName(OutlookAddress);
                    if (File.Exists(TempFile))
                    {
                        File.Delete(TempFile);
                    }
                    // Success means only that no exception escaped here; the helpers log their own
                    // failures.
                    Success = true;
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50019, ex);
                }
                return Success;
            }//end method


            /// <summary>
            /// Save Registry path to TalvenoAgent local config
            /// </summary>
            /// <param name="Path"></param>
            /// <returns></returns>
            internal static bool SaveRegKey(string Email, string SignatureName, string Path, string RegKey)
            {
                bool Success = false;
                try
                {
                    // Records a signature name and its registry path in the mailbox's USER entry
                    // in the agent config. A RegKey containing "reply" updates
                    // REPLY_SIGNATURE_DEFAULT_NAME. Any other updates NEW_SIGNATURE_DEFAULT_NAME,
                    // with "(none)" stored as empty; ("Reply-Forward Signature", "Work") sets the
                    // reply name to Work.
                    string TalvenoConfig = CurrentUserDirectory.GetTalvenoAgentConfig(Email);
                    if (TalvenoConfig.Trim() != "")
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(TalvenoConfig);
                        XmlNodeList NodeList = xmlDoc.GetElementsByTagName("USER");
                        string TempDefaultSignature = "";
                        string TempEmail = "";
                        foreach (XmlNode Node in NodeList)
                        {
                            // Each USER must have NEW_SIGNATURE_DEFAULT_NAME and EMAIL children.
                            // One without them throws before the address test, and nothing is
                            // saved.
                            TempDefaultSignature = Node.SelectSingleNode("NEW_SIGNATURE_DEFAULT_NAME").InnerText;
                            TempEmail = Node.SelectSingleNode("EMAIL").InnerText;
                            bool BreakOut = false;
                            if (Email.ToLower().Trim() == (TempEmail.ToLower().Trim()))
                            {
                                if (RegKey.ToLower().Trim().Contains("reply") == false)
                                {
                                    if (SignatureName.ToLower().Trim() != "(none)")
                                    {
                                        Node.SelectSingleNode("NEW_SIGNATURE_DEFAULT_NAME").InnerText = SignatureName;
                                    }
                                    else
                                    {
                                        Node.SelectSingleNode("NEW_SIGNATURE_DEFAULT_NAME").InnerText = "";
                                    }
                                }
                                else
                                {
                                    Node.SelectSingleNode("REPLY_SIGNATURE_DEFAULT_NAME").InnerText = SignatureName;
                                }
                                Node.SelectSingleNode("REG_PATH").InnerText = Path.Trim();
                                BreakOut = true;
                            }
                            if (BreakOut)
                            {
                                // The file is saved right after the first matching entry is
                                // changed, and the scan stops there.
                                xmlDoc.Save(TalvenoConfig);
                                break;
                            }
                        }
                        xmlDoc = null;
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "SaveRegKey - Email=" + Email + " SignatureName= " + SignatureName + " Path= " + Path + " RegKey=" + RegKey);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50022, ex);
                }
                return Success;
            }//end method


            /// <summary>
            /// Replaces the content within the outlook signature with the same signature names
            /// </summary>
            /// <param name="Email"></param>
            /// <param name="DefaultName"></param>
            /// <returns></returns>
            internal static bool ChangeTalvenoSignatureContent(string Email, string DefaultName)
            {
                bool Success = false;
                try
                {
                    // Rewrites the banner copy made by CreateTalvenoCopy so that its image and
                    // file references use the banner's own _files folder. Only lines containing
                    // href or src are touched. Example: DefaultName "My Sig" path-encodes to
                    // "My%20Sig", so src="My%20Sig_files/image001.png" becomes
                    // src="Talveno_files/image001.png".
                    string SignatureDirectory = CurrentUserDirectory.GetOutlookSignature(Email);
                    string FilePath = SignatureDirectory + GetSignatureName(Email) + ".htm";

                    DebugTracking.WriteDebugLine("Shared Action", "ChangeTalvenoSignatureContent - CHANGE CONTENT PATH " + FilePath);

                    // When the banner .htm is missing, nothing is rewritten, and filelist.xml is
                    // not touched either.
                    if (File.Exists(FilePath))
                    {
                        DebugTracking.WriteDebugLine("Shared Action", "ChangeTalvenoSignatureContent - CHANGE CONTENT FILE EXIST TRUE");

                        // Read and written as Windows-1252, like the other signature files here.
                        // Lines are rejoined with Environment.NewLine, so the rewritten file ends
                        // with a line break.
                        string[] NewContent = File.ReadAllLines(FilePath, System.Text.Encoding.GetEncoding(1252));
                        string NewSignature = "";
                        foreach (string content in NewContent)
                        {
                            if (content.ToLower().Contains("href") || content.ToLower().Contains("src"))
                            {
                                // The test decodes the line and ignores case, but the replacement
                                // searches for the path-encoded name in its given case. A line
                                // spelled differently passes the test and is still written back
                                // unchanged.
                                if (System.Web.HttpUtility.UrlDecode(content).ToLower().Contains(DefaultName.ToLower() + "_files/"))
                                {
                                    NewSignature = NewSignature + content.Replace(System.Web.HttpUtility.UrlPathEncode(DefaultName) + @"_files/", GetSignatureName(Email) + "_files/") + Environment.NewLine;
                                }
                                else
                                {
                                    NewSignature = NewSignature + content + Environment.NewLine;
                                }
                            }
                            else
                            {
                                NewSignature = NewSignature + content + Environment.NewLine;
                            }
                        }
                        // A blank result leaves the file as it was.
                        if (NewSignature.Trim().Length > 0)
                        {
                            File.WriteAllText(FilePath, NewSignature, System.Text.Encoding.GetEncoding(1252));
                        }

                        // GetSignatureName has no extension, so this is the banner's own _files
                        // folder inside the signature directory.
                        string SignatureDir = SignatureDirectory + GetSignatureName(Email) + "_files";

                        DebugTracking.WriteDebugLine("Shared Action", "ChangeTalvenoSignatureContent - CHANGE CONTENT NEW DIRECTORY PATH " + SignatureDir);

                        if (Directory.Exists(SignatureDir))
                        {
                            DebugTracking.WriteDebugLine("Shared Action", "ChangeTalvenoSignatureContent - CHANGE CONTENT NEW DIRECTORY EXIST");
                            // filelist.xml inside the copied folder gets the same line-by-line
                            // rewrite.
                            string SignatureFile = SignatureDir + @"\filelist.xml";
                            DebugTracking.WriteDebugLine("Shared Action", "ChangeTalvenoSignatureContent - CHANGE CONTENT NEW FILE PATH " + SignatureFile);
                            if (File.Exists(SignatureFile))
                            {
                                string[] FileContent = File.ReadAllLines(SignatureFile, System.Text.Encoding.GetEncoding(1252));
                                string NewFileContent = "";
                                foreach (string content in FileContent)
                                {
                                    if (content.ToLower().Contains("href") || content.ToLower().Contains("src"))
                                    {
                                        if (System.Web.HttpUtility.UrlDecode(content).ToLower().Contains(DefaultName.ToLower() + "_files/"))
                                        {
                                            NewFileContent = NewFileContent + content.Replace(System.Web.HttpUtility.UrlPathEncode(DefaultName) + @"_files/", GetSignatureName(Email) + "_files/") + Environment.NewLine;
                                        }
                                        else
                                        {
                                            NewFileContent = NewFileContent + content + Environment.NewLine;
                                        }
                                    }
                                    else
                                    {
                                        NewFileContent = NewFileContent + content + Environment.NewLine;
                                    }
                                }
                                if (NewFileContent.Trim().Length > 0)
                                {
                                    File.WriteAllText(SignatureFile, NewFileContent, System.Text.Encoding.GetEncoding(1252));
                                }
                                DebugTracking.WriteDebugLine("Shared Action", "ChangeTalvenoSignatureContent - CHANGE CONTENT NEW FILE EXIST TRUE");

                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50038, ex);
                }
                return Success;
            }//end method
            
            /// <summary>
            /// Makes a copy of the outlook default signature into a talveno signature that can be used for later activation (highlander)
            /// </summary>
            /// <param name="DefaultName"></param>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static bool CreateTalvenoCopy(string DefaultName, string Email)
            {
                bool Success = false;
                try
                {
                    // Nothing happens when the banner .htm already exists, so an existing copy is
                    // kept as is.
                    string SignatureDirectory = CurrentUserDirectory.GetOutlookSignature(Email);
                    if (File.Exists(SignatureDirectory + GetSignatureName(Email) + ".htm") == false)
                    {
                        // The compare ignores case on both sides, so a default that is the
                        // banner itself takes the fallback below.
                        if (DefaultName.ToLower().Trim() != GetSignatureName(Email).ToLower() && (DefaultName.Trim().Length > 0))
                        {
                            // The .htm, .rtf and .txt files and the _files folder are each copied
                            // only if present, overwriting targets with the banner name.
                            string FilePath = SignatureDirectory + DefaultName + ".htm";
                            if (File.Exists(FilePath))
                            {
                                File.Copy(FilePath, FilePath.Replace(DefaultName + ".htm", GetSignatureName(Email) + ".htm"), true);
                            }
                            if (File.Exists(SignatureDirectory + DefaultName + ".rtf"))
                            {
                                File.Copy(SignatureDirectory + DefaultName + ".rtf", 
                                          (SignatureDirectory + DefaultName + ".rtf").Replace(DefaultName + ".rtf", GetSignatureName(Email) + ".rtf"), 
                                          true);
                            }
                            if (File.Exists(SignatureDirectory + DefaultName + ".txt"))
                            {
                                File.Copy(SignatureDirectory + DefaultName + ".txt", 
                                          (SignatureDirectory + DefaultName + ".txt").Replace(DefaultName + ".txt", GetSignatureName(Email) + ".txt"), 
                                          true);
                            }
                            if (Directory.Exists(SignatureDirectory + DefaultName + "_files"))
                            {
                                CurrentUserDirectory.DirectoryCopy(SignatureDirectory + DefaultName + "_files", SignatureDirectory + GetSignatureName(Email) + "_files", true);
                            }
                        }
                        else
                        {
                            // When the default is empty or is the banner itself, the backup's
                            // NEW.htm becomes the banner signature instead.
                            CopyTalvenoFileToMsDirectory(Email);
                        }
                        DebugTracking.WriteDebugLine("Shared Action", "CreateTalvenoCopy - PROCESSED FILES ");
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50052, ex);
                }
                return Success;
            }//end method


            /// <summary>
            /// Remove Talveno copy and the talveno signature file
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static bool RemoveTalvenoCopy(string Email)
            {
                bool Success = false;
                try
                {
                    // Deletes the banner's .htm, .rtf and .txt files, the file with the bare name
                    // and the _files folder, if the signature folder exists. It returns true even
                    // when nothing was there and false only on an exception. TalvenoUninstall
                    // calls it for each mailbox before deleting the configs these lookups read.
                    string OutlookSignaturePath = CurrentUserDirectory.GetOutlookSignature(Email);
                    // For 16.0 clients this call itself creates the placeholder .rtf, .txt and
                    // _files entries, and the deletes below remove them again.
                    string Signature = GetSignatureName(Email);
                    if (Directory.Exists(OutlookSignaturePath))
                    {
                        string HTMLFile = OutlookSignaturePath + Signature + ".htm";
                        if (File.Exists(HTMLFile))
                        {
                            File.Delete(HTMLFile);
                        }
                        string RTFFile = OutlookSignaturePath + Signature + ".rtf";
                        if (File.Exists(RTFFile))
                        {
                            File.Delete(RTFFile);
                        }
                        string TXTFile = OutlookSignaturePath + Signature + ".txt";
                        if (File.Exists(TXTFile))
                        {
                            File.Delete(TXTFile);
                        }
                        string TalvenoSignatureFile = OutlookSignaturePath + Signature;
                        if (File.Exists(TalvenoSignatureFile))
                        {
                            File.Delete(TalvenoSignatureFile);
                        }

                        if (Directory.Exists(OutlookSignaturePath + Signature + "_files"))
                        {
                            Directory.Delete(OutlookSignaturePath + Signature + "_files", true);
                        }
                    }
                    Success = true;
                }
                catch
                {

                }
                return Success;
            }//end method

            /// <summary>
            /// Replace Anchors in back up copy with new ones included from http agent server api
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static bool AppendCampaign(string Email)
            {
                bool Success = false;
                try
                {
                    string SignatureDirectory = CurrentUserDirectory.GetOutlookSignature(Email);
                    // SignatureDirectory ends with a backslash, so the bare signature-name file read
                    // below has a double separator, which Windows path handling accepts.
                    DebugTracking.WriteDebugLine("Shared Action", "AppendCampaign - PATH " + SignatureDirectory);
                    string FilePath = SignatureDirectory + GetSignatureName(Email) + ".htm";
                    // Starts from the banner .htm, which on the append path is the copy of the
                    // user's default. If the read throws, the catch leaves every file unchanged.
                    string sTalvenoContent = File.ReadAllText(FilePath, System.Text.Encoding.GetEncoding(1252));
                    string TalvenoCampaignUserURL = ConfigurationFile.GetTalvenoConfigValue("AGENT_USER_LINK", Email);
                    //Remove dupes from user sig and place it in a txt file
                    string TempPath = Talveno.CleanUpDup(sTalvenoContent, SignatureDirectory);
                    // The banner-free user signature comes back from the temporary file CleanUpDup
                    // wrote. Closing body and html tags are removed from each line so the campaign
                    // can follow inside the same document.
                    string[] lines = System.IO.File.ReadAllLines(TempPath, System.Text.Encoding.GetEncoding(1252));
                    sTalvenoContent = "";
                    foreach (string line in lines)
                    {
                        sTalvenoContent = sTalvenoContent + line.Replace("</body>", "").Replace("</html>", "") + Environment.NewLine;
                    }
                    //Copy in the new campaign
                    string BackupPath = CurrentUserDirectory.GetTalvenoBackupDirectoryByUser(Email.Trim());
                    // NEW.htm is copied to the bare signature name, with no extension, and read
                    // back below as the campaign content.
                    if (File.Exists(BackupPath + @"\NEW.htm"))
                    {
                        File.Copy(BackupPath + @"\NEW.htm", CurrentUserDirectory.GetOutlookSignature(Email) + GetSignatureName(Email), true);
                    }
                    // The banner content is read from the bare signature-name file copied above,
                    // and ActivateTalvenoSignature deletes that file after activation. This step
                    // therefore depends on that file being present when it runs.
                    string[] CampaignLines = File.ReadAllLines(SignatureDirectory + @"\" + GetSignatureName(Email), System.Text.Encoding.GetEncoding(1252));
                    // The temporary file is removed once both parts are read. If the campaign read
                    // above throws, the file stays in the signature folder.
                    File.Delete(TempPath);
                    //Append user sig to campaign
                    foreach (string line in CampaignLines)
                    {
                        sTalvenoContent = sTalvenoContent + line.Replace("</body>", "").Replace("</html>", "") + Environment.NewLine;
                    }
                    // Closing tags are added once at the end, so the result is the user signature
                    // followed by the campaign.
                    sTalvenoContent += @"</body></html>";
                    DebugTracking.WriteDebugLine("Shared Action", "AppendCampaign - HTM FILE CONTENTS " + sTalvenoContent);
                    File.WriteAllText(FilePath, sTalvenoContent, System.Text.Encoding.GetEncoding(1252));
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50053, ex);
                }
                return Success;

            }//end method


            /// <summary>
            /// Copy back up of Talveno from TalvenoAgent backup folder to Outlook directory
            /// </summary>
            /// <param name="Email"></param>
            internal static void CopyTalvenoFileToMsDirectory(string Email)
            {
                try
                {
                    // Copies the backup's NEW.htm over the banner .htm. When the backup has no
                    // NEW.htm, nothing is copied, and debug lines record only whether the backup
                    // folder exists.
                    string BackupPath = CurrentUserDirectory.GetTalvenoBackupDirectoryByUser(Email.Trim());
                    DebugTracking.WriteDebugLine("Shared Action", "ActivateTalvenoSignature - FILE EXIST " + BackupPath + @"\NEW.htm");
                    if (File.Exists(BackupPath + @"\NEW.htm"))
                    {
                        File.Copy(BackupPath + @"\NEW.htm", CurrentUserDirectory.GetOutlookSignature(Email) + GetSignatureName(Email) + ".htm", true);
                    }
                    else
                    {
                        DebugTracking.WriteDebugLine("Shared Action", "ActivateTalvenoSignature - FILE DOES NOT EXIST " + BackupPath + @"\NEW.htm");
                        if (Directory.Exists(BackupPath))
                        {
                            DebugTracking.WriteDebugLine("Shared Action", "ActivateTalvenoSignature - DIRECTORY EXIST " + BackupPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 60011, ex);
                }
            }//end method

            /// <summary>
            /// Sets default signature to talveno signature in Outlook
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static bool SetDefaultSignature(string Email)
            {
                bool Success = false;
                try
                {
                    // ACCOUNT_NAME is matched against each account's "Account Name" registry
                    // value. GetUserRegPath narrows the Profiles path to that account's key, and
                    // SaveDefaultSignature writes the banner name under the value name from
                    // GetOutlookNewMessageKey.
                    string ProfileName = ConfigurationFile.GetOutlookConfigValue("ACCOUNT_NAME", Email);
                    string RegPath = RegistrySettings.GetProfileRegPath(Email);
                    string RegKeyName = RegistrySettings.GetOutlookNewMessageKey(Email);
                    // An unknown or unlisted version gives an empty path, and nothing is written.
                    if (RegPath.Trim() != "")
                    {
                        RegistrySettings.GetUserRegPath(ref RegPath, ProfileName);
                        DebugTracking.WriteDebugLine("Shared Action", "SetDefaultSignature - PATH " + RegPath);
                        RegistrySettings.SaveDefaultSignature(RegPath, RegKeyName, Email, ProfileName);
                        Success = true;
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50020, ex);
                }
                return Success;
            }


            /// <summary>
            /// Get default signature in Outlook for current user
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            private static string GetDefaultSignature(string Email)
            {
                string DefaultName = "";
                try
                {
                    // Picks the signature the banner should copy. It uses the registry default
                    // when that is not the banner and its .htm exists, else the single other .htm
                    // in the folder, else the banner name. Example: no usable default, with
                    // Work.htm and Talveno.htm present, gives Work; Work.htm and Home.htm give the
                    // banner name.
                    string SigName = RegistrySettings.GetDefaultSignature(Email);
                    string Location = CurrentUserDirectory.GetOutlookSignature(Email) + SigName + ".htm";
                    if ((SigName.ToLower().Trim() != GetSignatureName(Email).ToLower()) && (File.Exists(Location)))
                    {
                        DefaultName = SigName;
                    }
                    else
                    {
                        string OutlookSignatures = CurrentUserDirectory.GetOutlookSignature(Email);
                        int DirCount = 0;
                        string dirName = "";
                        string itemName = "";
                        // Directory.GetFiles throws when the folder is missing. The empty catch
                        // then returns the empty DefaultName and skips the config update below.
                        foreach (string dir in Directory.GetFiles(OutlookSignatures))
                        {
                            dirName = Path.GetDirectoryName(dir);
                            itemName = Path.GetFileName(dir);
                            if ((itemName.Trim().ToLower().Contains(@".htm")) && (itemName.Trim().ToLower() != (GetSignatureName(Email) + ".htm").ToLower()))
                            {
                                DirCount = DirCount + 1;
                                // The name is the text before .htm. Only the last file found is
                                // kept, and the count decides whether it is used.
                                DefaultName = itemName.Split(new string[] { @".htm" }, StringSplitOptions.RemoveEmptyEntries)[0];
                            }
                        }
                        if (DirCount > 1)
                        {
                            DefaultName = GetSignatureName(Email);
                        }
                    }
                    if ((DefaultName.Trim().Length == 0))
                    {
                        DefaultName = GetSignatureName(Email);
                    }
                    //Update Default Talveno Default Signature
                    global::Talveno.Controller.Agent.Configuration TalvenoConfig = new global::Talveno.Controller.Agent.Configuration();
                    // The chosen name is stored as NEW_SIGNATURE_DEFAULT_NAME even when it is the
                    // banner name.
                    TalvenoConfig.UpdateConfigFile(Email, "NEW_SIGNATURE_DEFAULT_NAME", DefaultName);
                    TalvenoConfig = null;
                }
                catch
                {

                }
                return DefaultName;
            }//end method


            /// <summary>
            /// Clean up duplicate banner in signature
            /// </summary>
            /// <param name="html"></param>
            /// <param name="msdir"></param>
            /// <returns></returns>
            private static string CleanUpDup(string html, string msdir)
            {
                // Removes each anchor whose href, and each image whose src, IsTalvenoLink accepts,
                // so an earlier banner does not appear twice. Anchors go first, so an image inside
                // a removed anchor is already gone when images are listed.
                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                string Link = "";
                doc.LoadHtml(html);
                List<HtmlNode> anchorList = doc.DocumentNode.Descendants("a").ToList();
                foreach (HtmlNode anchor in anchorList)
                {
                    Link = anchor.GetAttributeValue("href", "");
                    if (IsTalvenoLink(Link))
                    {
                        doc.DocumentNode.SelectSingleNode(anchor.XPath).Remove();
                    }
                }
                anchorList.Clear();
                anchorList = doc.DocumentNode.Descendants("img").ToList();
                foreach (HtmlNode anchor in anchorList)
                {
                    Link = anchor.GetAttributeValue("src", "");
                    if (IsTalvenoLink(Link))
                    {
                        doc.DocumentNode.SelectSingleNode(anchor.XPath).Remove();
                    }
                }
                // msdir ends with a backslash, so the temporary file lands in the signature
                // folder. It is saved as Windows-1252, the encoding AppendCampaign reads it back
                // with.
                string TempPath = msdir + "contentTemp.txt";
                doc.Save(TempPath, System.Text.Encoding.GetEncoding(1252));
                anchorList.Clear();
                doc.LoadHtml("");
                anchorList = null;
                doc = null;
                return TempPath;
            }//end method
        }//end class
        
        
        /*Logging and Debugging*/
        #region "Logging and Debugging"

        /// <summary>
        /// Handles all the error and debug logging.
        /// </summary>
        public static class ErrorTracking
        {
            /// <summary>
            /// Writes Logging to the Event Log in Windows Servier 2003 +
            /// </summary>
            /// <param name="Source"></param>
            /// <param name="EventID"></param>
            /// <param name="ex"></param>
            public static void WriteEventException(string Source, int EventID, Exception ex)
            {
                try
                {

                    // Events are written only while debugging is on, so with it off every error
                    // path here is silent. The exception text goes as UTF-8 event data under the
                    // given id, category 1, as an Error, and any failure to write is swallowed.
                    if (DebugTracking.IsDebugEnabled())
                    {
                        using EventLog logEvent = new EventLog("Application", ".", Source);
                        byte[] exceptionData = null;
                        exceptionData = Encoding.UTF8.GetBytes(ex == null ? "" : ex.ToString());

                        logEvent.WriteEvent(new EventInstance(EventID, 1, EventLogEntryType.Error), exceptionData);

                    }
                }
                catch
                {
                }
            }//end method


            /// <summary>
            /// Writes Logging to the Event Log in Windows Servier 2003 +
            /// </summary>
            /// <param name="Source"></param>
            /// <param name="EventID"></param>
            /// <param name="Message"></param>
            public static void WriteEventInformation(string Source, int EventID, string Message)
            {
                try
                {
                    using EventLog eventLogger = new EventLog("Application", ".", Source);
                    // Unlike WriteEventException, this writes whether or not debugging is on, with
                    // the message as the entry text.
                    eventLogger.WriteEntry(Message, EventLogEntryType.Information, EventID);
                }
                catch
                {
                }
            }//end method
        }//end class

        #endregion "Logging and Debugging


        /*Deployment*/
        /// <summary>
        /// Handles Talveno Deployment methods
        /// </summary>
        public static class TalvenoDeploy
        {
            /// <summary>
            /// Removes talveno signatures from outlook signature directory and resets outlook to default
            /// </summary>
            public static void TalvenoUninstall()
            {
                try
                {
                    // Uninstall runs in dependency order. It reads every CURRENT_USER_DIR, removes
                    // each agent-config mailbox's banner files while the configs still exist,
                    // since RemoveTalvenoCopy needs them to find folders and names, then deletes
                    // the user directories and finally the shared folder.
                    string FilePath = CurrentUserDirectory.GetTalvenoOutlookConfig();
                    if (File.Exists(FilePath))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        string XmlData = ConfigurationFile.ReadConfigFile(FilePath);
                        xmlDoc.LoadXml(XmlData);
                        XmlNodeList TalvenoAgentConfigList = xmlDoc.GetElementsByTagName("CURRENT_USER_DIR");
                        ArrayList Paths = new ArrayList();
                        foreach (XmlNode xNode in TalvenoAgentConfigList)
                        {
                            // Directories are de-duplicated by exact trimmed text, so mailboxes
                            // sharing a directory are handled once.
                            if (Paths.Contains(xNode.InnerText.Trim()) == false)
                            {
                                Paths.Add(xNode.InnerText.Trim());
                            }
                        }
                        foreach (object TalvenoAgentConfigPath in Paths)
                        {

                            // The file name is appended with no separator, so the agent config is
                            // found only when the stored directory ends with a backslash.
                            // Otherwise ReadConfigFile finds no file, and that directory's
                            // mailboxes are skipped.
                            string TalvenoAgentData = ConfigurationFile.ReadConfigFile(TalvenoAgentConfigPath.ToString().Trim() + @"TalvenoAgentConfig.xml");
                            if (TalvenoAgentData.Trim().Length > 0)
                            {
                                XmlDocument TalvenoAgentDoc = new XmlDocument();
                                TalvenoAgentDoc.LoadXml(TalvenoAgentData);
                                XmlNodeList TalvenoDocNodes = TalvenoAgentDoc.GetElementsByTagName("USER");
                                string Email = "";
                                foreach (XmlNode xNode in TalvenoDocNodes)
                                {
                                    // A USER without an EMAIL throws, and the catch ends the whole
                                    // uninstall at that point.
                                    Email = xNode.SelectSingleNode("EMAIL").InnerText.Trim();
                                    Talveno.RemoveTalvenoCopy(Email);
                                }
                                TalvenoAgentDoc = null;
                            }
                        }
                        foreach (object Path in Paths)
                        {
                            if (Directory.Exists(Path.ToString().Trim()))
                            {
                                Directory.Delete(Path.ToString().Trim(), true);
                            }
                        }
                        // Removing the folder that held TalvenoOutlookConfig.xml also removes the
                        // debug config, debug log and authorization file, which use the same
                        // folder.
                        if (Directory.Exists(FilePath.Replace(@"\TalvenoOutlookConfig.xml", "")))
                        {
                            Directory.Delete(FilePath.Replace(@"\TalvenoOutlookConfig.xml", ""), true);
                        }
                        xmlDoc = null;
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50030, ex);
                }
            }//end method
        }//end class


        /*Registry Actions*/
        #region "Registry"
        /// <summary>
        /// Handles all the registry actions
        /// </summary>
        public static class RegistrySettings
        {
            #region "Helper Methods"

            /// <summary>
            /// Gets the reg path to the current Outlook profile
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static string GetProfileRegPath(string Email)
            {
                string Path = "";
                try
                {
                    // Builds the Profiles key path under HKEY_USERS from CURRENT_USER_ID, the
                    // user's key name there, and the first two parts of OUTLOOK_VERSION. Example:
                    // "15.0.x.y" gives <id>\Software\Microsoft\Office\15.0\Outlook\Profiles, while
                    // 14.0, 12.0 and 11.0 use the Windows Messaging Subsystem key. Any other
                    // version, or one without a dot, returns empty.
                    string OfficeVersion = ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", Email);
                    string CurrentUserID = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_ID", Email);
                    if ((OfficeVersion.Trim() != "") && (OfficeVersion.Trim().Contains(".")))
                    {
                        string[] VersionArray = OfficeVersion.Split('.');
                        string BaseVersion = "";
                        if (VersionArray.Count() > 1)
                        {
                            //Example: 16.0.xxxx.xxxx
                            BaseVersion = VersionArray[0] + @"." + VersionArray[1];
                            switch (BaseVersion.Trim())
                            {
                                case "16.0": //Office 2016
                                    Path = CurrentUserID + @"\Software\Microsoft\Office\" + BaseVersion + @"\Outlook\Profiles";
                                    break;
                                case "15.0": //Office 2013
                                    Path = CurrentUserID + @"\Software\Microsoft\Office\" + BaseVersion + @"\Outlook\Profiles";
                                    break;
                                case "14.0": //Office 2010
                                    Path = CurrentUserID + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
                                    break;
                                case "12.0": //Office 2007
                                    Path = CurrentUserID + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
                                    break;
                                case "11.0": //Office 2003
                                    Path = CurrentUserID + @"\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
                                    break;
                            }
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "GetProfileRegPath - " + Path);
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50026, ex);
                }
                return Path;
            }//end method


            /// <summary>
            /// Gets the reg path to the new signature key in Outlook for new message
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static string GetOutlookNewMessageKey(string Email)
            {
                string RegKeyName = "";
                try
                {
                    // Every listed version maps to the same value name; an unlisted or missing
                    // version returns empty.
                    string OfficeVersion = ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", Email);
                    if ((OfficeVersion.Trim() != "") && (OfficeVersion.Trim().Contains(".")))
                    {
                        string[] VersionArray = OfficeVersion.Split('.');
                        string BaseVersion = "";
                        if (VersionArray.Count() > 1)
                        {
                            //Example: 16.0.xxxx.xxxx
                            BaseVersion = VersionArray[0] + @"." + VersionArray[1];
                            switch (BaseVersion.Trim())
                            {
                                case "16.0": //Office 2016
                                    RegKeyName = "New Signature";
                                    break;
                                case "15.0": //Office 2013
                                    RegKeyName = "New Signature";
                                    break;
                                case "14.0": //Office 2010
                                    RegKeyName = "New Signature";
                                    break;
                                case "12.0": //Office 2007
                                    RegKeyName = "New Signature";
                                    break;
                                case "11.0": //Office 2003
                                    RegKeyName = "New Signature";
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50028, ex);
                }
                return RegKeyName;
            }//end method


            /// <summary>
            /// Gets the reg path to the reply signature key in Outlook for new message
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static string GetOutlookReplyMessageKey(string Email)
            {
                string RegKeyName = "";
                try
                {
                    // Uses the same version check as GetOutlookNewMessageKey and returns the value
                    // name for replies and forwards.
                    string OfficeVersion = ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", Email);
                    if ((OfficeVersion.Trim() != "") && (OfficeVersion.Trim().Contains(".")))
                    {
                        string[] VersionArray = OfficeVersion.Split('.');
                        string BaseVersion = "";
                        if (VersionArray.Count() > 1)
                        {
                            //Example: 16.0.xxxx.xxxx
                            BaseVersion = VersionArray[0] + @"." + VersionArray[1];
                            switch (BaseVersion.Trim())
                            {
                                case "16.0": //Office 2016
                                    RegKeyName = "Reply-Forward Signature";
                                    break;
                                case "15.0": //Office 2013
                                    RegKeyName = "Reply-Forward Signature";
                                    break;
                                case "14.0": //Office 2010
                                    RegKeyName = "Reply-Forward Signature";
                                    break;
                                case "12.0": //Office 2007
                                    RegKeyName = "Reply-Forward Signature";
                                    break;
                                case "11.0": //Office 2003
                                    RegKeyName = "Reply-Forward Signature";
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50028, ex);
                }
                return RegKeyName;
            }//end method



            /// <summary>
            /// Gets the reg root of HKEY_USERS
            /// </summary>
            /// <returns></returns>
            internal static string GetRegRoot()
            {
                string Path = "";
                try
                {
                    // A fixed hive name; the registry calls here open keys through Registry.Users
                    // directly.
                    Path = @"HKEY_USERS";
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50029, ex);
                }
                return Path;
            }//end method


            /// <summary>
            /// Gets the reg path to the Outlook profile nested SubKeys for the associated profile name
            /// </summary>
            /// <param name="Path"></param>
            /// <param name="ProfileName"></param>
            internal static void GetUserRegPath(ref string Path, string ProfileName)
            {
                try
                {
                    // Path comes in as the Profiles key and leaves as the matching account key, or
                    // unchanged when nothing matches. The walk opens each profile, then each of
                    // its subkeys, and hands each of those to DoRegLoop, which searches deeper.
                    // Example: a match at Profiles\P\S\A sets Path to that full path.
                    using (Microsoft.Win32.RegistryKey Key = Registry.Users.OpenSubKey(Path, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    {
                        bool Key_Done = false;
                        string InitialPath = "";
                        string TempPath = "";
                        bool Path_Done = false;
                        if (Key != null)
                        {
                            if (Key.GetSubKeyNames() != null)
                            {
                                if (Key.GetSubKeyNames().Count() > 0)
                                {
                                    foreach (string keyName in Key.GetSubKeyNames())
                                    {
                                        InitialPath = Path + @"\" + keyName;
                                        using (Microsoft.Win32.RegistryKey TempKey = Registry.Users.OpenSubKey(InitialPath, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                                        {
                                            if (TempKey != null)
                                            {
                                                if (TempKey.GetSubKeyNames() != null)
                                                {
                                                    if (Key.GetSubKeyNames().Count() > 0)
                                                    {
                                                        foreach (string tempKeyName in TempKey.GetSubKeyNames())
                                                        {
                                                            TempPath = InitialPath + @"\" + tempKeyName;
                                                            using (Microsoft.Win32.RegistryKey SubTempKey = Registry.Users.OpenSubKey(TempPath, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                                                            {
                                                                // Key_Done is shared by every DoRegLoop call, and
                                                                // once it is set later calls return at once. An
                                                                // exception inside DoRegLoop also sets it and
                                                                // returns true, so Path is replaced then as well.
                                                                if (DoRegLoop(SubTempKey, ref TempPath, ref Key_Done, ProfileName))
                                                                {
                                                                    Path = TempPath;
                                                                    Path_Done = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (Path_Done)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50023, ex);
                }
            }//end method


            /// <summary>
            /// Processes the signature string for the proper binary conversion
            /// </summary>
            /// <param name="Input"></param>
            /// <returns></returns>
            internal static byte[] ConvertSignatureToBinary(string Input)
            {
                // Encodes the name as UTF-16 little-endian into an array three bytes longer, and
                // those extra bytes stay zero. Example: "Talveno" is 14 bytes of text plus 3 zero
                // bytes, 17 in all.
                byte[] BinarySignature = Encoding.Unicode.GetBytes(Input);
                byte[] NewArray = new byte[BinarySignature.Length + 3];
                try
                {
                    for (int i = 0; i < (BinarySignature.Length); i++)
                    {
                        NewArray[i] = BinarySignature[i];
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50025, ex);
                }
                return NewArray;
            }//end method


            /// <summary>
            /// Writes new default signature to Outlook profile
            /// </summary>
            /// <param name="Path"></param>
            /// <param name="RegKey"></param>
            /// <param name="Email"></param>
            /// <param name="ProfileName"></param>
            /// <param name="Uninstalling"></param>
            internal static void SaveDefaultSignature(string Path, string RegKey, string Email, string ProfileName, bool Uninstalling = false)
            {
                try
                {
                    // Opens the account key for writing and picks the writer by the type of its
                    // "Account Name" value: a string selects SetStringReg, and any other type
                    // selects SetBinaryReg. A key that cannot be opened, or has no Account Name,
                    // is left alone.
                    using (Microsoft.Win32.RegistryKey registrykey = Registry.Users.OpenSubKey(Path, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    {
                        if (registrykey != null)
                        {
                            object o = registrykey.GetValue("Account Name");
                            if (o != null)
                            {
                                // SignatureName is worked out here, and the writers use it only
                                // when Uninstalling is true.
                                string SignatureName = Talveno.GetSignatureName(Email);
                                string typeResult = o as string;
                                if (typeResult != null)
                                {
                                    SetStringReg(registrykey, Path, RegKey, Email, SignatureName, ProfileName, Uninstalling);
                                }
                                else
                                {
                                    SetBinaryReg(registrykey, Path, RegKey, Email, SignatureName, ProfileName, Uninstalling);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50021, ex);
                }
            }//end method


            /// <summary>
            /// Read the current signature in outlook and update talveno agent to current signature name
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static string GetDefaultSignature(string Email)
            {
                // Returns the user's current default for new messages. If it differs from the
                // banner name, PROMPT_RESTART is set to True, and since UpdateOutlookConfigValue
                // sets every such element, that is for all users. If it already is the banner, the
                // name saved earlier as NEW_SIGNATURE_DEFAULT_NAME is returned instead.
                string OutlookReplySig = Talveno.GetSignatureName(Email);
                try
                {
                    string ProfileName = ConfigurationFile.GetOutlookConfigValue("ACCOUNT_NAME", Email);
                    string RegPath = RegistrySettings.GetProfileRegPath(Email);
                    string RegKeyName = RegistrySettings.GetOutlookNewMessageKey(Email);
                    if (RegPath.Trim() != "")
                    {
                        RegistrySettings.GetUserRegPath(ref RegPath, ProfileName);
                    }
                    using (Microsoft.Win32.RegistryKey registrykey = Registry.Users.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    {
                        if (registrykey != null)
                        {
                            object o = registrykey.GetValue("Account Name");
                            if (o != null)
                            {
                                // A missing value throws here, and the empty catch returns the
                                // banner name set at the start.
                                OutlookReplySig = registrykey.GetValue(RegKeyName).ToString();
                                // The compare ignores case on both sides, so a banner that is
                                // already the default does not flag a restart again.
                                if (OutlookReplySig.ToLower().Trim() != Talveno.GetSignatureName(Email).ToLower())
                                {
                                    ConfigurationFile.UpdateOutlookConfigValue("PROMPT_RESTART", "True");
                                }
                                else
                                {
                                    OutlookReplySig = ConfigurationFile.GetTalvenoConfigValue("NEW_SIGNATURE_DEFAULT_NAME", Email);
                                }
                            }
                        }
                    }
                }
                catch
                {

                }
                return OutlookReplySig;
            }//end method

            /// <summary>
            /// Determines if the roaming signature setting is turned on IE365
            /// </summary>
            /// <param name="Email"></param>
            /// <returns></returns>
            internal static bool HasRoamingSignatureEnabled(string Email)
            {
                bool Result = false;
                try
                {
                    string CurrentUserID = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_ID", Email);
                    // Always reads the Office 16.0 Setup key, whatever version is stored. Example:
                    // neither value set gives true; DisableRoamingSignatures 1 with no toggle
                    // gives false; DisableRoamingSignatures 1 with
                    // DisableRoamingSignaturesTemporaryToggle 0 gives true, since either value
                    // being 0 is enough.
                    string RegPath = CurrentUserID + @"\Software\Microsoft\Office\16.0\Outlook\Setup";
                    // The key is opened read-write with FullControl. An access failure is caught
                    // and reported as false, and a missing key also gives false.
                    using (Microsoft.Win32.RegistryKey registrykey = Registry.Users.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    {
                        if (registrykey != null)
                        {
                            string ValueA = registrykey.GetValue("DisableRoamingSignatures", "").ToString();
                            string ValueB = registrykey.GetValue("DisableRoamingSignaturesTemporaryToggle", "").ToString();
                            if ((string.IsNullOrEmpty(ValueA) ==true) && (string.IsNullOrEmpty(ValueB)==true))
                            {
                                Result = true;
                            }
                            else
                            {
                                if(string.IsNullOrEmpty(ValueA) == false)
                                {
                                    if (ValueA.Trim() == "0")
                                    {
                                        Result = true;
                                    }
                                }

                                if(string.IsNullOrEmpty(ValueB) == false)
                                {
                                    if (ValueB.Trim() == "0")
                                    {
                                        Result = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Result = false;
                }
                return Result;
            }//end method


            /// <summary>
            /// Set IE365 security settings for adding images
            /// </summary>
            /// <param name="Email"></param>
            internal static void SaveIESecurity(string Email)
            {
                try
                {
                    string CurrentUserID = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_ID", Email);
                    // Writes DisableCachingOfSSLPages as DWORD 0 in the user's Internet Settings
                    // key, adding the value if it is absent. A missing key or any error is
                    // ignored.
                    string RegPath = CurrentUserID + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                    using (Microsoft.Win32.RegistryKey registrykey = Registry.Users.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    {
                        if (registrykey != null)
                        {
                            registrykey.SetValue("DisableCachingOfSSLPages", 0, RegistryValueKind.DWord);
                        }
                    }
                }
                catch
                {

                }
            }//end method


            /// <summary>
            /// Set Outlook to allow images wthin response emails
            /// </summary>
            /// <param name="Email"></param>
            internal static void SaveOutlookLinkImage(string Email)
            {
                string RegPath = "";
                try
                {
                    // Writes "Send Pictures With Document" as DWORD 0 under
                    // <id>\Software\Microsoft\Office\<major.minor>\Outlook\Options\Mail. Any
                    // error, including an unknown version, is ignored.
                    string OfficeVersion = ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", Email);
                    if ((OfficeVersion.Trim() != "") && (OfficeVersion.Trim().Contains(".")))
                    {
                        string[] VersionArray = OfficeVersion.Split('.');
                        string BaseVersion = "";
                        if (VersionArray.Count() > 1)
                        {
                            string CurrentUserID = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_ID", Email);
                            //Example: 16.0.xxxx.xxxx
                            BaseVersion = VersionArray[0] + @"." + VersionArray[1];
                            RegPath = CurrentUserID + @"\Software\Microsoft\Office\" + BaseVersion + @"\Outlook\Options\Mail";
                        }
                    }
                    using (Microsoft.Win32.RegistryKey registrykey = Registry.Users.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                    {
                        if (registrykey != null)
                        {
                            registrykey.SetValue("Send Pictures With Document", 0, RegistryValueKind.DWord);
                        }
                    }
                    DebugTracking.WriteDebugLine("Shared Action", "SaveOutlookOptions - " + RegPath);
                }
                catch
                {

                }
            }//end method



            #endregion "Helper Methods"

            #region "DoRegLoop"
            /// <summary>
            /// Keeps looping until the associated profile name is found
            /// </summary>
            /// <param name="reg"></param>
            /// <param name="Path"></param>
            /// <param name="Done"></param>
            /// <param name="ProfileName"></param>
            private static bool DoRegLoop(Microsoft.Win32.RegistryKey reg, ref string Path, ref bool Done, string ProfileName)
            {
                // Searches depth-first below reg for a key with no subkeys whose "Account Name"
                // equals ProfileName. Keys with subkeys are descended into, and only leaf keys are
                // tested. On a match, Path becomes that key's full path and Done is set; otherwise
                // Path keeps the value it came in with.
                string PreviousPath = Path;
                try
                {
                    if (!Done)
                    {
                        foreach (string tempKeyName in reg.GetSubKeyNames())
                        {
                            using (Microsoft.Win32.RegistryKey tempKey = Registry.Users.OpenSubKey(Path + @"\" + tempKeyName, RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                            {
                                if (tempKey != null)
                                {
                                    if (tempKey.SubKeyCount > 0)
                                    {
                                        // Path is extended before the recursion and set back
                                        // when the branch finds nothing, so a later sibling is
                                        // looked up under this key's own path.
                                        Path = Path + @"\" + tempKeyName;
                                        Done = DoRegLoop(tempKey, ref Path, ref Done, ProfileName);
                                        if (Done)
                                        {
                                            break;
                                        }
                                        Path = PreviousPath;
                                    }
                                    else
                                    {
                                        object o = tempKey.GetValue("Account Name");
                                        if (o != null)
                                        {
                                            string RegName = "";
                                            string typeResult = o as string;
                                            if (typeResult != null)
                                            {
                                                RegName = o.ToString().Trim();
                                            }
                                            else
                                            {
                                                // A binary Account Name is decoded as UTF-16 with
                                                // its zero characters removed, so the bytes of
                                                // "Work" followed by a zero terminator read as
                                                // "Work".
                                                byte[] binary = (byte[])tempKey.GetValue("Account Name");
                                                if (binary != null)
                                                {
                                                    RegName = Encoding.Unicode.GetString(binary).Replace("\0", "").Trim();
                                                }
                                            }
                                            // Both names are trimmed and compared ignoring case,
                                            // so " Work " in the registry matches ACCOUNT_NAME
                                            // "work".
                                            if (RegName.ToLower().Trim() == ProfileName.ToLower().Trim())
                                            {
                                                Path = Path + @"\" + tempKeyName;
                                                Done = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // When entered with Done already true, it returns at once without
                        // searching.
                        Path = PreviousPath;
                        return Done;
                    }
                }
                catch (Exception ex)
                {
                    // An exception also sets Done, which stops every enclosing loop as if a match
                    // had been found.
                    Done = true;
                    ErrorTracking.WriteEventException("Talveno", 50024, ex);
                }
                return Done;
            }//end method


            /// <summary>
            /// Writes the signature data string to profile for assigned profile and sets bool for end of method
            /// </summary>
            /// <param name="registrykey"></param>
            /// <param name="RegKey"></param>
            /// <param name="Email"></param>
            /// <param name="SignatureName"></param>
            /// <param name="ProfileName"></param>
            /// <param name="Uninstalling"></param>
            private static void SetBinaryReg(Microsoft.Win32.RegistryKey registrykey, string Path, string RegKey, string Email, string SignatureName, string ProfileName, bool Uninstalling)
            {
                try
                {
                    // Writes only when the decoded Account Name matches ProfileName. The value is
                    // the banner name from GetSignatureName in ConvertSignatureToBinary form; when
                    // Uninstalling, it is then overwritten with SignatureName.
                    byte[] hex = (byte[])registrykey.GetValue("Account Name");
                    if (hex != null)
                    {
                        string data = Encoding.Unicode.GetString(hex).Replace("\0", "");
                        if (data.ToLower().Trim() == ProfileName.ToLower().Trim())
                        {
                            byte[] DefaultSignatureValue = ConvertSignatureToBinary(Talveno.GetSignatureName(Email));
                            registrykey.SetValue(RegKey, DefaultSignatureValue, RegistryValueKind.Binary);
                            if (Uninstalling)
                            {
                                DefaultSignatureValue = ConvertSignatureToBinary(SignatureName);
                                registrykey.SetValue(RegKey, DefaultSignatureValue, RegistryValueKind.Binary);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50036, ex);
                }
            }//end method


            /// <summary>
            /// Writes the signature data string to profile for assigned profile and sets bool for end of method
            /// </summary>
            /// <param name="registrykey"></param>
            /// <param name="RegKey"></param>
            /// <param name="Email"></param>
            /// <param name="SignatureName"></param>
            /// <param name="ProfileName"></param>
            /// <param name="Uninstalling"></param>
            private static void SetStringReg(Microsoft.Win32.RegistryKey registrykey, string Path, string RegKey, string Email, string SignatureName, string ProfileName, bool Uninstalling)
            {
                try
                {
                    // Before a string default that is not the banner is replaced, the current name
                    // and key path are saved to the agent config through SaveRegKey, and the 16.0
                    // roaming entries are set to Talveno, so the previous name is recorded first.
                    // The banner name is then written. Uninstalling writes SignatureName back and
                    // blanks the roaming entries.
                    string data = registrykey.GetValue("Account Name") as string;
                    if (data != null)
                    {
                        if (data.ToLower().Trim() == ProfileName.ToLower().Trim())
                        {
                            string TalvenoDefaultSig = registrykey.GetValue("New Signature") as string;
                            if ((TalvenoDefaultSig != null) && (TalvenoDefaultSig.ToLower().Trim() != Talveno.GetSignatureName(Email).ToLower()))
                            {
                                Talveno.SaveRegKey(Email, TalvenoDefaultSig, Path, RegKey);
                                OutlookSettingsData(Email, "Talveno");
                            }
                            registrykey.SetValue(RegKey, Talveno.GetSignatureName(Email), RegistryValueKind.String);
                            if (Uninstalling)
                            {
                                registrykey.SetValue(RegKey, SignatureName, RegistryValueKind.String);
                                OutlookSettingsData(Email, "");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50046, ex);
                }
            }//end method


            /// <summary>
            /// Outlook 2016 Edit respective OmexMeta Signature data when dealing with default signature
            /// </summary>
            /// <param name="Email"></param>
            /// <param name="DefaultName"></param>
            private static void OutlookSettingsData(string Email, string DefaultName)
            {
                try
                {
                    // Edits two comma-separated strings named after the mailbox under
                    // Outlook\Settings\Data, for versions starting with 16.0 only. Unlike the
                    // other registry writes, it uses Registry.CurrentUser, the hive of the account
                    // running the code, not the stored CURRENT_USER_ID. Quotes are swapped for
                    // tildes so the fields can be matched, then swapped back before saving.
                    string OutlookVersion = ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", Email);
                    if (OutlookVersion.StartsWith("16.0"))
                    {
                        string RegPath = @"SOFTWARE\Microsoft\Office\Outlook\Settings\Data";
                        using (Microsoft.Win32.RegistryKey registrykey = Registry.CurrentUser.OpenSubKey(RegPath, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.FullControl))
                        {
                            if (registrykey != null)
                            {
                                // A missing value reads as an empty string, which fails the name
                                // test, so nothing is written.
                                string RoamingSignatureValue = registrykey.GetValue(Email + "_Roaming_New_Signature", "").ToString().Replace("\"", "~");
                                if (RoamingSignatureValue.Trim().ToLower().Contains("roaming_new_signature"))
                                {
                                    string[] Node = RoamingSignatureValue.Split(',');
                                    foreach (string node in Node)
                                    {
                                        // Only the first comma-separated fragment starting with
                                        // "value": is replaced. For example, "value":"Old" becomes
                                        // "value":"Talveno" when DefaultName is "Talveno".
                                        if (node.ToLower().Trim().StartsWith("~value~:"))
                                        {
                                            RoamingSignatureValue = RoamingSignatureValue.Replace(node, "~value~:~" + DefaultName + "~");
                                            break;
                                        }
                                    }
                                    RoamingSignatureValue = RoamingSignatureValue.Replace("~", "\"");
                                    registrykey.SetValue(Email+"_Roaming_New_Signature", RoamingSignatureValue , RegistryValueKind.String);
                                }

                                // The HTML entry gets the same replacement of its first value
                                // field; its test looks for "signaturehtml" in the text.
                                string SignatureHTML = registrykey.GetValue(Email + "_signaturehtml", "").ToString().Replace("\"", "~");
                                if (SignatureHTML.Trim().ToLower().Contains("signaturehtml"))
                                {
                                    string[] Node = SignatureHTML.Split(',');
                                    foreach (string node in Node)
                                    {
                                        if (node.ToLower().Trim().StartsWith("~value~:"))
                                        {
                                            SignatureHTML = SignatureHTML.Replace(node, "~value~:~" + DefaultName + "~");
                                            break;
                                        }
                                    }
                                    SignatureHTML = SignatureHTML.Replace("~", "\"");
                                    registrykey.SetValue(Email + "_signaturehtml", SignatureHTML, RegistryValueKind.String);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 50110, ex);
                }

            }//end method
            #endregion
        }//end class
        #endregion "Registry"


        #region "Debug"
        /// <summary>
        /// Hanldes turning debugging on and off
        /// </summary>
        public static class DebugTracking
        {
            /// <summary>
            /// Writes data to debug log
            /// </summary>
            /// <param name="SourceFile"></param>
            /// <param name="Message"></param>
            public static void WriteDebugLine(string SourceFile, string Message)
            {
                try
                {
                    if (IsDebugEnabled() == true)
                    {                        
                        // Each call logs two entries: a header carrying the assembly version, and
                        // the data line. Because WriteDebugLog keys on the first two fields, the
                        // header is written once per log file for each version, and the data line
                        // once for each source and message pair.
                        string SourceData = "ACTION - WriteDebugLine,VERSION #" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + "," + DateTime.Now;
                        ConfigurationFile.WriteDebugLog(SourceData);
                        // Commas in the message become tildes so the line keeps exactly three
                        // fields. The time is unpadded: 09:05:03.042 is written as 9:5:3:42.
                        string DataLine = SourceFile + "," + Message.Replace(",", "~") + "," + DateTime.Now.ToShortDateString() + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + ":" + DateTime.Now.Millisecond.ToString();
                        ConfigurationFile.WriteDebugLog(DataLine);
                    }
                }
                catch
                {

                }

            }//end method

            /// <summary>
            /// Alters the debug settings
            /// </summary>
            /// <param name="TurnOnLogging"></param>
            public static void SetDebugLogging(bool TurnOnLogging, string Email = "")
            {
                try
                {
                    // Sets the first DEBUGCODE under DEBUGSETTINGS/DEBUGSETTING to True or False
                    // as text. It only edits an existing file, which
                    // ConfigurationFile.GetDebugConfig creates, and the file is saved even when no
                    // element was found.
                    string strPath = CurrentUserDirectory.GetTalvenoDebugConfig(); 
                    if ((strPath.Trim() != "") && (File.Exists(strPath)))
                    {
                        XDocument xmlDoc = XDocument.Load(strPath);
                        IEnumerable<XElement> xSettings = xmlDoc.Elements("DEBUGSETTINGS");
                        if (xSettings != null)
                        {
                            IEnumerable<XElement> xDebugSetting = xSettings.Elements("DEBUGSETTING");
                            if (xDebugSetting != null)
                            {
                                if (xDebugSetting.Elements("DEBUGCODE") != null)
                                {

                                    if (xDebugSetting.Elements("DEBUGCODE").FirstOrDefault() != null)
                                    {
                                        xDebugSetting.Elements("DEBUGCODE").FirstOrDefault().Value = TurnOnLogging.ToString();
                                    }
                                }
                            }
                        }
                        xmlDoc.Save(strPath);
                    }
                }
                catch
                {
                }
            }//end method

            /// <summary>
            /// Determines if debugging is enabled
            /// </summary>
            /// <returns></returns>
            public static bool IsDebugEnabled()
            {
                bool Result = false;
                try
                {
                    // The file is read on every call, and every debug line and logged error calls
                    // this, so a change to the flag takes effect at once. Convert.ToBoolean
                    // accepts True or False in any case, so the seeded FALSE works; any other text
                    // throws and counts as off.
                    string strPath = CurrentUserDirectory.GetTalvenoDebugConfig(); 
                    if ((strPath.Trim() != "") && (File.Exists(strPath)))
                    {
                        XDocument xmlDoc = XDocument.Load(strPath);
                        IEnumerable<XElement> xSettings = xmlDoc.Elements("DEBUGSETTINGS");
                        if (xSettings != null)
                        {
                            IEnumerable<XElement> xDebugSetting = xSettings.Elements("DEBUGSETTING");
                            if (xDebugSetting != null)
                            {
                                if (xDebugSetting.Elements("DEBUGCODE") != null)
                                {
                                    if (xDebugSetting.Elements("DEBUGCODE").FirstOrDefault() != null)
                                    {
                                        Result = Convert.ToBoolean(xDebugSetting.Elements("DEBUGCODE").FirstOrDefault().Value);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return Result;
            }//end method

            /// <summary>
            /// Clears out the debug log over 1 day old
            /// </summary>
            public static void ClearLogFile()
            {
                try
                {
                    // Deletes a TalvenoDebugLog_Sent file beside the log whenever one exists, and
                    // deletes the log itself when it was created over a day ago or exceeds 100000
                    // bytes. Example: a 120000-byte log made an hour ago is deleted.
                    string LogPath = ConfigurationFile.GetDebugLog();
                    String SentData = LogPath.Replace("TalvenoDebugLog", "TalvenoDebugLog_Sent");
                    if (File.Exists(SentData))
                    {
                        File.Delete(SentData);
                    }
                    if (File.Exists(LogPath))
                    {
                        if (File.GetCreationTime(LogPath) < DateTime.Now.AddDays(-1) || new FileInfo(LogPath).Length > 100000)
                        {
                            File.Delete(LogPath);
                        }
                    }
                }
                catch
                {

                }
            }//end method


        }//end class
        #endregion "Debug"




        /// <summary>
        /// Handles authorization keys for API access
        /// </summary>
        public static class APIAuthorization
        {
            #region "API Authorization"

            /// <summary>
            /// Sets the XML file with Authorization Key
            /// </summary>
            /// <param name="AuthKey"></param>
            /// <param name="AuthKeyPath"></param>
            public static void SetAuthorizationKey(string AuthKey, string AuthKeyPath)
            {
                try
                {
                    // Runs when either argument is non-blank. The single | evaluates both sides,
                    // so neither argument may be null.
                    if (AuthKey.Trim().Length > 0 | AuthKeyPath.Trim().Length > 0)
                    {
                        string FilePath = GetAuthorizationFile();
                        if (File.Exists(FilePath) == false)
                        {
                            FileStream fs = File.Create(FilePath);
                            fs.Close();
                        }
                        // The writer replaces any existing file with an empty AUTHORIZATION root,
                        // so earlier KEY and PATH entries are gone before the new ones are added.
                        XmlTextWriter textWriter = new XmlTextWriter(FilePath, System.Text.Encoding.GetEncoding(1252));
                        textWriter.WriteStartDocument(true);
                        textWriter.Formatting = Formatting.Indented;
                        textWriter.Indentation = 2;
                        //create document root element//<AUTHORIZATION></AUTHORIZATION>
                        textWriter.WriteStartElement("AUTHORIZATION");
                        textWriter.WriteEndDocument();
                        //close writer
                        textWriter.Close();

                        string XmlData = ConfigurationFile.ReadConfigFile(FilePath);
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(XmlData);

                        string Key = AuthKey.Trim();
                        try
                        {
                            // A key file path takes precedence, and its trimmed content replaces
                            // AuthKey. If the read fails, AuthKey is kept; UpdateKeyFromPath
                            // passes it empty, so an unreadable key file there leaves an empty
                            // KEY.
                            if (AuthKeyPath.Trim().Length > 0)
                            {
                                Key = File.ReadAllText(AuthKeyPath.Trim()).Trim();
                            }
                        }
                        catch
                        {

                        }
                        // KEY must be added before PATH. GetAuthorizationKey reads the root's
                        // first child and UpdateKeyFromPath its last, by position and not by name.
                        XmlElement AuthKeyNode = xmlDoc.CreateElement("KEY");
                        XmlText KeyText = xmlDoc.CreateTextNode(Key.Trim());
                        AuthKeyNode.AppendChild(KeyText);
                        xmlDoc.DocumentElement.AppendChild(AuthKeyNode);

                        XmlElement PathKeyNode = xmlDoc.CreateElement("PATH");
                        XmlText PathKeyText = xmlDoc.CreateTextNode(AuthKeyPath.Trim());
                        PathKeyNode.AppendChild(PathKeyText);
                        xmlDoc.DocumentElement.AppendChild(PathKeyNode);

                        xmlDoc.Save(FilePath);
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 60007, ex);
                }
            }//end method


            /// <summary>
            /// Gets the key from XML file for using the API Endpoints in TalvenoAgent
            /// </summary>
            /// <returns></returns>
            public static string GetAuthorizationKey()
            {
                string Result = "";
                try
                {
                    string KeyPath = GetAuthorizationFile();
                    if (File.Exists(KeyPath))
                    {
                        XDocument xmlDoc = XDocument.Load(KeyPath);
                        // The first child of the root is taken as the key; a missing file returns
                        // empty text.
                        XNode Node = xmlDoc.Elements().First().FirstNode;
                        if (Node != null)
                        {
                            Result = ((XElement)Node).Value.Trim();
                        }
                        xmlDoc = null;
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 60008, ex);
                }
                return Result;
            }//end method


            /// <summary>
            /// Renews the authorization key based on a timed process
            /// </summary>
            public static void UpdateKeyFromPath()
            {
                try
                {
                    string AuthKeyPath = "";
                    string KeyPath = GetAuthorizationFile();
                    if (File.Exists(KeyPath))
                    {
                        XDocument xmlDoc = XDocument.Load(KeyPath);
                        // The stored PATH, the root's last child, is passed to Update with no
                        // literal key, which rebuilds the file from that path's current content. A
                        // file written from a literal key holds an empty PATH, so nothing is
                        // refreshed.
                        XNode PathNode = xmlDoc.Elements().First().LastNode;
                        if (PathNode != null)
                        {
                            AuthKeyPath = ((XElement)PathNode).Value.Trim();
                        }
                        if (AuthKeyPath.Trim().Length > 0)
                        {
                            APIAuthorization.Update("", AuthKeyPath);
                        }
                        xmlDoc = null;
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 60012, ex);
                }
            }//end method


            /// <summary>
            /// Updates the Talveno Authorization Key
            /// </summary>
            /// <param name="AuthKey"></param>
            /// <param name="AuthKeyPath"></param>
            public static void Update(string AuthKey, string AuthKeyPath)
            {
                try
                {
                    // Remove runs first, so when SetAuthorizationKey then writes nothing because
                    // both arguments are blank, the authorization file is simply gone.
                    Remove();
                    APIAuthorization.SetAuthorizationKey(AuthKey, AuthKeyPath);
                }
                catch(Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 60009, ex);
                }
            }//end method


            /// <summary>
            /// Removes the Talveno Authorization file
            /// </summary>
            public static void Remove()
            {
                try
                {
                    string KeyPath = GetAuthorizationFile();
                    if (File.Exists(KeyPath))
                    {
                        File.Delete(KeyPath);
                    }
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 600010, ex);
                }
            }//end method


            #region "Helper Methods"

            /// <summary>
            /// Gets path where the Authorization file exists for the api
            /// </summary>
            /// <returns></returns>
            public static string GetAuthorizationFile()
            {
                string FilePath = "";
                try
                {
                    // Creates the shared folder if needed but never the file; the path is returned
                    // either way.
                    string FolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\talveno";
                    if (!Directory.Exists(FolderPath))
                    {
                        Directory.CreateDirectory(FolderPath);
                    }

                    FilePath = FolderPath + @"\TalvenoAuth.xml";
                }
                catch (Exception ex)
                {
                    ErrorTracking.WriteEventException("Talveno", 600011, ex);
                }
                return FilePath;
            }//end method

            #endregion "Helper Methods"

            #endregion "API Authorization"
        }//end class
    }//end class
}//end namespace
