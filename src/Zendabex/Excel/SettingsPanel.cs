using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Dialogs;
using App.Strings;
using Zendabex.Core.Models;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace ZendaBex.Excel
{
    /// <summary>
    /// The settings window's content, a WPF control hosted by HostWindow: the sections on the left,
    /// the chosen section's settings on the right. Every change is saved through AppSettings at once,
    /// then the three actions (ribbon, view, snips) run. Needs WPF, so .NET Framework on Windows.
    /// </summary>
    internal sealed class SettingsPanel : UserControl
    {
        private readonly Action[] afterChange;
        private readonly ContentControl content = new ContentControl { Margin = new Thickness(20, 12, 20, 12) };
        private Action<bool> completed;
        private Action dragRequested;

        public SettingsPanel(Action refreshRibbon, Action refreshView, Action reloadSnips, string initialSection)
        {
            afterChange = new[] { refreshRibbon, refreshView, reloadSnips };
            Background = Brushes.White;
            FontFamily = new FontFamily(StringTable.UiFontName());
            FontSize = 13;

            var sections = new (string Title, Func<UIElement> Build)[]
            {
                (StringTable.SettingsAppearanceSection(), AppearanceSection),
                (StringTable.SettingsSetupSection(), SetupSection),
                (StringTable.SettingsOperationsSection(), OperationsSection)
            };
            // The header is the window's caption: pressing it asks the host to move the window.
            var header = new TextBlock { Text = StringTable.LookupString284(), FontSize = 16, FontWeight = FontWeights.SemiBold, Padding = new Thickness(16, 10, 16, 10), Background = Brushes.White };
            header.MouseLeftButtonDown += delegate { dragRequested?.Invoke(); };
            var close = new Button { Content = StringTable.SettingsCloseButton(), IsDefault = true, Padding = new Thickness(18, 4, 18, 4), Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Right };
            close.Click += delegate { completed?.Invoke(true); };
            var list = new ListBox { Width = 200, BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(8) };
            foreach (var section in sections) list.Items.Add(new ListBoxItem { Content = section.Title, Padding = new Thickness(8, 6, 8, 6) });
            list.SelectionChanged += delegate { content.Content = sections[list.SelectedIndex].Build(); };

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(close, Dock.Bottom);
            DockPanel.SetDock(list, Dock.Left);
            root.Children.Add(header);
            root.Children.Add(close);
            root.Children.Add(list);
            root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            // The section named by the command opens first; an unknown name opens the first one.
            list.SelectedIndex = Math.Max(0, Array.FindIndex(sections, s => string.Equals(s.Title, initialSection, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>OK (true) or Cancel (false) from the panel.</summary>
        public void AddCompleted(Action<bool> handler) => completed += handler;

        /// <summary>A request to move the window, from a press on the header.</summary>
        public void AddDragRequested(Action handler) => dragRequested += handler;

        private UIElement AppearanceSection()
        {
            AppSettings settings = AppSettings.Load();
            var panel = new StackPanel();
            AddChoice(panel, StringTable.SettingsSnipTypeLabel(), Enum.GetValues(typeof(SnipType)).Cast<SnipType>().ToArray(), IconFactory.SnipTypeLabel, settings.SnipType, (s, v) => s.SnipType = v);
            panel.Children.Add(new TextBlock { Text = StringTable.SettingsPaletteLabel(), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
            foreach (SnipType? entry in SettingsEditor.PaletteEntries)
            {
                var swatch = new Border { Width = 28, Height = 20, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = ToBrush(SettingsEditor.PaletteColor(entry)) };
                var change = new Button { Content = StringTable.SettingsChangeColorButton(), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(10, 0, 0, 0) };
                change.Click += delegate
                {
                    if (SettingsEditor.PickColor(entry, afterChange)) swatch.Background = ToBrush(SettingsEditor.PaletteColor(entry));
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
                row.Children.Add(new TextBlock { Text = entry.HasValue ? IconFactory.SnipTypeLabel(entry.Value) : StringTable.SettingsMarkedCommentLabel(), Width = 180, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(swatch);
                row.Children.Add(change);
                panel.Children.Add(row);
            }
            return panel;
        }

        private UIElement SetupSection()
        {
            AppSettings settings = AppSettings.Load();
            var panel = new StackPanel();
            AddChoice(panel, StringTable.SettingsOcrEngineLabel(), SettingsEditor.OcrEngines, e => e, settings.Ocr_Engine, (s, v) => s.Ocr_Engine = v);
            var language = new TextBox { Text = settings.Ocr_Language, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
            // A language is saved when the box is left, and only when it names language codes.
            language.LostFocus += delegate
            {
                string value = language.Text.Trim();
                bool valid = AppSettings.IsSupportedOcrLanguage(value);
                error.Text = valid ? string.Empty : StringTable.SettingsLanguageInvalid();
                if (valid && value != AppSettings.Load().Ocr_Language) SettingsEditor.Change(s => s.Ocr_Language = value, afterChange);
            };
            AddRow(panel, StringTable.SettingsOcrLanguageLabel(), language);
            panel.Children.Add(error);
            AddChoice(panel, StringTable.SettingsOrientationLabel(), SettingsEditor.Orientations, o => o, settings.Text_Orientation, (s, v) => s.Text_Orientation = v);
            return panel;
        }

        private UIElement OperationsSection()
        {
            AppSettings settings = AppSettings.Load();
            var panel = new StackPanel();
            var indexAfterImport = new CheckBox { Content = StringTable.SettingsIndexAfterImportLabel(), IsChecked = settings.Index_After_Import, Margin = new Thickness(0, 4, 0, 8) };
            RoutedEventHandler toggled = delegate { bool value = indexAfterImport.IsChecked == true; SettingsEditor.Change(s => s.Index_After_Import = value, afterChange); };
            indexAfterImport.Checked += toggled;
            indexAfterImport.Unchecked += toggled;
            panel.Children.Add(indexAfterImport);
            string[] modes = { StringTable.DefaultIndexMode(), StringTable.SkipIndexedMode(), StringTable.ReindexAllMode() };
            AddChoice(panel, StringTable.SettingsIndexModeLabel(), modes, m => m, settings.Index_Mode ?? StringTable.DefaultIndexMode(), (s, v) => s.Index_Mode = v);
            return panel;
        }

        /// <summary>A labelled list of values; picking one saves it.</summary>
        private void AddChoice<T>(Panel panel, string label, T[] values, Func<T, string> text, T current, Action<AppSettings, T> save)
        {
            var box = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (T value in values) box.Items.Add(new ComboBoxItem { Content = text(value), Tag = value });
            // Selected before the handler is attached, so opening a section saves nothing.
            box.SelectedIndex = Math.Max(0, Array.IndexOf(values, current));
            box.SelectionChanged += delegate { T value = (T)((ComboBoxItem)box.SelectedItem).Tag; SettingsEditor.Change(s => save(s, value), afterChange); };
            AddRow(panel, label, box);
        }

        private static void AddRow(Panel panel, string label, UIElement field)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(field);
        }

        private static Brush ToBrush(Drawing.Color color) => new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
    }

    /// <summary>
    /// What the settings panel does to the settings, kept apart from the WPF control: saving a
    /// change and picking a palette colour with ColorPickerDialog.
    /// </summary>
    internal static class SettingsEditor
    {
        public static readonly string[] OcrEngines = { "Tesseract", "PaddleOCR", "PaddleOCR-VL", "PaddleOCR (GPU)" };

        public static readonly string[] Orientations = { "Horizontal", "Vertical", "Auto" };

        /// <summary>The palette's entries: the snip types IconFactory colours from the settings, and null for the comment-marker colour.</summary>
        public static readonly SnipType?[] PaletteEntries = { SnipType.Text, SnipType.Number, SnipType.Date, SnipType.Sum, SnipType.Table, null };

        public static Drawing.Color PaletteColor(SnipType? entry) => entry.HasValue ? IconFactory.SnipTypeColor(entry.Value) : AppSettings.Palette().MarkedCommentColor();

        /// <summary>Loads the settings, applies the edit, saves them and runs the actions.</summary>
        public static void Change(Action<AppSettings> edit, Action[] afterChange)
        {
            AppSettings settings = AppSettings.Load();
            edit(settings);
            settings.Save();
            foreach (Action action in afterChange) action?.Invoke();
        }

        /// <summary>Opens the colour picker on the entry's colour; a colour confirmed with OK is saved. True when one was.</summary>
        public static bool PickColor(SnipType? entry, Action[] afterChange)
        {
            using (var dialog = new ColorPickerDialog(PaletteColor(entry)))
            {
                if (dialog.ShowDialog(Forms.Form.ActiveForm) != Forms.DialogResult.OK) return false;
                string hex = AppSettings.ToHexString(dialog.GetSelectedColor());
                Change(s =>
                {
                    switch (entry)
                    {
                        case SnipType.Number: s.Number_Color = hex; break;
                        case SnipType.Date: s.Date_Color = hex; break;
                        case SnipType.Sum: s.Sum_Color = hex; break;
                        case SnipType.Table: s.Table_Color = hex; break;
                        case null: s.Marked_Comment_Color = hex; break;
                        default: s.Text_Color = hex; break;
                    }
                }, afterChange);
                return true;
            }
        }
    }
}
