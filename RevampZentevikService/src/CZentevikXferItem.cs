/*
 * Loads one patient's transfer data into an Oracle database through stored procedures in the
 * PCK_XFER package: identity fields plus profile, prescription, day and session XML. Save drives
 * the sequence. SavePatient first yields a transfer id, and sometimes a patient id. Only a
 * positive transfer id lets the profile, prescription, day and session imports run, each tagged
 * with that id, and SignalXfer runs last when a patient id came back. SaveProfile rewrites
 * PatTimeZone, which SaveDays and SaveSessions then send, so the profile must be imported before
 * them. Procedure errors are logged as warnings and never stop the run, while XML or date parsing
 * exceptions escape Save to its caller.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using DataAccess;

namespace RevampZentevikService
{
    public class CZentevikXferItem
    {
        /// <summary>
        /// Sent as pi_vExternalID to every stored procedure this class calls, next to FileName.
        /// </summary>
        string _PatID;
        string _PatIsActive;
        /// <summary>
        /// Sent to the patient, day and session procedures, but not to the profile, prescription or
        /// signal calls.
        /// </summary>
        string _PatFacilityID;
        string _PatFirstName;
        string _PatLastName;
        string _PatMiddleName;
        /// <summary>
        /// Set by the caller or by SaveProfile, then read by SaveDays and SaveSessions; it stays
        /// null if neither sets it.
        /// </summary>
        string _PatTimeZone;            //  "+00:00"

        /// <summary>
        /// Parsed by SaveProfile for &lt;attributes&gt; blocks; a null or empty value skips the
        /// profile import.
        /// </summary>
        string _ProfileXML;
        /// <summary>
        /// Parsed by SavePrescription for &lt;prescription&gt; elements holding &lt;device&gt;
        /// children.
        /// </summary>
        string _PrescriptionsXML;
        /// <summary>
        /// Parsed by SaveDays for &lt;day&gt; elements holding &lt;statistic&gt; children; Save
        /// skips SaveDays when this is null or empty.
        /// </summary>
        string _DaysXML;
        /// <summary>
        /// Parsed by SaveSessions for &lt;session&gt; elements holding &lt;settings&gt; and
        /// &lt;events&gt;; Save skips SaveSessions when this is null or empty.
        /// </summary>
        string _SessionsXML;
        /// <summary>
        /// Sent as pi_vFileName to every stored procedure call.
        /// </summary>
        string _FileName;

        public string PatID
        {
            get { return _PatID; }
            set { _PatID = value; }
        }

        public string PatIsActive
        {
            get { return _PatIsActive; }
            set { _PatIsActive = value; }
        }

        public string PatFacilityID
        {
            get { return _PatFacilityID; }
            set { _PatFacilityID = value; }
        }
        public string PatFirstName
        {
            get { return _PatFirstName; }
            set { _PatFirstName = value; }
        }
        public string PatLastName
        {
            get { return _PatLastName; }
            set { _PatLastName = value; }
        }

        public string PatMiddleName
        {
            get { return _PatMiddleName; }
            set { _PatMiddleName = value; }
        }

        /// <summary>
        /// SaveProfile overwrites this during Save, so a value set before Save is kept only when no
        /// profile block sets a new one.
        /// </summary>
        public string PatTimeZone
        {
            get { return _PatTimeZone; }
            set { _PatTimeZone = value; }
        }

        public string ProfileXML
        {
            get { return _ProfileXML; }
            set { _ProfileXML = value; }
        }
        public string PrescriptionsXML
        {
            get { return _PrescriptionsXML; }
            set { _PrescriptionsXML = value; }
        }
        public string DaysXML
        {
            get { return _DaysXML; }
            set { _DaysXML = value; }
        }
        public string SessionsXML
        {
            get { return _SessionsXML; }
            set { _SessionsXML = value; }
        }
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        /// <summary>
        /// Runs every import for this item over the caller's open connection, in a fixed order.
        /// Only the transfer id decides whether anything past the patient row runs; the results of
        /// the other helpers don't change the return value.
        /// </summary>
        public bool Save(ref CDataConnection conn)
        {
            // Stays empty unless the patient procedure returns a non-null PATIENTID, and its being
            // non-empty is what triggers SignalXfer below.
            string strPatientID = string.Empty;

            // import patient
            long lXferID = this.SavePatient(  ref conn, ref strPatientID);
            // SavePatient leaves -1 on a procedure error or when no row carries XFERID, and a
            // returned 0 is treated the same, so neither case imports any child data.
            if (lXferID > 0)
            {
                // import profile
                bool bProfile = this.SaveProfile(ref conn, lXferID);
                // import prescriptions
                bool bPrescription = this.SavePrescription(ref conn,lXferID);
                // import days
                bool bDays = false;
                // SaveDays checks for empty input itself too, so this test only avoids the call.
                if (!string.IsNullOrEmpty(this.DaysXML))
                {
                    bDays = this.SaveDays(ref conn, lXferID);
                }
                // import events
                bool bSessions = false;
                // Sessions run after the profile import, so they see the PatTimeZone that
                // SaveProfile just set.
                if (!string.IsNullOrEmpty(this.SessionsXML))
                {
                    bSessions = this.SaveSessions(ref conn, lXferID);
                }
                // if patient is added for the first time, then need to take one extra step to create a prescription
                if (!string.IsNullOrEmpty(strPatientID))
                {
                    // Runs last, after every profile, prescription, day and session call for this
                    // transfer has been issued to the database.
                    this.SignalXfer(ref conn, lXferID, strPatientID);
                }
            }
            // Returns true no matter what the helpers report; only an exception from XML or date
            // parsing ends Save early, and that goes to the caller.
            return true;
        }


        // return the transaction id
        private long SavePatient( ref CDataConnection conn, ref string strPatientID)
        {
            // Filled by GetOracleDataSet; a non-zero value means the procedure failed and no
            // result set is read.
            long lErrorCode = 0;
            string strErrorMessage = string.Empty;
            // -1 is the failure value that Save checks with "> 0"; it is returned unchanged when
            // no row supplies XFERID.
            long lXferID = -1;

            CDataParameterList oParamList = new CDataParameterList();
            oParamList.AddInputParameter("pi_vFileName", FileName);
            oParamList.AddInputParameter("pi_vExternalID", PatID);
            oParamList.AddInputParameter("pi_vFirstName", PatFirstName);
            oParamList.AddInputParameter("pi_vLastName", PatLastName);
            oParamList.AddInputParameter("pi_vMiddleName", PatMiddleName);
            oParamList.AddInputParameter("pi_vFacilityID", PatFacilityID);
            CDataSet oRetSet = new CDataSet();
            // Errors come back through the out parameters rather than as exceptions, so the code
            // tests lErrorCode instead of using try/catch.
            DataSet oResultSet = oRetSet.GetOracleDataSet(conn, "PCK_XFER.ImportZentevikPatientRS", oParamList, out lErrorCode, out strErrorMessage);
            if (lErrorCode == 0)
            {
                if (oResultSet != null)
                {

                    // Every row of every returned table is scanned, so when several rows carry the
                    // columns the last non-null XFERID and PATIENTID win.
                    foreach (DataTable oTable in oResultSet.Tables)
                    {
                        foreach (DataRow oData in oTable.Rows)
                        {
                            if (!oData.IsNull("XFERID"))
                            {
                                // Goes through the string form, so a value that isn't an integer
                                // makes Convert.ToInt64 throw a FormatException, which escapes
                                // Save.
                                lXferID = Convert.ToInt64(oData["XFERID"].ToString());
                            }
                            // A null PATIENTID leaves strPatientID as it was, empty by default, so
                            // SignalXfer does not run.
                            if (!oData.IsNull("PATIENTID"))
                            {
                                strPatientID = oData["PATIENTID"].ToString();
                            }
                        }
                    }
                }
            }
            else
            {
                // A failed procedure is logged as a warning and the method returns -1, which makes
                // Save skip every other import.
                CLogEvent oLogEvent = new CLogEvent();
                oLogEvent.LogEvent(strErrorMessage, System.Diagnostics.EventLogEntryType.Warning);
            }

            return lXferID;
        }

        /// <summary>
        /// Reads each &lt;attributes&gt; block, picks out "Setup Date" and "Start of Day", derives
        /// the time zone and calls ImportZentevikProfile once per block. Returns false only when
        /// there is no profile XML.
        /// </summary>
        private bool SaveProfile(ref CDataConnection conn, long lXferID)
        {
            // Prohibiting DTDs makes the reader throw on any DOCTYPE, and a null resolver stops it
            // loading external resources; every reader in this class uses the same settings.
            XmlReaderSettings eReaderSettings = new XmlReaderSettings();
            eReaderSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
            eReaderSettings.XmlResolver = null;

            // Returns before any reader is created, because XmlReader throws on input with no root
            // element.
            if (string.IsNullOrEmpty(this.ProfileXML))
            {
                return false;
            }

            using (XmlReader pXML = System.Xml.XmlReader.Create(new StringReader(this.ProfileXML), eReaderSettings))
            {
                // ReadOuterXml already moves the reader past a matched element, so Read is called
                // only in the else branch; calling both would skip the node after each block.
                while (!pXML.EOF)
                {
                    // The name is lowered, so <Attributes> and <ATTRIBUTES> both match, and the
                    // test is made at any depth in the document.
                    if ((pXML.NodeType == System.Xml.XmlNodeType.Element) && (pXML.Name.ToLower() == "attributes"))
                    {
                        // Reset for each block, so a block without one of the two attributes sends
                        // an empty string and does not reuse the previous block's value.
                        string strSetupDate = "", strStartOfDay = "";
                        // Takes the whole block, tags included, as one string and moves the outer
                        // reader past it, so the inner reader below sees a document with a single
                        // root.
                        string strAttrXML = pXML.ReadOuterXml();

                        using (XmlReader pInnerXML = System.Xml.XmlReader.Create(new StringReader(strAttrXML), eReaderSettings))
                        {
                            while (!pInnerXML.EOF)
                            {
                                // Unlike the block name, attribute values are compared below
                                // without lowering, so "setup date" would not match.
                                if ((pInnerXML.NodeType == System.Xml.XmlNodeType.Element) && (pInnerXML.Name.ToLower() == "attribute"))
                                {
                                    // GetAttribute is case-sensitive, and a missing Name gives
                                    // null, which matches neither branch and is ignored.
                                    string strName = pInnerXML.GetAttribute("Name");
                                    // ReadInnerXml returns the content as markup and moves the
                                    // reader past the element, so this loop needs no extra Read
                                    // after a match.
                                    string strValue = pInnerXML.ReadInnerXml();

                                    // When a block holds the same name twice, the later value
                                    // overwrites the earlier one.
                                    if (strName == "Setup Date")
                                    {
                                        strSetupDate = strValue;
                                    }
                                    else if (strName == "Start of Day")
                                    {
                                        strStartOfDay = strValue;
                                    }
                                    else
                                    {
                                        //ignore
                                    }
                                }
                                else
                                {
                                    // Without this Read the loop would never leave a non-element
                                    // node and would spin forever.
                                    pInnerXML.Read();  // advance reader if not an element
                                }
                            }
                            pInnerXML.Close();
                        }

                        // set the profile, time zone now
                        if (string.IsNullOrEmpty(strStartOfDay))
                        {
                            // A block with no Start of Day sets the zone to UTC.
                            this.PatTimeZone = "+00:00";
                        }
                        else if (strStartOfDay.Length == 14)
                        {
                            // Substring(8, 6) of a 14-character value is its last six characters;
                            // a value ending in "-08:00" gives "-08:00". Values of any other
                            // non-zero length leave PatTimeZone as it was.
                            this.PatTimeZone = strStartOfDay.Substring(8, 6);
                        }

                        // One procedure call is made per <attributes> block, so with several
                        // blocks the last block's time zone is the one later used for days and
                        // sessions.
                        CDataParameterList pParameters = new CDataParameterList();
                        pParameters.AddInputParameter("pi_vFileName", this.FileName);
                        pParameters.AddInputParameter("pi_vExternalID", this.PatID);
                        pParameters.AddInputParameter("pi_nXferID", lXferID);
                        pParameters.AddInputParameter("pi_vSetupDate", strSetupDate);
                        pParameters.AddInputParameter("pi_vStartOfDay", strStartOfDay);
                        long lErrorCode = 0;
                        string strErrorMessage = "";
                        // Errors are returned through the out parameters; a failure is logged and
                        // the next block is still processed.
                        conn.ExecuteOracleSP("PCK_XFER.ImportZentevikProfile", pParameters, out lErrorCode, out strErrorMessage);
                        if (lErrorCode!=0)
                        {
                            CLogEvent oLogEvent = new CLogEvent();
                            oLogEvent.LogEvent(strErrorMessage, System.Diagnostics.EventLogEntryType.Warning);
                        }
                    }
                    else
                    {
                        // Skips nodes that are not <attributes> elements, including wrapper
                        // elements, so blocks nested at any depth are reached.
                        pXML.Read(); // advance reader if not an element
                    }
                }
                pXML.Close();
            }
            // Returns true even when some profile calls failed; the failures appear only in the
            // event log.
            return true;
		}

        /// <summary>
        /// For each &lt;prescription&gt;, every &lt;device&gt; child becomes one
        /// ImportZentevikPrescription call carrying its settings. Returns false when a call fails,
        /// and true otherwise, including when there is no XML.
        /// </summary>
        private bool SavePrescription(ref CDataConnection conn, long lXferID)
        {
            
            // Cleared by any failed prescription call, but the remaining devices are still
            // imported.
            bool bRetVal = true;
            XmlReaderSettings eReaderSettings = new XmlReaderSettings();
            eReaderSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
            eReaderSettings.XmlResolver = null;

            // Empty input counts as success here, unlike the profile, day and session imports,
            // which return false.
            if (string.IsNullOrEmpty(this.PrescriptionsXML))
            {
                return bRetVal;
            }

            using (XmlReader pXML = System.Xml.XmlReader.Create(new StringReader(this.PrescriptionsXML), eReaderSettings))
            {
                while (!pXML.EOF)
                {
                    // Matched case-insensitively at any depth; each prescription is then reparsed
                    // by itself.
                    if ((pXML.NodeType == System.Xml.XmlNodeType.Element) && (pXML.Name.ToLower() == "prescription"))
                    {
                        // Moves the outer reader past the prescription, which is why the outer
                        // loop reads again only in its else branch.
                        string strPrescrip = pXML.ReadOuterXml();
                        using (XmlReader pDeviceXml = System.Xml.XmlReader.Create(new StringReader(strPrescrip), eReaderSettings))
                        {
                            while (!pDeviceXml.EOF)
                            {
                                // Every <device> inside the prescription, at any depth, produces
                                // its own procedure call.
                                if ((pDeviceXml.NodeType == System.Xml.XmlNodeType.Element) && (pDeviceXml.Name.ToLower() == "device"))
                                {
                                    // The attribute must be read before ReadInnerXml below moves
                                    // the reader off the device element.
                                    string strDate = pDeviceXml.GetAttribute("Issued");
                                    // A missing Issued attribute makes DateTime.Parse throw and
                                    // ends Save for this item. With RoundtripKind an offset such
                                    // as "-08:00" is converted to the server's local time, "Z"
                                    // gives a UTC value and no designator gives an unspecified
                                    // kind.
                                    DateTime dtDate = DateTime.Parse(strDate, null, System.Globalization.DateTimeStyles.RoundtripKind);        // yyyy-mm-ddThh:mm:ss.foooooo+|-hh:mm
                                    // Reset for each device, so a setting that is missing goes to
                                    // the database as an empty string and is not carried over from
                                    // the previous device.
                                    string strModel = string.Empty, strSerial = string.Empty,
                                         strTherapyMode = string.Empty, strModem = string.Empty, strHumidifer = string.Empty,
                                         strMinCPAPPres = string.Empty, strMaxCPAPPres = string.Empty;

                                    // Only the device's content, without its own tag, is reparsed
                                    // to look for <setting> elements.
                                    string strDevXML = pDeviceXml.ReadInnerXml();
                                    using (XmlReader pSettings = System.Xml.XmlReader.Create(new StringReader(strDevXML), eReaderSettings))
                                    {
                                        while (!pSettings.EOF)
                                        {
                                            if ((pSettings.NodeType == System.Xml.XmlNodeType.Element) && (pSettings.Name.ToLower() == "setting"))
                                            {
                                                // Lowering makes the name match case-insensitive; a
                                                // setting with no Name attribute makes ToLower throw
                                                // a NullReferenceException, which escapes Save.
                                                string strName = pSettings.GetAttribute("Name").ToLower();
                                                string strValue = pSettings.ReadInnerXml();

                                                // The names are distinct, so at most one of these
                                                // tests matches; a repeated name overwrites the
                                                // earlier value.
                                                if (strName == "model")
                                                {
                                                    strModel = strValue;
                                                }
                                                if (strName == "serial")
                                                {
                                                    strSerial = strValue;
                                                }
                                                if (strName == "therapy mode")
                                                {
                                                    strTherapyMode = strValue;
                                                }
                                                if (strName == "use modem")
                                                {
                                                    strModem = strValue;
                                                }
                                                // "humidifer setting" must match the incoming
                                                // attribute exactly, after lowering.
                                                if (strName == "humidifer setting")
                                                {
                                                    strHumidifer = strValue;
                                                }
                                                if (strName == "minimum cpap pressure")
                                                {
                                                    strMinCPAPPres = strValue;
                                                }
                                                if (strName == "maximum cpap pressure")
                                                {
                                                    strMaxCPAPPres = strValue;
                                                }


                                            }
                                            else
                                            {
                                                // Needed because only a matched <setting> is
                                                // consumed by ReadInnerXml.
                                                pSettings.Read();  // advance reader if not an element
                                            }
                                        }
                                        pSettings.Close();
                                    }

                                                                   
                                    // One call per device, so a prescription with two devices
                                    // yields two rows carrying the same FileName, PatID and
                                    // transfer id.
                                    CDataParameterList pParameters = new CDataParameterList();
                                    pParameters.AddInputParameter("pi_vFileName", this.FileName);
                                    pParameters.AddInputParameter("pi_vExternalID", this.PatID);
                                    pParameters.AddInputParameter("pi_nXferID", lXferID);
                                    pParameters.AddInputParameter("pi_dtDeviceIssuedDate", dtDate);
                                    pParameters.AddInputParameter("pi_vModel", strModel);
                                    pParameters.AddInputParameter("pi_vSerial", strSerial);
                                    pParameters.AddInputParameter("pi_vTherapyMode", strTherapyMode);
                                    pParameters.AddInputParameter("pi_vUseModem", strModem);
                                    pParameters.AddInputParameter("pi_vHumidifer", strHumidifer);
                                    pParameters.AddInputParameter("pi_vMinCPAPPressure", strMinCPAPPres);
                                    pParameters.AddInputParameter("pi_vMaxCPAPPressure", strMaxCPAPPres);
                                    long lErrorCode = 0;
                                    string strErrorMessage = "";
                                    // Errors are returned through the out parameters rather than
                                    // thrown.
                                    conn.ExecuteOracleSP("PCK_XFER.ImportZentevikPrescription", pParameters, out lErrorCode, out strErrorMessage);
                                    if (lErrorCode != 0)
                                    {
                                        // Only this import reports failed procedure calls in its
                                        // return value; Save still ignores that value.
                                        bRetVal = false;
                                        CLogEvent oLogEvent = new CLogEvent();
                                        oLogEvent.LogEvent(strErrorMessage, System.Diagnostics.EventLogEntryType.Warning);
                                    }
                                }
                                else
                                {
                                    // Needed because ReadOuterXml-free branches must advance the
                                    // reader by hand.
                                    pDeviceXml.Read(); // advance reader if not an element
                                }
                            }
                            pDeviceXml.Close();
                        }
                    }
                    else
                    {
                        pXML.Read(); // advance reader if not an element
                    }
                }
                pXML.Close();
            }
            // False when at least one device call failed, otherwise true.
            return bRetVal;
        }

        /// <summary>
        /// For each &lt;session&gt;, reads its therapy mode from &lt;settings&gt; and writes one
        /// ImportZentevikSession row per &lt;event&gt;, all sharing that mode. Returns false only
        /// when there is no sessions XML.
        /// </summary>
        private bool SaveSessions(ref CDataConnection conn, long lXferID)
        {
            XmlReaderSettings eReaderSettings = new XmlReaderSettings();
            eReaderSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
            eReaderSettings.XmlResolver = null;

            // Returns before any reader is created, because XmlReader throws on an empty string.
            if (string.IsNullOrEmpty(this.SessionsXML))
            {
                return false;
            }

            using (XmlReader pSessions = System.Xml.XmlReader.Create(new StringReader(this.SessionsXML), eReaderSettings))
            {
                while (!pSessions.EOF)
                {
                    // Matched case-insensitively at any depth; each session is then reparsed by
                    // itself.
                    if (( pSessions.NodeType == System.Xml.XmlNodeType.Element ) &&
                        ( pSessions.Name.ToLower() == "session"))
                    {
                        // Moves the outer reader past the session, so the outer loop reads again
                        // only in its else branch.
                        string strSessionDTL = pSessions.ReadOuterXml();
                        // Stay empty when the session lacks either element, and the two loops
                        // below then read nothing.
                        string strSettingsXML = string.Empty, strEventsXML = string.Empty;
                        using (XmlReader pSessionDTL = System.Xml.XmlReader.Create(new StringReader(strSessionDTL), eReaderSettings))
                        {
                            while (!pSessionDTL.EOF)
                            {
                                // Other elements are entered with Read, so <settings> and <events>
                                // are found at any depth; if either appears twice, the later one
                                // wins.
                                if (pSessionDTL.NodeType == System.Xml.XmlNodeType.Element)
                                {
                                    if (pSessionDTL.Name.ToLower() == "settings")
                                    {
                                        // Taken with its tags, so it can be reparsed below as a
                                        // document with a single root.
                                        strSettingsXML = pSessionDTL.ReadOuterXml();
                                    }
                                    else if (pSessionDTL.Name.ToLower() == "events")
                                    {
                                        strEventsXML = pSessionDTL.ReadOuterXml();
                                    }
                                    else
                                    {
                                        // Entering an unmatched element lets the loop reach
                                        // settings or events nested inside it.
                                        pSessionDTL.Read(); // advance reader if not an element
                                    }
                                }
                                else
                                {
                                    pSessionDTL.Read(); // advance reader if not an element
                                }
                            }
                            pSessionDTL.Close();
                        }

                        // find the therapy mode of the device that belong to this session
                        string strTherapyMode = "";
                        // A session without <settings> keeps an empty therapy mode; an empty
                        // string is not read, as XmlReader throws on input with no root element.
                        using (XmlReader pSettingsDTL = System.Xml.XmlReader.Create(new StringReader(strSettingsXML), eReaderSettings))
                        {
                            while (strSettingsXML.Length > 0 && !pSettingsDTL.EOF)
                            {
                                if (( pSettingsDTL.NodeType == System.Xml.XmlNodeType.Element ) &&
                                    ( pSettingsDTL.Name.ToLower() == "setting" ))
                                {
                                    // A setting with no Name attribute makes ToLower throw, which
                                    // escapes Save.
                                    string strName = pSettingsDTL.GetAttribute("Name").ToLower();
                                    string strValue = pSettingsDTL.ReadInnerXml();
                                    // Only this setting is used; when it appears more than once,
                                    // the last value wins.
                                    if (strName == "device therapy mode")
                                    {
                                        strTherapyMode = strValue;
                                    }
                                }
                                else
                                {
                                    pSettingsDTL.Read(); // advance reader if not an element
                                }
                            }
                            pSettingsDTL.Close();
                        }

                        using (XmlReader pEvtDTL = System.Xml.XmlReader.Create(new StringReader(strEventsXML), eReaderSettings))
                        {
                            // This loop uses Read() as its driver and never calls ReadOuterXml, so
                            // every node is visited in order and no extra Read is needed. A session
                            // without <events> has none to read.
                            while (strEventsXML.Length > 0 && pEvtDTL.Read( ))
                            {
                                // Every <event> inside <events>, at any depth, becomes one
                                // procedure call.
                                if ((pEvtDTL.NodeType == System.Xml.XmlNodeType.Element) && (pEvtDTL.Name.ToLower() == "event"))
                                {
                                    // A missing Name gives null, which is passed to the procedure
                                    // unchanged.
                                    string strName = pEvtDTL.GetAttribute("Name");
                                    string strEndDate = pEvtDTL.GetAttribute("End");
                                    // A missing End or Start attribute makes DateTime.Parse throw
                                    // and ends Save for the item; offsets are converted to server
                                    // local time by RoundtripKind.
                                    DateTime dtEnd = DateTime.Parse(strEndDate, null, System.Globalization.DateTimeStyles.RoundtripKind);       // yyyy-mm-ddThh:mm:ss.foooooo+|-hh:mm
                                    string strStartDate = pEvtDTL.GetAttribute("Start");
                                    DateTime dtStart = DateTime.Parse(strStartDate, null, System.Globalization.DateTimeStyles.RoundtripKind);   // yyyy-mm-ddThh:mm:ss.foooooo+|-hh:mm

                                    // All events of a session share one therapy mode, and every
                                    // event carries the PatTimeZone set by SaveProfile.
                                    CDataParameterList pParameters = new CDataParameterList();
                                    pParameters.AddInputParameter("pi_vFileName", this.FileName);
                                    pParameters.AddInputParameter("pi_vExternalID", this.PatID);
                                    pParameters.AddInputParameter("pi_nXferID", lXferID);
                                    pParameters.AddInputParameter("pi_vPatFacilityID", PatFacilityID);
                                    pParameters.AddInputParameter("pi_vDeviceTherapyMode", strTherapyMode);
                                    pParameters.AddInputParameter("pi_vEventName", strName);
                                    pParameters.AddInputParameter("pi_vPatTimeZone", this.PatTimeZone);
                                    pParameters.AddInputParameter("pi_dtEventStart", dtStart);
                                    pParameters.AddInputParameter("pi_dtEventEnd", dtEnd);
                                    long lErrorCode = 0;
                                    string strErrorMessage = "";
                                    // A failed event is logged and the loop moves on to the next
                                    // event.
                                    conn.ExecuteOracleSP("PCK_XFER.ImportZentevikSession", pParameters, out lErrorCode, out strErrorMessage);
                                    if (lErrorCode != 0)
                                    {
                                        CLogEvent oLogEvent = new CLogEvent();
                                        oLogEvent.LogEvent(strErrorMessage, System.Diagnostics.EventLogEntryType.Warning);
                                    }
                                }
                            }
                            pEvtDTL.Close();
                        }
                    }
                    else
                    {
                        // Skips nodes that are not <session> elements, so sessions nested at any
                        // depth are reached.
                        pSessions.Read(); // advance reader if not an element
                    }
                }
                pSessions.Close();
            }
            // Returns true even when some session calls failed; failures appear only in the event
            // log.
            return true;
		}
		


        /// <summary>
        /// Each &lt;day&gt; becomes one ImportZentevikDay call with its date range, time zone and
        /// any of the listed statistics. Statistics not sent in the XML go through as empty
        /// strings. Returns false only when there is no days XML.
        /// </summary>
        private bool SaveDays(ref CDataConnection conn, long lXferID)
        {
            XmlReaderSettings eReaderSettings = new XmlReaderSettings();
            eReaderSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
            eReaderSettings.XmlResolver = null;

            // Returns before any reader is created, because XmlReader throws on an empty string.
            if (string.IsNullOrEmpty(this.DaysXML))
            {
                return false;
            }

            using (XmlReader pXML = System.Xml.XmlReader.Create(new StringReader(this.DaysXML), eReaderSettings))
            {
                while (!pXML.EOF)
                {
                    // Matched case-insensitively at any depth; every day produces exactly one
                    // procedure call.
                    if ((pXML.NodeType == System.Xml.XmlNodeType.Element) && (pXML.Name.ToLower() == "day"))
                    {
                        // <day Start="2015-01-14T06:00:00.0000000-08:00" End="2015-01-15T06:00:00.0000000-08:00" IsActive="1">
                        string strDayStart = pXML.GetAttribute("Start");
                        // Parsing "2015-01-14T06:00:00.0000000-08:00" with RoundtripKind gives
                        // 14:00 UTC, shown in the server's local time; a missing Start or End
                        // throws and ends Save for the item.
                        DateTime dtDayStart = DateTime.Parse(strDayStart, null, System.Globalization.DateTimeStyles.RoundtripKind);  // yyyy-mm-ddThh:mm:ss.foooooo+|-hh:mm
                        string strDayEnd = pXML.GetAttribute("End");
                        DateTime dtDayEnd = DateTime.Parse(strDayEnd, null, System.Globalization.DateTimeStyles.RoundtripKind);      // yyyy-mm-ddThh:mm:ss.foooooo+|-hh:mm
                        // is day active
                        string strDayActive = pXML.GetAttribute("IsActive");
                        // Reset for each day, so any statistic the XML leaves out is sent as an
                        // empty string and is not carried over from the previous day.
                        string strTotalConnTime = "", strTotalBlowerTime = "", strApneaHypoIdx = "", strApneaIdx = "", strHypopneaIndx = "",
                               strObstrucARIndx = "" ,strClearAirwApneaIdx = "", strFlowLimitIdx = "", strVibratorySnoreIdx ="", strRERAIdx = "",
                               strPeriodBreathPct = "", strAverLeak = "", strMaximumLeak = "", str90PctLeak = "",  
                               strTotalLargeLeakDuration = "", strAverCPAPPressure = "", strMaxCPAPPressure = "", 
                               strMinCPAPPressure = "", str90PctCPAPPressure = "", strTotClassicHumiTime = "", 
                               strTotSystemOneHumidTime = "", strTotHeatedTubeHumidTime = "", strTotPassOverHumidTime = "", 
                               strTotDisconnectedHumidTime = "", strTotErrorHumidTime = "", strAverHumidifSetting = "",
                               strAmbientTemp = "", strAmbientHumidity = "";

                        // ReadInnerXml moves the reader past the day, which is why Start, End and
                        // IsActive are read before it; only the content, without the day tag, is
                        // reparsed.
                        string strDayXML = pXML.ReadInnerXml();
                        using (XmlReader pStat = System.Xml.XmlReader.Create(new StringReader(strDayXML), eReaderSettings))
                        {
                            while (!pStat.EOF)
                            {
                                // The element name is lowered, but the statistic names below are
                                // compared exactly and are case-sensitive.
                                if ((pStat.NodeType == System.Xml.XmlNodeType.Element) && (pStat.Name.ToLower() == "statistic"))
                                {
                                    // A missing Name gives null, which falls through to the ignore
                                    // branch.
                                    string strName = pStat.GetAttribute("Name");
                                    string strValue = pStat.ReadInnerXml();

                                    // Exact, case-sensitive match against fixed labels; an unknown
                                    // name is ignored and a repeated name overwrites the earlier
                                    // value.
                                    if (strName == "Total Connected Time")
                                    {
                                        strTotalConnTime = strValue;
                                    }
                                    else if (strName == "Total Blower Time")
                                    {
                                        strTotalBlowerTime = strValue;
                                    }
                                    else if (strName == "Apnea/Hypopnea Index")
                                    {
                                        strApneaHypoIdx = strValue;
                                    }
                                    else if (strName == "Apnea Index")
                                    {
                                        strApneaIdx = strValue;
                                    }
                                    else if (strName == "Hypopnea Index")
                                    {
                                        strHypopneaIndx = strValue;
                                    }
                                    else if (strName == "Obstructed Airway Apnea Index")
                                    {
                                        strObstrucARIndx = strValue;
                                    }
                                    else if (strName == "Clear Airway Apnea Index")
                                    {
                                        strClearAirwApneaIdx = strValue;
                                    }
                                    else if (strName == "Flow Limitation Index")
                                    {
                                        strFlowLimitIdx = strValue;
                                    }
                                    else if (strName == "Vibratory Snore Index")
                                    {
                                        strVibratorySnoreIdx = strValue;
                                    }
                                    else if (strName == "RERA Index")
                                    {
                                        strRERAIdx = strValue;
                                    }
                                    else if (strName == "% Periodic Breathing")
                                    {
                                        strPeriodBreathPct = strValue;
                                    }
                                    else if (strName == "Average Leak")
                                    {
                                        strAverLeak = strValue;
                                    }
                                    else if (strName == "Maximum Leak")
                                    {
                                        strMaximumLeak = strValue;
                                    }
                                    else if (strName == "90% Leak")
                                    {
                                        str90PctLeak = strValue;
                                    }
                                    else if (strName == "Total Large Leak Duration")
                                    {
                                        strTotalLargeLeakDuration = strValue;
                                    }
                                    else if (strName == "Average CPAP Pressure")
                                    {
                                        strAverCPAPPressure = strValue;
                                    }
                                    else if (strName == "Maximum CPAP Pressure")
                                    {
                                        strMaxCPAPPressure = strValue;
                                    }
                                    else if (strName == "Minimum CPAP Pressure")
                                    {
                                        strMinCPAPPressure = strValue;
                                    }
                                    else if (strName == "90% CPAP Pressure")
                                    {
                                        str90PctCPAPPressure = strValue;
                                    }
                                    else if (strName == "Total Classic Humidification Time")
                                    {
                                        strTotClassicHumiTime = strValue;
                                    }
                                    else if (strName == "Total System One Humidification Time")
                                    {
                                        strTotSystemOneHumidTime = strValue;
                                    }
                                    else if (strName == "Total Heated Tube Humidification Time")
                                    {
                                        strTotHeatedTubeHumidTime = strValue;
                                    }
                                    else if (strName == "Total Pass Over Humidification Time")
                                    {
                                        strTotPassOverHumidTime = strValue;
                                    }
                                    else if (strName == "Total Disconnected Humidification Time")
                                    {
                                        strTotDisconnectedHumidTime = strValue;
                                    }
                                    else if (strName == "Total Error Humidification Time")
                                    {
                                        strTotErrorHumidTime = strValue;
                                    }
                                    else if (strName == "Average Humidifier Setting")
                                    {
                                        strAverHumidifSetting = strValue;
                                    }
                                    else if (strName == "Average Ambient Temperature")
                                    {
                                        strAmbientTemp = strValue;
                                    }
                                    else if (strName == "Average Ambient Humidity")
                                    {
                                        strAmbientHumidity = strValue;
                                    }
                                    else
                                    {
                                        //ignore
                                    }
                                }
                                else
                                {
                                    // Needed because only a matched <statistic> is consumed by
                                    // ReadInnerXml.
                                    pStat.Read();  // advance reader if not an element
                                }
                            }
                            pStat.Close();
                        }

                        // Values are passed as the raw strings from the XML; no number parsing is
                        // done here.
                        CDataParameterList pParameters = new CDataParameterList();
                        pParameters.AddInputParameter("pi_vFileName", this.FileName);
                        pParameters.AddInputParameter("pi_vExternalID", this.PatID);
                        pParameters.AddInputParameter("pi_nXferID", lXferID);
                        pParameters.AddInputParameter("pi_vPatFacilityID", PatFacilityID);
                        // Taken from the profile import that ran earlier in Save; it is null if
                        // neither the caller nor a profile block set it.
                        pParameters.AddInputParameter("pi_vPatTimeZone", PatTimeZone);
                        pParameters.AddInputParameter("pi_dtDayStart", dtDayStart);
                        pParameters.AddInputParameter("pi_dtDayEnd", dtDayEnd);
                        pParameters.AddInputParameter("pi_vTotalConnTime", strTotalConnTime);
                        pParameters.AddInputParameter("pi_vTotalBlowerTime", strTotalBlowerTime);
                        pParameters.AddInputParameter("pi_vApneaHypoIndex", strApneaHypoIdx);
                        pParameters.AddInputParameter("pi_vApneaIdx", strApneaIdx);
                        pParameters.AddInputParameter("pi_vHypopneaIndx", strHypopneaIndx);
                        pParameters.AddInputParameter("pi_vObstrAirApneaIdx", strObstrucARIndx);
                        pParameters.AddInputParameter("pi_vClearAirwApneaIdx", strClearAirwApneaIdx);
                        pParameters.AddInputParameter("pi_vFlowLimitIdx", strFlowLimitIdx);
                        pParameters.AddInputParameter("pi_vVibratorySnoreIdx", strVibratorySnoreIdx);
                        pParameters.AddInputParameter("pi_vRERAIdx", strRERAIdx);
                        pParameters.AddInputParameter("pi_vPctPeriodBreath", strPeriodBreathPct);
                        pParameters.AddInputParameter("pi_vAverageLeak", strAverLeak);
                        pParameters.AddInputParameter("pi_vMaximumLeak", strMaximumLeak);
                        pParameters.AddInputParameter("pi_v90PctLeak", str90PctLeak);
                        pParameters.AddInputParameter("pi_vTotalLargeLeakDuration", strTotalLargeLeakDuration);
                        pParameters.AddInputParameter("pi_vAvgCPAPPressure", strAverCPAPPressure);
                        pParameters.AddInputParameter("pi_vMaxCPAPPressure", strMaxCPAPPressure);
                        pParameters.AddInputParameter("pi_vMinCPAPPressure", strMinCPAPPressure);
                        pParameters.AddInputParameter("pi_v90PctCPAPPressure", str90PctCPAPPressure);
                        pParameters.AddInputParameter("pi_vTotClassHumidTime", strTotClassicHumiTime);
                        pParameters.AddInputParameter("pi_vTotSystemOneHumidTime", strTotSystemOneHumidTime);
                        pParameters.AddInputParameter("pi_vTotHeatedTubeHumidTime", strTotHeatedTubeHumidTime);
                        pParameters.AddInputParameter("pi_vTotPassOverHumidTime", strTotPassOverHumidTime);
                        pParameters.AddInputParameter("pi_vTotDisconnectedHumidTime", strTotDisconnectedHumidTime);
                        pParameters.AddInputParameter("pi_vTotErrorHumidiTime", strTotErrorHumidTime);
                        pParameters.AddInputParameter("pi_vAverageHumidSetting", strAverHumidifSetting);
                        pParameters.AddInputParameter("pi_vAverageAmbientTemp", strAmbientTemp);
                        pParameters.AddInputParameter("pi_vAverageAmbientHumid", strAmbientHumidity);
                        long lErrorCode = 0;
                        string strErrorMessage = "";
                        // Errors are returned through the out parameters; a failed day is logged
                        // and the next day is processed.
                        conn.ExecuteOracleSP("PCK_XFER.ImportZentevikDay", pParameters, out lErrorCode, out strErrorMessage);
                        if (lErrorCode!=0)
                        {
                            CLogEvent oLogEvent = new CLogEvent();
                            oLogEvent.LogEvent(strErrorMessage, System.Diagnostics.EventLogEntryType.Warning);
                        }

                    }
                    else
                    {
                        // Skips nodes that are not <day> elements, so days nested at any depth are
                        // reached.
                        pXML.Read(); // advance reader if not an element
                    }
                }
                pXML.Close();
            }
            // Returns true even when some day calls failed; failures appear only in the event log.
            return true;
		}

        /// <summary>
        /// Calls XferZentevikCPAP for a newly created patient so the database can build the
        /// prescription from the data imported above. A failure is logged.
        /// </summary>
        private void SignalXfer(ref CDataConnection conn, long lXferID, string strPatientID)
        {
            // Called from Save only for a non-empty patient id, and only after every other import
            // for the transfer.
            long lErrorCode = 0;
            string strErrorMessage = string.Empty;
            CDataParameterList oParamList = new CDataParameterList();
            oParamList.AddInputParameter("pi_vFileName", FileName);
            oParamList.AddInputParameter("pi_vExternalID", PatID);
            // The transfer id and patient id link this call to the rows imported above under the
            // same transfer.
            oParamList.AddInputParameter("pi_nXferID", lXferID);
            oParamList.AddInputParameter("pi_vPatientID", strPatientID);
            conn.ExecuteOracleSP("PCK_XFER.XferZentevikCPAP", oParamList, out lErrorCode, out strErrorMessage);
            // A failure is only logged; Save still returns true.
            if (lErrorCode != 0)
            {
                CLogEvent oLogEvent = new CLogEvent();
                oLogEvent.LogEvent(strErrorMessage, System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }
}
