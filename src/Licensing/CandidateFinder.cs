/*
 * Searches every indexed page of a project's documents for a query and returns match candidates,
 * with a page box when a hit can be tied to positioned words. FindCandidates turns the query into
 * normalized terms. For each page, a PageMatcher folds the page text, places each word's folded
 * text in it, and gathers the words it cannot place into a second text. Both texts are scanned for
 * all terms in position order, and each hit is widened to whitespace-bounded evidence.
 * TextNormalizer records which source character produced each folded one, so hits map back to text
 * and words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zendabex.Core.Models;
using App.Strings;

namespace Licensing
{
    public static class CandidateFinder
    {
        /// <summary>
        /// maxResults caps the total across all documents and pages; zero or less returns an empty
        /// list before any page is read.
        /// </summary>
        public static IReadOnlyList<MatchCandidate> FindCandidates(ProjectState project, string query, int maxResults = 201, CancellationToken cancellationToken = default)
        {
            // ExpandDateVariants always returns at least one term, so terms[0] exists; it is empty
            // when the query folds to nothing, such as only spaces, and then no search is made.
            if (project == null) throw new ArgumentNullException(StringTable.GetString14()); var results = new List<MatchCandidate>(); var terms = ExpandDateVariants(query); if (terms[0].Length == 0 || maxResults <= 0) return results; cancellationToken.ThrowIfCancellationRequested();

            // ReleaseIndex sits in finally, so it also runs when the cap returns early or
            // cancellation throws partway through a document.
            foreach (var document in project.Documents)
                try
                {
                    // Candidates are added as the lazy matcher yields them, so reaching maxResults
                    // stops the scan and later pages are never built.
                    cancellationToken.ThrowIfCancellationRequested(); foreach (var page in document.IndexedPages)
                        foreach (var candidate in new PageMatcher(document, page, cancellationToken).FindMatches(terms, cancellationToken)) { results.Add(candidate); if (results.Count >= maxResults) return results; }
                }
                finally { document.ReleaseIndex(); }
            return results;
        }

        /// <summary>
        /// Parses the trimmed text exactly against a fixed set of formats in the invariant culture.
        /// On success it returns the date written in each of those formats, folded and
        /// deduplicated, so a query in one date style also finds pages using another. Otherwise it
        /// returns the single folded text, so the array is never empty.
        /// </summary>
        internal static string[] ExpandDateVariants(string? text)
        {
            string[] formats = { StringTable.GetString37(), StringTable.GetString38(), StringTable.GetString39(), StringTable.GetString40(), StringTable.GetString41(), StringTable.GetString42(), StringTable.GetString43() };
            DateTime date;
            // DateTimeStyles.None rejects surrounding spaces, which is why the text is trimmed
            // first.
            return DateTime.TryParseExact((text ?? StringTable.GetString4()).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? formats.Select(format => NormalizeCompact(date.ToString(format, CultureInfo.InvariantCulture))).Distinct().ToArray()
                : new[] { NormalizeCompact(text) };
        }

        /// <summary>
        /// When the text parses as a number, its magnitude is written in several formats, each
        /// spelled with two grouping and two decimal separators, then folded and deduplicated.
        /// Blank text returns no variants. Text that does not parse, or that matches the
        /// string-table pattern, keeps only its folded form, plus the date forms when includeDates
        /// is set.
        /// </summary>
        internal static string[] ExpandVariants(string? text, bool includeDates = false)
        {
            // Blank text returns an empty array even though variants was already built; blank
            // variants are filtered out.
            var variants = (includeDates ? ExpandDateVariants(text) : new[] { NormalizeCompact(text) }).Where(variant => !string.IsNullOrWhiteSpace(variant)).ToList(); string trimmed = (text ?? string.Empty).Trim(); if (trimmed.Length == 0) return Array.Empty<string>(); if (Regex.IsMatch(trimmed, StringTable.GetString44())) return variants.Distinct().ToArray(); var parser = new DateParser(); decimal value;

            // The sign is kept apart and prefixed later, so grouping and the round-trip check work
            // on the magnitude alone.
            if (!parser.TryParseNumber(trimmed, out value)) return variants.Distinct().ToArray(); string sign = value < decimal.Zero ? StringTable.GetString20() : StringTable.GetString4(); decimal magnitude = Math.Abs(value);

            foreach (var format in new[] { StringTable.GetString45(), StringTable.GetString46(), StringTable.GetString47(), StringTable.GetString48(), StringTable.GetString49(), StringTable.GetString50() })
            {
                string formatted = magnitude.ToString(format, CultureInfo.InvariantCulture); decimal parsed;

                // A format is used only if its output reads back as exactly the same magnitude, so
                // a format that rounds off digits adds nothing.
                if (decimal.TryParse(formatted, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) && parsed == magnitude)
                {
                    // Output is in the invariant culture, so '.' is the only decimal point and
                    // parts[0] holds the integer digits.
                    string[] parts = formatted.Split('.'); string integerPart = parts[0]; var groups = new List<string>();
                    // For "1234567", end 7 takes "567", end 4 takes "234" and end 1 takes "1",
                    // giving groups 1, 234, 567.
                    for (int end = integerPart.Length; end > 0; end -= 3) { int start = Math.Max(0, end - 3); groups.Insert(0, integerPart.Substring(start, end - start)); }
                    string groupedFirst = string.Join(StringTable.GetString51(), groups), groupedSecond = string.Join(StringTable.GetString30(), groups);
                    string? fraction = parts.Length > 1 ? parts[1] : null;
                    // Folding turns commas into dots, so some of these five spellings can
                    // coincide; Distinct removes the repeats.
                    foreach (string written in new[]
                    {
                        sign + formatted,
                        sign + groupedFirst + (fraction == null ? StringTable.GetString4() : StringTable.GetString52() + fraction),
                        sign + groupedFirst + (fraction == null ? StringTable.GetString4() : StringTable.GetString51() + fraction),
                        sign + groupedSecond + (fraction == null ? StringTable.GetString4() : StringTable.GetString52() + fraction),
                        sign + groupedSecond + (fraction == null ? StringTable.GetString4() : StringTable.GetString51() + fraction)
                    })
                    { string normalized = NormalizeCompact(written); if (normalized.Length > 0) variants.Add(normalized); }
                }
            } return variants.Distinct().ToArray();
        }

        /// <summary>
        /// Keeps only the folded text; callers that need the map back to source characters use
        /// TextNormalizer itself.
        /// </summary>
        internal static string NormalizeCompact(string? text)

        {
            return new TextNormalizer(text).Normalized;
        }

        private sealed class TextNormalizer
        {
            /// <summary>
            /// Original is the sanitized input. SourceIndexes has one entry per Normalized
            /// character, holding the index in Original of the character that produced it.
            /// </summary>
            public readonly string Original; public readonly string Normalized; public readonly int[] SourceIndexes;

            public TextNormalizer(string? text)
            {
                Original = SanitizingXmlWriter.SanitizeXmlText(text) ?? StringTable.GetString4();
                var builder = new StringBuilder(); var indexes = new List<int>();
                for (int i = 0; i < Original.Length; i++)
                {
                    char current = Original[i];
                    // Any run of CR, LF and the whitespace between them becomes one '\n', so
                    // "A\r\nB" gives "A\nB"; the newline maps to the run's first line-break
                    // character.
                    if (current == '\r' || current == '\n')
                    {
                        if (builder.Length == 0 || builder[builder.Length - 1] != '\n') { builder.Append('\n'); indexes.Add(i); }
                    }
                    else if (!char.IsWhiteSpace(current) && current != '\u00AD' && current != '\u200B' && current != '\uFEFF')
                    {
                        // A surrogate pair is folded as one unit, so normalization sees a whole
                        // code point.
                        int length = char.IsHighSurrogate(current) && i + 1 < Original.Length && char.IsLowSurrogate(Original[i + 1]) ? 2 : 1;
                        // Compatibility decomposition and invariant upper case, with the
                        // nonspacing marks dropped below, fold "é" to "E".
                        string folded = Original.Substring(i, length).Normalize(NormalizationForm.FormKD).ToUpperInvariant();
                        for (int j = 0; j < folded.Length; j++)
                        {
                            char foldedChar = folded[j];
                            if (CharUnicodeInfo.GetUnicodeCategory(foldedChar) != UnicodeCategory.NonSpacingMark)
                            {
                                // Commas become dots and any character in the string-table set
                                // becomes '-', so these compare equal once folded.
                                builder.Append(foldedChar == ',' ? '.' : StringTable.GetString182().IndexOf(foldedChar) >= 0 ? '-' : foldedChar);
                                // Every character produced from one source character, even several
                                // after decomposition, maps to that source index.
                                indexes.Add(i);
                            }
                        }
                        i += length - 1;
                    }
                }
                Normalized = builder.ToString(); SourceIndexes = indexes.ToArray();
            }
        }

        /// <summary>
        /// Prepares one page for search: the folded page text with a word map per character, and a
        /// second folded text built from the words that could not be placed.
        /// </summary>
        internal sealed class PageMatcher
        {
            /// <summary>
            /// pageWordIndexes and unmatchedWordIndexes give, for each folded character, the index
            /// into words that covers it, or -1 when none does.
            /// </summary>
            private readonly DocumentRecord document; private readonly PageTextRecord page; private readonly List<WordRecord> words; private readonly TextNormalizer pageText; private readonly TextNormalizer unmatchedText; private readonly int[] pageWordIndexes; private readonly int[] unmatchedWordIndexes;

            internal PageMatcher(DocumentRecord document, PageTextRecord page, CancellationToken cancellationToken)
            {
                this.document = document; this.page = page; words = page.Words ?? new List<WordRecord>(); pageText = new TextNormalizer(page.Text);
                pageWordIndexes = Enumerable.Repeat(-1, pageText.Normalized.Length).ToArray();
                var unmatched = new StringBuilder(); var unmatchedIndexes = new List<int>();
                // searchFrom moves past each placed word, so repeated words are placed in reading
                // order; previous is the last word sent to the unmatched text.
                int searchFrom = 0, previous = -1;
                for (int i = 0; i < words.Count; i++)
                {
                    if (i % 128 == 0) cancellationToken.ThrowIfCancellationRequested();
                    string normalized = NormalizeCompact(words[i].Text);
                    if (normalized.Length == 0) continue;
                    int position = pageText.Normalized.IndexOf(normalized, searchFrom, StringComparison.Ordinal);
                    // If the word is not found ahead, the whole page text is searched again from
                    // the start.
                    if (position < 0) position = pageText.Normalized.IndexOf(normalized, StringComparison.Ordinal);
                    // A word is placed only where the found character is not already owned by an
                    // earlier word; otherwise it joins the unmatched text.
                    if (position >= 0 && pageWordIndexes[position] < 0)
                    {
                        for (int k = position; k < position + normalized.Length; k++) pageWordIndexes[k] = i;
                        searchFrom = position + normalized.Length;
                        continue;
                    }
                    // Consecutive unmatched words on one line are joined by a space and all others
                    // by a newline. The separator maps to -1, so a hit that spans it gets no
                    // location.
                    if (unmatched.Length > 0) { unmatched.Append(previous == i - 1 && IsSameLine(words[previous], words[i]) ? ' ' : '\n'); unmatchedIndexes.Add(-1); }
                    string raw = SanitizingXmlWriter.SanitizeXmlText(words[i].Text) ?? StringTable.GetString4();
                    unmatched.Append(raw);
                    for (int k = 0; k < raw.Length; k++) unmatchedIndexes.Add(i);
                    previous = i;
                }
                unmatchedText = new TextNormalizer(unmatched.ToString());
                // Composes the two maps: each folded character's index into the joined string is
                // looked up in unmatchedIndexes to get its word.
                unmatchedWordIndexes = unmatchedText.SourceIndexes.Select(index => unmatchedIndexes[index]).ToArray();
                cancellationToken.ThrowIfCancellationRequested();
            }

            /// <summary>
            /// For example, heights 10 and 12 allow Y values up to 7.2 apart.
            /// </summary>
            private static bool IsSameLine(WordRecord first, WordRecord second) => first.Line == second.Line && (first.Height <= 0 || second.Height <= 0 || Math.Abs(first.Y - second.Y) <= Math.Max(first.Height, second.Height) * 0.6);

            /// <summary>
            /// Page-text hits come before unmatched-text hits, and both are lazy, so a caller that
            /// stops early skips the rest.
            /// </summary>
            internal IEnumerable<MatchCandidate> FindMatches(string[] terms, CancellationToken cancellationToken)
            {
                foreach (var candidate in FindTermMatches(pageText, pageWordIndexes, terms, cancellationToken)) yield return candidate;
                foreach (var candidate in FindTermMatches(unmatchedText, unmatchedWordIndexes, terms, cancellationToken)) yield return candidate;
            }

            /// <summary>
            /// Merges the terms' occurrences in position order. At the smallest pending index it
            /// yields one hit using the longest term found there. Every term at that index then
            /// searches again from one past it, so overlapping hits are found.
            /// </summary>
            private IEnumerable<MatchCandidate> FindTermMatches(TextNormalizer text, int[] wordIndexes, string[] terms, CancellationToken cancellationToken)
            {
                var positions = new int[terms.Length];
                // Empty terms start at -1, since an empty string would match at every position.
                for (int i = 0; i < terms.Length; i++) positions[i] = terms[i].Length == 0 ? -1 : text.Normalized.IndexOf(terms[i], StringComparison.Ordinal);
                while (positions.Any(p => p >= 0))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int position = positions.Where(p => p >= 0).Min();
                    // For terms "AB" and "ABC" both found at 5, one candidate of length 3 is made
                    // rather than two.
                    int length = Enumerable.Range(0, terms.Length).Where(i => positions[i] == position).Max(i => terms[i].Length);
                    yield return CreateCandidate(text, wordIndexes, position, length);
                    for (int i = 0; i < terms.Length; i++) { if (positions[i] == position) positions[i] = text.Normalized.IndexOf(terms[i], position + 1, StringComparison.Ordinal); }
                }
            }

            private MatchCandidate CreateCandidate(TextNormalizer text, int[] wordIndexes, int position, int length)
            {
                // The hit is mapped back to Original and widened to the surrounding whitespace, so
                // the evidence holds the whole tokens it touches.
                int start = text.SourceIndexes[position], end = text.SourceIndexes[position + length - 1] + 1;
                while (start > 0 && !char.IsWhiteSpace(text.Original[start - 1])) start--;
                while (end < text.Original.Length && !char.IsWhiteSpace(text.Original[end])) end++;
                string evidence = text.Original.Substring(start, end - start);
                // A hit is partial when the evidence folds to more than the hit, such as "ABC"
                // inside the token "ABCD".
                bool partial = NormalizeCompact(evidence) != text.Normalized.Substring(position, length);
                var candidate = new MatchCandidate { DocumentId = document.Id, PageNumber = page.PageNumber, Evidence = evidence, Score = partial ? 0.9 : 1.0, IsPartial = partial, IsExact = !partial };
                var wordIds = new HashSet<int>();
                // If any character of the hit lacks a word, as the unmatched-text separators do,
                // the candidate is returned without a location.
                for (int i = position; i < position + length; i++) { if (wordIndexes[i] < 0) return candidate; wordIds.Add(wordIndexes[i]); }
                if (wordIds.Count == 0) return candidate;
                var matched = wordIds.Select(GetWord).ToList();
                // A word with no positive size cannot form a box, so the candidate stays without a
                // location.
                if (matched.Any(word => word.Width <= 0 || word.Height <= 0)) return candidate;
                candidate.X = matched.Min(word => word.X); candidate.Y = matched.Min(word => word.Y);
                candidate.Width = matched.Max(word => word.X + word.Width) - candidate.X;
                candidate.Height = matched.Max(word => word.Y + word.Height) - candidate.Y;
                candidate.HasLocation = true;
                return candidate;
            }

            private WordRecord GetWord(int index) => words[index];
        }
    }
}
