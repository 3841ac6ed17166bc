using System;
using static Talveno.Controller.Shared.Action;

namespace talveno.uninstaller
{
    public class remove
    {
        internal static void AgentCleanUp()
        {
            try
            {
                // Failures are recorded in the event log under source "Talveno" with event id
                // 10000, not rethrown.
                TalvenoDeploy.TalvenoUninstall();
            }
            catch (Exception ex)
            { ErrorTracking.WriteEventException("Talveno", 10000, ex); }

        }
    }
}
