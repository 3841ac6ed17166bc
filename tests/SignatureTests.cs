/*
 * Runs signature registration end to end for accounts served from the services data folder and
 * checks the signature files, the agent and Outlook config values and Outlook's profile registry
 * key left behind. WriteProfile puts Ann's own Work signature on disk and names it as her default
 * in the profile key under the test SID, which Reset removes again. A call with false and "Full"
 * is the first registration; a call with true and an empty version is a refresh, and tests change
 * the served record between the two to see what the refresh replaces. The last tests cover
 * configuration pulls, banner choice by recipient and an unknown account.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Talveno.Controller.Object;
using Xunit;

namespace talveno.tests
{
    public class SignatureTests : IClassFixture<Services>
    {
        private const string Ann = "ann@tests.example";
        /// <summary>
        /// Under the test SID, so Reset, which deletes that whole tree, leaves each test without
        /// this key.
        /// </summary>
        private const string ProfileKey = Machine.Sid + @"\Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\00000002";

        private static string Signature(string Name)
        {
            return File.ReadAllText(Path.Combine(Machine.SignatureDir, Name));
        }

        private static string BackupDir()
        {
            // The agent config stores backslashes; swapping them gives a path Path.Combine can use
            // here.
            return Machine.Value(Machine.AgentConfig, Ann, "SIGNATURE_BACKUP_DIR").Replace('\\', '/');
        }

        /// <summary>
        /// Outlook's profile account key, with the user's own signature as the default.
        /// </summary>
        private static void WriteProfile()
        {
            using (RegistryKey key = Registry.Users.CreateSubKey(ProfileKey))
            {
                key.SetValue("Account Name", Ann);
                key.SetValue("New Signature", "Work");
            }
            File.WriteAllText(Path.Combine(Machine.SignatureDir, "Work.htm"), "<html><body><p>Ann, Work team</p></body></html>");
            File.WriteAllText(Path.Combine(Machine.SignatureDir, "Work.rtf"), "{\\rtf1 Ann, Work team}");
        }

        [Fact]
        public void OverwriteSignatureIsFetchedActivatedAndKeptAsBackup()
        {
            Machine.Reset(Ann);
            WriteProfile();
            Services.WriteUser(Ann, "overwrite", "Engineer");

            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, false, "Full");

            // The version passed at registration is stored as the app version.
            Assert.Equal("Full", Machine.Value(Machine.AgentConfig, Ann, "TALVENO_APP_VERSION"));
            Assert.Equal("overwrite", Machine.Value(Machine.AgentConfig, Ann, "SYNC_METHOD"));
            Assert.Contains("/uc/", Machine.Value(Machine.AgentConfig, Ann, "AGENT_USER_LINK"));
            Assert.Contains("Engineer", File.ReadAllText(Path.Combine(BackupDir(), "NEW.htm")));
            Assert.Contains("c_" + Services.SpringBanner, Signature("Talveno.htm"));
            // In overwrite mode the served signature replaces the user's own text.
            Assert.DoesNotContain("Work team", Signature("Talveno.htm"));
            using (RegistryKey key = Registry.Users.OpenSubKey(ProfileKey))
            {
                // The profile default now names the Talveno signature.
                Assert.Equal("Talveno", key.GetValue("New Signature"));
            }
            Assert.Equal("True", Machine.Value(Machine.OutlookConfig, Ann, "PROMPT_RESTART"));
            // Reset to False so the refresh below can show it does not ask for a restart again.
            Machine.SetOutlookValue(Ann, "PROMPT_RESTART", "False");

            Services.WriteUser(Ann, "overwrite", "Director");
            // The refresh moves the previous NEW.htm to BACKUP.htm and writes the served Director
            // signature as NEW.htm.
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, true, "");

            Assert.Contains("Engineer", File.ReadAllText(Path.Combine(BackupDir(), "BACKUP.htm")));
            Assert.Contains("Director", File.ReadAllText(Path.Combine(BackupDir(), "NEW.htm")));
            Assert.Contains("Director", Signature("Talveno.htm"));
            Assert.Equal("False", Machine.Value(Machine.OutlookConfig, Ann, "PROMPT_RESTART"));
            // The default is still Work although the profile key now names Talveno, so the refresh
            // does not take its own signature for the user's.
            Assert.Equal("Work", Machine.Value(Machine.AgentConfig, Ann, "NEW_SIGNATURE_DEFAULT_NAME"));
        }

        [Fact]
        public void AppendAddsTheBannerToTheUsersOwnSignature()
        {
            Machine.Reset(Ann);
            WriteProfile();
            Services.WriteUser(Ann, "append");

            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, false, "Full");

            string html = Signature("Talveno.htm");
            Assert.Contains("Work team", html);
            Assert.Contains("c_" + Services.SpringBanner, html);
            // The user's signature comes first and the banner after it.
            Assert.True(html.IndexOf("Work team") < html.IndexOf("c_" + Services.SpringBanner));
            Assert.Equal("Work", Machine.Value(Machine.AgentConfig, Ann, "NEW_SIGNATURE_DEFAULT_NAME"));
            // The RTF copy is the user's own file unchanged.
            Assert.Equal("{\\rtf1 Ann, Work team}", Signature("Talveno.rtf"));

            // The refresh takes the previous banner out and adds the new one, once.
            string record = Path.Combine(Services.DataDir, Ann + ".json");
            // Only the banner id in the served record changes between the two calls.
            File.WriteAllText(record, File.ReadAllText(record).Replace(Services.SpringBanner, "summer0offer0banner00003"));
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, true, "");

            html = Signature("Talveno.htm");
            // Work team appearing once shows the refresh rebuilt from the user's own signature
            // instead of adding to the last result.
            Assert.Equal(html.IndexOf("Work team"), html.LastIndexOf("Work team"));
            Assert.Contains("c_summer0offer0banner00003", html);
            Assert.DoesNotContain("c_" + Services.SpringBanner, html);
            // Append mode uses neither the served name nor the title.
            Assert.DoesNotContain("Test User", html);
            Assert.DoesNotContain("Engineer", html);
        }

        [Fact]
        public void AppendWithoutARegistryDefaultUsesTheBannerThenTheOneOwnSignature()
        {
            Machine.Reset(Ann);
            // No WriteProfile here, so Outlook's profile key is absent and no default can be read
            // from the registry.
            Services.WriteUser(Ann, "append");

            // No signature of the user's own: the banner alone becomes the signature.
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, false, "Full");
            Assert.Contains("c_" + Services.SpringBanner, Signature("Talveno.htm"));

            // One signature of the user's own beside the banner is the user's default.
            File.WriteAllText(Path.Combine(Machine.SignatureDir, "Work.htm"), "<html><body><p>Ann, Work team</p></body></html>");
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, true, "");
            // Work.htm gives the stored name Work, without its extension.
            Assert.Equal("Work", Machine.Value(Machine.AgentConfig, Ann, "NEW_SIGNATURE_DEFAULT_NAME"));
        }

        [Fact]
        public void AppendWithRoamingSignaturesWritesTheRoamingName()
        {
            Machine.Reset(Ann);
            WriteProfile();
            // An empty Setup key is enough for registration to write the file name that carries
            // the account.
            Registry.Users.CreateSubKey(Machine.Sid + @"\Software\Microsoft\Office\16.0\Outlook\Setup").Close();
            Services.WriteUser(Ann, "append");

            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, false, "Full");

            string html = Signature("Talveno (" + Ann + ").htm");
            Assert.Contains("Work team", html);
            Assert.Contains("c_" + Services.SpringBanner, html);
        }

        [Fact]
        public void FailedRegistrationOfOneAccountKeepsTheOthersData()
        {
            const string Bob = "bob@tests.example";
            Machine.Reset(Ann, Bob);
            Services.WriteUser(Ann);
            Services.WriteUser(Bob);
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, false, "Full");
            string annSignature = Path.Combine(BackupDir(), "NEW.htm");
            XDocument outlookConfig = XDocument.Load(Machine.OutlookConfig);
            // Reset writes accounts in order, so the last OUTLOOK_VERSION is Bob's.
            outlookConfig.Descendants("OUTLOOK_VERSION").Last().Remove();
            outlookConfig.Save(Machine.OutlookConfig);

            // Bob's account lacks a value, so his registration fails; Ann's data stays.
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Bob, false, "Full");

            Assert.True(File.Exists(annSignature));
            // Ann's backup folder is unchanged.
            Assert.Equal(BackupDir(), Path.GetDirectoryName(annSignature));
        }

        [Fact]
        public void ConfigurationStoresTheServedIntervals()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature(Ann, false, "Full");
            // With an empty configuration the update interval defaults to 900.
            Assert.Equal("900", Machine.Value(Machine.AgentConfig, Ann, "AGENT_UPDATE_INTERVAL"));

            Services.WriteUser(Ann, Configuration: "{ \"agent_configuration_interval\": 600, \"agent_update_interval\": 300, \"force_agent_update\": true }");
            // SetConfiguration reports success with true; the served record has changed since
            // registration.
            Assert.True(new Talveno.Controller.Agent.Configuration().SetConfiguration(Ann));

            Assert.Equal("600", Machine.Value(Machine.AgentConfig, Ann, "AGENT_CONFIGURATION_INTERVAL"));
            Assert.Equal("300", Machine.Value(Machine.AgentConfig, Ann, "AGENT_UPDATE_INTERVAL"));
            // The JSON true is stored as the string True.
            Assert.Equal("True", Machine.Value(Machine.AgentConfig, Ann, "FORCE_AGENT_UPDATE"));
        }

        [Fact]
        public void BannersFollowTheRecipient()
        {
            Services.WriteUser(Ann);
            Talveno.Controller.Outlook.Banners banners = new Talveno.Controller.Outlook.Banners();

            UserBanner all = banners.GetUserBanners(Ann);
            // Without a recipient, the campaign with no recipients is selected and the other is
            // the single option.
            Assert.Equal(Services.SpringBanner, all.selected_campaign.data.id);
            Assert.Equal(Services.ClientBanner, Assert.Single(all.other_options.data).id);

            // With the flag set and a recipient the client campaign lists, that campaign is
            // chosen, and its height comes back as the string 60.
            UserBanner client = banners.GetUserBanners(Ann, true, "someone@client.example");
            Assert.Equal(Services.ClientBanner, client.selected_campaign.data.id);
            Assert.Equal("60", client.selected_campaign.data.attributes.image_height);
            Assert.Contains(client.selected_campaign.data.attributes.clickthrough, client.selected_campaign.data.attributes.image);

            // An account with no served record gives null.
            Assert.Null(banners.GetUserBanners("nobody@tests.example"));
        }

        [Fact]
        public void UnknownUserGetsNoSignature()
        {
            // The Outlook config holds this account but the services have no record of it.
            Machine.Reset("nobody@tests.example");

            Assert.False(new Talveno.Controller.Agent.Signature().IsTalvenoSignature("nobody@tests.example"));
            // Save reports the failure as the string FAILED.
            Assert.Equal("FAILED", new Talveno.Controller.Outlook.Configuration().Save("nobody@tests.example", "nobody@tests.example", "16.0.4266.1001", "Full"));
        }
    }
}
