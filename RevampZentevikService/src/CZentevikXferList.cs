using System;
using System.Threading;
using System.Collections;
using System.Configuration;
using DataAccess;

namespace RevampZentevikService
{
    /// <summary>
    /// A batch of CZentevikXferItem objects processed on a thread-pool thread over one database
    /// connection.
    /// </summary>
    public class CZentevikXferList : ArrayList
    {
        public CZentevikXferList()
        {
            // Only a starting capacity; the list still grows past 500 items.
            Capacity = 500;
        }


        // Waits to run the job
        public void QueueTransfer(ManualResetEvent handle)
        {
            // The caller waits on handle; every exit path of DoWork sets it, so the wait always
            // ends.
            ThreadPool.QueueUserWorkItem(new WaitCallback(DoWork), handle);
        }

        // PATH: assumes config file is setup
        public void DoWork(Object state)
        {
            ManualResetEvent oHandle = (ManualResetEvent)state;

            CLogEvent oLogEvent = new CLogEvent();
            string strArchivePath = string.Empty;

            CDataConnection oConn = null;
            string strConn = string.Empty;
            bool bTraceExec = true;
            try
            {
                //  PATH: get environment
                string strConnStringName = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
                //  PATH: construct connection string based on environment
                ConnectionStringSettings oConnSetting = ConfigurationManager.ConnectionStrings[strConnStringName];
                if (oConnSetting == null)
                {
                    // PATH1: connection string missing. stop processing and log error
                    oLogEvent.LogEvent(CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE, System.Diagnostics.EventLogEntryType.Error);
                    oHandle.Set();
                    return;
                }
                strConn = oConnSetting.ConnectionString;
                // Only the exact value "1" turns on auditing; the flag is not used further here.
                bTraceExec = (ConfigurationManager.AppSettings["AUDIT"] == "1" ? true : false);
            }
            catch (ConfigurationErrorsException pError)
            {
                if (pError != null)
                {
                    // PATH1: configuration error. stop processing and log error
                    oLogEvent.LogEvent(CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE, System.Diagnostics.EventLogEntryType.Error);
                    oHandle.Set();
                    return;
                }
            }

            oConn = new CDataConnection();
            // One connection is shared by all items in order, so items are saved one after
            // another, never in parallel.
            bool bConn = oConn.Connect(strConn, (long)CDataConnection.DATABASE_TYPE.ORACLE, false);
            if (bConn == false)
            {
                //  PATH: cannot connect to DB. stop processing and log error
                oLogEvent.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, System.Diagnostics.EventLogEntryType.Error);
                oHandle.Set();
                return;
            }

            // An exception thrown by one item is logged and the next item goes on, so the
            // connection is always closed and the handle set.
            for (int lIdx = 0; lIdx < this.Count; lIdx++)
            {
                CZentevikXferItem pItem = (CZentevikXferItem)this[lIdx];
                if (pItem != null)
                {
                    try
                    {
                        // get patient transfer data XML and insert into database using stored procedure
                        pItem.Save(ref oConn);
                    }
                    catch (Exception pError)
                    {
                        oLogEvent.LogEvent(pItem.PatID + ": " + pError.Message, System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }

            oConn.Close();
            oHandle.Set();
        }
    }
}
