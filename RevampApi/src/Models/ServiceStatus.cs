namespace RevampApi.Models
{
    /// <summary>
    /// Whether a vendor's API answers: active "true" or "false", with the vendor's status text.
    /// </summary>
    public class ServiceStatus
    {
        public string active { get; set; }
        public string comment { get; set; }
        public long statusCode { get; set; }
        public string statusComment { get; set; }
    }
}
