/*
 * Wraps a Word document opened through COM interop, with bookmark listing, table building, page
 * breaks, page navigation, PDF export, saving and shutting down the Word process. The document and
 * application references are shared fields that every operation reads; closing Word, by either
 * close method or by the before-close handler, nulls them, after which only SaveFile checks for
 * null. ReplaceRangeWithTable is the heavy path: it writes tab-separated text into a range,
 * converts that text to a table, then sizes and formats the table while raising tableProgress.
 * Cell data travels in the nested Table class.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;

namespace Word
{
    using Word = Microsoft.Office.Interop.Word;

    public partial class WordDok
    {
        /// <summary>
        /// Receives a percentage from 0 to 100 while ReplaceRangeWithTable runs.
        /// </summary>
        public delegate void TableProgress(double progress);
        public event TableProgress tableProgress;

        private String filePath;
        private Microsoft.Office.Interop.Word.Document _wordDocument;
        private Microsoft.Office.Interop.Word.Application winWord;
        private Object missing;
        public Microsoft.Office.Interop.Word.Document Document { get => _wordDocument; set => _wordDocument = value; }

        [DllImport("user32.dll")]
        private static extern Int32 GetWindowThreadProcessId(IntPtr hWnd, out Int32 processId);

        public WordDok()
        {
            // The event is raised without a null check, so this no-op subscriber keeps it non-null
            // and stops a NullReferenceException when nobody else listens.
            tableProgress += WordDok_tableProgress;
        }

        private void WordDok_tableProgress(double progress)
        {
        }

        /// <summary>
        /// Drops both references when Word reports the document is closing, so SaveFile then does
        /// nothing; Cancel is left unchanged and the close goes ahead.
        /// </summary>
        private void winWord_DocumentBeforeClose(Word.Document Doc, ref bool Cancel)
        {
            _wordDocument = null;
            winWord = null;
        }

        // UNSORTED VERSIONS
        public List<Word.Bookmark> GetBookmarkList()
        {
            List<Word.Bookmark> bookmarkList = new List<Word.Bookmark>();

            // Keeps the order in which Word's Bookmarks collection enumerates.
            foreach (Word.Bookmark bookmark in _wordDocument.Bookmarks)
                bookmarkList.Add(bookmark);
            return bookmarkList;
        }


        // SORTED VERSIONS

        public List<Word.Bookmark> GetBookmarkListSorted()
        {
            List<Word.Bookmark> bookmarkList = new List<Word.Bookmark>();

            foreach (Word.Bookmark bookmark in _wordDocument.Bookmarks)
                bookmarkList.Add(bookmark);
            // Orders by Start, the character position, so the list follows where each bookmark
            // sits in the text.
            bookmarkList.Sort(delegate (Word.Bookmark bm1, Word.Bookmark bm2) { return bm1.Start.CompareTo(bm2.Start); });
            return bookmarkList;
        }

        public List<string> GetBookmarkNamesList()
        {
            return GetBookmarkNamesList(false);
        }
        public List<string> GetBookmarkNamesListSorted()
        {
            return GetBookmarkNamesList(true);
        }

        // FOR GETTING NAMES
        private List<string> GetBookmarkNamesList(bool sort)
        {
            // Any COM failure is swallowed, so callers may get a partial or empty list instead of
            // an exception.
            List<string> bookmarkNamesList = new List<string>();
            try
            {
                List<Word.Bookmark> sortedBookmarks = new List<Word.Bookmark>();
                foreach (Word.Bookmark bookmark in _wordDocument.Bookmarks)
                    sortedBookmarks.Add(bookmark);

                // Bookmarks are first put in document order by Start; with sort false the names
                // come back in that order.
                sortedBookmarks.Sort(delegate (Word.Bookmark bm1, Word.Bookmark bm2) { return bm1.Start.CompareTo(bm2.Start); });

                foreach (Word.Bookmark b in sortedBookmarks)
                {
                    bookmarkNamesList.Add(b.Name);
                }

                if (sort)
                {
                    // Reorders the names with string.CompareTo, which is a culture-sensitive
                    // comparison, not an ordinal one.
                    bookmarkNamesList.Sort(delegate (string bm1, string bm2) { return bm1.CompareTo(bm2); });
                }
            }
            catch
            {

            }
            return bookmarkNamesList;
        }
        /// <summary>
        /// Plain data for one table: row 0 of cells is formatted as the header, and the per-column
        /// arrays must have nrOfColumns entries each.
        /// </summary>
        public class Table
        {
            public int nrOfRows = 0;
            public int nrOfColumns = 0;
            public float[] columnWidths;
            public string[] tags;
            public string[,] cells;
            public System.Windows.HorizontalAlignment[] dataHorizontalAlignments;
            /// <summary>
            /// Allocates every array at the given size; callers fill cells with non-null strings,
            /// because ReplaceRangeWithTable calls Contains on each cell.
            /// </summary>
            public Table(int nrOfRows,int nrOfColumns)
            {
                this.nrOfRows = nrOfRows;
                this.nrOfColumns = nrOfColumns;
                this.columnWidths = new float[this.nrOfColumns];
                this.tags = new string[this.nrOfColumns];
                this.cells = new string[nrOfRows, nrOfColumns];
                this.dataHorizontalAlignments = new System.Windows.HorizontalAlignment[nrOfColumns];
            }
        }

        public void ReplaceRangeWithTable(object range, Table table)
        {
            if (table == null)
                return;
            if (table.nrOfRows == 0)
                return;
            if (table.nrOfColumns == 0)
                return;
            // Steps are 7 fixed ones, one per column, up to 49 row steps and 4 closing ones, which
            // is at most 60 plus nrOfColumns; with 3 columns the first report is 1/63*100, about
            // 1.59.
            int progressCounter = 0;
            double progressTotal = 50 + table.nrOfColumns + 10;
            tableProgress(0);
            progressCounter++;
            // progressTotal is a double, so the int counter is divided as a double and the
            // percentage is not truncated.
            tableProgress(progressCounter / progressTotal * 100);
            // adding data to range before convert to table
            string tableStr = "";
            List<int[]> dynamicTextBoxCellNr = new List<int[]>();
            string[] dividers = new string[] { "\r\n", "\n\r", "\t" };
            // Builds one string in which every cell, the last included, is followed by a tab;
            // ConvertToTable later splits it into rows using nrOfColumns.
            for (int ry = 0; ry < table.nrOfRows; ry++)
            {
                for (int rx = 0; rx < table.nrOfColumns; rx++)
                {
                    string cellStr = table.cells[ry, rx];
                    foreach (string divider in dividers)
                    {
                        // A cell holding a tab or line break would split into extra cells or rows,
                        // so "-" stands in for it and the cell is remembered to be filled in after
                        // conversion.
                        if (table.cells[ry, rx].Contains(divider))
                        {
                            dynamicTextBoxCellNr.Add(new int[] { ry, rx });
                            cellStr = "-";
                            break;
                        }
                    }
                    tableStr = tableStr + cellStr + "\t";
                }
            }
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            double minSpace = 5;
            float mm = 7;
            float columnWidthSum = 0;
            // Each width is padded by minSpace percent: widths 100 and 200 become 105 and 210, a
            // sum of 315.
            foreach (float columnWidth in table.columnWidths)
            {
                double cwd = columnWidth;
                columnWidthSum = columnWidthSum + (float)(cwd + (minSpace / 100 * cwd));
            }
            float 
                maxPageWidth = Document.PageSetup.PageWidth - Document.PageSetup.LeftMargin - Document.PageSetup.RightMargin;
            // Scales the padded widths to the space between the margins; a usable width of 450
            // points against 315 gives about 1.43, which the cap below cuts to 1.1.
            double widthMultiplier = maxPageWidth / columnWidthSum;
            // The 7 used as font size also yields this fixed 0.7 factor, which columns tagged
            // "time" always use in place of widthMultiplier.
            double minTimeWidthMultiplier = (mm * 0.1);
            if (table.tags.Contains("time"))
            {
                if (minTimeWidthMultiplier > widthMultiplier)
                {
                    double extraSpaceNeeded = minTimeWidthMultiplier - widthMultiplier;
                    // When a time column is present and the page factor is under 0.7, the gap is
                    // divided by one less than the column count and taken from the shared
                    // multiplier.
                    widthMultiplier = widthMultiplier - (extraSpaceNeeded / (table.columnWidths.Length - 1));
                }
            }
            if (widthMultiplier > 1.1)
                widthMultiplier = 1.1;
            ((dynamic)range).Font.Size = mm;
            ((dynamic)range).Text = tableStr;

            object separator = Microsoft.Office.Interop.Word.WdTableFieldSeparator.wdSeparateByTabs;
            object autofitFixedColumn = 1;

            ((dynamic)range).Font.Bold = 0;
            // http://msdn.microsoft.com/en-us/library/microsoft.office.interop.word.wdparagraphalignment.aspx
            // 0 = wdAlignParagraphLeft
            // 1 = wdAlignParagraphCenter
            // 2 = wdAlignParagraphRight
            // 3 = wdAlignParagraphJustify
            ((dynamic)range).ConvertToTable(ref separator, ref table.nrOfRows, ref table.nrOfColumns, System.Type.Missing, System.Type.Missing, autofitFixedColumn, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
            // Takes the last table in the document, so the range passed in must come after every
            // other table or a different table gets formatted.
            Word.Table wordTable = Document.Tables[Document.Tables.Count];
            // -1 is the COM value for true, which makes the first row repeat as a heading on each
            // page.
            wordTable.Rows[1].HeadingFormat = -1;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            wordTable.Borders.Enable = 1;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            // Word rows and cells are 1-based, hence the +1 when writing the original multi-line
            // text back over the "-" placeholders.
            foreach (int[] cell in dynamicTextBoxCellNr)
            {
                Word.Cell cellRef = wordTable.Rows[cell[0] + 1].Cells[cell[1] + 1];
                cellRef.Range.Text = table.cells[cell[0], cell[1]];
            }
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            wordTable.Range.Cells.VerticalAlignment = Microsoft.Office.Interop.Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            // Right alignment is the default; the per-cell loop below overrides only Left and
            // Center, so Right and any other alignment value stay right-aligned.
            wordTable.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            wordTable.Range.ParagraphFormat.SpaceBefore = 3;
            wordTable.Range.ParagraphFormat.SpaceAfter = 3;
            wordTable.Range.ParagraphFormat.Space1();
            // A time column gets padded width * 0.7; every other column gets padded width *
            // widthMultiplier, e.g. 105 * 1.1 = 115.5 points.
            for (int i = 0; i < table.nrOfColumns; i++)
            {
                float columnMultiplier = (float)((table.columnWidths[i] + (minSpace / 100 * table.columnWidths[i])) * widthMultiplier);
                float minCD = (float)((table.columnWidths[i] + (minSpace / 100 * table.columnWidths[i])) * minTimeWidthMultiplier);
                float toUse = (table.tags[i] == "time" ? minCD : columnMultiplier);
                wordTable.Columns[(i + 1)].PreferredWidth = toUse;
                progressCounter++;
                tableProgress(progressCounter / progressTotal * 100);
            }
            int lastProgressHare = 0;
            if (table.nrOfRows > 1)
            {
                // Row 0 is aligned here as well, but its alignment is replaced by centring after
                // the loop.
                for (int ry = 0; ry < table.nrOfRows; ry++)
                {
                    for (int rx = 0; rx < table.nrOfColumns; rx++)
                    {
                        if (table.dataHorizontalAlignments[rx] == System.Windows.HorizontalAlignment.Left)
                        {
                            Word.Cell cellRef = wordTable.Rows[ry + 1].Cells[rx + 1];
                            cellRef.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
                        }
                        else if (table.dataHorizontalAlignments[rx] == System.Windows.HorizontalAlignment.Center)
                        {
                            Word.Cell cellRef = wordTable.Rows[ry + 1].Cells[rx + 1];
                            cellRef.Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
                        }
                    }
                    // Maps the row index onto 0 to 49 and reports only when that bucket changes,
                    // so a large table still raises at most 49 events from this loop.
                    int progressHare = (int)((((double)ry) / (double)table.nrOfRows) * 50);
                    if (progressHare != lastProgressHare)
                    {
                        progressCounter++;
                        tableProgress(progressCounter / progressTotal * 100);
                        lastProgressHare = progressHare;
                    }
                }
            }
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            // Row 1 is the header: bold, centred and shaded grey.
            wordTable.Rows[1].Range.Font.Bold = 1;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            wordTable.Rows[1].Range.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            wordTable.Rows[1].Range.Shading.BackgroundPatternColor = Microsoft.Office.Interop.Word.WdColor.wdColorGray10;
            progressCounter++;
            tableProgress(progressCounter / progressTotal * 100);
            // Deletes the final row of the converted table when there is more than one; a
            // single-row table is left intact.
            if (wordTable.Rows.Count > 1)
                wordTable.Rows[wordTable.Rows.Count].Delete();
            wordTable.Rows.Alignment = Microsoft.Office.Interop.Word.WdRowAlignment.wdAlignRowCenter;
            // Always ends at exactly 100, whatever the counter reached.
            tableProgress(100);
        }
        /// <summary>
        /// Counts Environment.NewLine occurrences plus one, searching from index 1 onward: "a\r\nb"
        /// finds one break at index 1 and returns 2.
        /// </summary>
        private int CheckNrOfLines(string text)
        {
            int i = 0;
            int lines = 1;
            while ((i = text.IndexOf(Environment.NewLine, (i + 1))) != -1)
            {
                lines++;
            }
            return lines;
        }
        public void AddPicture(string imgPath)
        {
            // Delegates to the three-argument overload with false and 1.0.
            AddPicture(imgPath, false, 1.0);
        }
        public void InsertPageBreak()
        {
            Object missingObj = Microsoft.Office.Interop.Word.WdBreakType.wdPageBreak;

            // Targets the last character of the content, which is the final paragraph mark, so the
            // break lands at the end of the document.
            Document.Range(Document.Content.End - 1, Document.Content.End).InsertBreak(ref missingObj);
        }
        public void MoveToNextPage()
        {
            // Acts on the application's current selection, so the move is relative to wherever the
            // cursor is now.
            Microsoft.Office.Interop.Word.Application _app = Document.Application;
            Microsoft.Office.Interop.Word.Selection selection = _app.Selection;
            object obj1 = Microsoft.Office.Interop.Word.WdGoToItem.wdGoToPage;
            object obj2 = Microsoft.Office.Interop.Word.WdGoToDirection.wdGoToNext;
            object missing1 = System.Type.Missing;
            object missing2 = System.Type.Missing;
            ((Microsoft.Office.Interop.Word.Selection)(Document.Application.Selection)).GoTo(ref obj1, ref obj2, ref missing1, ref missing2);
        }
        public void ExportAsPDF(string filepath, bool openAfterExport)
        {
            // Exports the whole document's content optimized for print, without document
            // properties and without bookmarks, keeping IRM and structure tags, using bitmaps for
            // missing fonts and not writing PDF/A.
            Document.ExportAsFixedFormat(filepath, Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF, openAfterExport,
                Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint, Microsoft.Office.Interop.Word.WdExportRange.wdExportAllDocument, 1, 1,
                Microsoft.Office.Interop.Word.WdExportItem.wdExportDocumentContent, false, true, Microsoft.Office.Interop.Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                true, true, false, System.Type.Missing);
        }
        public void SaveFile()
        {
            // Does nothing once the before-close handler or a close method has cleared the
            // reference.
            if (_wordDocument != null)
                _wordDocument.Save();
        }
        public void Close()
        {
            try
            {
                _wordDocument = null;
                if (winWord != null)
                    winWord.Quit(false, false, false);
                winWord = null;
            }
            catch
            {

            }
        }
        public async Task CloseAsync()
        {
            try
            {
                // The process id is read before Quit, because the COM object cannot be queried
                // once Word has gone.
                Int32 wordProcessId = 0;
                if (winWord != null)
                {
                    // With no open window there is no handle to map to a process, the id stays 0
                    // and no wait happens.
                    if (winWord.Windows.Count > 0)
                    {
                        GetWindowThreadProcessId((IntPtr)winWord.ActiveWindow.Hwnd, out wordProcessId);
                    }
                }

                _wordDocument = null;
                if (winWord != null)
                    winWord.Quit(false, false, false);
                winWord = null;

                if (wordProcessId > 0)
                {
                    try
                    {
                        using (Process wordProcess = Process.GetProcessById(wordProcessId))
                        {
                            // Waits for the Word process to exit on a thread-pool thread so the
                            // caller's thread is not blocked.
                            await Task.Run(() => wordProcess.WaitForExit());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are only written to debug output; neither close method passes
                        // exceptions to the caller.
                        Debug.WriteLine("Error closing Word #1: " + ex.Message);
                    }

                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error closing Word #2: " + ex.Message);
            }
        }
    }
}
