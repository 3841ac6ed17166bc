/*
 * Data contract for the configuration service's JSON reply. It holds a success flag and the
 * settings that Agent.Configuration checks and copies into each user's XML file.
 */
using System;

namespace Talveno.Controller.Object {
    [Serializable]
    class Configuration {
        public bool success;
        public ServiceConfiguration configuration;
    }

    [Serializable]
    class ServiceConfiguration {
        public int agent_configuration_interval;
        public int agent_update_interval;
        public bool force_agent_update;
        public string agent_log_key;
        public bool agent_log_enabled;
        public bool agent_remote_update;
        public string agent_remote_update_path;
        public bool transform_email_body;
    }
}
