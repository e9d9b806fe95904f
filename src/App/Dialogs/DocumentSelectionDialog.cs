/*
 * Lets the user check documents across several category filters: a combo box picks a category, and
 * LoadDocuments rebuilds the list with the documents DocumentFilter returns for that key. Checked
 * ids live in _checkedIds rather than in the list, so they stay checked when the filter changes
 * and the list is rebuilt. The ItemChecked handler and SetAllChecked keep the set in step with
 * visible check marks, and UpdateState counts from the set. GetCheckedDocuments returns every
 * project document in the set, including ones hidden by the current filter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zendabex.Core.Models;
using App.Strings;
using ZendaBex.Excel;
using Licensing;
namespace App.Dialogs
{
    internal sealed class DocumentSelectionDialog : BorderlessDialog
    {
        /// <summary>
        /// Holds the checked document ids and is the source of truth for all checks. It uses the
        /// default case-sensitive comparer and is seeded from the constructor argument.
        /// </summary>
        private readonly HashSet<string> _checkedIds = new HashSet<string>();
        private readonly ProjectState _project;
        private readonly ComboBox _categoryCombo;
        private readonly ListView _documentList;
        private readonly Button _okButton;
        private readonly Label _statusLabel;
        private bool _updating;
        public DocumentSelectionDialog(ProjectState project, string selectedCategory, IEnumerable<string> initialCheckedDocumentIds = null)
        {
            // No null check here; a null project fails later in category lookup or when documents
            // are loaded.
            _project = project;
            if (initialCheckedDocumentIds != null) {
                _checkedIds.UnionWith(initialCheckedDocumentIds);
            }
            this.Text = StringTable.LookupString882();
            this.Font = new Font(StringTable.LookupString64(), 10.0F);
            this.ClientSize = new Size(820, 510);
            this.MinimumSize = new Size(520, 400);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Padding = new Padding(12);
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            Label descriptionLabel = new Label();
            descriptionLabel.Text = StringTable.LookupString883();
            descriptionLabel.Dock = DockStyle.Top;
            descriptionLabel.Height = 48;
            // The field is typed as ComboBox but holds the owner-drawn subclass.
            _categoryCombo = new OwnerDrawComboBox();
            _categoryCombo.Dock = DockStyle.Top;
            _categoryCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _categoryCombo.DisplayMember = StringTable.LookupString76();
            _categoryCombo.AccessibleName = StringTable.LookupString879();
            _documentList = new ListView();
            _documentList.Dock = DockStyle.Fill;
            _documentList.View = View.Details;
            _documentList.CheckBoxes = true;
            _documentList.FullRowSelect = true;
            _documentList.MultiSelect = true;
            _documentList.HideSelection = false;
            _documentList.AccessibleName = StringTable.LookupString880();
            _documentList.Columns.Add(StringTable.LookupString106(), 410);
            _documentList.Columns.Add(StringTable.LookupString105(), 170);
            _documentList.Columns.Add(StringTable.LookupString233(), 170);
            // Splits the usable width 54/27/rest across the three columns. For example, available
            // 700 gives 378, 189 and 133. There is a 300 px floor when the list is narrow.
            EventHandler listColumnsReflow = (s, e) => {
                int available = Math.Max(300, _documentList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
                _documentList.Columns[0].Width = (int)(available * 0.54);
                _documentList.Columns[1].Width = (int)(available * 0.27);
                _documentList.Columns[2].Width = available - _documentList.Columns[0].Width - _documentList.Columns[1].Width;
            };
            _documentList.SizeChanged += listColumnsReflow;
            EventHandler descriptionReflow = (s, e) =>
            {
                descriptionLabel.Height = TextRenderer.MeasureText(descriptionLabel.Text, descriptionLabel.Font, new Size(Math.Max(80, descriptionLabel.Width), Int32.MaxValue), TextFormatFlags.WordBreak).Height + 10;
            };
            descriptionLabel.SizeChanged += descriptionReflow;
            // This runs only when the label resizes, so it reads the _statusLabel field assigned
            // just below. The height is the wrapped text height plus the vertical padding (16)
            // plus 6.
            EventHandler statusReflow = (s, e) => {
                _statusLabel.Height = TextRenderer.MeasureText(_statusLabel.Text, _statusLabel.Font, new Size(Math.Max(80, _statusLabel.Width), Int32.MaxValue), TextFormatFlags.WordBreak).Height + _statusLabel.Padding.Vertical + 6;
            };
            _statusLabel = new Label();
            _statusLabel.AutoSize = false;
            _statusLabel.Height = 52;
            _statusLabel.Dock = DockStyle.Bottom;
            _statusLabel.Padding = new Padding(0, 8, 0, 8);
            _statusLabel.SizeChanged += statusReflow;
            FlowLayoutPanel helpers = new FlowLayoutPanel();
            helpers.Dock = DockStyle.Top;
            helpers.AutoSize = true;
            AddHelper(helpers, StringTable.LookupString884(), () => SetAllChecked(true));
            AddHelper(helpers, StringTable.LookupString885(), () => SetAllChecked(false));
            // Checks the highlighted rows without suppressing the handler, so each one is added to
            // _checkedIds through ItemChecked.
            AddHelper(helpers, StringTable.LookupString886(), () => {foreach (ListViewItem selectedItem in _documentList.SelectedItems) {selectedItem.Checked = true;}});
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.AutoSize = true;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            Button cancel = new Button();
            cancel.Text = StringTable.LookupString125();
            cancel.AutoSize = true;
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancel);
            _okButton = new Button();
            _okButton.Text = StringTable.LookupString881();
            _okButton.AutoSize = true;
            _okButton.Enabled = false;
            _okButton.DialogResult = DialogResult.OK;
            buttons.Controls.Add(_okButton);
            // The combo box is placed inside the panel returned by the factory, and that panel,
            // not the combo, is docked at the top.
            TableLayoutPanel titleRow = IconFactory.WrapCategoryComboBox(_categoryCombo);
            titleRow.Dock = DockStyle.Top;
            // The Fill-docked list is added first, so it is laid out last and takes whatever space
            // the top and bottom panels leave.
            this.Controls.Add(_documentList);
            this.Controls.Add(helpers);
            this.Controls.Add(titleRow);
            this.Controls.Add(descriptionLabel);
            this.Controls.Add(_statusLabel);
            this.Controls.Add(buttons);
            this.AcceptButton = _okButton;
            this.CancelButton = cancel;
            _documentList.ItemChecked += (_, e) =>
            {
                if (_updating)
                    {
                        return;
                    }
                    // Tags in this dialog are DocumentRecord objects, unlike the string keys in
                    // the overview dialog.
                    string id = ((DocumentRecord)e.Item.Tag).Id;
                    if (e.Item.Checked) {
                        _checkedIds.Add(id);
                    }
                    else
                    {
                        _checkedIds.Remove(id);
                    }

                    UpdateState();
            };
            // Assigning DataSource and SelectedItem below can already trigger this reload, and
            // that is safe because _checkedIds is seeded first.
            _categoryCombo.SelectedIndexChanged += (_, __) => LoadDocuments();
            VaultItem allItem = new VaultItem();
            // A null key is the "all documents" choice passed on to DocumentFilter.
            allItem.SetKey(null);
            allItem.SetLabel(StringTable.LookupString73());
            VaultItem noCategoryItem = new VaultItem();
            // The uncategorized choice uses a key taken from the string table, so it is separate
            // from real category names.
            noCategoryItem.SetKey(StringTable.LookupString74());
            noCategoryItem.SetLabel(StringTable.LookupString75());
            var categoryItems = new[] { allItem, noCategoryItem }
                .Concat(CategoryLookup.GetCategories(project).Select(categoryName =>
                {
                    VaultItem item = new VaultItem();
                    item.SetKey(categoryName);
                    item.SetLabel(categoryName);
                    return item;
                }))
                .ToList();
            _categoryCombo.DataSource = categoryItems;
            // Keys are compared with == (ordinal, case-sensitive). A null selectedCategory matches
            // allItem, and an unknown name falls back to the first item.
            _categoryCombo.SelectedItem = categoryItems.FirstOrDefault(c => c.GetKey() == selectedCategory) ?? categoryItems[0];
            LoadDocuments();
        }
        private static void AddHelper(FlowLayoutPanel layout, string text, Action action)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += (sender, e) => action();
            layout.Controls.Add(button);
        }
        protected override bool UseWorkingAreaLayout()
        {
            return true;
        }
        /// <summary>
/// Gets the checked documents included in the task.
/// </summary>
        public List<DocumentRecord> GetCheckedDocuments()
        {
            // Walks the project documents rather than the list, so documents checked under another
            // filter are included, in project order. Ids that no longer exist in the project are
            // dropped.
            return _project.Documents.Where(IsChecked).ToList();
        }

        /// <summary>
        /// Only the rows currently shown are changed, so clearing all leaves checked documents
        /// under other filters untouched.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            _updating = true;
            try
            {
                foreach (ListViewItem item in _documentList.Items)
                {
                    DocumentRecord document = (DocumentRecord)item.Tag;
                    item.Checked = value;
                    if (value) {
                        _checkedIds.Add(document.Id);
                    }
                    else
                    {
                        _checkedIds.Remove(document.Id);
                    }
                }
            }
            finally
            {
                _updating = false;
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // The count comes from GetCheckedDocuments, so hidden checked documents are counted
            // and stale ids are not.
            int count = GetCheckedDocuments().Count;
            _okButton.Enabled = count > 0;
            _okButton.Text = StringTable.LookupString887() + count.ToString() + StringTable.LookupString262();
            _statusLabel.Text = count.ToString() + StringTable.LookupString888();
        }

        private void LoadDocuments()
        {
            _updating = true;
            _documentList.BeginUpdate();
            try
            {
                _documentList.Items.Clear();
                // The key is null when no item is selected or when the "all" item is chosen.
                string category = (_categoryCombo.SelectedItem as VaultItem)?.GetKey();
                // Sorted by display name with the default culture-sensitive comparer.
                foreach (DocumentRecord document in DocumentFilter.FilterDocuments(_project, category, null).OrderBy(d => d.DisplayName))
                {
                    ListViewItem item = new ListViewItem(document.DisplayName);
                    item.Tag = document;
                    // Restores each row's check mark from the set while _updating keeps the
                    // handler from rewriting the set.
                    item.Checked = _checkedIds.Contains(document.Id);
                    item.SubItems.Add(string.Join(StringTable.LookupString83(), document.Categories));
                    // The status column checks in order: a non-empty IndexError wins, then
                    // IndexComplete, and otherwise the third label is used.
                    item.SubItems.Add(!string.IsNullOrEmpty(document.IndexError) ? StringTable.LookupString890() : (document.IndexComplete ? StringTable.LookupString111() : StringTable.LookupString889()));
                    _documentList.Items.Add(item);
                }
            }
            finally
            {
                _documentList.EndUpdate();
                _updating = false;
                UpdateState();
            }
        }
        private bool IsChecked(DocumentRecord document)
        {
            return _checkedIds.Contains(document.Id);
        }
    }
}
