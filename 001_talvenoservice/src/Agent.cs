/*
 * Runs as a Windows service with two periodic jobs on System.Threading timers, each first firing
 * 15 minutes after start. The config job pulls server configuration for the users in the Outlook
 * config file. It passes SetConfiguration either one user or an empty string, depending on whether
 * all users share one signature directory, and then resets its own timer to the largest server
 * polling time. The signature job keeps a per-user due list in a shared field, refreshes each
 * user's signature once it is due, and resets its timer to the shortest polling time. Each job
 * does nothing while the Outlook config file is missing, and logs failures under its own event id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;

namespace talveno.service
{
    public class Agent : ServiceBase
    {
        /// <summary>
        /// Created in OnStart; each callback calls Change on its own timer to set the next period,
        /// which restarts the countdown from that moment.
        /// </summary>
        private Timer _SignatureTimer = null;
        private Timer _ConfigTimer = null;
        /// <summary>
        /// Config period in milliseconds; each DoConfig tick recomputes it from the 15-minute floor
        /// and then re-times _ConfigTimer with it.
        /// </summary>
        private int _WorkConfigInterval = 900000; // 900000 - miliseconds = 15 mins
        /// <summary>
        /// Serves as the starting period and, inside DoSignature, as scratch for one user's
        /// interval and then for the running minimum, which ends at 15 minutes or less.
        /// </summary>
        private int _WorkSignatureInterval = 900000; // 900000 - miliseconds = 15 mins
        /// <summary>
        /// Entries are strings "user|intervalMs|dueTime"; the due time is written with
        /// DateTime.ToString and read back with Convert.ToDateTime, both using the current culture.
        /// </summary>
        private ArrayList _SignaturePullingTime = new ArrayList();
        private ArrayList _ConfigPullingTime = new ArrayList();
        private IContainer components = null;

        public Agent()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The debug settings file is made here (logging off), so that the server's
                // agent_log_enabled can switch logging on.
                Talveno.Controller.Shared.Action.ConfigurationFile.GetDebugConfig();

                // Due time and period are both the interval, so the first tick comes 15 minutes
                // after start rather than at once.
                _ConfigTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.DoConfig), null, _WorkConfigInterval, _WorkConfigInterval);
                _SignatureTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.DoSignature), null, _WorkSignatureInterval, _WorkSignatureInterval);

                base.OnStart(args);
            }
            catch (Exception Ex)
            {
                // A failure here is logged as event 60000 and not rethrown, so start-up does not
                // fail; base.OnStart is then skipped.
                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 60000, Ex);
            }
        }

        protected override void OnStop()
        {
            try
            {
            }
            catch (Exception Ex)
            {
                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 60001, Ex);
            }
        }

        /// <summary>
        /// Each user gets one entry "user|intervalMs|dueTime"; an entry is refreshed once it is due
        /// and then removed, so the next tick recreates it with a fresh due time. A tick that comes
        /// while the previous one still runs waits for it, so only one works on the list at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DoSignature(object state)
        {
            try
            {
                string strOutlookConfigFile = Talveno.Controller.Shared.Action.CurrentUserDirectory.GetTalvenoOutlookConfig();

                // Without the Outlook config file the tick does nothing, and the timer keeps its
                // current period.
                if (File.Exists(strOutlookConfigFile))
                {
                    Talveno.Controller.Agent.Configuration Configuration = new Talveno.Controller.Agent.Configuration();
                    int ServerPullingTime = 900000;

                    ArrayList OutlookUsers = Talveno.Controller.Shared.Action.ConfigurationFile.GetUsersFromTalvenoOutlookConfig();

                    foreach (object OutlookUser in OutlookUsers)
                    {
                        // The server value is in seconds, so 600 becomes 600000 ms. A value above
                        // 2147483 seconds makes Convert.ToInt32 throw, which ends the tick in the
                        // catch with the timer unchanged.
                        ServerPullingTime = Configuration.GetSignaturePollingTime(OutlookUser.ToString());
                        _WorkSignatureInterval = Convert.ToInt32(TimeSpan.FromSeconds(ServerPullingTime).TotalMilliseconds);

                        // Matching on the user plus "|" keeps a user named "ann" from matching an
                        // entry for "anna". An existing entry keeps its interval and due time
                        // until it expires, so a changed server value takes effect only after
                        // that.
                        if (!_SignaturePullingTime.Cast<object>().Any(Entry => Entry.ToString().StartsWith(OutlookUser.ToString() + "|")))
                            _SignaturePullingTime.Add(OutlookUser.ToString() + "|" + _WorkSignatureInterval.ToString() + "|" + DateTime.Now.AddMilliseconds(_WorkSignatureInterval).ToString());
                    }

                    // Reset so that the loop below takes its minimum starting from 15 minutes.
                    _WorkSignatureInterval = 900000; // Default back to 900000 - miliseconds = 15 mins;

                    // The loop walks a copy because it removes entries from _SignaturePullingTime,
                    // and removing from an ArrayList while enumerating it throws.
                    ArrayList loopPullingTime = new ArrayList();
                    loopPullingTime.AddRange(_SignaturePullingTime);
                    Talveno.Controller.Agent.Signature Signature = new Talveno.Controller.Agent.Signature();
                    string strUser = "";
                    DateTime dtExpired = DateTime.Now;

                    foreach (object OutlookUser in loopPullingTime)
                    {
                        strUser = OutlookUser.ToString().Split('|')[0];
                        dtExpired = Convert.ToDateTime(OutlookUser.ToString().Split('|')[2]);

                        // Only entries whose due time has passed are handled. An entry for a user
                        // no longer in the config file is also dropped here once due, and is not
                        // added again.
                        if (dtExpired < DateTime.Now)
                        {
                            // With a shared signature directory, only the current Outlook user's
                            // signature is written; otherwise each due user's signature is.
                            if (Talveno.Controller.Shared.Action.ConfigurationFile.IsSharingSignatureDirectory(strUser))
                            {
                                if (Talveno.Controller.Shared.Action.ConfigurationFile.IsCurrentOutlookUser(strUser))
                                {
                                    Signature.SetTalvenoSignature(strUser, true, "");
                                }
                            }
                            else
                            {
                                Signature.SetTalvenoSignature(strUser, true, "");
                            }
                            // Removing the entry even when nothing was written lets the next tick
                            // add it back with a fresh due time.
                            _SignaturePullingTime.Remove(OutlookUser);
                        }

                        // The minimum also counts entries removed above, because it reads the
                        // copy. With intervals 300000 and 1200000 the timer gets 300000; intervals
                        // above 15 minutes never raise it.
                        if (_WorkSignatureInterval > Convert.ToInt32(OutlookUser.ToString().Split('|')[1])) // Get the shortest pulling time.
                            _WorkSignatureInterval = Convert.ToInt32(OutlookUser.ToString().Split('|')[1]);
                    }

                    // A zero or negative server polling time gives a non-positive minimum, so the
                    // 15-minute default is used instead.
                    if (_WorkSignatureInterval > 0)
                        _SignatureTimer.Change(_WorkSignatureInterval, _WorkSignatureInterval);
                    else
                        _SignatureTimer.Change(900000, 900000);

                    Signature = null;
                    Configuration = null;
                    loopPullingTime.Clear();
                    loopPullingTime = null;
                }
            }
            catch (Exception Ex)
            {
                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 60002, Ex);
            }
        }

        private void DoConfig(object state)
        {
            try
            {
                string strOutlookConfigFile = Talveno.Controller.Shared.Action.CurrentUserDirectory.GetTalvenoOutlookConfig();

                if (File.Exists(strOutlookConfigFile))
                {
                    Talveno.Controller.Agent.Configuration Configuration = new Talveno.Controller.Agent.Configuration();
                    ArrayList ConfigDirectory = new ArrayList();
                    string strData = "";
                    string strlastData = "";
                    int ServerPullingTime = 900000;

                    // A key given as a key file is read again before each pull.
                    Talveno.Controller.Shared.Action.APIAuthorization.UpdateKeyFromPath();

                    ArrayList OutlookUsers = Talveno.Controller.Shared.Action.ConfigurationFile.GetUsersFromTalvenoOutlookConfig();

                    // Each tick starts again from the 15-minute default, as the signature timer
                    // does, so an interval raised earlier or after a failure does not stay.
                    _WorkConfigInterval = 900000;

                    foreach (object OutlookUser in OutlookUsers)
                    {
                        // Server value in seconds: 1200 becomes 1200000 ms and raises the period
                        // to 20 minutes, while 300 leaves 900000 in place.
                        ServerPullingTime = Configuration.GetConfigPollingTime(OutlookUser.ToString());

                        // The config interval grows to the largest server value of this tick and
                        // never goes below the 15-minute default.
                        if (_WorkConfigInterval < Convert.ToInt32(TimeSpan.FromSeconds(ServerPullingTime).TotalMilliseconds)) // Default is 15 mins - miliseconds
                        {
                            _WorkConfigInterval = Convert.ToInt32(TimeSpan.FromSeconds(ServerPullingTime).TotalMilliseconds);
                        }

                        // Each distinct signature directory is collected once. strlastData gets
                        // the user who first brought each new one, so with one shared directory it
                        // holds the first user in the list.
                        strData = Talveno.Controller.Shared.Action.ConfigurationFile.GetTalvenoConfigValue("OUTLOOK_SIGNATURE_DIR", OutlookUser.ToString());

                        if (!ConfigDirectory.Contains(strData))
                        {
                            ConfigDirectory.Add(strData);
                            strlastData = OutlookUser.ToString();
                        }
                    }

                    // Count 1 means all users share the same directory; strlastData then holds the
                    // user whose directory it is. Zero users or several distinct directories pass "".
                    if (ConfigDirectory.Count == 1)
                    {
                        Configuration.SetConfiguration(strlastData);
                    }
                    else
                    {
                        Configuration.SetConfiguration("");
                    }

                    if (_WorkConfigInterval == 0)
                    {
                        _WorkConfigInterval = 3600000; // 3600000 - miliseconds = 60 mins
                    }

                    // Change restarts the countdown, so the next config pull comes a full period
                    // after this one.
                    _ConfigTimer.Change(_WorkConfigInterval, _WorkConfigInterval);

                    Configuration = null;
                }
            }
            catch (Exception Ex)
            {
                // Any failure, including a server polling time above 2147483 seconds, re-times the
                // config timer to 30 minutes before logging event 60003.
                _WorkConfigInterval = 1800000; // 1800000 - miliseconds = 30 mins
                _ConfigTimer.Change(_WorkConfigInterval, _WorkConfigInterval);

                Talveno.Controller.Shared.Action.ErrorTracking.WriteEventException("Talveno", 60003, Ex);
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

        /// <summary>
        /// ServiceName must equal TalvenoInstaller.ServiceName in ProjectInstaller, which registers
        /// and controls the service by that name.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ServiceName = "Terminus - Signature";
        }
    }
}
