/*
 * Writes one entry to the Windows Application event log under the given source, registering that
 * source first if it is not yet known; the error flag chooses an Error or an Information entry.
 */
namespace IONSubscriptionsHelper
{
    // For logging
    using Microsoft.SqlServer.Management.Common;
    using Microsoft.SqlServer.Management.Smo;
    using Microsoft.SqlServer.Management.Smo.Agent;
    using ValreNex.Data.Access;
    using ValreNex.Scheduling;
    using ValreNex.Subscriptions;
    using ValreNex.Utilities;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Xml.Serialization;

    /// <summary>
    /// This Class Is Used Export/Import Subscriptions.
    /// </summary>
    public partial class SubscriptionsHelper
    {
        public void WriteLog(string logString, string sourceName, bool error)
        {
            if (!EventLog.SourceExists(sourceName))
            {
                EventLog.CreateEventSource(sourceName, "Application");
            }

            // The log object is disposed after the single write, so each call opens and releases
            // its own handle.
            using (EventLog log = new EventLog())
            {
                log.Source = sourceName;
                log.WriteEntry(logString, error ? EventLogEntryType.Error : EventLogEntryType.Information);
            }
        }

    }
}
