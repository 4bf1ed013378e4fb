/*
 * Runs one processing pass per timer tick. A pass downloads new files over SFTP and, when any
 * arrived, imports them and searches pending devices. A Processing flag makes a tick return at
 * once while an earlier pass on the same instance is still running. The finally block clears the
 * flag after every pass.
 */
using System;
using System.Timers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Configuration.Install;

using DataAccess;

namespace RevampZentevikService
{
    internal class CServiceTimer
    {
        /// <summary>
        /// Shared by every tick, because OnStart gives the timer a single instance of this class.
        /// </summary>
        private bool Processing { get; set; }

        public CServiceTimer()
        {
            Processing = false;
        }// default constructor


        public void OnTimer(Object stateInfo)
        {
            bool bFoundFiles = false;
            int nFilesToProcess = 0;

            if (Processing)
            {
                // A skipped tick logs neither a start nor a done entry.
                return;
            }

            Processing = true;

            CLogEvent Evt = new CLogEvent();
            Evt.LogEvent(CLogEvent.EventMessage.nTIMER_START, EventLogEntryType.Information);


            try
            {
                // Scan directory for new files to verify if there are new files to process
                // pending
                CSFTP cftp = new CSFTP();

                // Returns true only when at least one file was downloaded. Configuration, database
                // and SFTP errors are logged inside GetFiles.
                bFoundFiles = cftp.GetFiles(ref Evt, ref nFilesToProcess);

                if (bFoundFiles)
                {
                    if (nFilesToProcess == 0)
                    {
                        Evt.LogEvent(CLogEvent.EventMessage.nNO_AVAILABLE_FILES, EventLogEntryType.Information);
                    }
                    else
                    {
                        Evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = string.Format("Found {0} file(s) to process.", nFilesToProcess);
                        Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);

                        // Load Zentevik xml files to RevampZentevik tables
                        CZentevikXfer xfer = new CZentevikXfer();
                        // Import runs before the device search, and both run only after files were
                        // downloaded. An exception in either skips the rest and is logged by its
                        // message text.
                        xfer.ImportZentevikData();


                        // Search Zentevik devices pending to search and publish
                        CZentevikDevices dev = new CZentevikDevices();
                        dev.ReSearchPending();
                    }

                }
                else
                {
                    Evt.LogEvent(CLogEvent.EventMessage.nNO_AVAILABLE_FILES, EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                Evt.LogEvent(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                // Cleared whatever happened above, so the next tick runs.
                Processing = false;
            }
            // Also logged after a caught error, so every tick that ran ends with a done entry.
            Evt.LogEvent(CLogEvent.EventMessage.nTIMER_DONE, EventLogEntryType.Information);
        }


    }// class CServiceTimer 

}// namespace RevampZentevikService
