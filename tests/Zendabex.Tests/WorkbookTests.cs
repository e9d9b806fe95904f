/*
 * Tests how WorkbookTracker opens, saves, locks and reloads the project tied to a workbook through
 * ExcelApplication. They also cover how SnipCellWriter writes, tags, tints, snapshots and reads
 * cells, and how ProofTracker and DocumentRecordResolver handle proof names and imports. Each test
 * instance owns a fresh temp folder, Excel application and tracker, and Dispose releases the
 * tracker before deleting the folder. NewBook saves every workbook as Book.xlsx in that folder
 * before Open sees it. OpenWithSnip builds the common case of one submitted document with a number
 * snip written into Sheet1!B2.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using App.Dialogs;
using ExcelStandIn;
using Licensing;
using Xunit;
using Zendabex.Core.Models;
using ZendaBex.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Zendabex.Tests
{
    public sealed class WorkbookTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-book-" + Guid.NewGuid().ToString("N"));
        private readonly ExcelApplication excel = new ExcelApplication();
        private readonly WorkbookTracker tracker = new WorkbookTracker();

        public WorkbookTests() { Directory.CreateDirectory(temp); }

        public void Dispose()
        {
            // The tracker is disposed first, then the folder is deleted. IO and access errors from
            // the delete are swallowed so cleanup never fails a test.
            tracker.Dispose();
            try { Directory.Delete(temp, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        private string BookPath => Path.Combine(temp, "Book.xlsx");

        /// <summary>
        /// The workbook is saved at once so it has a file path, because Open refuses a workbook
        /// that was never saved.
        /// </summary>
        private ExcelWorkbook NewBook()
        {
            var book = excel.Add();
            book.SaveAs(BookPath);
            return book;
        }

        /// <summary>
        /// The address may name several areas, such as "A1,C3", which ValidateWritable rejects.
        /// </summary>
        private static Excel.Range Cell(ExcelWorkbook book, string address) => ((Excel.Worksheet)book.Sheet("Sheet1")).Range[address];

        /// <summary>
        /// The file only holds text. The default content starts with a PDF header, and callers can
        /// pass other content to test files that are not PDFs.
        /// </summary>
        private string Pdf(string name, string content = "%PDF-1.4 invoice")
        {
            string path = Path.Combine(temp, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A project with one imported PDF and one number snip written into Sheet1!B2.</summary>
        private (ExcelWorkbook book, DocumentRecord doc, SnipRecord snip) OpenWithSnip()
        {
            var book = NewBook();
            tracker.Open(book);
            // The document is submitted through the tracker, so it lands in the project that Open
            // created.
            var doc = DocumentRecordResolver.SubmitDocument(tracker, Pdf("invoice.pdf"), "Invoices", true, CancellationToken.None);
            var snip = new SnipRecord { Id = "s1", DocumentId = doc.Id, PageNumber = 1, Type = SnipType.Number, ExtractedValue = "42.5" };
            // The snip is registered in the project state and also tagged into B2, so both sides
            // agree before a test syncs or saves.
            tracker.State().Snips.Add(snip);
            new SnipCellWriter(excel).WriteSnipCell(Cell(book, "B2"), snip, doc);
            return (book, doc, snip);
        }

        [Fact]
        public void Open_WithNothing_StartsAnEmptyProject_AndMarksTheWorkbookUnsaved()
        {
            var book = NewBook();
            tracker.Open(book);
            // A fresh project has no documents and records the workbook's full path. It leaves the
            // workbook unsaved and writes its state file at once.
            Assert.Empty(tracker.State().Documents);
            Assert.Equal(book.FullName, tracker.State().WorkbookPath);
            Assert.False(book.Saved);
            Assert.True(File.Exists(tracker.Archive().StateFilePath));
        }

        [Fact]
        public void Open_RefusesAnUnsavedWorkbook()
        {
            Assert.Throws<InvalidOperationException>(() => tracker.Open(excel.Add()));
        }

        [Fact]
        public void Open_WithALegacyFolderBesideTheWorkbook_LoadsItsProject()
        {
            // Book_Zendabex sits beside Book.xlsx. The assertions check that its project is read,
            // but the tracker's archive root is a different folder.
            var legacy = new ProjectFileStore(Path.Combine(temp, "Book_Zendabex"));
            legacy.SaveProject(new ProjectState { TestReference = "TR-7" });
            tracker.Open(NewBook());
            Assert.Equal("TR-7", tracker.State().TestReference);
            Assert.NotEqual(legacy.RootDirectory, tracker.Archive().RootDirectory);
        }

        [Fact]
        public void Save_EmbedsTheProjectInTheWorkbook_AndAReopenReadsItBack()
        {
            var (book, doc, snip) = OpenWithSnip();
            // Save(false) embeds the project before the workbook is written, so the file on disk
            // carries it.
            tracker.Save(false);
            Assert.True(book.Save());
            Assert.True(book.Close());

            var reopened = excel.Open(BookPath);
            using (var second = new WorkbookTracker())
            {
                second.Open(reopened);
                var loaded = Assert.Single(second.State().Documents);
                // The document file comes back out of the workbook with the same SHA-256 it had on
                // import.
                Assert.Equal(doc.Sha256, DocumentFileImporter.ComputeSha256(second.Archive().EnsureDocumentFile(loaded)));
                Assert.Equal(("Sheet1", "B2"), (second.State().Snips.Single().WorksheetName, second.State().Snips.Single().CellAddress));
                Assert.Equal(new[] { snip.Id }, new SnipCellWriter(excel).GetTags(Cell(reopened, "B2")));
                // Nothing changed since the save, so the reopened workbook stays saved.
                Assert.True(reopened.Saved);
            }
        }

        [Fact]
        public void Save_PushesTheDocumentsToTheVault_WhenAVaultPathIsSet()
        {
            var (_, doc, _) = OpenWithSnip();
            var vault = Path.Combine(temp, "vault");
            tracker.State().SharedVaultPath = vault;
            tracker.Save(false);
            Assert.True(File.Exists(DocumentStore.GetDocumentPath(vault, doc)));
        }

        [Fact]
        public void Save_IsRefusedWhileLocked_AndWhenTheWorkbookIsReadOnly()
        {
            OpenWithSnip();
            // While the tracker is locked, Save(false) throws; unlocking allows it again.
            tracker.SetLocked(true);
            Assert.Throws<InvalidOperationException>(() => tracker.Save(false));
            tracker.SetLocked(false);
            tracker.Save(false);

            using (var readOnly = new WorkbookTracker())
            {
                var book = excel.Open(BookPath, readOnly: true);
                readOnly.Open(book);
                // On a read-only workbook, Save(false) throws, while Save(true) is accepted.
                Assert.Throws<InvalidOperationException>(() => readOnly.Save(false));
                readOnly.Save(true);
            }
        }

        [Fact]
        public void SyncCellLinks_RebuildsLinksFromTaggedCells_AndWritesOnlyOnAChange()
        {
            var (book, _, snip) = OpenWithSnip();
            tracker.SyncCellLinks();
            var link = Assert.Single(tracker.State().CellLinks);
            Assert.Equal(("Sheet1", "B2", snip.Id), (link.WorksheetCodeName, link.CellAddress, link.SnipIds.Single()));
            // A second sync with no changed tag must leave Revision as it is.
            var revision = tracker.State().Revision;
            tracker.SyncCellLinks();
            Assert.Equal(revision, tracker.State().Revision);

            // A tag moved to another cell moves the link and the snip's location with it.
            var writer = new SnipCellWriter(excel);
            writer.ClearSnipTag(Cell(book, "B2"));
            // The tag moves to C3 with a null document.
            writer.ApplySnipTag(Cell(book, "C3"), snip, null);
            tracker.SyncCellLinks();
            Assert.Equal("C3", tracker.State().CellLinks.Single().CellAddress);
            Assert.Equal("C3", snip.CellAddress);
            Assert.NotEqual(revision, tracker.State().Revision);
        }

        /// <summary>
        /// A date serial is 36526 in the 1900 system and 35064 in the 1904 system for the same day,
        /// 1462 days apart. Text keeps "007" by using the "@" format, and only Sum writes a
        /// formula.
        /// </summary>
        [Theory]
        [InlineData(SnipType.Text, "007", false, "007", "@")]
        [InlineData(SnipType.Number, "1234.5", false, 1234.5, "General")]
        [InlineData(SnipType.Date, "2000-01-01", false, 36526.0, "dd.mm.yyyy")]
        [InlineData(SnipType.Date, "2000-01-01", true, 35064.0, "dd.mm.yyyy")]
        [InlineData(SnipType.Sum, "12.5", false, 12.5, "General")]
        public void WriteSnipCell_WritesTheValue_TagsAndTintsTheCell(SnipType type, string value, bool date1904, object expected, string format)
        {
            var book = NewBook();
            book.Date1904 = date1904;
            var cell = Cell(book, "D4");
            var snip = new SnipRecord { Id = "s9", Type = type, ExtractedValue = value };
            var writer = new SnipCellWriter(excel);
            writer.WriteSnipCell(cell, snip, new DocumentRecord());
            Assert.Equal(expected, (object)cell.Value2);
            Assert.Equal(format, (string)cell.NumberFormat);
            Assert.Equal(type == SnipType.Sum, (bool)cell.HasFormula);
            Assert.Equal(new[] { "s9" }, writer.GetTags(cell));
            // Interior.Color holds an OLE colour, so the expected tint is converted with
            // ColorTranslator.ToOle.
            Assert.Equal(ColorTranslator.ToOle(IconFactory.RecordTintColor(snip)), (int)cell.Interior.Color);
            // Read through Value, the date cell yields the same calendar day whichever date system
            // the book uses.
            if (type == SnipType.Date) Assert.Equal(new DateTime(2000, 1, 1), (DateTime)cell.get_Value(Type.Missing));
        }

        [Fact]
        public void CaptureSnapshot_Restore_UndoesAWrite()
        {
            var book = NewBook();
            var cell = Cell(book, "A1");
            cell.Value2 = "old";
            cell.AddComment("note");
            var writer = new SnipCellWriter(excel);
            // The snapshot is taken before the write, and Restore must bring back the value,
            // format, fill, comment and tags.
            var snapshot = writer.CaptureSnapshot(cell);
            writer.WriteSnipCell(cell, new SnipRecord { Id = "s1", Type = SnipType.Number, ExtractedValue = "5" }, new DocumentRecord());
            snapshot.Restore();
            Assert.Equal("old", (string)cell.Value2);
            Assert.Equal("General", (string)cell.NumberFormat);
            Assert.Equal((int)Excel.XlPattern.xlPatternNone, (int)cell.Interior.Pattern);
            Assert.Equal("note", cell.Comment.Text());
            Assert.Empty(writer.GetTags(cell));
            // No workbook name may remain after the restore.
            Assert.Equal(0, book.Names.Count);
        }

        [Fact]
        public void ApplyProjectTags_RemovingASnip_RetintsForTheRest_AndClearsTheLastOne()
        {
            var book = NewBook();
            var cell = Cell(book, "A3");
            var doc = new DocumentRecord { Id = "d1" };
            var project = new ProjectState { Documents = { doc } };
            project.Snips.Add(new SnipRecord { Id = "s1", DocumentId = "d1", Type = SnipType.Exception });
            project.Snips.Add(new SnipRecord { Id = "s2", DocumentId = "d1", Type = SnipType.Number });
            var writer = new SnipCellWriter(excel);
            writer.ApplySnipTag(cell, project.Snips[0], doc);
            writer.ApplySnipTag(cell, project.Snips[1], doc);
            // The second argument is the snip id being removed. The cell keeps s1's tag and is
            // retinted with s1's colour.
            writer.ApplyProjectTags(cell, "s2", project);
            Assert.Equal(new[] { "s1" }, writer.GetTags(cell));
            Assert.Equal(ColorTranslator.ToOle(IconFactory.RecordTintColor(project.Snips[0])), (int)cell.Interior.Color);
            // Removing the last snip clears the fill pattern as well as the tags.
            writer.ApplyProjectTags(cell, "s1", project);
            Assert.Empty(writer.GetTags(cell));
            Assert.Equal((int)Excel.XlPattern.xlPatternNone, (int)cell.Interior.Pattern);
        }

        [Fact]
        public void ValidateWritable_RefusesAProtectedSheet_AndSeveralAreas()
        {
            var book = NewBook();
            Assert.Throws<InvalidOperationException>(() => SnipCellWriter.ValidateWritable(Cell(book, "A1,C3")));
            SnipCellWriter.ValidateWritable(Cell(book, "A1"));
            // Protecting the sheet's contents makes a single cell fail validation too.
            book.Sheet("Sheet1").ProtectContents = true;
            Assert.Throws<InvalidOperationException>(() => SnipCellWriter.ValidateWritable(Cell(book, "A1")));
        }

        [Fact]
        public void GetCellText_ReadsDatesAsDates_AndPadsExactlyThreeDecimals()
        {
            var book = NewBook();
            var writer = new SnipCellWriter(excel);
            writer.WriteSnipCell(Cell(book, "A1"), new SnipRecord { Id = "d", Type = SnipType.Date, ExtractedValue = "2024-02-29" }, new DocumentRecord());
            Cell(book, "A2").Value2 = 1.234;
            Cell(book, "A3").Value2 = 1.5;
            // A cell written as a date reads back as yyyy-MM-dd text, not as its serial number.
            Assert.Equal("2024-02-29", SnipCellWriter.GetCellText(Cell(book, "A1")));
            // A value with exactly three decimals gains a trailing zero, so 1.234 reads as 1.2340;
            // 1.5 has one decimal and stays as it is. With true as the second argument, the same
            // cell reads 1.234.
            Assert.Equal("1.2340", SnipCellWriter.GetCellText(Cell(book, "A2")));
            Assert.Equal("1.234", SnipCellWriter.GetCellText(Cell(book, "A2"), true));
            Assert.Equal("1.5", SnipCellWriter.GetCellText(Cell(book, "A3")));
        }

        [Fact]
        public void RefreshWorkbookTags_MovesCommentTagsIntoProofNames_AndKeepsTheUsersComment()
        {
            var book = NewBook();
            var cell = Cell(book, "A2");
            // The comment holds a user line followed by two prefixed tag lines.
            cell.AddComment("checked\n" + SnipCellWriter.SnipPrefix + " s1\n" + SnipCellWriter.SnipPrefix + " s2");
            var writer = new SnipCellWriter(excel);
            writer.RefreshWorkbookTags(book);
            Assert.Equal(new[] { "s1", "s2" }, writer.GetTags(cell));
            // Only the tag lines leave the comment; the user's line stays.
            Assert.Equal("checked", cell.Comment.Text());
        }

        [Fact]
        public void FindOrphanedNames_FindsNamesWhoseCellIsGone()
        {
            var book = NewBook();
            ProofTracker.SetProofNames(Cell(book, "A1"), new[] { "live" });
            // This name points to a sheet that does not exist.
            book.Names.Add("_ZendabexProof_gone_1", "='Removed'!$A$1", false);
            // This name spans several cells; together with the missing sheet, both are reported,
            // but the live name on A1 is not.
            book.Names.Add("_ZendabexProof_wide_1", "='Sheet1'!$A$1:$B$2", false);
            Assert.Equal(new[] { "gone", "wide" }, ProofTracker.FindOrphanedNames(book).OrderBy(k => k));
        }

        [Fact]
        public void LoadArchive_AttachesTheProjectFileAndItsFolders()
        {
            var source = new ProjectFileStore(Path.Combine(temp, "shared"));
            var state = new ProjectState();
            var doc = new DocumentFileImporter(source).ImportDocument(state, Pdf("a.pdf"), "alice");
            tracker.Open(NewBook());
            // The project file from another folder is attached, and WorkbookPath is rewritten to
            // this workbook.
            tracker.LoadArchive(source.StateFilePath);
            Assert.Equal(doc.Id, tracker.State().Documents.Single().Id);
            Assert.Equal(BookPath, tracker.State().WorkbookPath);
            // The document file is reachable from the tracker's own archive after the load.
            Assert.True(File.Exists(tracker.Archive().GetDocumentPath(tracker.State().Documents[0])));
        }

        [Fact]
        public void ImportFromVault_AttachesThePackage_DetachedFromItsVault()
        {
            var source = new ProjectFileStore(Path.Combine(temp, "src"));
            var state = new ProjectState { SharedVaultPath = Path.Combine(temp, "old-vault") };
            new DocumentFileImporter(source).ImportDocument(state, Pdf("b.pdf"), "alice");
            var package = Path.Combine(temp, "project.zip");
            // The package records a vault path, which the import must drop.
            ProjectArchive.SaveArchive(source, state, package, CancellationToken.None);
            var book = NewBook();
            tracker.Open(book);
            tracker.ImportFromVault(package);
            Assert.Single(tracker.State().Documents);
            // SharedVaultPath is cleared to empty, WorkbookPath points at this book, and the book
            // is left unsaved.
            Assert.Equal(("", BookPath), (tracker.State().SharedVaultPath, tracker.State().WorkbookPath));
            Assert.False(book.Saved);
        }

        [Fact]
        public void SubmitDocument_AWordFileNeedsWord_AndLeavesTheProjectUnchanged()
        {
            tracker.Open(NewBook());
            var word = Pdf("letter.docx", "PK not a pdf");
            // A .docx file whose content is not a PDF makes the submit throw, and no document is
            // added to the project.
            Assert.Throws<InvalidOperationException>(() => DocumentRecordResolver.SubmitDocument(tracker, word, null, true, CancellationToken.None));
            Assert.Empty(tracker.State().Documents);
        }
    }
}
