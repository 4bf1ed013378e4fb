using System.Web;
using System.Configuration;

namespace RevampApi.App_Code.AppModel
{
    /// <summary>
    /// Maps a vendor ID to its service by comparing it with codes from app settings.
    /// </summary>
    public class CVendorServiceFactory
    {
        private string m_strZENTEVIK = string.Empty;
        private string m_strBRASAVIK_AVX = string.Empty;

        /// <summary>
        /// The codes are read again on each construction. A missing key leaves that code null.
        /// </summary>
        public CVendorServiceFactory()
        {
            m_strZENTEVIK = ConfigurationManager.AppSettings["ZENTEVIK_CODE"];
            m_strBRASAVIK_AVX = ConfigurationManager.AppSettings["BRASAVIK_AVX_CODE"];
        }

        public CVendorService CreateService(string strVendorID)
        {
            CVendorService cVendorService = null;
            
            // The Zentevik code is checked first, so if both settings hold the same value the
            // Zentevik service always wins. When a setting is missing, a null vendor ID matches
            // that vendor.
            if (strVendorID == m_strZENTEVIK)
            {
                cVendorService = new CZentevikService();
            }
            else if (strVendorID == m_strBRASAVIK_AVX)
            {
                cVendorService = new CBrasavikAVXService();
            }

            // This is null when nothing matches; callers report that as an error.
            return cVendorService;
        }
    }
}
