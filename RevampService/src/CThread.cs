/*
 * Holds one unit of work queued to the .NET thread pool. It tallies which pool thread ran it,
 * reads the connection string, and increments a static counter shared by all instances. The call
 * that brings that counter to ThreadMax signals the shared event so the waiting caller can
 * continue, then resets both statics to zero for the next batch.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;

namespace RevampService
{
    class CThread
    {
        public Hashtable HashCount;
        /// <summary>
        /// Static, so it is shared by every instance in the batch, and each constructor overwrites
        /// ThreadMax with the same batch size.
        /// </summary>
        public static int ThreadCount=0;
        public static int ThreadMax = 0;

        public ManualResetEvent eventDone;

        public CThread(int nThreadMax)
        {
            HashCount = new Hashtable(nThreadMax);

            ThreadMax = nThreadMax;
        }

        public void DoWork(Object state)
        {
            lock (HashCount)
            {
                if (!HashCount.ContainsKey(System.Threading.Thread.CurrentThread.GetHashCode()))
                    HashCount.Add(System.Threading.Thread.CurrentThread.GetHashCode(), 0);
                HashCount[System.Threading.Thread.CurrentThread.GetHashCode()] =
                    (int)HashCount[System.Threading.Thread.CurrentThread.GetHashCode()] + 1;
            }

            CLogEvent lgLogEvent = new CLogEvent();
            string strDBConnect = "";

            try
            {
                strDBConnect = System.Configuration.ConfigurationManager.ConnectionStrings["DBConnString"].ToString();
            }
            catch (Exception)
            {
                lgLogEvent.LogEvent("An thread error occurred while accessing the Revamp service configuration file.", EventLogEntryType.Error);

                return;
            }

            Interlocked.Increment(ref ThreadCount);

            if (ThreadCount == ThreadMax)
            {
                if (eventDone != null)
                {
                    eventDone.Set();
                    ThreadCount = 0;
                    ThreadMax = 0;
                }
            }
        }
    }
}
