/*
 * Runs one batch per timer tick. It logs the start, runs the thread pool batch to completion, then
 * logs the end, and it skips ticks that arrive while a batch is still running.
 */
using System.Diagnostics;

namespace RevampService
{
    class CServiceTimer
    {
        private bool Processing { get; set; }
        public CServiceTimer()
        {
            this.Processing = false;
        }

        public void OnTimer(object stateInfo)
        {
            // A tick that arrives mid-batch is dropped, not queued.
            if (Processing)
                return;

            this.Processing = true;
            CLogEvent leLogEvent = new CLogEvent();

            leLogEvent.LogEvent("OnTimer Start", EventLogEntryType.Information);

            CThreadPool tpThreadPool = new CThreadPool();

            tpThreadPool.DoWork();

            this.Processing = false;
            leLogEvent.LogEvent("OnTimer Done", EventLogEntryType.Information);
        }
    }
}
