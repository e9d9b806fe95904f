/*
 * Builds a checklist dialog that works in one of two modes: in Documents mode it lists every
 * project document with its categories, and otherwise it lists categories with document counts
 * plus an entry for uncategorized documents. Each list item's Tag holds a string key: a document
 * id, a category name, or an empty string for the uncategorized entry. Every change to a check
 * mark ends in UpdateState, which enables OK only when something is checked and shows the count.
 * Bulk changes set _updating so the per-item handler stays quiet, then refresh once. After the
 * dialog closes, callers read GetMatchingDocuments or GetCategories, and both are derived from the
 * checked keys.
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
    /// <summary>
/// Dialog for selecting documents or categories.
/// </summary>
        internal sealed class DocumentOverviewDialog : BorderlessDialog
    {
        private readonly ProjectState _project;
        private readonly LoadMode _mode;
        /// <summary>
        /// The list is the only record of what is checked; the checked keys are read back from item
        /// Tags and are not stored anywhere else.
        /// </summary>
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = true, HideSelection = false };
        private readonly Button _okButton = new Button { Text = StringTable.LookupString891(), AutoSize = true, Enabled = false, DialogResult = DialogResult.OK };
        private readonly Label _statusLabel = new Label { AutoSize = false, Height = 46, Dock = DockStyle.Bottom, Padding = new Padding(0, 8, 0, 6) };
        /// <summary>
        /// True while LoadItems or SetAllChecked changes many items, so the ItemChecked handler
        /// skips them; both clear it and call UpdateState once in their finally blocks.
        /// </summary>
        private bool _updating;
        public DocumentOverviewDialog(ProjectState project, LoadMode mode)
        {
            // The parameter name given to the exception comes from the string table rather than a
            // literal.
            _project=project??throw new ArgumentNullException(StringTable.LookupString892());
            _mode=mode;
            Text = mode == LoadMode.Documents ? StringTable.LookupString894() : StringTable.LookupString893();
            Font = new Font(StringTable.LookupString64(),10);ClientSize=new Size(760,500);
            MinimumSize=new Size(500,360);StartPosition=FormStartPosition.CenterParent;
            Padding=new Padding(12);MinimizeBox=false;MaximizeBox=false;
            var descriptionLabel=new Label{Dock=DockStyle.Top,Height=44,Text=mode==LoadMode.Documents?StringTable.LookupString896():StringTable.LookupString895()};
            // Measures the wrapped text at the label's current width (at least 80 px) with
            // unbounded height and adds 10 px. When the height changes, SizeChanged fires again,
            // but the width is the same, so the height is the same and the loop stops.
            EventHandler descriptionReflow = (s, e) => {descriptionLabel.Height = TextRenderer.MeasureText(descriptionLabel.Text, descriptionLabel.Font, new Size(Math.Max(80, descriptionLabel.Width), int.MaxValue), TextFormatFlags.WordBreak).Height + 10;
            };
            descriptionLabel.SizeChanged+=descriptionReflow;
            _list.AccessibleName=mode==LoadMode.Documents?StringTable.LookupString897():StringTable.LookupString898();
            if(mode==LoadMode.Documents)
            {_list.Columns.Add(StringTable.LookupString106(),470);_list.Columns.Add(StringTable.LookupString105(),240);}
            else
            {_list.Columns.Add(StringTable.LookupString105(),520);_list.Columns.Add(StringTable.LookupString899(),140);}
            // Splits the usable width 75/25 between the two columns. For example, client width 600
            // with a 17 px scroll bar gives available 579, so the widths are 434 and 145. Below
            // 260 px the split is fixed at 195 and 65.
            EventHandler listColumnsReflow = (s, e) => {
                if (_list.Columns.Count != 2) {
                    return;
                }
                int available = Math.Max(260, _list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
                _list.Columns[0].Width = (int)(available * 0.75);
                _list.Columns[1].Width = available - _list.Columns[0].Width;
            };
            _list.SizeChanged+=listColumnsReflow;
            var helpers=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true};
            AddHelper(helpers,StringTable.LookupString900(),CheckAll);
            AddHelper(helpers,StringTable.LookupString901(),ClearAll);
            AddHelper(helpers,StringTable.LookupString886(),CheckSelected);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};
            var cancel=new Button{Text=StringTable.LookupString125(),AutoSize=true,DialogResult=DialogResult.Cancel};
            buttons.Controls.Add(cancel);buttons.Controls.Add(_okButton);
            Controls.Add(_list);Controls.Add(helpers);Controls.Add(descriptionLabel);Controls.Add(_statusLabel);Controls.Add(buttons);
            AcceptButton=_okButton;CancelButton=cancel;
            // Once the window handle exists, the refresh is posted with BeginInvoke so it runs
            // after the current check event finishes; before that, BeginInvoke cannot be used, so
            // UpdateState runs directly.
            _list.ItemChecked+=(_,__)=>{if(_updating) return;if(IsHandleCreated){BeginInvoke(new Action(UpdateState));return;}UpdateState();};
            LoadItems();
        }
        protected override bool UseWorkingAreaLayout()
        {
            return true;
        }
        /// <summary>
/// Gets the documents whose ids are checked.
/// </summary>
        public List<DocumentRecord> GetMatchingDocuments()
        {
            // Document ids are compared with a case-insensitive ordinal match against the checked
            // Tag keys, and results keep the project's document order.
            var allowedDocumentIds=new HashSet<string>(GetCheckedKeys(),StringComparer.OrdinalIgnoreCase);
            return _project.Documents.Where(d=>allowedDocumentIds.Contains(d.Id)).ToList();
        }
        /// <summary>
/// Gets the checked keys in sorted order.
/// </summary>
        public List<string> GetCategories()
        {
            // An empty key from a checked uncategorized entry is included, and it sorts first
            // under the ordinal comparer.
            return GetCheckedKeys().OrderBy(c=>c,StringComparer.OrdinalIgnoreCase).ToList();
        }
        private static void AddHelper(FlowLayoutPanel layout,string text,Action action)
        {
            var button=new Button{Text=text,AutoSize=true};
            button.Click+=(_,__)=>action();
            layout.Controls.Add(button);
        }
        /// <summary>
        /// Rebuilds every item from _project for the current mode; the finally block always ends
        /// the batch update and refreshes the OK button and status text, even after the early
        /// return in Documents mode.
        /// </summary>
        private void LoadItems()
        {_updating=true;_list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                if(_mode==LoadMode.Documents)
                {
                    // Sorted by display name with current-culture, case-insensitive comparison.
                    foreach(DocumentRecord document in _project.Documents.OrderBy(d=>d.DisplayName,StringComparer.CurrentCultureIgnoreCase))
                    {
                        var item=new ListViewItem(document.DisplayName);
                        item.Tag=document.Id;
                        // A document with no categories shows the same text used for the
                        // uncategorized entry; otherwise its categories are joined with the table
                        // separator.
                        item.SubItems.Add(document.Categories.Count==0?StringTable.LookupString75():string.Join(StringTable.LookupString83(),document.Categories));
                        _list.Items.Add(item);
                    }
                    return;
                }
                // The uncategorized entry is added only when at least one document has no
                // categories, and its empty-string Tag marks it apart from real category names.
                int uncategorizedCount=_project.Documents.Count(d=>d.Categories.Count==0);
                if(uncategorizedCount>0)
                {
                    var noCategory=new ListViewItem(StringTable.LookupString75());
                    noCategory.Tag=string.Empty;
                    noCategory.SubItems.Add(uncategorizedCount.ToString());
                    _list.Items.Add(noCategory);
                }
                foreach(string category in CategoryLookup.GetCategories(_project))
                {var item=new ListViewItem(category);
                    // Any() counts each document once even if it lists the same category twice in
                    // different casing, so a document tagged both "Tax" and "tax" adds 1 to the
                    // "Tax" count.
                    int count=_project.Documents.Count(d=>d.Categories.Any(c=>string.Equals(c,category,StringComparison.CurrentCultureIgnoreCase)));
                    item.Tag=category;item.SubItems.Add(count.ToString());_list.Items.Add(item);
                }
            }
            finally {_list.EndUpdate();_updating=false;UpdateState();}
        }
        /// <summary>
        /// Checks or unchecks every item with the handler suppressed, then refreshes the counts
        /// once.
        /// </summary>
        private void SetAllChecked(bool value)
        {_updating=true;try{foreach(ListViewItem item in _list.Items)item.Checked=value;}finally{_updating=false;UpdateState();}}
        private IEnumerable<string> GetCheckedKeys()
        {
            // Returns the Tag of each checked item as a string, with null replaced by an empty
            // string.
            return _list.Items.Cast<ListViewItem>().Where(i=>i.Checked).Select(i=>Convert.ToString(i.Tag)??string.Empty);
        }
        private void UpdateState()
        {
            // The OK text is a prefix, the count and a suffix, so with three items checked it
            // shows the count 3 between the two table strings.
            int count=GetCheckedKeys().Count();
            _okButton.Enabled=count>0;_okButton.Text=StringTable.LookupString902()+count.ToString()+StringTable.LookupString262();
            _statusLabel.Text=_mode==LoadMode.Documents?count.ToString()+StringTable.LookupString904():count.ToString()+StringTable.LookupString903();
        }
        private void CheckAll()
        {SetAllChecked(true);}
        private void ClearAll()
        {SetAllChecked(false);}
        private void CheckSelected()
        {
            // Does not set _updating, so each newly checked item raises ItemChecked and queues its
            // own UpdateState.
            foreach(ListViewItem item in _list.SelectedItems)item.Checked=true;
        }
    }
}
