/*
 * Saves and loads a job's well parameters as JSON in a per-job table that holds one row per kind
 * name. Writing creates the table the first time, then updates the row by name and inserts it if
 * no row changed. Reading returns false when the table or row is absent, the stored value is NULL,
 * the JSON turns into null, or an exception occurs.
 */
using System;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace dmslib
{
    /// <summary>
    /// Well parameters of a job: table {id}_WellParameters, one row (Name, Value as JSON) per kind
    /// (the bottom-hole programs' WellParameters, BottomHole's OldWellParameters)
    /// </summary>
    public partial class DB
    {
        static string WellParametersTable(string jobId)
        {
            return Q(jobId + "_WellParameters");
        }

        bool WriteWellParameters(string jobId, string name, object value)
        {
            string table = WellParametersTable(jobId);
            // OBJECT_ID(..., N'U') is NULL only while no user table of that name exists, so CREATE
            // runs once. Because Name is the primary key, UPDATE followed by INSERT on @@ROWCOUNT
            // = 0 keeps one row per name.
            string sql = "IF OBJECT_ID(@table, N'U') IS NULL CREATE TABLE " + table + " ([Name] nvarchar(50) NOT NULL PRIMARY KEY, [Value] nvarchar(max) NULL); "
                + "UPDATE " + table + " SET [Value] = @value WHERE [Name] = @name; "
                + "IF @@ROWCOUNT = 0 INSERT INTO " + table + " ([Name], [Value]) VALUES (@name, @value)";
            // Serialising a null value stores the text "null", which the read path later turns
            // back into null and reports as false.
            return Execute("WriteWellParameters", sql, "@table", table, "@name", name, "@value", JsonConvert.SerializeObject(value));
        }

        bool ReadWellParameters<T>(string jobId, string name, out T value)
        {
            // Every false return leaves default(T) in value.
            value = default(T);
            string table = WellParametersTable(jobId);
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "IF OBJECT_ID(@table, N'U') IS NOT NULL SELECT [Value] FROM " + table + " WHERE [Name] = @name",
                    "@table", table, "@name", name))
                {
                    // ExecuteScalar gives null when the table or row is missing, and DBNull when
                    // the Value column is NULL.
                    object text = command.ExecuteScalar();
                    if (text == null || text == DBNull.Value) return false;
                    value = JsonConvert.DeserializeObject<T>((string)text);
                    return value != null;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into false, so a caller cannot tell a failure from
                // an absent row.
                Log("ReadWellParameters", ex);
                return false;
            }
        }

        /// <summary>
        /// The row key is the text of nameof, here "WellParameters". Renaming the type changes the
        /// key, and rows stored under the old name are no longer found.
        /// </summary>
        public bool WriteWellParameters(string jobId, WellParameters wellParameters)
        {
            return WriteWellParameters(jobId, nameof(WellParameters), wellParameters);
        }

        public bool WriteWellParameters(string jobId, WellParameters.OldWellParameters wellParameters)
        {
            return WriteWellParameters(jobId, nameof(WellParameters.OldWellParameters), wellParameters);
        }

        internal void WriteLog(string text)
        {
            MyLog.Write(mainData, text);
        }

        /// <summary>
        /// Reads the row that the OldWellParameters overload of WriteWellParameters stores.
        /// </summary>
        public bool ReadWellParameters(string jobId, out WellParameters.OldWellParameters wellParameters)
        {
            return ReadWellParameters(jobId, nameof(WellParameters.OldWellParameters), out wellParameters);
        }
    }
}
