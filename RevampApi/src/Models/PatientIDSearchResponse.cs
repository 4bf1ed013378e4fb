using System.Collections.Generic;

namespace RevampApi.Models
{
    /// <summary>
    /// The patients a vendor search found, and its status.
    /// </summary>
    public class PatientIDSearchResponse
    {
        public long statusCode { get; set; }
        public string statusComment { get; set; }
        public List<PatientIDSearchResult> searchResult { get; set; } = new List<PatientIDSearchResult>();
    }

    public class PatientIDSearchResult
    {
        public string externalPatientID { get; set; }
        public string patientData { get; set; }
    }
}
