/*
 * Loads unit definitions from a semicolon-separated text file into a list of UnitType records and
 * lets callers find a unit by its name. The constructor reads the file once. Each line that is not
 * blank and does not start with "//" becomes one record: ConvertValue parses its factor and
 * offset, and substring tests on the seventh field set its flags. Lines that fail to parse are
 * dropped without notice. Lookup scans the loaded list and returns the first match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace unitconverter
{
    public class UnitConverter
    {
        /// <summary>
        /// Filled by the constructor, which replaces a null result with an empty list.
        /// </summary>
        private List<UnitType> unitList;

        /// <summary>
        /// A relative path, so it resolves against the process's current working directory.
        /// </summary>
        private string filepath = "UnitConverter.txt";


        public UnitConverter()
        {
            unitList = GetUnitListFromFile(filepath);
            // A missing file yields null, so an empty list is set and lookups return false instead
            // of throwing.
            if (unitList == null) unitList = new List<UnitType>();
        }

        public List<UnitType> GetUnitListFromFile(string filepath)
        {
            // Returns null, not an empty list, when the file is absent, so the caller can tell
            // this apart from an empty file.
            if (!File.Exists(filepath)) return null;
            List<UnitType> unitList = new List<UnitType>();
            char[] delimiter = ";".ToArray();
            using (StreamReader reader = new StreamReader(filepath))
            {
                string line = null;

                while ((line = reader.ReadLine()) != null)
                {
                    // A line with leading spaces before "//" is not a comment line and goes on to
                    // be parsed.
                    if (!line.StartsWith("//") && !string.IsNullOrEmpty(line) && !string.IsNullOrWhiteSpace(line))
                    {
                        // The field order is: physical size, name, factor, offset, user physical
                        // size, user name, then an optional flag field. For example,
                        // "a;b;2,5;0;c;d" gives factor 2.5 and sets all four flags false.
                        string[] param = line.Split(delimiter);
                        try
                        {
                            // Any line with fewer than six fields throws IndexOutOfRangeException
                            // here, and a bad number throws FormatException. Both are caught
                            // below, and the line is skipped.
                            if (param.Length < 7)
                            {
                                unitList.Add(new UnitType()
                                {

                                    PhysicalSize = param[0],
                                    Name = param[1],
                                    Factor =ConvertValue(param[2]),
                                    Offset = ConvertValue(param[3]),
                                    PhysicalSizeUser = param[4],
                                    NameUser = param[5],
                                    ReadOnly = false,
                                    IsDefaultMetric = false,
                                    IsDefaultOilfield = false,
                                    IsDefault = false
                                });
                            }
                            else
                            {
                                // Only the seventh field is read for flags, and any fields after
                                // it are ignored. For example, "ReadOnly,DefaultOilfield" sets
                                // ReadOnly and IsDefaultOilfield and leaves the other two false.
                                unitList.Add(new UnitType()
                                {

                                    PhysicalSize = param[0],
                                    Name = param[1],
                                    Factor = ConvertValue(param[2]),
                                    Offset = ConvertValue(param[3]),
                                    PhysicalSizeUser = param[4],
                                    NameUser = param[5],
                                    ReadOnly = CheckIfReadOnly(param[6]),
                                    IsDefaultMetric = CheckIfDefaultMetric(param[6]),
                                    IsDefaultOilfield = CheckIfDefaultOilfield(param[6]),
                                    IsDefault = CheckIfDefault(param[6])
                                });
                            }
                        }
                        catch
                        {
                            // some error occured
                        }
                    }

                }
                return unitList;
            }
        }

        public static double ConvertValue(string value)
        {
            // A comma becomes a decimal point, so "1,5" parses as 1.5. As a result, a comma can no
            // longer act as a thousands separator: "1,000" becomes "1.000", which is 1.0.
            value = value.Replace(",", ".");
            NumberStyles style = NumberStyles.AllowLeadingWhite |
                     NumberStyles.AllowTrailingWhite |
                     NumberStyles.AllowLeadingSign |
                     NumberStyles.AllowTrailingSign |
                     NumberStyles.AllowDecimalPoint |
                     NumberStyles.AllowThousands |
                     NumberStyles.AllowExponent;
            // The fixed culture uses "." as its decimal separator, so parsing does not depend on
            // the machine's locale.
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-GB");
            double dVal = 0.0;

            if (Double.TryParse(value, style, provider, out dVal))
            {
                return dVal;
            }
            else
            {
                // The loader catches this exception and drops the whole line.
                throw new FormatException("Invalid numeric value: " + value);
            }
        }

        /// <summary>
        /// This check and the three that follow are case-sensitive substring tests, so a flag word
        /// counts anywhere in the field, with any separators around it.
        /// </summary>
        public bool CheckIfReadOnly(string parameters)
        {
            if (parameters.Contains("ReadOnly")) return true;
            else return false;
        }

        public bool CheckIfDefaultMetric(string parameters)
        {
            if (parameters.Contains("DefaultMetric")) return true;
            else return false;
        }

        public bool CheckIfDefaultOilfield(string parameters)
        {
            if (parameters.Contains("DefaultOilfield")) return true;
            else return false;
        }

        public bool CheckIfDefault(string parameters)
        {
            if (parameters.Contains("DefaultUnit")) return true;
            else return false;
        }

        public bool GetUnitParameters(string unitName, out UnitType unit)
        {
            // get unit according to array

            // crash fix - if there is no unit list
            if (unitList == null)
            {
                unit = new UnitType();
                return false;
            }

            // Exact, case-sensitive match. If two lines share a name, the one earlier in the file
            // wins.
            int index = unitList.FindIndex(x => x.Name == unitName);
            if (index != -1)
            {
                unit = unitList[index];
                return true;
            }
            else
            {
                // On a miss, the returned unit has null strings and zero factor, so callers must
                // check the returned bool before using it.
                unit = new UnitType();
                return false;
            }

        }

        /// <summary>
        /// One record per parsed file line. Factor and Offset hold the parsed numbers, and the four
        /// flags come from the optional seventh field.
        /// </summary>
        public class UnitType
        {
            public string Name
            {
                get;
                set;
            }

            public string NameUser
            {
                get;
                set;
            }
            public double Factor
            {
                get;
                set;
            }

            public double Offset
            {
                get;
                set;
            }

            public string PhysicalSize
            {
                get;
                set;
            }

            public string PhysicalSizeUser
            {
                get;
                set;
            }

            public Boolean ReadOnly
            {
                get;
                set;
            }

            public Boolean IsDefaultMetric
            {
                get;
                set;
            }
            public Boolean IsDefaultOilfield
            {
                get;
                set;
            }
            public Boolean IsDefault
            {
                get;
                set;
            }
        }

    }
}
