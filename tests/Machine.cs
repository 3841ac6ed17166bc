using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// Every test works on the one machine state the product uses (shared config folder, the user's
// data folder, the registry), so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace talveno.tests
{
    /// <summary>
    /// Lays out the files that Outlook and the add-in would have left on a Windows machine.
    /// </summary>
    internal static class Machine
    {
        public const string Sid = "S-1-5-21-7-7-7-1001";

        public static string SharedDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talveno");
        public static string UserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "talveno");
        public static string SignatureDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
        public static string OutlookConfig => Path.Combine(SharedDir, "TalvenoOutlookConfig.xml");
        public static string AgentConfig => Path.Combine(UserDir, "TalvenoAgentConfig.xml");

        /// <summary>
        /// Clears what earlier runs left and writes an Outlook config holding these accounts,
        /// the first one current, as the add-in writes it on Windows.
        /// </summary>
        public static void Reset(params string[] Emails)
        {
            foreach (string dir in new[] { SharedDir, UserDir, SignatureDir })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            Registry.Users.DeleteSubKeyTree(Sid, false);
            Directory.CreateDirectory(SharedDir);
            Directory.CreateDirectory(SignatureDir);
            new XDocument(new XElement("USERS", Emails.Select((e, i) => new XElement("USER",
                new XElement("ACCOUNT_NAME", e),
                new XElement("EMAIL", e),
                new XElement("OUTLOOK_VERSION", "16.0.4266.1001"),
                new XElement("CURRENT_PROFILE", i == 0 ? "True" : "False"),
                new XElement("CURRENT_USER_DIR", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\talveno\"),
                new XElement("CURRENT_USER_ID", Sid),
                new XElement("PROMPT_RESTART", "False"))))).Save(OutlookConfig);
        }

        /// <summary>
        /// Gives the account a Windows user of its own: its data and signature folders live under a
        /// root of their own.
        /// </summary>
        public static string MoveToOwnFolder(string Email)
        {
            string root = Path.Combine(Path.GetTempPath(), "talveno-users", Email);
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            Directory.CreateDirectory(Path.Combine(root, "Microsoft", "Signatures"));
            SetOutlookValue(Email, "CURRENT_USER_DIR", root + @"\talveno\");
            return Path.Combine(root, "talveno", "TalvenoAgentConfig.xml");
        }

        public static void SetOutlookValue(string Email, string Node, string Value)
        {
            XDocument config = XDocument.Load(OutlookConfig);
            config.Descendants("USER").First(u => (string)u.Element("EMAIL") == Email).Element(Node).Value = Value;
            config.Save(OutlookConfig);
        }

        public static string Value(string File, string Email, string Node)
        {
            return XDocument.Load(File).Descendants("USER").First(u => (string)u.Element("EMAIL") == Email).Element(Node).Value;
        }
    }
}
