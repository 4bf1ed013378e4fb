/*
 * Runs one import pass. It reads the database connection from the config file, then loads the API
 * base address, credentials and group size from system parameters, then checks the external
 * service's health endpoint. It then fetches the pending item list and splits it into groups, each
 * handed to CBrasavikXferList for a queued transfer. The private helpers reset and then fill the
 * shared m_lStatusCode and m_strStatusComment fields, so those hold only the result of the most
 * recent call. LoadSystemSettings must run before IsExternalServiceActive and the grouping,
 * because both use the base address and group size it sets, and ImportData then blocks until every
 * group signals its wait handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;

using System.Net.Http;      // HttpClient
using System.Net.Http.Headers;	// MediaTypeWithQualityHeaderValue
using System.Threading;     // ManualResetEvent

using System.Net;           // TLS
using System.Net.Security;  // TLS

using DataAccess;
using System.Data;
using System.Diagnostics;

using DalvaNo;
using RevampBrasavikService;

using EventMessage = RevampBrasavikService.CLogEvent.EventMessage;

namespace RevampBrasavikService
{
    class CBrasavikXfer
    {
        /// <summary>
        /// Status of the most recent helper call, where 0 means success and 1 a failure; each
        /// helper resets it on entry.
        /// </summary>
        private long m_lStatusCode = 0;
        private string m_strStatusComment = string.Empty;

        /* obtain from system settings, i.e. sys_params table */
        private string m_strBaseAddress = string.Empty;
        /// <summary>
        /// Holds the Base64 form of the ASCII bytes of the configured credential string, not the
        /// raw text.
        /// </summary>
        private string m_strCredentials = string.Empty;

        /// <summary>
        /// Maximum number of items per group, and so per queued transfer; LoadSystemSettings sets
        /// it from the database, the config file or a default of 100.
        /// </summary>
        private int m_nPatientGroup = 0;

        public CBrasavikXfer()
        {
            // ServicePointManager settings are process-wide, so constructing this class restricts
            // every later HTTPS connection in the process to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;   // TLS v1.2 only
            // The callback accepts a server certificate only when validation reported no SSL
            // policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (obj, certificate, chain, errors) =>
            {
                return errors == SslPolicyErrors.None;
            };
        }

        // load system settings related to Brasavik AVX API from DB
        private bool LoadSystemSettings(ref CDataConnection cnn, ref CLogEvent evt)
        {
            bool bReturn = false;
            string strEventMessages = string.Empty;

            string strBaseAddress = string.Empty;
            string strCredentials = string.Empty;
            string strListCapacity = string.Empty;

            // Reset so that an earlier call's status does not carry into this one.
            m_lStatusCode = 0;
            m_strStatusComment = string.Empty;

            CDataParameterList dpl = new CDataParameterList(string.Empty, string.Empty, 0);

            CDataSet ds = new CDataSet();	// sharedlib Revamp_ORA_6_dataaccesslib.dll

            // Runs the stored procedure with an empty parameter list; a nonzero status from the
            // data layer means the call failed.
            DataSet ds1 = ds.GetOracleDataSet(cnn, "PCK_UTL_PARAMETERS.GetSystemParametersRS", dpl, out m_lStatusCode, out m_strStatusComment);

            if (m_lStatusCode == 0)
            {
                if (ds1 != null)
                {
                    // The required-value check below sits inside this loop, so it runs once per
                    // table; if the data set has no tables, the method returns false with status 0
                    // and logs nothing.
                    foreach (DataTable dt1 in ds1.Tables)		// PCK_UTL_PARAMETERS.GetSystemParametersRS will return cursor, which will be in first table
                    {
                        foreach (DataRow dr1 in dt1.Rows)
                        {
                            string strParameterName = string.Empty;
                            string strParameterValue = string.Empty;

                            strParameterName = CDataUtils2.GetDSStringValue(dr1, "PARAMETER_NAME");
                            strParameterValue = CDataUtils2.GetDSStringValue(dr1, "PARAMETER_VALUE");

                            if (!string.IsNullOrEmpty(strParameterName))
                            {
                                // Names are matched exactly and case-sensitively; unknown names
                                // are ignored, and a repeated name keeps its last value.
                                switch (strParameterName)
                                {
                                    case "BRASAVIK_AVX_BASEADDRESS":
                                        { strBaseAddress = strParameterValue; }
                                        break;

                                    case "BRASAVIK_AVX_CREDENTIALS":
                                        { strCredentials = strParameterValue; }
                                        break;

                                    case "BRASAVIK_SVC_LIST_CAPACITY":   // number of patients to process at a time
                                        { strListCapacity = strParameterValue; }
                                        break;
                                }
                            }
                        }

                        // process all rows and columns in system setting
                        if (!string.IsNullOrEmpty(strBaseAddress) && !string.IsNullOrEmpty(strCredentials))
                        {
                            m_strBaseAddress = strBaseAddress;
                            // Example: a credential string ab becomes YWI= after encoding;
                            // characters outside ASCII are turned into question marks before
                            // encoding.
                            m_strCredentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(strCredentials));

                            // A missing capacity does not fail the load: the config file value is
                            // used, or else 100, and a warning naming the chosen source is logged.
                            if (string.IsNullOrEmpty(strListCapacity))
                            {
                                // cannot continue if listCapacity value is not found!
                                strEventMessages = "Unable to read list capacity setting from database. Switching to config file...";

                                // Just in case, read from config file
                                try
                                {
                                    // A non-numeric value (FormatException) or a missing key
                                    // (NullReferenceException) falls back to the default below.
                                    m_nPatientGroup = Convert.ToInt32(ConfigurationManager.AppSettings["ListCapacity"].ToString());
                                    strEventMessages = strEventMessages + Environment.NewLine + "[CONFIG] nListCapacity " + Convert.ToString(m_nPatientGroup);
                                }
                                catch (Exception err1)
                                {
                                    if (err1 != null)
                                    {
                                        // specific error message is not required as it is from App.Config
                                        m_nPatientGroup = 100;  // use minimum value if not found
                                        strEventMessages = strEventMessages + Environment.NewLine + "Unable to read list capacity from config file. Switching to default values...";
                                        strEventMessages = strEventMessages + Environment.NewLine + "[DEFAULT] nListCapacity " + Convert.ToString(m_nPatientGroup);
                                    }
                                }

                                evt.EventMessages[(int)EventMessage.nDETAIL_MESSAGE] = strEventMessages;
                                evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Warning);
                            }
                            else
                            {
                                // Unlike the config fallback, a non-numeric database value here
                                // throws FormatException out of this method.
                                m_nPatientGroup = Convert.ToInt32(strListCapacity);
                            }

                            bReturn = true;
                        }
                        else
                        {
                            // Base address and credentials are both required; without either one
                            // the method returns false and the error is logged below.
                            m_lStatusCode = 1;  // set if not all values are found
                            strEventMessages = "Not all system settings are found for Brasavik AVX API.";
                            bReturn = false;
                        }
                    }
                }
                else
                {
                    m_lStatusCode = 1;  // set if not values are found
                    strEventMessages = "System settings not found for Brasavik AVX API.";
                }
            }
            else
            {
                m_lStatusCode = 1;  // set if error occur
                strEventMessages = "An error occurred while loading system settings.";
            }

            // Every failure path above sets status 1, so this logs the collected message once as
            // an error; the capacity warning is logged separately.
            if (m_lStatusCode != 0)
            {
                evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strEventMessages;
                evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
            }

            return bReturn;
        }

        /// <summary>
        /// Returns false only when the config file, the database connection or the settings load
        /// fails. An unavailable service, an empty list or a missing list still return true, so a
        /// caller can treat those as a normal pass.
        /// </summary>
        public bool ImportData()
        {
            // must be the only method which implements thread
            CLogEvent evt = new CLogEvent();
            CDataConnection cnn = null;
            string strRevampConnStr = string.Empty;

            bool bAudit = true;

            DataSet ds_PatientList = null;
            string strEventMessages = string.Empty;

            Int64 nTotalThread = 0;
            int nGroupNumber = 0;

            // split our list based on nPatientGroup value
            CBrasavikXferList xferList = null;
            CBrasavikXferItem xferItem = null;

            // read db connection string from config
            try
            {
                // Example: APP_TARGET_ENV set to TEST selects the connection string named
                // DBConnString_TEST; a missing entry throws ConfigurationErrorsException, which is
                // caught below.
                string strConnStringName = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
                strRevampConnStr = ConfigurationManager.ConnectionStrings[strConnStringName]?.ConnectionString ?? throw new ConfigurationErrorsException(strConnStringName);

                string strAudit = ConfigurationManager.AppSettings["AUDIT"];
                // Auditing is on only when AUDIT is exactly "1"; a missing key gives null and
                // turns it off.
                bAudit = ((strAudit == "1") ? true : false);
            }
            catch (ConfigurationErrorsException err1)
            {
                m_lStatusCode = 1;
                // The status comment gets the fixed config-error text followed by the exception
                // message, while the event log gets only the fixed text.
                m_strStatusComment = evt.EventMessages[(int)EventMessage.nERROR_THREAD_CONFIG_FILE] + " " + err1.Message;
                evt.LogEvent(EventMessage.nERROR_THREAD_CONFIG_FILE, EventLogEntryType.Error);
                return false;
            }

            // open our DB connection
            cnn = new CDataConnection();
            if (cnn.Connect(strRevampConnStr, (long)CDataConnection.DATABASE_TYPE.ORACLE, bAudit) == false)
            {
                m_lStatusCode = 1;
                m_strStatusComment = evt.EventMessages[(int)EventMessage.nERROR_CONNECTING_DB];
                evt.LogEvent(EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
                return false;
            }

            // load settings from database
            if (LoadSystemSettings(ref cnn, ref evt) == false)
            {
                // The connection is closed before returning on this and every later exit, with
                // close errors logged rather than thrown.
                try
                {
                    cnn.Close();
                }
                catch (InvalidOperationException err1)
                {
                    if (err1 != null)   { evt.LogEvent(EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error); }
                }
                catch (Exception err1)
                {
                    if (err1 != null)   { evt.LogEvent(EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error); }
                }

                return false;
            }

            #region check API status

            // Uses the base address loaded above, so it must follow LoadSystemSettings; an
            // unhealthy service is not treated as an error, and the pass ends with true.
            if (IsExternalServiceActive() == false)
            {
                try { cnn.Close(); }     // always close connection
                catch (Exception err1) { if (err1 != null) { evt.LogEvent(EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error); } }

                evt.LogEvent(EventMessage.nBRASAVIK_AVX_UNAVAILABLE, EventLogEntryType.Information);
                return true;
            }

            #endregion check API status

            #region data process

            evt.LogEvent(EventMessage.nSEARCHING_LIST, EventLogEntryType.Information);
            // The list is read before the connection closes; no later step in this method uses the
            // connection, and the group transfers receive only the base address and credentials.
            ds_PatientList = GetBrasavikItemListDS(ref cnn);

            try { cnn.Close(); }     // always close connection
            catch (InvalidOperationException err1) { if (err1 != null) { evt.LogEvent(EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error); } }
            catch (Exception err1) { if (err1 != null) { evt.LogEvent(EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error); } }

            // A failed query returns null; this is logged, but the method still returns true at
            // the end.
            if (ds_PatientList == null)
            {
                evt.LogEvent(EventMessage.nERROR_NO_LIST_RECEIVED, EventLogEntryType.Error);
            }
            else
            {
                if (ds_PatientList.Tables[0].Rows.Count > 0)
                {
                    // Example: 250 rows with a group size of 100 give Ceiling(2.5) = 3 groups. The
                    // decimal division assumes a positive group size, because zero would throw
                    // DivideByZeroException.
                    nTotalThread = Convert.ToInt64(Math.Ceiling((decimal)ds_PatientList.Tables[0].Rows.Count / (decimal)m_nPatientGroup));

                    strEventMessages = "Found list with a total of {0} items." + Environment.NewLine +
                                       "The list will be process using {1} threads of {2} items each.";

                    strEventMessages = string.Format(strEventMessages,
                                                     ds_PatientList.Tables[0].Rows.Count,
                                                     nTotalThread, m_nPatientGroup);

                    evt.EventMessages[(int)EventMessage.nDETAIL_MESSAGE] = strEventMessages;
                    evt.LogEvent(EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                }
                else
                {
                    evt.LogEvent(CLogEvent.EventMessage.nEMPTY_LIST, EventLogEntryType.Information);
                    return true;    // exit as no patient/record to process
                }

                DateTime dtStart = DateTime.Now;
                DateTime dtStop = DateTime.Now;

                strEventMessages = "Import Data process started at " + dtStart.ToString() + ".";
                evt.EventMessages[(int)EventMessage.nDETAIL_MESSAGE] = strEventMessages;
                evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);

                // The first group list; each later list is created right after the previous one is
                // queued.
                xferList = new CBrasavikXferList(m_strBaseAddress, m_strCredentials);

                // declare wait handle for each 'thread'
                List<ManualResetEvent> threadHandle = new List<ManualResetEvent>();

                nGroupNumber = 0;
                foreach (DataRow dr1 in ds_PatientList.Tables[0].Rows)
                {
                    // A full list is queued just before the next row is added, so every group
                    // holds exactly m_nPatientGroup items except the last. Tracing 250 rows at
                    // 100: rows 101 and 201 queue handles 0 and 1, and the remaining 50 go out
                    // after the loop on handle 2.
                    if (xferList.Count >= m_nPatientGroup)   //start new thread after exceed threshold per group
                    {
                        threadHandle.Add(new ManualResetEvent(false));  // add new handle for new group
                        // nGroupNumber always equals the number of handles already added, so it
                        // indexes the handle just created.
                        xferList.QueueTransfer(threadHandle[nGroupNumber]);

                        xferList = new CBrasavikXferList(m_strBaseAddress, m_strCredentials);    // create new group list
                        nGroupNumber++; // proceed with new wait handle for the next time
                    }

                    // Null columns leave the matching property at its default: a null string, or a
                    // DaysGap of 0.
                    xferItem = new CBrasavikXferItem();
                    if (dr1.IsNull("PATIENT_ID") == false)
                    {
                        xferItem.PatientID = dr1["PATIENT_ID"].ToString();
                    }

                    if (dr1.IsNull("EXTERNAL_ID") == false)
                    {
                        xferItem.ExternalID = dr1["EXTERNAL_ID"].ToString();
                    }

                    if (dr1.IsNull("CPAP_GAP") == false)
                    {
                        xferItem.DaysGap = Convert.ToInt64(dr1["CPAP_GAP"].ToString());
                    }

                    if (dr1.IsNull("PROCESS_DATE") == false)
                    {
                        // Dates are passed on as yyyy-MM-dd text, so any time-of-day part is
                        // dropped.
                        xferItem.ProcessDate = CDataUtils2.GetDSDateTimeValue(dr1, "PROCESS_DATE").ToString("yyyy-MM-dd");
                    }

                    xferList.Add(xferItem);
                }

                // really last loop
                if (xferList != null)
                {
                    // Queues the final group, which holds between 1 and m_nPatientGroup items
                    // because at least one row was added after the last queuing.
                    if (xferList.Count > 0)
                    {
                        threadHandle.Add(new ManualResetEvent(false));  // really last loop
                        xferList.QueueTransfer(threadHandle[nGroupNumber]);

                        xferList = new CBrasavikXferList(m_strBaseAddress, m_strCredentials);    // create new group list
                        nGroupNumber++; // proceed with new wait handle for the next time
                    }
                }

                // Do we have to WaitAll
                if (threadHandle.Count > 0)
                {
                    try
                    {
                        // Wait for each thread's signal in turn, as WaitAll takes at most 64 handles,
                        // and release its handle once it has been set.
                        foreach (ManualResetEvent handle in threadHandle)
                        {
                            // A handle that was set before its turn stays set, so waiting in list
                            // order never misses a group that finished early.
                            handle.WaitOne();
                            handle.Close();
                        }
                    }
                    catch (Exception err1)
                    {
                        // A wait failure is only logged, at Information level, and the completion
                        // message is still written.
                        if (err1 != null)
                        {
                            // just a comment in event log
                            evt.LogEvent(CLogEvent.EventMessage.nERROR_WAITALL, EventLogEntryType.Information);
                        }

                    }
                }

                dtStop = DateTime.Now;

                strEventMessages = "Data Import process completed at {0}. Total processing time was {1}.";
                // Elapsed time prints as days.hours:minutes:seconds.microseconds, so for example
                // 65.25 seconds prints as 00.00:01:05.250000.
                strEventMessages = string.Format(strEventMessages,
                                                 dtStop.ToString(),
                                                 (dtStop - dtStart).ToString(@"dd\.hh\:mm\:ss\.ffffff"));

                evt.EventMessages[(int)EventMessage.nDETAIL_MESSAGE] = strEventMessages;
                evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
            }

            #endregion data process

            return true;
        }

        /// <summary>
        /// Returns the item list, or null whenever the data layer reports a nonzero status, with
        /// the reason left in m_strStatusComment.
        /// </summary>
        private DataSet GetBrasavikItemListDS(ref CDataConnection cnn)
        {
            m_lStatusCode = 0;
            m_strStatusComment = string.Empty;

            CDataParameterList dpl = new CDataParameterList(string.Empty, string.Empty, 0);

            CDataSet ds = new CDataSet();	// sharedlib Revamp_ORA_6_dataaccesslib.dll

            DataSet ds1 = ds.GetOracleDataSet(cnn, "PCK_XFER.GetBrasavikItemListRS", dpl, out m_lStatusCode, out m_strStatusComment);

            if (m_lStatusCode != 0)
            {
                return null;
            }

            return ds1;
        }

        /// <summary>
        /// Returns true only when a GET to healthCheck/status/, relative to the base address,
        /// answers with a success status; otherwise the reason is left in m_strStatusComment.
        /// </summary>
        private bool IsExternalServiceActive()
        {
            bool bReturn = false;

            // {"stateFlag":true,"statusResult":{"summarizeServiceResult":{"dbState":true,"dbStatusCode":"OK","dbStatusDesc":"ok","svcState":true,"svcStatusCode":"OK","svcStatusDesc":"ok"},"componentResults":null}}
            CHealtCheckMainResponse healthCheckMainResponse = null;

            m_lStatusCode = 0;
            m_strStatusComment = string.Empty;

            using (HttpClient client = new HttpClient())
            {
                // An invalid base address throws UriFormatException here, outside the try block,
                // so the exception leaves the method.
                client.BaseAddress = new Uri(m_strBaseAddress);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                HttpResponseMessage response = null;

                // 2019-11-03 (RTC 6158): Errors when the AVX service is not availabe.
                // Make sure API is alive and connection string is valid.
                try
                {
                    // .Result blocks the calling thread, and task failures surface as
                    // AggregateException, which is handled below.
                    response = client.GetAsync("healthCheck/status/").Result;  // Blocking call!

                    if (response.IsSuccessStatusCode == true)
                    {
                        // The body is deserialized from JSON into CHealtCheckMainResponse; a read
                        // or parse failure lands in the catch blocks before the result is set to
                        // true.
                        healthCheckMainResponse = response.Content.ReadAsAsync<CHealtCheckMainResponse>().Result;

                        bReturn = true;
                    }
                    else
                    {
                        m_lStatusCode = 1;
                        m_strStatusComment = response.ReasonPhrase;
                    }
                }
                catch (HttpRequestException err1)
                {
                    if (!string.IsNullOrEmpty(err1.Message))
                    {
                        m_lStatusCode = 1;
                        m_strStatusComment = err1.Message;
                    }

                    if (err1.InnerException != null)
                    {
                        if (!string.IsNullOrEmpty(err1.InnerException.Message))
                        {
                            m_strStatusComment = m_strStatusComment + " " + err1.InnerException.Message;
                        }
                    }
                }
                catch (AggregateException err1)
                {
                    m_lStatusCode = 1;
                    m_strStatusComment = err1.Message;

                    if (err1.InnerException != null)
                    {
                        if (!string.IsNullOrEmpty(err1.InnerException.Message))
                        {
                            m_strStatusComment = m_strStatusComment + " " + err1.InnerException.Message;
                        }
                    }
                }
                catch (Exception err1)
                {
                    // Any other exception stores its full text but leaves the status code at 0,
                    // while the method still returns false.
                    m_strStatusComment = err1.ToString();
                }
            }

            return bReturn;
        }
    }
}
