/*
 * Runs the PCK_XFER.ReSearchZentevikDevice Oracle procedure once and records its progress in the
 * event log. It reads the connection string and audit flag from the config file, connects, logs a
 * start message and calls the procedure with an empty parameter list. It then logs any error text
 * the procedure returns, closes the connection and logs the finish time along with the elapsed
 * time.
 */
using System;

using System.IO.Compression;
using System.Configuration;
using System.Diagnostics;
using System.Data.SqlClient;

using WinSCP;

using DataAccess;

namespace RevampZentevikService
{
   class CZentevikDevices
   {
      public bool ReSearchPending()
      {
         CLogEvent objLog = new CLogEvent();
         CDataConnection conn = null;
         string strConnString = string.Empty;
         Boolean bAudit = true;
         Int64 lRetCode = 0;
         string strErrMsg = string.Empty;
         DateTime dStart = DateTime.Now;
         DateTime dStop = DateTime.Now;
         string strMsg = string.Empty;

         try
         {
            string strCnxName = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
            // The connection string name depends on the target environment, so APP_TARGET_ENV =
            // TEST selects DBConnString_TEST. A missing entry is turned into a
            // ConfigurationErrorsException, so the catch below handles it.
            strConnString = ConfigurationManager.ConnectionStrings[strCnxName]?.ConnectionString ?? throw new ConfigurationErrorsException(strCnxName);
            bAudit = (ConfigurationManager.AppSettings["AUDIT"] == "1");
         }
         catch (ConfigurationErrorsException)
         {
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE, EventLogEntryType.Error);
            return false;
         }

         conn = new CDataConnection();

         // The method returns false only here or on a config failure. A procedure error below is
         // logged, but the method still returns true.
         if (!conn.Connect(strConnString, (long)CDataConnection.DATABASE_TYPE.ORACLE, bAudit))
         {
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
            return false;
         }

         dStart = DateTime.Now;
         strMsg = "- Processing pending devices...";
         // Each message is stored in this instance's detail slot and then logged by the
         // nDETAIL_MESSAGE value.
         objLog.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strMsg;
         objLog.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);

         CDataParameterList pl = new CDataParameterList();
         conn.ExecuteOracleSP("PCK_XFER.ReSearchZentevikDevice", pl, out lRetCode, out strErrMsg);

         if (lRetCode > 0)
         {
            objLog.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] ="- Error while processing pending devices." + Environment.NewLine + strErrMsg;
            objLog.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
         }

         dStop = DateTime.Now;
         conn.Close();

         strMsg = "- Pending Devices Process completed at {0}. Total processing time was {1}.";
         // The elapsed time is shown as days.hours:minutes:seconds.microseconds, so 62.5 seconds
         // gives 00.00:01:02.500000.
         strMsg = String.Format(strMsg, dStop.ToString(), (dStop - dStart).ToString("dd\\.hh\\:mm\\:ss\\.ffffff"));
         objLog.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strMsg;
         objLog.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);

         return true;
      }
   }
}
