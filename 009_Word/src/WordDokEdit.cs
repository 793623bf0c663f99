using System;

namespace Word
{
    using Word = Microsoft.Office.Interop.Word;

    // the half of WordDok that opens a document and fills it: bookmarks, pictures, appended documents
    public partial class WordDok
    {
        public bool OpenFile(string path, bool visible, out string error)
        {
            error = "";
            try
            {
                filePath = path;
                missing = System.Reflection.Missing.Value;
                winWord = new Word.Application();
                winWord.Visible = visible;
                winWord.DocumentBeforeClose += winWord_DocumentBeforeClose;
                _wordDocument = winWord.Documents.Open(filePath, missing, false, missing, missing, missing, missing, missing, missing, missing, missing, visible);
                return _wordDocument != null;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Close();
                return false;
            }
        }

        private Word.Range GetBookmarkRange(string bookmark)
        {
            if (_wordDocument == null || !_wordDocument.Bookmarks.Exists(bookmark))
                return null;
            return _wordDocument.Bookmarks[bookmark].Range;
        }

        private Word.Range GetEndRange()
        {
            return Document.Range(Document.Content.End - 1, Document.Content.End - 1);
        }

        public void ReplaceBookmarkWithText(string bookmark, string text)
        {
            Word.Range range = GetBookmarkRange(bookmark);
            if (range != null)
                range.Text = text;
        }

        public void ReplaceBookmarkWithImage(string bookmark, string imagePath)
        {
            Word.Range range = GetBookmarkRange(bookmark);
            if (range == null)
                return;
            range.Text = "";
            range.InlineShapes.AddPicture(imagePath, false, true, range);
        }

        public void ReplaceBookmarkWithTable(string bookmark, Table table)
        {
            Word.Range range = GetBookmarkRange(bookmark);
            if (range != null)
                ReplaceRangeWithTable(range, table);
        }

        public void RemoveBookmark(string bookmark)
        {
            if (GetBookmarkRange(bookmark) != null)
                _wordDocument.Bookmarks[bookmark].Delete();
        }

        // picture in a paragraph of its own at the end of the document, scaled by sizeFactor
        public void AddPicture(string imgPath, bool linkToFile, double sizeFactor)
        {
            GetEndRange().InsertParagraphAfter();
            AddPictureInline(imgPath, linkToFile, sizeFactor);
        }

        // picture at the end of the document's last line, scaled by sizeFactor
        public void AddPictureInline(string imgPath, bool linkToFile, double sizeFactor)
        {
            Word.Range range = GetEndRange();
            Word.InlineShape shape = range.InlineShapes.AddPicture(imgPath, linkToFile, true, range);
            shape.Width = (float)(shape.Width * sizeFactor);
            shape.Height = (float)(shape.Height * sizeFactor);
        }

        public void AddSpaceInline()
        {
            GetEndRange().InsertAfter(" ");
        }

        // appends the other document at the end of this one; it is saved first, as it runs in another Word instance
        public void AddDocument(WordDok wordDok)
        {
            wordDok.SaveFile();
            GetEndRange().InsertFile(wordDok.filePath);
        }
    }
}
