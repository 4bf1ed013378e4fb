/*
 * Common contract that CVendorServiceFactory hands back, letting callers check health, import
 * patient sessions and search patient identifiers without knowing the vendor.
 */
using System;
using System.Collections.Generic;
using System.Web;
using RevampApi.Models;

namespace RevampApi.App_Code.AppModel
{
    public abstract class CVendorService
    {
        public abstract ServiceStatus IsActive();

        public abstract PatientLookupResponse LookupPatient(string strPatientID, string strExternalID, DateTime dtProcessDate, string strGap);

        public abstract PatientIDSearchResponse SearchPatientID(List<string> lstPatientData);
    }
}
