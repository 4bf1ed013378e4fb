/*
 * Resolves a patient ID to the vendor's patient number, vendor code, process date and day gap
 * stored in the database, then asks the matching vendor service to fetch and save that patient's
 * sessions. Each check before the vendor call returns a response with count 0: a database failure
 * keeps its status, a missing external ID is status 1, and a missing or zero gap is status 0.
 * SearchPatientUniqueIdentifier lets the caller name the vendor directly and passes the search
 * keys through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Configuration;
using System.Data;

using RevampApi.Models;
using DataAccess;
using RevampApi.App_Code.AppModel;

namespace RevampApi
{
    public class CPatients
    {
        public PatientLookupResponse LookupPatient(string strPatientID)
        {
            string strExternalID; 
            string strVendorID = string.Empty;
            // This value is used when the database row has no process date.
            DateTime dtProcessDate = DateTime.Now;   
            string strGap = string.Empty;
            CVendorServiceFactory cVendorServiceFactory = null;
            CVendorService cVendorService = null;
            long lStatusCode = 0;
            string strStatusComment = string.Empty;

            // The vendor, process date and gap come back through ref parameters, so they are valid
            // only when the status is 0.
            strExternalID = GetPatientExternalID(strPatientID, ref strVendorID, ref dtProcessDate, ref strGap, ref lStatusCode, ref strStatusComment);
            if (lStatusCode != 0)
            {
                return new PatientLookupResponse(0, lStatusCode, strStatusComment);
            }
             
            if (string.IsNullOrEmpty(strExternalID))
            {
                lStatusCode = 1;
                strStatusComment = "External ID not found";
                return new PatientLookupResponse(0, lStatusCode, strStatusComment);
            }

            // A missing or zero gap means there are no days to fetch, which is reported as status
            // 0, not an error; a gap that is not integer text makes Convert.ToInt64 throw.
            if (string.IsNullOrEmpty(strGap) || Convert.ToInt64(strGap) == 0)
            {
                lStatusCode = 0;
                strStatusComment = "No CPAP gap found";
                return new PatientLookupResponse(0, lStatusCode, strStatusComment);
            }

            // CreateService returns null for a vendor ID that matches no configured code, which is
            // reported as an error (status 1).
            cVendorServiceFactory = new CVendorServiceFactory();
            cVendorService = cVendorServiceFactory.CreateService(strVendorID);
            if (cVendorService == null)
            {
                return new PatientLookupResponse(0, 1, "Vendor ID not found");
            }

            // The vendor service fills the record count and status itself, including any error
            // from the vendor call or the save.
            return cVendorService.LookupPatient(strPatientID, strExternalID, dtProcessDate, strGap);
            
        }

        /// <summary>
        /// Returns null with a non-zero status when the connection or the query fails, and only
        /// then leaves the vendor ID and gap unset.
        /// </summary>
        private string GetPatientExternalID(string strPatientID, ref string strVendorID, ref DateTime dtProcessDate, ref string strGap, 
                                            ref long lStatusCode, ref string strStatusComment)
        {
            CDataConnection cDataConnection = null;
            string szConnstring = string.Empty;
            bool bDoAudit = true;
            string strExternalID = string.Empty;
            string strVendor = string.Empty;
            string strVendorGap = string.Empty;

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
                return null;
            }

            CDataParameterList ParamList = new CDataParameterList(String.Empty, String.Empty, 0);
            ParamList.AddInputParameter("pi_vPatientID", strPatientID);

            CDataSet cDataSet = new CDataSet();
            DataSet ds = cDataSet.GetOracleDataSet(cDataConnection, "PCK_API.GetExternalIDWithGAPRS", ParamList, out lStatusCode, out strStatusComment);
            if (lStatusCode == 0)
            {
                if (ds != null)
                {
                    foreach (DataTable table in ds.Tables)
                    {
                        // Each column keeps the last non-null value seen across all rows, so
                        // values can come from different rows: if the first row has an external ID
                        // and the second has only a vendor, both are returned.
                        foreach (DataRow row in table.Rows)
                        {
                            if (!row.IsNull("EXTERNAL_ID"))
                            {
                                strExternalID = row["EXTERNAL_ID"].ToString();
                            }
                            if (!row.IsNull("VENDOR_ID"))
                            {
                                strVendor = row["VENDOR_ID"].ToString();
                            }
                            if (!row.IsNull("PROCESS_DATE"))
                            {
                                // The date goes through its string form, so it is parsed with the
                                // server's current culture.
                                dtProcessDate = Convert.ToDateTime(row["PROCESS_DATE"].ToString());
                            }
                            if (!row.IsNull("CPAP_GAP"))
                            {
                                strVendorGap = row["CPAP_GAP"].ToString();
                            }
                        }
                    }
                }
            }
           
            cDataConnection.Close();
           
            if (lStatusCode != 0)
                return null;

            // Vendor ID and gap are written only after a successful query; an empty result leaves
            // them empty, which the caller reports as a missing external ID.
            strVendorID = strVendor;
            strGap = strVendorGap;
            return strExternalID;
        }

        /// <summary>
        /// The search keys mean different things for each vendor: serial number and birth date for
        /// one, serial number and clinic ID for the other.
        /// </summary>
        public PatientIDSearchResponse SearchPatientUniqueIdentifier(string strVendorID, List<string> lstSearchKeys)
        {
            CVendorServiceFactory cVendorServiceFactory = null;
            CVendorService cVendorService = null;
            cVendorServiceFactory = new CVendorServiceFactory();
            cVendorService = cVendorServiceFactory.CreateService(strVendorID);
            if (cVendorService == null)
            {
                return new PatientIDSearchResponse() { statusCode = 1, statusComment = "Vendor ID not found" };
            }
            return cVendorService.SearchPatientID(lstSearchKeys);
        }
    }
}
