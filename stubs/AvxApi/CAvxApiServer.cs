// Stand-in for the Brasavik vendor's REST API: a small HttpListener server that
// answers the three calls Revamp makes, from a JSON data file of patients and their sessions:
//   healthCheck/status/
//   v1/patients/{ecn}/data/sessions?noOfDays=&endDate=   (Basic credentials checked)
//   v1/patients?device_serialNo=&dob=                     (Basic credentials checked)
// Start: mono AvxApi.exe <port> <data file>
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AvxApi
{
    public class CAvxApiServer
    {
        private readonly HttpListener m_oListener = new HttpListener();
        private readonly string m_strDataFile;

        public CAvxApiServer(int nPort, string strDataFile)
        {
            m_strDataFile = strDataFile;
            m_oListener.Prefixes.Add("http://127.0.0.1:" + nPort + "/");
        }

        public void Start()
        {
            m_oListener.Start();
            new Thread(() =>
            {
                while (m_oListener.IsListening)
                {
                    try { Answer(m_oListener.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_oListener.Close();
        }

        private void Answer(HttpListenerContext ctx)
        {
            JObject oData = JObject.Parse(File.ReadAllText(m_strDataFile));
            string strPath = ctx.Request.Url.AbsolutePath.Trim('/');
            var qs = ctx.Request.QueryString;
            JObject oResponse;

            if (strPath == "healthCheck/status")
            {
                oResponse = Result("SUCCESS");
                oResponse["releaseVersion"] = oData["releaseVersion"];
                Send(ctx, 200, new JObject { ["HealthChecks"] = new JObject { ["Response"] = oResponse } });
                return;
            }

            string strExpected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes((string)oData["credentials"]));
            if (ctx.Request.Headers["Authorization"] != strExpected)
            {
                Send(ctx, 401, Result("UNAUTHORIZED"));
                return;
            }

            string[] arySegments = strPath.Split('/');
            JArray aryPatients = (JArray)oData["patients"];
            if (arySegments.Length == 5 && arySegments[0] == "v1" && arySegments[1] == "patients" && arySegments[3] == "data" && arySegments[4] == "sessions")
            {
                JObject oPatient = aryPatients.Children<JObject>().FirstOrDefault(p => (string)p["ecn"] == arySegments[2]);
                DateTime dtEnd = DateTime.ParseExact(qs["endDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DateTime dtStart = dtEnd.AddDays(-int.Parse(qs["noOfDays"]));
                if (oPatient == null)
                {
                    oResponse = Result("PATIENT NOT FOUND");
                }
                else
                {
                    oResponse = Result("SUCCESS");
                    oResponse["patientData"] = new JObject
                    {
                        ["ecn"] = oPatient["ecn"],
                        ["sessionData"] = new JArray(oPatient["sessionData"].Where(s =>
                        {
                            DateTime dtSession = DateTime.ParseExact((string)s["sessionDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            return dtSession > dtStart && dtSession <= dtEnd;
                        }))
                    };
                }
            }
            else if (strPath == "v1/patients")
            {
                JObject oPatient = aryPatients.Children<JObject>().FirstOrDefault(p => (string)p["serialNo"] == qs["device_serialNo"] && (string)p["dob"] == qs["dob"]);
                oResponse = Result("SUCCESS");
                if (oPatient != null)
                    oResponse["searchResult"] = new JObject { ["orgID"] = oPatient["orgID"], ["ecn"] = oPatient["ecn"] };
            }
            else
            {
                Send(ctx, 404, Result("NOT FOUND"));
                return;
            }
            Send(ctx, 200, new JObject { ["Response"] = oResponse });
        }

        private static JObject Result(string strDesc)
        {
            return new JObject { ["responseCode"] = strDesc == "SUCCESS" ? "0" : "1", ["responseDesc"] = strDesc };
        }

        private static void Send(HttpListenerContext ctx, int nStatus, JObject oBody)
        {
            byte[] aryBody = Encoding.UTF8.GetBytes(oBody.ToString());
            ctx.Response.StatusCode = nStatus;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(aryBody, 0, aryBody.Length);
            ctx.Response.Close();
        }

        public static void Main(string[] args)
        {
            CAvxApiServer oServer = new CAvxApiServer(int.Parse(args[0]), args[1]);
            oServer.Start();
            Console.WriteLine("AvxApi stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
