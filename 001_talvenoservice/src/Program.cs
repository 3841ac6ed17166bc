using System.ServiceProcess;

namespace talveno.service
{
    /// <summary>
    /// Process entry point; it runs only the signature Agent service.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary> 
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new Agent() };
            // Blocks until the service stops and works only when the Windows Service Control
            // Manager starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
