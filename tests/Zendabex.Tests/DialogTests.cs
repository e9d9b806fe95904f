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
        public void KeyPair_GroupsByValue()
        {
            var groups = new[] { ("Sheet1", "A1"), ("Sheet1", "A1"), ("Sheet2", "A1") }
                .GroupBy(p => new KeyPair<string, string>(p.Item1, p.Item2)).ToList();

            Assert.Equal(2, groups.Count);
            Assert.Equal(("Sheet1", "A1", 2), (groups[0].Key.GetFirst(), groups[0].Key.GetSecond(), groups[0].Count()));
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
    }
}
