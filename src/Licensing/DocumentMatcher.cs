/*
 * Finds the pages of a project's documents that contain given query values, either as single
 * queries or as lists of field values. Every public method walks project.Documents and their
 * IndexedPages, and calls ReleaseIndex on each document in a finally block once it is finished
 * with it. Single values go through Evaluate, which compares parsed dates, parsed numbers or
 * normalized text over phrases from one line, then over the page text and the file name, or, in
 * partial mode, hands text queries to CandidateFinder.PageMatcher. FindBestCombinations collects
 * each value's hits across pages with EvaluateMultiField and keeps the set that lies closest
 * together, chosen by SelectLocalCombination. Normalize provides the shared comparison form:
 * lowercase, accents removed, words separated by single spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zendabex.Core.Models;
using App.Strings;

namespace Licensing
{
    public sealed class DocumentMatcher
    {
        /// <summary>
        /// Number parsing goes through this instance, while date parsing uses the static
        /// DateParser.ParseDate.
        /// </summary>
        private readonly DateParser dateParser = new DateParser();

        /// <summary>
        /// Returns at most maxResults pages with a positive score, ordered by score descending,
        /// then DocumentId, then PageNumber. A null project throws; an empty normalized query or a
        /// non-positive maxResults returns an empty list.
        /// </summary>
        public IReadOnlyList<MatchCandidate> FindCandidates(
            ProjectState project,
            string query,
            int maxResults = 5,
            bool allowPartial = false,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            var candidates = new List<MatchCandidate>();
            // With allowPartial the query is checked with CandidateFinder.NormalizeCompact rather than
            // the local Normalize, matching the partial matcher used below.
            if ((allowPartial ? CandidateFinder.NormalizeCompact(query) : Normalize(query)).Length == 0 || maxResults <= 0)
            {
                return candidates;
            }

            // Documents are scanned one after another, and each document's index is released even
            // when cancellation or an exception leaves the page loop early.
            foreach (var document in project.Documents)
            {
                try
                {
                    foreach (var page in document.IndexedPages)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A PageMatcher is built only in partial mode, and Evaluate uses it only
                        // for queries that are neither dates nor numbers.
                        var regionEvidenceMatcher = allowPartial ? new CandidateFinder.PageMatcher(document, page, cancellationToken) : null;
                        var candidate = Evaluate(document, page, query, allowPartial, regionEvidenceMatcher, cancellationToken);
                        // A score of zero means not even one query token appeared on the page.
                        if (candidate.Score <= 0)
                        {
                            continue;
                        }

                        candidates.Add(candidate);
                        // The list is trimmed only when it overflows, so it never holds more than
                        // maxResults + 1 items. With maxResults 5, the sixth positive page
                        // triggers a sort and the best five are kept. The DocumentId and
                        // PageNumber tie-breaks make the kept set the same on every run.
                        if (candidates.Count > maxResults)
                        {
                            candidates = candidates
                                .OrderByDescending(item => item.Score)
                                .ThenBy(item => item.DocumentId)
                                .ThenBy(item => item.PageNumber)
                                .Take(maxResults)
                                .ToList();
                        }
                    }
                }
                finally
                {
                    document.ReleaseIndex();
                }
            }

            // Sorted again here because a list that never overflowed has not been sorted at all.
            return candidates
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.DocumentId)
                .ThenBy(item => item.PageNumber)
                .ToList();
        }

        /// <summary>
        /// Wraps the single list as a batch of one with no cancellation and returns that list's
        /// result.
        /// </summary>
        public IReadOnlyList<MatchCandidate> FindListCandidates(
            ProjectState project,
            IReadOnlyList<string> fieldValues,
            bool allowPartial = false)
        {
            return FindBatchCandidates(project, new[] { fieldValues }, allowPartial, CancellationToken.None)[0];
        }

        /// <summary>
        /// For each list, collects the pages where every non-blank value is matched exactly, or
        /// partially when allowPartial is set. Each list keeps at most two pages. The result array
        /// lines up index for index with fieldValues.
        /// </summary>
        public IReadOnlyList<MatchCandidate>[] FindBatchCandidates(
            ProjectState project,
            IReadOnlyList<IReadOnlyList<string>> fieldValues,
            bool allowPartial,
            CancellationToken cancellationToken)
        {
            var results = fieldValues.Select(_ => new List<MatchCandidate>()).ToArray();
            foreach (var document in project.Documents)
            {
                try
                {
                    foreach (var page in document.IndexedPages)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var regionEvidenceMatcher = allowPartial ? new CandidateFinder.PageMatcher(document, page, cancellationToken) : null;
                        // Evaluate results are cached per page by raw value with ordinal
                        // comparison, so a value that appears in several lists is evaluated once
                        // per page. The cache is rebuilt for every page.
                        var searchableFieldEvidence = new Dictionary<string, MatchCandidate>(StringComparer.Ordinal);
                        for (var index = 0; index < fieldValues.Count; index++)
                        {
                            // Cancellation is polled every 25 lists as well as once per page,
                            // which keeps long batches responsive without checking on every list.
                            if (index % 25 == 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                            }

                            var values = fieldValues[index];
                            // A list that already has two pages is skipped for the rest of the
                            // scan. Null or empty lists never receive candidates.
                            if (results[index].Count >= 2 || values == null || values.Count == 0)
                            {
                                continue;
                            }

                            // Lists with no searchable value are skipped. Otherwise every page
                            // would accept them, because null components never reject a page.
                            if (values.All(value => Normalize(value).Length == 0))
                            {
                                continue;
                            }

                            var componentMatches = new List<MatchCandidate>();
                            var supported = true;
                            foreach (var value in values)
                            {
                                // Blank values, and values of punctuation only such as a dash
                                // placeholder, are recorded as null components. They neither
                                // support nor reject the page.
                                MatchCandidate componentMatch = null;
                                // On a cache miss, TryGetValue leaves componentMatch null, and
                                // Evaluate then fills it. Blank values never reach the lookup.
                                if (Normalize(value).Length > 0 &&
                                    !searchableFieldEvidence.TryGetValue(value, out componentMatch))
                                {
                                    componentMatch = Evaluate(document, page, value, allowPartial, regionEvidenceMatcher, cancellationToken);
                                    searchableFieldEvidence.Add(value, componentMatch);
                                }

                                componentMatches.Add(componentMatch);
                                // A component counts as support only when it is exact, or partial
                                // with allowPartial set. A token-overlap score such as 0.4 is
                                // neither, so it rejects the page, and the break skips the
                                // remaining values.
                                if (componentMatch != null &&
                                    !(componentMatch.IsExact ||
                                      (allowPartial && componentMatch.IsPartial)))
                                {
                                    supported = false;
                                    break;
                                }
                            }

                            if (!supported)
                            {
                                continue;
                            }

                            // The score is fixed at 1.0. Fields keeps one entry per value, in
                            // order, with null for blank values. IsExact ignores those nulls.
                            results[index].Add(new MatchCandidate
                            {
                                DocumentId = document.Id,
                                PageNumber = page.PageNumber,
                                Score = 1.0,
                                IsExact = componentMatches.Where(match => match != null).All(match => match.IsExact),
                                IsPartial = componentMatches.Any(match => match?.IsPartial == true),
                                Fields = componentMatches
                            });
                        }
                    }
                }
                finally
                {
                    document.ReleaseIndex();
                }
            }

            return results.Select(group => (IReadOnlyList<MatchCandidate>)group).ToArray();
        }

        /// <summary>
        /// For lists of 2 to 10 values, all non-empty after NormalizeCompact, finds per document the set
        /// of hits that lies closest together. Each list keeps at most one candidate, the best
        /// across documents. Other lists get an empty result.
        /// </summary>
        public IReadOnlyList<MatchCandidate>[] FindBestCombinations(
            ProjectState project,
            IReadOnlyList<IReadOnlyList<string>> fieldValues,
            CancellationToken cancellationToken)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }

            var result = fieldValues.Select(_ => (IReadOnlyList<MatchCandidate>)new List<MatchCandidate>()).ToArray();
            // Only these indexes are ever searched. Every other list keeps its empty result, and
            // removing an index stops later documents from being tried for it.
            var unresolved = new HashSet<int>(Enumerable.Range(0, fieldValues.Count).Where(index =>
                fieldValues[index] != null &&
                fieldValues[index].Count >= 2 &&
                fieldValues[index].Count <= 10 &&
                fieldValues[index].All(value => CandidateFinder.NormalizeCompact(value).Length > 0)));

            cancellationToken.ThrowIfCancellationRequested();
            foreach (var document in project.Documents)
            {
                // Once every list is settled, the remaining documents are not opened.
                if (unresolved.Count == 0)
                {
                    break;
                }

                try
                {
                    // One PageMatcher is built for each page of the document and shared by every
                    // list, so a list's hits can come from different pages.
                    var pages = document.IndexedPages.OrderBy(page => page.PageNumber).ToList();
                    var regionEvidenceByPage = pages.ToDictionary(
                        page => page.PageNumber,
                        page => new CandidateFinder.PageMatcher(document, page, cancellationToken));
                    // The set is copied because Remove runs inside the loop, and changing a
                    // HashSet while enumerating it would throw.
                    foreach (var index in unresolved.ToArray())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var componentCandidates = fieldValues[index]
                            .Select(value => EvaluateMultiField(regionEvidenceByPage, value, cancellationToken))
                            .ToList();

                        // If any value has no hit anywhere in this document, the document cannot
                        // supply this list.
                        if (componentCandidates.Any(candidates => candidates.Count == 0))
                        {
                            continue;
                        }

                        var selected = SelectLocalCombination(componentCandidates);
                        if (selected == null)
                        {
                            continue;
                        }

                        var candidate = new MatchCandidate
                        {
                            DocumentId = document.Id,
                            PageNumber = selected.Item1.Min(match => match.PageNumber),
                            Score = selected.Item2,
                            IsExact = selected.Item1.All(match => match.IsExact),
                            IsPartial = selected.Item1.Any(match => match.IsPartial),
                            Fields = selected.Item1
                        };
                        // Each list holds zero or one candidate. It is replaced only by a strictly
                        // higher score, so on a tie the earlier document wins.
                        var existing = result[index].Count == 1 ? result[index][0] : null;
                        if (existing == null || candidate.Score > existing.Score)
                        {
                            result[index] = new[] { candidate };
                        }

                        // Reaching 0.999 needs every hit on one page with an average centre
                        // distance of at most 0.005 (1 - 0.005/5 = 0.999). Below that, the list
                        // stays open and later documents can still replace its candidate.
                        if (candidate.Score >= 0.999)
                        {
                            unresolved.Remove(index);
                        }
                    }
                }
                finally
                {
                    document.ReleaseIndex();
                }
            }

            return result;
        }

        /// <summary>
        /// Expands the query with ExpandVariants, then walks the pages in ascending order. It takes
        /// at most 40 hits from each page and stops at 120 hits in total. This bounds the
        /// anchor-by-candidate search in SelectLocalCombination.
        /// </summary>
        private static List<MatchCandidate> EvaluateMultiField(
            IReadOnlyDictionary<int, CandidateFinder.PageMatcher> regionEvidenceByPage,
            string query,
            CancellationToken cancellationToken)
        {
            var results = new List<MatchCandidate>();
            var tokens = CandidateFinder.ExpandVariants(query, true);
            foreach (var item in regionEvidenceByPage.OrderBy(item => item.Key))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var candidate in item.Value.FindMatches(tokens, cancellationToken).Take(40))
                {
                    results.Add(candidate);
                    if (results.Count >= 120)
                    {
                        return results;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Picks one hit per component so that the set lies as close together as possible. It
        /// returns null when there are fewer than two components or any component has no hit. The
        /// result pairs the chosen hits, in component order, with a score between 0.6 and 1.0.
        /// </summary>
        private static Tuple<List<MatchCandidate>, double> SelectLocalCombination(
            IReadOnlyList<List<MatchCandidate>> componentCandidates)
        {
            if (componentCandidates == null || componentCandidates.Count < 2 || componentCandidates.Any(candidates => candidates == null || candidates.Count == 0))
            {
                return null;
            }

            // The component with the fewest hits becomes the anchor, which minimises how many
            // anchor hits are tried. OrderBy is stable, so on a tie the lowest index is chosen.
            var anchorIndex = Enumerable.Range(0, componentCandidates.Count)
                .OrderBy(index => componentCandidates[index].Count)
                .First();
            List<MatchCandidate> bestCombination = null;
            // The starting rank is at the maximum of every field, so the first real combination
            // replaces it.
            var bestRank = Tuple.Create(int.MaxValue, int.MaxValue, double.MaxValue, int.MaxValue);
            foreach (var anchor in componentCandidates[anchorIndex])
            {
                var selected = new MatchCandidate[componentCandidates.Count];
                selected[anchorIndex] = anchor;
                var maxPageDistance = 0;
                var totalPageDistance = 0;
                var totalDistance = 0.0;
                for (var index = 0; index < componentCandidates.Count; index++)
                {
                    if (index == anchorIndex)
                    {
                        continue;
                    }

                    // For each other component, the hit nearest the anchor is chosen: by page
                    // distance first, then by centre distance, then by lower page number.
                    // Components are chosen independently of one another.
                    var nearest = componentCandidates[index]
                        .Select(candidate => new
                        {
                            Candidate = candidate,
                            PageDistance = Math.Abs(anchor.PageNumber - candidate.PageNumber),
                            SpatialDistance = SpatialDistance(anchor, candidate)
                        })
                        .OrderBy(item => item.PageDistance)
                        .ThenBy(item => item.SpatialDistance)
                        .ThenBy(item => item.Candidate.PageNumber)
                        .First();
                    selected[index] = nearest.Candidate;
                    maxPageDistance = Math.Max(maxPageDistance, nearest.PageDistance);
                    totalPageDistance += nearest.PageDistance;
                    totalDistance += nearest.SpatialDistance;
                }

                // Averages over the non-anchor components. For example, distances 2 and 4 give 3.
                var averageDistance = totalDistance / Math.Max(1, componentCandidates.Count - 1);
                // Ranks are compared field by field: the largest page gap, then the total page
                // gap, then the average spatial distance, then the lowest page.
                var rank = Tuple.Create(maxPageDistance, totalPageDistance, averageDistance, selected.Min(candidate => candidate.PageNumber));
                // The comparison is strict, so on an equal rank the earlier anchor hit is kept.
                if (CompareCombinationRank(rank, bestRank) < 0)
                {
                    bestRank = rank;
                    bestCombination = selected.ToList();
                }
            }

            if (bestCombination == null)
            {
                return null;
            }

            // When all hits are on one page, the score is 1.0 minus the average distance divided
            // by 5, with a floor of 0.8. An average of 0.5 gives 0.9, and a missing location
            // (distance 1000) gives 0.8. When hits span pages, the score is 0.8 minus 0.03 per
            // page of the largest gap, with a floor of 0.6. A gap of 2 gives 0.74, and a gap of 7
            // or more gives 0.6.
            var score = bestRank.Item1 == 0
                ? Math.Max(0.80, 1.0 - (Math.Min(0.20, bestRank.Item3 / 5.0)))
                : Math.Max(0.60, 0.80 - Math.Min(0.20, bestRank.Item1 * 0.03));
            return Tuple.Create(bestCombination, score);
        }

        /// <summary>
        /// Returns the Euclidean distance between box centres. For example, boxes (0,0,2,2) and
        /// (3,4,2,2) have centres (1,1) and (4,5), a distance of 5. Hits on different pages, or
        /// hits without a location, get 1000, so they rank behind any located pair on the same
        /// page.
        /// </summary>
        private static double SpatialDistance(MatchCandidate first, MatchCandidate second)
        {
            if (first.PageNumber != second.PageNumber || !first.HasLocation || !second.HasLocation)
            {
                return 1000;
            }

            var firstX = first.X + (first.Width / 2);
            var firstY = first.Y + (first.Height / 2);
            var secondX = second.X + (second.Width / 2);
            var secondY = second.Y + (second.Height / 2);
            return Math.Sqrt(
                Math.Pow(firstX - secondX, 2) +
                Math.Pow(firstY - secondY, 2));
        }

        /// <summary>
        /// Compares the ranks lexicographically; a negative result means first is closer together.
        /// </summary>
        private static int CompareCombinationRank(
            Tuple<int, int, double, int> first,
            Tuple<int, int, double, int> second)
        {
            var result = first.Item1.CompareTo(second.Item1);
            if (result != 0)
            {
                return result;
            }

            result = first.Item2.CompareTo(second.Item2);
            if (result != 0)
            {
                return result;
            }

            result = first.Item3.CompareTo(second.Item3);
            if (result != 0)
            {
                return result;
            }

            return first.Item4.CompareTo(second.Item4);
        }

        /// <summary>
        /// For each list, returns the first page, in document order and then ascending page order,
        /// where every value with tokens has a match. Values whose ExpandVariants result is empty
        /// are recorded as null and are not required. Lists with no value left non-empty by
        /// NormalizeCompact stay empty.
        /// </summary>
        public IReadOnlyList<MatchCandidate>[] FindFirstMatchPerList(
            ProjectState project,
            IReadOnlyList<IReadOnlyList<string>> fieldValues,
            CancellationToken cancellationToken)
        {
            var results = fieldValues.Select(_ => (IReadOnlyList<MatchCandidate>)new List<MatchCandidate>()).ToArray();
            // Lists with no value left non-empty by NormalizeCompact are never searched. Settled
            // lists are removed, so later pages and documents skip them.
            var unresolved = new HashSet<int>(Enumerable.Range(0, fieldValues.Count).Where(index =>
                fieldValues[index] != null &&
                fieldValues[index].Any(value => CandidateFinder.NormalizeCompact(value).Length > 0)));

            cancellationToken.ThrowIfCancellationRequested();
            foreach (var document in project.Documents)
            {
                if (unresolved.Count == 0)
                {
                    break;
                }

                try
                {
                    // Pages are visited in ascending order, so the first page that satisfies a
                    // list is the one kept.
                    foreach (var page in document.IndexedPages.OrderBy(page => page.PageNumber))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var regionEvidenceMatcher = new CandidateFinder.PageMatcher(document, page, cancellationToken);
                        // Caches the first hit per value for this page, including misses stored as
                        // null. A null value shares the empty-string key.
                        var componentEvidence = new Dictionary<string, MatchCandidate>(StringComparer.Ordinal);
                        // The set is copied because lists are removed from it inside this loop.
                        foreach (var index in unresolved.ToArray())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var components = new List<MatchCandidate>();
                            var supported = true;
                            foreach (var value in fieldValues[index])
                            {
                                var key = value ?? string.Empty;
                                // A value whose expansion yields no tokens is recorded as null and
                                // does not have to match.
                                var compactTokens = CandidateFinder.ExpandVariants(value, false);
                                if (compactTokens.Length == 0)
                                {
                                    components.Add(null);
                                    continue;
                                }

                                MatchCandidate componentMatch;
                                if (!componentEvidence.TryGetValue(key, out componentMatch))
                                {
                                    // Only the first hit is kept as the value's evidence.
                                    componentMatch = regionEvidenceMatcher.FindMatches(compactTokens, cancellationToken).FirstOrDefault();
                                    componentEvidence[key] = componentMatch;
                                }

                                components.Add(componentMatch);
                                // One unmatched value rejects the page for this list, and the
                                // remaining values are not searched.
                                if (componentMatch == null)
                                {
                                    supported = false;
                                    break;
                                }
                            }

                            if (!supported)
                            {
                                continue;
                            }

                            // The list is settled with this page and removed from the set, so no
                            // later page can replace it.
                            results[index] = new[]
                            {
                                new MatchCandidate
                                {
                                    DocumentId = document.Id,
                                    PageNumber = page.PageNumber,
                                    Score = 1.0,
                                    IsExact = components.Where(component => component != null).All(component => component.IsExact),
                                    IsPartial = components.Any(component => component?.IsPartial == true),
                                    Fields = components
                                }
                            };
                            unresolved.Remove(index);
                        }

                        // Stops reading pages as soon as the last list is settled; the document
                        // loop then stops as well.
                        if (unresolved.Count == 0)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    document.ReleaseIndex();
                }
            }

            return results;
        }

        /// <summary>
        /// Builds a candidate for one page and one query string. Score and IsExact stay unset when
        /// a date or number query finds nothing. A text query without a full match is scored from
        /// token overlap, at most 0.6.
        /// </summary>
        private MatchCandidate Evaluate(
            DocumentRecord document,
            PageTextRecord page,
            string query,
            bool allowPartial,
            CandidateFinder.PageMatcher regionEvidenceMatcher,
            CancellationToken cancellationToken)
        {
            var candidate = new MatchCandidate
            {
                DocumentId = document.Id,
                PageNumber = page.PageNumber
            };

            decimal numericValue;
            // A query that is exactly four digits after trimming is not treated as a number. It is
            // compared as text, or as a date if TryExtractDate accepts it.
            var hasNumericValue = dateParser.TryParseNumber(query, out numericValue) &&
                !Regex.IsMatch(query.Trim(), @"^\d{4}$");
            DateTime dateValue;
            // The date test is independent of the number test. If both succeed, date comparison
            // takes priority in semanticQueryMatches.
            var isDateQuery = TryExtractDate(query, out dateValue);
            var normalizedQuery = Normalize(query);
            // This also requires a run of digits: plain, decimal, or grouped in thousands with
            // commas. The flag only decides whether partial mode may bypass the phrase scan.
            var isNumericQuery = hasNumericValue && Regex.IsMatch(query, @"\d{1,3}(?:,\d{3})+(?:\.\d+)?|\d+\.\d+|\d+");

            // Two strings are equal when they parse to the same date, or to the same decimal, or
            // have the same normalized text, tried in that order. Differently formatted numbers
            // that parse to the same value therefore match.
            Func<string, bool> semanticQueryMatches = value =>
            {
                if (isDateQuery)
                {
                    DateTime valueDate;
                    return TryExtractDate(value, out valueDate) && valueDate == dateValue;
                }

                if (hasNumericValue)
                {
                    decimal valueNumber;
                    return dateParser.TryParseNumber(value, out valueNumber) &&
                        valueNumber == numericValue;
                }

                return Normalize(value) == normalizedQuery;
            };

            // Returns the matching text or null. It first tests the whole string, then each regex
            // hit of the date or number pattern from StringTable, and for text queries a
            // whole-word search. Padding with spaces keeps "an" from matching inside "plan".
            Func<string, string> semanticMatch = text =>
            {
                if (semanticQueryMatches(text))
                {
                    return text;
                }

                if (hasNumericValue || isDateQuery)
                {
                    var pattern = isDateQuery ? StringTable.GetString159() : StringTable.GetString181();
                    foreach (Match match in Regex.Matches(text ?? string.Empty, pattern))
                    {
                        if (semanticQueryMatches(match.Value))
                        {
                            return match.Value;
                        }
                    }
                }
                else if ((" " + Normalize(text) + " ").Contains(" " + normalizedQuery + " "))
                {
                    return FindOriginalSpan(text, normalizedQuery);
                }

                return null;
            };

            // Partial text queries skip the phrase scan. They return the matcher's first hit for
            // the query's date variants, or the empty candidate with score 0. Every caller creates
            // the matcher whenever allowPartial is set.
            if (allowPartial && !isDateQuery && !isNumericQuery)
            {
                return regionEvidenceMatcher.FindMatches(CandidateFinder.ExpandDateVariants(query), cancellationToken).FirstOrDefault() ?? candidate;
            }

            var words = page.Words ?? new List<WordRecord>();
            // Numbers may span up to 6 words. Text may span its word count plus 2, so "acme corp
            // ltd" allows phrases of up to 5 words.
            var maximumPhraseLength = hasNumericValue
                ? 6
                : normalizedQuery.Split(' ').Length + 2;

            // Shorter phrases are tried first and, within one length, earlier offsets first, so
            // the smallest and earliest matching span wins.
            for (var phraseLength = 1; phraseLength <= maximumPhraseLength; phraseLength++)
            {
                for (var offset = 0; offset + phraseLength <= words.Count; offset++)
                {
                    var phraseWords = words.Skip(offset).Take(phraseLength).ToList();
                    // Phrases are runs of consecutive words in list order, and any run that
                    // crosses a line is skipped.
                    if (phraseWords.Any(word => word.Line != phraseWords[0].Line))
                    {
                        continue;
                    }

                    var phrase = string.Join(" ", phraseWords.Select(word => word.Text));
                    var matched = semanticMatch(phrase);
                    if (matched == null)
                    {
                        continue;
                    }

                    // The location is the bounding box that encloses all the phrase's words.
                    candidate.IsExact = true;
                    candidate.Score = 1.0;
                    candidate.Evidence = matched ?? phrase;
                    candidate.HasLocation = true;
                    candidate.X = phraseWords.Min(word => word.X);
                    candidate.Y = phraseWords.Min(word => word.Y);
                    candidate.Width = phraseWords.Max(word => word.X + word.Width) - candidate.X;
                    candidate.Height = phraseWords.Max(word => word.Y + word.Height) - candidate.Y;
                    return candidate;
                }
            }

            // The full page text is the fallback; matches found there carry no location.
            var pageText = page.Text ?? string.Empty;
            if (hasNumericValue || isDateQuery)
            {
                var pageMatch = semanticMatch(pageText);
                if (pageMatch != null)
                {
                    return MakeExact(candidate, pageMatch);
                }
            }
            else
            {
                var normalizedPageText = Normalize(pageText);
                if ((" " + normalizedPageText + " ").Contains(" " + normalizedQuery + " "))
                {
                    return MakeExact(candidate, FindOriginalSpan(pageText, normalizedQuery));
                }

                // The document's file name, without its extension, is checked as whole words. The
                // evidence is the original name.
                var fileName = Normalize(Path.GetFileNameWithoutExtension(document.OriginalName));
                if ((" " + fileName + " ").Contains(" " + normalizedQuery + " "))
                {
                    return MakeExact(candidate, document.OriginalName);
                }

                // Scores the share of distinct query tokens found on the page, times 0.6. Two of
                // three tokens give 0.4. IsExact stays false.
                var queryTokens = normalizedQuery.Split(' ').Distinct().ToArray();
                var textTokens = new HashSet<string>(normalizedPageText.Split(' '));
                candidate.Score = (double)queryTokens.Count(token => textTokens.Contains(token)) / queryTokens.Length * 0.6;
            }

            // Evidence is the first 180 characters of the page text.
            candidate.Evidence = pageText.Length <= 180 ? pageText : pageText.Substring(0, 180);
            return candidate;
        }

        /// <summary>
        /// Marks the candidate in place as an exact match; it leaves the location fields untouched.
        /// </summary>
        private static MatchCandidate MakeExact(MatchCandidate candidate, string evidence)
        {
            candidate.Score = 1.0;
            candidate.IsExact = true;
            candidate.Evidence = evidence;
            return candidate;
        }

        /// <summary>
        /// Splits the original on whitespace and tries spans in order of start token, each up to 32
        /// tokens long, returning the first whose normalized form equals the target. For example,
        /// "Acme, Inc." normalizes to "acme inc". Without a match it returns the whole trimmed
        /// text.
        /// </summary>
        private static string FindOriginalSpan(string originalText, string normalizedTarget)
        {
            var tokens = Regex.Split(originalText.Trim(), @"\s+");
            for (var start = 0; start < tokens.Length; start++)
            {
                for (var length = 1; length <= 32 && start + length <= tokens.Length; length++)
                {
                    var span = string.Join(" ", tokens.Skip(start).Take(length));
                    if (Normalize(span) == normalizedTarget)
                    {
                        return span;
                    }
                }
            }

            return originalText.Trim();
        }

        /// <summary>
        /// The trimmed text must first match a StringTable pattern before ParseDate is tried. Only
        /// a FormatException is turned into false; any other exception propagates.
        /// </summary>
        private static bool TryExtractDate(string value, out DateTime result)
        {
            result = default(DateTime);
            var candidate = (value ?? string.Empty).Trim();
            if (!Regex.IsMatch(candidate, StringTable.GetString32()))
            {
                return false;
            }

            try
            {
                result = DateParser.ParseDate(value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Lowercases the text, decomposes accents and drops the combining marks, turns every other
        /// non-letter, non-digit character into a space, and collapses spaces. "Café Net-30"
        /// becomes "cafe net 30", and null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            var builder = new StringBuilder();
            var normalized = (value ?? string.Empty).ToLowerInvariant().Normalize(NormalizationForm.FormD);
            for (var index = 0; index < normalized.Length; index++)
            {
                var character = normalized[index];
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
            }

            return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
        }
    }
}
