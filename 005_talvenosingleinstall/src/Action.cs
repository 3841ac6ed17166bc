/*
 * Writes error and information entries to the local machine's Application event log under a source
 * named by the caller, catching every exception so that logging cannot fail its caller.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics;

namespace talveno.single.install
{
    public class Action
    {
        public static class ErrorTracking{
            public static void WriteEventException(string Source, int EventID, Exception ex)
            {


                try
                {
                    using EventLog _eventLog = new EventLog("Application", ".", Source);
                    byte[] binaryData = null;

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The exception's full ToString text, UTF-8 encoded, becomes the entry's
                        // binary data rather than its message; a null exception gives an empty
                        // byte array.
                        byte[] exceptionText = Encoding.UTF8.GetBytes(ex == null ? "" : ex.ToString());
                        memoryStream.Write(exceptionText, 0, exceptionText.Length);
                        binaryData = memoryStream.ToArray();
                    }

                    // Category is fixed at 1 and the entry type at Error; only the source and
                    // event ID vary per caller.
                    _eventLog.WriteEvent(new EventInstance(EventID, 1, EventLogEntryType.Error), binaryData);

                }
                catch
                {

                }

            }
            public static void WriteEventInformation(string Source, int EventID, string Message)
            {
                try
                {
                    using EventLog _eventLog = new EventLog("Application", ".", Source);
                    _eventLog.WriteEntry(Message, EventLogEntryType.Information, EventID);

                }
                catch
                {

                }

            }

        }
    }
}
