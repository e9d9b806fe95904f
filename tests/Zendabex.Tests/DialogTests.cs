using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Dialogs;
using App.Strings;
using Licensing;
using Xunit;
using Zendabex.Core.Models;
using ZendaBex.Excel;
using ExcelStandIn;
using Excel = Microsoft.Office.Interop.Excel;

namespace Zendabex.Tests
{
    /// <summary>The rules the dialogs rest on. The forms need a display (Xvfb here).</summary>
    public sealed class DialogTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-dialog-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

        private static WordRecord Word(string text, double x, double y, double width = 0.1, double height = 0.05, int line = 0)
            => new WordRecord { Text = text, X = x, Y = y, Width = width, Height = height, Line = line };

        private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void TableData_TurnsWordsIntoAFullRowMajorGrid()
        {
            var words = new[]
            {
                Word("Item", 0.05, 0.1), Word("Qty", 0.4, 0.1), Word("Price", 0.7, 0.1),
                Word("Apples", 0.05, 0.3), Word("3", 0.42, 0.3), Word("1.50", 0.72, 0.3),
                // Two words overlapping one column band stay in one cell, in reading order.
                Word("Green", 0.05, 0.5, 0.08), Word("pears", 0.12, 0.5, 0.1), Word("4.00", 0.72, 0.5),
            };

            var table = TableData.FromWords(words);
            var cells = table.BuildCells(words);

            Assert.Equal((3, 3), (table.RowCount, table.ColumnCount));
            Assert.Equal(9, cells.Count);
            Assert.Equal(new[] { "Item", "Qty", "Price", "Apples", "3", "1.50", "Green pears", "", "4.00" }, cells.Select(c => c.Text));
            Assert.All(cells.Select((c, i) => (c, i)), x => Assert.Equal((x.i / 3, x.i % 3), (x.c.Row, x.c.Column)));
            Assert.True(cells[4].Left < cells[5].Left && cells[1].Top < cells[4].Top);

            var empty = TableData.FromWords(new WordRecord[0]);
            Assert.Equal((1, 1), (empty.RowCount, empty.ColumnCount));
        }

        [Fact]
        public void CategoryLookup_EditsFoldersAndMovesDocuments_AndSaves()
        {
            var store = new ProjectFileStore(temp);
            var state = new ProjectState();
            state.Documents.Add(new DocumentRecord { Id = "d1", Categories = { "Bank/2024" } });
            state.Documents.Add(new DocumentRecord { Id = "d2" });
            var folders = new CategoryLookup(store);

            folders.CreateFolder(state, "Bank", " Statements ");
            folders.MoveDocuments(state, new[] { "d2" }, "Bank/Statements");
            Assert.Equal(new[] { "Bank", "Bank/2024", "Bank/Statements" }, CategoryLookup.GetCategories(state));
            Assert.Equal("Bank", CategoryLookup.GetParent("Bank/Statements"));
            Assert.Equal("", CategoryLookup.GetParent("Bank"));

            folders.RenameFolder(state, "Bank", "Banks");
            Assert.Equal(new[] { "Banks/2024" }, state.Documents[0].Categories);
            Assert.Equal(new[] { "Banks/Statements" }, state.Documents[1].Categories);

            folders.DeleteFolder(state, "Banks/Statements");
            Assert.Empty(state.Documents[1].Categories);
            Assert.Equal(new[] { "Banks", "Banks/2024" }, CategoryLookup.GetCategories(new ProjectFileStore(temp).LoadProject(null)));
            Assert.Throws<ArgumentException>(() => folders.CreateFolder(state, "", "a/b"));
        }

        [Theory]
        [InlineData("#1A2B3C", true)]
        [InlineData(" 1a2b3c ", true)]
        [InlineData("#123", false)]
        [InlineData("#12345G", false)]
        public void ColorPicker_AcceptsSixHexDigitsOnly(string text, bool accepted)
        {
            using (var dialog = new ColorPickerDialog(Color.Black))
            {
                var box = (TextBox)typeof(ColorPickerDialog).GetField("hexTextBox", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dialog);
                var ok = All(dialog).OfType<Button>().Single(b => b.DialogResult == DialogResult.OK);

                box.Text = text;

                Assert.Equal(accepted, ok.Enabled);
                Assert.Equal(accepted ? Color.FromArgb(0x1A, 0x2B, 0x3C).ToArgb() : Color.Black.ToArgb(), dialog.GetSelectedColor().ToArgb());
            }
        }

        [Fact]
        public void PathPicker_RefusesARelativePath_AndGivesARootedOne()
        {
            using (var dialog = new PathPickerDialog("relative/folder"))
            {
                dialog.Show();
                var ok = All(dialog).OfType<Button>().Single(b => b.Text == StringTable.LookupString928());

                ok.PerformClick();
                Assert.True(dialog.Visible);
                Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == StringTable.LookupString930());

                All(dialog).OfType<TextBox>().Single().Text = " " + temp + " ";
                ok.PerformClick();
                Assert.Equal((DialogResult.OK, temp), (dialog.DialogResult, dialog.SelectedPath));
            }
        }
    
        /// <summary>Selects an address in the stand-in's sheet and clicks a pick button, as the user does.</summary>
        private static void Pick(Excel.Worksheet sheet, string address, Button button)
        {
            sheet.Range[address].Select();
            button.PerformClick();
        }

        [Fact]
        public void RangePicker_TakesOneColumnEach_WithEqualRows_AndRowsBeyondTheHeader()
        {
            var excel = new ExcelApplication();
            var book = excel.Add();
            var sheet = (Excel.Worksheet)book.Sheet("Sheet1");
            using (var form = new RangePickerForm(excel, book))
            {
                form.Show();
                var picks = All(form).OfType<Button>().Where(b => b.Text == StringTable.LookupString959()).ToList();
                var run = (Button)typeof(RangePickerForm).GetField("executeButton", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                var header = All(form).OfType<CheckBox>().Single();
                SelectionEventArgs picked = null;
                form.AddConfirmedHandler((_, e) => picked = e);

                Pick(sheet, "A1:B3", picks[0]);
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == StringTable.LookupString961());
                Pick(sheet, "A1:A3", picks[0]);
                Pick(sheet, "C1:C4", picks[1]);
                Assert.False(run.Enabled);
                Pick(sheet, "C1:C3", picks[1]);
                Assert.True(run.Enabled);
                Pick(sheet, "A1", picks[0]);
                Pick(sheet, "C1", picks[1]);
                header.Checked = true;
                run.PerformClick();
                Assert.Null(picked);

                header.Checked = false;
                Pick(sheet, "A2:A4", picks[0]);
                Pick(sheet, "C2:C4", picks[1]);
                run.PerformClick();
                Assert.Equal(("Sheet1", "A2:A4", "C2:C4", false), (picked.FirstSheet, picked.FirstRange, picked.SecondRange, picked.IncludeHeaders));
            }
        }

        [Fact]
        public void RangeSelection_TakesTwoToTenColumnsEach_OfEqualWidthAndRows()
        {
            var excel = new ExcelApplication();
            var book = excel.Add();
            var sheet = (Excel.Worksheet)book.Sheet("Sheet1");
            using (var form = new RangeSelectionForm(excel, book))
            {
                form.Show();
                var picks = All(form).OfType<Button>().Where(b => b.Text == StringTable.LookupString959()).ToList();
                var compare = (Button)typeof(RangeSelectionForm).GetField("compareButton", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                ConfirmEventArgs picked = null;
                form.RangeSelected += (_, e) => picked = e;

                Pick(sheet, "A1:A5", picks[0]);
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == StringTable.LookupString976());
                Pick(sheet, "A1:K5", picks[0]);
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == StringTable.LookupString976());
                Pick(sheet, "A1:A5,C2:C6", picks[0]);
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == StringTable.LookupString975());

                Pick(sheet, "A1:A5,C1:C5", picks[0]);
                Pick(sheet, "E1:G5", picks[1]);
                Assert.False(compare.Enabled);
                Pick(sheet, "E1:F4", picks[1]);
                Assert.False(compare.Enabled);
                Pick(sheet, "E1:F5", picks[1]);
                compare.PerformClick();
                Assert.Equal(("A1:A5,C1:C5", "E1:F5", false), (picked.SourceRange, picked.TargetRange, picked.IncludeHeaders));
            }
        }
    }
}
