// Stand-in for the Microsoft Office Word interop assembly (Microsoft.Office.Interop.Word).
// Word is a host program and is not on this machine: this is a plain stand-in, not a rebuild of Word.
// It declares only the members that 009_Word's WordDok calls. Starting Word (new Application())
// fails as it does on a machine without Word (class not registered), so callers take their
// "cannot open" path; the other members only let the code compile and do nothing.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    public enum WdTableFieldSeparator { wdSeparateByParagraphs = 0, wdSeparateByTabs = 1, wdSeparateByCommas = 2, wdSeparateByDefaultListSeparator = 3 }
    public enum WdCellVerticalAlignment { wdCellAlignVerticalTop = 0, wdCellAlignVerticalCenter = 1, wdCellAlignVerticalBottom = 3 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2, wdAlignParagraphJustify = 3 }
    public enum WdColor { wdColorAutomatic = -16777216, wdColorGray10 = 15132390 }
    public enum WdRowAlignment { wdAlignRowLeft = 0, wdAlignRowCenter = 1, wdAlignRowRight = 2 }
    public enum WdBreakType { wdPageBreak = 7 }
    public enum WdGoToItem { wdGoToPage = 1 }
    public enum WdGoToDirection { wdGoToFirst = 1, wdGoToLast = -1, wdGoToNext = 2, wdGoToPrevious = 3 }
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }
    public enum WdExportRange { wdExportAllDocument = 0 }
    public enum WdExportItem { wdExportDocumentContent = 0 }
    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0 }

    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public class Application
    {
        /// <summary>
        /// Every construction throws here, so none of the members below runs on a built
        /// Application; the real Word class starts Word.
        /// </summary>
        public Application()
        {
            // REGDB_E_CLASSNOTREG: what COM answers where Word is not installed
            throw new COMException("Microsoft Word is not installed on this machine.", unchecked((int)0x80040154));
        }
        public bool Visible { get; set; }
        public Documents Documents { get; } = new Documents();
        public Selection Selection { get; } = new Selection();
        public Windows Windows { get; } = new Windows();
        public Window ActiveWindow { get; } = new Window();
        /// <summary>
        /// Never raised in this stub, where Word raises it before an open document closes.
        /// </summary>
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public void Quit(object SaveChanges = null, object OriginalFormat = null, object RouteDocument = null) { }
    }

    public class Documents
    {
        /// <summary>
        /// Always gives null and opens nothing in this stub, where Word opens the file and returns
        /// its Document.
        /// </summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null) => null;
    }

    public class Document
    {
        public Bookmarks Bookmarks { get; } = new Bookmarks();
        public PageSetup PageSetup { get; } = new PageSetup();
        public Tables Tables { get; } = new Tables();
        public Range Content { get; } = new Range();
        public Application Application { get; set; }
        /// <summary>
        /// Start and End are ignored: each call returns a new empty Range, whose Start, End and
        /// Text keep their defaults.
        /// </summary>
        public Range Range(object Start = null, object End = null) => new Range();
        public void Save() { }
        /// <summary>
        /// Writes no file in this stub, where Word exports the document to a PDF or XPS file at
        /// OutputFileName.
        /// </summary>
        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport = false,
            WdExportOptimizeFor OptimizeFor = 0, WdExportRange Range = 0, int From = 1, int To = 1, WdExportItem Item = 0,
            bool IncludeDocProps = false, bool KeepIRM = true, WdExportCreateBookmarks CreateBookmarks = 0,
            bool DocStructureTags = true, bool BitmapMissingFonts = true, bool UseISO19005_1 = false, object FixedFormatExtClassPtr = null) { }
    }

    public class Font { public float Size { get; set; } public int Bold { get; set; } }
    public class Shading { public WdColor BackgroundPatternColor { get; set; } }
    public class ParagraphFormat
    {
        public WdParagraphAlignment Alignment { get; set; }
        public float SpaceBefore { get; set; }
        public float SpaceAfter { get; set; }
        public void Space1() { }
    }
    public class Cells { public WdCellVerticalAlignment VerticalAlignment { get; set; } }

    public class InlineShape { public float Width { get; set; } public float Height { get; set; } }
    public class InlineShapes
    {
        /// <summary>
        /// The picture file is not read: the shape is new, with zero Width and Height, where Word
        /// inserts the picture and sizes the shape to it.
        /// </summary>
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null) => new InlineShape();
    }

    public class Range
    {
        public int Start { get; set; }
        public int End { get; set; }
        public string Text { get; set; }
        public Font Font { get; } = new Font();
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
        public Cells Cells { get; } = new Cells();
        public Shading Shading { get; } = new Shading();
        public InlineShapes InlineShapes { get; } = new InlineShapes();
        public void InsertBreak(ref object Type) { }
        /// <summary>
        /// Leaves Text unchanged in this stub, where Word appends the text to the end of the range.
        /// </summary>
        public void InsertAfter(string Text) { }
        public void InsertParagraphAfter() { }
        public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null) { }
        // called through dynamic with (ref object, ref int, ref int, 13 objects): the parameters keep that shape
        public Table ConvertToTable(ref object Separator, ref int NumRows, ref int NumColumns, object InitialColumnWidth = null,
            object Format = null, object ApplyBorders = null, object ApplyShading = null, object ApplyFont = null, object ApplyColor = null,
            object ApplyHeadingRows = null, object ApplyLastRow = null, object ApplyFirstColumn = null, object ApplyLastColumn = null,
            object AutoFit = null, object AutoFitBehavior = null, object DefaultTableBehavior = null) => null;
    }

    public class Bookmark
    {
        public string Name { get; set; }
        public int Start { get; set; }
        public Range Range { get; set; }
        public void Delete() { }
    }
    public class Bookmarks : IEnumerable
    {
        private readonly List<Bookmark> items = new List<Bookmark>();
        public Bookmark this[object Index] => null;
        /// <summary>
        /// Always false in this stub, and the bookmark list enumerates empty, where Word reports
        /// the bookmarks the document holds.
        /// </summary>
        public bool Exists(string Name) => false;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Cell { public Range Range { get; } = new Range(); }
    public class CellsOfRow { public Cell this[int Index] => null; }
    public class Row
    {
        public int HeadingFormat { get; set; }
        public CellsOfRow Cells { get; } = new CellsOfRow();
        public Range Range { get; } = new Range();
        public void Delete() { }
    }
    public class Rows { public int Count { get; set; } public Row this[int Index] => null; public WdRowAlignment Alignment { get; set; } }
    public class Column { public float PreferredWidth { get; set; } }
    public class Columns { public Column this[int Index] => null; }
    public class Borders { public int Enable { get; set; } }
    public class Table
    {
        public Rows Rows { get; } = new Rows();
        public Columns Columns { get; } = new Columns();
        public Borders Borders { get; } = new Borders();
        public Range Range { get; } = new Range();
    }
    public class Tables { public int Count { get; set; } public Table this[int Index] => null; }
    public class PageSetup { public float PageWidth { get; set; } public float LeftMargin { get; set; } public float RightMargin { get; set; } }
    /// <summary>
    /// Always gives null in this stub, where Word moves the selection and returns the Range it went
    /// to.
    /// </summary>
    public class Selection { public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name) => null; }
    public class Window { public int Hwnd { get; set; } }
    public class Windows { public int Count { get; set; } }
}
