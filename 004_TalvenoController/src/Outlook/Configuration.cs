/*
 * Registers a mail profile address in the shared profile config and then sets up the agent side
 * for it. Save first asks Signature.IsTalvenoSignature whether the service knows the address, and
 * tries the profile name when it does not. It then adds or marks the USER node (UpdateConfigFile,
 * UpdateCurrentProfile) and hands the address to Signature.SetTalvenoSignature. A true
 * PROMPT_RESTART turns the result into "PROMPT" once and is then cleared. CURRENT_PROFILE is set
 * to True when a profile is saved and to False by OutLookClose.
 */
using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Security.Principal;
using Talveno.Controller.Agent;
using static Talveno.Controller.Shared.Action;

namespace Talveno.Controller.Outlook
{
    public class Configuration
    {
        /// <summary>
        /// Addresses already in the profile config; Save loads them just before UpdateConfigFile
        /// decides whether to add a node.
        /// </summary>
        private ArrayList _Users = new ArrayList();
        private string _ProfileName = "";
        private string _Email = "";
        private string _OutlookVersion = "";
        /// <summary>
        /// Buffered 'Caller|Message' entries that Save writes at its end.
        /// </summary>
        private ArrayList _Logs = new ArrayList();

        /// <summary>
        /// Returns "SUCCESS", "FAILED" or "PROMPT". Example: if the service does not know Email but
        /// knows ProfileName, Email is replaced by ProfileName for everything after, including the
        /// agent setup and the PROMPT_RESTART lookup.
        /// </summary>
        public string Save(string ProfileName, string Email, string OutlookVersion, string TalvenoAppVersion)
        {
            string Result = "FAILED";

            try
            {   
                Signature s = new Signature();

                //Check if Email is a talveno email.
                _Logs.Add("Save|CHECK IF TALVENO EMAIL " + Email);
                bool success = s.IsTalvenoSignature(Email);
                if (!success)
                {
                    success = s.IsTalvenoSignature(ProfileName);
                    if (success)
                    { 
                        Email = ProfileName;
                    }
                }
                //End check

                
                if (success)
                {
                    _Logs.Add("Save|SUCCESS TALVENO EMAIL " + Email);
                    // All three values must be non-empty after trimming; otherwise the result
                    // stays "FAILED" and nothing is written.
                    if (ProfileName.Trim().Length > 0 && Email.Trim().Length > 0 && OutlookVersion.Trim().Length > 0)
                    { 
                        _ProfileName = ProfileName.Trim();
                        _Email = Email.Trim();
                        _OutlookVersion = OutlookVersion.Trim();

                        _Users = ConfigurationFile.GetUsersFromTalvenoOutlookConfig();

                        UpdateConfigFile();

                        // Save Agent Config
                        Signature agentSignature = new Signature();
                        agentSignature.SetTalvenoSignature(Email, false, TalvenoAppVersion);
                        agentSignature = null;

                        Result = "SUCCESS";
                    }
                }
                else
                {
                    _Logs.Add("Save|FAILED TALVENO EMAIL " + Email);
                }


                // This is read even when the check failed. Convert.ToBoolean returns false for
                // null and throws FormatException for other unparsable text, which sends Save to
                // its catch with "FAILED" and skips the log flush.
                string promptRestart = ConfigurationFile.GetOutlookConfigValue("PROMPT_RESTART", Email.Trim());
                if (Convert.ToBoolean(promptRestart))
                {
                    Result = "PROMPT";
                    ConfigurationFile.UpdateOutlookConfigValue("PROMPT_RESTART", "False");
                }

                string[] split;
                foreach (var item in _Logs)
                {

                    // Three-part entries are joined with a space; entries with more parts are
                    // dropped.
                    split = item.ToString().Split('|');
                    if (split.Length == 2)
                    {
                        DoDebug(split[0], split[1]);
                    }
                    else if (split.Length == 3)
                    {
                        DoDebug(split[0], split[1] + " " + split[2]);
                    }
                }
                
                // Cleanup
                split = null;
                s = null;
                // Cleared so that a reused instance starts with no buffered entries and no stale
                // user list.
                _Logs.Clear();
                _Users.Clear();
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 40000, ex);
                Result = "FAILED";
            }

            return Result;
        }

        /// <summary>
        /// Ends only the first process named OUTLOOK, compared ignoring case, and starts nothing
        /// itself.
        /// </summary>
        public void RestartOutlook()
        {
            try
            {
                foreach (Process proc in Process.GetProcesses())
                {
                    if (proc.ProcessName.ToUpper().Trim() == "OUTLOOK")
                    {
                        proc.Kill();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 10005, ex);
            }
        }

        /// <summary>
        /// Marks the profile as no longer current (UpdateCurrentProfile with Update false). It then
        /// makes the stored signature the default when that signature's .htm file exists in the
        /// signature folder. Any exception is ignored.
        /// </summary>
        public void OutLookClose(string Email)
        {
            try
            {
                UpdateCurrentProfile(Email);

                string signatureFile = CurrentUserDirectory.GetOutlookSignature(Email) + Talveno.Controller.Shared.Action.Talveno.GetSignatureName(Email) + ".htm";
                if (File.Exists(signatureFile))
                {
                    Talveno.Controller.Shared.Action.Talveno.SetDefaultSignature(Email);
                }
            }
            catch { }
        }

        /// <summary>
        /// For an address not yet in the profile config, adds a seven-child USER node and saves it.
        /// For a known address it calls UpdateCurrentProfile, which loads and saves its own copy,
        /// so xmldoc is not saved in that case. On any exception the profile config file is
        /// deleted, regenerated by GetTalvenoOutlookConfig(true) and its users reloaded, and the
        /// update runs once more with RetryUpdate false.
        /// </summary>
        private void UpdateConfigFile(bool RetryUpdate = true)
        {
            try
            {   
                string xml_Config = ConfigurationFile.GetTalvenoOutlookConfig(true);
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xml_Config);

                bool reconfigured = false;

                if (_Users == null)
                {
                    _Users = new ArrayList();
                }

                _Logs.Add("UpdateConfigFile|USERS COUNT IN CONFIG - " + _Users.Count);

                // The address is matched ignoring case, as the config lookups match it, so an
                // address in a different case marks the existing node as current.
                if (_Users.Count == 0 || !_Users.Cast<string>().Any(u => u.ToLower().Trim() == _Email.ToLower()))
                {
                    _Logs.Add("UpdateConfigFile|USERS DOES NOT EXIST IN CONFIG " + _Email);
                    XmlElement xmlnode = xmldoc.CreateElement("USER");
                    ConfigurationFile.AppendUserNode("ACCOUNT_NAME", _ProfileName, xmldoc, xmlnode);
                    ConfigurationFile.AppendUserNode("EMAIL", _Email, xmldoc, xmlnode);
                    ConfigurationFile.AppendUserNode("OUTLOOK_VERSION", _OutlookVersion, xmldoc, xmlnode);
                    // The order of these children matters: UpdateCurrentProfile finds
                    // CURRENT_PROFILE as the fourth child from the end.
                    ConfigurationFile.AppendUserNode("CURRENT_PROFILE", "True", xmldoc, xmlnode);
                    ConfigurationFile.AppendUserNode("CURRENT_USER_DIR", Talveno.Controller.Shared.Action.CurrentUserDirectory.GetTalvenoRoot(), xmldoc, xmlnode);
                    string CurrentUserID = GetWinId();

                    ConfigurationFile.AppendUserNode("CURRENT_USER_ID", CurrentUserID, xmldoc, xmlnode);
                    ConfigurationFile.AppendUserNode("PROMPT_RESTART", "False", xmldoc, xmlnode);

                    xmldoc.DocumentElement.AppendChild(xmlnode);

                    reconfigured = true;
                }
                else
                {
                    UpdateCurrentProfile(_Email, true);                    
                }

                if (reconfigured)
                {
                    _Logs.Add("UpdateConfigFile|SAVE CONFIG");
                    ConfigurationFile.SaveTalvenoOutlookConfig(xmldoc);
                }

                // Cleanup
                xmldoc = null;
            }
            catch (Exception ex)
            {
                if (RetryUpdate)
                {
                    _Logs.Add("UpdateConfigFile|Retry Update");
                    string configFile = CurrentUserDirectory.GetTalvenoOutlookConfig();
                    if(File.Exists(configFile))
                    {
                        File.Delete(configFile);
                    }

                    ConfigurationFile.GetTalvenoOutlookConfig(true);
                    _Users = ConfigurationFile.GetUsersFromTalvenoOutlookConfig();

                    UpdateConfigFile(false);
                }
                else
                { 
                    ErrorTracking.WriteEventException("Talveno", 40003, ex);
                }
            }
        }

        private void DoDebug(string Caller, string Message)
        {
            try
            {
                // The finally has no catch, so a failing debug write reaches the caller.
                DebugTracking.WriteDebugLine("Outlook Configuration", Caller + " - " + Message);
            }
            finally { }
        }

        private string GetWinId()
        {
            string CurrentUserId = "";

            try
            {
                // User.Value is the SID in string form; any exception passes to the caller, since
                // finally catches nothing.
                CurrentUserId = WindowsIdentity.GetCurrent().User.Value;
            }
            finally { }

            return CurrentUserId;
        }

        /// <summary>
        /// Update chooses both the argument to GetTalvenoOutlookConfig and the text written. The
        /// value goes to the child at Count - 4: for the seven-child node built by UpdateConfigFile
        /// that is index 3, CURRENT_PROFILE. Only the first matching address is changed, and the
        /// config is saved even when no address matched.
        /// </summary>
        private void UpdateCurrentProfile(string Email, bool Update = false)
        {
            try
            {
                string xml_Config = ConfigurationFile.GetTalvenoOutlookConfig(Update);
                if (xml_Config.Trim().Length > 0)
                {
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(xml_Config);

                    foreach (XmlNode info_node in xmldoc.GetElementsByTagName("EMAIL"))
                    {
                        if (info_node.InnerText.ToLower().Trim() == Email.ToLower().Trim())
                        {
                            XmlNodeList children = info_node.ParentNode.ChildNodes;
                            if (children.Count > 0)
                            {
                                children.Item(children.Count - 4).InnerText = Update.ToString();
                                break;
                            }
                        }
                    }

                    ConfigurationFile.SaveTalvenoOutlookConfig(xmldoc);
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 40004, ex);
            }
        }
    }
}
