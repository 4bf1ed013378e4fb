/*
 * Holds one CPAP session as strings plus its mask-on/mask-off intervals, and writes them to the
 * database in two stages. Save passes every scalar property to PCK_XFER.ImportBrasavikCPAP, reads
 * back the new session's ID, and then calls PCK_XFER.ImportBrasavikCPAPUsage once per Usage entry
 * under that ID. The session must be written first, because each usage row needs the ID that call
 * returns. The status code and comment are shared across all the calls, so after any call they
 * hold only that call's result.
 */
using System.Collections.Generic;
using DataAccess;

namespace DalvaNo
{
    /// <summary>
    /// One mask-on/mask-off interval of a session, as the vendor pairs them by index.
    /// </summary>
    public class CCPAPUsage
    {
        /// <summary>
        /// Both times go to the database unchanged as pi_vMaskOn and pi_vMaskOff, with no parsing
        /// or check that MaskOff follows MaskOn.
        /// </summary>
        public string MaskOn { get; set; }
        public string MaskOff { get; set; }
    }

    /// <summary>
    /// One CPAP therapy session of a patient, filled from the vendor's CSessionData and saved
    /// through the PCK_XFER procedures. Values stay strings as the vendor sends them.
    /// </summary>
    public class CCPAP
    {
        /// <summary>
        /// Each scalar property below is sent by Save as the input parameter "pi_v" plus its own
        /// name. A new property reaches the database only if Save gets a matching AddInputParameter
        /// line and the procedure takes an argument of that name.
        /// </summary>
        public string PatientID { get; set; }
        public string ExternalID { get; set; }
        public string TherapyDate { get; set; }
        public string ReceiptTime { get; set; }
        public string DeviceMode { get; set; }
        public string DeviceSerialNo { get; set; }
        public string DeviceType { get; set; }
        public string DeviceTypeDesc { get; set; }
        public string SettingPress { get; set; }
        public string SettingMaxPress { get; set; }
        public string SettingMinPress { get; set; }
        public string SettingEPRType { get; set; }
        public string SettingEPRLevel { get; set; }
        public string SettingODIThreshold { get; set; }
        public string SettingIBREnable { get; set; }
        public string SettingEPAPAutoEnable { get; set; }
        public string SettingIPAP { get; set; }
        public string SettingEPAP { get; set; }
        public string SettingAutoSetResponse { get; set; }
        public string SettingMinEPAP { get; set; }
        public string SettingMaxEPAP { get; set; }
        public string SettingMinPS { get; set; }
        public string SettingMaxPS { get; set; }
        public string SpontTriggBreaths { get; set; }
        public string SpontCycledBreaths { get; set; }
        public string TGTIPAP_95 { get; set; }
        public string TGTIPAP_50 { get; set; }
        public string TGTIPAP_MAX { get; set; }
        public string TGTEPAP_95 { get; set; }
        public string TGTEPAP_50 { get; set; }
        public string TGTEPAP_MAX { get; set; }
        public string LEAK_95 { get; set; }
        public string LEAK_50 { get; set; }
        public string LEAK_MAX { get; set; }
        public string RESPRATE_95 { get; set; }
        public string RESPRATE_50 { get; set; }
        public string RESPRATE_MAX { get; set; }
        public string IERATIO_95 { get; set; }
        public string IERATIO_50 { get; set; }
        public string IERATIO_MAX { get; set; }
        public string MINUTEVENT_95 { get; set; }
        public string MINUTEVENT_50 { get; set; }
        public string MINUTEVENT_MAX { get; set; }
        public string TIDALVOL_95 { get; set; }
        public string TIDALVOL_50 { get; set; }
        public string TIDALVOL_MAX { get; set; }
        public string SPO2_95 { get; set; }
        public string SPO2_50 { get; set; }
        public string SPO2_MIN { get; set; }
        public string SPO2_minBelow88 { get; set; }
        public string SPO2_secBelowDYNAT { get; set; }
        public string ALVEOLARVENT_95 { get; set; }
        public string ALVEOLARVENT_50 { get; set; }
        public string ALVEOLARVENT_MAX { get; set; }
        public string AHI { get; set; }
        public string HI { get; set; }
        public string AI { get; set; }
        public string OAI { get; set; }
        public string CAI { get; set; }
        public string UAI { get; set; }
        public string ODI { get; set; }
        public string CSR { get; set; }
        public string RERA { get; set; }
        public string Humidifier { get; set; }
        public string HeatedTube { get; set; }
        public string AMBHumidity { get; set; }
        public string MinOfUse { get; set; }

        /// <summary>
        /// Get-only and created empty, so it is never null; callers fill it by adding items. If it
        /// stays empty, Save writes just the session row and returns 1.
        /// </summary>
        public List<CCPAPUsage> Usage { get; } = new List<CCPAPUsage>();

        /// <summary>
        /// Writes the session, replacing one stored for the same patient and therapy date, then its
        /// usage rows. Returns the number of session records written; on failure 0, with the
        /// status and comment from the database.
        /// </summary>
        public long Save(ref CDataConnection cnn, ref long lStatusCode, ref string strStatusComment)
        {
            // The parameter names here must match the argument names of
            // PCK_XFER.ImportBrasavikCPAP; a misspelled name shows up only as a failed call at run
            // time.
            CDataParameterList oParams = new CDataParameterList();
            oParams.AddInputParameter("pi_vPatientID", PatientID);
            oParams.AddInputParameter("pi_vExternalID", ExternalID);
            oParams.AddInputParameter("pi_vTherapyDate", TherapyDate);
            oParams.AddInputParameter("pi_vReceiptTime", ReceiptTime);
            oParams.AddInputParameter("pi_vDeviceMode", DeviceMode);
            oParams.AddInputParameter("pi_vDeviceSerialNo", DeviceSerialNo);
            oParams.AddInputParameter("pi_vDeviceType", DeviceType);
            oParams.AddInputParameter("pi_vDeviceTypeDesc", DeviceTypeDesc);
            oParams.AddInputParameter("pi_vSettingPress", SettingPress);
            oParams.AddInputParameter("pi_vSettingMaxPress", SettingMaxPress);
            oParams.AddInputParameter("pi_vSettingMinPress", SettingMinPress);
            oParams.AddInputParameter("pi_vSettingEPRType", SettingEPRType);
            oParams.AddInputParameter("pi_vSettingEPRLevel", SettingEPRLevel);
            oParams.AddInputParameter("pi_vSettingODIThreshold", SettingODIThreshold);
            oParams.AddInputParameter("pi_vSettingIBREnable", SettingIBREnable);
            oParams.AddInputParameter("pi_vSettingEPAPAutoEnable", SettingEPAPAutoEnable);
            oParams.AddInputParameter("pi_vSettingIPAP", SettingIPAP);
            oParams.AddInputParameter("pi_vSettingEPAP", SettingEPAP);
            oParams.AddInputParameter("pi_vSettingAutoSetResponse", SettingAutoSetResponse);
            oParams.AddInputParameter("pi_vSettingMinEPAP", SettingMinEPAP);
            oParams.AddInputParameter("pi_vSettingMaxEPAP", SettingMaxEPAP);
            oParams.AddInputParameter("pi_vSettingMinPS", SettingMinPS);
            oParams.AddInputParameter("pi_vSettingMaxPS", SettingMaxPS);
            oParams.AddInputParameter("pi_vSpontTriggBreaths", SpontTriggBreaths);
            oParams.AddInputParameter("pi_vSpontCycledBreaths", SpontCycledBreaths);
            oParams.AddInputParameter("pi_vTGTIPAP_95", TGTIPAP_95);
            oParams.AddInputParameter("pi_vTGTIPAP_50", TGTIPAP_50);
            oParams.AddInputParameter("pi_vTGTIPAP_MAX", TGTIPAP_MAX);
            oParams.AddInputParameter("pi_vTGTEPAP_95", TGTEPAP_95);
            oParams.AddInputParameter("pi_vTGTEPAP_50", TGTEPAP_50);
            oParams.AddInputParameter("pi_vTGTEPAP_MAX", TGTEPAP_MAX);
            oParams.AddInputParameter("pi_vLEAK_95", LEAK_95);
            oParams.AddInputParameter("pi_vLEAK_50", LEAK_50);
            oParams.AddInputParameter("pi_vLEAK_MAX", LEAK_MAX);
            oParams.AddInputParameter("pi_vRESPRATE_95", RESPRATE_95);
            oParams.AddInputParameter("pi_vRESPRATE_50", RESPRATE_50);
            oParams.AddInputParameter("pi_vRESPRATE_MAX", RESPRATE_MAX);
            oParams.AddInputParameter("pi_vIERATIO_95", IERATIO_95);
            oParams.AddInputParameter("pi_vIERATIO_50", IERATIO_50);
            oParams.AddInputParameter("pi_vIERATIO_MAX", IERATIO_MAX);
            oParams.AddInputParameter("pi_vMINUTEVENT_95", MINUTEVENT_95);
            oParams.AddInputParameter("pi_vMINUTEVENT_50", MINUTEVENT_50);
            oParams.AddInputParameter("pi_vMINUTEVENT_MAX", MINUTEVENT_MAX);
            oParams.AddInputParameter("pi_vTIDALVOL_95", TIDALVOL_95);
            oParams.AddInputParameter("pi_vTIDALVOL_50", TIDALVOL_50);
            oParams.AddInputParameter("pi_vTIDALVOL_MAX", TIDALVOL_MAX);
            oParams.AddInputParameter("pi_vSPO2_95", SPO2_95);
            oParams.AddInputParameter("pi_vSPO2_50", SPO2_50);
            oParams.AddInputParameter("pi_vSPO2_MIN", SPO2_MIN);
            oParams.AddInputParameter("pi_vSPO2_minBelow88", SPO2_minBelow88);
            oParams.AddInputParameter("pi_vSPO2_secBelowDYNAT", SPO2_secBelowDYNAT);
            oParams.AddInputParameter("pi_vALVEOLARVENT_95", ALVEOLARVENT_95);
            oParams.AddInputParameter("pi_vALVEOLARVENT_50", ALVEOLARVENT_50);
            oParams.AddInputParameter("pi_vALVEOLARVENT_MAX", ALVEOLARVENT_MAX);
            oParams.AddInputParameter("pi_vAHI", AHI);
            oParams.AddInputParameter("pi_vHI", HI);
            oParams.AddInputParameter("pi_vAI", AI);
            oParams.AddInputParameter("pi_vOAI", OAI);
            oParams.AddInputParameter("pi_vCAI", CAI);
            oParams.AddInputParameter("pi_vUAI", UAI);
            oParams.AddInputParameter("pi_vODI", ODI);
            oParams.AddInputParameter("pi_vCSR", CSR);
            oParams.AddInputParameter("pi_vRERA", RERA);
            oParams.AddInputParameter("pi_vHumidifier", Humidifier);
            oParams.AddInputParameter("pi_vHeatedTube", HeatedTube);
            oParams.AddInputParameter("pi_vAMBHumidity", AMBHumidity);
            oParams.AddInputParameter("pi_vMinOfUse", MinOfUse);
            // A placeholder that starts at 0; the call fills it with the ID of the session row
            // just written, which every usage row below is keyed by.
            oParams.AddOutputParameter("po_nCPAPID", 0);

            // The caller's status code and comment are passed on as out arguments, so whatever the
            // caller held before is overwritten by this call's result.
            cnn.ExecuteOracleSP("PCK_XFER.ImportBrasavikCPAP", oParams, out lStatusCode, out strStatusComment);
            // On a failed session write no usage rows are attempted, and the caller gets 0
            // together with the database's status and message.
            if (lStatusCode != 0)
                return 0;

            // The ID is looked up by the output parameter's name, so the name must match the one
            // added above.
            long lCPAPID = oParams.GetItemByName("po_nCPAPID").LongParameterValue;
            // Usage rows are written one call at a time in list order. Save itself issues no
            // rollback, so when a later row fails, what happens to the session and earlier rows is
            // left to the connection and the procedures.
            foreach (CCPAPUsage oUsage in Usage)
            {
                // A fresh list for each row, so each call carries only this row's ID, mask-on and
                // mask-off values.
                CDataParameterList oUsageParams = new CDataParameterList();
                oUsageParams.AddInputParameter("pi_nCPAPID", lCPAPID);
                oUsageParams.AddInputParameter("pi_vMaskOn", oUsage.MaskOn);
                oUsageParams.AddInputParameter("pi_vMaskOff", oUsage.MaskOff);

                // Each call overwrites the status again; if one fails, the caller sees that row's
                // status and message, and the loop stops there.
                cnn.ExecuteOracleSP("PCK_XFER.ImportBrasavikCPAPUsage", oUsageParams, out lStatusCode, out strStatusComment);
                if (lStatusCode != 0)
                    return 0;
            }

            // The result counts the session only, not its usage rows. For example, a session with
            // 3 intervals makes 4 procedure calls and still returns 1. On success the status holds
            // the last call's 0.
            return 1;
        }
    }
}
