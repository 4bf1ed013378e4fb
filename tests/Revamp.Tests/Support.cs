/*
 * Shared plumbing for the tests. One PostgreSQL test database is reached through Sql, Count and
 * ResetDatabase. Services and in-process ticks both write to the Mono file event log, which Log
 * and WaitForLog read. The AVX server runs in process on a JSON file of patients, and service
 * executables run under mono-service from throwaway copies of the bin folder. Every test shares
 * the database, the log folder and fixed paths, so parallel test runs are switched off for the
 * whole assembly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using AvxApi;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Revamp.Tests
{
    /// <summary>
    /// The test database, Mono's file event log and services started under mono-service.
    /// </summary>
    static class Support
    {
        /// <summary>
        /// Used only by Sql, which opens a new connection per call; started services get their
        /// connection strings from StartService instead.
        /// </summary>
        public const string DB = "Host=127.0.0.1;Port=5432;Database=revamp_test;Username=revamp;Password=revamp";
        public static readonly string LogDir = Path.Combine(Path.GetTempPath(), "revamp-tests-log");

        /// <summary>
        /// Setting MONO_EVENTLOG_TYPE to local:LogDir sends this process's event log entries, such
        /// as those of in-process OnTimer calls, to files under LogDir; this runs on the first use
        /// of Support.
        /// </summary>
        static Support()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogDir);
        }

        /// <summary>
        /// Log treats a missing folder as an empty log, so deleting it resets what assertions see.
        /// </summary>
        public static void ClearLog()
        {
            if (Directory.Exists(LogDir))
                Directory.Delete(LogDir, true);
        }

        public static string Log()
        {
            if (!Directory.Exists(LogDir))
                return string.Empty;
            // Files are joined oldest write first, so entries keep roughly their written order,
            // which the OneTick test relies on when it compares positions.
            return string.Join("\n", Directory.GetFiles(LogDir, "*.log", SearchOption.AllDirectories)
                .OrderBy(f => File.GetLastWriteTimeUtc(f)).Select(File.ReadAllText));
        }

        public static void WaitForLog(params string[] texts)
        {
            // Polls every 100 ms for up to 300 rounds, about 30 seconds, re-reading the whole log
            // each time, then asserts each text on its own so a timeout names what is missing.
            for (int i = 0; i < 300 && !texts.All(t => Log().Contains(t)); i++)
                Thread.Sleep(100);
            Assert.All(texts, t => Assert.Contains(t, Log()));
        }

        public static object Sql(string strSql, params object[] args)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB))
            using (NpgsqlCommand cmd = new NpgsqlCommand(strSql, conn))
            {
                conn.Open();
                for (int i = 0; i < args.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                // Returns the first column of the first row, or null when there is no row.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Empties the tables the jobs write and sets the given system parameters.
        /// </summary>
        public static void ResetDatabase(params string[] nameValues)
        {
            // cascade also truncates any table holding foreign keys to these.
            Sql("truncate system_parameters, patient_vendor, cpap_session, cpap_usage, data_file, zentevik_xfer cascade");
            // nameValues is read as name/value pairs, so an odd count throws on the last name; a
            // null value is stored as NULL.
            for (int i = 0; i < nameValues.Length; i += 2)
                Sql("insert into system_parameters values (@p0, @p1)", nameValues[i], nameValues[i + 1]);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // the AVX server can bind that number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return nPort;
        }

        /// <summary>
        /// Starts the AvxApi stand-in in-process on the patients given, with credentials
        /// revamp:avx-test; returns its base address.
        /// </summary>
        public static string StartAvx(JArray patients, out CAvxApiServer server)
        {
            string strFile = Path.GetTempFileName();
            // The server reads its credentials, release version and patients from this file; the
            // tests store the same credentials as BRASAVIK_AVX_CREDENTIALS, and the release
            // version shows up in the vendor status comment.
            File.WriteAllText(strFile, new JObject { ["credentials"] = "revamp:avx-test", ["releaseVersion"] = "9.1-test", ["patients"] = patients }.ToString());
            int nPort = FreePort();
            server = new CAvxApiServer(nPort, strFile);
            server.Start();
            return "http://127.0.0.1:" + nPort + "/";
        }

        public static JObject AvxPatient(string strEcn, string strSerial, string strDob, params JObject[] sessions)
        {
            // orgID is the same for every patient; serialNo and dob are what vendor 2's search
            // matches on.
            return new JObject { ["ecn"] = strEcn, ["orgID"] = "ORG-T", ["serialNo"] = strSerial, ["dob"] = strDob, ["sessionData"] = new JArray(sessions) };
        }

        /// <summary>
        /// A session <paramref name="nDaysAgo"/> days before today, with one mask-on/off pair.
        /// </summary>
        public static JObject AvxSession(int nDaysAgo, string strDuration = "420", int nMaskOff = 1)
        {
            // The date is counted back from today, so nDaysAgo 2 lands inside a gap whose last
            // date is three days back, and nDaysAgo 5 lands before it.
            string strDate = DateTime.Today.AddDays(-nDaysAgo).ToString("yyyy-MM-dd");
            // Every session carries device serial S-1, the same leak values and AHI 2.5; an
            // nMaskOff other than 1 makes the mask-off list differ in length from the single
            // mask-on entry.
            return JObject.Parse("{'sessionDate':'" + strDate + "','receiptTime':'" + strDate + "T09:00:00Z'," +
                "'deviceID':{'mode':'CPAP','device':{'serialNo':'S-1','deviceType':'37043','deviceTypeDesc':'AutoCPAP 10'}}," +
                "'usage':{'duration':'" + strDuration + "','maskOn':['" + strDate + "T22:00:00']," +
                "'maskOff':" + new JArray(Enumerable.Repeat(strDate + "T23:00:00", nMaskOff)) + "}," +
                "'clinicalMetrics':{'leak':{'95':'12.5','50':'4','max':'30'}},'respEvents':{'AHI':'2.5'}}");
        }

        public static long Count(string strSql, params object[] args)
        {
            return Convert.ToInt64(Sql(strSql, args));
        }

        /// <summary>
        /// Starts the exe as README does (mono-service on a copy of the bin folder), with its
        /// config pointed at the test database and edited by the caller.
        /// </summary>
        public static Service StartService(string strExe, Action<XmlDocument> editConfig = null)
        {
            // A GUID-named folder per start keeps each service's config and lock file apart; only
            // top-level files of the bin folder are copied.
            string strDir = Path.Combine(Path.GetTempPath(), "revamp-svc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(f, Path.Combine(strDir, Path.GetFileName(f)));

            string strConfig = Path.Combine(strDir, strExe + ".config");
            XmlDocument doc = new XmlDocument();
            doc.Load(strConfig);
            // The test's own connection strings, in place of the (maybe already protected) ones.
            XmlElement conns = (XmlElement)doc.SelectSingleNode("/configuration/connectionStrings");
            // RemoveAllAttributes strips the configProtectionProvider a protected section carries;
            // the entries written are the DBConnString ones and ZentevikDataDir.
            conns.RemoveAllAttributes();
            conns.InnerXml = string.Join("", ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>()
                .Where(c => c.Name.StartsWith("DBConnString") || c.Name == "ZentevikDataDir")
                .Select(c => "<add name=\"" + c.Name + "\" connectionString=\"" + c.ConnectionString + "\" />"));
            // APP_TARGET_ENV is set only when the config has it. The caller's edit runs after
            // these changes, so it can also remove entries added here.
            XmlElement env = (XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='APP_TARGET_ENV']");
            env?.SetAttribute("value", "TEST");
            editConfig?.Invoke(doc);
            doc.Save(strConfig);

            Service svc = new Service { Dir = strDir, Exe = strExe };
            svc.Start();
            return svc;
        }

        /// <summary>
        /// Removes the node at the path from a config; returns the config.
        /// </summary>
        public static XmlDocument Remove(XmlDocument doc, string strPath)
        {
            XmlNode node = doc.SelectSingleNode(strPath);
            // The path must match a node, otherwise node is null and this throws.
            node.ParentNode.RemoveChild(node);
            return doc;
        }

        /// <summary>
        /// Runs the action with the exe's config beside it edited, then puts the config back.
        /// </summary>
        public static void WithExeConfig(Type typeInExe, Func<string, string> edit, Action action)
        {
            // ChangeExtension turns the assembly path Foo.exe into Foo.exe.config.
            string strConfig = Path.ChangeExtension(typeInExe.Assembly.Location, "exe.config");
            string strOriginal = File.ReadAllText(strConfig);
            try
            {
                // finally writes the original text back even when the edit or the action throws.
                File.WriteAllText(strConfig, edit(strOriginal));
                action();
            }
            finally { File.WriteAllText(strConfig, strOriginal); }
        }

        public class Service : IDisposable
        {
            public string Dir, Exe;

            /// <summary>
            /// Read afresh on each access, so it shows what the running service wrote back.
            /// </summary>
            public string Config { get { return File.ReadAllText(Path.Combine(Dir, Exe + ".config")); } }

            public void Start()
            {
                // -l names the lock file that Stop reads the service's process id from, and -d the
                // folder the exe runs in; Start returns once the started mono-service process
                // exits.
                ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-l:" + Path.Combine(Dir, "svc.lock") + " -d:" + Dir + " " + Exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Dir
                };
                // Set explicitly so the service logs into the same folder Log reads.
                psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + LogDir;
                using (Process p = Process.Start(psi))
                    p.WaitForExit();
            }

            public void Stop()
            {
                string strLock = Path.Combine(Dir, "svc.lock");
                // The lock file may appear a moment after Start, so this waits up to 50 × 100 ms;
                // if none appears, nothing is killed.
                for (int i = 0; i < 50 && !File.Exists(strLock); i++)
                    Thread.Sleep(100);
                if (File.Exists(strLock))
                {
                    using (Process p = Process.GetProcessById(int.Parse(File.ReadAllText(strLock).Trim())))
                    {
                        p.Kill();
                        p.WaitForExit();
                    }
                    // Removing the lock lets a later Start in the same folder, as in the
                    // protection test, begin without one.
                    File.Delete(strLock);
                }
            }

            public void Dispose()
            {
                Stop();
                // Deletes the copied bin folder along with the config the service rewrote.
                Directory.Delete(Dir, true);
            }
        }
    }
}
