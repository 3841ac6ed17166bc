/*
 * Registers the signature service with the installer framework, which finds this class through
 * RunInstaller(true); the service runs as LocalSystem with automatic start. Install first handles
 * the ForceOutlookShutdown, AuthKey and AuthPath parameters given to the install, then lets the
 * base class register the service. Once the service is installed, the AfterInstall handler starts
 * it if it is stopped; before uninstall the service is stopped. Failures in these added steps are
 * logged and swallowed, so the install or uninstall goes on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace talveno.service
{
    [RunInstaller(true) ]
    public class ProjectInstaller: Installer
    {
        private ServiceProcessInstaller TalvenoProcessInstaller;
        /// <summary>
        /// AfterInstall and StopThisService look the service up by this installer's ServiceName, so
        /// it must match Agent's ServiceName.
        /// </summary>
        private ServiceInstaller TalvenoInstaller;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                // Parameters come from the install context, such as the installer's command line;
                // a missing one reads as null.
                string strForceOutlookShutdown = Context.Parameters["ForceOutlookShutdown"];

                if (strForceOutlookShutdown != null)
                {
                    // Pipes and outer spaces are stripped and case is ignored, so "TRUE|" counts
                    // as true; any other value leaves Outlook alone.
                    if (strForceOutlookShutdown.Replace("|","").ToLower().Trim() == "true")
                    {
                        Talveno.Controller.Outlook.Configuration OutlookConfiguration = new Talveno.Controller.Outlook.Configuration();
                        OutlookConfiguration.RestartOutlook();
                        OutlookConfiguration = null;
                    }
                }

                string strAuthKey = Context.Parameters["AuthKey"];
                string strAuthPath = Context.Parameters["AuthPath"];

                string strCurrentAuthKey = "";
                string strCurrentAuthPath = "";

                // Each value has its pipes removed and is trimmed; a missing one stays "".
                if((strAuthKey != null))
                    strCurrentAuthKey = strAuthKey.Replace("|", "").Trim();

                if ((strAuthPath != null))
                    strCurrentAuthPath = strAuthPath.Replace("|", "").Trim();

                // The key is stored when either value is non-empty, and both values are passed, so
                // a path given alone arrives with an empty key.
                if (strCurrentAuthKey.Trim().Length > 0 | strCurrentAuthPath.Trim().Length > 0)
                {
                    Talveno.Controller.Shared.Action.APIAuthorization.SetAuthorizationKey(strCurrentAuthKey, strCurrentAuthPath);
                }
            }
            catch (Exception Ex)
            {
                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 70003, Ex);
            }

            // Runs even after a failure above, so the service is still registered.
            base.Install(stateSaver);
        }

        private void TalvenoInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            try
            {
                using (ServiceController Service = new ServiceController(TalvenoInstaller.ServiceName))
                {
                    // Only a stopped service is started; any other state is left as it is.
                    if (Service.Status == ServiceControllerStatus.Stopped)
                    {
                        Service.Start();
                    }
                }
            }
            catch (Exception Ex)
            {
                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 70000, Ex);
            }
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            // Stops the service before the uninstall itself removes it.
            StopThisService();
        }

        /// <summary>
        /// Attempts to stop the service.
        /// </summary>
        private void StopThisService()
        {
            try
            {
                using (ServiceController Service = new ServiceController(TalvenoInstaller.ServiceName))
                {
                    // A service that is not Running, such as one still starting, is not stopped.
                    if (Service.Status == ServiceControllerStatus.Running)
                    {
                        Service.Stop();
                        // Waits at most 15 seconds. If the service has not stopped by then,
                        // WaitForStatus throws a timeout, which is logged as 70001, and the
                        // uninstall goes on.
                        Service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 15));
                    }
                }
            }
            catch (Exception Ex)
            {
                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 70001, Ex);
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TalvenoProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.TalvenoInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // TalvenoProcessInstaller
            // 
            this.TalvenoProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.TalvenoProcessInstaller.Password = null;
            this.TalvenoProcessInstaller.Username = null;
            // 
            // TalvenoInstaller
            // 
            this.TalvenoInstaller.ServiceName = "Terminus - Signature";
            this.TalvenoInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.TalvenoInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.TalvenoInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.TalvenoProcessInstaller,
            this.TalvenoInstaller});
        }

        #endregion

    }
}
