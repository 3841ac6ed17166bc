/*
 * Runs the single installer and the uninstaller in the test's own process by invoking their
 * assembly entry points, then checks the files and registry values they leave. Both tests first
 * put the add-in into Outlook's disabled state with DisableAddIn and end with AssertAddInEnabled,
 * so each program must also turn it back on. The first test points PATH at an msiexec in the stubs
 * folder that writes its command line to the file named by MSIEXEC_LOG.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace talveno.tests
{
    public class InstallTests : IClassFixture<Services>
    {
        private const string AddInKey = @"Software\Microsoft\Office\Outlook\Addins\talveno.outlook";
        private const string DisabledKey = @"Software\Microsoft\Office\16.0\Outlook\Resiliency\DisabledItems";

        private static void Run(string Program, params string[] Args)
        {
            // Loads the program by assembly name and calls its entry point with all arguments as
            // one string array, so it shares this process's registry and environment variables.
            Assembly.Load(Program).EntryPoint.Invoke(null, new object[] { Args });
        }

        /// <summary>
        /// An add-in that Outlook has turned off and listed as disabled.
        /// </summary>
        private static void DisableAddIn()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddInKey))
            {
                // 2 is the value set here; AssertAddInEnabled expects 3 once a program has run.
                key.SetValue("LoadBehavior", 2);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DisabledKey))
            {
                // Eight zero bytes followed by the add-in manifest path in UTF-16.
                key.SetValue("4F1A2B3C", new byte[8].Concat(Encoding.Unicode.GetBytes(@"c:\program files\talveno\talveno.outlook.vsto")).ToArray(), RegistryValueKind.Binary);
            }
        }

        private static void AssertAddInEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AddInKey))
            {
                Assert.Equal(3, key.GetValue("LoadBehavior"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DisabledKey))
            {
                // Every value under the key must be gone, not only the one DisableAddIn wrote.
                Assert.Empty(key.GetValueNames());
            }
        }

        [Fact]
        public void SingleInstallerUninstallsThe64BitPackage()
        {
            string log = Path.Combine(Path.GetTempPath(), "msiexec-test.log");
            // Deleting first leaves only this run's call in the log; File.Delete does nothing for
            // a missing file.
            File.Delete(log);
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            // Prepended so this msiexec is found before any other on the path.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Path.GetDirectoryName(Services.DataDir), "..", "msiexec") + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\Mail\Microsoft Outlook"))
            {
                // These two values describe a 64-bit Office 16.0 Outlook, and the logged call must
                // name the 64-bit package.
                key.SetValue("MSIOfficeLCID", new[] { @"Office\16.0\1033" }, RegistryValueKind.MultiString);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook"))
            {
                key.SetValue("Bitness", "x64");
            }
            DisableAddIn();

            Run("talveno.single.install", "/u", "/qn");

            string call = File.ReadAllText(log);
            Assert.StartsWith("msiexec /x ", call);
            Assert.Contains("Contoso_Installer_64.msi /qn | package: Placeholder for Talveno_Installer_64", call);
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso_Installer_64.msi")));
            AssertAddInEnabled();
        }

        [Fact]
        public void UninstallerRemovesEveryUsersSignatureAndData()
        {
            Machine.Reset("ann@tests.example", "bob@tests.example");
            string bobConfig = Machine.MoveToOwnFolder("bob@tests.example");
            Services.WriteUser("ann@tests.example");
            Services.WriteUser("bob@tests.example");
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature("ann@tests.example", false, "Full");
            new Talveno.Controller.Agent.Signature().SetTalvenoSignature("bob@tests.example", false, "Full");
            // Bob's config is root/talveno/TalvenoAgentConfig.xml, so two folders up is his root,
            // which holds his signature folder.
            string bobSignature = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(bobConfig)), "Microsoft", "Signatures", "Talveno.htm");
            Assert.True(File.Exists(bobSignature));
            DisableAddIn();

            // Run without arguments; it must clear both users' data, including Bob's separate
            // root.
            Run("talveno.uninstaller");

            Assert.False(File.Exists(Path.Combine(Machine.SignatureDir, "Talveno.htm")));
            Assert.False(File.Exists(bobSignature));
            Assert.False(Directory.Exists(Machine.UserDir));
            Assert.False(Directory.Exists(Path.GetDirectoryName(bobConfig)));
            Assert.False(Directory.Exists(Machine.SharedDir));
            AssertAddInEnabled();
        }
    }
}
