/*
 * Exercises the Brasavik download job end to end. Most tests start the in-process AVX server on a
 * set of patients, store the service's system parameters, seed patient_vendor rows whose date
 * marks where each patient's gap begins, run one CServiceTimer tick, and check the rows and log it
 * leaves. Other tests reach into CBrasavikXferList and ProjectInstaller directly, or launch the
 * built exe under mono-service to see where its intervals and list capacity come from. Each
 * AVX-backed test stops its server in finally, also when an assertion fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using AvxApi;
using DalvaNo;
using Newtonsoft.Json.Linq;
using RevampBrasavikService;
using Xunit;

namespace Revamp.Tests
{
    public class BrasavikServiceTests
    {
        /// <summary>
        /// The server starts before the database reset because the reset stores the server's base
        /// address. The credentials equal the ones Support.StartAvx writes into the server's file,
        /// and strCapacity becomes BRASAVIK_SVC_LIST_CAPACITY. The log is cleared last so
        /// assertions see only this test's tick; the caller owns the returned server and must stop
        /// it.
        /// </summary>
        private static CAvxApiServer StartAvxWithSettings(string strCapacity, params JObject[] patients)
        {
            string strBase = Support.StartAvx(new JArray(patients), out CAvxApiServer avx);
            Support.ResetDatabase("BRASAVIK_AVX_BASEADDRESS", strBase, "BRASAVIK_AVX_CREDENTIALS", "revamp:avx-test", "BRASAVIK_SVC_LIST_CAPACITY", strCapacity);
            Support.ClearLog();
            return avx;
        }

        [Fact]
        public void OneTickSavesTheSessionsOfTheGapForEachPatient()
        {
            CAvxApiServer avx = StartAvxWithSettings("10",
                Support.AvxPatient("E-1", "S-1", "1960-01-01", Support.AvxSession(5), Support.AvxSession(2), Support.AvxSession(0)),
                Support.AvxPatient("E-2", "S-2", "1970-01-01", Support.AvxSession(1), Support.AvxSession(0)));
            try
            {
                // Both last dates are three days back, so only sessions two, one or zero days ago
                // fall in the gap. P-1 keeps two of its three sessions and P-2 keeps both of its
                // own, 4 in all, each with its one mask-on/off pair as a usage row.
                Support.Sql("insert into patient_vendor values ('P-1', 2, 'E-1', current_date - 3), ('P-2', 2, 'E-2', current_date - 3)");

                new CServiceTimer().OnTimer(null);

                Assert.Equal(2, Support.Count("select count(*) from cpap_session where patient_id = 'P-1' and external_id = 'E-1' and therapy_date in (current_date - 2, current_date)"));
                // 12.5 and 2.5 are the 95% leak and AHI that AvxSession puts in every session.
                Assert.Equal(1, Support.Count("select count(*) from cpap_session where patient_id = 'P-2' and therapy_date = current_date - 1 and leak_95 = '12.5' and ahi = '2.5'"));
                Assert.Equal(4, Support.Count("select count(*) from cpap_session"));
                Assert.Equal(4, Support.Count("select count(*) from cpap_usage"));
                // Once the tick has saved, the pending list function returns no rows.
                Assert.Equal(0, Support.Count("select count(*) from pck_xfer.getbrasavikitemlistrs()"));
                Assert.Contains("OnTimer Done", Support.Log());
            }
            finally { avx.Stop(); }
        }

        [Fact]
        public void GroupsOfListCapacityAreAllProcessedAndBadSessionsOrResponsesSaveNothing()
        {
            CAvxApiServer avx = StartAvxWithSettings("2",
                Support.AvxPatient("E-A", "S-A", "1960-01-01", Support.AvxSession(0, "0"), Support.AvxSession(1, "300", 2)),
                Support.AvxPatient("E-B", "S-B", "1970-01-01", Support.AvxSession(1)));
            try
            {
                // Three rows at capacity 2 make ceil(3 / 2) = 2 groups, as the log line checks;
                // P-C points at E-X, which the server doesn't hold.
                Support.Sql("insert into patient_vendor values ('P-A', 2, 'E-A', current_date - 2), ('P-B', 2, 'E-B', current_date - 2), ('P-C', 2, 'E-X', current_date - 2)");

                new CServiceTimer().OnTimer(null);

                Assert.Contains("The list will be process using 2 threads of 2 items each.", Support.Log());
                // A session of duration "0" isn't saved; unequal mask-on/off lists store no usage.
                Assert.Equal(1, Support.Count("select count(*) from cpap_session where patient_id = 'P-A' and therapy_date = current_date - 1"));
                Assert.Equal(0, Support.Count("select count(*) from cpap_usage u join cpap_session s using (cpap_id) where s.patient_id = 'P-A'"));
                Assert.Equal(1, Support.Count("select count(*) from cpap_usage u join cpap_session s using (cpap_id) where s.patient_id = 'P-B'"));
                Assert.Contains("BRASAVIK AVX> PATIENT NOT FOUND Reference E-X.", Support.Log());

                // With credentials that no longer match the server's, a second tick over the
                // emptied session table must log the UNSUCCESS status and store nothing.
                Support.Sql("update system_parameters set parameter_value = 'revamp:wrong' where parameter_name = 'BRASAVIK_AVX_CREDENTIALS'");
                Support.Sql("delete from cpap_session");
                new CServiceTimer().OnTimer(null);
                Assert.Contains("Response from Brasavik AVX with status UNSUCCESS", Support.Log());
                Assert.Equal(0, Support.Count("select count(*) from cpap_session"));
            }
            finally { avx.Stop(); }
        }

        [Fact]
        public void MoreThan64GroupsAreAllWaitedFor()
        {
            // 65 patients at capacity 1 make 65 groups of one item, one more than 64, and every
            // group's session must be saved with no wait error logged.
            JObject[] patients = Enumerable.Range(1, 65).Select(i => Support.AvxPatient("E-" + i, "S-" + i, "1960-01-01", Support.AvxSession(1))).ToArray();
            CAvxApiServer avx = StartAvxWithSettings("1", patients);
            try
            {
                Support.Sql("insert into patient_vendor select 'P-' || i, 2, 'E-' || i, current_date - 2 from generate_series(1, 65) i");

                new CServiceTimer().OnTimer(null);

                Assert.Contains("The list will be process using 65 threads of 1 items each.", Support.Log());
                Assert.DoesNotContain("Error while waiting", Support.Log());
                Assert.Equal(65, Support.Count("select count(*) from cpap_session"));
            }
            finally { avx.Stop(); }
        }

        [Fact]
        public void LookupResponseWithoutPatientDataOrWithAnotherEcnIsRefused()
        {
            // Only the private validator is called, through reflection, so the list gets a
            // loopback address and empty credentials; renaming ValidateLookupResponse or
            // m_lStatusCode makes GetMethod or GetField return null and the test fail.
            CBrasavikXferList list = new CBrasavikXferList("http://127.0.0.1/", string.Empty);
            MethodInfo validate = typeof(CBrasavikXferList).GetMethod("ValidateLookupResponse", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo status = typeof(CBrasavikXferList).GetField("m_lStatusCode", BindingFlags.NonPublic | BindingFlags.Instance);
            CLookupMainResponse resp = new CLookupMainResponse { Response = new CLookupResponse { responseDesc = "SUCCESS" } };

            // A SUCCESS description alone isn't enough: with no patientData the response is
            // refused and the status code set to -1.
            Assert.False((bool)validate.Invoke(list, new object[] { "E-1", resp }));
            Assert.Equal(-1L, status.GetValue(list));

            resp.Response.patientData = new CPatientData { ecn = "E-2", sessionData = new List<CSessionData>() };
            // Patient data for another ECN is refused too, with status code 1.
            Assert.False((bool)validate.Invoke(list, new object[] { "E-1", resp }));
            Assert.Equal(1L, status.GetValue(list));

            resp.Response.patientData.ecn = "E-1";
            Assert.True((bool)validate.Invoke(list, new object[] { "E-1", resp }));
        }

        [Fact]
        public void ServiceReadsItsIntervalsFromTheDatabaseElseFromItsConfig()
        {
            // No list capacity in the database nor in the config: the default.
            Support.ResetDatabase("BRASAVIK_SVC_START_INTERVAL", "1", "BRASAVIK_SVC_THREAD_INTERVAL", "600",
                "BRASAVIK_AVX_BASEADDRESS", "http://127.0.0.1:1/", "BRASAVIK_AVX_CREDENTIALS", "revamp:avx-test");
            Support.ClearLog();
            // Database intervals are seconds and are logged as milliseconds, so 1 and 600 show as
            // 1000 and 600000 tagged [DB]; with ListCapacity removed from the copied config and
            // none stored, the capacity is the default 100.
            using (Support.StartService("RevampBrasavikService.exe", doc => Support.Remove(doc, "//appSettings/add[@key='ListCapacity']")))
                Support.WaitForLog("Successfully connected to database.", "[DB] ntimerStartInterval ntimerThreadPoolInterval 1000  600000", "[DEFAULT] nListCapacity 100", "OnTimer Done");

            // With an empty parameter table the intervals come from the config, tagged [CONFIG].
            Support.ResetDatabase();
            Support.ClearLog();
            using (Support.StartService("RevampBrasavikService.exe"))
                Support.WaitForLog("[CONFIG] ntimerStartInterval ntimerThreadPoolInterval 5000  300000");

            // Nor a whole pair in the config: the defaults.
            Support.ClearLog();
            // The defaults are the same numbers as this config's pair, so only the [DEFAULT] tag
            // tells the two sources apart.
            using (Support.StartService("RevampBrasavikService.exe", doc => Support.Remove(doc, "//appSettings/add[@key='timerThreadPoolInterval']")))
                Support.WaitForLog("[DEFAULT] ntimerStartInterval ntimerThreadPoolInterval 5000  300000", "OnTimer Done");
        }

        [Fact]
        public void InstallerTakesNameAndDescriptionFromTheExeConfig()
        {
            // The edit rewrites the exe.config beside the ProjectInstaller assembly, which
            // WithExeConfig restores afterwards; Installers[1] is the ServiceInstaller that takes
            // its name and description from that file.
            Support.WithExeConfig(typeof(ProjectInstaller), c => c.Replace("value=\"RevampBrasavikService\"", "value=\"BrasavikQA\"").Replace("Downloads CPAP", "Fetches CPAP"), () =>
            {
                ServiceInstaller installer = (ServiceInstaller)new ProjectInstaller().Installers[1];
                Assert.Equal("BrasavikQA", installer.ServiceName);
                Assert.StartsWith("Fetches CPAP sessions", installer.Description);
            });

            // An empty configured name falls back to RevampBrasavikService.
            Support.WithExeConfig(typeof(ProjectInstaller), c => c.Replace("value=\"RevampBrasavikService\"", "value=\"\""), () =>
                Assert.Equal("RevampBrasavikService", ((ServiceInstaller)new ProjectInstaller().Installers[1]).ServiceName));
        }
    }
}
