using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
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
        public const string DB = "Host=127.0.0.1;Port=5432;Database=revamp_test;Username=revamp;Password=revamp";
        public static readonly string LogDir = Path.Combine(Path.GetTempPath(), "revamp-tests-log");

        static Support()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogDir);
        }

        public static void ClearLog()
        {
            if (Directory.Exists(LogDir))
                Directory.Delete(LogDir, true);
        }

        public static string Log()
        {
            if (!Directory.Exists(LogDir))
                return string.Empty;
            return string.Join("\n", Directory.GetFiles(LogDir, "*.log", SearchOption.AllDirectories)
                .OrderBy(f => File.GetLastWriteTimeUtc(f)).Select(File.ReadAllText));
        }

        public static void WaitForLog(params string[] texts)
        {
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
                return cmd.ExecuteScalar();
            }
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
            string strDir = Path.Combine(Path.GetTempPath(), "revamp-svc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(f, Path.Combine(strDir, Path.GetFileName(f)));

            string strConfig = Path.Combine(strDir, strExe + ".config");
            XmlDocument doc = new XmlDocument();
            doc.Load(strConfig);
            foreach (XmlElement add in doc.SelectNodes("/configuration/connectionStrings/add"))
                add.SetAttribute("connectionString", add.GetAttribute("connectionString").Replace("Database=revamp;", "Database=revamp_test;"));
            editConfig?.Invoke(doc);
            doc.Save(strConfig);

            Service svc = new Service { Dir = strDir, Exe = strExe };
            svc.Start();
            return svc;
        }

        public static void SetAppSetting(XmlDocument doc, string strKey, string strValue)
        {
            XmlElement add = (XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='" + strKey + "']");
            if (strValue == null)
                add.ParentNode.RemoveChild(add);
            else
                add.SetAttribute("value", strValue);
        }

        public class Service : IDisposable
        {
            public string Dir, Exe;

            public string Config { get { return File.ReadAllText(Path.Combine(Dir, Exe + ".config")); } }

            public void Start()
            {
                ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-l:" + Path.Combine(Dir, "svc.lock") + " -d:" + Dir + " " + Exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Dir
                };
                psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + LogDir;
                Process.Start(psi).WaitForExit();
            }

            public void Stop()
            {
                string strLock = Path.Combine(Dir, "svc.lock");
                for (int i = 0; i < 50 && !File.Exists(strLock); i++)
                    Thread.Sleep(100);
                if (File.Exists(strLock))
                {
                    Process p = Process.GetProcessById(int.Parse(File.ReadAllText(strLock).Trim()));
                    p.Kill();
                    p.WaitForExit();
                    File.Delete(strLock);
                }
            }

            public void Dispose()
            {
                Stop();
                Directory.Delete(Dir, true);
            }
        }
    }
}
