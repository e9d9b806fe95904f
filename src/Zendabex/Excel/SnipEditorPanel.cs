/*
 * Builds an editor surface with a search row, a source and item filter row, a collapsible
 * selection area holding a result list and action buttons, a page viewer that takes the remaining
 * height, a marquee progress bar and a status row. The owner drives the panel through its public
 * methods and hears back through the ToggleRequested and ItemMenuClicked events. Row heights and
 * the filter column widths are measured again whenever fonts change, the search row lays out or
 * the filter row resizes. SnipListBox and OwnerDrawComboBox paint their own rows and take their
 * item heights from the current font.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App.Strings;
using Zendabex.Core.Models;

namespace ZendaBex.Excel
{
    /// <summary>
    /// Rows are added to rootLayout in a fixed order, and UpdateLayout reads them by index: 0 is
    /// the search row, 1 is the filter row and the last is the status row. Inserting a row
    /// elsewhere shifts those indices.
    /// </summary>
    internal sealed class SnipEditorPanel : UserControl
    {
        private readonly TableLayoutPanel rootLayout;

        private readonly TableLayoutPanel searchRow;

        private readonly TableLayoutPanel filterRow;

        private readonly TableLayoutPanel selectionPanel;

        private readonly FlowLayoutPanel actionButtonsPanel;

        /// <summary>
        /// Carries the requested suspended state, which is the opposite of the viewer's current
        /// state.
        /// </summary>
        public event Action<bool> ToggleRequested;

        /// <summary>
        /// Raised by the item combo's context-menu entry, which is enabled only while an item is
        /// selected and the combo is enabled.
        /// </summary>
        public event Action ItemMenuClicked;

        /// <summary>
        /// The public control fields are readonly references, so a holder can fill, read and wire
        /// these controls but cannot replace them in the layout. With IntegralHeight off, the
        /// drop-down keeps its fixed 320-pixel height instead of snapping to whole items.
        /// </summary>
        public readonly ComboBox itemCombo = new OwnerDrawComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = StringTable.ItemDisplayMember(),
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            DropDownHeight = 320,
            AccessibleName = StringTable.ItemComboAccessibleName()
        };

        public readonly ComboBox sourceCombo = new OwnerDrawComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            AccessibleName = StringTable.SourceComboAccessibleName()
        };

        public readonly TextBox searchBox = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = StringTable.SearchBoxAccessibleName()
        };

        /// <summary>
        /// Uses the detailed row style, and its item height decides how tall UpdateSelectionLayout
        /// makes the list area.
        /// </summary>
        public readonly ListBox resultList = new SnipListBox(DetailLevel.Detailed)
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            DisplayMember = StringTable.ResultDisplayMember(),
            AccessibleName = StringTable.ResultListAccessibleName()
        };

        public readonly Button browseButton = IconFactory.CreateButton(StringTable.EmptyText(), StringTable.BrowseIcon(), IconFactory.BrandGreen);

        public readonly Button clearButton = IconFactory.CreateButton(StringTable.EmptyText(), StringTable.ClearIcon(), null);

        public readonly Button toggleButton = IconFactory.CreateButton(StringTable.ToggleGlyph(), StringTable.ToggleGlyph(), null);

        public readonly Button primaryActionButton = IconFactory.CreateButton(StringTable.PrimaryActionGlyph(), StringTable.PrimaryActionGlyph(), null);

        public readonly Button deleteButton = IconFactory.CreateButton(StringTable.DeleteButtonText(), StringTable.DeleteIcon(), null);

        public readonly Button copyButton = IconFactory.CreateButton(StringTable.CopyButtonText(), StringTable.CopyIcon(), null);

        public readonly Button cancelButton = IconFactory.CreateButton(StringTable.CancelButtonText(), null, null);

        public readonly Label statusLabel = CreateLabel(StringTable.StatusReadyText());

        public readonly PdfPageViewer pageViewer = new PdfPageViewer();

        /// <summary>
        /// Shown only while SetBusy(true) is in effect. It uses marquee style because no progress
        /// fraction is given to it.
        /// </summary>
        private readonly ProgressBar progressBar = new ProgressBar
        {
            Height = 4,
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Visible = false
        };

        private readonly Label selectionLabel = CreateLabel(StringTable.EmptyText());

        private readonly ToolTip toolTip = new ToolTip();

        private readonly ContextMenuStrip itemContextMenu = new ContextMenuStrip();

        /// <summary>
        /// Holds the last count passed to SetSelectedCount and is -1 before the first call. Any
        /// value of zero or less hides the result list and the action buttons.
        /// </summary>
        private int selectedCount = -1;

        public SnipEditorPanel()
        {
            // Declares 96 DPI as the design base, so WinForms scales the fixed pixel sizes below
            // on higher-DPI screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Font = new Font(StringTable.FontFamilyName(), 9f);
            BackColor = Color.White;
            ForeColor = IconFactory.TextDark;
            Dock = DockStyle.Fill;
            Size = new Size(760, 700);

            rootLayout = CreateColumnPanel();
            rootLayout.AutoSize = false;

            // CreateColumnPanel already adds a 100 percent column. After this, the search box
            // takes the free width and the two AutoSize columns fit the clear and toggle buttons.
            searchRow = CreateColumnPanel();
            searchRow.AutoSize = false;
            searchRow.ColumnCount = 3;
            searchRow.RowCount = 1;
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchRow.Padding = new Padding(6, 4, 6, 4);
            searchRow.BackColor = IconFactory.PressedTint;
            searchBox.Margin = new Padding(0, 0, 5, 0);
            searchBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            clearButton.AccessibleName = StringTable.ClearButtonAccessibleName();
            clearButton.Margin = new Padding(0, 0, 5, 0);
            clearButton.BackColor = IconFactory.PressedTint;
            clearButton.ForeColor = Color.Black;
            // The factory-made image is disposed before the 20-pixel rendered glyph replaces it,
            // so the button owns just the new bitmap.
            clearButton.Image?.Dispose();
            clearButton.Image = IconFactory.RenderGlyph(StringTable.ClearIcon(), 20, IconFactory.BrandGreen);
            clearButton.Padding = new Padding(6, 3, 6, 3);
            toggleButton.AccessibleName = StringTable.ToggleButtonAccessibleName();
            toggleButton.Margin = Padding.Empty;
            toggleButton.Padding = new Padding(6, 3, 6, 3);
            toggleButton.Click += OnToggleClick;
            searchRow.Controls.Add(searchBox, 0, 0);
            searchRow.Controls.Add(clearButton, 1, 0);
            searchRow.Controls.Add(toggleButton, 2, 0);
            // The 40-pixel height is only a starting value, and UpdateLayout replaces it with a
            // measured height.
            AddRow(rootLayout, searchRow, SizeType.Absolute, 40f);
            toolTip.SetToolTip(searchBox, StringTable.SearchBoxToolTip());
            toolTip.SetToolTip(clearButton, StringTable.ClearButtonToolTip());
            toolTip.SetToolTip(toggleButton, StringTable.ToggleButtonToolTip());

            filterRow = CreateTwoColumnPanel();
            filterRow.AutoSize = false;
            filterRow.Padding = new Padding(6, 2, 6, 2);
            // Column 0 is the 100 percent column from CreateColumnPanel and column 1 is the
            // AutoSize one. Both become percent columns here at 35 and 65, which UpdateLayout may
            // switch to 45 and 55 when the row is narrow.
            filterRow.ColumnStyles[0].Width = 35f;
            filterRow.ColumnStyles[1].SizeType = SizeType.Percent;
            filterRow.ColumnStyles[1].Width = 65f;
            sourceCombo.Margin = new Padding(0, 0, 6, 0);
            itemCombo.Margin = Padding.Empty;
            sourceCombo.Anchor = itemCombo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            TableLayoutPanel sourcePanel = IconFactory.WrapCategoryComboBox(sourceCombo);
            sourcePanel.Margin = new Padding(0, 0, 6, 0);
            TableLayoutPanel itemPanel = IconFactory.WrapDocumentComboBox(itemCombo);
            filterRow.Controls.Add(sourcePanel, 0, 0);
            filterRow.Controls.Add(itemPanel, 1, 0);
            AddRow(rootLayout, filterRow, SizeType.Absolute, 32f);
            // The combo starts with a single all-sources entry that is already selected.
            sourceCombo.Items.Add(StringTable.AllSourcesItem());
            sourceCombo.SelectedIndex = 0;
            toolTip.SetToolTip(sourceCombo, StringTable.SourceComboToolTip());
            itemCombo.DropDown += OnItemDropDown;

            ToolStripItem menuItem = itemContextMenu.Items.Add(StringTable.ItemMenuText());
            // Runs each time the menu opens, so the entry's text and enabled state follow the
            // current selection. With no selection or a disabled combo, the entry is greyed and
            // keeps its default text.
            itemContextMenu.Opening += (sender, args) =>
            {
                bool enabled = itemCombo.SelectedItem != null && itemCombo.Enabled;
                menuItem.Enabled = enabled;
                menuItem.Text = enabled ? StringTable.ItemMenuPrefix() + itemCombo.GetItemText(itemCombo.SelectedItem) + StringTable.LookupString905() : StringTable.ItemMenuText();
            };
            menuItem.Click += OnMenuItemClick;
            itemCombo.ContextMenuStrip = itemContextMenu;
            toolTip.SetToolTip(itemCombo, StringTable.ItemComboToolTip());

            // Hidden until SetSelectedCount shows it. Its rows are the header, the result list and
            // the action buttons, and UpdateSelectionLayout relies on the list being row 1.
            selectionPanel = CreateColumnPanel();
            selectionPanel.Padding = new Padding(8, 0, 8, 6);
            selectionPanel.Visible = false;
            TableLayoutPanel selectionHeader = CreateTwoColumnPanel();
            Button closeSelectionButton = IconFactory.CreateButton(StringTable.CloseSelectionText(), null, null);
            closeSelectionButton.Click += OnCloseSelectionClick;
            selectionHeader.Controls.Add(selectionLabel, 0, 0);
            selectionHeader.Controls.Add(closeSelectionButton, 1, 0);
            AddRow(selectionPanel, selectionHeader, SizeType.AutoSize, 0f);
            // The 76-pixel height is only a start, and UpdateSelectionLayout sets it from the
            // selection count and the item height.
            AddRow(selectionPanel, resultList, SizeType.Absolute, 76f);
            actionButtonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = new Padding(0, 3, 0, 0)
            };
            // The three action buttons start disabled and are switched together through
            // SetActionButtonsEnabled.
            foreach (Button button in new Button[] { primaryActionButton, deleteButton, copyButton })
            {
                button.Margin = new Padding(0, 0, 4, 0);
                button.Enabled = false;
                actionButtonsPanel.Controls.Add(button);
            }
            AddRow(selectionPanel, actionButtonsPanel, SizeType.AutoSize, 0f);
            AddRow(rootLayout, selectionPanel, SizeType.AutoSize, 0f);
            resultList.FontChanged += OnResultListFontChanged;

            // The 100 percent row gives the page viewer all the height left after the fixed and
            // auto-sized rows.
            AddRow(rootLayout, pageViewer, SizeType.Percent, 100f);
            AddRow(rootLayout, progressBar, SizeType.AutoSize, 0f);

            // The status row must stay the last row added, because UpdateLayout finds it as
            // RowStyles[RowCount - 1].
            TableLayoutPanel statusRow = CreateTwoColumnPanel();
            statusRow.BackColor = IconFactory.HoverBackground;
            // With AutoSize off and AutoEllipsis on, long status text is cut with an ellipsis, and
            // OnStatusTextChanged puts the full text in the tooltip.
            statusLabel.AutoSize = false;
            statusLabel.AutoEllipsis = true;
            statusLabel.Padding = new Padding(8, 2, 8, 2);
            statusLabel.TextChanged += OnStatusTextChanged;
            cancelButton.Visible = false;
            cancelButton.Margin = Padding.Empty;
            cancelButton.Padding = new Padding(4, 0, 4, 0);
            statusRow.Controls.Add(statusLabel, 0, 0);
            statusRow.Controls.Add(cancelButton, 1, 0);
            AddRow(rootLayout, statusRow, SizeType.AutoSize, 0f);

            // One shared refresh is attached to font changes on the sizing controls, to search-row
            // layout and to filter-row resizing, so the measured heights and column widths follow
            // any of them.
            Action refreshAction = () => UpdateLayout(itemPanel, sourcePanel);
            EventHandler fontHandler = (sender, args) => refreshAction();
            foreach (Control control in new Control[] { searchBox, clearButton, toggleButton, itemCombo, sourceCombo, statusLabel })
            {
                control.FontChanged += fontHandler;
            }
            searchRow.Layout += (sender, args) => refreshAction();
            filterRow.SizeChanged += (sender, args) => refreshAction();

            Controls.Add(rootLayout);
            // Sets the font again and forces layout, then measures the sizes once.
            // SetSnipType(null) then resets the viewer to no type and not suspended, which also
            // paints the toggle's first look.
            RefreshFont();
            refreshAction();
            SetSnipType(null);
        }

        /// <summary>
        /// Clears the suspended flag before passing the type on, so choosing a type always resumes
        /// the viewer. A null type is passed through unchanged.
        /// </summary>
        public void SetSnipType(SnipType? snipType)
        {
            pageViewer.Suspended = false;
            pageViewer.SetSnipType(snipType);
            UpdateToggleAppearance();
        }

        /// <summary>
        /// Sets the flag first and then clears the viewer's type with null. The toggle look is
        /// refreshed last because it reads that flag.
        /// </summary>
        public void SetSuspended(bool suspended)
        {
            pageViewer.Suspended = suspended;
            pageViewer.SetSnipType(null);
            UpdateToggleAppearance();
        }

        private void UpdateToggleAppearance()
        {
            // When suspended, the toggle gets a tinted background and a brand-green border;
            // otherwise it is white with the normal border.
            toggleButton.BackColor = (pageViewer.Suspended ? Color.FromArgb(206, 232, 215) : Color.White);
            toggleButton.ForeColor = Color.Black;
            toggleButton.FlatAppearance.BorderSize = 1;
            toggleButton.FlatAppearance.BorderColor = (pageViewer.Suspended ? IconFactory.BrandGreen : IconFactory.BorderColor);
            toggleButton.FlatAppearance.MouseOverBackColor = IconFactory.PressedTint;
            toggleButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(220, 239, 227);
            // The new glyph is assigned before the old image is disposed, so the button is never
            // left holding a disposed bitmap.
            Image image = toggleButton.Image;
            toggleButton.Image = IconFactory.RenderGlyph(StringTable.ToggleGlyph(), 20, IconFactory.BrandGreen);
            image?.Dispose();
        }

        public void RefreshFont()
        {
            // Child controls that inherit the panel font receive this font too, which raises their
            // FontChanged handlers and so triggers the layout refresh.
            Font = new Font(StringTable.FontFamilyName(), 9f);
            PerformLayout();
        }

        public void SetTooltipCounts(int matchCount, int totalCount)
        {
            // Replaces the item combo's constructor tooltip with one built from the two counts.
            // For example, 12 and 40 are placed between the prefix, middle and suffix strings.
            toolTip.SetToolTip(itemCombo, StringTable.CountToolTipPrefix() + matchCount.ToString() + StringTable.CountToolTipMiddle() + totalCount.ToString() + StringTable.CountToolTipSuffix());
        }

        public void SetSelectedCount(int count)
        {
            // A count of zero shows the no-selection text but still makes the panel visible, with
            // the list and buttons hidden. Enabling the buttons is left to
            // SetActionButtonsEnabled.
            selectedCount = count;
            selectionLabel.Text = ((count == 0) ? StringTable.NoSelectionText() : (StringTable.SelectedCountPrefix() + count.ToString() + StringTable.SelectedCountSuffix()));
            UpdateSelectionLayout();
            selectionPanel.Visible = true;
        }

        private void UpdateSelectionLayout()
        {
            resultList.Visible = selectedCount > 0;
            actionButtonsPanel.Visible = selectedCount > 0;
            // The list row shows at most three items plus 8 pixels. For example, 5 selected items
            // with a 62-pixel item height give 3 × 62 + 8 = 194, while a count of 0 or -1
            // collapses the row to 0.
            selectionPanel.RowStyles[1].Height = ((selectedCount <= 0) ? 0 : (Math.Min(3, selectedCount) * resultList.ItemHeight + 8));
            // Limits the label width to the panel width minus 120, with a 100-pixel floor, so a
            // 700-pixel panel allows 580. A height of 0 leaves the height unlimited.
            selectionLabel.MaximumSize = new Size(Math.Max(100, Width - 120), 0);
        }

        /// <summary>
        /// Leaves selectedCount unchanged, so a later SetSelectedCount rebuilds the panel from its
        /// own argument.
        /// </summary>
        public void CancelSelection()
        {
            SetActionButtonsEnabled(false);
            selectionPanel.Visible = false;
        }

        public void SetActionButtonsEnabled(bool enabled)
        {
            primaryActionButton.Enabled = (deleteButton.Enabled = (copyButton.Enabled = enabled));
        }

        public void SetBusy(bool busy)
        {
            // Disables the toggle, browse, clear, search and both combos while busy, and enables
            // them again afterwards. When leaving busy, the action buttons stay disabled until
            // SetActionButtonsEnabled(true) is called.
            progressBar.Visible = busy;
            toggleButton.Enabled = (browseButton.Enabled = !busy);
            clearButton.Enabled = (searchBox.Enabled = (sourceCombo.Enabled = (itemCombo.Enabled = !busy)));
            if (busy)
            {
                SetActionButtonsEnabled(false);
            }
            // The cancel button is visible only while busy.
            cancelButton.Visible = busy;
        }

        /// <summary>
        /// Creates a muted, auto-sized label with no margin, used for the status and selection
        /// texts.
        /// </summary>
        private static Label CreateLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Dock = DockStyle.Fill,
                ForeColor = IconFactory.TextMuted,
                Margin = Padding.Empty,
                Padding = new Padding(0, 3, 0, 3)
            };
        }

        /// <summary>
        /// Creates a panel with a single 100 percent column and zero rows, so the first AddRow
        /// places its control at row 0.
        /// </summary>
        private static TableLayoutPanel CreateColumnPanel()
        {
            return new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }

        /// <summary>
        /// Column 0 keeps the 100 percent width and column 1 is AutoSize, so the second control
        /// takes only the width it needs.
        /// </summary>
        private static TableLayoutPanel CreateTwoColumnPanel()
        {
            TableLayoutPanel tableLayoutPanel = CreateColumnPanel();
            tableLayoutPanel.ColumnCount = 2;
            tableLayoutPanel.RowCount = 1;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            return tableLayoutPanel;
        }

        /// <summary>
        /// Each call appends one row style and puts the control in column 0 of the new row, so row
        /// indices follow the order of the calls.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, Control control, SizeType sizeType = SizeType.AutoSize, float size = 0f)
        {
            int rowCount = panel.RowCount;
            panel.RowCount = rowCount + 1;
            panel.RowStyles.Add(new RowStyle(sizeType, size));
            panel.Controls.Add(control, 0, rowCount);
        }

        private void UpdateLayout(TableLayoutPanel itemPanel, TableLayoutPanel sourcePanel)
        {
            // Switches the source column to 45 percent when the filter row is narrower than 600
            // pixels scaled by font size. At 9 pt the limit is 600 and at 12 pt it is 800, so a
            // 700-pixel row at 9 pt keeps the 35/65 split.
            float sourceWidth = filterRow.ClientSize.Width < 600f * (Font.Size / 9f) ? 45f : 35f;
            // Writes the widths only when they change, since this method runs on the filter row's
            // own SizeChanged and on search-row Layout.
            if (filterRow.ColumnStyles[0].Width != sourceWidth)
            {
                filterRow.ColumnStyles[0].Width = sourceWidth;
                filterRow.ColumnStyles[1].Width = 100f - sourceWidth;
            }
            // The search row height is the tallest of the box and the two buttons, plus the row's
            // vertical padding of 8. For example, heights of 23, 30 and 30 give 38.
            rootLayout.RowStyles[0].Height = Math.Max(searchBox.PreferredHeight, Math.Max(clearButton.PreferredSize.Height, toggleButton.PreferredSize.Height)) + searchRow.Padding.Vertical;
            // Uses each combo's preferred height, which OwnerDrawComboBox floors at item height
            // plus 8, then adds the wrapper's padding and the row's 4 pixels of padding.
            rootLayout.RowStyles[1].Height = Math.Max(itemCombo.GetPreferredSize(Size.Empty).Height + itemPanel.Padding.Vertical, sourceCombo.GetPreferredSize(Size.Empty).Height + sourcePanel.Padding.Vertical) + filterRow.Padding.Vertical;
            statusLabel.Height = statusLabel.Font.Height + 8;
            // The status row was added as AutoSize and is switched here to an absolute height: the
            // taller of the label (font height plus 8) and the cancel button.
            RowStyle statusRowStyle = rootLayout.RowStyles[rootLayout.RowCount - 1];
            statusRowStyle.SizeType = SizeType.Absolute;
            statusRowStyle.Height = Math.Max(statusLabel.Height, cancelButton.PreferredSize.Height);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the tooltip, the context menu, the browse button and the two rendered
            // images here. Controls in the Controls collection are disposed by the base class.
            if (disposing)
            {
                toolTip.Dispose();
                itemContextMenu.Dispose();
                browseButton.Dispose();
                clearButton.Image?.Dispose();
                toggleButton.Image?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnToggleClick(object sender, EventArgs e)
        {
            // Asks for the opposite of the current suspended state. The handler is expected to
            // call SetSuspended or SetSnipType to make it take effect.
            ToggleRequested?.Invoke(!pageViewer.Suspended);
        }

        /// <summary>
        /// Widens the drop-down to fit the longest item. For a 200-pixel combo whose longest text
        /// measures 300, the width is 340; the width is capped at 900 but is never narrower than
        /// the combo.
        /// </summary>
        private void OnItemDropDown(object sender, EventArgs e)
        {
            // Length here is a count of characters. On a tie the earlier item wins, because a text
            // replaces the current one only when it is strictly longer.
            string longest = itemCombo.Items.Cast<object>().Select(GetItemText).Aggregate(StringTable.EmptyText(), (current, text) => (text.Length <= current.Length) ? current : text);
            itemCombo.DropDownWidth = Math.Max(itemCombo.Width, Math.Min(900, TextRenderer.MeasureText(longest, itemCombo.Font).Width + 40));
        }

        /// <summary>
        /// Serves as the method group for the Select above and returns the text the combo shows for
        /// an item.
        /// </summary>
        private string GetItemText(object item)
        {
            return itemCombo.GetItemText(item);
        }

        /// <summary>
        /// The event carries no item, but the selected item is available from itemCombo.
        /// </summary>
        private void OnMenuItemClick(object sender, EventArgs e)
        {
            ItemMenuClicked?.Invoke();
        }

        /// <summary>
        /// Hides the selection and disables the buttons without resetting the count.
        /// </summary>
        private void OnCloseSelectionClick(object sender, EventArgs e)
        {
            CancelSelection();
        }

        /// <summary>
        /// Recomputes the list row from the new item height whenever the list's font changes.
        /// </summary>
        private void OnResultListFontChanged(object sender, EventArgs e)
        {
            UpdateSelectionLayout();
        }

        /// <summary>
        /// Keeps the full status text available when the label truncates it.
        /// </summary>
        private void OnStatusTextChanged(object sender, EventArgs e)
        {
            toolTip.SetToolTip(statusLabel, statusLabel.Text);
        }
    }

    /// <summary>
    /// Owner-drawn list whose rows show a glyph, a bold first line and the remaining lines as muted
    /// details. The compact level adds a badge on the right and uses a shorter minimum row.
    /// </summary>
    internal sealed class SnipListBox : ListBox
    {
        private readonly DetailLevel detailLevel;

        public SnipListBox(DetailLevel level)
        {
            detailLevel = level;
            DrawMode = DrawMode.OwnerDrawFixed;
            // Fixed draw mode gives every row this single height, which OnFontChanged may raise.
            ItemHeight = level == DetailLevel.Detailed ? 62 : 54;
            BackColor = Color.White;
            ForeColor = IconFactory.TextDark;
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // The row height is the larger of the fixed minimum and three font lines plus 16, so
            // the title and details fit at larger fonts. For example, a font height of 20 gives
            // 76. It is set before the base raises FontChanged, so handlers see the new height.
            ItemHeight = Math.Max(detailLevel == DetailLevel.Detailed ? 62 : 54, Font.Height * 3 + 16);
            base.OnFontChanged(e);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Skips the -1 index that WinForms can pass when drawing an empty list, and any index
            // past the end.
            if (e.Index < 0 || e.Index >= Items.Count)
            {
                return;
            }

            bool selected = (e.State & DrawItemState.Selected) != 0;
            Rectangle bounds = e.Bounds;
            // Shrinking by 2 on each side leaves a 4-pixel gap between neighbouring cards.
            bounds.Inflate(-2, -2);
            using (SolidBrush backgroundBrush = new SolidBrush(selected ? IconFactory.PressedTint : Color.White))
            {
                e.Graphics.FillRectangle(backgroundBrush, bounds);
            }

            using (Pen pen = new Pen(selected ? IconFactory.BrandGreen : IconFactory.BorderColor))
            {
                // Subtracting 1 from width and height keeps the right and bottom border inside the
                // filled area, and the floor of 1 stops a zero or negative size.
                e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, Math.Max(1, bounds.Width - 1), Math.Max(1, bounds.Height - 1));
            }

            string itemText = GetItemText(Items[e.Index]) ?? StringTable.EmptyText();
            // The first piece of the split becomes the bold title, and the rest are joined with
            // the detail separator into one muted line.
            string[] lines = itemText.Split(new string[1] { StringTable.LineSeparator() }, StringSplitOptions.None);
            string title = ((lines.Length != 0) ? lines[0] : itemText);
            string details = ((lines.Length > 1) ? string.Join(StringTable.DetailSeparator(), lines.Skip(1)) : StringTable.EmptyText());
            // The glyph differs by detail level. It is rendered for each row and disposed after
            // drawing.
            using (Bitmap bitmap = (detailLevel == DetailLevel.Detailed) ? IconFactory.RenderGlyph(StringTable.ClearIcon(), 20, IconFactory.BrandGreen) : IconFactory.RenderGlyph(StringTable.CopyIcon(), 20, IconFactory.BrandGreen))
            {
                e.Graphics.DrawImage(bitmap, bounds.Left + 8, bounds.Top + 8, 20, 20);
            }

            // Text begins 36 pixels in: 8 pixels of inset, 20 of glyph and 8 of gap.
            int textLeft = bounds.Left + 36;
            // Compact rows reserve 78 pixels on the right so the text stops before the badge,
            // which starts 72 pixels from the right edge.
            int rightMargin = ((detailLevel == DetailLevel.Compact) ? 78 : 8);
            // The title sits 6 pixels below the card top and is one font line plus 5 tall. The
            // width floor of 20 keeps a valid rectangle on very narrow lists.
            Rectangle titleBounds = new Rectangle(textLeft, bounds.Top + 6, Math.Max(20, bounds.Width - textLeft - rightMargin), Font.Height + 5);
            // Creates a bold copy of the list font for each row drawn and disposes it afterwards.
            using (Font font = new Font(Font, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, title, font, titleBounds, IconFactory.TextDark, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }

            // Details start one font line plus 10 below the top and fill the rest of the card less
            // 14, with a minimum of one line plus 4. With a font height of 15 and a 58-pixel card,
            // that gives 29.
            Rectangle detailBounds = new Rectangle(textLeft, bounds.Top + Font.Height + 10, Math.Max(20, bounds.Width - textLeft - rightMargin), Math.Max(Font.Height + 4, bounds.Height - Font.Height - 14));
            TextRenderer.DrawText(e.Graphics, details, Font, detailBounds, IconFactory.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (detailLevel == DetailLevel.Compact)
            {
                // The badge is 62 by 24 pixels, sits 14 pixels below the card top, is filled with
                // a tint and has its text centred.
                Rectangle badgeBounds = new Rectangle(bounds.Right - 72, bounds.Top + 14, 62, 24);
                using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(226, 246, 235)))
                {
                    e.Graphics.FillRectangle(badgeBrush, badgeBounds);
                }

                TextRenderer.DrawText(e.Graphics, StringTable.BadgeText(), Font, badgeBounds, IconFactory.BrandGreen, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            if (selected)
            {
                // Draws the focus rectangle only for the selected row.
                e.DrawFocusRectangle();
            }
        }
    }

    /// <summary>
    /// Owner-drawn combo whose item height grows with its font, with a floor of 22 pixels.
    /// </summary>
    internal sealed class OwnerDrawComboBox : ComboBox
    {
        public OwnerDrawComboBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = Color.White;
            ForeColor = IconFactory.TextDark;
            UpdateItemHeight();
        }

        /// <summary>
        /// Raises the preferred height to at least item height plus 8, so an item height of 23
        /// gives at least 31. UpdateLayout uses this value for the filter row height.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            Size preferredSize = base.GetPreferredSize(proposedSize);
            preferredSize.Height = Math.Max(preferredSize.Height, ItemHeight + 8);
            return preferredSize;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // The base class raises FontChanged first, so its handlers run before UpdateItemHeight
            // sets the new item height.
            base.OnFontChanged(e);
            UpdateItemHeight();
        }

        private void UpdateItemHeight()
        {
            // Sets the item height to the font height plus 8, with a floor of 22: a 15-pixel font
            // gives 23 and a 12-pixel font gives 22.
            ItemHeight = Math.Max(22, Font.Height + 8);
            Height = PreferredHeight;
            // Parent is null while the constructor runs, so this relayout happens only on later
            // font changes, once the combo is placed.
            Parent?.PerformLayout(this, StringTable.ItemHeightLayoutReason());
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool isEditArea = (e.State & DrawItemState.ComboBoxEdit) != 0;
            // The background is filled before the index check so empty rows are still cleared. The
            // closed edit area is not highlighted even when its item is selected.
            using (SolidBrush backgroundBrush = new SolidBrush(selected && !isEditArea ? IconFactory.PressedTint : BackColor))
            {
                e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
            }

            if (e.Index < 0 || e.Index >= Items.Count)
            {
                return;
            }

            Rectangle bounds = e.Bounds;
            // Insets the text 5 pixels on each side. The text turns muted while the combo is
            // disabled, for example during SetBusy(true).
            bounds.Inflate(-5, 0);
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, bounds, Enabled ? IconFactory.TextDark : IconFactory.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
}
