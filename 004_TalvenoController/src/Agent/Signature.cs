/*
 * Keeps a per-user agent XML config in step with the service's signature data and writes the
 * returned signature HTML to disk. SetTalvenoSignature is the entry point: it resolves the agent
 * config path and the signature directory into fields. When it is not called from the agent, it
 * first builds or repairs the agent config (CheckAgentConfigForUpdate, then CreateConfigFile and
 * UpdateConfigFile). GetSignature then fetches each user's signature through GetTalvenoSignature,
 * saves changed HTML with SaveSignature and activates those users. Every step appends
 * 'Caller|Message' entries to _Logs, which reach the debug log only at the end of
 * SetTalvenoSignature, and each method catches its own exceptions under its own event number.
 */
using System;
using System.IO;
using System.Collections;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Xml;
using static Talveno.Controller.Shared.Action;
using Talveno.Controller.Object;
using System.Text;

namespace Talveno.Controller.Agent
{
    public class Signature
    {
        /// <summary>
        /// The paths below stay empty until SetTalvenoSignature fills them. Every config step
        /// checks for an empty agent config path and does nothing if it is empty.
        /// </summary>
        private string _OutlookSignatureDirectory = "";
        private string _ConfigFileAgent = "";
        /// <summary>
        /// Read once, when the instance is built; GetTalvenoSignature appends the address and a
        /// '.json' query straight onto it, so the value must end where the address belongs.
        /// </summary>
        private string _TalvenoURL = Shared.Action.Talveno.GetTalvenoSignatureURL();
        /// <summary>
        /// EMAIL values already present in the agent config, loaded by CreateXmlConfigFile;
        /// UpdateConfigFile appends a node only for an address missing from this list.
        /// </summary>
        private ArrayList _Users = new ArrayList();
        /// <summary>
        /// Buffered 'Caller|Message' entries. SetTalvenoSignature writes only entries that split
        /// into exactly two parts on '|', so a message that itself contains '|', such as signature
        /// HTML logged by GetTalvenoSignature, is not written.
        /// </summary>
        private ArrayList _Logs = new ArrayList();
        /// <summary>
        /// Set on each SetTalvenoSignature call; when true, DoDebug prefixes every debug line with
        /// the agent-service marker.
        /// </summary>
        private bool _CalledFromAgent = false;
        /// <summary>
        /// Written into TALVENO_APP_VERSION of each USER node that AddNode creates.
        /// </summary>
        private string _TalvenoApp = "";

        /// <summary>
        /// Both branches resolve the same two paths. Only the non-agent branch creates or repairs
        /// the agent config and runs the separate configuration step before GetSignature, so an
        /// agent call relies on an agent config that already exists.
        /// </summary>
        public bool SetTalvenoSignature(string Email, bool CalledFromAgent, string TalvenoApp = "")
        {
            bool success = false;
            try
            {
                _CalledFromAgent = CalledFromAgent;
                _TalvenoApp = TalvenoApp;

                if (!CalledFromAgent)
                {
                    _ConfigFileAgent = CurrentUserDirectory.GetTalvenoAgentConfig(Email);
                    _Logs.Add("SetTalvenoSignature|GOT AGENT CONFIG PATH " + _ConfigFileAgent);
                    _OutlookSignatureDirectory = CurrentUserDirectory.GetOutlookSignature(Email);
                    _Logs.Add("SetTalvenoSignature|GOT MS SIGNARTURE PATH " + _OutlookSignatureDirectory);

                    // Must come before GetSignature, which reads the USER nodes written here;
                    // RetryUpdate true allows one delete-and-rebuild when the file cannot be
                    // parsed.
                    CreateXmlConfigFile(Email, RetryUpdate: true);
                    Configuration cfg = new Configuration();

                    cfg.SetConfiguration(Email);
                    cfg = null;

                    GetSignature(Email);
                }
                else
                {
                    _TalvenoApp = "Full";
                    _ConfigFileAgent = CurrentUserDirectory.GetTalvenoAgentConfig(Email);
                    _Logs.Add("SetTalvenoSignature|GOT AGENT CONFIG PATH " + _ConfigFileAgent);
                    _OutlookSignatureDirectory = CurrentUserDirectory.GetOutlookSignature(Email);
                    _Logs.Add("SetTalvenoSignature|GOT MS SIGNARTURE PATH " + _OutlookSignatureDirectory);

                    GetSignature(Email);
                }

                string[] split;
                // The flush happens only here, after all steps; an exception thrown earlier in the
                // try skips it, and that run's entries are never written.
                foreach (var item in _Logs)
                {
                    split = item.ToString().Split('|');
                    if (split.Length == 2)
                    {
                        DoDebug(split[0], split[1]);
                    }
                }
                split = null;
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30000, ex);
            }

            return success;
        }

        /// <summary>
        /// True only when the signature service returns a body for this address. A 204 (no
        /// content), a network failure and a parse failure all count as "not an Talveno address".
        /// </summary>
        public bool IsTalvenoSignature(string Email)
        {
            bool success = false;
            try
            {
                Talveno.Controller.Object.Signature ss = this.GetTalvenoSignature(Email);
                if (ss != null)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30009, ex);
            }
            return success;
        }

        /// <summary>
        /// Repairs first, then branches on existence. CheckAgentConfigForUpdate may delete the
        /// config directory; ConfigFileExist is then false, and the first-time branch recreates an
        /// empty file before UpdateConfigFile fills it. With an empty config path nothing happens.
        /// </summary>
        private void CreateXmlConfigFile(string Email, bool RetryUpdate = true)
        {
            try
            {
                if (_ConfigFileAgent.Trim().Length > 0)
                {
                    // Fix Agent Config So That All Values Are Available
                    CheckAgentConfigForUpdate();

                    bool configExist = CurrentUserDirectory.ConfigFileExist(_ConfigFileAgent);
                    if (configExist == true)
                    {
                        // A null result counts as no users, so every matching profile gets a node.
                        _Users = ConfigurationFile.GetUsersFromAgentConfig(Email);
                        if (_Users == null)
                        {
                            _Users = new ArrayList();
                        }
                        _Logs.Add("CreateXmlConfigFile|EXISTS. USER COUNT " + _Users.Count);

                        UpdateConfigFile(Email, RetryUpdate);
                    }
                    else
                    {
                        //Create config with base data
                        CreateConfigFile(Email);
                        _Logs.Add("CreateXmlConfigFile|FIRST TIME SETUP");
                        //Opdate with outlookconfig profile data
                        UpdateConfigFile(Email, RetryUpdate);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30001, ex);
            }
        }

        /// <summary>
        /// Writes a standalone XML declaration and an empty USERS root in code page 1252, replacing
        /// any file at that path. CreateTalvenoDirectory runs first so the folder exists again
        /// after CheckAgentConfigForUpdate has deleted it.
        /// </summary>
        private void CreateConfigFile(string CurrentUser)
        {
            try
            {
                if (_ConfigFileAgent.Trim().Length > 0)
                {
                    CurrentUserDirectory.CreateTalvenoDirectory(CurrentUser);
                    XmlTextWriter file = new XmlTextWriter(_ConfigFileAgent, Encoding.GetEncoding(1252));
                    file.WriteStartDocument(true);

                    file.Formatting = Formatting.Indented;
                    file.Indentation = 2;
                    file.WriteStartElement("USERS");
                    // WriteEndDocument closes the still-open USERS element, leaving an empty root.
                    file.WriteEndDocument();
                    file.Close();
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30002, ex);
            }
        }

        /// <summary>
        /// Copies profile data from the config returned by GetTalvenoOutlookConfig into the agent
        /// config. For each USER there whose EMAIL equals Email, ignoring case, a full agent node
        /// is appended and the file saved, unless _Users already holds that address. An empty
        /// profile config leaves the agent file untouched.
        /// </summary>
        private void UpdateConfigFile(string Email, bool RetryUpdate)
        {
            try
            {
                if (_ConfigFileAgent.Trim().Length > 0)
                {
                    // Load the Agent Xml config
                    XmlDocument xmlDoc_Agent = new XmlDocument();
                    xmlDoc_Agent.Load(_ConfigFileAgent);

                    // Load outlook config
                    string xml_Config = ConfigurationFile.GetTalvenoOutlookConfig(true);
                    if (xml_Config.Trim().Length > 0)
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(xml_Config);
                        XmlNodeList users_node = xmldoc.GetElementsByTagName("USER");

                        // Get current profile node details
                        string profileName = "";
                        string userEmail = "";
                        string outlookVersion = "";

                        foreach (XmlNode oValue in users_node)
                        {
                            // A USER without EMAIL yields a null node, and reading InnerText then
                            // throws; that exception is not an XmlException, so it is logged below
                            // without a rebuild.
                            userEmail = oValue.SelectSingleNode("EMAIL").InnerText.Trim();
                            if (Email.ToLower().Trim() == userEmail.ToLower().Trim())
                            {
                                profileName = oValue.SelectSingleNode("ACCOUNT_NAME").InnerText.Trim();
                                outlookVersion = oValue.SelectSingleNode("OUTLOOK_VERSION").InnerText.Trim();

                                bool updatefile = false;
                                // Like the match above, this ignores case, so an address stored in
                                // a different case is not added again.
                                if (!_Users.Cast<string>().Any(u => u.ToLower().Trim() == userEmail.ToLower()))
                                {
                                    AddNode(xmlDoc_Agent, profileName, userEmail, outlookVersion);
                                    updatefile = true;
                                }

                                if (updatefile)
                                {
                                    xmlDoc_Agent.Save(_ConfigFileAgent);
                                    _Logs.Add("UpdateConfigFile|FILE WAS UPDATED");
                                }
                            }
                        }

                        // Cleanup
                        xmlDoc_Agent = null;
                        xmldoc = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only an agent config that cannot be read is rebuilt: that file alone is deleted
                // before the single rebuild with RetryUpdate false. Other failures, such as a
                // missing value in the Outlook config, are logged and leave every user's data.
                if (RetryUpdate && ex is XmlException)
                {
                    _Logs.Add("UpdateConfigFile|Retry Update");
                    if (File.Exists(_ConfigFileAgent))
                    {
                        File.Delete(_ConfigFileAgent);
                    }

                    CreateXmlConfigFile(Email, false);
                }
                else
                {
                    ErrorTracking.WriteEventException("Talveno", 30003, ex);
                }
            }
        }

        /// <summary>
        /// Builds one USER element holding the same 22 field names that CheckAgentConfigForUpdate
        /// requires. A name added to one list and not the other makes CheckAgentConfigForUpdate
        /// delete the config on every run. On failure nothing is appended, because the element is
        /// attached only at the end.
        /// </summary>
        private void AddNode(XmlDocument Agent, string ProfileName, string Email, string Version)
        {
            try
            {
                XmlElement xmlnode = Agent.CreateElement("USER");
                ConfigurationFile.AppendUserNode("ACCOUNT_NAME", ProfileName, Agent, xmlnode);
                ConfigurationFile.AppendUserNode("EMAIL", Email, Agent, xmlnode);
                ConfigurationFile.AppendUserNode("OUTLOOK_VERSION", Version, Agent, xmlnode);

                ConfigurationFile.AppendUserNode("OUTLOOK_SIGNATURE_DIR", _OutlookSignatureDirectory, Agent, xmlnode);
                // Each call creates a new backup directory, so every added node gets its own.
                ConfigurationFile.AppendUserNode("SIGNATURE_BACKUP_DIR", CreateSignatureBackupDirectory(Email), Agent, xmlnode);
                // An empty UPDATED_AT differs from any non-empty updated_at the service returns,
                // so the first GetSignature run for this node saves the signature.
                ConfigurationFile.AppendUserNode("UPDATED_AT", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("NEW_SIGNATURE_DEFAULT_NAME", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("REPLY_SIGNATURE_DEFAULT_NAME", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("REG_PATH", "", Agent, xmlnode);
                // Stored as text; later readers of these two values must parse them.
                ConfigurationFile.AppendUserNode("AGENT_CONFIGURATION_INTERVAL", "1800", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("AGENT_UPDATE_INTERVAL", "900", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("FORCE_AGENT_UPDATE", "false", Agent, xmlnode);                
                ConfigurationFile.AppendUserNode("AGENT_LOG_KEY", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("SYNC_METHOD", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("UPDATED_AT_FORMATTED", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("AGENT_REMOTE_UPDATE", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("AGENT_REMOTE_UPDATE_PATH", "", Agent, xmlnode);

                ConfigurationFile.AppendUserNode("TALVENO_INSTALL_DIRECTORY", AppDomain.CurrentDomain.BaseDirectory.Trim(), Agent, xmlnode);
                Assembly assembly = Assembly.GetExecutingAssembly();
                string[] assemblyVersion = assembly.FullName.Split(',');
                string TalvenoVersion = "";
                if (assemblyVersion.Length > 1)
                {
                    TalvenoVersion = assemblyVersion[1].Trim().Replace("Version=", "");
                }                
                ConfigurationFile.AppendUserNode("TALVENO_VERSION", TalvenoVersion, Agent, xmlnode);
                ConfigurationFile.AppendUserNode("AGENT_USER_LINK", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("TRANSFORM_EMAIL_BODY", "", Agent, xmlnode);
                ConfigurationFile.AppendUserNode("TALVENO_APP_VERSION", _TalvenoApp, Agent, xmlnode);

                Agent.DocumentElement.AppendChild(xmlnode);
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30004, ex);
            }
        }

        /// <summary>
        /// Appends 'TalvenoBackup_' and a fresh GUID directly to CURRENT_USER_DIR from the profile
        /// config, so that value must end with a path separator for the folder to sit inside it. If
        /// creating the folder fails, the built path is still returned; if the lookup itself fails,
        /// the result is empty.
        /// </summary>
        private string CreateSignatureBackupDirectory(string CurrentEmail)
        {
            string backupDir = "";

            try
            {
                string dirname = "TalvenoBackup_" + System.Guid.NewGuid().ToString();
                string userDir = ConfigurationFile.GetOutlookConfigValue("CURRENT_USER_DIR", CurrentEmail);

                backupDir = userDir + dirname;

                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30005, ex);
            }

            return backupDir;
        }

        /// <summary>
        /// Deletes the whole agent config directory as soon as any USER node lacks any listed
        /// field, so that CreateXmlConfigFile rebuilds the file from scratch; the values of the
        /// other nodes go with it. The directory is found by removing '\TalvenoAgentConfig.xml'
        /// from the path. A config file with another name leaves the path unchanged, and since a
        /// file path is not a directory, nothing is deleted.
        /// </summary>
        private void CheckAgentConfigForUpdate()
        {
            try
            {
                ArrayList fields = new ArrayList();
                fields.Add("ACCOUNT_NAME");
                fields.Add("EMAIL");
                fields.Add("OUTLOOK_VERSION");
                fields.Add("OUTLOOK_SIGNATURE_DIR");
                fields.Add("SIGNATURE_BACKUP_DIR");
                fields.Add("UPDATED_AT");
                fields.Add("NEW_SIGNATURE_DEFAULT_NAME");
                fields.Add("REPLY_SIGNATURE_DEFAULT_NAME");
                fields.Add("REG_PATH");
                fields.Add("AGENT_CONFIGURATION_INTERVAL");
                fields.Add("AGENT_UPDATE_INTERVAL");                
                fields.Add("FORCE_AGENT_UPDATE");
                fields.Add("AGENT_LOG_KEY");
                fields.Add("SYNC_METHOD");
                fields.Add("UPDATED_AT_FORMATTED");
                fields.Add("TALVENO_INSTALL_DIRECTORY");
                fields.Add("TALVENO_VERSION");
                fields.Add("AGENT_REMOTE_UPDATE");
                fields.Add("AGENT_REMOTE_UPDATE_PATH");
                fields.Add("AGENT_USER_LINK");
                fields.Add("TRANSFORM_EMAIL_BODY");
                fields.Add("TALVENO_APP_VERSION");

                if (_ConfigFileAgent.Trim().Length > 0)
                {
                    bool configExist = CurrentUserDirectory.ConfigFileExist(_ConfigFileAgent);
                    if (configExist == true)
                    {
                        // Load the Agent Xml config
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(_ConfigFileAgent);

                        XmlNodeList users_node = xmlDoc.GetElementsByTagName("USER");

                        bool recreateConfig = false;
                        foreach (XmlNode oValue in users_node)
                        { 
                            // Check if all node fields exist
                            foreach (string field in fields)
                            {
                                // A bare name in SelectSingleNode matches direct children only.
                                if (oValue.SelectSingleNode(field) == null)
                                {
                                    recreateConfig = true;
                                    break;
                                }
                            }

                            // Recreate config file
                            if (recreateConfig)
                            { 
                                // Delete current config directory for recreation
                                string agentConfigDir = _ConfigFileAgent.Replace("\\TalvenoAgentConfig.xml", "");
                                if (Directory.Exists(agentConfigDir))
                                {
                                    Directory.Delete(agentConfigDir, true);
                                }
                                // One incomplete node is enough; the file is gone, so the scan
                                // stops.
                                break;
                            }                            
                        }
                    }
                }
                // Cleanup
                fields.Clear();
                fields = null;
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30010, ex);
            }
        }

        /// <summary>
        /// With an empty Email every user node is processed. Otherwise only the node whose EMAIL
        /// matches, ignoring case, is processed. The config is saved once after all nodes,
        /// and activation runs only after that save.
        /// </summary>
        private void GetSignature(string Email)
        {
            try
            {
                if (_ConfigFileAgent.Trim().Length > 0)
                {
                    // Load the Agent Xml config
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(_ConfigFileAgent);

                    XmlNodeList users_node = xmlDoc.GetElementsByTagName("USER");

                    string profileName = "";
                    string userEmail = "";
                    string outlookVersion = "";
                    string outlookSignatureDir = "";
                    string signatureBackupDir = "";
                    string updatedAt = "";
                    bool forceAgentUpdate = false;
                    // Each address appears once and only for users the service answered for;
                    // activation waits until after the config save.
                    ArrayList usersActivated = new ArrayList();

                    string agentUserLink = "";
                    bool isFinished = false;

                    // Regex to get the agent user link from the anchors in the signature
                    string pattern = "<a\\s+(?:[^>]*?\\s+)?href=\"([^ \"]*)\"";
                    Regex rx = new Regex(pattern, RegexOptions.IgnoreCase);
                    Match m;

                    foreach (XmlNode oValue in users_node)
                    {
                        // A failure for one node, such as a missing field or a FORCE_AGENT_UPDATE
                        // value Convert.ToBoolean cannot parse, skips that node and its
                        // activation, and the loop continues.
                        try
                        {
                            userEmail = oValue.SelectSingleNode("EMAIL").InnerText.Trim();

                            if (Email.Trim() == "" || Email.ToLower() == userEmail.ToLower())
                            {
                                profileName = oValue.SelectSingleNode("ACCOUNT_NAME").InnerText.Trim();
                                outlookVersion = oValue.SelectSingleNode("OUTLOOK_VERSION").InnerText.Trim();
                                outlookSignatureDir = oValue.SelectSingleNode("OUTLOOK_SIGNATURE_DIR").InnerText.Trim();
                                signatureBackupDir = oValue.SelectSingleNode("SIGNATURE_BACKUP_DIR").InnerText.Trim();
                                updatedAt = oValue.SelectSingleNode("UPDATED_AT").InnerText.Trim();
                                forceAgentUpdate = Convert.ToBoolean(oValue.SelectSingleNode("FORCE_AGENT_UPDATE").InnerText.Trim());

                                // Get Talveno Signature
                                Talveno.Controller.Object.Signature s = this.GetTalvenoSignature(userEmail);
                                if (s != null)
                                {
                                    oValue.SelectSingleNode("SYNC_METHOD").InnerText = s.sync_method;
                                    oValue.SelectSingleNode("UPDATED_AT_FORMATTED").InnerText = s.updated_at_formatted;

                                    m = rx.Match(s.html);

                                    while (m.Success)
                                    {
                                        // Group 0 is tested first, and its last '/' segment
                                        // carries the closing quote, so it is one character longer
                                        // than group 1's. Example: an href containing '/uc/' whose
                                        // last segment has 24 characters fails on group 0 (25) and
                                        // is taken from group 1 (24). With 25 characters, group 0
                                        // (26) passes and the stored value is the whole anchor
                                        // text. The first qualifying anchor wins.
                                        foreach (Group grp in m.Groups)
                                        {
                                            agentUserLink = grp.ToString().Split('/').Last();
                                            if (grp.ToString().Contains("/uc/") && (agentUserLink.Length == 24 || agentUserLink.Length == 26))
                                            {
                                                agentUserLink = grp.ToString().Trim();
                                                isFinished = true;
                                                break;
                                            }
                                            agentUserLink = "";
                                        }
                                        
                                        if (isFinished)
                                        { 
                                            // Reset before leaving, so the next user's scan starts
                                            // clear.
                                            isFinished = false;
                                            break;
                                        }

                                        m = m.NextMatch();
                                    }
                                    
                                    // If no anchor qualifies, AGENT_USER_LINK is set to an empty
                                    // string.
                                    oValue.SelectSingleNode("AGENT_USER_LINK").InnerText = agentUserLink;
                                    agentUserLink = "";

                                    // With a stored UPDATED_AT of '0', a missing timestamp from
                                    // the service never triggers a save.
                                    string apiSigUpdate = "0";
                                    if (s.updated_at != null)
                                    {
                                        apiSigUpdate = s.updated_at.Trim();
                                    }

                                    // Update email signature on file
                                    if ( forceAgentUpdate || apiSigUpdate != updatedAt.Trim())
                                    {
                                        SaveSignature(s, signatureBackupDir);
                                        oValue.SelectSingleNode("UPDATED_AT").InnerText = apiSigUpdate;
                                    }

                                    if (!usersActivated.Contains(userEmail))
                                    {
                                        usersActivated.Add(userEmail);
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // Save Agent config
                    xmlDoc.Save(_ConfigFileAgent);
                    
                    // Cleanup
                    xmlDoc = null;

                    // Activation runs only after the save above has succeeded, because a save
                    // exception jumps straight to the outer catch.
                    _Logs.Add("GetSignature|EMAIL COUNT TO ACTIVATE " + usersActivated.Count);

                    // Activate all Talveno signature
                    foreach (string u in usersActivated)
                    {
                        Shared.Action.Talveno.ActivateTalvenoSignature(u);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30006, ex);
            }
        }
        
        /// <summary>
        /// Calls the signature service for one address and returns the parsed body. It returns null
        /// on 204 No Content or on any exception; HttpWebRequest throws WebException for error
        /// status codes, so those give null as well. The query carries TALVENO_VERSION from this
        /// user's config, and the outcome is always logged through _Logs.
        /// </summary>
        private Talveno.Controller.Object.Signature GetTalvenoSignature(string Email)
        {
            Talveno.Controller.Object.Signature s = new Talveno.Controller.Object.Signature();

            try
            {
                string url = _TalvenoURL + Email + ".json?dimensions=true&outlook_agent_version=" + Shared.Action.ConfigurationFile.GetTalvenoConfigValue("TALVENO_VERSION", Email);
                _Logs.Add("GetTalvenoSignature|TALVENO SIGNATURE API PATH " + url);

                // This sets TLS 1.2 for every later connection in the process, not just this
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                // 120000 ms is two minutes for the response.
                request.Timeout = 120000;

                string apiKey = APIAuthorization.GetAuthorizationKey();
                // The key itself is replaced by *** in the log entry.
                _Logs.Add("GetTalvenoSignature|TALVENO AUTHORIZATION KEY x-api-key:" + (string.IsNullOrEmpty(apiKey) ? "" : "***"));
                if (apiKey.Trim().Length > 0)
                {
                    request.Headers.Add("x-api-key", apiKey);
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Compares the enum name: HttpStatusCode.NoContent becomes 'nocontent'. Every
                    // other status that reaches here is parsed as JSON into the Signature type.
                    if (response.StatusCode.ToString().ToLower().Trim() != "nocontent")
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Talveno.Controller.Object.Signature));
                        object objResponse = ser.ReadObject(response.GetResponseStream());
                        s = (Talveno.Controller.Object.Signature)objResponse;
                    }
                    else
                    {
                        s = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30007, ex);
                s = null;
            }

            if (s == null)
            {
                _Logs.Add("GetTalvenoSignature|TALVENO SIGNATURE API OUTPUT IS NULL");
            }
            else
            { 
                _Logs.Add("GetTalvenoSignature|TALVENO SIGNATURE API OUTPUT " + s.html);
            }
            return s;
        }

        /// <summary>
        /// Rotates files in BackupDirectory: an existing NEW.htm becomes BACKUP.htm by way of
        /// TEMP.htm, replacing the old backup, and then the new HTML is written as UTF-8 NEW.htm.
        /// Example: with NEW.htm holding A and BACKUP.htm holding B, saving C leaves NEW.htm = C
        /// and BACKUP.htm = A, and B is gone.
        /// </summary>
        private void SaveSignature(Talveno.Controller.Object.Signature NewSignature, string BackupDirectory)
        {
            try
            {
                string newfile = BackupDirectory + "\\NEW.htm";
                string backupfile = BackupDirectory + "\\BACKUP.htm";
                string tempfile = BackupDirectory + "\\TEMP.htm";

                // Clears a TEMP.htm left from an earlier interrupted rotation, since File.Move
                // throws when the target already exists.
                if (File.Exists(tempfile))
                {
                    File.Delete(tempfile);
                }

                if (File.Exists(BackupDirectory + "\\NEW.htm"))
                {
                    File.Move(newfile, tempfile);

                    if (File.Exists(backupfile))
                    {
                        File.Delete(backupfile);
                    }

                    File.Move(tempfile, backupfile);
                }

                if (File.Exists(newfile))
                {
                    File.Delete(newfile);
                }

                File.WriteAllText(newfile, NewSignature.html, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 30008, ex);
            }
        }

        /// <summary>
        /// Any error while writing debug output is swallowed, so one bad entry cannot end the flush
        /// loop.
        /// </summary>
        private void DoDebug(string Caller, string Message)
        {
            try
            {
                if (_CalledFromAgent)
                {
                    Caller = "CALLED FROM AGENT SERVICE - " + Caller;
                }
                DebugTracking.WriteDebugLine("Agent Signature", Caller + " - " + Message);
            }
            catch { }
        }        
    }
}
