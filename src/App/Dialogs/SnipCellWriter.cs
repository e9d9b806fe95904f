/*
 * Writes snip values into Excel cells and records which snips a cell came from. Tags live in
 * ProofTracker proof names and can also be read from tag lines in cell comments; every path that
 * writes tags through ProofTracker.SetProofNames then strips those comment lines, moving comment
 * tags into names. A typical write resolves and validates the selected cell, captures a
 * RangeSnapshot, calls WriteSnipCell to set the value and format and then ApplySnipTag to set the
 * names and tint. RangeSnapshot.Restore puts back the captured value, format, fill, comment and
 * names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Zendabex.Core.Models;

namespace App.Dialogs
{
    /// <summary>
    /// Wraps one Excel application instance; instance methods read its selection, while the static
    /// helpers only work on the range passed in.
    /// </summary>
    internal sealed class SnipCellWriter
    {
        internal const string SnipPrefix = "ZENDABEX-SNIP:";

        private readonly Microsoft.Office.Interop.Excel.Application application;

        public SnipCellWriter(Microsoft.Office.Interop.Excel.Application application)
        {
            this.application = application;
        }

        /// <summary>
        /// Maps the single-area selection to its proof cell through ProofTracker and throws when no
        /// proof cell results.
        /// </summary>
        public Range GetSelectedRange()
        {
            Range cell = ProofTracker.ResolveProofCell(GetSingleSelection());
            if (cell == null)
            {
                throw new InvalidOperationException(StringTable.NoProofCellSelected());
            }
            return cell;
        }

        public Range GetSingleSelection()
        {
            // A selection that is not a range, such as a shape, becomes null through the as cast
            // and is rejected like a multi-area selection.
            Range selection = application.Selection as Range;
            if (selection == null || selection.Areas.Count != 1)
            {
                throw new InvalidOperationException(StringTable.SelectSingleArea());
            }
            return selection;
        }

        /// <summary>
        /// Throws on the first failing check, so the message reflects the earliest problem: bad
        /// range, protected sheet, merged cells, then array formula.
        /// </summary>
        public static void ValidateWritable(Range cell)
        {
            if (cell == null || cell.Areas.Count != 1)
            {
                throw new InvalidOperationException(StringTable.InvalidTargetRange());
            }
            if (cell.Worksheet.ProtectContents)
            {
                throw new InvalidOperationException(StringTable.SheetIsProtected());
            }
            // MergeCells and HasArray are COM objects, so anything other than a boxed false is
            // refused, including a mixed result for a range only partly merged.
            if (!Equals(cell.MergeCells, false))
            {
                throw new InvalidOperationException(StringTable.MergedCellsNotAllowed());
            }
            if (!Equals(cell.HasArray, false))
            {
                throw new InvalidOperationException(StringTable.ArrayFormulaNotAllowed());
            }
        }

        public static bool HasSnipContent(Range cell)
        {
            // A cell counts as having content if it holds a value, a formula or a comment, even
            // when that comment carries no tags.
            return cell.Value2 != null || Equals(cell.HasFormula, true) || cell.Comment != null;
        }

        /// <summary>
        /// With editAttribution false the cell's earlier tags are dropped and only this snip's id
        /// is written.
        /// </summary>
        public void WriteSnipCell(Range cell, SnipRecord snip, DocumentRecord document, bool editAttribution = false)
        {
            if (snip.Type == SnipType.Sum)
            {
                cell.NumberFormat = StringTable.StandardNumberFormat();
                cell.Formula = Licensing.DateParser.BuildFormula(new[] { snip });
            }
            else
            {
                switch (snip.Type)
                {
                    case SnipType.Number:
                        // Numbers inferred from a Text snip keep the cell's existing format, except that a
                        // text format is swapped for whole numbers so the number is not held as
                        // text. Values from any other source get the standard format.
                        if (snip.SourceType != SnipType.Text)
                        {
                            cell.NumberFormat = StringTable.StandardNumberFormat();
                        }
                        else if (Convert.ToString(cell.NumberFormat) == StringTable.TextNumberFormat())
                        {
                            cell.NumberFormat = StringTable.WholeNumberFormat();
                        }
                        // ExtractedValue is expected in invariant form, such as "1234.5"; other
                        // text makes double.Parse throw before any tag is applied.
                        cell.Value2 = double.Parse(snip.ExtractedValue, CultureInfo.InvariantCulture);
                        break;
                    case SnipType.Date:
                        {
                            DateTime dateTime = DateTime.ParseExact(snip.ExtractedValue, StringTable.DatePattern(), CultureInfo.InvariantCulture);
                            Workbook workbook = (Workbook)cell.Worksheet.Parent;
                            // ToOADate gives a 1900-system serial; workbooks on the 1904 system
                            // count from a base 1462 days later, so 2000-01-01 becomes 36526 or
                            // 35064.
                            cell.Value2 = dateTime.ToOADate() - (workbook.Date1904 ? 1462 : 0);
                            string numberFormat = Convert.ToString(cell.NumberFormat);
                            // Dates inferred from a Text snip keep a custom format the user set. A
                            // whole-number or text format is replaced so the serial number shows
                            // as a date.
                            if (snip.SourceType != SnipType.Text || numberFormat == StringTable.WholeNumberFormat() || numberFormat == StringTable.TextNumberFormat())
                            {
                                cell.NumberFormat = StringTable.DateNumberFormat();
                            }
                            break;
                        }
                    default:
                        // The text format is set before Value2 so Excel stores the string as typed
                        // instead of converting it to a number or date.
                        cell.NumberFormat = StringTable.TextNumberFormat();
                        cell.Value2 = snip.ExtractedValue;
                        break;
                }
            }
            ApplySnipTag(cell, snip, document, editAttribution);
        }

        public void ApplySnipTag(Range cell, SnipRecord snip, DocumentRecord document, bool editAttribution = true)
        {
            // Keeping tags removes any earlier copy of this id and appends it at the end, so tags
            // [a, b] with snip a become [b, a] and GetLastTag returns a.
            List<string> tags = editAttribution ? GetTags(cell).Where(snipId => snipId != snip.Id).ToList() : new List<string>();
            tags.Add(snip.Id);
            // Names are written before the comment is stripped, so tags read from the comment are
            // not lost.
            ProofTracker.SetProofNames(cell, tags);
            StripCommentTags(cell);
            System.Drawing.Color color = IconFactory.RecordTintColor(snip);
            // Excel's Interior.Color takes an OLE colour value, hence the conversion from the
            // System.Drawing colour.
            cell.Interior.Color = ColorTranslator.ToOle(color);
        }

        public void ClearSnipTag(Range cell)
        {
            // An untagged cell is left alone, so a fill the user set is not removed.
            if (GetTags(cell).Count == 0)
            {
                return;
            }
            ProofTracker.SetProofNames(cell, new string[0]);
            StripCommentTags(cell);
            cell.Interior.Pattern = XlPattern.xlPatternNone;
        }

        public void ApplyProjectTags(Range cell, string linkedRecordId, ProjectState project)
        {
            // Removes one linked id; if it was the last tag, the cell is fully cleared instead of
            // re-tinted.
            List<string> remainingTags = GetTags(cell).Where(id => id != linkedRecordId).ToList();
            if (remainingTags.Count == 0)
            {
                ClearSnipTag(cell);
                return;
            }
            ProofTracker.SetProofNames(cell, remainingTags);
            StripCommentTags(cell);
            // The last snip in project order whose id remains picks the tint; ApplySnipTag then
            // moves its id to the end of the tags.
            SnipRecord snipRecord = project.Snips.LastOrDefault(snip => remainingTags.Contains(snip.Id));
            DocumentRecord document = snipRecord == null ? null : project.Documents.FirstOrDefault(item => item.Id == snipRecord.DocumentId);
            // If that snip's document is not found, the remaining names stay written but the fill
            // keeps its old colour.
            if (document != null)
            {
                ApplySnipTag(cell, snipRecord, document);
            }
        }

        public IReadOnlyList<string> GetTags(Range cell)
        {
            Range proofCell = ProofTracker.ResolveProofCell(cell);
            if (proofCell == null)
            {
                return new List<string>();
            }
            // Proof names come first and Distinct keeps the first occurrence, so an id held in
            // both places appears once in the name's position.
            return ProofTracker.ListProofNames(proofCell).Concat(ReadCommentTags(proofCell)).Distinct().ToList();
        }

        private static IEnumerable<string> ReadCommentTags(Range cell)
        {
            Range proofCell = ProofTracker.ResolveProofCell(cell);
            if (proofCell == null)
            {
                return new string[0];
            }
            string text = ((proofCell.Comment == null) ? StringTable.EmptyText() : (proofCell.Comment.Text(Type.Missing, Type.Missing, Type.Missing) ?? StringTable.EmptyText()));
            // The comment text is split into lines by a regex; only lines starting with the tag
            // prefix (ordinal match) count, and the id is what follows the prefix, trimmed.
            IEnumerable<string> values = Regex.Split(text, StringTable.CommentLinePattern()).Where(segment => segment.StartsWith(StringTable.TagPrefix(), StringComparison.Ordinal)).Select(segment => segment.Substring(StringTable.TagPrefix().Length).Trim());
            return values.Where(segment => segment.Length > 0);
        }

        private static void StripCommentTags(Range cell)
        {
            Range proofCell = ProofTracker.ResolveProofCell(cell);
            // Returns early unless the comment really holds tags, so plain user comments are never
            // deleted and recreated.
            if (proofCell == null || proofCell.Comment == null || !ReadCommentTags(proofCell).Any())
            {
                return;
            }
            // Only the text before the first tag separator is kept as the user's part of the
            // comment.
            string text = (proofCell.Comment.Text(Type.Missing, Type.Missing, Type.Missing) ?? StringTable.EmptyText()).Split(new string[1] { StringTable.CommentTagSeparator() }, StringSplitOptions.None)[0];
            // If even that first part is a tag line, no user text remains and the comment is
            // removed without being re-added.
            if (text.StartsWith(StringTable.TagPrefix(), StringComparison.Ordinal))
            {
                text = StringTable.EmptyText();
            }
            proofCell.Comment.Delete();
            if (!string.IsNullOrEmpty(text))
            {
                proofCell.AddComment(text);
            }
        }

        public List<Range> GetTaggedRanges(Workbook workbook)
        {
            return ProofTracker.ListProofCells(workbook);
        }

        /// <summary>
        /// Moves tags held in comments into proof names across all sheets of the workbook.
        /// </summary>
        public void RefreshWorkbookTags(Workbook workbook)
        {
            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                Range commentCells;
                try
                {
                    commentCells = worksheet.Cells.SpecialCells(XlCellType.xlCellTypeComments);
                }
                catch (COMException)
                {
                    continue;
                }
                // Tagged cells are collected first, so comments are deleted and re-added only
                // after enumeration of the comment range has finished.
                List<Range> taggedCells = new List<Range>();
                foreach (Range cell in commentCells.Cells)
                {
                    if (ReadCommentTags(cell).Any())
                    {
                        taggedCells.Add(cell);
                    }
                }
                foreach (Range taggedCell in taggedCells)
                {
                    ProofTracker.SetProofNames(taggedCell, GetTags(taggedCell));
                    // On a protected sheet the names are still written but the comment is left in
                    // place, so its tags are read again on the next refresh.
                    if (!worksheet.ProtectContents)
                    {
                        StripCommentTags(taggedCell);
                    }
                }
            }
        }

        public string GetLastTag(Range cell)
        {
            return GetTags(cell).LastOrDefault();
        }

        public static string GetDisplayText(Range cell)
        {
            string text = Convert.ToString(cell.Text, CultureInfo.CurrentCulture) ?? StringTable.EmptyText();
            // Excel shows a value as a row of '#' when the column is too narrow, so such text is
            // refused rather than returned.
            if (text.Length > 0 && text.All((char c) => c == '#'))
            {
                throw new InvalidOperationException(StringTable.ColumnTooNarrow());
            }
            return text;
        }

        public static string GetCellText(Range cell, bool numbersAsIs = false)
        {
            // get_Value returns a DateTime for date-formatted cells while Value2 gives only the
            // serial number, so dates are checked first.
            object value = cell.get_Value(Type.Missing);
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                return date.ToString(StringTable.DatePattern(), CultureInfo.InvariantCulture);
            }
            object cellValue = cell.Value2;
            if (cellValue is double)
            {
                double number = (double)cellValue;
                string text = number.ToString(StringTable.NumberPattern(), CultureInfo.InvariantCulture);
                int decimalPoint = text.IndexOf('.');
                // Padding is added only for exactly three decimals: "1.234" has its point at index
                // 1, and 5 - 1 - 1 = 3.
                if (!numbersAsIs && decimalPoint >= 0 && text.Length - decimalPoint - 1 == 3)
                {
                    text += StringTable.NumberPadding();
                }
                return text;
            }
            return Convert.ToString(cellValue, CultureInfo.InvariantCulture);
        }

        public RangeSnapshot CaptureSnapshot(Range cell)
        {
            return new RangeSnapshot(cell);
        }

        /// <summary>
        /// Holds one cell's value or formula, format, fill, comment text and proof names as they
        /// were when captured, for Restore to write back.
        /// </summary>
        internal sealed class RangeSnapshot
        {
            private readonly Range range;

            private readonly object formula;

            private readonly object value;

            private readonly object numberFormat;

            private readonly object interiorColor;

            private readonly object interiorPattern;

            private readonly bool hasFormula;

            private readonly string commentText;

            private readonly IReadOnlyList<string> tags;

            public RangeSnapshot(Range cell)
            {
                range = cell;
                // Only proof names are captured; tags held in a comment come back through the
                // restored comment text.
                tags = ProofTracker.ListProofNames(cell).ToList();
                hasFormula = Equals(cell.HasFormula, true);
                formula = cell.Formula;
                value = cell.Value2;
                numberFormat = cell.NumberFormat;
                interiorColor = cell.Interior.Color;
                interiorPattern = cell.Interior.Pattern;
                commentText = ((cell.Comment == null) ? null : cell.Comment.Text(Type.Missing, Type.Missing, Type.Missing));
            }

            public void Restore()
            {
                if (hasFormula)
                {
                    // The format is set before the formula so the formula's result shows in the
                    // captured format.
                    range.NumberFormat = numberFormat;
                    range.Formula = formula;
                }
                else
                {
                    // Switching to text first lets the saved value go back in unchanged before the
                    // original format is reapplied.
                    range.NumberFormat = StringTable.TextNumberFormat();
                    range.Value2 = value;
                    range.NumberFormat = numberFormat;
                }
                range.Interior.Color = interiorColor;
                range.Interior.Pattern = interiorPattern;
                // Any current comment is removed, and the captured one is recreated only if the
                // cell had one.
                if (range.Comment != null)
                {
                    range.Comment.Delete();
                }
                if (commentText != null)
                {
                    range.AddComment(commentText);
                }
                // Names are restored last, so the cell ends with exactly the captured tags.
                ProofTracker.SetProofNames(range, tags);
            }
        }
    }
}
