/*
 * Drives the Revamp Web API in memory. Call registers the routes on a fresh HttpConfiguration and
 * sends each request straight through an HttpServer, with no socket, while StartAvx gives vendor 2
 * a running AVX server and matching system parameters. The tests cover the vendor status endpoint,
 * the patient lookup that fills the CPAP gap, and the patient search: for vendor 2 by serial and
 * birth date, and for vendor 1 by serial and facility over rows imported through database
 * functions.
 */
using System.Net.Http;
using System.Text;
using System.Web.Http;
using AvxApi;
using Newtonsoft.Json.Linq;
using RevampApi;
using Xunit;

namespace Revamp.Tests
{
    public class RevampApiTests
    {
        /// <summary>
        /// A null body sends a GET, otherwise a POST of the body as UTF-8 JSON; a non-success
        /// status fails the test with the response text, and the body must parse as a JSON object.
        /// </summary>
        private static JObject Call(string strPath, string strPostBody = null)
        {
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (HttpClient client = new HttpClient(new HttpServer(config)))
            {
                HttpResponseMessage resp = strPostBody == null
                    ? client.GetAsync("http://localhost/" + strPath).Result
                    : client.PostAsync("http://localhost/" + strPath, new StringContent(strPostBody, Encoding.UTF8, "application/json")).Result;
                Assert.True(resp.IsSuccessStatusCode, resp.ToString());
                return JObject.Parse(resp.Content.ReadAsStringAsync().Result);
            }
        }

        private static CAvxApiServer StartAvx()
        {
            // E-1 has sessions five, two, one and zero days back and E-2 has none; unlike the
            // Brasavik tests, the log isn't cleared and no list capacity is stored.
            string strBase = Support.StartAvx(new JArray(
                Support.AvxPatient("E-1", "S-1", "1960-01-01", Support.AvxSession(5), Support.AvxSession(2), Support.AvxSession(1), Support.AvxSession(0)),
                Support.AvxPatient("E-2", "S-2", "1970-01-01")), out CAvxApiServer avx);
            Support.ResetDatabase("BRASAVIK_AVX_BASEADDRESS", strBase, "BRASAVIK_AVX_CREDENTIALS", "revamp:avx-test");
            return avx;
        }

        [Fact]
        public void VendorApiStatus()
        {
            CAvxApiServer avx = StartAvx();
            // The comment joins the server's code and description with the release version
            // Support.StartAvx writes.
            JObject status = Call("api/service/2");
            Assert.Equal("true", (string)status["active"]);
            Assert.Equal("Code: 0, Desc: SUCCESS, Release Version: 9.1-test", (string)status["comment"]);

            // Stopping the server mid-test turns vendor 2 inactive with status code 1; vendor 1
            // answers active without it, and vendor 9 is reported as not found.
            avx.Stop();
            status = Call("api/service/2");
            Assert.Equal("false", (string)status["active"]);
            Assert.Equal(1, (long)status["statusCode"]);
            Assert.NotEmpty((string)status["statusComment"]);

            Assert.Equal("true", (string)Call("api/service/1")["active"]);

            status = Call("api/service/9");
            Assert.Equal("false", (string)status["active"]);
            Assert.Equal("Vendor ID not found", (string)status["statusComment"]);
        }

        [Fact]
        public void PatientLookupSavesTheSessionsOfItsGap()
        {
            CAvxApiServer avx = StartAvx();
            try
            {
                // P-1's last date is three days back, so three of its four sessions are saved,
                // those two, one and zero days ago, each with one usage row. P-2's date is today,
                // leaving no gap, and P-3 belongs to vendor 9, which doesn't exist.
                Support.Sql("insert into patient_vendor values ('P-1', 2, 'E-1', current_date - 3), ('P-2', 2, 'E-2', current_date), ('P-3', 9, 'E-3', current_date - 3)");

                JObject lookup = Call("api/patients/P-1");
                Assert.Equal(0, (long)lookup["statusCode"]);
                Assert.Equal(3, (long)lookup["recordCount"]);
                Assert.Equal(3, Support.Count("select count(*) from cpap_session where patient_id = 'P-1' and therapy_date > current_date - 3"));
                Assert.Equal(3, Support.Count("select count(*) from cpap_usage"));

                // P-9 has no patient_vendor row at all.
                lookup = Call("api/patients/P-9");
                Assert.Equal(1, (long)lookup["statusCode"]);
                Assert.Equal("External ID not found", (string)lookup["statusComment"]);

                lookup = Call("api/patients/P-2");
                Assert.Equal(0, (long)lookup["statusCode"]);
                Assert.Equal("No CPAP gap found", (string)lookup["statusComment"]);

                lookup = Call("api/patients/P-3");
                Assert.Equal(1, (long)lookup["statusCode"]);
                Assert.Equal("Vendor ID not found", (string)lookup["statusComment"]);
            }
            finally { avx.Stop(); }
        }

        [Fact]
        public void PatientIdSearchForEachVendor()
        {
            CAvxApiServer avx = StartAvx();
            try
            {
                // Vendor 2 takes a JSON array of serial and birth date and answers with the
                // matching ECN; a date no patient has gives No results, and a single argument is
                // refused with status 1.
                JObject search = Call("api/patients/search/2", "[\"S-1\", \"1960-01-01\"]");
                Assert.Equal("E-1", (string)search["searchResult"][0]["externalPatientID"]);
                Assert.Equal("No results", (string)Call("api/patients/search/2", "[\"S-1\", \"1999-01-01\"]")["statusComment"]);

                search = Call("api/patients/search/2", "[\"S-1\"]");
                Assert.Equal(1, (long)search["statusCode"]);
                Assert.Equal("Wrong number of arguments", (string)search["statusComment"]);
                Assert.Equal("Vendor ID not found", (string)Call("api/patients/search/9", "[\"S-1\", \"1960-01-01\"]")["statusComment"]);

                // Vendor 1's search reads database rows, so a patient is imported first: the first
                // function returns the xferid that the second receives as @p0, tying serial SN-7
                // to patient Z-7 of CLINIC-9.
                long lXferID = (long)Support.Sql("select xferid from pck_xfer.importzentevikpatientrs('f.xml', 'Z-7', 'Ann', 'Lee', 'M', 'CLINIC-9')");
                Support.Sql("select pck_xfer.importzentevikprescription(pi_vfilename => 'f.xml', pi_vexternalid => 'Z-7', pi_nxferid => @p0, pi_dtdeviceissueddate => now(), " +
                    "pi_vmodel => 'ZV-300', pi_vserial => 'SN-7', pi_vtherapymode => 'CPAP', pi_vusemodem => '', pi_vhumidifer => '', pi_vmincpappressure => '', pi_vmaxcpappressure => '')", lXferID);
                search = Call("api/patients/search/1", "[\"SN-7\", \"CLINIC-9\"]");
                Assert.Equal("Z-7", (string)search["searchResult"][0]["externalPatientID"]);
                // patientData is built as first, middle and last name.
                Assert.Equal("Ann M Lee", (string)search["searchResult"][0]["patientData"]);
                // Same serial with another facility matches nothing.
                Assert.Equal("No results", (string)Call("api/patients/search/1", "[\"SN-7\", \"CLINIC-1\"]")["statusComment"]);
            }
            finally { avx.Stop(); }
        }
    }
}
