/*
 * Checks the RevampService batch two ways. Run under mono-service, it must connect, protect its
 * connection strings in the config file and tick. Called once in process through OnTimer, its log
 * must run from start to done without errors.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Revamp.Tests
{
    public class RevampServiceTests
    {
        [Fact]
        public void ServiceStartsProtectsItsConnectionStringAndTicks()
        {
            Support.ClearLog();
            using (Support.Service svc = Support.StartService("RevampService.exe"))
            {
                Support.WaitForLog("Successfully connected to database.", "ntimerStartInterval ntimerThreadPoolInterval 5000  60000", "OnTimer Done");
                // After the first run the copied config holds the section protected, so the
                // database name no longer appears in clear text.
                Assert.Contains("configProtectionProvider=\"DataProtectionConfigurationProvider\"", svc.Config);
                Assert.DoesNotContain("revamp_test", svc.Config);

                // A second start reads the connection string back from the protected file.
                svc.Stop();
                Support.ClearLog();
                svc.Start();
                Support.WaitForLog("Successfully connected to database.", "OnTimer Done");
            }
        }

        [Fact]
        public void ServiceLogsAFailedConnection()
        {
            Support.ClearLog();
            // Port 1 on loopback gives the service no database to reach; it must still log the
            // failure and finish its tick.
            using (Support.StartService("RevampService.exe", doc =>
                doc.SelectSingleNode("//connectionStrings/add/@connectionString").Value = "Host=127.0.0.1;Port=1;Database=revamp_test;Username=revamp;Password=revamp"))
            {
                Support.WaitForLog("An error occurred while connecting to the database.", "OnTimer Done");
            }
        }

        [Fact]
        public void OneTickRunsTheWholeBatch()
        {
            Support.ClearLog();
            new RevampService.CServiceTimer().OnTimer(null);
            string strLog = Support.Log();
            int nStart = strLog.IndexOf("OnTimer Start");
            Assert.True(nStart >= 0 && nStart < strLog.IndexOf("OnTimer Done"));
            // Contains is case-sensitive, so only the lowercase word fails this check.
            Assert.DoesNotContain("error", strLog);
        }
    }
}
