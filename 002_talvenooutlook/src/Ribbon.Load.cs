using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using static Talveno.Controller.Shared.Action;

namespace talveno.outlook
{
    public partial class Ribbon
    {
        private Microsoft.Office.Tools.CustomTaskPane taskPane;

        /// <summary>
        /// The ribbon's onLoad callback: keeps the ribbon and watches the main window's selection,
        /// so that an inline banner pane closes when another item is selected.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            try
            {
                this.ribbon = ribbonUI;
                explorer = Globals.TalvenoAddIn.Application.ActiveExplorer();
                explorer.SelectionChange += new ExplorerEvents_10_SelectionChangeEventHandler(explorer_SelectionChange);
            }
            catch (System.Exception ex)
            {
                ErrorTracking.WriteEventException("Talveno", 90001, ex);
            }
        }
    }
}
