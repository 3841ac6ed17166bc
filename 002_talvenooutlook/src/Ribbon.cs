/*
 * Supplies Outlook's custom ribbon markup and the callbacks behind it. GetCustomUI returns the
 * embedded XML for the main window or a compose window, and the banner buttons toggle a task pane
 * holding a ucBanners list for the mail item in that window. DoBanners builds the pane and, for an
 * inline reply, records its EntryID. TaskPane_VisibleChanged removes panes once they are hidden,
 * and explorer_SelectionChange removes the main window's pane when the inline reply changes. Each
 * callback catches its own exceptions and logs them through ErrorTracking under its own event
 * code.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Talveno.Controller.Object;
using Talveno.Controller.Outlook;
using static Talveno.Controller.Shared.Action;
using System.Linq;

namespace talveno.outlook
{
    [ComVisible(true)]
    public partial class Ribbon : IRibbonExtensibility
    {
        private IRibbonUI ribbon;
        internal string SelectedBanner { get; set; }
        /// <summary>
        /// Source of the active inline reply. DoBanners reads it whenever the button's context is
        /// not an Inspector, so it has to be set before such a click.
        /// </summary>
        internal Explorer explorer { get; set; }
        /// <summary>
        /// EntryID of the inline reply that the main window's pane was built for, compared in
        /// explorer_SelectionChange.
        /// </summary>
        internal string EntryID { get; set; }

        #region IRibbonExtensibility Members
        internal Ribbon() { }
        /// <summary>
        /// Returns the compose ribbon for mail-compose windows, the explorer ribbon for the main
        /// window and null for any other ribbon ID. It returns an empty string only if the lookup
        /// throws, because GetResourceText itself returns null for a missing or unreadable
        /// resource.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            try
            {
                switch (ribbonID)
                {
                    case "Microsoft.Outlook.Explorer":
                        return GetResourceText("talveno.outlook.Ribbon.xml");
                    case "Microsoft.Outlook.Mail.Compose":
                        return GetResourceText("talveno.outlook.RibbonNewMail.xml");
                }
                return null;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90000, ex);
            }
        return "";
        }

        /// <summary>
        /// Returns the same logo for every control; null is reached only if reading the resource
        /// throws.
        /// </summary>
        public Bitmap imageTalveno_GetImage(IRibbonControl control)
        {
            try 
            {
                    return Properties.Resources.s_logo_circle_green;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90002, ex);
            }
            return null;
        }
        /// <summary>
        /// Shows the banner controls unless the current user's banner record turns selection off.
        /// Example: no record (null) gives true, a record with banner_selection_enabled false gives
        /// false, and an exception gives false.
        /// </summary>
        public bool talvenoVisible_OnGetVisible(IRibbonControl control)
        {
            try 
            {
                Banners b = new Banners();
                bool Visible = true;
                var banner = b.GetUserBanners(Globals.TalvenoAddIn.Application.Session.CurrentUser.Name, false, "");
                if (banner != null)
                {                 
                     if (banner.banner_selection_enabled)
                    {
                     Visible= true;
                    }
                     else
                     {
                         Visible= false;
                    }
                }
                return Visible;
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90003, ex);
            }
            return false;

        }
        public void btnBanners_Click(IRibbonControl control)
        {
            try
            {
                // This works as a toggle for the window the button is in: its open pane is closed,
                // and a new pane opens only when it has none. A compose pane belongs to its
                // Inspector, and the inline pane to the main window.
                Microsoft.Office.Tools.CustomTaskPane pane = Globals.TalvenoAddIn.CustomTaskPanes.FirstOrDefault(p => (p.Window as Inspector) == (control.Context as Inspector));
                // For an inline reply both sides of the comparison are null, so any pane not tied
                // to an Inspector matches. For a compose window, only the pane added with that
                // Inspector matches.
                if (pane != null)
                {
                    Globals.TalvenoAddIn.CustomTaskPanes.Remove(pane);
                }
                else
                {
                    DoBanners(control);
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90004, ex);
            }
        }
        /// <summary>
        /// Same toggle as btnBanners_Click, differing only in its logged error code.
        /// </summary>
        public void btnBannersInline_Click(IRibbonControl control)
        {
            try
            {
                Microsoft.Office.Tools.CustomTaskPane pane = Globals.TalvenoAddIn.CustomTaskPanes.FirstOrDefault(p => (p.Window as Inspector) == (control.Context as Inspector));
                if (pane != null)
                {
                    Globals.TalvenoAddIn.CustomTaskPanes.Remove(pane);
                }
                else
                {
                    DoBanners(control);
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90005, ex);
            }
        }
        /// <summary>
        /// Reads the current banner from the mail item's HTML body and hands it to a new ucBanners
        /// before GetBanners, which uses it to choose between the list and the no-banner message.
        /// The control is then shown in a right-docked pane 450 pixels wide.
        /// </summary>
        private void DoBanners(IRibbonControl control)
        {
            try
            {
                Inspector i = (control.Context as Inspector);
                MailItem mi = null;

                ucBanners ucb = new ucBanners();
                string Banner = "";

                //outlook message
                if (i == null)
                {
                    //for inline replies
                    mi = explorer.ActiveInlineResponse;
                    // Kept so explorer_SelectionChange can tell when the reading pane has moved to
                    // a different item.
                    EntryID = mi.EntryID;
                    Banner = Talveno.Controller.Shared.Action.Talveno.GetCurrentBanner(mi.HTMLBody);
                    ucb.SelectedBanner = Banner;
                    ucb.GetBanners(mi);
                    // Added without a window, so the pane goes to the active window, which is the
                    // main one here.
                    taskPane = Globals.TalvenoAddIn.CustomTaskPanes.Add(ucb, "Choose a Banner");
                    // Once the user hides the pane this handler removes it, so the next click
                    // builds a fresh pane instead of finding a hidden one.
                    taskPane.VisibleChanged += new EventHandler(TaskPane_VisibleChanged);
                }
                else
                {
                    mi = i.CurrentItem;                    
                    Banner = Talveno.Controller.Shared.Action.Talveno.GetCurrentBanner(mi.HTMLBody);
                    ucb.SelectedBanner = Banner;
                    ucb.GetBanners(mi);
                    // Passing the Inspector ties the pane to this compose window, which is what
                    // the click handlers match on.
                    taskPane = Globals.TalvenoAddIn.CustomTaskPanes.Add(ucb, "Choose a Banner", i);
                    taskPane.VisibleChanged += new EventHandler(TaskPane_VisibleChanged);
                }
                taskPane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                taskPane.Width = 450;

                if (taskPane != null)
                {
                    taskPane.Visible = true;
                }
            }
            catch (System.Exception ex)
            {
              ErrorTracking.WriteEventException("Talveno", 90006, ex);
            }
        }
        void TaskPane_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                Microsoft.Office.Tools.CustomTaskPane cstp = (Microsoft.Office.Tools.CustomTaskPane)sender;
                if (!cstp.Visible)
                {
                    Globals.TalvenoAddIn.CustomTaskPanes.Remove(cstp);
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90007, ex);
            }
        }
        /// <summary>
        /// Closes the main window's pane when the inline response is no longer the item it was
        /// built for, or there is none.
        /// </summary>
        private void explorer_SelectionChange()
        {
            try
            {
                //for inline replies
                MailItem mi = explorer.ActiveInlineResponse;
                // Example: the pane was opened for an inline reply, and the user then selects a
                // message with no reply open. ActiveInlineResponse is null, so the first pane not
                // tied to an Inspector is removed.
                if (mi == null || EntryID != mi.EntryID)
                {
                    Microsoft.Office.Tools.CustomTaskPane pane = Globals.TalvenoAddIn.CustomTaskPanes.FirstOrDefault(p => !(p.Window is Inspector));
                    if (pane != null)
                    {
                        Globals.TalvenoAddIn.CustomTaskPanes.Remove(pane);
                    }
                }

            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90008, ex);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Matches manifest resource names case-insensitively and returns the whole text of the
        /// first match. It returns null when no name matches or reading throws.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            try 
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string[] resourceNames = asm.GetManifestResourceNames();
                for (int i = 0; i < resourceNames.Length; ++i)
                {
                    if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                        {
                            if (resourceReader != null)
                            {
                                return resourceReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90009, ex);
            }
            return null;
        }

        #endregion
    }
}
