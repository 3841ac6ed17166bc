using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using talveno.outlook;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Message = talveno.outlook.Message;
using Xunit;

namespace talveno.tests
{
    public class AddInTests : IClassFixture<Services>
    {
        private const string Ann = "ann@tests.example";
        private Application outlook;

        private class RibbonUI : IRibbonUI
        {
        }

        private class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
            public object Context { get; set; }
        }

        /// <summary>
        /// Outlook with one account starts the add-in and loads its ribbon.
        /// </summary>
        private Ribbon StartOutlook(out TalvenoAddIn AddIn, string Email = Ann)
        {
            outlook = new Application { Version = "16.0.4266.1001" };
            outlook.Session.CurrentUser = new Recipient { Name = Email, Address = Email };
            outlook.Session.Accounts.Add(new Account { DisplayName = Email, SmtpAddress = Email });
            AddIn = new TalvenoAddIn();
            AddIn.Load(outlook);
            Ribbon ribbon = (Ribbon)AddIn.RequestRibbon();
            ribbon.Ribbon_Load(new RibbonUI());
            return ribbon;
        }

        private static MailItem Mail(string Html, params string[] To)
        {
            MailItem mail = new MailItem { HTMLBody = Html, EntryID = System.Guid.NewGuid().ToString() };
            foreach (string address in To)
            {
                mail.Recipients.Add(new Recipient { Address = address });
            }
            return mail;
        }

        /// <summary>
        /// Outlook's message loop, which the pane's banner images load through.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 25; i++)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The pane docked in a shown window, where the user can click it.
        /// </summary>
        private static Control ShownPane(TalvenoAddIn AddIn)
        {
            Form window = new Form();
            window.Controls.Add(Assert.Single(AddIn.CustomTaskPanes).Control);
            window.Show();
            Pump();
            return window;
        }

        private static string LabelText(Control Pane)
        {
            return string.Join("\n", Pane.Controls.Find("pnlBanners", true)[0].Controls.OfType<Label>().Select(l => l.Text));
        }

        [Fact]
        public void StartRegistersAccountsAndPromptsForRestartAndCloseMarksThemNotCurrent()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            Machine.SetOutlookValue(Ann, "PROMPT_RESTART", "True");
            Machine.SetOutlookValue(Ann, "CURRENT_PROFILE", "False");

            StartOutlook(out TalvenoAddIn addIn);

            Assert.Contains("c_" + Services.SpringBanner, File.ReadAllText(Path.Combine(Machine.SignatureDir, "Talveno.htm")));
            Assert.Equal("True", Machine.Value(Machine.OutlookConfig, Ann, "CURRENT_PROFILE"));
            Assert.Equal("False", Machine.Value(Machine.OutlookConfig, Ann, "PROMPT_RESTART"));
            Form prompt = Assert.Single(System.Windows.Forms.Application.OpenForms.OfType<Message>());
            Assert.Contains("restart Outlook", prompt.Controls.Find("rtbMain", true)[0].Text);
            prompt.Close();

            addIn.OnShutdown();

            Assert.Equal("False", Machine.Value(Machine.OutlookConfig, Ann, "CURRENT_PROFILE"));
        }

        [Fact]
        public void BannerPaneListsTheOffersAndChoosingOneRewritesTheMail()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            Ribbon ribbon = StartOutlook(out TalvenoAddIn addIn);
            MailItem mail = Mail(File.ReadAllText(Path.Combine(Machine.SignatureDir, "Talveno.htm")), "bob@tests.example", "carl@client.example");

            Inspector first = new Inspector { CurrentItem = mail };
            ribbon.btnBanners_Click(new RibbonControl { Context = first });
            Control window = ShownPane(addIn);

            Assert.Contains("2 options", LabelText(window));
            Assert.True(((RadioButton)window.Controls.Find("rdo" + Services.SpringBanner, true)[0]).Checked);
            RadioButton client = (RadioButton)window.Controls.Find("rdo" + Services.ClientBanner, true)[0];
            Assert.False(client.Checked);
            client.PerformClick();

            Assert.True(client.Checked);
            Assert.Equal(2, mail.HTMLBody.Split(new[] { "c_" + Services.ClientBanner }, System.StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain(Services.SpringBanner, mail.HTMLBody);
            Assert.Contains("height=\"60\"", mail.HTMLBody);

            // Each compose window toggles its own pane.
            Inspector second = new Inspector { CurrentItem = Mail("<p>plain</p>", "carl@client.example") };
            ribbon.btnBanners_Click(new RibbonControl { Context = second });
            Assert.Equal(2, addIn.CustomTaskPanes.Count);
            ribbon.btnBanners_Click(new RibbonControl { Context = second });
            Assert.Same(first, Assert.Single(addIn.CustomTaskPanes).Window);
            ribbon.btnBanners_Click(new RibbonControl { Context = first });
            Assert.Empty(addIn.CustomTaskPanes);
            window.Dispose();
        }

        [Fact]
        public void InlinePaneClosesWhenAnotherItemIsSelected()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            Ribbon ribbon = StartOutlook(out TalvenoAddIn addIn);
            Explorer explorer = outlook.ActiveExplorer();
            explorer.ActiveInlineResponse = Mail(File.ReadAllText(Path.Combine(Machine.SignatureDir, "Talveno.htm")), "carl@client.example");

            ribbon.btnBannersInline_Click(new RibbonControl { Context = explorer });
            CustomTaskPane pane = Assert.Single(addIn.CustomTaskPanes);
            Pump();
            Assert.Null(pane.Window);
            Assert.True(pane.Visible);
            explorer.OnSelectionChange();
            Assert.Single(addIn.CustomTaskPanes);

            explorer.ActiveInlineResponse = Mail("<p>another reply</p>");
            explorer.OnSelectionChange();

            Assert.Empty(addIn.CustomTaskPanes);
        }

        [Fact]
        public void PaneTellsWhenTheMailHasNoBannerOrTheServiceIsUnreachable()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            Ribbon ribbon = StartOutlook(out TalvenoAddIn addIn);
            string signature = File.ReadAllText(Path.Combine(Machine.SignatureDir, "Talveno.htm"));

            ribbon.btnBanners_Click(new RibbonControl { Context = new Inspector { CurrentItem = Mail("<p>plain</p>", "carl@client.example") } });
            Assert.Contains("no Talveno Banner", LabelText(Assert.Single(addIn.CustomTaskPanes).Control));

            ribbon = StartOutlook(out addIn, "nobody@tests.example");
            ribbon.btnBanners_Click(new RibbonControl { Context = new Inspector { CurrentItem = Mail(signature, "carl@client.example") } });
            Assert.Contains("Unable to load alternate banners", LabelText(Assert.Single(addIn.CustomTaskPanes).Control));
        }

        [Fact]
        public void RibbonXmlNamesItsCallbacksAndTheGroupFollowsBannerSelection()
        {
            Machine.Reset(Ann);
            Services.WriteUser(Ann);
            Ribbon ribbon = StartOutlook(out TalvenoAddIn addIn);

            Assert.Contains("onAction=\"btnBannersInline_Click\"", ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
            Assert.Contains("onAction=\"btnBanners_Click\"", ribbon.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            Assert.Contains("onLoad=\"Ribbon_Load\"", ribbon.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            Assert.Null(ribbon.GetCustomUI("Microsoft.Outlook.Appointment"));
            Assert.NotNull(ribbon.imageTalveno_GetImage(new RibbonControl()));

            Assert.True(ribbon.talvenoVisible_OnGetVisible(new RibbonControl()));
            Services.WriteUser(Ann, BannerSelection: false);
            Assert.False(ribbon.talvenoVisible_OnGetVisible(new RibbonControl()));
        }

        [Fact]
        public void PromptsReadTheirTextFromTheResources()
        {
            Message update = new Message(Message.MessageType.Update);
            update.Show();
            Assert.Contains("update", update.Controls.Find("rtbMain", true)[0].Text);
            update.Close();
        }
    }
}
