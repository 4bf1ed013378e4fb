/*
 * Downloads new XML files from an SFTP server into a local folder, so later steps can import them.
 * GetFiles opens an Oracle connection and calls LoadSystemSettings, which fills the m_ fields with
 * the server, credentials, remote root and local folder. It then opens a WinSCP session and hands
 * it to DownloadFiles. DownloadFiles walks the remote tree recursively. It copies down each
 * regular .xml file whose name carries a date from the last eleven days and which the database
 * does not already list, naming it with its subfolder path as a prefix. The download count and a
 * found flag return to the caller through ref parameters.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Configuration;

using WinSCP;
using DataAccess;

namespace RevampZentevikService
{
    /// <summary>
    /// The only state kept between calls is the settings fields, which LoadSystemSettings
    /// overwrites on each successful load; CServiceTimer creates a new instance on every tick.
    /// </summary>
    public class CSFTP
    {
        /// <summary>
        /// SSH host key fingerprint that WinSCP checks the server against when the session opens; a
        /// mismatch makes Open throw.
        /// </summary>
        private string m_strHostKey = string.Empty;
        private string m_strHostName = string.Empty;
        private string m_strUserName = string.Empty;
        private string m_strPwd = string.Empty;
        /// <summary>
        /// Stays 0 until LoadSystemSettings succeeds, and only a positive port is accepted there.
        /// </summary>
        private int m_nPort = 0;
        /// <summary>
        /// Remote folder where DownloadFiles starts; subfolder paths are built by joining names
        /// with "/".
        /// </summary>
        private string m_strRemoteDataDir = string.Empty;
        /// <summary>
        /// Local destination prefix for downloaded files, taken from the config file rather than
        /// the database.
        /// </summary>
        private string m_strLocalDataDir = string.Empty;

        // Constructor
        public CSFTP()
        {
        }//CSFTP

        // Load system parameters for Zentevik SFTP communication settings
        private bool LoadSystemSettings(ref CDataConnection cnn, ref CLogEvent evt)
        {
            // Becomes true only when all six database settings are present and the local folder is
            // configured and exists or could be created.
            bool bFound = false;
            string strError = string.Empty;
            string strHostKey = string.Empty;
            string strHostName = string.Empty;
            string strUsr = string.Empty;
            string strPwd = string.Empty;
            int nPort = 0;
            string strDataDir = string.Empty;
            string strResumeData = string.Empty;

            // 0 means success. The data layer sets it from the query, and this method sets it to 1
            // for each failure it detects, which triggers the single error log at the end.
            long nRetVal = 0;
            CDataParameterList par = new CDataParameterList(string.Empty, string.Empty,0);
            CDataSet mycds = new CDataSet();
            // Loads every system parameter; only the ZENTEVIK_SFTP_* names below are used.
            System.Data.DataSet ds = mycds.GetOracleDataSet(cnn, "PCK_UTL_PARAMETERS.GetSystemParametersRS", par, out nRetVal, out strError);


            if (nRetVal == 0)
            {
                if (ds != null)
                {
                    foreach (DataTable _dt in ds.Tables)
                    {
                        foreach (DataRow dr in _dt.Rows)
                        {
                            string strName = string.Empty;
                            string strValue = string.Empty;

                            // Both columns are read for every row. Rows with an empty name are
                            // skipped, and names not listed below fall to the default case.
                            strName = DataAccess.CDataUtils2.GetDSStringValue(dr, "PARAMETER_NAME");
                            strValue = DataAccess.CDataUtils2.GetDSStringValue(dr, "PARAMETER_VALUE");

                            if (!String.IsNullOrEmpty(strName))
                            {
                                // If a parameter name appears in more than one row, the value from
                                // the last row read wins.
                                switch (strName)
                                {
                                    case "ZENTEVIK_SFTP_HOSTKEY":
                                        strHostKey = strValue;
                                        break;

                                    case "ZENTEVIK_SFTP_HOSTNAME":
                                        strHostName = strValue;
                                        break;

                                    case "ZENTEVIK_SFTP_USR":
                                        strUsr = strValue;
                                        break;

                                    case "ZENTEVIK_SFTP_PWD":
                                        strPwd = strValue;
                                        break;

                                    case "ZENTEVIK_SFTP_PORT":
                                        // A non-numeric value leaves the port at 0, which the
                                        // check below reports as a missing setting.
                                        int.TryParse(strValue, out nPort);
                                        break;

                                    case "ZENTEVIK_SFTP_DATADIR":
                                        strDataDir = strValue;
                                        break;

                                    default:
                                        break;
                                }//switch
                            }//if
                        }//foreach rows

                        // Runs once per table, after its rows, against the values collected so
                        // far. All six must be non-empty and the port positive, or nothing is
                        // copied into the fields. Example: port "22" with an empty
                        // ZENTEVIK_SFTP_PWD fails here and logs the not-all-found message.
                        if (!string.IsNullOrEmpty(strHostKey) && !string.IsNullOrEmpty(strHostName) &&
                            !string.IsNullOrEmpty(strUsr) && !string.IsNullOrEmpty(strPwd) 
                            && nPort > 0 && !string.IsNullOrEmpty(strDataDir))
                        {
                            // The database values are stored before the local folder is checked,
                            // so the fields are set even when the method then returns false.
                            m_strHostKey = strHostKey;
                            m_strHostName = strHostName;
                            m_strUserName = strUsr;
                            m_strPwd = strPwd;
                            m_nPort = nPort;
                            m_strRemoteDataDir = strDataDir;

                            try
                            {
                                // The local directory is read from connectionStrings, not
                                // appSettings. It is joined to file names without a separator, so
                                // it must end with a path separator. A missing entry is a
                                // configuration error.
                                m_strLocalDataDir = ConfigurationManager.ConnectionStrings["ZentevikDataDir"]?.ConnectionString ?? throw new ConfigurationErrorsException("ZentevikDataDir");
                                // Set only after the lookup succeeds; the folder-creation step
                                // below can still set it back to false.
                                bFound = true;
                            }
                            catch (ConfigurationErrorsException ex)
                            {
                                // Marks the failure: bFound false plus nRetVal 1 make the final
                                // block log this message.
                                if (ex != null)
                                { 
                                    nRetVal = 1; 
                                    strError = "Local data dir setting not found."; 
                                    bFound = false;
                                }
                            }


                            // Skipped when the lookup threw, because the field is then still
                            // empty. An entry whose value is empty also skips this step and leaves
                            // bFound true.
                            if (!string.IsNullOrEmpty(m_strLocalDataDir))
                            {
                                try
                                {
                                    // Any failure to create it, such as
                                    // UnauthorizedAccessException, is reported below.
                                    if (!System.IO.Directory.Exists(m_strLocalDataDir))
                                    {
                                        // CreateDirectory also creates any missing parent folders
                                        // on the way.
                                        System.IO.Directory.CreateDirectory(m_strLocalDataDir);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    if(ex != null)
                                    {
                                        nRetVal = 1;
                                        strError = "Could not create local directory.";
                                        bFound = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when any of the six settings is missing or blank, or when
                            // the port is zero, negative or not a number.
                            nRetVal = 1;
                            strError = "Not all system settings were found for Zentevik SFTP.";
                            bFound = false;
                        }
                    }//foreach tables
                }
                else
                {
                    nRetVal = 1;
                    strError = "System settings not found for Zentevik SFTP.";
                }
            }
            else
            {
                // A non-zero result from the data layer lands here, and its own error text is
                // replaced by this generic message.
                nRetVal = 1;
                strError = "An error occurred while loading system settings.";
            }


            // At most one error is logged per call, using whichever message was set last.
            if (nRetVal != 0)
            {
                evt.EventMessages[(int)CLogEvent.EventMessage.nDETAIL_MESSAGE] = strError;
                evt.LogEvent(CLogEvent.EventMessage.nDETAIL_MESSAGE, EventLogEntryType.Error);
            }

            // If the data set holds no tables, no check runs and false is returned without an
            // error being logged.
            return bFound;
        }// LoadSystemSettings


        // Scan SFTP server for files located in the configured folder
        public bool GetFiles(ref CLogEvent evt, ref int nFilesToProcess)
        {
            // Set by DownloadFiles only when at least one transfer succeeds, so false means
            // nothing new was downloaded or the scan failed before any download.
            bool bFound = false;
            bool bLoaded = false;
            CDataConnection DBConn = null;
            string dbconn = string.Empty;
            bool audit = true;

            // Reset first, so an early return never leaves a count from an earlier call.
            nFilesToProcess = 0;

            try
            {
                // Database connection string 
                string strDBConnString = "DBConnString" + "_" + ConfigurationManager.AppSettings["APP_TARGET_ENV"];
                // The key is built from APP_TARGET_ENV; for example, TEST looks up
                // DBConnString_TEST. A missing entry throws, and the method returns false before
                // any connection is opened.
                dbconn = ConfigurationManager.ConnectionStrings[strDBConnString]?.ConnectionString ?? throw new ConfigurationErrorsException(strDBConnString);
                // Only the exact string "1" turns auditing on; a missing key compares as null and
                // gives false.
                audit = ConfigurationManager.AppSettings["AUDIT"] == "1" ? true : false;
            }
            catch (ConfigurationErrorsException)
            {
                evt.LogEvent(CLogEvent.EventMessage.nERROR_CONFIG_FILE, EventLogEntryType.Error);
                return false;
            }

            DBConn = new CDataConnection();
            // The connection stays open through the whole SFTP scan, because IsNewFile queries it
            // for each candidate file.
            bool bConnected = DBConn.Connect(dbconn, (long)CDataConnection.DATABASE_TYPE.ORACLE, audit);

            if (!bConnected)
            {
                evt.LogEvent(CLogEvent.EventMessage.nERROR_CONNECTING_DB, EventLogEntryType.Error);
                return false;
            }

            bLoaded = LoadSystemSettings(ref DBConn, ref evt);
            if (!bLoaded)
            {
                // Every return after a successful Connect closes the connection first.
                DBConn.Close();
                return false;
            }

            try
            {
                // WinSCP: Setup session options
                SessionOptions sessionOptions = new SessionOptions
                {
                    Protocol = Protocol.Sftp,
                    SshHostKeyFingerprint = m_strHostKey,
                    HostName = m_strHostName,
                    UserName = m_strUserName,
                    Password = m_strPwd,
                    PortNumber = m_nPort
                };

                // debugging
                evt.LogEvent(CLogEvent.EventMessage.nSEARCHING_AVAILABLE_FILES, EventLogEntryType.Information);

                // WinSCP: Get files
                using (Session session = new Session())
                {

                    // Default for files
                    TransferOptions transferOptions = new TransferOptions();
                    // Binary mode copies the XML bytes unchanged, with no line-ending conversion.
                    transferOptions.TransferMode = TransferMode.Binary;

                    // Connect
                    session.Open(sessionOptions);

                    // Starts at the remote root with an empty prefix; the count and the found flag
                    // accumulate through every level of recursion.
                    DownloadFiles(ref DBConn, session, ref transferOptions, ref nFilesToProcess, ref bFound, m_strRemoteDataDir, string.Empty);

                    // Disconnect
                    session.Close();
                }
            }
            catch (Exception)
            {
                // Any failure while connecting, listing or downloading ends the scan here. Files
                // already downloaded keep bFound and the count, so the caller may still process
                // them.
                evt.LogEvent(CLogEvent.EventMessage.nERROR_SFTP_GETFILES, EventLogEntryType.Error);
            }

            DBConn.Close();
            return bFound;
        }//GetFiles


        // Download new files from the SFTP server, including its subfolders
        private void DownloadFiles(ref CDataConnection conn, Session session, ref TransferOptions transferOptions, ref int nFilesToProcess, ref bool bFilesToProcess, string strRemoteDataDir, string strPrefix)
        {
            // A listing error throws out of every recursion level and is caught in GetFiles, which
            // stops the whole scan.
            RemoteDirectoryInfo directoryInfo = session.ListDirectory(strRemoteDataDir);

            foreach (RemoteFileInfo fileInfo in directoryInfo.Files)
            {
                // A subfolder adds its name, with spaces removed, plus "_" to the prefix. For
                // example, root/Site A gives prefix "SiteA_", and a folder B inside it gives
                // "SiteA_B_".
                if (fileInfo.IsDirectory)
                {
                    // The self and parent entries are skipped, because following them would
                    // recurse without end.
                    if(fileInfo.Name != "." && fileInfo.Name != "..")
                    {
                        // recursively download files from directory               
                        DownloadFiles(ref conn, session, ref transferOptions, ref nFilesToProcess, ref bFilesToProcess, strRemoteDataDir + "/" + fileInfo.Name, strPrefix + fileInfo.Name.Replace(" ",string.Empty) + "_");  
                    }

                }
                else
                {
                    // Download regular xml files from specific date range configured in the application
                    if (!fileInfo.IsDirectory && fileInfo.FileType == '-' && fileInfo.Name.Length >= 4 && (fileInfo.Name).Substring(fileInfo.Name.Length - 4, 4).ToLower() == ".xml" && IsTimeWindow(fileInfo.Name))
                    {
                        // check if the file has not been already transferred based on the name
                        // including the subfolder if applies
                        if (IsNewFile(strPrefix + fileInfo.Name, ref conn))
                        {
                            // download file
                            TransferOperationResult transferResult;
                            // Reached only after the name checks and the database lookup pass,
                            // since && stops at the first false test. The local name carries the
                            // prefix, so same-named files from different subfolders get different
                            // names. Passing false for remove leaves the remote file in place.
                            transferResult = session.GetFiles(strRemoteDataDir + "/" + fileInfo.Name, m_strLocalDataDir + strPrefix + fileInfo.Name, false, transferOptions);


                            // A failed transfer adds nothing to the count and does not set the
                            // flag.
                            if (transferResult.IsSuccess)
                            {
                                // count of downloaded files successful
                                nFilesToProcess = nFilesToProcess + transferResult.Transfers.Count;
                                // GetFiles returns this flag, not the count.
                                bFilesToProcess = true;
                            }
                        }
                    }
                }

            }// directoryInfo
        }// DownloadFiles

        // Verify if the generation date is within the configured date range
        private bool IsTimeWindow(string strFileName)
        {
            bool bDayFound = false;
            // Accepts a name containing "-", a yyyyMMdd date and ".xml" for today or any of the
            // ten days before, eleven dates in all, by the local clock. A name ending in -<date
            // twelve days ago>.xml matches none of the patterns and is skipped.
            DateTime primeDay = DateTime.Now;
            DateTime secondDay = DateTime.Now.AddDays(-1);
            DateTime thirdDay = DateTime.Now.AddDays(-2);
            DateTime fourthDay = DateTime.Now.AddDays(-3);
            DateTime fifthDay = DateTime.Now.AddDays(-4);
            DateTime sixthDay = DateTime.Now.AddDays(-5);
            DateTime seventhDay = DateTime.Now.AddDays(-6);
            DateTime eighthDay = DateTime.Now.AddDays(-7);
            DateTime ninthDay = DateTime.Now.AddDays(-8);
            DateTime tenthDay = DateTime.Now.AddDays(-9);
            DateTime eleventhDay = DateTime.Now.AddDays(-10);

            // Contains rather than EndsWith is used, so the pattern may appear anywhere in the
            // name; the caller has already required the .xml ending.
            if (strFileName.Contains("-" + primeDay.ToString("yyyyMMdd") + ".xml") || 
                strFileName.Contains("-" + secondDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + thirdDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + fourthDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + fifthDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + sixthDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + seventhDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + eighthDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + ninthDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + tenthDay.ToString("yyyyMMdd") + ".xml") ||
                strFileName.Contains("-" + eleventhDay.ToString("yyyyMMdd") + ".xml") ) 
            {
                bDayFound = true;
            }

            return bDayFound;
        }//IsTimeWindow


        // Verify the file does not exist already in the status log table
        private bool IsNewFile(string strFileName, ref CDataConnection conn)
        {
            bool bIsNewFile = false;
            long nExists = 0;
            long nRetVal = 0;
            string strError = string.Empty;
            CDataParameterList par = new CDataParameterList();
            par.AddInputParameter("pi_nVendorID", 1L);
            par.AddInputParameter("pi_vDataName", strFileName);
            par.AddOutputParameter("po_nExists", nExists);

            // The name checked includes the subfolder prefix, so it is the same as the local file
            // name.
            conn.ExecuteOracleSP("PCK_XFER.ExistsDataFile", par, out nRetVal, out strError);

            // If the procedure fails, bIsNewFile stays false and the file is skipped on this tick.
            if (nRetVal == 0)
            {
                CDataParameter p = par.GetItemByName("po_nExists");
                nExists = p.LongParameterValue;

                // Only an exact 0 means new; any other count means the name is already recorded.
                if (nExists == 0)
                {
                    bIsNewFile = true;
                }
                else
                {
                    bIsNewFile = false;
                }
            }

            return bIsNewFile;
        }// IsNewFile

    }// class

}// namespace
