/*
 * Carries one row of the pending item list from ImportData into a transfer group: patient and
 * external IDs, a day gap, and a process date already formatted as yyyy-MM-dd text.
 */
using System;

namespace RevampBrasavikService
{
    class CBrasavikXferItem
    {
        private string m_strPatientID;
        public string PatientID
        {
            get { return m_strPatientID; }
            set { m_strPatientID = value; }
        }

        private string m_strExternalID;
        public string ExternalID
        {
            get { return m_strExternalID; }
            set { m_strExternalID = value; }
        }

        /// <summary>
        /// Stays 0 when the source column is null.
        /// </summary>
        private Int64 m_nDaysGap;
        public Int64 DaysGap
        {
            get { return m_nDaysGap; }
            set { m_nDaysGap = value; }
        }

        private string m_strProcessDate;
        public string ProcessDate
        {
            get { return m_strProcessDate; }
            set { m_strProcessDate = value; }
        }

        public CBrasavikXferItem()
        {

        }
    }
}
