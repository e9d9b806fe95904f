/*
 * Drives ExportPanel's private jobs by reflection while a WinForms timer answers the dialogs they
 * open. Expect and Reply queue one-shot answers; Answer matches each newly visible modal form
 * against them in queue order, cancels any form without a match, and records every form in dialogs
 * for the asserts. Wait pumps the message loop until a condition holds, so tasks returned through
 * Call finish in Await, and async void handlers finish in Run, which counts them on its own
 * SynchronizationContext. An answer must be queued before the call that shows its dialog, because
 * that call blocks inside the dialog's modal loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using ExcelStandIn;
using Licensing;
using Xunit;
using Zendabex.Core.Models;
using ZendaBex.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Zendabex.Tests
{
    /// <summary>
    /// The task pane's jobs through ExportPanel as TaskPaneManager creates it, hosted in a form
    /// (Xvfb) over the Excel stand-in. The licence gate refuses here, so a job that sits behind it
    /// is entered at the step that runs after the gate. Modal dialogs are answered from a
    /// timer; settings and work folders live in a temporary XDG_DATA_HOME.
    /// </summary>
    public sealed class PanelTests : IDisposable
    {
        /// <summary>
        /// Static is included so the same flags find Mono's static invoke_control field as well as
        /// static private methods and fields of the pane.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-panel-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore the variable that the constructor overwrites.
        /// </summary>
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly ExcelApplication excel = new ExcelApplication();
        private readonly WorkbookTracker session = new WorkbookTracker();
        private readonly Form host = new Form { ShowInTaskbar = false };
        /// <summary>Answers the dialogs; a timer ticks in every message loop, also a modal one opened inside DoEvents.</summary>
        private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 20 };
        private readonly ExcelWorkbook book;
        /// <summary>
        /// The field is looked up by name; when it is absent, GetField gives null and the ?. calls
        /// below leave the context alone.
        /// </summary>
        private readonly FieldInfo invokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Private);
        private readonly Control previousInvoker, invoker = new Control();
        private readonly ExportPanel panel;
        /// <summary>
        /// One entry per expected dialog: a test on the form and the action to take. Answer uses
        /// the first matching entry and removes it.
        /// </summary>
        private readonly List<(Func<Form, bool> Match, Action<Form> Act)> answers = new List<(Func<Form, bool>, Action<Form>)>();
        /// <summary>
        /// A modal form stays in OpenForms across many ticks; this set keeps it from being recorded
        /// or answered twice. The comment test removes a form from it so that a still-open editor
        /// is answered a second time.
        /// </summary>
        private readonly HashSet<Form> seen = new HashSet<Form>();
        /// <summary>Every dialog shown: its caption and labels; one nobody expected is cancelled and listed again.</summary>
        private readonly List<string> dialogs = new List<string>(), unexpected = new List<string>();

        public PanelTests()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
            // Mono's WindowsFormsSynchronizationContext posts every continuation to one control,
            // made on the first thread that used it: here it is one made on this test's thread,
            // which Wait pumps.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(WindowsFormsSynchronizationContext).TypeHandle);
            // The static constructor forced just above has already run, so anything it does to the
            // field happens before the swap below. CreateControl gives this control its handle on
            // the test's thread, which is the thread Wait pumps.
            invoker.CreateControl();
            previousInvoker = (Control)invokeControl?.GetValue(null);
            invokeControl?.SetValue(null, invoker);
            // The workbook gets a path under temp before the pane is built over it.
            book = excel.Add();
            book.SaveAs(Path.Combine(temp, "Book.xlsx"));
            panel = new ExportPanel(excel, book, session);
            host.Controls.Add(panel);
            host.Show();
            // From here on, every message loop on this thread, Wait's DoEvents and each modal
            // dialog's own loop alike, runs Answer every 20 ms.
            ticker.Tick += Answer;
            ticker.Start();
        }

        public void Dispose()
        {
            // The timer stops first, so Answer no longer touches forms being disposed. The
            // previous invoke control is put back before this one is disposed.
            ticker.Dispose();
            host.Dispose();
            invokeControl?.SetValue(null, previousInvoker);
            invoker.Dispose();
            session.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            try { Directory.Delete(temp, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        // ---- Driving the pane --------------------------------------------------------------

        private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private void Answer(object sender, EventArgs e)
        {
            // Only visible modal forms not yet seen are handled; the host form and other non-modal
            // forms are skipped.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && !seen.Contains(f)).ToList())
            {
                seen.Add(form);
                // The record is the caption, ": ", then every label's text joined with spaces, for
                // example "Hinweis: " followed by the message. Asserts search these strings.
                dialogs.Add(form.Text + ": " + string.Join(" ", All(form).OfType<Label>().Select(l => l.Text)));
                // Entries are tried in the order they were queued, so when two match, the older
                // one is used.
                int index = answers.FindIndex(a => a.Match(form));
                if (index < 0)
                {
                    unexpected.Add(dialogs.Last());
                    // An unexpected form is closed with Cancel on a later message, so the job
                    // carries on and the test can report the form through unexpected.
                    form.BeginInvoke(new Action(() => form.DialogResult = DialogResult.Cancel));
                    continue;
                }

                Action<Form> act = answers[index].Act;
                // Removing the entry makes each answer one-shot: two Reply(OK) calls answer two
                // successive message boxes.
                answers.RemoveAt(index);
                // Later, so that a dialog the answer opens is answered by the next tick.
                form.BeginInvoke(new Action(() => act(form)));
            }
        }

        /// <summary>
        /// Answers are only queued here; nothing happens until a matching form appears on a later
        /// tick.
        /// </summary>
        private void Expect(Func<Form, bool> match, Action<Form> act) => answers.Add((match, act));

        /// <summary>The next message box that offers the result is answered with it.</summary>
        private void Reply(DialogResult result) => Expect(
            f => All(f).Any(c => c.Name == StringTable.LookupString283()) && All(f).OfType<Button>().Any(b => b.DialogResult == result),
            f => f.DialogResult = result);

        private void Wait(Func<bool> done)
        {
            // The limit is two minutes from now; on timeout the exception lists every dialog seen
            // so far, showing where a job got stuck.
            DateTime until = DateTime.UtcNow.AddMinutes(2);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(string.Join(" / ", dialogs));
                // DoEvents runs timer ticks, invoked calls and queued work on this thread; the 2
                // ms sleep keeps the loop from spinning at full speed.
                Application.DoEvents();
                Thread.Sleep(2);
            }
        }

        private object Call(string name, params object[] args)
        {
            // Takes the first method with this name and argument count whose parameters accept
            // each argument; a null argument fits any parameter. This is how overloads that differ
            // only in types are told apart.
            MethodInfo method = typeof(ExportPanel).GetMethods(Private).First(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
            // Invoke wraps exceptions in TargetInvocationException. Rethrowing the inner exception
            // through ExceptionDispatchInfo keeps its type and stack, so Assert.Throws and
            // messages see the pane's own exception. The bare throw after it is never reached; the
            // compiler requires the catch to end that way.
            try { return method.Invoke(panel, args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        private T Await<T>(object task)
        {
            // The object comes from Call; a member that returns no Task makes this cast throw.
            var running = (Task)task;
            Wait(() => running.IsCompleted);
            // GetResult rethrows a faulted task's exception directly rather than inside an
            // AggregateException.
            running.GetAwaiter().GetResult();
            // Task<T> is not covariant, so Await<object> on a Task<List<string>> returns null.
            // Callers that need the result name the exact type, as Index does.
            return running is Task<T> result ? result.Result : default;
        }

        /// <summary>Runs an async void member of the pane to its end.</summary>
        private void Run(string name, params object[] args) => Run(() => Call(name, args));

        /// <summary>
        /// Runs start with Operations as the current context and then waits until the async void
        /// work it began has ended.
        /// </summary>
        private void Run(Action start)
        {
            var operations = new Operations();
            SynchronizationContext previous = SynchronizationContext.Current;
            // An async void method captures the current context when it starts, calls
            // OperationStarted on it, and calls OperationCompleted when it ends. Installing
            // Operations only around start ties the methods started there to its counter.
            SynchronizationContext.SetSynchronizationContext(operations);
            try { start(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
            // Pumps messages until the counter is back to 0, then fails with any exception one of
            // those methods ended with.
            Wait(() => operations.Pending == 0);
            Assert.Null(operations.Error);
        }

        /// <summary>Counts the async void operations started on it; an exception they end with is kept.</summary>
        private sealed class Operations : SynchronizationContext
        {
            /// <summary>
            /// Changed only through Interlocked, because completion may be reported from a thread
            /// other than the one that started the work.
            /// </summary>
            public int Pending;
            public Exception Error;

            public override void OperationStarted() => Interlocked.Increment(ref Pending);

            /// <summary>
            /// Each completion undoes one OperationStarted; Run waits for the count to return to 0.
            /// </summary>
            public override void OperationCompleted() => Interlocked.Decrement(ref Pending);

            /// <summary>
            /// Posted callbacks run at once on the posting thread instead of being queued.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                // An async void method that ends in an exception posts a callback that rethrows
                // it; catching it here stores it in Error for Run's assert instead of letting it
                // escape.
                try { callback(state); }
                catch (Exception e) { Error = e; }
            }
        }

        private static object New(string type, params (string Field, object Value)[] fields)
        {
            // Creates a private nested type of ExportPanel through its non-public constructor; the
            // type is found by its exact name.
            object value = Activator.CreateInstance(typeof(ExportPanel).GetNestedType(type, BindingFlags.NonPublic), true);
            // GetField with no flags finds public fields only, so each named field must be public
            // on the nested type.
            foreach (var field in fields) value.GetType().GetField(field.Field).SetValue(value, field.Value);
            return value;
        }

        /// <summary>
        /// Reads a private field of this pane; the cast throws if the field holds another type.
        /// </summary>
        private T Field<T>(string name) => (T)typeof(ExportPanel).GetField(name, Private).GetValue(panel);

        private PdfPageViewer Viewer => Field<PdfPageViewer>("pageViewer");

        private string Status => Field<Label>("statusLabel").Text;

        /// <summary>
        /// A new writer over the same Excel application is made on each use to read or clear cell
        /// tags.
        /// </summary>
        private SnipCellWriter Tags => new SnipCellWriter(excel);

        private Excel.Range Cell(string address) => ((Excel.Worksheet)book.Sheet("Sheet1")).Range[address];

        /// <summary>
        /// Both absolute flags are false, so the address comes back as "A1" rather than "$A$1".
        /// </summary>
        private string Selected => ((Excel.Range)excel.Selection).Address[false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];

        /// <summary>
        /// Page 1 holds in its text layer, 12 pt, baselines from the top: "Hello Zendabex" (170),
        /// "Total" and "42" (140), "Date" and "14.03.2024" (110), and the table "Item Qty" (70)
        /// over "Apples 125" (50); the words of a line start at 30 and 150 pt. Page 2 is a scan of
        /// "Invoice 4711 paid".
        /// </summary>
        private string Pdf(string name = "invoice.pdf", string first = "Hello Zendabex")
        {
            string path = Path.Combine(temp, name);
            // Creates the subfolders for names such as tree/Bank/2024/c.pdf.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each tuple gives x, baseline, font size and text on page 1; the first line's text
            // can be replaced to tell documents apart.
            File.WriteAllBytes(path, TestPdf.Build(new[]
            {
                (30, 170, 12, first), (30, 140, 12, "Total"), (150, 140, 12, "42"), (30, 110, 12, "Date"), (150, 110, 12, "14.03.2024"),
                (30, 70, 12, "Item"), (150, 70, 12, "Qty"), (30, 50, 12, "Apples"), (150, 50, 12, "125")
            }, null));
            return path;
        }

        /// <summary>The region from x0 to x1 pt over the line at the baseline and the lines below it (fractions of the page).</summary>
        private static RectangleF Region(int x0, int x1, int baseline, int lines = 1)
            => new RectangleF(x0 / 300f, (200 - baseline - 14) / 200f, (x1 - x0) / 300f, (18 + 20 * (lines - 1)) / 200f);

        /// <summary>Opens the workbook's project as the pane does, imports the PDF and shows its first page.</summary>
        private DocumentRecord Open(string category = null, string pdf = null)
        {
            // The first Refresh lets the pane take up the workbook's project before the document
            // is submitted; the second makes the pane list the new document.
            panel.Refresh();
            DocumentRecord document = DocumentRecordResolver.SubmitDocument(session, pdf ?? Pdf(), category, true, CancellationToken.None);
            panel.Refresh();
            // The viewer opens the file path from EnsureDocumentFile, which is also what
            // CurrentDocumentId returns later.
            Viewer.OpenAndGoToPage(session.Archive().EnsureDocumentFile(document), 1);
            return document;
        }

        /// <summary>
        /// Opens a.pdf, imports b.pdf, whose page 2 holds "Total" and "77" at baseline 140 in its
        /// text layer, chooses it in the pane's document list, as the user does, and shows its page 2.
        /// </summary>
        private DocumentRecord ShowSecondDocumentsPageTwo()
        {
            Open(pdf: Pdf("a.pdf"));
            string path = Path.Combine(temp, "b.pdf");
            // b.pdf gets "Cover" on page 1 and the line "Total 77" on page 2.
            File.WriteAllBytes(path, TestPdf.Build(new[] { (30, 170, 12, "Cover") }, new[] { (30, 140, 12, "Total"), (150, 140, 12, "77") }));
            DocumentRecord document = DocumentRecordResolver.SubmitDocument(session, path, null, true, CancellationToken.None);
            panel.Refresh();
            var list = Field<ComboBox>("documentComboBox");
            // Choosing the item in the combo switches the viewer to b.pdf, so the next line moves
            // to page 2 of that file.
            list.SelectedItem = list.Items.Cast<DocumentRecord>().Single(d => d.Id == document.Id);
            Viewer.OpenAndGoToPage(Viewer.CurrentDocumentId(), 2);
            return document;
        }

        private void Index(DocumentRecord document)
        {
            // ScanDocumentsAsync indexes this one document, and the error list it returns must be
            // empty; otherwise its entries become the failure message.
            var errors = Await<List<string>>(Call("ScanDocumentsAsync", new List<DocumentRecord> { document }, true, false, true));
            Assert.True(errors.Count == 0, string.Join(" / ", errors));
        }

        /// <summary>Selects the region in the viewer and snips it into the active cell with the ribbon's snip type.</summary>
        private SnipRecord Snip(SnipType type, RectangleF region)
        {
            // The cell is read before the capture because text and date snips move the selection
            // down. The snip returned is the one whose id is the last tag on that original cell.
            var cell = (Excel.Range)excel.Selection;
            Capture(type, region);
            // A dialog that nobody expected fails the snip here, with its text.
            Assert.True(unexpected.Count == 0, string.Join(" / ", unexpected));
            return session.State().Snips.Single(s => s.Id == Tags.GetLastTag(cell));
        }

        private void Capture(SnipType type, RectangleF region)
        {
            // The ribbon's steps in order: snip type, a selection in page fractions, then the
            // create-snip command, run until its async void work ends.
            panel.SetSnipType(type);
            Viewer.SetSelection(region);
            Run(() => panel.RunCommand(StringTable.CommandCreateSnip()));
        }

        // ---- Jobs ----------------------------------------------------------------------------

        [Fact]
        public void ImportFolderTree_SubfoldersBecomeCategoriesUnderTheChosenName()
        {
            string root = Path.Combine(temp, "tree");
            // Three PDFs at depths 0, 1 and 2 below tree, each with its own first line, and a text
            // file that must not be imported.
            Pdf(Path.Combine("tree", "a.pdf"), "Alpha");
            Pdf(Path.Combine("tree", "Bank", "b.pdf"), "Beta");
            Pdf(Path.Combine("tree", "Bank", "2024", "c.pdf"), "Gamma");
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not a document");
            panel.Refresh();
            var errors = new List<string>();
            // FolderImportContext is given its root and the output folder "Import"; its private
            // ToOutputFolder becomes the category function handed to the import.
            object context = New("FolderImportContext", ("rootFolder", root), ("outputFolder", "Import"));
            var category = (Func<string, string>)context.GetType().GetMethod("ToOutputFolder", Private).CreateDelegate(typeof(Func<string, string>), context);

            // EnumerateSupportedFiles collects the supported files under root and adds any problem
            // to errors. The import then files each document under the category the function
            // gives, e.g. tree/Bank/2024/c.pdf under Import/Bank/2024.
            Await<object>(Call("ImportDocumentsAsync", Call("EnumerateSupportedFiles", root, errors), category));

            Assert.Empty(errors);
            Assert.Equal(new[] { "a.pdf:Import", "b.pdf:Import/Bank", "c.pdf:Import/Bank/2024" },
                session.State().Documents.Select(d => d.DisplayName + ":" + string.Join(",", d.Categories)).OrderBy(s => s));
            // The import also indexes every document it brings in.
            Assert.All(session.State().Documents, d => Assert.True(d.IndexComplete));
            // The first two entries of the editor's source list are skipped; the rest must be
            // exactly the three new categories.
            var folders = Field<SnipEditorPanel>("editorPanel").sourceCombo.Items.Cast<VaultItem>().Select(item => item.GetKey()).ToList();
            Assert.Equal(new[] { "Import", "Import/Bank", "Import/Bank/2024" }, folders.Skip(2));
            // The whole import runs without a single dialog.
            Assert.Empty(dialogs);
        }

        [Fact]
        public void IndexAndSearch_AHitOnTheScannedPageListsPageTwo()
        {
            DocumentRecord document = Open();

            Index(document);
            // Page 2 has no text layer, so a hit for "4711" depends on the index built just above.
            Await<object>(Call("SearchDocumentsAsync", "4711"));
            // A later search lists its hits by their summary too.
            Await<object>(Call("SearchDocumentsAsync", "4711"));

            Assert.True(document.IndexComplete);
            ListBox list = Field<ListBox>("resultListBox");
            // The list is bound to a data source that must hold exactly one row; the row is read
            // by reflection because its type is private to the pane.
            object row = ((IList)list.DataSource).Cast<object>().Single();
            var match = (MatchCandidate)row.GetType().GetProperty("Match").GetValue(row);
            Assert.Equal((document.Id, 2), (match.DocumentId, match.PageNumber));
            // The text the ListBox displays for the row must equal its Summary property.
            Assert.Equal(row.GetType().GetProperty("Summary").GetValue(row), list.GetItemText(row));
            Assert.Empty(dialogs);
        }

        [Fact]
        public void Snips_WriteTextDateAndNumberIntoTheActiveCell_TagIt_AndMoveTheCursorDownAfterText()
        {
            DocumentRecord document = Open();
            Cell("A1").Select();

            // Region maps points to page fractions on a 300 × 200 pt page, with y counted from the
            // top: the box starts 14 pt above the baseline and is 18 pt tall. Region(20, 200, 170)
            // gives x 20/300 ≈ 0.067, y (200 − 170 − 14)/200 = 0.08, width 0.6 and height 0.09,
            // which covers "Hello Zendabex" at 30 pt.
            SnipRecord text = Snip(SnipType.Text, Region(20, 200, 170));
            Assert.Equal("A2", Selected);
            // The span 140–250 pt at baseline 110 takes "14.03.2024" at 150 pt and leaves out
            // "Date" at 30 pt; the date lands in A2, where the text snip left the cursor.
            SnipRecord date = Snip(SnipType.Date, Region(140, 250, 110));
            SnipRecord number = Snip(SnipType.Number, Region(140, 200, 140));

            // The date's extracted value is written year first, and the number without formatting.
            Assert.Equal(("Hello Zendabex", "2024-03-14", "42"), (text.ExtractedValue, date.ExtractedValue, number.ExtractedValue));
            Assert.Equal("Hello Zendabex", Cell("A1").Value2);
            // The cell holds the date as the OLE Automation serial number of that day.
            Assert.Equal(new DateTime(2024, 3, 14).ToOADate(), Cell("A2").Value2);
            Assert.Equal(42.0, Cell("A3").Value2);
            // Numbers keep the cursor, so further picks add to the same cell.
            Assert.Equal("A3", Selected);
            // Each snip records the document, the page and the address of the cell it went into.
            Assert.Equal(new[] { (document.Id, 1, "A1"), (document.Id, 1, "A2"), (document.Id, 1, "A3") },
                new[] { text, date, number }.Select(s => (s.DocumentId, s.PageNumber, s.CellAddress)));
            // A1 carries only the text snip's tag.
            Assert.Equal(new[] { text.Id }, Tags.GetTags(Cell("A1")));
        }

        [Fact]
        public void RibbonSnip_AfterThePanesRefresh_TakesTheRegionOnThePageOfTheChosenDocument()
        {
            // The viewer now shows page 2 of b.pdf, while a.pdf is the first document in the list.
            DocumentRecord second = ShowSecondDocumentsPageTwo();
            // At baseline 140 this span takes the number at 150 pt: 42 on page 1 of a.pdf, 77 on
            // page 2 of b.pdf, so the written value shows which page was read.
            Viewer.SetSelection(Region(140, 200, 140));
            Cell("A1").Select();

            // The ribbon's command as TaskPaneManager.WithCockpit runs it: the pane refreshed first.
            panel.Refresh();
            panel.SetSnipType(SnipType.Number);
            panel.Refresh();
            Run(() => panel.RunCommand(StringTable.CommandCreateSnip()));

            // The cast makes Equal compare the boxed double with Value2 as objects.
            Assert.Equal(77.0, (object)Cell("A1").Value2);
            SnipRecord snip = session.State().Snips.Single();
            Assert.Equal((second.Id, 2), (snip.DocumentId, snip.PageNumber));
        }

        [Fact]
        public void ProofCell_ShowsItsSnipsDocumentAndPage_AndTheSnipJumpsBackToItsCell()
        {
            DocumentRecord second = ShowSecondDocumentsPageTwo();
            Cell("B2").Select();
            // The number snip goes into B2 and tags that cell.
            SnipRecord snip = Snip(SnipType.Number, Region(140, 200, 140));
            // a.pdf, listed first, is shown instead.
            Field<ComboBox>("documentComboBox").SelectedIndex = 0;
            Cell("B2").Select();

            // As TaskPaneManager passes Excel's selection change on.
            panel.OnRangeSelected(Cell("B2"));

            // Selecting the tagged cell brings the list back to the snip's document, the viewer
            // back to that file and page, and marks the snip selected in the viewer's private
            // selectedSnipId.
            Assert.Equal(second.Id, ((DocumentRecord)Field<ComboBox>("documentComboBox").SelectedItem).Id);
            Assert.Equal((session.Archive().EnsureDocumentFile(second), 2), (Viewer.CurrentDocumentId(), Viewer.CurrentPage()));
            Assert.Equal(snip.Id, typeof(PdfPageViewer).GetField("selectedSnipId", Private).GetValue(Viewer));

            // A click on the snip (or its "Go to cell") selects the cell it is linked to.
            Cell("D9").Select();
            // SelectSnipById moves Excel's selection from D9 back to the cell the snip is linked
            // to.
            Call("SelectSnipById", snip.Id);
            Assert.Equal("B2", Selected);
            Assert.Empty(dialogs);
        }

        [Fact]
        public void TableSnip_WritesOneCellPerGridCell_AndMovesTheCursorBelowIt()
        {
            Open();
            Cell("C1").Select();
            // The table form is queued before the snip because the command shows it modally and
            // waits for OK.
            Expect(f => f is TableViewerForm, f => f.DialogResult = DialogResult.OK);

            // With two lines, the height grows by 20 pt: y = (200 − 70 − 14)/200 = 0.58 and height
            // 38/200 = 0.19, covering the lines at baselines 70 and 50 across both columns.
            Snip(SnipType.Table, Region(20, 250, 70, lines: 2));

            // The 2 × 2 grid starts at the active cell C1; "125" arrives as the number 125.0, the
            // rest as text.
            Assert.Equal(new object[] { "Item", "Qty", "Apples", 125.0 }, new[] { "C1", "D1", "C2", "D2" }.Select(a => (object)Cell(a).Value2));
            Assert.All(new[] { "C1", "D1", "C2", "D2" }, a => Assert.Single(Tags.GetTags(Cell(a))));
            Assert.Equal(4, session.State().Snips.Count(s => s.SourceType == SnipType.Table));
            // Each grid cell is its own snip with SourceType Table, yet the numeric one is typed
            // Number.
            Assert.Equal(SnipType.Number, session.State().Snips.Single(s => s.CellAddress == "D2").Type);
            // The cursor ends in the row under the grid, in its first column.
            Assert.Equal("C3", Selected);
            // The table form's record starts with StringTable.LookupString981().
            Assert.Contains(dialogs, d => d.StartsWith(StringTable.LookupString981()));
        }

        [Fact]
        public void NumberSnips_IntoOneCell_MergeIntoASum_UnlessTheCellWasEditedByHand()
        {
            Open();
            Cell("B5").Select();

            // Number snips leave the cursor in place, so both go into B5: 42 from baseline 140,
            // then 125 from baseline 50.
            SnipRecord first = Snip(SnipType.Number, Region(140, 200, 140));
            SnipRecord second = Snip(SnipType.Number, Region(140, 200, 50));

            // The second number turns the cell into a SUM of both values, 42 + 125 = 167.
            Assert.Equal("=SUM(42,125)", Cell("B5").Formula);
            Assert.Equal(167.0, Convert.ToDouble(Cell("B5").Value2));
            // The tags keep the order in which the snips were taken.
            Assert.Equal(new[] { first.Id, second.Id }, Tags.GetTags(Cell("B5")));

            // Capturing one of them again keeps the sum, with its new value, and asks nothing.
            Run("MoveSnipAsync", first.Id, Region(140, 200, 50));
            Assert.Equal("=SUM(125,125)", Cell("B5").Formula);
            Assert.Empty(dialogs);

            // Typing a value over the formula counts as a hand edit.
            Cell("B5").Value2 = 170.0;
            // The warning that the next capture raises is answered OK.
            Reply(DialogResult.OK);
            Capture(SnipType.Number, Region(140, 200, 140));
            // The warning's record contains StringTable.LookupString754().
            Assert.Contains(dialogs, d => d.Contains(StringTable.LookupString754()));
            // Even after OK, the edited cell gets no third tag and the project no third snip.
            Assert.Equal(2, Tags.GetTags(Cell("B5")).Count);
            Assert.Equal(2, session.State().Snips.Count);
        }

        [Fact]
        public void MovedSnip_IsCapturedAgain_AndItsCellUpdated()
        {
            Open();
            Cell("A1").Select();
            SnipRecord snip = Snip(SnipType.Text, Region(20, 200, 170));

            // Region(20, 100, 140) takes "Total" at 30 pt and leaves out "42" at 150 pt.
            Run("MoveSnipAsync", snip.Id, Region(20, 100, 140));
            snip = session.State().Snips.Single();

            Assert.Equal("Total", Cell("A1").Value2);
            Assert.Equal("Total", snip.ExtractedValue);
            // X is the new left edge, 20/300 ≈ 0.0667, compared to three decimal places.
            Assert.Equal(20 / 300.0, snip.X, 3);
            // The move keeps the one snip and its id on the cell instead of adding a second tag.
            Assert.Equal(new[] { snip.Id }, Tags.GetTags(Cell("A1")));
            Assert.Empty(dialogs);

            // A cell edited by hand is overwritten only when the user agrees.
            Cell("A1").Value2 = "typed by hand";
            // Answering No keeps both the typed text and the snip's stored value; the region moved
            // back to "Hello Zendabex" is not applied.
            Reply(DialogResult.No);
            Run("MoveSnipAsync", snip.Id, Region(20, 200, 170));
            Assert.Equal("typed by hand", Cell("A1").Value2);
            Assert.Equal("Total", session.State().Snips.Single().ExtractedValue);
        }

        [Fact]
        public void UnlinkSelection_OffersTheLinkedCellsOfTheSelection_ThenBehindTheGateRemovesLinkAndSnip()
        {
            Open();
            Cell("B2").Select();
            SnipRecord snip = Snip(SnipType.Text, Region(20, 200, 170));
            // The selection A1:C3 holds one linked cell, B2.
            Cell("A1:C3").Select();
            // Queued in order: the choice dialog first, then the message box after it.
            Expect(f => f is ChoiceDialog, f => f.DialogResult = DialogResult.OK);
            Reply(DialogResult.OK);

            // Both dialogs have appeared by the time the command returns, so their records are
            // read right after it.
            panel.RunCommand(StringTable.CommandLinkSelectedCells());

            // The first record is the confirmation counting the linked cells, and the second is
            // the licence refusal, after which B2 still holds its tag.
            Assert.Contains("Remove the cell links of 1 cell(s)?", dialogs[0]);
            Assert.Contains(StringTable.LicenceRequiredStatus(), dialogs[1]);
            Assert.Equal(new[] { snip.Id }, Tags.GetTags(Cell("B2")));
            // Behind the gate: the link is read from the cell before its tag goes.
            session.SyncCellLinks();
            var link = (CellLinkRecord)Call("CreateCellLink", Cell("B2"));
            Tags.ClearSnipTag(Cell("B2"));
            // Removing the one link also removes its snip; the count returned is 1.
            Assert.Equal(1, session.Writer().RemoveCellLinksAndSnips(session.State(), new[] { link }, "tester"));
            Assert.Empty(session.State().Snips);
            Assert.Empty(Tags.GetTags(Cell("B2")));
        }

        [Fact]
        public void Comments_AddAndEditThroughTheEditor_ResizeRefusesTooSmall_AndDeleteAsksFirst()
        {
            DocumentRecord document = Open();
            // The comment editor is recognized by its multiline text box.
            Func<Form, bool> editor = f => All(f).OfType<TextBox>().Any(t => t.Multiline);
            Expect(editor, f => { All(f).OfType<TextBox>().Single(t => t.Multiline).Text = "Checked"; f.DialogResult = DialogResult.OK; });
            // EditComment returns the editor's result; here AddComment with a null id stores it as
            // a new comment.
            var input = (DocumentComment)Call("EditComment", new DocumentComment { X = 0.1, Y = 0.1, Width = 0.3, Height = 0.1, FontSize = 12 });
            // Behind the gate the pane stores what the editor gave.
            var service = new CommentService(session.Archive());
            DocumentComment comment = service.AddComment(session.State(), document.Id, 1, new NormalizedRect(input.X, input.Y, input.Width, input.Height), input.Text, null, input.FontSize);
            // The second numeric field is set to 40, which comes back as a width of 0.4.
            Expect(editor, f => { All(f).OfType<TextBox>().Single(t => t.Multiline).Text = "Checked twice"; All(f).OfType<NumericUpDown>().ElementAt(1).Value = 40; f.DialogResult = DialogResult.OK; });
            var edited = (DocumentComment)Call("EditComment", comment);
            // Passing comment.Id makes AddComment change that comment, so exactly one remains, and
            // its font size stays 12.
            service.AddComment(session.State(), document.Id, 1, new NormalizedRect(edited.X, edited.Y, edited.Width, edited.Height), edited.Text, comment.Id, edited.FontSize);
            Assert.Equal(("Checked twice", 0.4, 12.0), (document.Comments.Single().Text, document.Comments.Single().Width, document.Comments.Single().FontSize));
            // Blank text is refused with a message, and the editor stays open until cancelled.
            Form open = null;
            Expect(editor, f => { open = f; All(f).OfType<TextBox>().Single(t => t.Multiline).Text = " "; f.DialogResult = DialogResult.OK; });
            // Answering the message box also removes the editor from seen, so the next tick treats
            // the still-open editor as new and applies the Cancel queued after it.
            Expect(f => All(f).Any(c => c.Name == StringTable.LookupString283()), f => { f.DialogResult = DialogResult.OK; seen.Remove(open); });
            Expect(editor, f => f.DialogResult = DialogResult.Cancel);
            // Cancel makes EditComment return null.
            Assert.Null(Call("EditComment", comment));
            // The message box's caption is "Hinweis", followed by the message text.
            Assert.Contains("Hinweis: " + StringTable.CommentTextRequired(), dialogs);
            Assert.NotEmpty(StringTable.CommentTextRequired().Trim());

            Reply(DialogResult.OK);
            // A height of 0.001 of the page is refused with the too-small message, which the
            // queued OK answers.
            Call("ResizeComment", comment.Id, new RectangleF(0.1f, 0.1f, 0.4f, 0.001f));
            Assert.Contains(StringTable.CommentTooSmall(), dialogs.Last());
            Call("ResizeComment", comment.Id, new RectangleF(0.2f, 0.3f, 0.5f, 0.2f));
            // The accepted resize moves the comment to X 0.2 with width 0.5.
            Assert.Equal((0.2, 0.5), (Math.Round(document.Comments.Single().X, 3), Math.Round(document.Comments.Single().Width, 3)));

            // No answer is queued, so Answer cancels the delete confirmation and the comment
            // stays.
            Call("DeleteComment", comment.Id);
            Assert.Single(document.Comments);
            // With Yes queued, the second delete goes through.
            Reply(DialogResult.Yes);
            Call("DeleteComment", comment.Id);
            Assert.Empty(document.Comments);
        }

        [Fact]
        public void SingleColumnMatching_WritesALinkPerFoundIdentifier_AndListsTheUnmatchedRows()
        {
            DocumentRecord document = Open();
            Index(document);
            // A1 is found in page 1's text layer, A2 only on the scanned page 2, and A3 nowhere;
            // A4 stays blank.
            Cell("A1").Value2 = "Zendabex";
            Cell("A2").Value2 = "4711";
            Cell("A3").Value2 = "nowhere";
            // The OK answers the report of unmatched rows.
            Reply(DialogResult.OK);

            // Identifiers come from A1:A4, and links go into the same rows of B1:B4.
            Run("HandleFormPickedAsync", new SelectionEventArgs { FirstSheet = "Sheet1", FirstRange = "A1:A4", SecondSheet = "Sheet1", SecondRange = "B1:B4" });

            SnipRecord zendabex = session.State().Snips.Single(s => s.CellAddress == "B1"), invoice = session.State().Snips.Single(s => s.CellAddress == "B2");
            // Each found identifier gets a snip on the page where it was found: page 1 for
            // "Zendabex", page 2 for "4711".
            Assert.Equal((1, 2), (zendabex.PageNumber, invoice.PageNumber));
            Assert.Equal(new[] { invoice.Id }, Tags.GetTags(Cell("B2")));
            // The unmatched row gets no tag, and the single report ends with its row number, 3.
            Assert.Empty(Tags.GetTags(Cell("B3")));
            // The blank fourth row is not reported.
            Assert.EndsWith(StringTable.LookupString852() + "3", dialogs.Single());
        }

        [Fact]
        public void MultiColumnMatching_WritesOneLinkPerColumn_TypedByItsText()
        {
            DocumentRecord document = Open();
            Index(document);
            Cell("A1").Value2 = "Total";
            Cell("B1").Value2 = "42";
            Cell("A2").Value2 = "Apples";
            Cell("B2").Value2 = "125";

            // The source A1:B2 maps cell for cell onto D1:E2.
            Run("HandleSnipPickedAsync", new ConfirmEventArgs { SourceSheet = "Sheet1", SourceRange = "A1:B2", TargetSheet = "Sheet1", TargetRange = "D1:E2" });

            Assert.True(unexpected.Count == 0, string.Join(" / ", unexpected));
            // Each target holds what was found for its source cell: "42" and "125" as numbers, the
            // words as text, each cell with a single tag.
            Assert.Equal(new object[] { "Total", 42.0, "Apples", 125.0 }, new[] { "D1", "E1", "D2", "E2" }.Select(a => (object)Cell(a).Value2));
            Assert.All(new[] { "D1", "E1", "D2", "E2" }, a => Assert.Single(Tags.GetTags(Cell(a))));
            Assert.Equal(SnipType.Number, session.State().Snips.Single(s => s.CellAddress == "E2").Type);
        }

        [Fact]
        public void ExportProofs_InEachScope_WritesAProofPdfPerDocumentIntoItsFolder()
        {
            // invoice.pdf is filed under Bank/2024, while loose.pdf, submitted below, has no
            // category.
            Open("Bank/2024");
            DocumentRecord loose = DocumentRecordResolver.SubmitDocument(session, Pdf("loose.pdf", "Loose"), null, true, CancellationToken.None);
            var documents = session.State().Documents;
            var scopes = new Dictionary<string, List<ExportPanel.DocumentRow>>
            {
                ["selection"] = documents.Select(d => new ExportPanel.DocumentRow { Document = d }).ToList(),
                ["all"] = (List<ExportPanel.DocumentRow>)Call("PairRecordsWithCategories", documents),
                ["picked"] = new List<ExportPanel.DocumentRow> { new ExportPanel.DocumentRow { Document = loose } },
                ["categories"] = (List<ExportPanel.DocumentRow>)Call("PairRecordsWithFilter", documents, new[] { "bank" }),
            };
            // Expected relative paths for each scope. Rows without a folder give flat files, a
            // document without a category lands in Unfiled, and the lower-case filter "bank" still
            // selects Bank/2024.
            var expected = new Dictionary<string, string[]>
            {
                ["selection"] = new[] { "invoice.pdf", "loose.pdf" },
                ["all"] = new[] { Path.Combine("Bank", "2024", "invoice.pdf"), Path.Combine("Unfiled", "loose.pdf") },
                ["picked"] = new[] { "loose.pdf" },
                ["categories"] = new[] { Path.Combine("Bank", "2024", "invoice.pdf") },
            };

            foreach (var scope in scopes)
            {
                string folder = Path.Combine(temp, "proofs", scope.Key);
                // The writer is built through its public fields, with an empty snip map.
                object writer = New("ExportFolderWriter", ("panel", panel), ("rows", scope.Value), ("baseFolder", folder),
                    ("snipsByDocument", new Dictionary<string, SnipRecord[]>()));
                // WriteFolders returns its list of errors, which must be empty.
                Assert.Empty((List<string>)writer.GetType().GetMethod("WriteFolders", Private).Invoke(writer, null));
                // Paths are made relative to the scope's folder and sorted before comparison.
                var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f);
                Assert.Equal(expected[scope.Key], files);
                // Every written file must start with the PDF header "%PDF".
                Assert.All(Directory.GetFiles(folder, "*", SearchOption.AllDirectories), f => Assert.StartsWith("%PDF", File.ReadAllText(f).Substring(0, 4)));
            }
        }

        [Fact]
        public void ExportRows_TakeACategoryWithItsSubfoldersOnly_MakeDotSegmentsSafe_AndNumberRepeatedFileNames()
        {
            // Three categories: "A/..", "AB" and "a/..", the last differing from the first only in
            // case.
            var document = new DocumentRecord { Id = "d", OriginalName = "x.pdf", Categories = { "A/..", "AB", "a/.." } };

            var rows = (List<ExportPanel.DocumentRow>)Call("PairRecordsWithFilter", new List<DocumentRecord> { document }, new[] { "A" });

            // "AB" is not under "A", the case-blind repeat is dropped, and ".." never climbs out of the export folder.
            Assert.Equal(new[] { Path.Combine("A", "Document") }, rows.Select(r => r.FolderPath));
            // With x.pdf already present, UniqueFilePath numbers the next name x_2.pdf.
            File.WriteAllText(Path.Combine(temp, "x.pdf"), "");
            Assert.Equal(Path.Combine(temp, "x_2.pdf"), Call("UniqueFilePath", temp, "x.pdf"));
        }

        [Fact]
        public void Publish_CopiesTheDocumentsIntoTheSharedFolder_KeepsIt_AndTheNextSavePushesANewDocument()
        {
            DocumentRecord document = Open();
            string vault = Path.Combine(temp, "shared");
            // The path picker is switched to its manual option, given the shared folder, and
            // confirmed by clicking the button labelled StringTable.LookupString928() rather than
            // by setting DialogResult.
            Expect(f => f is PathPickerDialog, f =>
            {
                All(f).OfType<RadioButton>().Single(r => r.Text == StringTable.ManualPathOption()).Checked = true;
                All(f).OfType<TextBox>().Single().Text = vault;
                All(f).OfType<Button>().Single(b => b.Text == StringTable.LookupString928()).PerformClick();
            });
            // The message box that follows is answered OK.
            Reply(DialogResult.OK);

            Run(() => panel.RunCommand(StringTable.CommandPublishProject()));

            Assert.True(unexpected.Count == 0, string.Join(" / ", unexpected));
            // The chosen folder becomes the project's shared vault, and the open document is
            // copied into it.
            Assert.Equal(vault, session.State().SharedVaultPath);
            Assert.True(File.Exists(DocumentStore.GetDocumentPath(vault, document)));
            // A document submitted after publishing is not copied at once; the next
            // session.Save(false) pushes it.
            DocumentRecord later = DocumentRecordResolver.SubmitDocument(session, Pdf("later.pdf", "Later"), null, true, CancellationToken.None);
            Assert.False(File.Exists(DocumentStore.GetDocumentPath(vault, later)));
            session.Save(false);
            Assert.True(File.Exists(DocumentStore.GetDocumentPath(vault, later)));
        }

        [Fact]
        public void ProjectArchive_SavedToAFile_OpensBackWithItsDocuments()
        {
            DocumentRecord document = Open();
            // A known value before the save lets the reopened archive be told apart from the
            // changed state.
            session.State().TestReference = "TR-1";
            string path = Path.Combine(temp, "saved.zdxp");
            using (var dialog = new SaveFileDialog { FileName = path })
            {
                // The runner gets a SaveFileDialog whose FileName is preset to the target path,
                // and its private Save writes the archive there.
                object runner = New("ReportSaveRunner", ("panel", panel), ("saveDialog", dialog));
                runner.GetType().GetMethod("Save", Private).Invoke(runner, null);
            }
            // Changed after the save, so the import must bring back TR-1.
            session.State().TestReference = "changed";

            // Behind the gate OpenProjectFile imports a file that is not a project.xml from the vault format.
            session.ImportFromVault(path);
            Viewer.Reset();
            Call("ReloadDocumentChoices");
            // new object[] { null } passes one null argument; a bare null would become the params
            // array itself.
            Call("RefreshDocuments", new object[] { null });

            Assert.Equal("TR-1", session.State().TestReference);
            var listed = (DocumentRecord)Field<ComboBox>("documentComboBox").SelectedItem;
            // The listed document keeps its id, and its restored file has the SHA-256 recorded for
            // it.
            Assert.Equal((document.Id, document.Sha256), (listed.Id, DocumentFileImporter.ComputeSha256(session.Archive().EnsureDocumentFile(listed))));
        }

        [Fact]
        public void CrossReference_TheDialogsChoiceIsRefusedAtTheGate_AndBehindItReservesTheNumber()
        {
            DocumentRecord document = Open();
            // The dialog is answered with TR-9, and the licence message that follows with OK.
            Expect(f => f is ReferenceDialog, f => { All(f).OfType<TextBox>().Single().Text = "TR-9"; f.DialogResult = DialogResult.OK; });
            Reply(DialogResult.OK);

            panel.RunCommand(StringTable.CommandEditDocument());

            // The refusal is the last dialog, and the document gets no reference.
            Assert.Contains(StringTable.LicenceRequiredStatus(), dialogs.Last());
            Assert.Null(document.TestReference);
            // In this project no document has TR-9 yet, so the first free number is 1, and
            // reserving it sets both the reference and the number.
            XrefNumbering.ReserveReferenceIfUnused(session.State(), document, "TR-9", XrefNumbering.GetFirstAvailableNumber(session.State(), "TR-9"));
            Assert.Equal(("TR-9", 1), (document.TestReference, document.ReferenceNumber));
        }

        [Fact]
        public void TestReference_ABlankEntryChangesNothing_AndAnyEntryMeetsTheGate()
        {
            panel.Refresh();
            session.State().TestReference = "TR-1";
            Func<Form, bool> prompt = f => f.Text == StringTable.TestReferenceTitle();
            // A whitespace-only entry makes EditTestReference return false, and TR-1 stays.
            Expect(prompt, f => { All(f).OfType<TextBox>().Single().Text = "  "; f.DialogResult = DialogResult.OK; });
            Assert.False((bool)Call("EditTestReference"));

            // 81 characters, answered before the licence message is queued.
            Expect(prompt, f => { All(f).OfType<TextBox>().Single().Text = new string('x', 81); f.DialogResult = DialogResult.OK; });
            Reply(DialogResult.OK);
            panel.RunCommand(StringTable.CommandEditTestReference());
            // The length rule lies behind the gate, which refuses first.
            Assert.Contains(StringTable.LicenceRequiredStatus(), dialogs.Last());
            // After the refusal the reference is still TR-1.
            Assert.Equal("TR-1", session.State().TestReference);
        }

        [Fact]
        public void ThreadCount_IsSavedOnOk_AndKeptOnCancel()
        {
            // The thread dialog is recognized by the accessible name of its numeric field.
            Func<Form, bool> dialog = f => All(f).OfType<NumericUpDown>().Any(n => n.AccessibleName == StringTable.ThreadCountAccessibleName());
            // The field's minimum is confirmed with OK, and the saved thread count reads back as
            // 1.
            Expect(dialog, f => { var n = All(f).OfType<NumericUpDown>().Single(); n.Value = n.Minimum; f.DialogResult = DialogResult.OK; });
            panel.RunCommand(StringTable.CommandThreadCount());
            Assert.Equal(1, AppLimits.ThreadCount());
            // The status label shows the saved number followed by the saved suffix.
            Assert.Equal("1" + StringTable.ThreadCountSavedSuffix(), Status);

            // The maximum is chosen but cancelled, so the saved count stays 1.
            Expect(dialog, f => { var n = All(f).OfType<NumericUpDown>().Single(); n.Value = n.Maximum; f.DialogResult = DialogResult.Cancel; });
            panel.RunCommand(StringTable.CommandThreadCount());
            Assert.Equal(1, AppLimits.ThreadCount());
        }
    }
}
