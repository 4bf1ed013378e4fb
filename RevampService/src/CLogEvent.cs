/*
 * Writes a message to the Windows event log under the RevampService source, first registering that
 * source in the Application log if it is not there yet.
 */
using System.Diagnostics;

namespace RevampService
{
    class CLogEvent
    {
        public CLogEvent()
        {
        }

        public void LogEvent(string strMessage, EventLogEntryType etType)
        {
            string strLogEntity = "RevampService";
            string strSourceEntity = "Application";

            if (!EventLog.SourceExists(strLogEntity))
                EventLog.CreateEventSource(strLogEntity, strSourceEntity);

            EventLog.WriteEntry(strLogEntity, strMessage, etType);
        }
    }
}
