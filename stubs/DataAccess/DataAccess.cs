// Stand-in for the maker's shared Oracle data-access library (namespace DataAccess), written from
// its callers in the Revamp parts. It runs on Npgsql against PostgreSQL: a package procedure such
// as PCK_XFER.ImportZentevikDay is the function pck_xfer.importzentevikday, called in named
// notation with the caller's parameter names. Failures come back as status 1 with the database's
// message, never as a throw.
using System;
using System.Collections;
using System.Data;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace DataAccess
{
    public class CDataConnection
    {
        public enum DATABASE_TYPE
        {
            ORACLE = 1
        }

        private NpgsqlConnection m_oConnection = null;

        /// <summary>
        /// Empty after a successful connect; the database's message after a failed one.
        /// </summary>
        public string Status { get; private set; } = string.Empty;

        public bool Connect(string strConnectionString, long lDatabaseType, bool bAudit)
        {
            try
            {
                m_oConnection = new NpgsqlConnection(strConnectionString);
                m_oConnection.Open();
                Status = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                m_oConnection = null;
                Status = ex.Message;
                return false;
            }
        }

        public void Close()
        {
            if (m_oConnection != null)
            {
                m_oConnection.Close();
                m_oConnection = null;
            }
        }

        /// <summary>
        /// Runs the procedure; output parameters are read back from its result row.
        /// </summary>
        public void ExecuteOracleSP(string strProcedure, CDataParameterList oParams, out long lStatusCode, out string strStatusComment)
        {
            lStatusCode = 0;
            strStatusComment = string.Empty;
            try
            {
                using (NpgsqlCommand oCommand = CreateCommand(strProcedure, oParams))
                using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                {
                    if (oReader.Read())
                    {
                        foreach (CDataParameter oParam in oParams)
                        {
                            if (oParam.IsOutput)
                                oParam.Value = oReader[oParam.Name.ToLower()];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                lStatusCode = 1;
                strStatusComment = ex.Message;
            }
        }

        internal NpgsqlCommand CreateCommand(string strProcedure, CDataParameterList oParams)
        {
            if (m_oConnection == null)
                throw new InvalidOperationException("The connection is not open.");

            StringBuilder sbCall = new StringBuilder("select * from " + strProcedure + "(");
            NpgsqlCommand oCommand = new NpgsqlCommand(string.Empty, m_oConnection);
            foreach (CDataParameter oParam in oParams)
            {
                if (oParam.IsOutput)
                    continue;
                if (oCommand.Parameters.Count > 0)
                    sbCall.Append(", ");
                sbCall.Append(oParam.Name + " => @" + oParam.Name);
                oCommand.Parameters.Add(new NpgsqlParameter(oParam.Name, oParam.DbType) { Value = oParam.DbValue });
            }
            oCommand.CommandText = sbCall.Append(")").ToString();
            return oCommand;
        }
    }

    public class CDataParameter
    {
        internal string Name { get; set; }
        internal object Value { get; set; }
        internal bool IsOutput { get; set; }
        internal NpgsqlDbType DbType { get; set; }

        internal object DbValue
        {
            get
            {
                if (Value == null)
                    return DBNull.Value;
                // Oracle dates carry no kind; PostgreSQL's timestamptz takes them as local time.
                if (Value is DateTime dtValue && dtValue.Kind != DateTimeKind.Utc)
                    return dtValue.ToUniversalTime();
                return Value;
            }
        }

        public long LongParameterValue
        {
            get { return (Value == null || Value is DBNull) ? 0 : Convert.ToInt64(Value); }
        }
    }

    public class CDataParameterList : ArrayList
    {
        public CDataParameterList()
        {
        }

        /// <summary>
        /// The Oracle library's package, schema and timeout arguments; PostgreSQL needs none of them.
        /// </summary>
        public CDataParameterList(string strPackage, string strSchema, long lTimeout)
        {
        }

        public void AddInputParameter(string strName, string strValue)
        {
            Add(new CDataParameter { Name = strName, Value = strValue, DbType = NpgsqlDbType.Text });
        }

        public void AddInputParameter(string strName, long lValue)
        {
            Add(new CDataParameter { Name = strName, Value = lValue, DbType = NpgsqlDbType.Bigint });
        }

        public void AddInputParameter(string strName, DateTime dtValue)
        {
            Add(new CDataParameter { Name = strName, Value = dtValue, DbType = NpgsqlDbType.TimestampTz });
        }

        public void AddInputParameterCLOB(string strName, string strValue)
        {
            AddInputParameter(strName, strValue);
        }

        public void AddOutputParameter(string strName, long lValue)
        {
            Add(new CDataParameter { Name = strName, Value = lValue, DbType = NpgsqlDbType.Bigint, IsOutput = true });
        }

        public CDataParameter GetItemByName(string strName)
        {
            foreach (CDataParameter oParam in this)
            {
                if (string.Equals(oParam.Name, strName, StringComparison.OrdinalIgnoreCase))
                    return oParam;
            }
            return null;
        }
    }

    public class CDataSet
    {
        /// <summary>
        /// The procedure's result set comes back as the first table; null with status 1 on failure.
        /// </summary>
        public DataSet GetOracleDataSet(CDataConnection oConnection, string strProcedure, CDataParameterList oParams, out long lStatusCode, out string strStatusComment)
        {
            lStatusCode = 0;
            strStatusComment = string.Empty;
            try
            {
                DataSet ds = new DataSet();
                using (NpgsqlCommand oCommand = oConnection.CreateCommand(strProcedure, oParams))
                using (NpgsqlDataAdapter oAdapter = new NpgsqlDataAdapter(oCommand))
                {
                    oAdapter.Fill(ds);
                }
                return ds;
            }
            catch (Exception ex)
            {
                lStatusCode = 1;
                strStatusComment = ex.Message;
                return null;
            }
        }
    }

    public static class CDataUtils2
    {
        public static string GetDSStringValue(DataRow oRow, string strColumn)
        {
            if (!oRow.Table.Columns.Contains(strColumn) || oRow.IsNull(strColumn))
                return string.Empty;
            return oRow[strColumn].ToString();
        }

        public static DateTime GetDSDateTimeValue(DataRow oRow, string strColumn)
        {
            if (!oRow.Table.Columns.Contains(strColumn) || oRow.IsNull(strColumn))
                return DateTime.MinValue;
            return Convert.ToDateTime(oRow[strColumn]);
        }

        /// <summary>
        /// Encodes the markup characters so the text can't carry script into a page or log viewer.
        /// </summary>
        public static string SanitizeXSS(string strValue)
        {
            return System.Net.WebUtility.HtmlEncode(strValue);
        }
    }
}
