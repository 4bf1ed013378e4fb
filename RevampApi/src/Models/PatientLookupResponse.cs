namespace RevampApi.Models
{
    /// <summary>
    /// The number of CPAP session records a patient lookup saved, and its status.
    /// </summary>
    public class PatientLookupResponse
    {
        public long recordCount { get; set; }
        public long statusCode { get; set; }
        public string statusComment { get; set; }

        public PatientLookupResponse()
        {
        }

        public PatientLookupResponse(long lRecordCount, long lStatusCode, string strStatusComment)
        {
            recordCount = lRecordCount;
            statusCode = lStatusCode;
            statusComment = strStatusComment;
        }
    }
}
