/*
 * Wraps a remote vendor web API that returns JSON, reading the API's base address and Basic
 * credentials from database system parameters when the object is built. Each public method then
 * creates a new HttpClient on that address, makes one blocking GET and turns the outcome into a
 * status object with code 0 or 1 and a comment. LookupPatient asks for a number of days of device
 * sessions ending on a process date and passes them to ProcessCPAPData, which maps each session to
 * a CCPAP record and saves it over one database connection. SearchPatientID turns a device serial
 * number and birth date into the vendor's patient number. The health check is sent without
 * credentials; the other two calls send the Basic header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using RevampApi.Models;
using DataAccess;
using RevampApi.App_Code.AppModel;
using DalvaNo;

namespace RevampApi.App_Code.AppModel
{
    /// <summary>
    /// BrasaVik AirView integration over HTTPS. The base address and credentials come from database
    /// system parameters, not from config.
    /// </summary>
    public class CBrasavikAVXService : CVendorService
    {
        /// <summary>
        /// The factory builds a new instance for every request, so the system parameters are read
        /// from the database again each time this service is used.
        /// </summary>
        public CBrasavikAVXService()
        {
            // ServicePointManager is process-wide, so this limits every later outgoing connection
            // in the application to TLS 1.2, not just this service's calls.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            LoadSystemSettings();
        }

        #region Constants
        #endregion
        #region Declarations
        /// <summary>
        /// Stays empty when the database connection fails or no row carries the base-address
        /// parameter; every HTTP call resolves its relative path against this value.
        /// </summary>
        private string m_strBaseAddress = string.Empty;
        /// <summary>
        /// Holds the Base64 text that goes after "Basic " in the Authorization header, not the raw
        /// parameter value.
        /// </summary>
        private string m_strCredentials = string.Empty;
        #endregion
        #region Private Methods
        /// <summary>
        /// Fills the base address and credentials from one stored-procedure call; on a failed
        /// connection or a non-zero status it returns with both fields left empty.
        /// </summary>
        private void LoadSystemSettings()
        {
            CDataConnection cDataConnection = null;
            string szConnstring = string.Empty;
            bool bDoAudit = true;
            long lStatusCode = 0;
            string strStatusComment = string.Empty;

            // The same connection string and AUDIT switch are read in every database method here,
            // and only the exact value "1" turns auditing on.
            szConnstring = ConfigurationManager.ConnectionStrings["DBConnString"].ConnectionString;
            if (ConfigurationManager.AppSettings["AUDIT"] == "1")
                bDoAudit = true;
            else
                bDoAudit = false;

            cDataConnection = new CDataConnection();
            if (!cDataConnection.Connect(szConnstring, (long)CDataConnection.DATABASE_TYPE.ORACLE, bDoAudit))
            {
                lStatusCode = 1;
                strStatusComment = "Error Connecting to Data Source";
                return;
            }


            CDataParameterList ParamList = new CDataParameterList(String.Empty, String.Empty, 0);
            // Both parameter names go in one comma-separated input, so the procedure is expected
            // to return one PARAMETER_NAME/PARAMETER_VALUE row for each name it finds.
            ParamList.AddInputParameter("pi_vParamList", "BRASAVIK_AVX_BASEADDRESS,BRASAVIK_AVX_CREDENTIALS");

            CDataSet cDataSet = new CDataSet();
            DataSet ds = cDataSet.GetOracleDataSet(cDataConnection, "PCK_UTL_PARAMETERS.GetSystemParametersRS", ParamList, out lStatusCode, out strStatusComment);
            if (lStatusCode == 0)
            {
                if (ds != null)
                {
                    // Rows from every returned table are scanned; if a name appears twice, the
                    // later row's value replaces the earlier one.
                    foreach (DataTable table in ds.Tables)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            string strParamName = string.Empty;
                            string strParamValue = string.Empty;

                            strParamName = CDataUtils2.GetDSStringValue(row, "PARAMETER_NAME");
                            strParamValue = CDataUtils2.GetDSStringValue(row, "PARAMETER_VALUE");
                            if (!String.IsNullOrEmpty(strParamName))
                            {
                                // Names other than the two requested ones fall through the switch
                                // and are ignored.
                                switch (strParamName)
                                {
                                    case "BRASAVIK_AVX_BASEADDRESS":
                                        {
                                            m_strBaseAddress = strParamValue;
                                            break;
                                        }
                                    case "BRASAVIK_AVX_CREDENTIALS":
                                        {                                            
                                            // The stored value is encoded exactly as stored, so it
                                            // must already hold the complete text the Basic scheme
                                            // expects; ASCII encoding replaces any non-ASCII
                                            // character with '?' before Base64 is applied.
                                            m_strCredentials = Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(strParamValue));
                                            break;
                                        }
                                }
                            }
                        }

                    }
                }
            }
            // The connection is closed whether or not the parameter query succeeded.
            cDataConnection.Close();


        }
        #endregion
        #region Public Methods
        /// <summary>
        /// The service counts as active only when the health-check reply was read as JSON and no
        /// error text was collected; any other outcome gives active "false" with status 1.
        /// </summary>
        public override ServiceStatus IsActive()
        {
            CHealtCheckMainResponse hlthMainRsp = null;
            string szErrorMsg = string.Empty;
            ServiceStatus sstat = new ServiceStatus();

            using (var client = new HttpClient())
            {
                // The relative paths used here are resolved against this address, so a base
                // address that ends in a path segment needs a trailing slash or that segment is
                // replaced.
                client.BaseAddress = new Uri(m_strBaseAddress);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpResponseMessage response = null;

                // HTTP GET request
                try 
                {
                    // Blocking on .Result means network and parsing failures surface as an
                    // AggregateException, whose inner message is appended in the second handler.
                    response = client.GetAsync("healthCheck/status/").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        hlthMainRsp = response.Content.ReadAsAsync<CHealtCheckMainResponse>().Result;
                    }
                    else
                    {
                        // A non-success HTTP status leaves the parsed reply null, so the service
                        // is reported inactive with the reason phrase as its comment.
                        szErrorMsg = response.ReasonPhrase;
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    if (!String.IsNullOrEmpty(httpEx.Message))
                        szErrorMsg = httpEx.Message;

                    if (httpEx.InnerException != null)
                    {
                        if (!String.IsNullOrEmpty(httpEx.InnerException.Message))
                            szErrorMsg += " " + httpEx.InnerException.Message;
                    }
                }

                catch (AggregateException aggrgEx)
                {
                    // The wrapper's own message comes first and the inner exception's message
                    // follows after a space, so the comment names both the wrapper and the real
                    // cause.
                    szErrorMsg = aggrgEx.Message;
                    if (aggrgEx.InnerException != null)
                    {
                        if (!String.IsNullOrEmpty(aggrgEx.InnerException.Message))
                            szErrorMsg += " " + aggrgEx.InnerException.Message;
                    }
                }

                // Both conditions are needed, because a non-success reply with an empty reason
                // phrase leaves the error text empty while the parsed reply is still null.
                if ((hlthMainRsp != null) && (string.IsNullOrEmpty(szErrorMsg)))
                {
                    sstat.active = "true";
                    // The comment joins the vendor's response code, description and release
                    // version, for example "Code: 200, Desc: OK, Release Version: 3.1" when those
                    // are the three values returned.
                    sstat.comment = "Code: " + hlthMainRsp.HealthChecks.Response.responseCode + ", Desc: " + hlthMainRsp.HealthChecks.Response.responseDesc + ", Release Version: " + hlthMainRsp.HealthChecks.Response.releaseVersion;
                    sstat.statusCode = 0;
                    sstat.statusComment = string.Empty;
                }
                else
                {
                    sstat.active = "false";
                    sstat.comment = string.Empty;
                    sstat.statusCode = 1;
                    sstat.statusComment = szErrorMsg;
                }
            }

            return sstat;
        }

        /// <summary>
        /// Every transport failure, HTTP error or bad vendor reply returns at once with status 1;
        /// only a matching successful reply reaches ProcessCPAPData, which fills the record count
        /// and may set a status of its own.
        /// </summary>
        public override PatientLookupResponse LookupPatient(string strPatientID, string strExternalID, DateTime dtProcessDate, string strGap)
        {
            PatientLookupResponse plr = new PatientLookupResponse();
            string szErrorMsg = string.Empty;
            CLookupMainResponse lkupMainRsp = null;
            string szUrl = string.Empty;
            string szEndDate = string.Empty;

            // The end date is sent in year-month-day form with dashes, as the query string needs.
            szEndDate = dtProcessDate.ToString("yyyy-MM-dd");

            szUrl = "v1/patients/{0}/data/sessions?noOfDays={1}&endDate={2}";
            // With external ID "E1" and gap "30" the path becomes
            // v1/patients/E1/data/sessions?noOfDays=30&endDate= followed by the formatted date;
            // the values are inserted without URL escaping.
            szUrl = string.Format(szUrl, strExternalID, strGap, szEndDate);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(m_strBaseAddress);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Credentials come from the constructor, so an empty value here means the
                // parameter was not loaded.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", m_strCredentials);
                HttpResponseMessage response = null;

                // HTTP GET request
                try
                {
                    response = client.GetAsync(szUrl).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        lkupMainRsp = response.Content.ReadAsAsync<CLookupMainResponse>().Result;
                    }
                    else
                    {
                        // A non-success HTTP status returns straight away with the reason phrase,
                        // leaving the record count as the new response object set it.
                        plr.statusCode = 1;
                        plr.statusComment = response.ReasonPhrase;
                        return plr;
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    if (!String.IsNullOrEmpty(httpEx.Message))
                        szErrorMsg = httpEx.Message;
                    if (httpEx.InnerException != null)
                    {
                        if (!String.IsNullOrEmpty(httpEx.InnerException.Message))
                            szErrorMsg += " " + httpEx.InnerException.Message;
                    }

                    plr.statusCode = 1;
                    plr.statusComment = szErrorMsg;
                    return plr;
                }
                catch (AggregateException aggrgEx)
                {
                    szErrorMsg = aggrgEx.Message;
                    if (aggrgEx.InnerException != null)
                    {
                        if (!String.IsNullOrEmpty(aggrgEx.InnerException.Message))
                            szErrorMsg += " " + aggrgEx.InnerException.Message;
                    }

                    plr.statusCode = 1;
                    plr.statusComment = szErrorMsg;
                    return plr;
                }
            }

            // Each level of the JSON reply is checked in turn, and a missing level gives its own
            // comment, so the comment shows how far parsing got.
            if (lkupMainRsp != null)
            {
                if (lkupMainRsp.Response != null)
                {
                    // Only the exact, case-sensitive description "SUCCESS" is accepted; any other
                    // description is returned as the status comment with status 1.
                    if (lkupMainRsp.Response.responseDesc == "SUCCESS")
                    {
                        if (lkupMainRsp.Response.patientData != null)
                        {
                            // The patient number in the reply must equal the requested external ID
                            // exactly, so data for another patient is never saved under this
                            // patient ID.
                            if (lkupMainRsp.Response.patientData.ecn == strExternalID)
                            {
                                if (lkupMainRsp.Response.patientData.sessionData != null)
                                {
                                    ProcessCPAPData(strPatientID, strExternalID, lkupMainRsp.Response.patientData.sessionData, ref plr);
                                }
                                else
                                {
                                    // No sessions in the period is not an error: the count is 0
                                    // and the status fields are left as they were.
                                    plr.recordCount = 0;
                                }

                            }
                            else
                            {
                                // A mismatched patient number is reported as status 1 and nothing
                                // is written to the database.
                                plr.recordCount = 0;
                                plr.statusCode = 1;
                                plr.statusComment = "ECN from response did not match";
                            }
                        }
                        else
                        {
                            // A successful reply without patient data is treated like a period
                            // with no sessions.
                            plr.recordCount = 0;
                        }
                    }
                    else
                    {
                        plr.statusCode = 1;
                        plr.statusComment = lkupMainRsp.Response.responseDesc;
                    }
                }
                else
                {
                    plr.statusCode = 1;
                    plr.statusComment = "Incomplete response receive (level 2)";
                }
            }
            else
            {
                plr.statusCode = 1;
                plr.statusComment = "Incomplete response receive (level 1)";
            }

            return plr;
        }
        //----------------------------------------------------------------
        //Function:  ProcessCPAPData
        //       
        //----------------------------------------------------------------
        private void ProcessCPAPData(string strPatientID, string strExternalID, List<CSessionData> lstSessionData, ref PatientLookupResponse rsp)
        {
            // Opens its own database connection, builds one CCPAP per session and saves it,
            // stopping at the first save that returns a non-zero status; on success it sets the
            // response's record count to the total saved.
            long lResultRecordCount = 0;
            long lSavedRecordCount = 0;
            long lStatusCode = 0;
            string strStatusComment = string.Empty;
            CDataConnection cDataConnection = null;
            string szConnstring = string.Empty;
            bool bDoAudit = true;

            szConnstring = ConfigurationManager.ConnectionStrings["DBConnString"].ConnectionString;
            if (ConfigurationManager.AppSettings["AUDIT"] == "1")
                bDoAudit = true;
            else
                bDoAudit = false;

            // A failed connection sets status 1 and returns before any session is read, so the
            // record count is not touched.
            cDataConnection = new CDataConnection();
            if (!cDataConnection.Connect(szConnstring, (long)CDataConnection.DATABASE_TYPE.ORACLE, bDoAudit))
            {
                rsp.statusCode = 1;
                rsp.statusComment = "Error Connecting to Data Source";
                return;
            }

            // Sessions are handled in the order the vendor listed them; an empty list saves
            // nothing and leaves the count at 0.
            foreach (CSessionData session in lstSessionData)
            {
                //Create CCPAP object
                CCPAP cpap = new CCPAP();
                cpap.PatientID = strPatientID;
                cpap.ExternalID = strExternalID;
                cpap.TherapyDate = session.sessionDate;
                cpap.ReceiptTime = session.receiptTime;
                // Every nested block of the session is checked for null, so a missing block leaves
                // the matching CCPAP fields at their default values instead of throwing.
                if (session.deviceID != null)
                {
                    cpap.DeviceMode = session.deviceID.mode;
                    if (session.deviceID.device != null)
                    {
                        cpap.DeviceSerialNo = session.deviceID.device.serialNo;
                        cpap.DeviceType = session.deviceID.device.deviceType;
                        cpap.DeviceTypeDesc = session.deviceID.device.deviceTypeDesc;
                    }
                }

                if (session.set != null)
                {
                    cpap.SettingPress = session.set.press;
                    cpap.SettingMaxPress = session.set.maxPress;
                    cpap.SettingMinPress = session.set.minPress;
                    cpap.SettingEPRType = session.set.EPRType;
                    cpap.SettingEPRLevel = session.set.EPRLevel;
                    cpap.SettingODIThreshold = session.set.ODIThreshold;
                    cpap.SettingIBREnable = session.set.iBREnable;
                    cpap.SettingEPAPAutoEnable = session.set.EPAPAutoEnable;
                    cpap.SettingIPAP = session.set.IPAP;
                    cpap.SettingEPAP = session.set.EPAP;
                    cpap.SettingAutoSetResponse = session.set.autosetResponse;
                    cpap.SettingMinEPAP = session.set.minEPAP;
                    cpap.SettingMaxEPAP = session.set.maxEPAP;
                    cpap.SettingMinPS = session.set.minPS;
                    cpap.SettingMaxPS = session.set.maxPS;
                }


                if (session.clinicalMetrics != null)
                {
                    cpap.SpontTriggBreaths = session.clinicalMetrics.spontTriggBreaths;
                    cpap.SpontCycledBreaths = session.clinicalMetrics.spontCycledBreaths;

                    // The ninety-fifth percentile, median and maximum of each metric go into the
                    // _95, _50 and _MAX fields; each metric is guarded on its own because the
                    // vendor may leave any of them out.
                    if (session.clinicalMetrics.tgtIPAP != null)
                    {
                        cpap.TGTIPAP_95 = session.clinicalMetrics.tgtIPAP.ninetyfive;
                        cpap.TGTIPAP_50 = session.clinicalMetrics.tgtIPAP.median;
                        cpap.TGTIPAP_MAX = session.clinicalMetrics.tgtIPAP.max;
                    }
                    if (session.clinicalMetrics.tgtEPAP != null)
                    {
                        cpap.TGTEPAP_95 = session.clinicalMetrics.tgtEPAP.ninetyfive;
                        cpap.TGTEPAP_50 = session.clinicalMetrics.tgtEPAP.median;
                        cpap.TGTEPAP_MAX = session.clinicalMetrics.tgtEPAP.max;
                    }
                    if (session.clinicalMetrics.leak != null)
                    {
                        cpap.LEAK_95 = session.clinicalMetrics.leak.ninetyfive;
                        cpap.LEAK_50 = session.clinicalMetrics.leak.median;
                        cpap.LEAK_MAX = session.clinicalMetrics.leak.max;
                    }
                    if (session.clinicalMetrics.respRate != null)
                    {
                        cpap.RESPRATE_95 = session.clinicalMetrics.respRate.ninetyfive;
                        cpap.RESPRATE_50 = session.clinicalMetrics.respRate.median;
                        cpap.RESPRATE_MAX = session.clinicalMetrics.respRate.max;
                    }
                    if (session.clinicalMetrics.ieRatio != null)
                    {
                        cpap.IERATIO_95 = session.clinicalMetrics.ieRatio.ninetyfive;
                        cpap.IERATIO_50 = session.clinicalMetrics.ieRatio.median;
                        cpap.IERATIO_MAX = session.clinicalMetrics.ieRatio.max;
                    }
                    if (session.clinicalMetrics.minuteVent != null)
                    {
                        cpap.MINUTEVENT_95 = session.clinicalMetrics.minuteVent.ninetyfive;
                        cpap.MINUTEVENT_50 = session.clinicalMetrics.minuteVent.median;
                        cpap.MINUTEVENT_MAX = session.clinicalMetrics.minuteVent.max;
                    }
                    if (session.clinicalMetrics.tidalVol != null)
                    {
                        cpap.TIDALVOL_95 = session.clinicalMetrics.tidalVol.ninetyfive;
                        cpap.TIDALVOL_50 = session.clinicalMetrics.tidalVol.median;
                        cpap.TIDALVOL_MAX = session.clinicalMetrics.tidalVol.max;
                    }
                    // Oxygen saturation is the one metric stored with a minimum instead of a
                    // maximum, plus the two time-below-threshold values.
                    if (session.clinicalMetrics.SPO2 != null)
                    {
                        cpap.SPO2_95 = session.clinicalMetrics.SPO2.ninetyfive;
                        cpap.SPO2_50 = session.clinicalMetrics.SPO2.median;
                        cpap.SPO2_MIN = session.clinicalMetrics.SPO2.min;
                        cpap.SPO2_minBelow88 = session.clinicalMetrics.SPO2.minutesBelow88percent;
                        cpap.SPO2_secBelowDYNAT = session.clinicalMetrics.SPO2.secondsBelowDynamicThreshold;
                    }
                    if (session.clinicalMetrics.alveolarVentilation != null)
                    {
                        cpap.ALVEOLARVENT_95 = session.clinicalMetrics.alveolarVentilation.ninetyfive;
                        cpap.ALVEOLARVENT_50 = session.clinicalMetrics.alveolarVentilation.median;
                        cpap.ALVEOLARVENT_MAX = session.clinicalMetrics.alveolarVentilation.max;
                    }
                }

                if (session.respEvents != null)
                {
                    cpap.AHI = session.respEvents.AHI;
                    cpap.HI = session.respEvents.HI;
                    cpap.AI = session.respEvents.AI;
                    cpap.OAI = session.respEvents.OAI;
                    cpap.CAI = session.respEvents.CAI;
                    cpap.UAI = session.respEvents.UAI;
                    cpap.ODI = session.respEvents.ODI;
                    cpap.CSR = session.respEvents.CSR;
                    cpap.RERA = session.respEvents.RERA;
                }

                if (session.patientInterface != null)
                {
                    cpap.Humidifier = session.patientInterface.humidifier;
                    cpap.HeatedTube = session.patientInterface.heatedTube;
                    cpap.AMBHumidity = session.patientInterface.ambHumidity;
                }

                if (session.usage != null)
                {
                    cpap.MinOfUse = session.usage.duration;

                    // Mask-on and mask-off times are paired by position, so both lists must be
                    // present and the same length; with two on times and two off times two usage
                    // rows are added, but with two and one none are added.
                    if ((session.usage.maskOn != null) && (session.usage.maskOff != null))
                    {
                        if (session.usage.maskOn.Count == session.usage.maskOff.Count)
                        {
                            for (int i = 0; i < session.usage.maskOn.Count; i++)
                            {
                                CCPAPUsage xCPAPUsage = new CCPAPUsage();
                                xCPAPUsage.MaskOn = session.usage.maskOn[i];
                                xCPAPUsage.MaskOff = session.usage.maskOff[i];
                                cpap.Usage.Add(xCPAPUsage);
                            }
                        }
                    }
                }

                //Save CCPAP data
                if (cpap.MinOfUse != "0")
                {
                    // Only the exact text "0" skips the save; any other duration text, null
                    // included, is saved, and the return value adds to the running total.
                    lSavedRecordCount = cpap.Save(ref cDataConnection, ref lStatusCode, ref strStatusComment);
                    // The first failing save copies its status into the response, closes the
                    // connection and returns without setting the record count, so records saved
                    // before it are not reported in the count.
                    if (lStatusCode != 0)
                    {
                        rsp.statusCode = lStatusCode;
                        rsp.statusComment = strStatusComment;
                        cDataConnection.Close();
                        return;
                    }
                    // With three saved sessions that each return 1, the total reaches 3.
                    lResultRecordCount += lSavedRecordCount;
                }
            }

            cDataConnection.Close();

            // The count is set only after the whole loop has finished without a failed save.
            rsp.recordCount = lResultRecordCount;
        }

        /// <summary>
        /// Takes exactly two search keys, device serial number first and birth date second, and
        /// returns at most one result, because the vendor reply carries a single search result.
        /// </summary>
        public override PatientIDSearchResponse SearchPatientID(List<string> lstPatientData)
        {
            PatientIDSearchResponse pSrchResp = new PatientIDSearchResponse();
            string szErrorMsg = string.Empty;
            CSearchPatientIDMainResponse srchMainRsp = null;
            string szUrl = string.Empty;
            string szSerialNo = string.Empty;
            string szDOB = string.Empty;
            
            // Any other number of keys is rejected with status 1 before a request is sent.
            if (lstPatientData.Count != 2)
            {
                pSrchResp.statusCode = 1;
                pSrchResp.statusComment = "Wrong number of arguments";
                return pSrchResp;
            }

            szSerialNo = lstPatientData[0];
            szDOB = lstPatientData[1];           

            szUrl = "v1/patients?device_serialNo={0}&dob={1}";
            // The serial number and birth date go into the query string without URL escaping, in
            // whatever form the caller sent them.
            szUrl = string.Format(szUrl, szSerialNo, szDOB);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(m_strBaseAddress);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", m_strCredentials);
                HttpResponseMessage response = null;

                // HTTP GET request
                try
                {
                    // The same blocking GET and error handling as LookupPatient: failures return
                    // at once with status 1 and the collected message.
                    response = client.GetAsync(szUrl).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        srchMainRsp = response.Content.ReadAsAsync<CSearchPatientIDMainResponse>().Result;
                    }
                    else
                    {
                        pSrchResp.statusCode = 1;
                        pSrchResp.statusComment = response.ReasonPhrase;
                        return pSrchResp;
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    if (!String.IsNullOrEmpty(httpEx.Message))
                        szErrorMsg = httpEx.Message;
                    if (httpEx.InnerException != null)
                    {
                        if (!String.IsNullOrEmpty(httpEx.InnerException.Message))
                            szErrorMsg += " " + httpEx.InnerException.Message;
                    }

                    pSrchResp.statusCode = 1;
                    pSrchResp.statusComment = szErrorMsg;
                    return pSrchResp;
                }
                catch (AggregateException aggrgEx)
                {
                    szErrorMsg = aggrgEx.Message;
                    if (aggrgEx.InnerException != null)
                    {
                        if (!String.IsNullOrEmpty(aggrgEx.InnerException.Message))
                            szErrorMsg += " " + aggrgEx.InnerException.Message;
                    }

                    pSrchResp.statusCode = 1;
                    pSrchResp.statusComment = szErrorMsg;
                    return pSrchResp;
                }
            }

            if (srchMainRsp != null)
            {
                if (srchMainRsp.Response != null)
                {
                    // Only the exact description "SUCCESS" counts as a good reply; any other
                    // description becomes the status comment with status 1.
                    if (srchMainRsp.Response.responseDesc == "SUCCESS")
                    {
                        if (srchMainRsp.Response.searchResult != null)
                        {
                            PatientIDSearchResult tmpSrchRes = new PatientIDSearchResult();
                            // The patient-data text is built from the inputs, for example "Device
                            // Serial No.: 123; DOB: x", because the reply supplies only the
                            // patient number.
                            tmpSrchRes.patientData = "Device Serial No.: " + szSerialNo + "; DOB: " + szDOB;
                            tmpSrchRes.externalPatientID = srchMainRsp.Response.searchResult.ecn;
                            pSrchResp.searchResult.Add(tmpSrchRes);
                        }
                        else
                        {
                            // A successful reply with no match is not an error: status 0 with the
                            // comment "No results" and an empty result list.
                            pSrchResp.statusCode = 0;
                            pSrchResp.statusComment = "No results";
                        }
                    }
                    else
                    {
                        pSrchResp.statusCode = 1;
                        pSrchResp.statusComment = srchMainRsp.Response.responseDesc;
                    }
                }
                else
                {
                    pSrchResp.statusCode = 1;
                    pSrchResp.statusComment = "Incomplete response receive (level 2)";
                }
            }
            else
            {
                pSrchResp.statusCode = 1;
                pSrchResp.statusComment = "Incomplete response receive (level 1)";
            }

            return pSrchResp;
        }

        #endregion


    }
}
