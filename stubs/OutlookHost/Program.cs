// Stand-in for Outlook as the add-in's host: it plays Outlook's part and no more. It makes the
// Application with the accounts on its command line, creates the add-in and raises Startup, reads
// the ribbon XML for both ribbon ids and calls the callbacks it names, opens one window for a mail
// being composed (or, with --inline, the main window's inline reply) with the ribbon's visible
// buttons and the add-in's task panes docked in it, and when the window closes prints the mail's
// HTML body and raises Shutdown.
// Usage: mono OutlookHost.exe --account "Name|address" [--account ...] --body mail.htm
//        [--to address ...] [--inline] [--version 16.0.4266.1001]
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using talveno.outlook;

namespace OutlookHost
{
    internal class RibbonUI : IRibbonUI
    {
    }

    internal class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
    }

    internal static class Program
    {
        private static string[] Options(string[] args, string name)
        {
            return args.Select((a, i) => new { a, i }).Where(x => x.a == name && x.i + 1 < args.Length).Select(x => args[x.i + 1]).ToArray();
        }

        [STAThread]
        private static void Main(string[] args)
        {
            Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application { Version = Options(args, "--version").FirstOrDefault() ?? "16.0.4266.1001" };
            foreach (string account in Options(args, "--account"))
            {
                string[] parts = account.Split('|');
                Recipient user = new Recipient { Name = parts.Last(), Address = parts.Last() };
                outlook.Session.Accounts.Add(new Account { DisplayName = parts[0], SmtpAddress = parts.Last(), CurrentUser = user });
                // Outlook names the current user of an account without a directory by its address.
                outlook.Session.CurrentUser = outlook.Session.CurrentUser ?? user;
            }
            MailItem mail = new MailItem { HTMLBody = File.ReadAllText(Options(args, "--body").Single()), EntryID = Guid.NewGuid().ToString("N") };
            foreach (string address in Options(args, "--to"))
            {
                mail.Recipients.Add(new Recipient { Name = address, Address = address });
            }
            bool inline = args.Contains("--inline");
            Inspector inspector = inline ? null : new Inspector { CurrentItem = mail };
            outlook.Explorer.ActiveInlineResponse = inline ? mail : null;

            System.Windows.Forms.Application.EnableVisualStyles();
            TalvenoAddIn addIn = new TalvenoAddIn();
            addIn.Load(outlook);
            IRibbonExtensibility ribbon = addIn.RequestRibbon();

            Form window = new Form { Text = (inline ? "Inbox - Reply" : "Untitled - Message (HTML)") + " - Outlook", Size = new Size(1100, 650) };
            TextBox body = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = mail.HTMLBody };
            Panel panes = new Panel { Dock = DockStyle.Right, Visible = false };
            FlowLayoutPanel ribbonBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, BackColor = SystemColors.ControlLight };
            window.Controls.AddRange(new Control[] { body, panes, ribbonBar });

            foreach (string ribbonId in new[] { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Mail.Compose" })
            {
                XDocument ui = XDocument.Parse(ribbon.GetCustomUI(ribbonId));
                string onLoad = (string)ui.Root.Attribute("onLoad");
                if (onLoad != null)
                {
                    Call(ribbon, onLoad, new RibbonUI());
                }
                if (ribbonId != (inline ? "Microsoft.Outlook.Explorer" : "Microsoft.Outlook.Mail.Compose"))
                {
                    continue;
                }
                foreach (XElement button in ui.Descendants().Where(e => e.Name.LocalName == "button"))
                {
                    RibbonControl control = new RibbonControl { Id = (string)button.Attribute("id"), Context = inline ? (object)outlook.Explorer : inspector };
                    XElement group = button.Ancestors().First(e => e.Name.LocalName == "group");
                    if (group.Attribute("getVisible") != null && !(bool)Call(ribbon, (string)group.Attribute("getVisible"), control))
                    {
                        continue;
                    }
                    Button pressed = new Button { Text = (string)button.Attribute("label"), Height = 60, Width = 80, TextImageRelation = TextImageRelation.ImageAboveText };
                    if (button.Attribute("getImage") != null)
                    {
                        pressed.Image = (Image)Call(ribbon, (string)button.Attribute("getImage"), control);
                    }
                    string onAction = (string)button.Attribute("onAction");
                    pressed.Click += (sender, e) => Call(ribbon, onAction, control);
                    ribbonBar.Controls.Add(pressed);
                }
            }

            // Outlook keeps the window in step with the mail and docks the visible panes that
            // belong to this window (a pane added without a window belongs to the main window).
            Timer refresh = new Timer { Interval = 300 };
            refresh.Tick += (sender, e) =>
            {
                if (body.Text != mail.HTMLBody)
                {
                    body.Text = mail.HTMLBody;
                }
                CustomTaskPane[] docked = addIn.CustomTaskPanes.Where(p => p.Visible && (p.Window == null || p.Window == inspector)).ToArray();
                foreach (Control old in panes.Controls.Cast<Control>().Where(c => !docked.Any(p => p.Control == c)).ToArray())
                {
                    panes.Controls.Remove(old);
                }
                foreach (CustomTaskPane pane in docked.Where(p => !panes.Controls.Contains(p.Control)))
                {
                    pane.Control.Dock = DockStyle.Fill;
                    panes.Controls.Add(pane.Control);
                    panes.Width = pane.Width;
                }
                panes.Visible = docked.Any();
            };
            refresh.Start();

            System.Windows.Forms.Application.Run(window);
            Console.WriteLine(mail.HTMLBody);
            addIn.OnShutdown();
        }

        private static object Call(IRibbonExtensibility Ribbon, string Callback, object Argument)
        {
            return Ribbon.GetType().GetMethod(Callback).Invoke(Ribbon, new[] { Argument });
        }
    }
}
