/*
 * Drives the agent service as its host would: StartAgent invokes the non-public OnStart through
 * reflection, and Tick calls a named timer callback directly, so no test waits for the real
 * timers. Each test resets the machine, writes the account's record into the services data folder
 * and registers the account before starting the agent. Records rewritten after registration change
 * only what the services return next, so the asserts show what each tick fetched and wrote. The
 * last test runs ProjectInstaller with one context parameter at a time.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Threading;
using talveno.service;
using Xunit;
using static Talveno.Controller.Shared.Action;

namespace talveno.tests
{
    public class ServiceTests : IClassFixture<Services>
    {
        private const string Ann = "ann@tests.example";
        private const string Bob = "bob@tests.example";

        /// <summary>
        /// Starts the agent as the service host would, then lets a timer fire now rather than
        /// in 15 minutes.
        /// </summary>
        private static Agent StartAgent()
        {
            Agent agent = new Agent();
            // An empty argument array, as for a start with no arguments.
            typeof(Agent).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, new object[] { new string[0] });
            return agent;
        }

        private static void Tick(Agent Agent, string Timer)
        {
            // Timer callbacks take one object; null is passed as the state.
            typeof(Agent).GetMethod(Timer, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Agent, new object[] { null });
        }

        /// <summary>
        /// What the add-in does for each account when Outlook starts.
        /// </summary>
        private static void Register(params string[] Emails)
        {
            foreach (string email in Emails)
            {
                new Talveno.Controller.Agent.Signature().SetTalvenoSignature(email, false, "Full");
            }
        }

        [Fact]
        public void ConfigTimerPullsTheConfigurationRenewsTheKeyAndSwitchesLogging()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            Register(Ann);
            string keyFile = Path.Combine(Machine.SharedDir, "key.txt");
            File.WriteAllText(keyFile, "old-key");
            // An empty key with a path stores the file's old-key and remembers the path; the
            // new-key written next reaches storage only through a refresh.
            APIAuthorization.SetAuthorizationKey("", keyFile);
            File.WriteAllText(keyFile, "new-key");
            Services.WriteUser(Ann, Configuration: "{ \"agent_configuration_interval\": 600, \"agent_log_enabled\": true }");

            Agent agent = StartAgent();
            Assert.False(DebugTracking.IsDebugEnabled());
            // The config tick fetches the rewritten configuration, rereads the key file and turns
            // logging on from agent_log_enabled.
            Tick(agent, "DoConfig");

            Assert.Equal("600", Machine.Value(Machine.AgentConfig, Ann, "AGENT_CONFIGURATION_INTERVAL"));
            Assert.Equal("new-key", APIAuthorization.GetAuthorizationKey());
            Assert.True(DebugTracking.IsDebugEnabled());
        }

        [Fact]
        public void ConfigTimerPullsEveryUserWhenTheirFoldersDiffer()
        {
            Machine.Reset(Ann, Bob);
            // Bob's agent config now lives under his own root, so the tick has to write into each
            // user's folder.
            string bobConfig = Machine.MoveToOwnFolder(Bob);
            Services.WriteUser(Ann);
            Services.WriteUser(Bob);
            Register(Ann, Bob);
            Services.WriteUser(Ann, Configuration: "{ \"agent_update_interval\": 120 }");
            Services.WriteUser(Bob, Configuration: "{ \"agent_update_interval\": 240 }");

            Tick(StartAgent(), "DoConfig");

            Assert.Equal("120", Machine.Value(Machine.AgentConfig, Ann, "AGENT_UPDATE_INTERVAL"));
            Assert.Equal("240", Machine.Value(bobConfig, Bob, "AGENT_UPDATE_INTERVAL"));
        }

        [Fact]
        public void SignatureTimerRefreshesDueUsersAndOfASharedFolderOnlyTheCurrentOne()
        {
            Machine.Reset(Ann, Bob);
            // The agent keeps due times to the whole second, so an interval of 2 s is not due at
            // once, whatever the millisecond the first tick comes at.
            Services.WriteUser(Ann, Configuration: "{ \"agent_update_interval\": 2 }");
            Services.WriteUser(Bob, Configuration: "{ \"agent_update_interval\": 2 }");
            Register(Ann, Bob);
            // The title changes after registration, so Talveno.htm still holds Engineer until the
            // accounts are due.
            Services.WriteUser(Ann, Title: "Director");
            Services.WriteUser(Bob, Title: "Director");

            Agent agent = StartAgent();
            Tick(agent, "DoSignature");
            Assert.DoesNotContain("Director", File.ReadAllText(Path.Combine(Machine.SignatureDir, "Talveno.htm")));
            // Three seconds pass the two-second interval, so the second tick finds both accounts
            // due.
            Thread.Sleep(3000);
            Tick(agent, "DoSignature");

            Assert.Contains("Director", File.ReadAllText(Path.Combine(Machine.Value(Machine.AgentConfig, Ann, "SIGNATURE_BACKUP_DIR").Replace('\\', '/'), "NEW.htm")));
            // Both accounts share the signature folder and Ann is current, so only Ann's signature
            // reaches Talveno.htm, while Bob's NEW.htm still holds Engineer.
            Assert.Contains("Director", File.ReadAllText(Path.Combine(Machine.SignatureDir, "Talveno.htm")));
            Assert.Contains("Engineer", File.ReadAllText(Path.Combine(Machine.Value(Machine.AgentConfig, Bob, "SIGNATURE_BACKUP_DIR").Replace('\\', '/'), "NEW.htm")));
        }

        private static void Install(string Parameter, string Value)
        {
            ProjectInstaller installer = new ProjectInstaller();
            // A context without a log file or command line arguments; the parameter is then set by
            // hand.
            installer.Context = new InstallContext(null, new string[0]);
            installer.Context.Parameters[Parameter] = Value;
            // Mono cannot register a service, so what follows the key may throw here.
            Record.Exception(() => installer.Install(new Hashtable()));
        }

        [Fact]
        public void InstallStoresTheGivenKeyOrTheKeyFilesContents()
        {
            Machine.Reset();
            string keyFile = Path.Combine(Machine.SharedDir, "key.txt");
            File.WriteAllText(keyFile, "file-key");

            // The bars around the given key are not stored.
            Install("AuthKey", "|given-key|");
            Assert.Equal("given-key", APIAuthorization.GetAuthorizationKey());

            // With AuthPath the file's contents replace the key set before.
            Install("AuthPath", keyFile);
            Assert.Equal("file-key", APIAuthorization.GetAuthorizationKey());
        }
    }
}
