using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace dmslib
{
    /// <summary>
    /// Units of measurement grouped by physical size, read from UnitConverter.txt (the format of
    /// part 018) or from the UnitConverter table of the DMS database. A value is converted through
    /// the base unit of its physical size: base = value * factor + offset.
    /// </summary>
    public class UnitConverter
    {
        public enum FilterType { PHYSICAL_SIZE, NAME }

        public class unitType
        {
            public string name = "";
            public string nameUser = "";
            public string physicalSize = "";
            public string physicalSizeUser = "";
            public double factor = 1;
            public double offset = 0;
            public bool readOnly;
            public bool isDefault;

            public override string ToString()
            {
                return name;
            }
        }

        public const string DefaultUnitsFilename = "DefaultUnits.txt";

        private List<unitType> unitList = new List<unitType>();

        /// <summary>
        /// Units from a UnitConverter.txt file (no units if the file is missing)
        /// </summary>
        public UnitConverter(string filepath)
        {
            List<unitconverter.UnitConverter.UnitType> units = new unitconverter.UnitConverter().GetUnitListFromFile(filepath);
            if (units == null) return;
            foreach (unitconverter.UnitConverter.UnitType u in units)
            {
                unitList.Add(new unitType()
                {
                    name = u.Name,
                    nameUser = u.NameUser,
                    physicalSize = u.PhysicalSize,
                    physicalSizeUser = u.PhysicalSizeUser,
                    factor = u.Factor,
                    offset = u.Offset,
                    readOnly = u.ReadOnly,
                    isDefault = u.IsDefault
                });
            }
        }

        /// <summary>
        /// Units from a table of the DMS database (no units if it cannot be read)
        /// </summary>
        public UnitConverter(string connectionString, string databaseName, string tableName)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    string sql = "SELECT [PhysicalSize],[Name],[Factor],[Offset],[PhysicalSizeUser],[NameUser],[Parameters] FROM " + TableName(databaseName, tableName);
                    using (SqlCommand command = new SqlCommand(sql, connection))
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string parameters = reader.IsDBNull(6) ? "" : reader.GetString(6);
                            unitList.Add(new unitType()
                            {
                                physicalSize = reader.GetString(0),
                                name = reader.GetString(1),
                                factor = Convert.ToDouble(reader.GetValue(2)),
                                offset = Convert.ToDouble(reader.GetValue(3)),
                                physicalSizeUser = reader.IsDBNull(4) ? "" : reader.GetString(4),
                                nameUser = reader.IsDBNull(5) ? "" : reader.GetString(5),
                                readOnly = parameters.Contains("ReadOnly"),
                                isDefault = parameters.Contains("DefaultUnit")
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
                unitList.Clear();
            }
        }

        internal static string TableName(string databaseName, string tableName)
        {
            return "[" + databaseName + "].[dbo].[" + tableName + "]";
        }

        internal static string InsertSql(string table)
        {
            return "INSERT INTO " + table + " ([PhysicalSize],[Name],[Factor],[Offset],[PhysicalSizeUser],[NameUser],[Parameters]) " +
                "VALUES (@PhysicalSize,@Name,@Factor,@Offset,@PhysicalSizeUser,@NameUser,@Parameters)";
        }

        /// <summary>
        /// The command with the unit's row as its parameters
        /// </summary>
        internal static SqlCommand UnitCommand(string sql, SqlConnection connection, SqlTransaction transaction, unitType u)
        {
            SqlCommand command = new SqlCommand(sql, connection, transaction);
            command.Parameters.AddWithValue("@PhysicalSize", u.physicalSize);
            command.Parameters.AddWithValue("@Name", u.name);
            command.Parameters.AddWithValue("@Factor", u.factor);
            command.Parameters.AddWithValue("@Offset", u.offset);
            command.Parameters.AddWithValue("@PhysicalSizeUser", u.physicalSizeUser ?? "");
            command.Parameters.AddWithValue("@NameUser", u.nameUser ?? "");
            command.Parameters.AddWithValue("@Parameters", (u.readOnly ? "ReadOnly," : "") + (u.isDefault ? "DefaultUnit" : ""));
            return command;
        }

        public List<unitType> GetUnitList()
        {
            return unitList;
        }

        /// <summary>
        /// Writes this converter's units into a new table of the DMS database (the table is replaced)
        /// </summary>
        public bool CreateTableInSQL(string connectionString, string databaseName, string tableName)
        {
            string table = TableName(databaseName, tableName);
            using (SqlConnection connection = new SqlConnection(DB.WithCertificateSettings(connectionString)))
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    string create = "IF OBJECT_ID(N'" + table.Replace("'", "''") + "', N'U') IS NOT NULL DROP TABLE " + table + ";" +
                        "CREATE TABLE " + table + " ([ID] int IDENTITY(1,1) PRIMARY KEY, [PhysicalSize] nvarchar(100) NOT NULL, [Name] nvarchar(100) NOT NULL, " +
                        "[Factor] float NOT NULL, [Offset] float NOT NULL, [PhysicalSizeUser] nvarchar(max) NULL, [NameUser] nvarchar(max) NULL, [Parameters] nvarchar(100) NULL)";
                    using (SqlCommand command = new SqlCommand(create, connection, transaction)) command.ExecuteNonQuery();

                    string insert = InsertSql(table);
                    foreach (unitType u in unitList)
                    {
                        using (SqlCommand command = UnitCommand(insert, connection, transaction, u))
                            command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the default units chosen for this DMS installation (units folder, lines "physicalSize;unit")
        /// </summary>
        public void ReadDefaultUnitsAndUpdate(MainData mainData)
        {
            string filepath = Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, DefaultUnitsFilename);
            if (!File.Exists(filepath)) return;
            foreach (string line in File.ReadAllLines(filepath))
            {
                string[] p = line.Split(';');
                if (p.Length < 2 || line.StartsWith("//")) continue;
                if (!unitList.Exists(x => x.physicalSize == p[0] && x.name == p[1])) continue;
                foreach (unitType u in unitList.Where(x => x.physicalSize == p[0])) u.isDefault = u.name == p[1];
            }
        }

        public bool TryGetUnitParameters(string unitName, out unitType unit)
        {
            unit = unitList.Find(x => x.name == unitName);
            return unit != null;
        }

        /// <summary>
        /// The unit's parameters; a unit with factor 1 and offset 0 if it is unknown
        /// </summary>
        public unitType GetUnitParameters(string unitName)
        {
            return TryGetUnitParameters(unitName, out unitType unit) ? unit : new unitType() { name = unitName ?? "", nameUser = unitName ?? "" };
        }

        /// <summary>
        /// The first unit of a physical size
        /// </summary>
        public bool TryGetFirstUnitParameters(string physicalSize, ref unitType unit)
        {
            unitType first = unitList.Find(x => x.physicalSize == physicalSize);
            if (first == null) return false;
            unit = first;
            return true;
        }

        /// <summary>
        /// The default unit of a physical size (its first unit if none is marked); "" if the size is unknown
        /// </summary>
        public string GetDefaultUnit(string physicalSize)
        {
            unitType unit = unitList.Find(x => x.physicalSize == physicalSize && x.isDefault) ?? unitList.Find(x => x.physicalSize == physicalSize);
            return unit?.name ?? "";
        }

        /// <summary>
        /// Physical sizes in file order: [0] key, [1] user names
        /// </summary>
        public List<string[]> GetPhysicalSizes()
        {
            List<string[]> sizes = new List<string[]>();
            foreach (unitType u in unitList)
                if (!sizes.Exists(x => x[0] == u.physicalSize)) sizes.Add(new string[] { u.physicalSize, u.physicalSizeUser });
            return sizes;
        }

        /// <summary>
        /// Units of a physical size: [0] name, [1] user names
        /// </summary>
        public List<string[]> GetUnitNames(string physicalSize)
        {
            return unitList.Where(x => x.physicalSize == physicalSize).Select(x => new string[] { x.name, x.nameUser }).ToList();
        }

        public List<unitType> GetFilteredUnitList(FilterType filterType, string filter)
        {
            if (filterType == FilterType.PHYSICAL_SIZE) return unitList.FindAll(x => x.physicalSize == filter);
            return unitList.FindAll(x => x.name == filter);
        }

        /// <summary>
        /// Converts a value from one unit to another (factor and offset of each)
        /// </summary>
        public static double CalculateValue(double value, double factorFrom, double offsetFrom, double factorTo, double offsetTo)
        {
            return (value * factorFrom + offsetFrom - offsetTo) / factorTo;
        }

        /// <summary>
        /// Converts between two known units of the same physical size
        /// </summary>
        public bool TryCalculateValue(double value, string unitIn, string unitOut, out double result)
        {
            result = value;
            if (!TryGetUnitParameters(unitIn, out unitType from) || !TryGetUnitParameters(unitOut, out unitType to)) return false;
            if (from.physicalSize != to.physicalSize) return false;
            result = CalculateValue(value, from.factor, from.offset, to.factor, to.offset);
            return true;
        }
    }
}
