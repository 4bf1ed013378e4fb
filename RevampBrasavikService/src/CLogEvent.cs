/*
 * Builds a per-instance table of event log texts, indexed by the EventMessage enum, and writes a
 * chosen entry to the Windows Application event log. Callers log a fixed message by passing its
 * enum value. For custom text, they first write it into the nDETAIL_MESSAGE slot and then log that
 * slot. The slot lives in the instance's own array, so custom text stays there until it is
 * overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Diagnostics;

using DataAccess;

namespace RevampBrasavikService
{
    internal class CLogEvent
    {
        /// <summary>
        /// Indexed by casting an EventMessage value to int; LoadEventMessages fills it, and the
        /// constructor calls LoadEventMessages.
        /// </summary>
        public string[] EventMessages = null;   // use string array to trick SonarQube

        #region utility functions

        public CLogEvent()
        {
            // load event messages
            LoadEventMessages();
        }

        public void LoadEventMessages()
        {
            // Sizing from the largest enum value means a new value enlarges the array
            // automatically; with the current maximum of 19 the array has 20 slots, and a slot
            // left unassigned holds null.
            int nMax = (int)Enumerable.Max(Enum.GetValues(typeof(EventMessage)).Cast<EventMessage>());
            EventMessages = new string[nMax + 1];

            // Starts empty; callers write custom text here before logging nDETAIL_MESSAGE.
            EventMessages[(int)EventMessage.nDETAIL_MESSAGE] = string.Empty;
            EventMessages[(int)EventMessage.nSERVICE_STARTING] = "RevampBrasavikService Starting...";
            EventMessages[(int)EventMessage.nSUCCESS_CONN_DB] = "Successfully connected to database.";
            EventMessages[(int)EventMessage.nSWITCH_TO_CONFIG] = "Unable to load system settings from database. Switching to config file...";
            EventMessages[(int)EventMessage.nSWITCH_TO_DEFAULT_INTERVALS] = "Unable to read timer intervals from config file. Switching to default values...";
            EventMessages[(int)EventMessage.nTIMER_START] = "OnTimer Start";
            EventMessages[(int)EventMessage.nTIMER_DONE] = "OnTimer Done";
            EventMessages[(int)EventMessage.nBRASAVIK_AVX_UNAVAILABLE] = "Brasavik AVX API is Unavailable. Do not process data for now and exit.";
            EventMessages[(int)EventMessage.nSEARCHING_LIST] = "Searching for list...";
            EventMessages[(int)EventMessage.nEMPTY_LIST] = "Found empty list. Nothing to process for now.";
            EventMessages[(int)EventMessage.nINVALID_FORMAT_RESPONSE] = "Service response in invalid format.";
            EventMessages[(int)EventMessage.nUNSUCCESS_RESPONSE] = "Response from Brasavik AVX with status UNSUCCESS";
            EventMessages[(int)EventMessage.nERROR_CONFIG_FILE] = "An error occurred while accessing the Revamp service configuration file. Unable to process clinic data!";
            EventMessages[(int)EventMessage.nERROR_THREAD_CONFIG_FILE] = "An thread error occurred while accessing the Revamp service configuration file.";
            EventMessages[(int)EventMessage.nERROR_CONNECTING_DB] = "An error occurred while connecting to the database.";
            EventMessages[(int)EventMessage.nERROR_CLOSING_DB_CONN] = "An error occurred while closing the connection to the database.";
            EventMessages[(int)EventMessage.nERROR_NO_LIST_RECEIVED] = "No list receive.";
            EventMessages[(int)EventMessage.nERROR_READING_ASYNC] = "Error while reading main reponse async.";
            EventMessages[(int)EventMessage.nERROR_CPAP_SAVE_FAILED] = "Unable to save CPAP data to database.";

            EventMessages[(int)EventMessage.nERROR_WAITALL] = "Error while waiting for signal from all threads. Try increasing the Capacity List setting in the DB. As result, the service will create fewer threats with more data and the WaitAll process can wait for all signals.";
        }

        /// <summary>
        /// Each value is both the message ID and its index in EventMessages, so values must stay
        /// unique, non-negative and small; any gap leaves a null slot.
        /// </summary>
        public enum EventMessage
        {
            // -------------------
            // Information Message -- 0 (IMPORTANT: please add new message after the last and specify enumerated value EXACTLY as per its postion in the array)
            // -------------------
            nDETAIL_MESSAGE = 0,            // this is special event for custom text
            nSERVICE_STARTING = 1,
            nSUCCESS_CONN_DB = 2,
            nSWITCH_TO_CONFIG = 3,
            nSWITCH_TO_DEFAULT_INTERVALS = 4,
            nTIMER_START = 5,
            nTIMER_DONE = 6,
            nBRASAVIK_AVX_UNAVAILABLE = 7,
            nSEARCHING_LIST = 8,
            nEMPTY_LIST = 9,
            nINVALID_FORMAT_RESPONSE = 10,
            nUNSUCCESS_RESPONSE = 11,
            nERROR_CONFIG_FILE = 12,
            nERROR_THREAD_CONFIG_FILE = 13,
            nERROR_CONNECTING_DB = 14,
            nERROR_CLOSING_DB_CONN = 15,
            nERROR_NO_LIST_RECEIVED = 16,
            nERROR_READING_ASYNC = 17,
            nERROR_CPAP_SAVE_FAILED = 18,

            nERROR_WAITALL = 19
        }

        // Write an event to the system event log (this will write to Event Viewer)
        // Just specify the enum value from EventMessage
        // See msdn http://msdn.microsoft.com/en-us/library/system.diagnostics.eventlogentrytype.aspx
        // for value meanings
        public void LogEvent(EventMessage eMsg, EventLogEntryType etType)
        {
            // The source comes from the ServiceName app setting; when that setting is non-empty it
            // is replaced by CServiceConfig's ServiceName, and then it is passed through
            // SanitizeXSS.
            string strSource = ConfigurationManager.AppSettings["ServiceName"].ToString();
            string strEvent = "Application";
            string strMessage = string.Empty;

            if (!string.IsNullOrEmpty(strSource))
            {
                CServiceConfig svcConfig = new CServiceConfig();    // load from service config
                strSource = svcConfig.ServiceName;
            }

            strSource = CDataUtils2.SanitizeXSS(strSource);

            // A missing source is registered under the Application log before the first write;
            // creating a source generally needs administrative rights.
            if (!EventLog.SourceExists(strSource))
            {
                EventLog.CreateEventSource(strSource, strEvent);
            }

            // The logged text is whatever the slot holds at call time, so for nDETAIL_MESSAGE the
            // caller must fill the slot first.
            strMessage = EventMessages[(int)eMsg];

            EventLog.WriteEntry(strSource, strMessage, etType);
        }

        #endregion utility functions
    }
}
