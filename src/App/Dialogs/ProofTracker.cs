using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using App.Strings;
using Microsoft.Office.Interop.Excel;
using Name = Microsoft.Office.Interop.Excel.Name;

namespace App.Dialogs
{
    internal static class ProofTracker
    {
        private const string ProofNamePrefix = "_ZendabexProof_";
        private static Workbook GetWorkbook(Range cell)
        {
            return (Workbook)cell.Worksheet.Parent;
        }
        /// <summary>
        /// The key joins the sheet's code name, a string-table separator and the absolute address,
        /// so two cells match only when both sheet and address agree. Because a cell that moves
        /// gets a different key, comparing a cached cell's current key with the key it was stored
        /// under is how moves are detected.
        /// </summary>
        private static string GetCellKey(Range cell)
        {
            return cell.Worksheet.CodeName + StringTable.cme() + cell.Address[true, true];
        }

        /// <summary>
        /// Maps a selection to the one cell that carries proof names. A lone cell stays itself, a
        /// cell inside a merge maps to the merge's top-left cell, and a multi-cell range counts
        /// only when it is exactly one merge area. Anything else, or any COM failure, gives null.
        /// </summary>
        public static Range ResolveProofCell(Range range)
        {
            // A null or multi-area selection such as A1,C3 never resolves.
            if (range == null || range.Areas.Count != 1)
            {
                return null;
            }

            try
            {
                if (range.Cells.CountLarge == 1)
                {
                    // Equals is used because MergeCells comes back as an object that may be true,
                    // false or null for a mixed range.
                    if (Equals(range.MergeCells, true))
                    {
                        var mergeArea = range.MergeArea;
                        return mergeArea?.Cells[1, 1] ?? range;
                    }

                    return range;
                }
                // A multi-cell range resolves only when it covers exactly its first cell's merge
                // area. For example, A1:B2 over a merge A1:B2 gives A1, while A1:C2 over the same
                // merge gives null.
                var firstCell = (Range)range.Cells[1, 1];
                if (firstCell == null || !Equals(firstCell.MergeCells, true))
                {
                    return null;
                }

                var firstMergeArea = firstCell.MergeArea;
                if (firstMergeArea == null)
                {
                    return null;
                }

                var cellAddress = range.Address[true, true];
                var mergeAddress = firstMergeArea.Address[true, true];
                return string.Equals(cellAddress, mergeAddress, StringComparison.OrdinalIgnoreCase)
                    ? firstMergeArea.Cells[1, 1]
                    : null;
            }
            catch (COMException)
            {
                return null;
            }
        }

        public static bool HasProofCell(Range range)
        {
            return ResolveProofCell(range) != null;
        }
        /// <summary>
        /// Marks the cache stale so the next GetState rebuilds it; workbooks with no cached state
        /// are ignored.
        /// </summary>
        public static void Invalidate(Workbook workbook)
        {
            if (workbook != null && States.TryGetValue(workbook, out var state))
            {
                state.IsCurrent = false;
            }
        }
        /// <summary>
        /// Returns the cached state for the workbook, or rebuilds it from every workbook name. A
        /// name counts when its local part (text after the last '!', if any) starts with the
        /// string-table prefix. Its key is the text after the prefix up to the first underscore, so
        /// a local part of prefix plus "abc_123" yields "abc".
        /// </summary>
        private static WorkbookState GetState(Workbook workbook)
        {
            var state = States.GetValue(workbook, _ => new WorkbookState());
            // Cache is reused only while it is marked current, the workbook's name count is
            // unchanged and no cached cell has moved (rows inserted above it keep the count); a
            // rename that keeps the count would not rebuild it.
            if (state.IsCurrent && state.NameCount == workbook.Names.Count && !HasMovedCells(state))
            {
                return state;
            }

            // The rebuild starts empty, so names removed in Excel drop out of the cache.
            state.ProofsByKey.Clear();

            foreach (Name name in workbook.Names)
            {
                var nameText = name.Name;
                var bangIndex = nameText.LastIndexOf('!');
                if (bangIndex >= 0)
                {
                    nameText = nameText.Substring(bangIndex + 1);
                }

                if (!nameText.StartsWith(StringTable.djf(), StringComparison.Ordinal))
                {
                    continue;
                }

                var key = nameText.Substring(StringTable.djf().Length).Split('_')[0];
                try
                {
                    // Names whose range does not resolve, lies in another workbook or throws are
                    // skipped here; FindOrphanedNames reports the unresolved and throwing ones.
                    var cell = ResolveProofCell(name.RefersToRange);
                    if (cell == null || !Equals(cell.Worksheet.Parent, workbook))
                    {
                        continue;
                    }

                    var cellKey = GetCellKey(cell);
                    // Several names may refer to one cell, giving one entry per name, so the same
                    // key can appear twice under a cell.
                    if (!state.ProofsByKey.TryGetValue(cellKey, out var entries))
                    {
                        state.ProofsByKey[cellKey] = entries = new List<ProofEntry>();
                    }

                    entries.Add(new ProofEntry
                    {
                        Name = name.Name,
                        Key = key,
                        Cell = cell
                    });
                }
                catch (COMException)
                {
                }
            }

            // The count is taken as read at the end of the rebuild, for the fast-path comparison
            // next time.
            state.NameCount = workbook.Names.Count;
            state.IsCurrent = true;
            return state;
        }

        private static bool HasMovedCells(WorkbookState state)
        {
            // A cached cell whose key no longer matches, or that fails to answer, is stale.
            try
            {
                return state.ProofsByKey.Any(pair => pair.Value.Any(entry => GetCellKey(entry.Cell) != pair.Key));
            }
            catch (COMException)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the distinct keys attached to the cell. If any cached entry for this cell now
        /// yields a different key (for example, after rows were inserted above it), or the check
        /// throws, the cache is invalidated so the second GetState call rebuilds it before the
        /// lookup.
        /// </summary>
        public static IReadOnlyList<string> ListProofNames(Range cell)
        {
            cell = ResolveProofCell(cell);
            // An unresolvable selection gives an empty list rather than an exception.
            if (cell == null) return new string[0];

            var workbook = GetWorkbook(cell);
            var cellKey = GetCellKey(cell);
            if (GetState(workbook).ProofsByKey.TryGetValue(cellKey, out var entries))
            {
                try
                {
                    if (entries.Any(entry => GetCellKey(entry.Cell) != cellKey))
                    {
                        Invalidate(workbook);
                    }
                }
                catch (COMException)
                {
                    Invalidate(workbook);
                }
            }

            return GetState(workbook).ProofsByKey.TryGetValue(cellKey, out var current)
                ? current.Select(entry => entry.Key).Distinct().ToList()
                : new string[0];
        }
        /// <summary>
        /// Forces a rebuild and returns one cell per cell key, taken from the first entry, since
        /// entries are grouped by their cell's key.
        /// </summary>
        public static List<Range> ListProofCells(Workbook workbook)
        {
            Invalidate(workbook);
            return GetState(workbook).ProofsByKey.Values
                .Select(entries => entries[0].Cell)
                .ToList();
        }
        /// <summary>
        /// Reads the names directly, bypassing the cache. It collects the keys of prefixed names
        /// whose range no longer resolves to a proof cell, or whose range cannot be read at all, as
        /// with a reference to deleted cells. Repeated keys collapse in the set.
        /// </summary>
        public static HashSet<string> FindOrphanedNames(Workbook workbook)
        {
            var orphaned = new HashSet<string>();
            foreach (Name name in workbook.Names)
            {
                var nameText = name.Name;
                var bangIndex = nameText.LastIndexOf('!');
                if (bangIndex >= 0) nameText = nameText.Substring(bangIndex + 1);

                if (!nameText.StartsWith(StringTable.djf(), StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    if (ResolveProofCell(name.RefersToRange) == null)
                    {
                        orphaned.Add(nameText.Substring(StringTable.djf().Length).Split('_')[0]);
                    }
                }
                catch (COMException)
                {
                    orphaned.Add(nameText.Substring(StringTable.djf().Length).Split('_')[0]);
                }
            }

            return orphaned;
        }

        /// <summary>
        /// Makes the cell's proof names match the given keys. Names whose key is not wanted are
        /// deleted from the workbook, and each wanted key without an entry gets a new workbook name
        /// referring to the cell's absolute address. Duplicate keys are collapsed, and an empty
        /// sequence removes all of the cell's names.
        /// </summary>
        public static void SetProofNames(Range cell, IEnumerable<string> names)
        {
            cell = ResolveProofCell(cell);
            if (cell == null)
            {
                // Throws for any selection that ResolveProofCell rejects.
                throw new InvalidOperationException(StringTable.djg());
            }

            var workbook = GetWorkbook(cell);
            var state = GetState(workbook);
            var cellKey = GetCellKey(cell);
            var keepKeys = names.Distinct().ToList();
            if (!state.ProofsByKey.TryGetValue(cellKey, out var entries))
            {
                state.ProofsByKey[cellKey] = entries = new List<ProofEntry>();
            }

            try
            {
                // ToList snapshots the entries to delete, so removing them from the list does not
                // disturb the enumeration.
                foreach (ProofEntry entry in entries.Where(stale => !keepKeys.Contains(stale.Key)).ToList())
                {
                    workbook.Names.Item(entry.Name, Type.Missing, Type.Missing).Delete();
                    entries.Remove(entry);
                }

                foreach (var key in keepKeys.Where(candidate => !entries.Any(existing => existing.Key == candidate)))
                {
                    // The Guid suffix keeps each name unique even when the same key is attached to
                    // several cells.
                    var nameText = StringTable.djf() + key + StringTable.cls() + Guid.NewGuid().ToString(StringTable.dak());
                    var refersTo = StringTable.djh() + cell.Worksheet.Name.Replace(StringTable.dji(), StringTable.djj()) + StringTable.djk() + cell.Address[true, true];
                    workbook.Names.Add(nameText, refersTo, false);
                    entries.Add(new ProofEntry
                    {
                        Name = nameText,
                        Key = key,
                        Cell = cell
                    });
                }

                // A cell left with no entries is dropped, so ListProofCells no longer returns it.
                if (entries.Count == 0)
                {
                    state.ProofsByKey.Remove(cellKey);
                }

                // Recording the new count keeps the cache usable after this method's own adds and
                // deletes, avoiding a rebuild on the next call.
                state.NameCount = workbook.Names.Count;
            }
            catch
            {
                // A failure may leave some names changed and others not, so the cache is marked
                // stale to force a rebuild from the workbook before the exception is rethrown.
                state.IsCurrent = false;
                throw;
            }
        }

        /// <summary>
        /// Caches are keyed by Workbook reference and held weakly, so a cache lives only as long as
        /// its Workbook object.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Workbook, WorkbookState> States = new System.Runtime.CompilerServices.ConditionalWeakTable<Workbook, WorkbookState>();

        /// <summary>
        /// One workbook name, holding its full name, its decoded key and the cell it resolved to.
        /// </summary>
        private sealed class ProofEntry
        {
            public string Name;
            public string Key;
            public Range Cell;
        }

        /// <summary>
        /// IsCurrent and NameCount decide whether GetState can reuse the cache; ProofsByKey groups
        /// entries by the key of their cell.
        /// </summary>
        private sealed class WorkbookState
        {
            public bool IsCurrent;
            public int NameCount;
            public readonly Dictionary<string, List<ProofEntry>> ProofsByKey = new Dictionary<string, List<ProofEntry>>();
        }
    }
}
