/*
 * Maps a fixed set of service events to message texts and writes them to the Windows Application
 * event log. The constructor fills EventMessages, indexed by the EventMessage values, so LogEvent
 * can look up a text by its enum value. The nDETAIL_MESSAGE slot starts empty, and callers
 * overwrite it with their own text right before logging it by that value. Both LogEvent overloads
 * pick the event source name in the same way, register it in the Application log if it isn't yet
 * known, and then write the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.Configuration;

namespace RevampZentevikService
{
   /// <summary>
   /// Each instance gets its own message array from LoadEventMessages, so text a caller stores in
   /// the detail slot stays on that instance only.
   /// </summary>
   public class CLogEvent
   {
      /// <summary>
      /// array that will hold the event messages...
      /// </summary>
      public string[] EventMessages = null;

      /// <summary>
      /// The numeric values also serve as indexes into EventMessages, so they run without gaps from
      /// 0. A new member needs a matching text in LoadEventMessages, or its slot stays null.
      /// </summary>
      public enum EventMessage
      {
         nDETAIL_MESSAGE = 0,
         nSERVICE_STARTING,
         nSUCCESS_CONN_DB,
         nSWITCH_TO_CONFIG,
         nSWITCH_TO_DEFAULT_INTERVALS,
         nTIMER_START,
         nTIMER_DONE,
         nSEARCHING_AVAILABLE_FILES,
         nNO_AVAILABLE_FILES,
         nERROR_CONFIG_FILE,
         nERROR_THREAD_CONFIG_FILE,
         nERROR_CONNECTING_DB,
         nERROR_CANNOT_CREATE_FOLDER,
         nERROR_CANNOT_MOVE_FILE,
         nERROR_CANNOT_DELETE_FILE,
         nERROR_WAITALL,
         nERROR_SAVE_DATAFILE,
         nERROR_SFTP_GETFILES
      }

      public CLogEvent()

      {
         LoadEventMessages();
      }

      public void LoadEventMessages()
      {
         // The array size follows the largest enum value. With nERROR_SFTP_GETFILES = 17 as the
         // last member, nMax is 17 and the array holds 18 slots.
         int nMax = Enum.GetValues(typeof(EventMessage)).Cast<int>().Max();

         EventMessages = new String[nMax + 1];

         // Starts empty. Callers write their own text here and then log nDETAIL_MESSAGE.
         EventMessages[(int)EventMessage.nDETAIL_MESSAGE]                        = string.Empty;
         EventMessages[(int)EventMessage.nSERVICE_STARTING]                      = "RevampZentevikService Starting...";
         EventMessages[(int)EventMessage.nSUCCESS_CONN_DB]                       = "Successfully connected to database.";
         EventMessages[(int)EventMessage.nSWITCH_TO_CONFIG]                      = "Unable to load system settings from database. Switching to config file...";
         EventMessages[(int)EventMessage.nSWITCH_TO_DEFAULT_INTERVALS]           = "Unable to read timer intervals from config file. Switching to default values...";
         EventMessages[(int)EventMessage.nTIMER_START]                           = "OnTimer Start";
         EventMessages[(int)EventMessage.nTIMER_DONE]                            = "OnTimer Done";
         EventMessages[(int)EventMessage.nSEARCHING_AVAILABLE_FILES]             = "Searching for available files...";
         EventMessages[(int)EventMessage.nNO_AVAILABLE_FILES]                    = "The file(s) for today has not been generated yet or they were already processed. Nothing to process for now.";

         EventMessages[(int)EventMessage.nERROR_CONFIG_FILE]                     = "An error occurred while accessing the Revamp service configuration file. Unable to process clinic data!";
         EventMessages[(int)EventMessage.nERROR_THREAD_CONFIG_FILE]              = "An thread error occurred while accessing the Revamp service configuration file.";
         EventMessages[(int)EventMessage.nERROR_CONNECTING_DB]                   = "An error occurred while connecting to the database.";
         EventMessages[(int)EventMessage.nERROR_CANNOT_CREATE_FOLDER]            = "Unable to create processed folder.";
         EventMessages[(int)EventMessage.nERROR_CANNOT_MOVE_FILE]                = "Unable to move file to processed folder.";
         EventMessages[(int)EventMessage.nERROR_CANNOT_DELETE_FILE]              = "Unable to delete working file.";
         EventMessages[(int)EventMessage.nERROR_WAITALL]                         = "Error while waiting for signal from all threads. Try increasing the Capacity List setting in the DB. As result, the service will create fewer threats with more data and the WaitAll process can wait for all signals.";
         EventMessages[(int)EventMessage.nERROR_SAVE_DATAFILE]                   = "Error while performing file copy to database.";
         EventMessages[(int)EventMessage.nERROR_SFTP_GETFILES]                   = "Error while getting files from Zentevik.";
      }

      // *------------------------------------------------------*
      // * 
      // * LogEvent
      // *
      // * This method uses the passed in enumerated constant to
      // * pull out the event message text we'll use for the event
      // * log.
      // * 
      // *------------------------------------------------------*

      public void LogEvent(EventMessage eMsg, EventLogEntryType etType)
      {
         string strSource = ConfigurationManager.AppSettings["ServiceName"].ToString();
         string strLogFile = "Application";
         string strMessage = string.Empty;
         // Create an instance of CServiceConfig.
         if (!String.IsNullOrEmpty(strSource))
         {
            // The ServiceName app setting only decides which name is used. When it is non-empty,
            // the source becomes the ServiceName of a new CServiceConfig instead of the setting's
            // own value.
            CServiceConfig servConfig = new CServiceConfig();
            strSource = servConfig.ServiceName;
         }

         // The resolved name goes through CDataUtils2.SanitizeXSS before it is used as the event
         // source.
         strSource = DataAccess.CDataUtils2.SanitizeXSS(strSource);

         // First, check to see if the event source exists or not.  If
         // it doesn't we'll need to create it using the EventLog.
         if (!EventLog.SourceExists(strSource))
         {
            // Registering a new source needs administrative rights. Once the source exists, later
            // calls skip this step.
            EventLog.CreateEventSource(strSource, strLogFile);
         } 

         // For nDETAIL_MESSAGE this reads whatever text a caller last stored in that slot on this
         // instance.
         strMessage = EventMessages[(int)eMsg];

         EventLog.WriteEntry(strSource, strMessage, etType);
      }

      /// <summary>
      /// Uses the same source handling as the enum overload, but writes the message text as given,
      /// without reading or changing EventMessages.
      /// </summary>
      public void LogEvent(string strMessage, EventLogEntryType etType)
      {
         string strSource = ConfigurationManager.AppSettings["ServiceName"].ToString();
         string strLogFile = "Application";

         // Create an instance of CServiceConfig.
         if (!String.IsNullOrEmpty(strSource))
         {
            CServiceConfig servConfig = new CServiceConfig();
            strSource = servConfig.ServiceName;
         }

         strSource = DataAccess.CDataUtils2.SanitizeXSS(strSource);

         // First, check to see if the event source exists or not.  If
         // it doesn't we'll need to create it using the EventLog.
         if (!EventLog.SourceExists(strSource))
         {
            EventLog.CreateEventSource(strSource, strLogFile);
         }

         EventLog.WriteEntry(strSource, strMessage, etType);
      }


   }
}
