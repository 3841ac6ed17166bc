using System;
using Microsoft.Office.Interop.Outlook;
using static Talveno.Controller.Shared.Action;

namespace talveno.outlook
{
    public partial class TalvenoAddIn
    {
        /// <summary>
        /// Registers each account, which pulls its configuration and signature and activates it;
        /// the restart prompt shows when an account's signature needs Outlook to restart.
        /// </summary>
        private void TalvenoAddIn_Startup(object sender, System.EventArgs e)
        {
            try
            {
                Talveno.Controller.Outlook.Configuration OutlookConfiguration = new Talveno.Controller.Outlook.Configuration();
                foreach (Account account in Application.Session.Accounts)
                {
                    if (OutlookConfiguration.Save(account.DisplayName, account.SmtpAddress, Application.Version, "Full") == "PROMPT")
                    {
                        new Message(Message.MessageType.Signature).Show();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90016, ex);
            }
        }

        private void TalvenoAddIn_Shutdown(object sender, System.EventArgs e)
        {
            try
            {
                Talveno.Controller.Outlook.Configuration OutlookConfiguration = new Talveno.Controller.Outlook.Configuration();
                foreach (Account account in Application.Session.Accounts)
                {
                    OutlookConfiguration.OutLookClose(account.SmtpAddress);
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90017, ex);
            }
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(TalvenoAddIn_Startup);
            this.Shutdown += new System.EventHandler(TalvenoAddIn_Shutdown);
        }

        #endregion
    }
}
