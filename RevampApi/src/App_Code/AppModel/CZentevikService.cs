/*
 * Serves one vendor entirely from the local database. IsActive reports active every time without
 * any check, and LookupPatient throws NotSupportedException, so any caller that reaches it for
 * this vendor gets an exception. SearchPatientID passes a device serial number and a clinic ID to
 * a stored procedure and returns one search result per row, so this vendor's second search key is
 * a clinic ID, not the birth date the other service uses. The status of the procedure call is
 * copied into the response before the rows are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Data;
using RevampApi.Models;
using DataAccess;
using RevampApi.App_Code.AppModel;

namespace RevampApi.App_Code.AppModel
{
    /// <summary>
    /// Zentevik integration that runs on the local database only. It has no remote calls and no
    /// session import.
    /// </summary>
    public class CZentevikService : CVendorService
    {
        public override ServiceStatus IsActive()
        {
            ServiceStatus sstat = new ServiceStatus();

            sstat.active = "true";
            sstat.comment = string.Empty;
            sstat.statusCode = 0;
            sstat.statusComment = string.Empty;
            
            return sstat;
        }

        public override PatientLookupResponse LookupPatient(string strPatientID, string strExternalID, DateTime dtProcessDate, string strGap)
        {
            // CPatients calls this whenever the vendor ID stored for the patient matches this
            // vendor's code, so such a lookup ends in an exception, not a status response.
            throw new NotSupportedException();
        }

        public override PatientIDSearchResponse SearchPatientID(List<string> lstPatientData)
        {
            CDataConnection cDataConnection = null;
            string szConnstring = string.Empty;
            bool bDoAudit = true;
            long lStatusCode = 0;
            string strStatusComment = string.Empty;
            PatientIDSearchResponse pSrchResp = new PatientIDSearchResponse();
            string strClinicID = string.Empty;
            string strSerialNo = string.Empty;
            string strExternalPatientId = string.Empty;
            string strPatientData = string.Empty;

            // Exactly two keys are required, serial number first and clinic ID second; any other
            // count returns status 1 without touching the database.
            if (lstPatientData.Count != 2)
            {
                pSrchResp.statusCode = 1;
                pSrchResp.statusComment = "Wrong number of arguments";
                return pSrchResp;
            }

            strSerialNo = lstPatientData[0];
            strClinicID = lstPatientData[1];

            szConnstring = ConfigurationManager.ConnectionStrings["DBConnString"].ConnectionString;
            if (ConfigurationManager.AppSettings["AUDIT"] == "1")
                bDoAudit = true;
            else
                bDoAudit = false;

            cDataConnection = new CDataConnection();
            if (!cDataConnection.Connect(szConnstring, (long)CDataConnection.DATABASE_TYPE.ORACLE, bDoAudit))
            {
                pSrchResp.statusCode = 1;
                pSrchResp.statusComment = "Error Connecting to Data Source";
                return pSrchResp;
            }

            CDataParameterList ParamList = new CDataParameterList(String.Empty, String.Empty, 0);
            ParamList.AddInputParameter("pi_vDeviceSN", strSerialNo);
            ParamList.AddInputParameter("pi_vClinicID", strClinicID);

            CDataSet cDataSet = new CDataSet();
            DataSet ds = cDataSet.GetOracleDataSet(cDataConnection, "PCK_API.SearchExternalIDWithZentevik", ParamList, out lStatusCode, out strStatusComment);
            // The procedure's status and comment are passed on as they are, so a failed query
            // keeps its own comment and returns no results.
            pSrchResp.statusCode = lStatusCode;
            pSrchResp.statusComment = strStatusComment;
            if (lStatusCode == 0)
            {
                if (ds != null)
                {
                    // Rows from every returned table are added, so the result list can hold
                    // several matches.
                    foreach (DataTable table in ds.Tables)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            // Each row starts empty, so a null column stays empty instead of
                            // taking the previous row's value.
                            strExternalPatientId = string.Empty;
                            strPatientData = string.Empty;
                            if (!row.IsNull("EXTERNAL_ID"))
                            {
                                strExternalPatientId = row["EXTERNAL_ID"].ToString();
                            }

                            if (!row.IsNull("PATIENT_DATA"))
                            {
                                strPatientData = row["PATIENT_DATA"].ToString();
                            }

                            pSrchResp.searchResult.Add(new PatientIDSearchResult() { patientData = strPatientData, externalPatientID = strExternalPatientId });
                        }
                    }
                }
            }
            // The connection is closed whether the query succeeded or failed.
            cDataConnection.Close();

            // "No results" replaces the comment only on a successful query with an empty list; a
            // failed query keeps its error comment.
            if (pSrchResp.statusCode == 0 && pSrchResp.searchResult.Count() == 0)
                pSrchResp.statusComment = "No results";

            return pSrchResp;
        }
    }
}
