/*
 * Windows service that, on start, encrypts the connection strings in its own config file, checks
 * that it can reach the Oracle database, reads its timer intervals and starts a timer whose ticks
 * run CServiceTimer.OnTimer. The timer is kept in m_Timer so it stays referenced until OnStop
 * disposes it. A failure to protect the configuration or to read the connection string ends
 * OnStart early, so no timer is created; a failed database connection is only logged.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using DataAccess;
using System.Configuration;

namespace RevampService
{
    public partial class RevampSvc : ServiceBase
    {
        /// <summary>
        /// Null until OnStart creates the timer, and null again after OnStop.
        /// </summary>
        private System.Threading.Timer m_Timer;        

        public RevampSvc()
        {
            m_Timer = null;
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Configuration oConfig;

            try
            {
                oConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                ConnectionStringsSection section = oConfig.GetSection("connectionStrings") as ConnectionStringsSection;

                // Protection with the DPAPI-based provider happens once; later starts find the
                // section already protected and skip the save.
                if (!section.SectionInformation.IsProtected)
                {
                    section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                    oConfig.Save(ConfigurationSaveMode.Full);
                }
            }
            catch (Exception)
            {
                CLogEvent leLogEvent = new CLogEvent();
                leLogEvent.LogEvent("An error occurred while accessing the Revamp service configuration file. Unable to process clinic data!", EventLogEntryType.Error);
                return;
            }

            string strDBConnect = "";
            try
            {
                strDBConnect = System.Configuration.ConfigurationManager.ConnectionStrings["DBConnString"].ToString();
            }
            catch (Exception)
            {
                CLogEvent leLogEvent = new CLogEvent();
                leLogEvent.LogEvent("An error occurred while accessing the Revamp service configuration file. Unable to process clinic data!", EventLogEntryType.Error);
                return;
            }

            CDataConnection dcDataConnection = new CDataConnection();
            // Only a connect-and-close test; the result is logged, and the timer is started either
            // way.
            if (!dcDataConnection.Connect(strDBConnect, (long)CDataConnection.DATABASE_TYPE.ORACLE, false))
            {
                CLogEvent lgLogEvent = new CLogEvent();
                lgLogEvent.LogEvent("An error occurred while connecting to the database.", EventLogEntryType.Error);
            }
            else
            {
                CLogEvent lgLogEvent = new CLogEvent();
                lgLogEvent.LogEvent("Successfully connected to database.", EventLogEntryType.Information);
                dcDataConnection.Close();
            }

            // Defaults used when the settings are missing or not integers: 5 seconds to the first
            // tick, then 5 minutes between ticks.
            int nTimerStartInterval = 5000;
            int nTimerThreadPoolInterval = 300000;

            try
            {
                // Config values are in seconds, so a timerStartInterval of 10 gives 10000 ms. If
                // either read or conversion fails, both intervals fall back to the defaults, even
                // one that was already read.
                nTimerStartInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerStartInterval"].ToString());
                nTimerThreadPoolInterval = 1000 * Convert.ToInt32(ConfigurationManager.AppSettings["timerThreadPoolInterval"].ToString());
                CLogEvent lgLogEvent = new CLogEvent();
                lgLogEvent.LogEvent("ntimerStartInterval ntimerThreadPoolInterval " + Convert.ToString(nTimerStartInterval) + "  " + Convert.ToString(nTimerThreadPoolInterval), EventLogEntryType.Information);
            }
            catch (Exception)
            {
                // Default to 5 seconds
                nTimerStartInterval = 5000;
                nTimerThreadPoolInterval = 300000;
                CLogEvent lgLogEvent = new CLogEvent();
                lgLogEvent.LogEvent("Unable to read timer intervals from config file. using default values", EventLogEntryType.Error);
            }

            AutoResetEvent autoEvent = new AutoResetEvent(false);

            CServiceTimer stServiceTimer = new CServiceTimer();

            TimerCallback timerDelegate = new TimerCallback(stServiceTimer.OnTimer);

            // The first tick comes after nTimerStartInterval ms, then one every
            // nTimerThreadPoolInterval ms; autoEvent is passed to each tick as stateInfo.
            m_Timer = new Timer(timerDelegate, autoEvent, nTimerStartInterval, nTimerThreadPoolInterval);
        }

        /// <summary>
        /// The timer is disposed, so no batch starts after stop; a running batch is not cancelled.
        /// </summary>
        protected override void OnStop()
        {
            if (m_Timer != null)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on explicit disposal, not when called from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "RevampSvc";
        }
    }
}
