namespace talveno.outlook
{
    /// <summary>
    /// The add-in's host-generated part: Outlook's Application and the start sequence.
    /// </summary>
    public sealed partial class TalvenoAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        internal Microsoft.Office.Interop.Outlook.Application Application;

        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Microsoft.Office.Interop.Outlook.Application>(typeof(Microsoft.Office.Interop.Outlook.Application), "Application");
            Globals.TalvenoAddIn = this;
        }

        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }
    }

    internal sealed partial class Globals
    {
        private Globals()
        {
        }

        internal static TalvenoAddIn TalvenoAddIn { get; set; }
    }
}
