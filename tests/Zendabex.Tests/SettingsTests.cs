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

// The settings, the session and the OCR tests each point XDG_DATA_HOME, which is the whole
// process's, at their own folder: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zendabex.Tests
{
    /// <summary>
    /// The settings, the palette and the thread count. The settings live under the local
    /// application data, which points at a temporary folder for each test (XDG_DATA_HOME under Mono).
    /// </summary>
    public sealed class SettingsTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zdx-settings-" + Guid.NewGuid().ToString("N"));
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private int actionsRun;

        public SettingsTests()
        {
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        private Action[] Actions => new Action[] { () => actionsRun++, () => actionsRun++, () => actionsRun++ };

        private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void SettingsChanged_AreSavedAndReadBack_AndRunTheActions()
        {
            SettingsEditor.Change(s =>
            {
                s.Ocr_Engine = "PaddleOCR"; s.Ocr_Language = "eng+deu"; s.Text_Orientation = "Vertical";
                s.Index_After_Import = false; s.Index_Mode = StringTable.SkipIndexedMode(); s.SnipType = SnipType.Date;
            }, Actions);

            AppSettings read = AppSettings.Load();
            Assert.Equal(("PaddleOCR", "eng+deu", "Vertical", false, StringTable.SkipIndexedMode(), SnipType.Date),
                (read.GetOcrEngine(), read.OcrLanguage(), read.Text_Orientation, read.IndexAfterImport(), read.GetIndexMode(), AppSettings.Load().SnipType));
            Assert.Equal(3, actionsRun);

            // An unreadable file gives the defaults.
            File.WriteAllText(AppSettings.FilePath(), "<AppSettings><Index_After_Import>maybe");
            Assert.Equal(("Tesseract", true, null), (AppSettings.Load().Ocr_Engine, AppSettings.Load().Index_After_Import, AppSettings.Load().Index_Mode));
        }

        [Fact]
        public void ThreadCount_IsKeptInTheSettings_ClampedAsThreadLimitsSays()
        {
            Assert.Equal(ThreadLimits.ComputeThreads(Environment.ProcessorCount, AppLimits.AvailableMemory()), AppLimits.ThreadCount());
            Assert.Equal(16, AppLimits.MaxThreadCount());

            AppLimits.SetThreadCount(40);
            Assert.Equal((16, 16), (AppLimits.ThreadCount(), AppSettings.Load().Thread_Count));
            AppLimits.SetThreadCount(0);
            Assert.Equal(1, AppLimits.ThreadCount());

            // The default: the least of the processors, half of them and the memory tier.
            Assert.Equal(new[] { 2, 2, 1, 4, 1 }, new[] { ThreadLimits.ComputeThreads(8, 8), ThreadLimits.ComputeThreads(8, 0), ThreadLimits.ComputeThreads(8, 4), ThreadLimits.ComputeThreads(32, 20), ThreadLimits.ComputeThreads(1, 20) });
        }

        [Fact]
        public void PaletteColourPicked_ReachesIconFactorysTint_AndCancelKeepsIt()
        {
            var snip = new SnipRecord { Type = SnipType.Number };
            Color before = IconFactory.SnipTypeColor(SnipType.Number);

            Assert.False(Pick(SnipType.Number, "#123456", accept: false));
            Assert.Equal(before.ToArgb(), IconFactory.SnipTypeColor(SnipType.Number).ToArgb());
            Assert.Equal(0, actionsRun);

            Assert.True(Pick(SnipType.Number, "#123456", accept: true));
            Assert.Equal("#123456", AppSettings.Load().Number_Color);
            // 14% of the colour on white: 255 - (255 - 0x12) * 0.14 = 221.82 rounds to 222, and so on.
            Assert.Equal(Color.FromArgb(222, 227, 231).ToArgb(), IconFactory.RecordTintColor(snip).ToArgb());
            Assert.Equal(3, actionsRun);

            // The comment-marker entry colours a snip whose comment starts with the marker, whatever its type.
            Assert.True(Pick(null, "#000000", accept: true));
            snip.Comment = StringTable.cpn() + " check";
            Assert.Equal(Color.FromArgb(219, 219, 219).ToArgb(), IconFactory.RecordTintColor(snip).ToArgb());
        }

        /// <summary>Opens the picker as the palette section does, types the colour and presses OK or Cancel.</summary>
        private bool Pick(SnipType? entry, string hex, bool accept)
        {
            EventHandler answer = null;
            answer = (sender, e) =>
            {
                var dialog = Application.OpenForms.OfType<ColorPickerDialog>().FirstOrDefault(d => d.Visible);
                if (dialog == null) return;
                Application.Idle -= answer;
                All(dialog).OfType<TextBox>().Single().Text = hex;
                All(dialog).OfType<Button>().Single(b => b.DialogResult == (accept ? DialogResult.OK : DialogResult.Cancel)).PerformClick();
            };
            Application.Idle += answer;
            return SettingsEditor.PickColor(entry, Actions);
        }
    }
}
