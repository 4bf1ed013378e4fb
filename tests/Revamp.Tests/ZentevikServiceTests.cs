using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using RevampZentevikService;
using Xunit;

namespace Revamp.Tests
{
    public class ZentevikServiceTests
    {
        private static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

        /// <summary>
        /// ssh-keygen -l prints the key size, the fingerprint and the comment separated by spaces,
        /// so field 1 is the fingerprint of the server's ed25519 host key.
        /// </summary>
        private static string HostKey()
        {
            ProcessStartInfo psi = new ProcessStartInfo("ssh-keygen", "-lf /etc/revamp-sshd/ssh_host_ed25519_key.pub") { UseShellExecute = false, RedirectStandardOutput = true };
            return Process.Start(psi).StandardOutput.ReadToEnd().Split(' ')[1];
        }

        /// <summary>
        /// A new folder on the SFTP server holding the files given, and the settings pointing at it.
        /// </summary>
        private static string SftpFolder(string strCapacity, string strHostKey, params string[] namesAndXml)
        {
            // A GUID-named folder per test keeps earlier tests' files out of the listing.
            string strRemote = Directory.CreateDirectory("/home/zentevik/outbound/t" + Guid.NewGuid().ToString("N")).FullName;
            for (int i = 0; i < namesAndXml.Length; i += 2)
            {
                // Names may contain subfolders, such as Clinic A/, which are created first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(strRemote, namesAndXml[i])));
                File.WriteAllText(Path.Combine(strRemote, namesAndXml[i]), namesAndXml[i + 1]);
            }
            // A null strHostKey means the real fingerprint; a null strCapacity is stored as NULL,
            // which the last test reads as no capacity set. The intervals 1 and 600 are seconds.
            Support.ResetDatabase("ZENTEVIK_SFTP_HOSTKEY", strHostKey ?? HostKey(), "ZENTEVIK_SFTP_HOSTNAME", "127.0.0.1",
                "ZENTEVIK_SFTP_USR", "zentevik", "ZENTEVIK_SFTP_PWD", "zentevik-local", "ZENTEVIK_SFTP_PORT", "2222",
                "ZENTEVIK_SFTP_DATADIR", strRemote, "ZENTEVIK_SVC_LIST_CAPACITY", strCapacity,
                "ZENTEVIK_SVC_START_INTERVAL", "1", "ZENTEVIK_SVC_THREAD_INTERVAL", "600");
            Support.ClearLog();
            return strRemote;
        }

        private static string Patients(params string[] ids)
        {
            // Each patient gets its own last name Lee-<id> and serial SN-<id>, one prescription,
            // two days and one session with two events. The counts rest on this shape: two day
            // rows and two session rows per patient.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Patients>" + string.Concat(ids.Select(id =>
                "<Patient ID=\"" + id + "\" IsActive=\"1\" FacilityID=\"CLINIC-9\" FirstName=\"Ann\" LastName=\"Lee-" + id + "\" MiddleName=\"M\">" +
                "<Profile><Attributes><Attribute Name=\"Setup Date\" Type=\"Date\">2026-11-01</Attribute>" +
                "<Attribute Name=\"Start of Day\" Type=\"Time\">12:00:00-08:00</Attribute></Attributes></Profile>" +
                "<Prescriptions><Prescription><Device Issued=\"2026-11-01T10:00:00.0000000-08:00\"><Settings>" +
                "<Setting Name=\"Model\">ZV-300</Setting><Setting Name=\"Serial\">SN-" + id + "</Setting>" +
                "<Setting Name=\"Therapy Mode\">CPAP</Setting><Setting Name=\"Maximum CPAP Pressure\">12</Setting></Settings></Device></Prescription></Prescriptions>" +
                "<Days>" + Day("2026-12-01") + Day("2026-12-02") + "</Days>" +
                "<Sessions><Session><Settings><Setting Name=\"Device Therapy Mode\">CPAP</Setting></Settings><Events>" +
                "<Event Name=\"Hypopnea\" Start=\"2026-12-01T23:10:00.0000000-08:00\" End=\"2026-12-01T23:10:20.0000000-08:00\" />" +
                "<Event Name=\"Snore\" Start=\"2026-12-02T01:00:00.0000000-08:00\" End=\"2026-12-02T01:00:05.0000000-08:00\" /></Events></Session></Sessions>" +
                "</Patient>")) + "</Patients>";
        }

        private static string Day(string strDate)
        {
            // Each day runs from noon to 23:59 at offset -08:00, the offset the import stores as
            // time_zone, with blower time 420 and 90% leak 21.
            return "<Day Start=\"" + strDate + "T12:00:00.0000000-08:00\" End=\"" + strDate + "T23:59:00.0000000-08:00\" IsActive=\"1\"><Statistics>" +
                "<Statistic Name=\"Total Blower Time\">420</Statistic><Statistic Name=\"90% Leak\">21</Statistic></Statistics></Day>";
        }

        [Fact]
        public void OneTickDownloadsImportsAndRecordsNewFilesOnly()
        {
            // Of the four files only Clinic A/export should import: old is dated eleven days back,
            // notes isn't XML, and locked can't be downloaded.
            string strRemote = SftpFolder("500", null,
                "Clinic A/export-" + Today + ".xml", Patients("Z-1", "Z-2"),
                "old-" + DateTime.Today.AddDays(-11).ToString("yyyyMMdd") + ".xml", Patients("Z-9"),
                "notes-" + Today + ".txt", "not xml",
                "locked-" + Today + ".xml", Patients("Z-8"));
            // The zentevik login can't read this one, so its download fails.
            Process.Start("chmod", "600 " + strRemote + "/locked-" + Today + ".xml").WaitForExit();

            new CServiceTimer().OnTimer(null);

            // The stored data_name drops the subfolder's space and joins it to the file name with
            // an underscore; the data starts with patient_process 2, the two patients read.
            Assert.Equal(1, Support.Count("select count(*) from data_file where vendor_id = 1 and data_name = @p0 and data like '{\"patient_process\":2,%'", "ClinicA_export-" + Today + ".xml"));
            Assert.Equal(1, Support.Count("select count(*) from data_file"));
            Assert.Equal(2, Support.Count("select count(*) from zentevik_xfer where facility_id = 'CLINIC-9' and first_name = 'Ann'"));
            Assert.Equal(2, Support.Count("select count(*) from zentevik_profile where start_of_day = '12:00:00-08:00'"));
            Assert.Equal(1, Support.Count("select count(*) from zentevik_prescription where serial = 'SN-Z-2' and model = 'ZV-300' and max_cpap_pressure = '12'"));
            // 2 patients × 2 days give 4 day rows.
            Assert.Equal(4, Support.Count("select count(*) from zentevik_day where time_zone = '-08:00' and totalblowertime = '420' and leak_90pct = '21'"));
            Assert.Equal(4, Support.Count("select count(*) from zentevik_session where device_therapy_mode = 'CPAP'"));
            // The local download folder must be empty again once the files are imported.
            Assert.Empty(Directory.GetFiles("/tmp/revamp-tests-zentevik/"));
            Assert.Contains("Found 1 file(s) to process.", Support.Log());

            Support.ClearLog();
            // The file is now recorded in data_file, so a second tick finds nothing and imports no
            // patient twice.
            new CServiceTimer().OnTimer(null);
            Assert.Contains("Nothing to process for now.", Support.Log());
            Assert.Contains("OnTimer Done", Support.Log());
            Assert.Equal(2, Support.Count("select count(*) from zentevik_xfer"));
            Directory.Delete(strRemote, true);
        }

        [Fact]
        public void BatchesOfListCapacityAreAllSavedAndPatientsGetLinked()
        {
            // Three patients at capacity 2 make two batches, as the logged thread count shows;
            // only Z-1 is linked before the tick.
            string strRemote = SftpFolder("2", null, "export-" + Today + ".xml", Patients("Z-1", "Z-2", "Z-3"));
            Support.Sql("insert into patient_vendor values ('P-1', 1, 'Z-1', current_date)");

            new CServiceTimer().OnTimer(null);

            Assert.Contains("A total of 3 record(s) was/were processed using 2 thread(s).", Support.Log());
            Assert.Equal(3, Support.Count("select count(*) from zentevik_xfer"));
            Assert.Equal("P-1", Support.Sql("select patient_id from zentevik_xfer where external_id = 'Z-1'"));

            // A patient linked after the import is transferred by ReSearchZentevikDevice.
            Support.Sql("insert into patient_vendor values ('P-3', 1, 'Z-3', current_date)");
            // ReSearchPending is called directly; afterwards only Z-2 is left without a
            // patient_id.
            new CZentevikDevices().ReSearchPending();
            Assert.Equal("P-3", Support.Sql("select patient_id from zentevik_xfer where external_id = 'Z-3'"));
            Assert.Equal(1, Support.Count("select count(*) from zentevik_xfer where patient_id is null"));
            Directory.Delete(strRemote, true);
        }

        [Fact]
        public void ABadPatientOrAFileCutShortStopsNoOtherImport()
        {
            string strIssued = " Issued=\"2026-11-01T10:00:00.0000000-08:00\"";
            string strMode = "<Settings><Setting Name=\"Device Therapy Mode\">CPAP</Setting></Settings>";
            string strXml = Patients("Z-6", "Z-5", "Z-4");
            // Z-6 comes first, so IndexOf finds its issue date. Cutting at the last <Sessions>
            // ends the file inside Z-4, which leaves Z-5's Device Therapy Mode settings as the
            // last ones to remove. Removing those settings before the cut would strip Z-4's
            // instead.
            strXml = strXml.Remove(strXml.IndexOf(strIssued), strIssued.Length);
            strXml = strXml.Substring(0, strXml.LastIndexOf("<Sessions>"));
            strXml = strXml.Remove(strXml.LastIndexOf(strMode), strMode.Length);
            string strRemote = SftpFolder("500", null, "cut-" + Today + ".xml", strXml);

            new CServiceTimer().OnTimer(null);

            // Z-6's device has no issue date; Z-5's session has no settings; the file ends within Z-4.
            Assert.Contains("Z-6: ", Support.Log());
            Assert.Contains("cut-" + Today + ".xml: ", Support.Log());
            // Z-5's two session rows are saved with an empty mode, and the file is still recorded
            // with patient_process 2.
            Assert.Equal(2, Support.Count("select count(*) from zentevik_session where device_therapy_mode = ''"));
            Assert.Equal(1, Support.Count("select count(*) from data_file where data like '{\"patient_process\":2,%'"));
            Assert.Empty(Directory.GetFiles("/tmp/revamp-tests-zentevik/"));
            Assert.Contains("OnTimer Done", Support.Log());
            Directory.Delete(strRemote, true);
        }

        [Fact]
        public void MoreThan64BatchesAreAllWaitedFor()
        {
            // 65 patients at capacity 1 make 65 batches, one past 64, and two session rows each
            // give 130.
            string strRemote = SftpFolder("1", null, "export-" + Today + ".xml", Patients(Enumerable.Range(1, 65).Select(i => "Z-" + i).ToArray()));

            new CServiceTimer().OnTimer(null);

            Assert.Contains("A total of 65 record(s) was/were processed using 65 thread(s).", Support.Log());
            Assert.DoesNotContain("Error while waiting", Support.Log());
            Assert.Equal(130, Support.Count("select count(*) from zentevik_session"));
            Directory.Delete(strRemote, true);
        }

        [Fact]
        public void WrongHostKeyDownloadsNothing()
        {
            // A fingerprint that doesn't match the server's must stop the download, so neither a
            // patient nor a file is recorded.
            string strRemote = SftpFolder("500", "SHA256:" + new string('A', 43), "export-" + Today + ".xml", Patients("Z-1"));

            new CServiceTimer().OnTimer(null);

            Assert.Contains("Error while getting files from Zentevik.", Support.Log());
            Assert.Equal(0, Support.Count("select count(*) from zentevik_xfer"));
            Assert.Equal(0, Support.Count("select count(*) from data_file"));
            Directory.Delete(strRemote, true);
        }

        [Fact]
        public void ServiceReadsItsIntervalsFromTheDatabaseAndTicks()
        {
            // No list capacity in the database nor in the config: the default.
            string strRemote = SftpFolder(null, null, "export-" + Today + ".xml", Patients("Z-1"));
            // The database's 1 and 600 seconds are logged as 1000 and 600000 ms, and with
            // ListCapacity removed the default capacity here is 500.
            using (Support.StartService("RevampZentevikService.exe", doc => Support.Remove(doc, "//appSettings/add[@key='ListCapacity']")))
                Support.WaitForLog("Successfully connected to database.", "[DB] ntimerStartInterval ntimerThreadPoolInterval 1000  600000", "[DEFAULT] nListCapacity 500", "OnTimer Done");

            // No intervals in the database nor a whole pair in the config: the defaults; no local
            // folder: each tick says so.
            Support.Sql("delete from system_parameters where parameter_name like 'ZENTEVIK_SVC_%_INTERVAL'");
            Support.ClearLog();
            // These edits run after StartService has added ZentevikDataDir, so removing it here
            // leaves the service without a local folder.
            using (Support.StartService("RevampZentevikService.exe", doc => Support.Remove(Support.Remove(doc,
                "//connectionStrings/add[@name='ZentevikDataDir']"), "//appSettings/add[@key='timerThreadPoolInterval']")))
                Support.WaitForLog("[DEFAULT] ntimerStartInterval ntimerThreadPoolInterval 5000  300000", "Local data dir setting not found.", "OnTimer Done");
            Directory.Delete(strRemote, true);
        }

        [Fact]
        public void InstallerTakesNameAndDescriptionFromTheExeConfig()
        {
            // The exe.config beside the ProjectInstaller assembly is edited and then restored, and
            // Installers[1] must carry the configured name and description; an empty name falls
            // back to RevampZentevikService.
            Support.WithExeConfig(typeof(ProjectInstaller), c => c.Replace("value=\"RevampZentevikService\"", "value=\"ZentevikQA\"").Replace("Downloads Zentevik", "Fetches Zentevik"), () =>
            {
                ServiceInstaller installer = (ServiceInstaller)new ProjectInstaller().Installers[1];
                Assert.Equal("ZentevikQA", installer.ServiceName);
                Assert.StartsWith("Fetches Zentevik XML files", installer.Description);
            });

            Support.WithExeConfig(typeof(ProjectInstaller), c => c.Replace("value=\"RevampZentevikService\"", "value=\"\""), () =>
                Assert.Equal("RevampZentevikService", ((ServiceInstaller)new ProjectInstaller().Installers[1]).ServiceName));
        }
    }
}
