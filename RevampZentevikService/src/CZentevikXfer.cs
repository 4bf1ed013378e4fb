/*
 * Imports patient records from XML files in a local directory and hands them on in batches through
 * CZentevikXferList. ImportZentevikData first loads the batch size and the directory through
 * LoadSystemSettings. For each .xml file it counts key tags with InspectFile, streams the patients
 * into CZentevikXferItem objects and queues them in lists of at most m_nPatientGroup. It then
 * records the file's counts with SaveFileData and deletes the file. Each queued list gets its own
 * ManualResetEvent, and after all files are read the method blocks on every event in turn before
 * logging totals. Every database step opens and closes its own connection from the same config
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Configuration;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;
using System.Threading;

using DataAccess;

namespace RevampZentevikService
{
   class CZentevikXfer
   {
      /// <summary>
      /// Batch size used to split patients into lists. LoadSystemSettings overwrites this starting
      /// value with the database setting, the config value or its fallback.
      /// </summary>
      private int m_nPatientGroup = 30;
      /// <summary>
      /// Directory scanned for .xml files. LoadSystemSettings sets it from the ZentevikDataDir
      /// entry.
      /// </summary>
      private string m_strLocalDataDir = string.Empty;

      public CZentevikXfer() { }

      public bool ImportZentevikData()
      {
         CLogEvent objLog = new CLogEvent();
         CDataConnection conn = null;
         string strConnString = string.Empty;
         Boolean bAudit = true;

         DateTime dStart = DateTime.Now;
         DateTime dStop = DateTime.Now;

         Int64 lPatientNodeCount = 0;
         Int64 lProfileNodeCount = 0;
         Int64 lAttrNodeCount = 0;
         Int64 lTimeZoneNodeCount = 0;
         Int64 lPrescriptionNodeCount = 0;
         Int64 lDaysNodeCount = 0;
         Int64 lSessionsNodeCount = 0;

         string strLogMsg = string.Empty;

         try
         {
            string strCnxName = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
            strConnString = ConfigurationManager.ConnectionStrings[strCnxName]?.ConnectionString ?? throw new ConfigurationErrorsException(strCnxName);
            bAudit = (ConfigurationManager.AppSettings["AUDIT"] == "1");
         }
         catch (ConfigurationErrorsException)
         {
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE, EventLogEntryType.Error);
            return false;
         }

         conn = new CDataConnection();

         if (!conn.Connect(strConnString, (long)CDataConnection.DATABASE_TYPE.ORACLE, bAudit))
         {
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
            return false;
         }

         // Load System Settings
         if(!LoadSystemSettings(ref conn, ref objLog)){ conn.Close(); return false; }

         // The connection is only needed to load the settings. Files are read with it closed, and
         // SaveFileData opens its own.
         conn.Close();

         string[] lstFileNames = null; 

         // A missing directory throws here uncaught; LoadSystemSettings returns false when
         // ZentevikDataDir is absent.
         lstFileNames = Directory.GetFiles(m_strLocalDataDir);

         // Totals across all files, used in the final log line. nThreadsUsed also indexes the next
         // event in lst_oManResetEvents, since every event added is followed by exactly one
         // increment.
         int nTotalPatientsProcessed = 0;
         int nThreadsUsed = 0;

         CZentevikXferList oTransferList = new CZentevikXferList(); // Main list, to become sub-list later on.
         // Holds one event per queued list, in queue order.
         List<ManualResetEvent> lst_oManResetEvents = new List<ManualResetEvent>();

         foreach (string strFileName in lstFileNames)
         {
            FileInfo objFileInfo = new FileInfo(strFileName);

            // Only .xml files are handled, matched in any letter case. Other files are left in
            // place.
            if (objFileInfo.Extension.ToLower() == ".xml")
            {
               int nPatCountInFile = 0;

               // InspectFile resets the seven counters and fills them from this file's raw text,
               // so they describe only the current file when SaveFileData records them.
               InspectFile(objFileInfo.FullName, ref lPatientNodeCount, ref lProfileNodeCount, ref lAttrNodeCount, ref lTimeZoneNodeCount, ref lPrescriptionNodeCount, ref lDaysNodeCount, ref lSessionsNodeCount);

               // Process XML Data
               XmlReaderSettings oSettings = new XmlReaderSettings();
               // DTDs are refused, so a file with one raises an XmlException that is caught below.
               // No resolver is set. The same settings are reused for each patient's fragment.
               oSettings.DtdProcessing = DtdProcessing.Prohibit;
               oSettings.XmlResolver = null;

               XmlReader xReader = XmlReader.Create(objFileInfo.FullName, oSettings);

               // A file that isn't well-formed is logged; the patients read before the fault are
               // still imported, and the file is recorded and deleted like any other.
               try
               {
                  while (!xReader.EOF)
                  {
                     // Element names are matched in any letter case, so both Patient and patient
                     // start a record.
                     if (xReader.NodeType == XmlNodeType.Element && xReader.Name.ToLower() == "patient")
                     {
                        // A full list is queued before the new patient is added, so a list never
                        // exceeds the batch size. With a group of 30, the 31st patient queues
                        // patients 1 to 30 and starts a fresh list.
                        if (oTransferList.Count >= m_nPatientGroup)
                        {
                           lst_oManResetEvents.Add(new ManualResetEvent(false));
                           // The event just added sits at index nThreadsUsed. QueueTransfer
                           // receives it, and the wait loop below blocks on it.
                           oTransferList.QueueTransfer(lst_oManResetEvents[nThreadsUsed]);
                           oTransferList = new CZentevikXferList();
                           nThreadsUsed++;
                        }

                        CZentevikXferItem oXferItem = new CZentevikXferItem();
                        // Attributes are read while the reader is still on the start tag.
                        // GetAttribute returns null for any attribute that is absent.
                        oXferItem.PatID = xReader.GetAttribute("ID");
                        oXferItem.PatIsActive = xReader.GetAttribute("IsActive");
                        oXferItem.PatFacilityID = xReader.GetAttribute("FacilityID");
                        oXferItem.PatFirstName = xReader.GetAttribute("FirstName");
                        oXferItem.PatLastName = xReader.GetAttribute("LastName");
                        oXferItem.PatMiddleName = xReader.GetAttribute("MiddleName");
                        oXferItem.FileName = objFileInfo.Name;

                        // ReadInnerXml returns the children and moves the outer reader past the
                        // end tag, so no extra Read is needed. Wrapping the children in a patient
                        // element gives the fragment a single root for the second reader.
                        string strInnerXml = "<patient>" + xReader.ReadInnerXml() + "</patient>";
                        XmlReader xReaderDoc = XmlReader.Create(new StringReader(strInnerXml), oSettings);

                        // Parse each xReaderDoc
                        while (!xReaderDoc.EOF)
                        {
                           if (xReaderDoc.NodeType == XmlNodeType.Element)
                           {
                              // ReadOuterXml returns the whole element and moves past it, which is
                              // how the loop advances after a match. Unmatched elements and other
                              // nodes advance by one Read.
                              if (xReaderDoc.Name.ToLower() == "profile") { oXferItem.ProfileXML = xReaderDoc.ReadOuterXml(); }
                              if (xReaderDoc.Name.ToLower() == "prescriptions") { oXferItem.PrescriptionsXML = xReaderDoc.ReadOuterXml(); }
                              else if (xReaderDoc.Name.ToLower() == "days") { oXferItem.DaysXML = xReaderDoc.ReadOuterXml(); }
                              else if (xReaderDoc.Name.ToLower() == "sessions") { oXferItem.SessionsXML = xReaderDoc.ReadOuterXml(); }
                              else { xReaderDoc.Read(); }
                           }
                           else { xReaderDoc.Read(); }
                        }

                        xReaderDoc.Close();

                        // The item joins the current list only after its sections are parsed, so a
                        // parse error inside a patient leaves that patient out.
                        oTransferList.Add(oXferItem);
                        nTotalPatientsProcessed++;
                        nPatCountInFile++;
                     }
                     else { xReader.Read(); }
                  }
               }
               catch (XmlException ex)
               {
                  // The file name is prefixed so the log shows which file failed.
                  objLog.LogEvent(objFileInfo.Name + ": " + ex.Message, EventLogEntryType.Error);
               }
               finally
               {
                  xReader.Close();
               }

               // process the last set...
               if (oTransferList != null)
               {
                  if (oTransferList.Count > 0)
                  {
                     lst_oManResetEvents.Add(new ManualResetEvent(false));
                     oTransferList.QueueTransfer(lst_oManResetEvents[nThreadsUsed]);
                     oTransferList = new CZentevikXferList();
                     nThreadsUsed++;
                  }
               }

               // Save file data
               SaveFileData(objFileInfo.Name, objFileInfo.FullName, nPatCountInFile, lPatientNodeCount, lProfileNodeCount, lAttrNodeCount,
                  lTimeZoneNodeCount, lPrescriptionNodeCount, lDaysNodeCount, lSessionsNodeCount);

               // Delete XML file.
               try
               {
                  // The file is deleted only after its batches are queued and its counts saved. A
                  // failed delete is logged and the loop moves on, so a later call would read the
                  // same file again.
                  File.Delete(objFileInfo.FullName);
               }
               catch (Exception ex)
               {
                  if (ex != null)
                  {
                     objLog.LogEvent(CLogEvent.EventMessage.nERROR_CANNOT_DELETE_FILE, EventLogEntryType.Error);
                  }
               }
            }
         }

         // Skipped when no file yielded any patient.
         if (lst_oManResetEvents.Count > 0)
         {
            try
            {
               // Each batch is waited for in turn, as WaitAll takes at most 64 handles, and its
               // handle is released once it has been set.
               foreach (ManualResetEvent oManResetEvent in lst_oManResetEvents)
               {
                  // A batch whose event is already set returns at once, so the total wait is about
                  // that of the slowest batch.
                  oManResetEvent.WaitOne();
                  oManResetEvent.Close();
               }
            }
            catch (Exception ex)
            {
               if (ex != null)
               {
                  // A failure while waiting is logged as information, and the totals are still
                  // logged below.
                  objLog.LogEvent(CLogEvent.EventMessage.nERROR_WAITALL, EventLogEntryType.Information);
               }
            }
         }

         dStop = DateTime.Now;

         strLogMsg = "Data Import process completed at {0}. Total processing time was {1}. A total of {2} record(s) was/were processed using {3} thread(s).";
         // nThreadsUsed counts queued lists, so 65 patients in one file with a group of 30 report
         // 3 threads.
         strLogMsg = String.Format(strLogMsg, dStop.ToString(), (dStop - dStart).ToString("dd\\.hh\\:mm\\:ss\\.ffffff"), nTotalPatientsProcessed, nThreadsUsed);
         objLog.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strLogMsg;
         objLog.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);

         return true;
      }

      /// <summary>
      /// Sets the batch size and data directory; the batch size comes from
      /// ZENTEVIK_SVC_LIST_CAPACITY, else ListCapacity in the config file, else 500.
      /// </summary>
      private bool LoadSystemSettings(ref CDataConnection conn, ref CLogEvent evt)
      {
         bool bResult = false;
         string strLogMsg = string.Empty;
         string strListCapacity = string.Empty;
         Int64 lErrCode = 0;
         string strErrMsg = string.Empty;

         // The procedure call passes no named inputs. The settings come back as a DataSet of name
         // and value rows.
         CDataParameterList pl = new CDataParameterList(string.Empty, string.Empty, 0);
         CDataSet ds = new CDataSet();
         DataSet oDS = ds.GetOracleDataSet(conn, "PCK_UTL_PARAMETERS.GetSystemParametersRS", pl, out lErrCode, out strErrMsg);

         // A non-zero code from the procedure skips all settings and is logged as a load error
         // below.
         if (lErrCode == 0)
         {
            if (oDS != null)
            {
               // Rows from every returned table are scanned. The capacity fallback and the data
               // directory lookup run after each table's rows.
               foreach (DataTable oTbl in oDS.Tables)
               {
                  foreach (DataRow oRw in oTbl.Rows)
                  {
                     string strName = string.Empty;
                     string strValue = string.Empty;

                     strName = CDataUtils2.GetDSStringValue(oRw, "PARAMETER_NAME");
                     strValue = CDataUtils2.GetDSStringValue(oRw, "PARAMETER_VALUE");

                     // Rows without a name are skipped, and any name other than
                     // ZENTEVIK_SVC_LIST_CAPACITY is ignored.
                     if (!string.IsNullOrEmpty(strName))
                     {
                        switch (strName)
                        {  
                           case "ZENTEVIK_SVC_LIST_CAPACITY":
                              // Later rows override earlier ones, so the last
                              // ZENTEVIK_SVC_LIST_CAPACITY row wins.
                              strListCapacity = strValue;
                              break;
                        }
                     }
                  }

                  // Empty means either no capacity row was found or its value was empty.
                  if (string.IsNullOrEmpty(strListCapacity))
                  {
                     strLogMsg = "Unable to read list capacity setting from database. Switching to config file...";

                     try
                     {
                        // A missing key (NullReferenceException) or a non-number
                        // (FormatException) falls back to the default below.
                        m_nPatientGroup = Convert.ToInt32(ConfigurationManager.AppSettings["ListCapacity"].ToString());
                        strLogMsg = strLogMsg + Environment.NewLine + "[CONFIG] nListCapacity " + Convert.ToString(m_nPatientGroup);
                     }
                     catch(Exception ex)
                     {
                        if (ex != null)
                        {
                           m_nPatientGroup = 500;
                           strLogMsg = strLogMsg + Environment.NewLine + "Unable to read list capacity from config file. Switching to default values...";
                           strLogMsg = strLogMsg + Environment.NewLine + "[DEFAULT] nListCapacity " + Convert.ToString(m_nPatientGroup);
                        }
                     }
                     // This fallback is logged as a warning whether the config value or the
                     // default ended up in use.
                     evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strLogMsg;
                     evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Warning);
                  }
                  else { m_nPatientGroup = Convert.ToInt32(strListCapacity); }


                  // Get Data Dir. Not part of the DB configs. Local directory where zentevik files are downloaded.
                  try
                  {
                     // The value is read from the connectionStrings section, not from appSettings.
                     // A missing entry is turned into a ConfigurationErrorsException, so the catch
                     // sets the error code.
                     m_strLocalDataDir = ConfigurationManager.ConnectionStrings["ZentevikDataDir"]?.ConnectionString ?? throw new ConfigurationErrorsException("ZentevikDataDir");
                  }
                  catch (ConfigurationErrorsException ex)
                  {
                     if (ex !=null)
                     {
                        // Setting the code makes the method log the message and return false,
                        // which stops the import before any file is read.
                        lErrCode = 1;
                        strLogMsg = "Local data dir setting not found.";
                     }
                  }
               }
            }
            else
            {
               // A null DataSet is treated as a failure even though the error code was zero.
               lErrCode = 1;
               strLogMsg = "System settings not found for Brasavik AVX API.";
            }
         }
         else
         {
            lErrCode = 1;
            strLogMsg = "An error occurred while loading system settings.";
         }

         // Only the last message set is logged here. The list capacity warning, if any, was
         // already written above.
         if (lErrCode != 0)
         {
            evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strLogMsg;
            evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
            bResult = false;
         }
         else { bResult = true; }
         return bResult;
      }

      /// <summary>
      /// Records one processed file and its tag counts through PCK_XFER.PutDataFile on a connection
      /// of its own. Failures are logged but not returned, so the import carries on with the next
      /// step.
      /// </summary>
      private void SaveFileData(string strFileName, string strFullName, int nPatCountInFile, Int64 lPatientNodeCount, Int64 lProfileNodeCount, Int64 lAttrNodeCount, 
         Int64 lTimeZoneNodeCount, Int64 lPrescriptionNodeCount, Int64 lDaysNodeCount, Int64 lSessionsNodeCount)
      {
         CLogEvent objLog = new CLogEvent();
         Int64 lRetCode = 0;
         string strErrMsg = string.Empty;
         CDataConnection conn = null;
         string strConnString = string.Empty;
         Boolean bAudit = true;

         string strClobData = string.Empty;

         try
         {
            string strCnxName = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
            strConnString = ConfigurationManager.ConnectionStrings[strCnxName].ConnectionString;
            bAudit = (ConfigurationManager.AppSettings["AUDIT"] == "1");
         }
         catch (ConfigurationErrorsException)
         {
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_THREAD_CONFIG_FILE, EventLogEntryType.Error);
            return;
         }

         conn = new CDataConnection();

         if (!conn.Connect(strConnString, (long)CDataConnection.DATABASE_TYPE.ORACLE, bAudit))
         {
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
            return;
         }

         // The counts are sent as one JSON object in a CLOB, for example patient_process 2 and
         // patient_node_count 2. patient_process is the number of patient elements the parser
         // read, and the other values come from InspectFile's text counts.
         strClobData = "{\"patient_process\":" + nPatCountInFile
                     + ",\"patient_node_count\":" + lPatientNodeCount 
                     + ",\"profile_node_count\":" + lProfileNodeCount
                     + ",\"attr_node_count\":" + lAttrNodeCount
                     + ",\"timezone_node_count\":" + lTimeZoneNodeCount
                     + ",\"prescriptions_node_count\":" + lPrescriptionNodeCount
                     + ",\"days_node_count\":" + lDaysNodeCount
                     + ",\"sessions_node_count\":" + lSessionsNodeCount
                     + "}";

         CDataParameterList pl = new CDataParameterList();
         pl.AddInputParameter("pi_nVendorID", 1L);
         pl.AddInputParameter("pi_vDataName", strFileName);

         pl.AddInputParameterCLOB("pi_clData", strClobData);
         conn.ExecuteOracleSP("PCK_XFER.PutDataFile", pl, out lRetCode, out strErrMsg);

         // A positive return code logs the procedure's own error text first, then the fixed
         // save-failure message.
         if (lRetCode > 0)
         {
            objLog.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strErrMsg;
            objLog.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
            objLog.LogEvent(CLogEvent.EventMessage.nERROR_SAVE_DATAFILE, EventLogEntryType.Error);
         }

         conn.Close();
      }

      /// <summary>
      /// Counts how often fixed tag texts occur in the file's raw text, separately from the XML
      /// parsing in ImportZentevikData.
      /// </summary>
      private void InspectFile(string strFullName, ref Int64 lPatient, ref Int64 lProfile, ref Int64 lAttributes, ref Int64 lTimeZone, 
         ref Int64 lPrescriptions, ref Int64 lDays, ref Int64 lSessions)
      {   

         // The counters are ref parameters shared with the caller, so they are reset first and
         // hold only this file's counts.
         lPatient = 0;
         lProfile = 0;
         lAttributes = 0;
         lTimeZone = 0;
         lPrescriptions = 0;
         lDays = 0;
         lSessions = 0;

         string allXml;
         //File contents on string variable.
         using (StreamReader sr = new StreamReader(strFullName, Encoding.UTF8))
         {
            // The whole file is read into memory once, as UTF-8, for the text searches below.
            allXml = sr.ReadToEnd();
         }

         //Get count
         lPatient = System.Text.RegularExpressions.Regex.Matches(allXml, @"<Patient ID=""").Count;
         // The patterns are exact and case-sensitive. A lower-case tag, or one with extra
         // attributes or spacing, isn't counted, while the parser matches patient in any case. So
         // patient_process and patient_node_count can differ.
         lProfile = System.Text.RegularExpressions.Regex.Matches(allXml, "<Profile>").Count;
         lAttributes = System.Text.RegularExpressions.Regex.Matches(allXml, "<Attributes>").Count;
         lTimeZone = System.Text.RegularExpressions.Regex.Matches(allXml, "<Attribute Name=\"Start of Day\" Type=\"Time\">").Count;
         lPrescriptions = System.Text.RegularExpressions.Regex.Matches(allXml, "<Prescriptions>").Count;
         lDays = System.Text.RegularExpressions.Regex.Matches(allXml, "<Days>").Count;
         lSessions = System.Text.RegularExpressions.Regex.Matches(allXml, "<Sessions>").Count;
         // The reference to the file text is cleared once counting is done.
         allXml = string.Empty;
      }
   }
}
