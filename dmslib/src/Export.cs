/*
 * Holds the number and text format of exported data and turns a WPF DataGrid into plain column and
 * cell data. DataExportOptionsType starts from built-in defaults and takes every saved value from
 * the config file when one is read. ExportData only reports those options and uses them to format
 * times and header lines. ConvertDataGrid reads what the grid currently shows, so it can be stored
 * with settings or used in reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace dmslib
{
    /// <summary>
    /// Number and text format of exported and shown data (saved in the config folder, "exp.cfg")
    /// </summary>
    public class DataExportOptionsType
    {
        /// <summary>
        /// Only dotForApplication changes what the constructor does; the other values load the
        /// saved options as they are.
        /// </summary>
        public enum SettingsType { Default, Programs, Display, dotForApplication }

        public const string SettingsFilename = "exp.cfg";

        /// <summary>Significant digits of exported values</summary>
        public int Digits = 6;
        /// <summary>Significant digits of values shown by the programs</summary>
        public int DigitsPrograms = 5;
        public string DecimalSeparator = ".";
        public string DataSeparator = ";";
        public string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Gives the built-in defaults without reading any file.
        /// </summary>
        public DataExportOptionsType() { }

        /// <summary>
        /// Reads the saved options; dotForApplication keeps '.' as the decimal separator
        /// </summary>
        public DataExportOptionsType(MainData mainData, SettingsType settingsType = SettingsType.Default)
        {
            // With no mainData, or when reading the file yields null, the defaults above stay.
            if (mainData != null)
            {
                DataExportOptionsType saved = Serialization.DeserializeObject<DataExportOptionsType>(Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, SettingsFilename));
                if (saved != null)
                {
                    Digits = saved.Digits;
                    DigitsPrograms = saved.DigitsPrograms;
                    DecimalSeparator = saved.DecimalSeparator;
                    DataSeparator = saved.DataSeparator;
                    DateTimeFormat = saved.DateTimeFormat;
                }
            }
            // This is applied after loading, so a saved comma gives way to a dot.
            if (settingsType == SettingsType.dotForApplication) DecimalSeparator = ".";
        }
    }

    /// <summary>
    /// Text export of data in the chosen format
    /// </summary>
    public class ExportData
    {
        readonly MainData mainData;
        readonly DataExportOptionsType options;
        public List<DataTableInfoType> dataTablesInfo = new List<DataTableInfoType>();

        public ExportData(MainData mainData, DataExportOptionsType options)
        {
            this.mainData = mainData;
            // Null options give the built-in defaults, not the saved file.
            this.options = options ?? new DataExportOptionsType();
        }

        public string DecimalSeparator()
        {
            return options.DecimalSeparator;
        }

        public string DataSeparator()
        {
            return options.DataSeparator;
        }

        public string ConvertDateTimeFormat(DateTime dateTime)
        {
            // InvariantCulture keeps '/' and ':' in the format as written instead of the current
            // culture's date and time separators.
            return dateTime.ToString(options.DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Header line: each name followed by the data separator, as each value of a data line
        /// </summary>
        public string GetChannelNamesString(List<string> channelNames)
        {
            string line = "";
            // Each name ends with the separator: names P and Q with ';' give "P;Q;", and an empty
            // list gives an empty string.
            foreach (string name in channelNames) line += name + options.DataSeparator;
            return line;
        }
    }

    /// <summary>
    /// Layout and content of a DataGrid, saved with the settings and used for reports
    /// </summary>
    public static class ConvertDataGrid
    {
        public class ColumnProperties
        {
            public string Tag = "";
            public string Header = "";
            public double Width;
            public HorizontalAlignment CellsHorizontalAlignment = HorizontalAlignment.Left;
            public bool Visible = true;
        }

        public class DataGridProperties
        {
            public int nrOfRows;
            public int nrOfColumns;
            public List<ColumnProperties> Columns = new List<ColumnProperties>();
            /// <summary>[row, column], header excluded</summary>
            public string[,] Cells = new string[0, 0];
        }

        /// <summary>
        /// Reads columns and cell texts of a DataGrid; maxRows/maxColumns -1 = all
        /// </summary>
        public static bool GetProperties(DataGrid dataGrid, int maxRows, int maxColumns, out DataGridProperties properties)
        {
            // Assigned before the try, so a false return still gives a non-null object, possibly
            // partly filled.
            properties = new DataGridProperties();
            try
            {
                List<DataGridColumn> columns = new List<DataGridColumn>();
                // Takes visible columns in the order of the Columns collection; with maxColumns 2
                // and three visible columns, the third is skipped.
                foreach (DataGridColumn c in dataGrid.Columns)
                    if (c.Visibility == Visibility.Visible && (maxColumns < 0 || columns.Count < maxColumns)) columns.Add(c);

                List<object> rows = new List<object>();
                // The placeholder is the empty row a grid shows for adding items, so it is never
                // counted as data.
                foreach (object item in dataGrid.Items)
                    if (item != CollectionView.NewItemPlaceholder && (maxRows < 0 || rows.Count < maxRows)) rows.Add(item);

                properties.nrOfColumns = columns.Count;
                properties.nrOfRows = rows.Count;
                properties.Cells = new string[rows.Count, columns.Count];
                for (int j = 0; j < columns.Count; j++)
                {
                    properties.Columns.Add(new ColumnProperties()
                    {
                        Tag = columns[j].SortMemberPath ?? "",
                        Header = columns[j].Header?.ToString() ?? "",
                        Width = columns[j].ActualWidth
                    });
                    for (int i = 0; i < rows.Count; i++)
                    {
                        // GetCellContent gives null for a row that has no generated cell, and that
                        // is stored as an empty string.
                        FrameworkElement content = columns[j].GetCellContent(rows[i]);
                        // Alignment comes from the text blocks, and the last row read decides it
                        // for the column; other content leaves it Left.
                        if (content is TextBlock tb)
                        {
                            properties.Cells[i, j] = tb.Text;
                            properties.Columns[j].CellsHorizontalAlignment = tb.HorizontalAlignment;
                        }
                        else properties.Cells[i, j] = content?.ToString() ?? "";
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception from the grid ends here without logging.
                return false;
            }
        }
    }
}
