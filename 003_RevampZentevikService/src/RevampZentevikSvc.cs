using System;
using System.Data;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Net.Mail;

using DataAccess;


namespace RevampZentevikService
{
    public class RevampZentevikSvc : System.ServiceProcess.ServiceBase
    {
        private System.Threading.Timer m_Timer = null;
        private System.ComponentModel.IContainer components = null;

        public RevampZentevikSvc()
        {
            m_Timer = null;
            InitializeComponent();
        }// RevampZentevikSvc constructor


        // Service start
        protected override void OnStart(string[] args)
        {
            // Both intervals are kept in milliseconds for the Threading.Timer.
            int nTimerStartInterval = 0;
            int nTimerThreadPoolInterval = 0;
            CLogEvent Evt = new CLogEvent();

            string dbconn = string.Empty;
            bool audit = false;

            Evt.LogEvent(CLogEvent.EventMessage.nSERVICE_STARTING, EventLogEntryType.Information);

            /////// encrypt connectionStrings section for storing passwords

            try
            {
                // Get the current configuration file.
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Get the connectionStrings section.
                ConnectionStringsSection section = config.GetSection("connectionStrings")
                     as ConnectionStringsSection;

                // Check to see if the section exists.
                if (section != null && !section.SectionInformation.IsProtected)
                {
                    // Encrypt the section.
                    section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");

                    // Save the current configuration.
                    config.Save(ConfigurationSaveMode.Full);
                }//if
            }
            catch (Exception e)
            {
                // A failure to encrypt or save stops startup and no timer is created.
                if (e != null)
                {
                    Evt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                    return;
                }
            }

            try
            {
                // Database connection string 
                string strDBConnString = "DBConnString" + "_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
                // An environment value with no matching connection string gives null here, and
                // ToString then throws NullReferenceException, which this catch does not handle.
                dbconn = ConfigurationManager.ConnectionStrings[strDBConnString].ToString();
                audit = ConfigurationManager.AppSettings["AUDIT"] == "1" ? true : false;
            }
            catch (ConfigurationErrorsException exc)
            {
                if (exc != null)
                {
                    Evt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                    return;
                }
            }

            CDataConnection DBConn = new CDataConnection();
            bool bConnected = DBConn.Connect(dbconn, 1, false);

            // If the database is unreachable, no timer is created, so the service keeps running
            // but never processes files.
            if (bConnected == false)
            {
                Evt.EventMessages[0] = DBConn.Status;
                Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
                Evt.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
            }
            else
            {
                Evt.LogEvent(CLogEvent.EventMessage.nSUCCESS_CONN_DB, EventLogEntryType.Information);
                bool bIntervals = LoadSystemSettings(ref DBConn, ref nTimerStartInterval, ref nTimerThreadPoolInterval);
                if (bIntervals)
                {
                    Evt.EventMessages[0] = "[DB] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                    Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                }
                else
                {
                    Evt.LogEvent(CLogEvent.EventMessage.nSWITCH_TO_CONFIG, EventLogEntryType.Warning);

                    // A missing key throws NullReferenceException, not
                    // ConfigurationErrorsException, so the defaults below are not applied in that
                    // case.
                    try
                    {
                        // service initialization (in seconds)
                        nTimerStartInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerStartInterval"].ToString());
                        // Config values are in seconds: for example, 300 becomes 300000 ms, which
                        // is five minutes.
                        nTimerThreadPoolInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerThreadPoolInterval"].ToString());

                        Evt.EventMessages[0] = "[CONFIG] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                        Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                    }
                    catch (ConfigurationErrorsException exc)
                    {
                        if (exc != null)
                        {
                            // The defaults are a first tick after 5 s, then one tick every 5 min.
                            nTimerStartInterval = 5000;
                            nTimerThreadPoolInterval = 300000;

                            Evt.LogEvent(CLogEvent.EventMessage.nSWITCH_TO_DEFAULT_INTERVALS, EventLogEntryType.Warning);
                            Evt.EventMessages[0] = "[DEFAULT] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                            Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                        }
                    }
                }

                DBConn.Close();

                AutoResetEvent autoEvent = new AutoResetEvent(false);

                CServiceTimer Timer = new CServiceTimer();
                TimerCallback timerCB = new TimerCallback(Timer.OnTimer);

                // The timer is kept in a field so it is not garbage-collected; OnStop does not
                // dispose it.
                m_Timer = new System.Threading.Timer(timerCB, autoEvent, nTimerStartInterval, nTimerThreadPoolInterval);
            }
        }// OnStart


        // Service stop
        protected override void OnStop()
        {

        }// OnStop


        // Load application intervals for attempt threads
        private bool LoadSystemSettings(ref CDataConnection conn, ref int nTimerStartInterval, ref int nTimerThreadPoolInterval)
        {
            bool bFound = false;
            string strStartInterval = string.Empty;
            string strThreadInterval = string.Empty;
            long nRetVal = 0;
            string strError = string.Empty;
            CDataParameterList par = new CDataParameterList(string.Empty,string.Empty,0);
            CDataSet mycds = new CDataSet();
            DataSet ds = mycds.GetOracleDataSet(conn, "PCK_UTL_PARAMETERS.GetSystemParametersRS", par, out nRetVal, out strError);


            if (nRetVal == 0)
            {
                if (ds != null)
                {
                    foreach (DataTable _dt in ds.Tables)
                    {
                        foreach (DataRow dr in _dt.Rows)
                        {
                            if (!dr.IsNull("PARAMETER_NAME"))
                            {
                                switch (dr["PARAMETER_NAME"].ToString())
                                {
                                    case "ZENTEVIK_SVC_START_INTERVAL":
                                        if (!dr.IsNull("PARAMETER_VALUE"))
                                        {
                                            strStartInterval = dr["PARAMETER_VALUE"].ToString();
                                        }
                                        break;

                                    case "ZENTEVIK_SVC_THREAD_INTERVAL":
                                        if (!dr.IsNull("PARAMETER_VALUE"))
                                        {
                                            strThreadInterval = dr["PARAMETER_VALUE"].ToString();
                                        }
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(strStartInterval) && !string.IsNullOrEmpty(strThreadInterval))
                        {
                            // Database values are in seconds. A non-numeric value throws
                            // FormatException, which escapes OnStart.
                            nTimerStartInterval = 1000 * Convert.ToInt32(strStartInterval);
                            nTimerThreadPoolInterval = 1000 * Convert.ToInt32(strThreadInterval);
                            bFound = true;
                        }
                        else
                        {
                            bFound = false;
                        }
                    }
                }
            }

            return bFound;
        }// LoadSystemSettings


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = ConfigurationManager.AppSettings["ServiceName"].ToString();
        }
        #endregion

    }// class
}// namespace
