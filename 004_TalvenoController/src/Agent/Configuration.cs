/*
 * Fetches each Outlook account's agent settings from a remote configuration service, writes them
 * into that user's XML config file, and can download a newer agent build. SetConfiguration is the
 * entry point: it runs the private GetConfiguration and turns any exception into a false result.
 * GetConfiguration walks the accounts, requests the JSON with an optional API key and decides
 * whether a download is needed. It then hands the parsed reply to the private UpdateConfigFile
 * overload, which rewrites that account's USER element. The two polling getters and the public
 * UpdateConfigFile read or change single values in the same per-user file, and every method logs
 * its failures under its own ErrorTracking code.
 */
using System;
using System.Collections;
using System.Net;
using System.Web;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;
using Talveno.Controller.Object;
using static Talveno.Controller.Shared.Action;

namespace Talveno.Controller.Agent{
    public class Configuration{
        /// <summary>
        /// An empty Email refreshes every account. The result is true only when GetConfiguration
        /// returns normally, so one failure is logged twice, as 80003 there and 80000 here.
        /// </summary>
        public bool SetConfiguration(String Email){
            bool ReturnValue = false;
            try{
                GetConfiguration(Email);

                ReturnValue = true;
            }catch(Exception err){
                ErrorTracking.WriteEventException("Talveno", 80000, err);
            }
            return ReturnValue;
        }

        /// <summary>
        /// Returns AGENT_UPDATE_INTERVAL from the user's config, or 900 when the value is not an
        /// integer or the lookup throws. A null Email throws on Trim and is caught, so the default
        /// comes back.
        /// </summary>
        public int GetSignaturePollingTime(String Email){
            int PollTime = 900;
            try{
                String ConfigValue = ConfigurationFile.GetTalvenoConfigValue("AGENT_UPDATE_INTERVAL", Email.Trim()).Trim();

                int ParsedTime = 0;
                // TryParse writes 0 on failure, so the guard keeps the default. A stored "0" or a
                // negative number parses and is returned unchanged, since no range is checked.
                if (Int32.TryParse(ConfigValue, out ParsedTime)){
                    PollTime = ParsedTime;
                }
            }catch(Exception err){
                ErrorTracking.WriteEventException("Talveno", 80001, err);
            }
            return PollTime;
        }

        /// <summary>
        /// Same pattern as GetSignaturePollingTime, but it reads AGENT_CONFIGURATION_INTERVAL,
        /// defaults to 1800 and logs under 80004.
        /// </summary>
        public int GetConfigPollingTime(String Email){
            int PollTime = 1800;

            try{
                String ConfigValue = ConfigurationFile.GetTalvenoConfigValue("AGENT_CONFIGURATION_INTERVAL", Email.Trim()).Trim();

                int ParsedTime = 0;
                if (Int32.TryParse(ConfigValue, out ParsedTime)){
                    PollTime = ParsedTime;
                }
                    
            }catch(Exception err){
                ErrorTracking.WriteEventException("Talveno", 80004, err);
            }
            return PollTime;
        }

        /// <summary>
        /// Sets one child element, named by Node and used as an XPath, of the USER entry whose
        /// EMAIL matches, then saves the file. If that element is missing, SelectSingleNode yields
        /// null, InnerText throws, and the error is logged as 80005.
        /// </summary>
        public void UpdateConfigFile(String Email, string Node, String InputValue){
            try{
                // Blank or whitespace-only arguments make the call a no-op. The check trims
                // InputValue, but the untrimmed value is what gets stored.
                if (Email.Trim().Length > 0 && Node.Trim().Length > 0 && InputValue.Trim().Length > 0){
                    String FilePath = CurrentUserDirectory.GetTalvenoAgentConfig(Email);

                    String currentSettings = ConfigurationFile.ReadConfigFile(FilePath);

                    if (currentSettings.Trim().Length > 0){
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.LoadXml(currentSettings);

                        XmlNodeList xNodeList = xDoc.GetElementsByTagName("USER");
                        foreach (XmlNode xUserNode in xNodeList){
                            if (xUserNode.SelectSingleNode("EMAIL").InnerText.ToLower().Trim() == Email.ToLower().Trim()){
                                xUserNode.SelectSingleNode(Node).InnerText = InputValue;

                                // Only the first matching USER element is changed, and the file is
                                // saved only when a match is found.
                                xDoc.Save(FilePath);

                                break;
                            }
                        }
                        xDoc = null;
                    }
                }
            }catch (Exception err){
                ErrorTracking.WriteEventException("Talveno", 80005, err); 
            }
        }

        private void GetConfiguration(String EmailInput){
            try{
                ArrayList foundAccounts = ConfigurationFile.GetUsersFromTalvenoOutlookConfig();
                String Version = "";
                String VersionApp = "";
                Talveno.Controller.Object.Configuration ServerConfig = new Talveno.Controller.Object.Configuration();
                String URL = "";
                int IntVersion = 0;
                int FileVersionNumber = 0;
                String VersionToUpdate = "";

                foreach (String Email in foundAccounts){
                    // The account match ignores case but does not trim EmailInput.
                    if (EmailInput == "" || EmailInput.ToLower() == Email.ToLower()){

                
                        // This is reset for each account, so a version found for an earlier
                        // account is not written into a later one.
                        VersionToUpdate = "";
                        Version = ConfigurationFile.GetTalvenoConfigValue("TALVENO_VERSION", Email);
                        VersionApp = ConfigurationFile.GetTalvenoConfigValue("TALVENO_APP_VERSION", Email);
                        URL = "https://signature-service.example/configuration/" + Email.Trim() + "?agent=" + Version + "-" + VersionApp;

                        // This is a process-wide ServicePointManager setting, so it also applies
                        // to other requests this process makes.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        HttpWebRequest webRequest = WebRequest.Create(URL) as HttpWebRequest;
                        webRequest.Timeout = (1000 * 60) * 2;      // two minutes
                        String apiKey = APIAuthorization.GetAuthorizationKey();
                        if (apiKey.Trim().Length > 0){
                            webRequest.Headers.Add("x-api-key", apiKey);
                        }


                        // Get the response.
                        using (HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse){
                            // An HTTP 204 reply sets ServerConfig to null, which leaves this
                            // account's file untouched.
                            if (response.StatusCode.ToString().ToLower().Trim() != "nocontent"){
                                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Talveno.Controller.Object.Configuration));
                                object objResponse = deserializer.ReadObject(response.GetResponseStream());
                                ServerConfig = (Talveno.Controller.Object.Configuration)objResponse;
                            }else{
                                ServerConfig = null;
                            }                           
                        }

                        if (ServerConfig != null && ServerConfig.success){
                            // The log is cleared only when this account was requested by name. In
                            // the all-accounts run, EmailInput is "" and never matches.
                            if (ServerConfig.configuration.agent_log_enabled && EmailInput.ToLower().Trim() == Email.ToLower().Trim()){
                                DebugTracking.ClearLogFile();
                            }
                            if (ServerConfig.configuration.agent_remote_update && ServerConfig.configuration.agent_remote_update_path.Trim() != ""){
                                IntVersion = 0;
                                // Get the version number from the path provided
                                String[] buildNumbers = Path.GetDirectoryName(ServerConfig.configuration.agent_remote_update_path.Trim()).Split('\\');
                                if (buildNumbers.Length > 1){
                                    FileVersionNumber = buildNumbers[buildNumbers.Length - 1].Split('.').Length;

                                    switch (FileVersionNumber){
                                        case 1:
                                            VersionToUpdate = buildNumbers[buildNumbers.Length - 1] + ".0.0.0";
                                            break;
                                        case 2:
                                            VersionToUpdate = buildNumbers[buildNumbers.Length - 1] + ".0.0";
                                            break;
                                        case 3:
                                            VersionToUpdate = buildNumbers[buildNumbers.Length - 1] + ".0";
                                            break;
                                        case 4:
                                            VersionToUpdate = buildNumbers[buildNumbers.Length - 1];
                                            break;
                                    }   
                                    // The remote version, in four parts, is cut to the same first five
                                    // characters as the stored version below, so equal versions compare equal.
                                    if (VersionToUpdate.Length > 5){
                                        Int32.TryParse(VersionToUpdate.Substring(0,5).Replace(".",""), out IntVersion);
                                    }
                                }
                                if (Version.Length > 5){
                                    Version = Version.Substring(0,5);
                                }
                                Version = Version.Trim().Replace(".", "");

                                // Convert.ToInt32 throws FormatException on a blank or non-numeric
                                // stored version. That ends the whole run through the rethrowing
                                // catch.
                                if (Convert.ToInt32(Version) < IntVersion){

                                    // Any earlier file at the update location is deleted first,
                                    // and the download is skipped when GetTalvenoUpdate returns a
                                    // blank path.
                                    String UpdateAgent = CurrentUserDirectory.GetTalvenoUpdate();
                                    if (UpdateAgent.Trim() != ""){
                                        if (File.Exists(UpdateAgent)) {
                                            File.Delete(UpdateAgent);
                                        }

                                        using (WebClient webClient = new WebClient()){
                                            webClient.DownloadFile(ServerConfig.configuration.agent_remote_update_path.Trim(), UpdateAgent);
                                        }
                                    }
                                }
                            }
                            // VersionToUpdate is set whenever the update path yields a version,
                            // even if no newer build was downloaded. When it is empty, the next
                            // method falls back to the assembly version.
                            UpdateConfigFile(ServerConfig, Email.Trim(), VersionToUpdate);
                        }
                    }
                }

            }catch(Exception err){
                ErrorTracking.WriteEventException("Talveno", 80003, err);
                // SetConfiguration reports the failure.
                throw;
            }
        }

        /// <summary>
        /// Copies the server's settings into the matching USER element and saves once. It then
        /// applies the log setting, even if the file was empty or no user matched. A missing
        /// element throws, is logged as 80002, and also skips SetDebugLogging.
        /// </summary>
        private void UpdateConfigFile(Talveno.Controller.Object.Configuration ConfigSettings, String Email, string UpdateVersion){
            try{
                String FilePath = CurrentUserDirectory.GetTalvenoAgentConfig(Email);

                String currentSettings = ConfigurationFile.ReadConfigFile(FilePath);

                if (currentSettings.Trim().Length > 0){
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(currentSettings);

                    XmlNodeList xNodeList = xDoc.GetElementsByTagName("USER");
                    foreach (XmlNode xUserNode in xNodeList){
                        if (xUserNode.SelectSingleNode("EMAIL").InnerText.ToLower().Trim() == Email.ToLower().Trim()){
                            // The int and bool values are written with ToString, so booleans
                            // appear as "True" or "False".
                            xUserNode.SelectSingleNode("AGENT_CONFIGURATION_INTERVAL").InnerText = ConfigSettings.configuration.agent_configuration_interval.ToString();
                            xUserNode.SelectSingleNode("AGENT_UPDATE_INTERVAL").InnerText = ConfigSettings.configuration.agent_update_interval.ToString();
                            xUserNode.SelectSingleNode("FORCE_AGENT_UPDATE").InnerText = ConfigSettings.configuration.force_agent_update.ToString();
                            xUserNode.SelectSingleNode("AGENT_LOG_KEY").InnerText = ConfigSettings.configuration.agent_log_key.ToString();

                            xUserNode.SelectSingleNode("AGENT_REMOTE_UPDATE").InnerText = ConfigSettings.configuration.agent_remote_update.ToString();
                            // A null update path keeps the value already in the file.
                            if (ConfigSettings.configuration.agent_remote_update_path != null){
                                xUserNode.SelectSingleNode("AGENT_REMOTE_UPDATE_PATH").InnerText = ConfigSettings.configuration.agent_remote_update_path.ToString();
                            }

                            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                            string[] assemblyVersion = assembly.FullName.Split(',');
                            string versionToUse = UpdateVersion.Trim();
                            if (versionToUse.Trim() == "0" || versionToUse.Trim() == ""){
                                if (assemblyVersion.Length > 1){
                                    versionToUse = assemblyVersion[1].Trim().Replace("Version=", "");
                                }
                            }
                            xUserNode.SelectSingleNode("TALVENO_VERSION").InnerText = versionToUse;

                           
                            xUserNode.SelectSingleNode("TRANSFORM_EMAIL_BODY").InnerText = ConfigSettings.configuration.transform_email_body.ToString();

                            xDoc.Save(FilePath);

                            break;
                        }
                    }
                    xDoc = null;
                }

                DebugTracking.SetDebugLogging(ConfigSettings.configuration.agent_log_enabled, Email);

            }catch(Exception err){
                ErrorTracking.WriteEventException("Talveno", 80002, err);    
            }
        }

    }
}
