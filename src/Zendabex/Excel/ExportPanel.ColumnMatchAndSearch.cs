/*
 * Links worksheet rows to document locations and searches documents for text, as part of a partial
 * UserControl. HandleFormPickedAsync reads identifiers from one picked column and matches them on
 * a worker thread through an ImportPlan. It can scan documents that are not yet indexed and match
 * again, then writes snips into a parallel link column and clears the link cells of the other
 * rows. SearchDocumentsAsync builds candidate rows from fully indexed documents and binds them to
 * the result list unless the version counter moved in the meantime; both click handlers feed it
 * search text. Work between StartOperation and EndOperation can be cancelled through
 * cancellationSource, which shows up as OperationCanceledException and becomes a status message.
 */
namespace ZendaBex.Excel
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows.Forms;
	using App.Dialogs;
	using App.Strings;
	using Zendabex.Core.Models;
	using Microsoft.Office.Interop.Excel;

	internal sealed partial class ExportPanel : UserControl
	{
		/// <summary>
		/// The first picked range holds identifiers and the second receives links. A null selection
		/// returns before anything is read, errors go to ShowError, and cancellation goes to a
		/// status message.
		/// </summary>
		private async void HandleFormPickedAsync(SelectionEventArgs selection)
		{
			// Set only after StartOperation, so finally calls EndOperation only for a started
			// operation, and a failure during validation leaves the operation state alone.
			bool started = false;
			try
			{
				ImportPlan plan = new ImportPlan();
				plan.Owner = this;
				if (selection == null)
				{
					return;
				}
				this.PrepareContext(true);
				if (this.documentSession.IsLocked())
				{
					throw new InvalidOperationException(StringTable.LookupString156());
				}
				Range identifierRange = this.GetCell(selection.FirstSheet, selection.FirstRange);
				Range linkRange = this.GetCell(selection.SecondSheet, selection.SecondRange);
				ExportPanel.ValidateRange(identifierRange, StringTable.LookupString819());
				ExportPanel.ValidateRange(linkRange, StringTable.LookupString820());
				// Row i of the identifier data maps to row i of the link data, so both ranges must
				// have the same number of rows.
				if (identifierRange.Rows.Count != linkRange.Rows.Count)
				{
					throw new InvalidOperationException(StringTable.LookupString821());
				}
				// With headers, the first row of each range is dropped: 10 rows give 9 data rows,
				// and a range holding only the header row gives 0 and is rejected.
				int rowOffset = selection.IncludeHeaders ? 1 : 0;
				int dataRowCount = identifierRange.Rows.Count - rowOffset;
				if (dataRowCount <= 0)
				{
					throw new InvalidOperationException(StringTable.LookupString823());
				}
				// Offset(1,0) followed by Resize(dataRowCount,1) skips the header and keeps one
				// column, so A1:A10 with headers becomes A2:A10.
				plan.FirstRange = rowOffset == 0 ? identifierRange : identifierRange.get_Offset(1, 0).get_Resize(dataRowCount, 1);
				Range linkDataRange = rowOffset == 0 ? linkRange : linkRange.get_Offset(1, 0).get_Resize(dataRowCount, 1);
				// The link target is checked before any matching starts.
				SnipCellWriter.ValidateWritable(linkDataRange);
				// Intersect returns null when the ranges don't overlap. On one sheet, an overlap
				// would let links overwrite identifiers, so it is rejected, and Intersect is only
				// asked about ranges that share a sheet.
				if (plan.FirstRange.Worksheet.Name == linkDataRange.Worksheet.Name && this.excelApp.Intersect(plan.FirstRange, linkDataRange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing) != null)
				{
					throw new InvalidOperationException(StringTable.LookupString824());
				}
				plan.Rows = new List<string[]>();
				// Excel cell indexes start at 1, so rows 1..dataRowCount are read, while plan.Rows itself
				// is indexed from 0.
				for (int i = 1; i <= dataRowCount; i++)
				{
					plan.Rows.Add(new string[]
					{
						SnipCellWriter.GetDisplayText((Range)plan.FirstRange.Cells[i, 1])
					});
				}
				// The operation begins only after every worksheet check and the identifier read
				// have passed.
				this.StartOperation();
				started = true;
				// Ordering by AddedAtUtc and then by ordinal Id gives matching a fixed document
				// order whatever order the selection returns.
				plan.Documents = this.GetDocumentsForSelection().OrderBy((DocumentRecord record) => record.AddedAtUtc).ThenBy((DocumentRecord record) => record.Id, StringComparer.Ordinal).ToList<DocumentRecord>();
				// Each row becomes a one-identifier list.
				plan.Ids = plan.Rows.Select((string[] row) => (IReadOnlyList<string>)row).ToList<IReadOnlyList<string>>();
				List<DocumentRecord> filteredEntries = await ControlAwaitExtensions.AwaitOnForm(Task.Run<List<DocumentRecord>>(plan.GetIndexedDocuments), this);
				this.SetStatus(string.Concat(new string[]
				{
					StringTable.LookupString846(),
					filteredEntries.Count.ToString(),
					StringTable.LookupString826()
				}));
				plan.State = new ProjectState
				{
					Documents = filteredEntries
				};
				// One candidate list per data row, in the same order as plan.Rows, so
				// plan.Candidates[i] belongs to row i below.
				plan.Candidates = await ControlAwaitExtensions.AwaitOnForm(Task.Run<IReadOnlyList<MatchCandidate>[]>(plan.FindCandidates), this);
				this.cancellationSource.Token.ThrowIfCancellationRequested();
				// Documents in the plan but not returned as indexed are the ones offered for
				// scanning; this relies on Except comparing the same record instances.
				List<DocumentRecord> bridgedRecords = plan.Documents.Except(filteredEntries).ToList<DocumentRecord>();
				if (bridgedRecords.Count > 0)
				{
					// Counts the rows with at least one candidate, for the prompt next to the
					// indexed and unindexed counts.
					int matchedRowCount = plan.Candidates.Count((IReadOnlyList<MatchCandidate> candidates) => candidates.Count > 0);
					DialogResult bridgeResult = MessageBoxHelper.ShowMessage(this, string.Concat(new string[]
					{
						matchedRowCount.ToString(),
						StringTable.LookupString827(),
						filteredEntries.Count.ToString(),
						StringTable.LookupString828(),
						bridgedRecords.Count.ToString(),
						StringTable.LookupString829()
					}), StringTable.LookupString847(), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					// Cancel abandons the import, No keeps the current matches without scanning,
					// and Yes scans the unindexed documents first.
					if (bridgeResult == DialogResult.Cancel)
					{
						throw new OperationCanceledException();
					}
					if (bridgeResult == DialogResult.Yes)
					{
						using (DocumentSelectionDialog scanDialog = new DocumentSelectionDialog(new ProjectState
						{
							Documents = bridgedRecords
						}, null, from record in bridgedRecords
						select record.Id))
						{
							if (scanDialog.ShowDialog(this) != DialogResult.OK)
							{
								throw new OperationCanceledException();
							}
							// Scan errors are shown but don't stop the import.
							List<string> bridgeValidationErrors = await ControlAwaitExtensions.AwaitOnForm(this.ScanDocumentsAsync(scanDialog.GetCheckedDocuments(), true, false, true), this);
							this.cancellationSource.Token.ThrowIfCancellationRequested();
							if (bridgeValidationErrors.Count > 0)
							{
								MessageBoxHelper.ShowMessage(this, string.Concat(
									StringTable.LookupString831(),
									string.Join(StringTable.LookupString184(), bridgeValidationErrors)
								), StringTable.LookupString832(), MessageBoxButtons.OK, MessageBoxIcon.None);
							}
						}
						// Indexed documents and candidates are recomputed so newly scanned
						// documents take part in the links written below.
						filteredEntries = await ControlAwaitExtensions.AwaitOnForm(Task.Run<List<DocumentRecord>>(plan.GetIndexedDocumentsAfterScan), this);
						plan.State = new ProjectState
						{
							Documents = filteredEntries
						};
						this.SetStatus(StringTable.LookupString846() + filteredEntries.Count.ToString() + StringTable.LookupString792());
						plan.Candidates = await ControlAwaitExtensions.AwaitOnForm(Task.Run<IReadOnlyList<MatchCandidate>[]>(plan.FindCandidatesAfterScan), this);
					}
				}
				// Counts documents still left out after the optional scan; e.g. 12 documents with
				// 9 indexed gives 3, reported in the final status only when above zero.
				int bridgedCount = plan.Documents.Count - filteredEntries.Count;
				// This is the last cancellation check before the worksheet changes.
				this.cancellationSource.Token.ThrowIfCancellationRequested();
				this.EnsureActiveWorkbook();
				// Link cells are reached as offsets from the first data cell, so row i writes to
				// the cell i rows below it.
				Range firstLinkCell = (Range)linkDataRange.Cells[1, 1];
				List<PendingSnip> placedSnips = new List<PendingSnip>();
				int unmatchedCount = 0;
				// Blank identifiers are skipped: they are neither matched nor counted as
				// unmatched. For the other rows only the first candidate and its first field are
				// used.
				for (int i = 0; i < dataRowCount; i++)
				{
					if (!string.IsNullOrWhiteSpace(plan.Rows[i][0]))
					{
						IReadOnlyList<MatchCandidate> rowCandidates = plan.Candidates[i];
						if (rowCandidates.Count == 0)
						{
							unmatchedCount++;
						}
						else
						{
							MatchCandidate match = rowCandidates[0];
							MatchCandidate field = match.Fields[0];
							if (field == null)
							{
								unmatchedCount++;
							}
							else
							{
								// The candidate's DocumentId is looked up case-insensitively in
								// the session's current state, and First throws if it is absent,
								// which ends in ShowError.
								DocumentRecord matchedDocument = this.documentSession.State().Documents.First((DocumentRecord x) => StringComparer.OrdinalIgnoreCase.Equals(x.Id, match.DocumentId));
								Range linkCell = firstLinkCell.get_Offset(i, 0);
								// Width and height are held at 0.0001 or more, so a zero-size
								// field still gives a crop; a width of 0 becomes 0.0001.
								RectangleF crop = new RectangleF((float)field.X, (float)field.Y, (float)Math.Max(0.0001, field.Width), (float)Math.Max(0.0001, field.Height));
								PendingSnip snip = this.CreateSnip(linkCell, matchedDocument, match.PageNumber, crop, default(SnipType), field.Evidence);
								snip.CellSnip.Comment = StringTable.LookupString848() + (field.HasLocation ? StringTable.LookupString74() : StringTable.LookupString835());
								placedSnips.Add(snip);
							}
						}
					}
				}
				// A row's link cell is listed for clearing when its identifier is blank or its
				// candidate count is anything but one; WriteSnips receives both lists.
				List<Range> cellsToClear = new List<Range>();
				for (int i = 0; i < dataRowCount; i++)
				{
					if (plan.Candidates[i].Count != 1 || string.IsNullOrWhiteSpace(plan.Rows[i][0]))
					{
						cellsToClear.Add(firstLinkCell.get_Offset(i, 0));
					}
				}
				// Confirmation is asked only when a target or cleared cell already has content.
				// Answering No returns without writing, and finally still ends the operation.
				if ((placedSnips.Any(DelegateCache.DelegateSource.TargetCellHasContent) || cellsToClear.Any(SnipCellWriter.HasSnipContent)) && MessageBoxHelper.ShowMessage(this, StringTable.LookupString849(), StringTable.LookupString202(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
				{
					return;
				}
				this.WriteSnips(placedSnips, false, cellsToClear);
				this.SetStatus(string.Concat(new string[]
				{
					placedSnips.Count.ToString(),
					StringTable.LookupString850(),
					unmatchedCount.ToString(),
					StringTable.LookupString851(),
					selection.IncludeHeaders ? StringTable.LookupString839() : StringTable.LookupString74(),
					((bridgedCount > 0) ? (StringTable.LookupString840() + bridgedCount.ToString() + StringTable.LookupString841()) : StringTable.LookupString74())
				}));
				// Unmatched rows are reported in a message after the status line.
				if (unmatchedCount > 0)
				{
					// Blank identifier rows are left out, as in the count; the numbers shown are
					// worksheet row numbers.
					MessageBoxHelper.ShowMessage(this, StringTable.LookupString852() + string.Join<int>(StringTable.LookupString96(), from x in Enumerable.Range(0, dataRowCount)
					where plan.IsUnmatchedRow(x)
					select plan.GetRowNumber(x)), StringTable.LookupString853(), MessageBoxButtons.OK, MessageBoxIcon.None);
				}
			}
			catch (OperationCanceledException)
			{
				// Reached from the bridge prompt's Cancel, a scan dialog not closed with OK, or a
				// cancelled token.
				this.SetStatus(StringTable.LookupString854());
			}
			catch (Exception error)
			{
				this.ShowError(error);
			}
			finally
			{
				if (started)
				{
					this.EndOperation();
				}
			}
		}

		/// <summary>
		/// Runs a text search over the project's documents and fills resultListBox. The caller gets
		/// a completed task even on failure, because errors and cancellation are handled here.
		/// </summary>
		private async Task SearchDocumentsAsync(string searchText)
		{
			CandidateMapper mapping = new CandidateMapper();
			mapping.Key = searchText;
			mapping.Owner = this;
			// A locked session only sets a status message; nothing is started or thrown.
			if (this.documentSession.IsLocked())
			{
				this.SetStatus(StringTable.LookupString156());
				return;
			}
			try
			{
				CandidateListBuilder builder = new CandidateListBuilder();
				builder.Mapping = mapping;
				this.PrepareContext(true);
				if (string.IsNullOrWhiteSpace(builder.Mapping.Key))
				{
					throw new InvalidOperationException(StringTable.LookupString855());
				}
				// Captured before any await and compared afterwards, so results are discarded if
				// the version changed during the search.
				long startVersion = this.versionCounter.Current();
				this.StartOperation();
				this.resultListBox.DataSource = null;
				this.editorPanel.CancelSelection();
				builder.State = this.BuildProjectState();
				// Failures while collecting text are counted, not fatal, and are reported in the
				// final status.
				List<string> preselectionErrors = await ControlAwaitExtensions.AwaitOnForm(this.CollectDocumentTextAsync(builder.State.Documents), this);
				// Only documents whose index is complete are searched.
				builder.State.Documents = builder.State.Documents.Where((DocumentRecord record) => record.IndexComplete).ToList<DocumentRecord>();
				List<CandidateRow> rows = await ControlAwaitExtensions.AwaitOnForm(Task.Run<List<CandidateRow>>(builder.BuildCandidates), this);
				this.cancellationSource.Token.ThrowIfCancellationRequested();
				this.ReadActiveSelection();
				if (this.versionCounter.Current() != startVersion)
				{
					this.SetStatus(StringTable.LookupString856());
				}
				else
				{
					// At most 200 rows are shown; 350 results show 200 with a truncation note.
					bool truncated = rows.Count > 200;
					if (truncated)
					{
						rows = rows.Take(200).ToList<CandidateRow>();
					}
					// Setting DataSource to null above cleared DisplayMember: set it again.
					this.resultListBox.DisplayMember = StringTable.ResultDisplayMember();
					this.resultListBox.DataSource = rows;
					this.editorPanel.SetSelectedCount(rows.Count);
					this.SetStatus(string.Concat(new string[]
					{
						(rows.Count == 0) ? StringTable.LookupString859() : string.Concat(new string[]
						{
							rows.Count.ToString(),
							StringTable.LookupString857(),
							truncated ? StringTable.LookupString858() : StringTable.LookupString74()
						}),
						(preselectionErrors.Count > 0) ? string.Concat(new string[]
						{
							StringTable.LookupString860(),
							preselectionErrors.Count.ToString(),
							StringTable.LookupString861()
						}) : StringTable.LookupString74()
					}));
				}
			}
			catch (OperationCanceledException)
			{
				this.SetStatus(StringTable.LookupString862());
			}
			catch (Exception error)
			{
				this.ShowError(error);
			}
			finally
			{
				this.EndOperation();
			}
		}

		/// <summary>
		/// Empty search text clears the results instead of searching.
		/// </summary>
		private async void OnRefreshClicked(object sender, EventArgs e)
		{
			this.ReadActiveSelection();
			if (string.IsNullOrWhiteSpace(this.searchTextBox.Text))
			{
				this.ClearResults();
			}
			else
			{
				// SearchDocumentsAsync handles its own errors, so this handler needs no try block.
				await ControlAwaitExtensions.AwaitOnForm(this.SearchDocumentsAsync(this.searchTextBox.Text), this);
			}
		}

		/// <summary>
		/// The selected cell's text becomes the query and is copied into the text box, so Refresh
		/// repeats the same search. An empty cell throws, which is shown through ShowError.
		/// </summary>
		private async void OnSearchFromSelectionClicked(object Sender, EventArgs E)
		{
			try
			{
				Range range = this.cellLinker.GetSelectedRange();
				this.OnRangeSelected(range);
				string cellText = SnipCellWriter.GetCellText(range, true);
				if (string.IsNullOrWhiteSpace(cellText))
				{
					throw new InvalidOperationException(StringTable.LookupString863());
				}
				this.searchTextBox.Text = cellText;
				await ControlAwaitExtensions.AwaitOnForm(this.SearchDocumentsAsync(cellText), this);
			}
			catch (Exception error)
			{
				this.ShowError(error);
			}
		}
	}
}
