/*
 * Hosts the Windows service and schedules its work. OnStart encrypts the connectionStrings section
 * of the config file and connects to Oracle to read the first-delay and repeat intervals, given in
 * seconds. It falls back to appSettings and then to fixed defaults, and starts a thread-pool timer
 * that calls CServiceTimer.OnTimer. OnStop disposes the timer. The connection opened here serves
 * only the interval lookup and is closed before the timer starts.
 */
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
        /// <summary>
        /// Kept for the life of the service so that OnStop can dispose it; null while stopped.
        /// </summary>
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
            // Both intervals are in milliseconds, as System.Threading.Timer expects; every source
            // below converts seconds by multiplying by 1000.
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
                // A failure to encrypt or save fails the start, so the service isn't left running
                // without a timer.
                if (e != null)
                {
                    Evt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                    throw;
                }
            }

            try
            {
                // Database connection string 
                string strDBConnString = "DBConnString" + "_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
                // An environment value with no matching connection string is a configuration
                // error, which fails the start.
                dbconn = ConfigurationManager.ConnectionStrings[strDBConnString]?.ToString() ?? throw new ConfigurationErrorsException(strDBConnString);
                audit = ConfigurationManager.AppSettings["AUDIT"] == "1" ? true : false;
            }
            catch (ConfigurationErrorsException exc)
            {
                if (exc != null)
                {
                    Evt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                    throw;
                }
            }

            CDataConnection DBConn = new CDataConnection();
            // Auditing is passed as false here, while GetFiles uses the AUDIT setting for its own
            // connection.
            bool bConnected = DBConn.Connect(dbconn, (long)CDataConnection.DATABASE_TYPE.ORACLE, false);

            // If the database is unreachable, the intervals come from the config file and the timer
            // still starts, so each tick tries the database again.
            if (bConnected == false)
            {
                // The connection's Status text is logged first as a detail message, then the
                // generic connection error.
                Evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = DBConn.Status;
                Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
                Evt.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
            }
            else
            {
                Evt.LogEvent(CLogEvent.EventMessage.nSUCCESS_CONN_DB, EventLogEntryType.Information);
            }

            // && skips the database read entirely when not connected. Example:
            // ZENTEVIK_SVC_START_INTERVAL 10 and ZENTEVIK_SVC_THREAD_INTERVAL 600 give 10000 ms
            // and 600000 ms.
            bool bIntervals = bConnected && LoadSystemSettings(ref DBConn, ref nTimerStartInterval, ref nTimerThreadPoolInterval);
            if (bIntervals)
            {
                // Logs the millisecond values that the timer will use.
                Evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = "[DB] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
            }
            else
            {
                // Reached when the database was unreachable or either interval parameter was
                // missing or not a whole number.
                Evt.LogEvent(CLogEvent.EventMessage.nSWITCH_TO_CONFIG, EventLogEntryType.Warning);

                // A missing key (NullReferenceException) or a non-number (FormatException)
                // falls back to the defaults below.
                try
                {
                    // service initialization (in seconds)
                    nTimerStartInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerStartInterval"].ToString());
                    // Both keys must succeed. If this second read fails after the first was set,
                    // the catch below replaces both with defaults.
                    nTimerThreadPoolInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerThreadPoolInterval"].ToString());

                    Evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = "[CONFIG] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                    Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                }
                catch (Exception exc)
                {
                    if (exc != null)
                    {
                        // The defaults wait 5 seconds before the first tick, then repeat every 300
                        // seconds, which is 5 minutes.
                        nTimerStartInterval = 5000;
                        nTimerThreadPoolInterval = 300000;

                        Evt.LogEvent(CLogEvent.EventMessage.nSWITCH_TO_DEFAULT_INTERVALS, EventLogEntryType.Warning);
                        Evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = "[DEFAULT] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                        Evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                    }
                }
            }

            // Closed here because each tick opens its own connection in CSFTP.GetFiles.
            DBConn.Close();

            AutoResetEvent autoEvent = new AutoResetEvent(false);

            // One instance serves every tick, so its Processing flag spans ticks and stops passes
            // from overlapping.
            CServiceTimer serviceTimer = new CServiceTimer();
            TimerCallback timerCB = new TimerCallback(serviceTimer.OnTimer);

            // The timer is kept in a field so it is not garbage-collected; OnStop disposes it.
            m_Timer = new System.Threading.Timer(timerCB, autoEvent, nTimerStartInterval, nTimerThreadPoolInterval);
        }// OnStart


        // Service stop
        protected override void OnStop()
        {
            // Dispose stops further ticks but does not wait for a pass that is already running.
            if (m_Timer != null)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
        }// OnStop


        // Load application intervals for attempt threads
        private bool LoadSystemSettings(ref CDataConnection conn, ref int nTimerStartInterval, ref int nTimerThreadPoolInterval)
        {
            // Returns true only when both interval parameters are found and parse as integers. The
            // ref outputs are written only in that case, so on false the caller's values are
            // unchanged.
            bool bFound = false;
            string strStartInterval = string.Empty;
            string strThreadInterval = string.Empty;
            long nRetVal = 0;
            string strError = string.Empty;
            CDataParameterList par = new CDataParameterList(string.Empty,string.Empty,0);
            CDataSet mycds = new CDataSet();
            DataSet ds = mycds.GetOracleDataSet(conn, "PCK_UTL_PARAMETERS.GetSystemParametersRS", par, out nRetVal, out strError);


            // A failed query or a null data set returns false, and OnStart then reads the config
            // file instead.
            if (nRetVal == 0)
            {
                if (ds != null)
                {
                    foreach (DataTable _dt in ds.Tables)
                    {
                        foreach (DataRow dr in _dt.Rows)
                        {
                            // Rows with a null name are skipped. A null value leaves the string
                            // empty, and the parse below then fails.
                            if (!dr.IsNull("PARAMETER_NAME"))
                            {
                                // If a parameter name repeats, the value from the last row read is
                                // kept.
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

                        int nStartSeconds, nThreadSeconds;
                        // Runs after each table, using the values gathered so far, so the last
                        // table decides bFound. For example, "30" and "abc" fail, and the config
                        // file is used.
                        if (int.TryParse(strStartInterval, out nStartSeconds) && int.TryParse(strThreadInterval, out nThreadSeconds))
                        {
                            // Database values are in seconds. A missing or non-numeric value
                            // falls back to the config file.
                            nTimerStartInterval = 1000 * nStartSeconds;
                            nTimerThreadPoolInterval = 1000 * nThreadSeconds;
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
            // Releases the designer container, which InitializeComponent creates when the service
            // object is constructed.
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
