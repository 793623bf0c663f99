/*
 * Reads and writes the named properties of one job on one server. Reading appends the rows not
 * marked deleted, in ID order, to a list the caller owns. Writing upserts each property and
 * creates the table on the first write. Deletion is only a flag in this table, and every write
 * clears it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace dmslib
{
    /// <summary>
    /// Named properties of a job in its {id}_JobProperties table
    /// </summary>
    public class JobProperties
    {
        public class PropertyType
        {
            public string PropertyName = "";
            public string PropertyKey = "";
            public string PropertyValue = "";
            public bool Internal;
        }

        readonly DB db;
        readonly string table;

        public JobProperties(string jobIdentifier, MainData mainData, string serverIp)
        {
            db = new DB(DB.GetConnectionString(serverIp, mainData), mainData);
            table = DB.Q(jobIdentifier + "_JobProperties");
        }

        /// <summary>
        /// Adds the job's properties that are not deleted to the list
        /// </summary>
        public bool TryReadJobProperties(ref List<PropertyType> properties)
        {
            try
            {
                // Rows with a null IsDeleted count as present. If the table does not exist yet,
                // the query fails and false is returned.
                using (SqlConnection connection = db.Open())
                using (SqlCommand command = DB.Command(connection, "SELECT [Property_Name],[Property_Value],[Property_Key],[Internal] FROM " + table + " WHERE ISNULL([IsDeleted], 0) = 0 ORDER BY [ID]"))
                using (SqlDataReader r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Adds to the list without clearing it, so two calls on the same list give
                        // each property twice; a null Internal reads as false.
                        properties.Add(new PropertyType()
                        {
                            PropertyName = DB.Text(r, 0),
                            PropertyValue = DB.Text(r, 1),
                            PropertyKey = DB.Text(r, 2),
                            Internal = !r.IsDBNull(3) && Convert.ToBoolean(r.GetValue(3))
                        });
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                db.Log("TryReadJobProperties", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes each property: the row with the same key (or name, when it has no key) is updated, else one is added.
        /// The table is created if the job has none.
        /// </summary>
        public bool WriteJobProperties(List<PropertyType> properties)
        {
            // A non-empty key matches rows by key; otherwise rows match by name alone. For
            // example, a property with no key and the name Depth overwrites every row named Depth,
            // whatever its key, and sets that key to empty. @@ROWCOUNT still holds the UPDATE's
            // count, so the INSERT runs only when no row matched.
            string sql = "IF OBJECT_ID(@tableName, N'U') IS NULL CREATE TABLE " + table + " ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Property_Name] nvarchar(100) NOT NULL, " +
                "[Property_Value] nvarchar(1000) NULL, [Property_Key] nvarchar(100) NULL, [Internal] bit NULL, [IsDeleted] bit NULL, [ModificationDateTimeUTC] datetime NULL); " +
                "UPDATE " + table + " SET [Property_Name] = @name, [Property_Value] = @value, [Property_Key] = @key, [Internal] = @internal, [IsDeleted] = 0, [ModificationDateTimeUTC] = @modified " +
                "WHERE (@key <> N'' AND [Property_Key] = @key) OR (@key = N'' AND [Property_Name] = @name); " +
                "IF @@ROWCOUNT = 0 INSERT INTO " + table + " ([Property_Name],[Property_Value],[Property_Key],[Internal],[IsDeleted],[ModificationDateTimeUTC]) VALUES (@name, @value, @key, @internal, 0, @modified)";
            try
            {
                using (SqlConnection connection = db.Open())
                {
                    // All properties share one connection, each with its own command and a fresh
                    // UTC time. Null names and keys are sent as empty strings, so a null key and
                    // an empty key behave alike.
                    foreach (PropertyType p in properties)
                    {
                        using (SqlCommand command = DB.Command(connection, sql, "@tableName", table, "@name", p.PropertyName ?? "", "@value", p.PropertyValue,
                            "@key", p.PropertyKey ?? "", "@internal", p.Internal, "@modified", DateTime.UtcNow))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                db.Log("WriteJobProperties", ex);
                return false;
            }
        }
    }
}
