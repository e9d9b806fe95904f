/*
 * Tests snip editing, page comments and reference numbering on an in-memory ProjectState that
 * holds two documents: d1 with two pages and d2 with one. SnipEditor and CommentService change the
 * project and save it through a ProjectFileStore rooted in a per-test temp folder. Reload reads
 * that folder back with a new store, so a test can prove the change reached disk. BreakStore turns
 * the store's working directory into a plain file, so every later save fails and a test can check
 * that the in-memory edit was rolled back. XrefNumbering works on the project alone, or on a
 * shared vault folder, and never touches the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Licensing;
using Xunit;
using Zendabex.Core.Models;

namespace Zendabex.Tests
{
    public class SnipTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "zdx-snip-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Tests add snips and links to this object directly; the editors change it in place, so
        /// assertions read it after each call.
        /// </summary>
        private readonly ProjectState project = new ProjectState();
        private ProjectFileStore store;

        // Created on first use, so the Xref tests do not depend on the project store.
        private ProjectFileStore Store => store ??= new ProjectFileStore(root);
        /// <summary>
        /// A new editor is built on every access, but it shares Store and the project, so no state
        /// is kept in the editor between calls.
        /// </summary>
        private SnipEditor Editor => new SnipEditor(Store, new DateParser());

        public SnipTests()
        {
            Directory.CreateDirectory(root);
            // PageCount sets the valid page range: 1 to 2 for d1, which is why page 3 and page 0
            // are refused in the comment theory.
            project.Documents.Add(new DocumentRecord { Id = "d1", OriginalName = "a.pdf", PageCount = 2 });
            project.Documents.Add(new DocumentRecord { Id = "d2", OriginalName = "b.pdf", PageCount = 1 });
        }

        public void Dispose()
        {
            // The Exists check allows the folder to have been removed already.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private SnipRecord Snip(string id, string text = "Acme")
        {
            // The snip is added directly, not through the editor, so it creates no audit entry and
            // nothing is saved until an editor call saves.
            var snip = new SnipRecord { Id = id, DocumentId = "d1", PageNumber = 1, X = 0.1, Y = 0.1, Width = 0.2, Height = 0.1, RawText = text, ExtractedValue = text, WorksheetName = "Sheet1", CellAddress = "A1" };
            project.Snips.Add(snip);
            return snip;
        }

        private static CellLinkRecord Link(string cell, params string[] snipIds)
            => new CellLinkRecord { WorksheetName = "Sheet1", CellAddress = cell, SnipIds = snipIds.ToList() };

        /// <summary>
        /// A fresh store on the same root reads only what was written to disk, not the in-memory
        /// project.
        /// </summary>
        private ProjectState Reload() => new ProjectFileStore(root).LoadProject(null);

        /// <summary>Makes every later save fail: the store can no longer create its documents folder.</summary>
        private void BreakStore()
        {
            // A directory is deleted first because a file cannot be written over it; the file left
            // at that path then stops the store from creating its folder.
            if (Directory.Exists(Store.WorkingDirectory)) Directory.Delete(Store.WorkingDirectory, true);
            File.WriteAllText(Store.WorkingDirectory, "not a folder");
        }

        [Fact]
        public void AddSnips_GivesDistinctIds_AndTheProjectReloads()
        {
            var rect = new NormalizedRect(0.1, 0.1, 0.2, 0.05);
            var first = Editor.CreateSnip(project, "d1", 1, rect, SnipType.Text, "Acme", "Sheet1", "A1", "Ann");
            var second = Editor.CreateSnip(project, "d1", 2, rect, SnipType.Text, "Acme", "Sheet1", "A2", "Ann");

            // Both snips are added in one call; ids are assigned here, and each snip produces one
            // AddSnip audit entry.
            Editor.AddSnips(project, new[] { first, second });

            Assert.False(string.IsNullOrEmpty(first.Id));
            Assert.NotEqual(first.Id, second.Id);
            var reloaded = Reload();
            // The reloaded project keeps the order in which the snips were added.
            Assert.Equal(new[] { first.Id, second.Id }, reloaded.Snips.Select(s => s.Id));
            Assert.Equal(2, reloaded.AuditTrail.Count(a => a.Action == AuditActions.AddSnip));
        }

        [Fact]
        public void CreateSnip_TextSnipWithNumericText_IsInferredAsNumber()
        {
            // "1.234,56" uses a dot for thousands and a comma for decimals, so it is read as
            // 1234.56 and the Text snip is turned into a Number.
            var snip = Editor.CreateSnip(project, "d1", 1, new NormalizedRect(0, 0, 1, 1), SnipType.Text, "1.234,56", "Sheet1", "B2", "Ann");

            Assert.Equal(SnipType.Number, snip.Type);
            // SourceType keeps the type that was asked for, while Type holds the inferred type.
            Assert.Equal(SnipType.Text, snip.SourceType);
            Assert.Equal("1234.56", snip.ExtractedValue);
        }

        [Fact]
        public void UpdateSnip_MovesAndRewritesDegenerateSnip_AndResetsReview()
        {
            var snip = Snip("s1");
            // A zero width makes the snip degenerate; the update must still replace all four
            // coordinates.
            snip.Width = 0;
            snip.Status = ReviewStatus.Reviewed;
            snip.ReviewedBy = "Bob";
            snip.ReviewedAtUtc = DateTime.UtcNow;

            // Any edit resets the review: status goes back to Prepared, the reviewer becomes empty
            // and the review time becomes null.
            Editor.UpdateSnip(project, "s1", new NormalizedRect(0.5, 0.6, 0.2, 0.1), "Beta", "Ann");

            Assert.Equal(new[] { 0.5, 0.6, 0.2, 0.1 }, new[] { snip.X, snip.Y, snip.Width, snip.Height });
            Assert.Equal("Beta", snip.RawText);
            Assert.Equal(ReviewStatus.Prepared, snip.Status);
            Assert.Equal(string.Empty, snip.ReviewedBy);
            Assert.Null(snip.ReviewedAtUtc);
            Assert.Equal("Beta", Reload().Snips.Single().RawText);
        }

        [Fact]
        public void UpdateSnip_SaveFailure_RollsBackTheEdit()
        {
            var snip = Snip("s1");
            snip.Status = ReviewStatus.Reviewed;
            snip.ReviewedBy = "Bob";
            // The chained assignment keeps the exact timestamp, so the rollback can be checked for
            // equality.
            var reviewedAt = snip.ReviewedAtUtc = DateTime.UtcNow;
            BreakStore();

            // Any exception type is accepted, because the failure comes from the file system
            // through the store.
            Assert.ThrowsAny<Exception>(() => Editor.UpdateSnip(project, "s1", new NormalizedRect(0.5, 0.6, 0.2, 0.1), "Beta", "Ann"));

            // After the failed save, the coordinates, text, review fields and audit trail must all
            // be back as they were before the call.
            Assert.Equal(new[] { 0.1, 0.1, 0.2, 0.1 }, new[] { snip.X, snip.Y, snip.Width, snip.Height });
            Assert.Equal("Acme", snip.RawText);
            Assert.Equal(ReviewStatus.Reviewed, snip.Status);
            Assert.Equal("Bob", snip.ReviewedBy);
            Assert.Equal(reviewedAt, snip.ReviewedAtUtc);
            Assert.Empty(project.AuditTrail);
        }

        [Fact]
        public void SetSnipReview_RecordsReviewer_AndPreparedClearsIt()
        {
            var snip = Snip("s1");

            // Reviewed records who reviewed and when; setting Prepared below clears both again.
            Editor.SetSnipReview(project, "s1", ReviewStatus.Reviewed, "ok", "Bob");
            Assert.Equal("Bob", snip.ReviewedBy);
            Assert.NotNull(snip.ReviewedAtUtc);

            Editor.SetSnipReview(project, "s1", ReviewStatus.Prepared, "", "Bob");
            Assert.Equal(string.Empty, snip.ReviewedBy);
            Assert.Null(snip.ReviewedAtUtc);
        }

        [Fact]
        public void RemoveCellLinksAndSnips_KeepsSnipsStillLinkedElsewhere()
        {
            Snip("s1"); Snip("s2"); Snip("s3");
            project.CellLinks = new List<CellLinkRecord> { Link("A1", "s1", "s2"), Link("B1", "s2"), Link("C1", "s3") };

            // A new record with the same sheet, cell and ids is passed, not the stored instance.
            // s1 appears only in A1, so it is deleted; s2 is still linked from B1, so it stays.
            // The return value of 1 counts the snips deleted.
            var removed = Editor.RemoveCellLinksAndSnips(project, new[] { Link("A1", "s1", "s2") }, "Ann");

            Assert.Equal(1, removed);
            Assert.Equal(new[] { "s2", "s3" }, project.Snips.Select(s => s.Id));
            // Only the A1 link is removed; B1 and C1 remain in their original order.
            Assert.Equal(new[] { "B1", "C1" }, project.CellLinks.Select(l => l.CellAddress));
            Assert.Equal(new[] { "s2", "s3" }, Reload().Snips.Select(s => s.Id));
        }

        [Fact]
        public void RemoveSnip_DropsItFromLinks_AndDropsLinksLeftEmpty()
        {
            Snip("s1"); Snip("s2");
            project.CellLinks = new List<CellLinkRecord> { Link("A1", "s1", "s2"), Link("B1", "s2") };

            // s2 is removed from A1's id list; B1 held only s2, so that link is dropped once it is
            // empty.
            Editor.RemoveSnip(project, "s2", "Ann");

            Assert.Equal(new[] { "s1" }, project.Snips.Select(s => s.Id));
            var link = Assert.Single(project.CellLinks);
            Assert.Equal("A1", link.CellAddress);
            Assert.Equal(new[] { "s1" }, link.SnipIds);
        }

        [Fact]
        public void CommentService_AddsUpdatesInPlaceAndRemoves()
        {
            var service = new CommentService(Store);
            var comments = project.Documents[0].Comments;
            var anchor = new NormalizedRect(0.1, 0.1, 0.3, 0.1);

            // The text is trimmed, so " First " is stored as "First".
            var first = service.AddComment(project, "d1", 1, anchor, " First ");
            var second = service.AddComment(project, "d1", 2, anchor, "Second");
            Assert.False(string.IsNullOrEmpty(first.Id));
            Assert.Equal("First", first.Text);

            // Passing an existing id together with a font size updates that comment in place, so
            // the order first, second is kept.
            var updated = service.AddComment(project, "d1", 1, anchor, "Changed", first.Id, 20);
            Assert.Equal(new[] { first.Id, second.Id }, comments.Select(c => c.Id));
            Assert.Equal("Changed", comments[0].Text);
            Assert.Equal(20, updated.FontSize);

            service.RemoveComment(project, "d1", second.Id);
            Assert.Equal(new[] { first.Id }, comments.Select(c => c.Id));
            // The reload confirms that both the update and the removal were saved.
            Assert.Equal(new[] { "Changed" }, Reload().Documents[0].Comments.Select(c => c.Text));
        }

        [Theory]
        [InlineData(1, 0, 16.0)]     // blank text
        [InlineData(1, 2001, 16.0)]  // text too long
        [InlineData(1, 5, 5.9)]      // font too small
        [InlineData(1, 5, 72.1)]     // font too large
        [InlineData(3, 5, 16.0)]     // page beyond PageCount
        [InlineData(0, 5, 16.0)]     // page below 1
        public void AddComment_RefusesInvalidInput(int page, int textLength, double fontSize)
        {
            // A length of 0 becomes three spaces, so the blank-text check is tested on whitespace
            // rather than on an empty string.
            var text = textLength == 0 ? "   " : new string('x', textLength);

            Assert.ThrowsAny<ArgumentException>(() =>
                new CommentService(Store).AddComment(project, "d1", page, new NormalizedRect(0.1, 0.1, 0.3, 0.1), text, null, fontSize));
            // A refused call must not leave a partial comment behind.
            Assert.Empty(project.Documents[0].Comments);
        }

        [Fact]
        public void ReserveReference_TakesNumberOnce_AndOffersOnlyFreeOrOwnNumbers()
        {
            var d1 = project.Documents[0];
            var d2 = project.Documents[1];

            XrefNumbering.ReserveReference(project, d1, "REF", 1);
            // " ref " is trimmed and upper-cased to "REF", so d2 now holds REF 3 beside d1's REF
            // 1.
            XrefNumbering.ReserveReference(project, d2, " ref ", 3);

            Assert.Equal(("REF", 1), (d1.TestReference, d1.ReferenceNumber));
            // A number is taken only once per reference, so d2 cannot also take REF 1.
            Assert.Throws<InvalidOperationException>(() => XrefNumbering.ReserveReference(project, d2, "REF", 1));
            Assert.Equal(2, XrefNumbering.GetFirstAvailableNumber(project, "REF"));
            Assert.Equal(1, XrefNumbering.GetFirstAvailableNumber(project, "OTHER"));
            // d1 is offered its own 1, the free 2 and then 4; 3 is skipped because d2 holds it.
            Assert.Equal(new[] { 1, 2, 4 }, XrefNumbering.GetReservedNumbersForDocument(project, "REF", "d1").Take(3));
        }

        [Fact]
        public void ReserveReferenceIfUnused_LetsOnlyTheHolderRetakeItsNumber()
        {
            var d1 = project.Documents[0];
            XrefNumbering.ReserveReferenceIfUnused(project, d1, "REF", 5);

            // The holder retaking its own number is a no-op and adds no second reservation.
            XrefNumbering.ReserveReferenceIfUnused(project, d1, "REF", 5);

            Assert.Single(project.XrefReservations);
            Assert.Throws<InvalidOperationException>(() => XrefNumbering.ReserveReferenceIfUnused(project, project.Documents[1], "REF", 5));
        }

        [Fact]
        public void ReserveReference_SharedLedgerBlocksNumberTakenByAnotherCopyOfTheProject()
        {
            var vault = Path.Combine(root, "vault");
            project.SharedVaultPath = vault;
            // Same ProjectId and vault as the project under test, so both copies use one ledger in
            // the vault folder.
            var other = new ProjectState { ProjectId = project.ProjectId, SharedVaultPath = vault };
            var otherDoc = new DocumentRecord { Id = "x1", PageCount = 1 };
            other.Documents.Add(otherDoc);

            XrefNumbering.ReserveReference(other, otherDoc, "REF", 1);

            // The project has no local reservation, yet the ledger entry written by the other copy
            // makes 2 the first free number.
            Assert.Equal(2, XrefNumbering.GetFirstAvailableNumber(project, "REF"));
            Assert.ThrowsAny<Exception>(() => XrefNumbering.ReserveReference(project, project.Documents[0], "REF", 1));
            // The refused reservation leaves no local entry behind.
            Assert.Empty(project.XrefReservations);
            // A fresh ProjectState pointed at the same vault still gets 1, so the ledger entry
            // does not apply to it.
            Assert.Equal(1, XrefNumbering.GetFirstAvailableNumber(new ProjectState { SharedVaultPath = vault }, "REF"));
        }
    }
}
