/*
 * Tests search and value matching over indexed pages built in memory, with no files involved.
 * Helpers build pages whose words carry a line number and a position, with the page text joined
 * from those words line by line, and documents whose PageCount equals the number of pages given.
 * The tests check CandidateFinder hits and their bounding boxes, other writings of numbers, dates
 * and accents, and result limits. They also check DocumentMatcher's first match per list,
 * combination scoring and blank placeholders, plus DateParser's number parsing and cell
 * normalization and DocumentFilter's category and id filtering.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Licensing;
using Xunit;
using Zendabex.Core.Models;

namespace Zendabex.Tests
{
    public class SearchTests
    {
        // A word is (text, line, x, y); all words are 0.1 wide and 0.05 high.
        private static PageTextRecord Page(int number, params (string Text, int Line, double X, double Y)[] words)
        {
            var page = new PageTextRecord { PageNumber = number };
            page.Words.AddRange(words.Select(w => new WordRecord { Text = w.Text, Line = w.Line, X = w.X, Y = w.Y, Width = 0.1, Height = 0.05 }));
            // GroupBy keeps lines in order of first appearance and words in their given order, so
            // page 2 of the first test reads "Invoice total\ndue".
            page.Text = string.Join("\n", page.Words.GroupBy(w => w.Line).Select(line => string.Join(" ", line.Select(w => w.Text))));
            return page;
        }

        private static ProjectState Project(params DocumentRecord[] documents)
        {
            var project = new ProjectState();
            project.Documents.AddRange(documents);
            return project;
        }

        private static DocumentRecord Doc(string id, params PageTextRecord[] pages)
            => new DocumentRecord { Id = id, OriginalName = id + ".pdf", PageCount = pages.Length, IndexedPages = pages.ToList() };

        /// <summary>
        /// Each inner array is one list of values to be found together; string arrays convert
        /// directly to the read-only list of lists the matcher takes.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<string>> Lists(params string[][] lists) => lists;

        [Fact]
        public void FindCandidates_TextQuery_ReturnsHitLocatedOnItsWords()
        {
            var project = Project(Doc("d1",
                Page(1, ("Summary", 0, 0.1, 0.1)),
                Page(2, ("Invoice", 0, 0.1, 0.3), ("total", 0, 0.3, 0.3), ("due", 1, 0.1, 0.5))));

            var hit = Assert.Single(CandidateFinder.FindCandidates(project, "invoice total"));

            Assert.Equal("d1", hit.DocumentId);
            Assert.Equal(2, hit.PageNumber);
            Assert.Equal("Invoice total", hit.Evidence);
            Assert.True(hit.HasLocation);
            // Box trace: the words start at x 0.1 and 0.3 and are 0.1 wide, so their union spans
            // 0.1 to 0.4, a width of 0.3; both sit at y 0.3 with height 0.05.
            Assert.Equal(0.1, hit.X, 6);
            Assert.Equal(0.3, hit.Y, 6);
            Assert.Equal(0.3, hit.Width, 6);
            Assert.Equal(0.05, hit.Height, 6);
        }

        [Theory]
        [InlineData("1234.50", "1234,50")]
        [InlineData("2024-03-01", "01.03.2024")]
        [InlineData("cafe", "Café")]
        public void FindCandidates_FindsOtherWritingsOfTheQuery(string query, string pageWord)
        {
            // Evidence must be the word as written on the page, not the query's writing.
            var project = Project(Doc("d1", Page(1, ("Amount", 0, 0.1, 0.1), (pageWord, 0, 0.3, 0.1))));

            var hit = Assert.Single(CandidateFinder.FindCandidates(project, query));

            Assert.Equal(pageWord, hit.Evidence);
            Assert.True(hit.HasLocation);
        }

        [Fact]
        public void FindCandidates_StopsAtMaxResults()
        {
            var project = Project(
                Doc("d1", Page(1, ("alpha", 0, 0.1, 0.1), ("alpha", 1, 0.1, 0.3))),
                Doc("d2", Page(1, ("alpha", 0, 0.1, 0.1))));

            // Three "alpha" words exist across the two documents; maxResults caps the count, and 0
            // returns nothing.
            Assert.Equal(3, CandidateFinder.FindCandidates(project, "alpha").Count);
            Assert.Equal(2, CandidateFinder.FindCandidates(project, "alpha", maxResults: 2).Count);
            Assert.Empty(CandidateFinder.FindCandidates(project, "alpha", maxResults: 0));
        }

        [Fact]
        public void FindFirstMatchPerList_ReturnsFirstPageHoldingAllValues()
        {
            // Page 1 of d1 has only the name; page 2 has both values, with the amount in
            // comma-decimal form. d2 page 1 also has both, yet the expected hit is d1 page 2.
            var project = Project(
                Doc("d1",
                    Page(1, ("Acme", 0, 0.1, 0.1)),
                    Page(2, ("Acme", 0, 0.1, 0.1), ("1.234,50", 1, 0.1, 0.3))),
                Doc("d2", Page(1, ("Acme", 0, 0.1, 0.1), ("1234.50", 0, 0.3, 0.1))));

            var results = new DocumentMatcher().FindFirstMatchPerList(project,
                Lists(new[] { "Acme", "1234.50" }, new[] { "Acme", "Nowhere" }), CancellationToken.None);

            // The second list contains "Nowhere", which is on no page, so its result is empty.
            var hit = Assert.Single(results[0]);
            Assert.Equal("d1", hit.DocumentId);
            Assert.Equal(2, hit.PageNumber);
            Assert.Equal(new[] { "Acme", "1.234,50" }, hit.Fields.Select(f => f.Evidence));
            Assert.Empty(results[1]);
        }

        [Fact]
        public void FindBestCombinations_ScoresCloseSamePageHitsAboveHitsOnDifferentPages()
        {
            var project = Project(Doc("d1",
                Page(1, ("Acme", 0, 0.1, 0.1), ("1.234,50", 0, 0.3, 0.1), ("Alpha", 1, 0.1, 0.6)),
                Page(2, ("Omega", 0, 0.1, 0.1))));

            var results = new DocumentMatcher().FindBestCombinations(project,
                Lists(new[] { "Acme", "1234.50" }, new[] { "Alpha", "Omega" }, new[] { "Acme" }), CancellationToken.None);

            var samePage = Assert.Single(results[0]);
            Assert.Equal(1, samePage.PageNumber);
            // The close same-page pair must score at least 0.8, and the cross-page pair must score
            // below it.
            Assert.True(samePage.Score >= 0.8, "score " + samePage.Score);
            Assert.Equal(new[] { "Acme", "1.234,50" }, samePage.Fields.Select(f => f.Evidence));
            var acrossPages = Assert.Single(results[1]);
            Assert.True(acrossPages.Score < 0.8, "score " + acrossPages.Score);
            Assert.Equal(new[] { 1, 2 }, acrossPages.Fields.Select(f => f.PageNumber));
            // The single-value list is expected to give no combination.
            Assert.Empty(results[2]);
        }

        [Fact]
        public void FindListCandidates_TakesAPunctuationPlaceholderAsBlank()
        {
            var project = Project(Doc("d1",
                Page(1, ("Ref", 0, 0.1, 0.1), ("-", 0, 0.3, 0.1)),
                Page(2, ("Acme", 0, 0.1, 0.1))));
            var matcher = new DocumentMatcher();

            // A list of only "-" counts as all blank and yields nothing; with "Acme" added the hit
            // is page 2, even though page 1 holds a literal "-" word.
            Assert.Empty(matcher.FindListCandidates(project, new[] { "-" }));
            var hit = Assert.Single(matcher.FindListCandidates(project, new[] { "-", "Acme" }));
            Assert.Equal(2, hit.PageNumber);
        }

        [Theory]
        [InlineData("1.234,56", "1234.56")]
        [InlineData("1,234.56", "1234.56")]
        [InlineData("1'234.56", "1234.56")]
        [InlineData("-12", "-12")]
        [InlineData("(12)", "-12")]
        [InlineData("12.5", "12.5")]
        public void TryParseNumber_ReadsDocumentNumberFormats(string text, string expected)
        {
            // The cases cover comma or dot decimals, dot, comma or apostrophe thousands
            // separators, and parentheses read as a negative sign.
            Assert.True(new DateParser().TryParseNumber(text, out var value));
            Assert.Equal(decimal.Parse(expected, CultureInfo.InvariantCulture), value);
        }

        [Theory]
        [InlineData("01.02.2024")]
        [InlineData("abc")]
        [InlineData("1.23.4")]
        public void TryParseNumber_RefusesNonNumbers(string text)
        {
            // A dotted date, letters, and dots with uneven digit grouping are all refused.
            Assert.False(new DateParser().TryParseNumber(text, out _));
        }

        [Theory]
        [InlineData("01.03.2024", SnipType.Date, "2024-03-01")]
        [InlineData("1.234,56", SnipType.Number, "1234.56")]
        [InlineData(" Acme Ltd ", SnipType.Text, "Acme Ltd")]
        public void InferType_And_NormalizeForWorkbook_GiveTheInvariantCellValue(string text, SnipType type, string cellValue)
        {
            // Workbook values come out invariant: an ISO date, a dot decimal, and text with its
            // outer spaces trimmed.
            Assert.Equal(type, DateParser.InferType(text));
            Assert.Equal(cellValue, new DateParser().NormalizeForWorkbook(type, text));
        }

        [Theory]
        [InlineData(null, null, "d1,d2,d3,d4")]
        [InlineData("", null, "d4")]
        [InlineData("A", null, "d1,d2")]
        [InlineData(null, "d2,d4", "d2,d4")]
        public void FilterDocuments_ByCategoryAndIds(string category, string ids, string expected)
        {
            var state = new ProjectState();
            state.Documents.Add(new DocumentRecord { Id = "d1", Categories = { "A" } });
            state.Documents.Add(new DocumentRecord { Id = "d2", Categories = { "a/B" } });
            state.Documents.Add(new DocumentRecord { Id = "d3", Categories = { "AB" } });
            state.Documents.Add(new DocumentRecord { Id = "d4" });

            // A null category or null id list applies no filter, and an empty category keeps only
            // d4, which has none. "A" keeps d1 and "a/B" but not "AB", so category matching
            // ignores case and goes by path segment.
            var result = DocumentFilter.FilterDocuments(state, category, ids?.Split(','));

            Assert.Equal(expected, string.Join(",", result.Select(d => d.Id)));
        }
    }
}
