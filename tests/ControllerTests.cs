/*
 * Checks the shared controller helpers against files on disk: lookups in the Outlook and agent XML
 * configs, link and banner detection in signature HTML, recipient tagging of mail items, API key
 * storage and the debug log. Most tests begin with Machine.Reset, which clears the shared, user
 * and signature folders and writes a fresh Outlook config, so WriteAgentConfig has to come after
 * it. Mail items are built directly from the interop types, with recipients added in the order
 * given.
 */
using System.IO;
using System.Xml.Linq;
using Microsoft.Office.Interop.Outlook;
using Xunit;
using static Talveno.Controller.Shared.Action;
using Shared = Talveno.Controller.Shared.Action;

namespace talveno.tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Arguments come in email and signature folder pairs, so (ann, sigs-a, bob, sigs-b) makes
        /// two USER nodes; the count must be even or the last pair reads past the array.
        /// </summary>
        private static void WriteAgentConfig(params string[] EmailAndSignatureDir)
        {
            // Reset deletes the user folder, and Save does not create missing folders, so the
            // folder is made again here.
            Directory.CreateDirectory(Machine.UserDir);
            XElement users = new XElement("USERS");
            for (int i = 0; i < EmailAndSignatureDir.Length; i += 2)
            {
                users.Add(new XElement("USER", new XElement("EMAIL", EmailAndSignatureDir[i]), new XElement("OUTLOOK_SIGNATURE_DIR", EmailAndSignatureDir[i + 1])));
            }
            new XDocument(users).Save(Machine.AgentConfig);
        }

        private static MailItem Mail(params string[] Addresses)
        {
            MailItem mail = new MailItem();
            foreach (string address in Addresses)
            {
                mail.Recipients.Add(new Recipient { Address = address });
            }
            return mail;
        }

        [Fact]
        public void ConfigLookupsReadTheUsersNodes()
        {
            Machine.Reset("ann@corp.example", "bob@corp.example");
            WriteAgentConfig("ann@corp.example", "sigs-a", "bob@corp.example", "sigs-b");

            // Matching ignores case in both the node name and the email, so a lower-case key and
            // an upper-cased local part still find Ann's node and the version Reset wrote.
            Assert.Equal("16.0.4266.1001", ConfigurationFile.GetOutlookConfigValue("outlook_version", "ANN@corp.example"));
            // An account with no USER node gives an empty string.
            Assert.Equal("", ConfigurationFile.GetOutlookConfigValue("OUTLOOK_VERSION", "nobody@corp.example"));
            Assert.Equal("sigs-b", ConfigurationFile.GetTalvenoConfigValue("OUTLOOK_SIGNATURE_DIR", "bob@corp.example"));
            Assert.True(ConfigurationFile.IsCurrentOutlookUser("ann@corp.example"));
            Assert.False(ConfigurationFile.IsCurrentOutlookUser("bob@corp.example"));
            // Different folders mean no sharing; once the rewrite below gives both accounts
            // "sigs", Ann counts as sharing.
            Assert.False(ConfigurationFile.IsSharingSignatureDirectory("ann@corp.example"));

            WriteAgentConfig("ann@corp.example", "sigs", "bob@corp.example", "sigs");
            Assert.True(ConfigurationFile.IsSharingSignatureDirectory("ann@corp.example"));
        }

        [Fact]
        public void TalvenoLinksAreFoundInAnchorsBeforeImages()
        {
            string id = "abcdefghijklmnopqrstuvwx";
            string link = "https://campaigns.example/uc/" + id + "/c_" + id + "/b_" + id;

            Assert.True(Shared.Talveno.IsTalvenoLink(link));
            // A /uc/ segment with a valid id is enough; the c_ and b_ parts are not required,
            // while the upper-case id of the same length below is rejected.
            Assert.True(Shared.Talveno.IsTalvenoLink("https://x.example/uc/" + id + "/other"));
            Assert.False(Shared.Talveno.IsTalvenoLink("https://x.example/uc/ABCDEFGHIJKLMNOPQRSTUVWX/"));

            // The anchor's href is returned even though the image comes first in the HTML.
            Assert.Equal(link, Shared.Talveno.GetCurrentBanner("<img src=\"" + link + "/image.png\"><a href=\"" + link + "\">x</a>"));
            // An anchor whose href is not a product link is passed over, and the image source is
            // returned with its /image.png.
            Assert.Equal(link + "/image.png", Shared.Talveno.GetCurrentBanner("<a href=\"https://x.example/\"><img src=\"" + link + "/image.png\"></a>"));
            Assert.Equal("", Shared.Talveno.GetCurrentBanner("<p>no banner</p>"));
        }

        [Fact]
        public void EmailTaggingNamesTheSingleTarget()
        {
            Machine.Reset("ann@corp.example");

            Assert.Equal("carl@client.example", Shared.Talveno.EmailTagging(Mail("carl@client.example"), "ann@corp.example"));
            Assert.Equal("someone@corp.example", Shared.Talveno.EmailTagging(Mail("bob@corp.example", "dan@corp.example"), "ann@corp.example"));
            Assert.Equal("someone@client.example", Shared.Talveno.EmailTagging(Mail("bob@corp.example", "carl@client.example"), "ann@corp.example"));
            Assert.Equal("", Shared.Talveno.EmailTagging(Mail("carl@client.example", "eve@other.example"), "ann@corp.example"));
        }

        [Fact]
        public void EmailTaggingReadsTheSmtpAddressOfAnExchangeRecipient()
        {
            Machine.Reset("ann@corp.example");
            // An Exchange-form address is not an email address, so the tag has to come from the
            // recipient's property accessor.
            MailItem mail = Mail("/o=Corp/ou=Exchange/cn=Recipients/cn=carl");
            mail.Recipients[1].PropertyAccessor = new PropertyAccessor();
            mail.Recipients[1].PropertyAccessor.Properties["http://schemas.microsoft.com/mapi/proptag/0x39FE001E"] = "carl@client.example";

            Assert.Equal("carl@client.example", Shared.Talveno.EmailTagging(mail, "ann@corp.example"));
            Assert.Equal("", Shared.Talveno.EmailTagging(Mail("/o=Corp/cn=nobody"), "ann@corp.example"));
        }

        [Fact]
        public void ApiKeyIsSetRenewedAndRemoved()
        {
            Machine.Reset();
            string keyFile = Path.Combine(Machine.SharedDir, "key.txt");

            APIAuthorization.SetAuthorizationKey("direct-key", "");
            Assert.Equal("direct-key", APIAuthorization.GetAuthorizationKey());

            File.WriteAllText(keyFile, "file-key\n");
            // A non-empty path wins over the given key, and the trailing newline in the file is
            // not kept.
            APIAuthorization.SetAuthorizationKey("ignored", keyFile);
            Assert.Equal("file-key", APIAuthorization.GetAuthorizationKey());

            File.WriteAllText(keyFile, "renewed-key");
            APIAuthorization.UpdateKeyFromPath();
            Assert.Equal("renewed-key", APIAuthorization.GetAuthorizationKey());

            // Update with an empty path drops the remembered path, so the later UpdateKeyFromPath
            // leaves replaced-key instead of rereading key.txt.
            APIAuthorization.Update("replaced-key", "");
            Assert.Equal("replaced-key", APIAuthorization.GetAuthorizationKey());
            APIAuthorization.UpdateKeyFromPath();
            Assert.Equal("replaced-key", APIAuthorization.GetAuthorizationKey());

            APIAuthorization.Remove();
            Assert.False(File.Exists(APIAuthorization.GetAuthorizationFile()));
            Assert.Equal("", APIAuthorization.GetAuthorizationKey());
        }
    
        [Fact]
        public void DebugLogWritesOnlyWhileSwitchedOnAndIsClearedWhenLarge()
        {
            Machine.Reset();
            string log = Path.Combine(Machine.SharedDir, "TalvenoDebugLog.txt");

            // With no debug setting on disk, logging stays off, so the next line is dropped and no
            // log file appears.
            ConfigurationFile.GetDebugConfig();
            DebugTracking.WriteDebugLine("Test", "while off");
            Assert.False(DebugTracking.IsDebugEnabled());
            Assert.False(File.Exists(log));

            DebugTracking.SetDebugLogging(true);
            // Written twice, yet only one line starts with the prefix checked below: the repeat is
            // not logged again, and the comma in the message becomes a tilde so it does not split
            // the fields.
            DebugTracking.WriteDebugLine("Test", "first, line");
            DebugTracking.WriteDebugLine("Test", "first, line");
            Assert.True(DebugTracking.IsDebugEnabled());
            Assert.Single(File.ReadAllLines(log), l => l.StartsWith("Test,first~ line,"));

            File.WriteAllText(Path.Combine(Machine.SharedDir, "TalvenoDebugLog_Sent.txt"), "sent");
            DebugTracking.ClearLogFile();
            Assert.True(File.Exists(log));
            Assert.False(File.Exists(Path.Combine(Machine.SharedDir, "TalvenoDebugLog_Sent.txt")));
            // Over 100001 more characters make the log large enough for the next ClearLogFile to
            // delete it, while the smaller log above was kept.
            File.AppendAllText(log, new string('x', 100001));
            DebugTracking.ClearLogFile();
            Assert.False(File.Exists(log));
        }
    }
}
