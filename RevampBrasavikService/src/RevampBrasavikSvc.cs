using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Threading;
using DataAccess;

namespace RevampBrasavikService
{
    /// <summary>
    /// Windows service whose work runs on a thread-pool timer created in OnStart; intervals come
    /// from the database, else configuration, else built-in defaults.
    /// </summary>
    public class RevampBrasavikSvc : ServiceBase
    {
        //Timer object for periodic execution of service
        // timerStartInterval : set when Service start after timerStartInterval elapses
        // timerThreadPoolInterval : set for each timer events after the minimal timerStartInterval
        private Timer m_Timer = null;

        public RevampBrasavikSvc()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            int nTimerStartInterval = 0;
            int nTimerThreadPoolInterval = 0;
            CLogEvent LogEvt = new CLogEvent();

            LogEvt.LogEvent(CLogEvent.EventMessage.nSERVICE_STARTING, EventLogEntryType.Information);

            //To encrypt the connectionString property
            //----------------------------------------
            try
            {
                // Encrypts the connectionStrings section in place the first time the service
                // starts. Later starts see IsProtected and skip the save.
                System.Configuration.Configuration configurationFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var section = configurationFile.GetSection("connectionStrings") as ConnectionStringsSection;

                if (section != null && !section.SectionInformation.IsProtected)
                {
                    // DPAPI protection is tied to this machine, so the saved config can only be
                    // decrypted here.
                    section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");

                    configurationFile.Save(ConfigurationSaveMode.Full);
                }
            }
            catch (Exception EX)
            {
                if (EX != null)
                {
                    LogEvt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                    // The start fails, so the service isn't left running with no timer.
                    throw;
                }
            }
            //---------------------------------------------
            //End of encrypt connection string.

            string ConnString = string.Empty;
            bool bAuditFlag = false;

            try
            {
                // The connection string name is the APP_TARGET_ENV setting with a prefix, so the
                // value "PROD" selects "DBConnString_PROD".
                string sConnStringName = "DBConnString_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
                // If no connection string has that name, that is a configuration error, which
                // fails the start.
                ConnString = ConfigurationManager.ConnectionStrings[sConnStringName]?.ToString() ?? throw new ConfigurationErrorsException(sConnStringName);
                // Auditing is on only when AUDIT is exactly "1"; a missing key or any other value
                // turns it off.
                bAuditFlag = (ConfigurationManager.AppSettings["AUDIT"] == "1") ? true : false;

            }
            catch (ConfigurationErrorsException cex)
            {
                if (cex != null)
                {
                    LogEvt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                    throw;
                }
            }

            //Open Connection to DB and Read SYSTEM_PARAMETERS and SITE_PARAMETERS TABLES
            CDataConnection DataCnn = new CDataConnection();

            // The connection is needed only while the intervals are read, and it is closed before
            // the timer starts. If the database is unreachable, the intervals come from the config
            // file and the timer still starts, so each tick tries the database again.
            bool bConnected = DataCnn.Connect(ConnString, (long)CDataConnection.DATABASE_TYPE.ORACLE, false);
            if (!bConnected)
            {
                LogEvt.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
            }
            else
            {
                LogEvt.LogEvent(CLogEvent.EventMessage.nSUCCESS_CONN_DB, EventLogEntryType.Information);
            }

            //Load System parameters
            if (bConnected && LoadSystemSettings(ref DataCnn, ref nTimerStartInterval, ref nTimerThreadPoolInterval))
            {
                LogEvt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = "[DB] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                LogEvt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
            }
            else
            {
                LogEvt.LogEvent(CLogEvent.EventMessage.nSWITCH_TO_CONFIG, EventLogEntryType.Warning);
                //Load intervals parameters from configuration file
                try
                {
                    // Config values are in seconds and are scaled to milliseconds, so 300 becomes
                    // 300000. A missing key (NullReferenceException) or a non-numeric value
                    // (FormatException) falls back to the defaults below.
                    nTimerStartInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerStartInterval"].ToString());
                    nTimerThreadPoolInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerThreadPoolInterval"].ToString());

                    LogEvt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = "[CONFIG] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                    LogEvt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                }
                catch (Exception cex)
                {
                    if (cex != null)
                    {
                        //Load intervals parameters from program code
                        nTimerStartInterval = 5000;
                        // Built-in defaults: first run after 5 seconds, then every 5 minutes.
                        nTimerThreadPoolInterval = 300000;

                        LogEvt.LogEvent(CLogEvent.EventMessage.nSWITCH_TO_DEFAULT_INTERVALS, EventLogEntryType.Warning);

                        LogEvt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = "[DEFAULT] ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval);
                        LogEvt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Information);
                    }
                }
            }

            // Close DB

            try
            {
                DataCnn.Close();
            }
            catch (InvalidOperationException Ex)
            {
                if (Ex != null)
                {
                    LogEvt.LogEvent(CLogEvent.EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error);
                }
            }
            catch (Exception ex1)
            {
                if (ex1 != null)
                {
                    LogEvt.LogEvent(CLogEvent.EventMessage.nERROR_CLOSING_DB_CONN, EventLogEntryType.Error);
                }
            }

            //Let's start our service timer: periodic execution of the service transfer method
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // The callback runs on thread-pool threads. If a run takes longer than the period, the
            // next run can overlap it.
            CServiceTimer serviceTimer = new CServiceTimer();

            TimerCallback tmCallback = new TimerCallback(serviceTimer.OnTimer);

            // Due time is the first delay and period the repeat delay, both in milliseconds. The
            // timer is kept in a field so it stays referenced while the service runs; OnStop
            // disposes it.
            m_Timer = new Timer(tmCallback, autoEvent, nTimerStartInterval, nTimerThreadPoolInterval);
        }

        protected override void OnStop()
        {
            if (m_Timer != null)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
        }

        /// <summary>
        /// Returns true only when both interval parameters are found with numeric values. Parsed
        /// values are written to the ref arguments in milliseconds; on false they are left
        /// unchanged.
        /// </summary>
        private bool LoadSystemSettings(ref CDataConnection cnn, ref int nTimerStartInterval, ref int nTimerThreadPoolInterval)
        {
            bool bSuccess = false;
            string sTimerStartInterval = string.Empty;
            string sTimerThreadPoolInterval = string.Empty;
            long nError = 0;
            string sError = string.Empty;
            CDataParameterList paramList = new CDataParameterList("", "", 0);
            CDataSet cds = new CDataSet();

            // nError is non-zero when the stored procedure call fails. In that case the method
            // returns false and the caller falls back to configuration.
            DataSet ds = cds.GetOracleDataSet(cnn, "PCK_UTL_PARAMETERS.GetSystemParametersRS", paramList, out nError, out sError);

            if (nError == 0)
            {
                if (ds != null)
                {
                    foreach (DataTable tbl in ds.Tables)
                    {
                        foreach (DataRow drow in tbl.Rows)
                        {
                            if (!drow.IsNull("PARAMETER_NAME"))
                            {
                                switch (drow["PARAMETER_NAME"].ToString())
                                {
                                        case "BRASAVIK_SVC_START_INTERVAL":
                                            if (!drow.IsNull("PARAMETER_VALUE"))
                                                sTimerStartInterval = drow["PARAMETER_VALUE"].ToString();
                                            break;
                                        case "BRASAVIK_SVC_THREAD_INTERVAL":
                                            if (!drow.IsNull("PARAMETER_VALUE"))
                                                sTimerThreadPoolInterval = drow["PARAMETER_VALUE"].ToString();
                                            break;
                                        default:
                                            break;
                                }
                            }
                        }

                        // The check runs after each table, so parameters collected from earlier
                        // tables still count. A later table can reset bSuccess to false only while
                        // a value is still missing.
                        int nStartSeconds, nThreadPoolSeconds;
                        if (int.TryParse(sTimerStartInterval, out nStartSeconds) && int.TryParse(sTimerThreadPoolInterval, out nThreadPoolSeconds))
                        {
                            // Database values are seconds; a value of 5 gives 5000 ms. A missing
                            // or non-numeric value falls back to the config file.
                            nTimerStartInterval = 1000 * nStartSeconds;
                            nTimerThreadPoolInterval = 1000 * nThreadPoolSeconds;
                            bSuccess = true;
                        }
                        else
                        {
                            bSuccess = false;
                        }
                    }
                }
            }
            return bSuccess;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        #region ProjectInstaller component code

        /// <summary>
        /// Required method for Designer support - does not modify! The method contents
        /// inside the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = System.Configuration.ConfigurationManager.AppSettings["ServiceName"].ToString();
        }
        #endregion ProjectInstaller component code
    }
}
