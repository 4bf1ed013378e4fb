/*
 * Runs one batch of 572 CThread work items on the .NET thread pool and blocks until the last one
 * signals completion. It returns false without queueing anything if the connection string cannot
 * be read.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace RevampService
{
    class CThreadPool
    {
        public bool DoWork()
        {
            CLogEvent lgLogEvent = new CLogEvent();

            string strDBConnect = "";
            try
            {
                strDBConnect = System.Configuration.ConfigurationManager.ConnectionStrings["DBConnString"].ToString();
            }
            catch (Exception)
            {
                lgLogEvent.LogEvent("An thread error occurred while accessing the Revamp service configuration file.", EventLogEntryType.Error);

                return (false);
            }


            int nThreadMax = 0;
            nThreadMax = 572;

            // Starts unsignalled and is shared by every item; only the item whose increment brings
            // the count to 572 sets it.
            ManualResetEvent eventDone = new ManualResetEvent(false);
            CThread[] aryThreadList = new CThread[nThreadMax];

            int nIndex = 0;

            for (nIndex = 0; nIndex < nThreadMax; nIndex++)
            {
                aryThreadList[nIndex] = new CThread(nThreadMax);
                aryThreadList[nIndex].eventDone = eventDone;
            }

            for (nIndex = 0; nIndex < nThreadMax; nIndex++)
                ThreadPool.QueueUserWorkItem(new WaitCallback(aryThreadList[nIndex].DoWork));

            // Waits with no timeout, so the calling timer tick stays blocked until the batch
            // signals.
            eventDone.WaitOne(Timeout.Infinite, true);

            return (true);
        }
    }
}
