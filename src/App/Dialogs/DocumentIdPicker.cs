/*
 * Implements a dialog that shows project documents in a folder tree and a list, where the user can
 * either pick several documents or open a single one. Selecting a tree node filters the list
 * through LoadDocuments. Every folder change (add, rename, remove, move) goes through
 * CategoryLookup and then ReloadFolders, which rebuilds the whole tree and reselects a node by its
 * category key. Toolbar actions and moves run inside RunGuarded, so the optional callback runs
 * first and any exception becomes a message box instead of escaping the dialog.
 */
using App.Strings;
using ZendaBex.Excel;
using Zendabex.Core.Models;
using Licensing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App.Dialogs
{
    internal sealed class DocumentIdPicker : BorderlessDialog
    {
        private readonly ProjectState project;
        private readonly CategoryLookup categories;
        /// <summary>
        /// Optional callback that RunGuarded invokes before every guarded action; if it throws, the
        /// action is skipped and the error is shown.
        /// </summary>
        private readonly Action beforeAction;
        private readonly TreeView folderTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, AllowDrop = true, BorderStyle = BorderStyle.None };
        private readonly ListView documentList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, BorderStyle = BorderStyle.None };
        private readonly Label statusLabel = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10), Text = StringTable.LookupString871() };
        /// <summary>
        /// Set only by ConfirmSelection; stays null when the dialog closes through a double-click.
        /// </summary>
        private string[] selectedIds;
        /// <summary>
        /// Set only by a double-click on exactly one item, so a caller that sees DialogResult.OK
        /// must check which of the two getters returned a value.
        /// </summary>
        private string openedDocumentId;

        protected override bool UseWorkingAreaLayout() => true;

        public string[] GetSelectedIds() => this.selectedIds;

        private void SetSelectedIds(string[] ids) => this.selectedIds = ids;

        public string GetOpenedDocumentId() => this.openedDocumentId;

        private void SetOpenedDocumentId(string documentId) => this.openedDocumentId = documentId;

        /// <summary>
        /// Returns null for the All Documents node, the EmptyText marker for the Uncategorized
        /// node, and the full category path for a folder node.
        /// </summary>
        public string GetCurrentNodeKey() => this.GetNodeKey();

        public DocumentIdPicker(ProjectFileStore store, ProjectState project, Action beforeAction = null)
        {
            this.project = project;
            this.categories = new CategoryLookup(store);
            this.beforeAction = beforeAction;
            this.Text = StringTable.LookupString872();
            this.Font = new Font(StringTable.FontName(), 10f);
            this.ClientSize = new Size(880, 530);
            this.MinimumSize = new Size(640, 380);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;

            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
            Button addFolderButton = IconFactory.CreateButton(StringTable.LookupString873(), StringTable.NewFolderIcon(), null);
            addFolderButton.Click += (sender, args) => this.RunGuarded(this.AddFolder);
            Button renameButton = IconFactory.CreateButton(StringTable.LookupString874(), null, null);
            renameButton.Click += (sender, args) => this.RunGuarded(this.RenameFolder);
            Button removeButton = IconFactory.CreateButton(StringTable.LookupString875(), null, null);
            removeButton.Click += (sender, args) => this.RunGuarded(this.RemoveFolder);
            Button moveButton = IconFactory.CreateButton(StringTable.LookupString876(), null, null);
            moveButton.Click += (sender, args) => this.ShowMoveMenu(moveButton);
            Button confirmButton = IconFactory.CreateButton(StringTable.LookupString877(), StringTable.ConfirmIcon(), null);
            confirmButton.Click += (sender, args) => this.RunGuarded(this.ConfirmSelection);
            toolbar.Controls.Add(confirmButton);
            toolbar.Controls.Add(addFolderButton);
            toolbar.Controls.Add(renameButton);
            toolbar.Controls.Add(removeButton);
            toolbar.Controls.Add(moveButton);

            // Panel1 is fixed, so resizing the dialog only widens or narrows the document list.
            SplitContainer split = new SplitContainer { Size = new Size(850, 400), Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 230 };
            split.Panel1.Controls.Add(this.folderTree);
            split.Panel2.Controls.Add(this.documentList);
            this.documentList.Columns.Add(StringTable.DocumentCaption(), 400);
            this.documentList.Columns.Add(StringTable.FolderCaption(), 240);
            this.documentList.SizeChanged += this.OnListResized;
            // Automatic sizing is turned off because OnStatusResized computes a word-wrapped
            // height for long messages.
            this.statusLabel.AutoSize = false;
            this.statusLabel.SizeChanged += this.OnStatusResized;
            // The Fill control is added first, so the toolbar and status label added after it are
            // docked first and the split takes the space that remains.
            this.Controls.Add(split);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(toolbar);

            this.folderTree.AfterSelect += (sender, args) => this.LoadDocuments();
            this.documentList.ItemDrag += this.OnItemDrag;
            this.folderTree.DragOver += this.OnFolderDragOver;
            this.folderTree.DragDrop += this.OnFolderDragDrop;
            this.documentList.DoubleClick += this.OnListDoubleClick;
            // A null key selects the All Documents node, so the dialog opens showing every
            // document.
            this.ReloadFolders(null);
        }

        private string GetNodeKey() => (this.folderTree.SelectedNode?.Tag as VaultItem)?.GetKey();

        /// <summary>
        /// Each list item's Tag holds the document Id set in LoadDocuments, so the cast yields the
        /// ids of the current selection.
        /// </summary>
        private string[] SelectedDocumentIds() => this.documentList.SelectedItems.Cast<ListViewItem>().Select(item => (string)item.Tag).ToArray();

        private void MoveDocuments(string[] ids, string folder)
        {
            this.RunGuarded(() =>
            {
                this.categories.MoveDocuments(this.project, ids, folder);
                this.ReloadFolders(folder);
                // Shows the count followed by a fixed text; moving 3 documents gives "3" plus that
                // text.
                this.statusLabel.Text = ids.Length + StringTable.LookupString1095();
            });
        }

        /// <summary>
        /// Rebuilds the tree from scratch and then selects the node whose key equals selectKey,
        /// ignoring case. A null key selects All Documents. Any other key that matches no folder
        /// falls back to Uncategorized.
        /// </summary>
        private void ReloadFolders(string selectKey)
        {
            this.folderTree.BeginUpdate();
            this.folderTree.Nodes.Clear();
            // The All Documents node carries a null key. Both LoadDocuments and the drag handlers
            // use that null to treat this node differently.
            VaultItem allKey = new VaultItem();
            allKey.SetKey(null);
            TreeNode allNode = new TreeNode(StringTable.AllDocumentsCaption()) { Tag = allKey };
            this.folderTree.Nodes.Add(allNode);
            VaultItem uncategorizedKey = new VaultItem();
            uncategorizedKey.SetKey(StringTable.EmptyText());
            TreeNode uncategorizedNode = new TreeNode(StringTable.UncategorizedCaption()) { Tag = uncategorizedKey };
            this.folderTree.Nodes.Add(uncategorizedNode);
            Dictionary<string, TreeNode> nodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
            TreeNode selected = selectKey == null ? allNode : uncategorizedNode;
            foreach (string category in CategoryLookup.GetCategories(this.project))
            {
                VaultItem key = new VaultItem();
                key.SetKey(category);
                // Only the last path segment is displayed, while the Tag keeps the full path that
                // is used as the key.
                TreeNode node = new TreeNode(category.Split(new[] { StringTable.CategorySeparator() }, StringSplitOptions.None).Last()) { Tag = key };
                nodes[category] = node;
                string parent = CategoryLookup.GetParent(category);
                // A folder nests under its parent only if the parent category came earlier in the
                // enumeration; otherwise it is placed at the top level.
                if (parent.Length > 0 && nodes.TryGetValue(parent, out TreeNode parentNode))
                
                    parentNode.Nodes.Add(node);
                
                else
                {
                    this.folderTree.Nodes.Add(node);
                }
                if (string.Equals(category, selectKey, StringComparison.OrdinalIgnoreCase))
                {
                    selected = node;
                }
            }
            this.folderTree.ExpandAll();
            this.folderTree.SelectedNode = selected;
            this.folderTree.EndUpdate();
            // Reloads the list explicitly so it matches the rebuilt tree and the new selection.
            this.LoadDocuments();
        }

        private void LoadDocuments()
        {
            string filter = this.GetNodeKey();
            this.documentList.BeginUpdate();
            this.documentList.Items.Clear();
            // A null filter lists all documents, the EmptyText marker lists only documents with no
            // categories, and any other filter keeps documents with a category that IsInCategory
            // matches. Results are ordered by display name.
            foreach (DocumentRecord document in from d in this.project.Documents
                                                where filter == null || (filter == StringTable.EmptyText() ? d.Categories.Count == 0 : d.Categories.Any(category => CategoryLookup.IsInCategory(category, filter)))
                                                orderby d.DisplayName
                                                select d)
            {
                ListViewItem item = new ListViewItem(document.DisplayName) { Tag = document.Id };
                // The second column joins all of the document's categories, so a document in
                // several folders shows every one of them.
                item.SubItems.Add(string.Join(StringTable.ListSeparator(), document.Categories));
                this.documentList.Items.Add(item);
            }
            this.documentList.EndUpdate();
        }

        private void AddFolder()
        {
            string name = this.PromptText(StringTable.LookupString873(), StringTable.EmptyText());
            if (name == null)
            {
                return;
            }
            // With no node selected, or with All Documents selected, the new folder is created at
            // the top level.
            string parent = this.GetNodeKey() ?? StringTable.EmptyText();
            this.categories.CreateFolder(this.project, parent, name);
            // The key is rebuilt from the trimmed name so that the new folder is selected after
            // the reload; the untrimmed name is what gets passed to CreateFolder.
            this.ReloadFolders(string.IsNullOrEmpty(parent) ? name.Trim() : string.Concat(parent, StringTable.CategorySeparator(), name.Trim()));
        }

        private void RenameFolder()
        {
            string path = this.GetNodeKey();
            // The All Documents and Uncategorized nodes cannot be renamed; the same check guards
            // RemoveFolder.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The prompt is prefilled with just the last segment of the path, so a rename changes
            // one level and leaves the parent path unchanged.
            string name = this.PromptText(StringTable.LookupString1090(), path.Split(new[] { StringTable.CategorySeparator() }, StringSplitOptions.None).Last());
            if (name == null)
            {
                return;
            }
            this.categories.RenameFolder(this.project, path, name);
            string parent = CategoryLookup.GetParent(path);
            this.ReloadFolders(parent == StringTable.EmptyText() ? name.Trim() : string.Concat(parent, StringTable.CategorySeparator(), name.Trim()));
        }

        private void RemoveFolder()
        {
            string path = this.GetNodeKey();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (MessageBoxHelper.ShowMessage(this, StringTable.LookupString1091(), StringTable.FolderCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes)
            {
                return;
            }
            this.categories.DeleteFolder(this.project, path);
            // After a deletion the parent folder is selected; if the parent key matches no folder,
            // ReloadFolders falls back to Uncategorized.
            this.ReloadFolders(CategoryLookup.GetParent(path));
        }

        private void ConfirmSelection()
        {
            string[] ids = this.SelectedDocumentIds();
            // If nothing is selected, the dialog stays open and shows a hint in the status label.
            if (ids.Length == 0)
            {
                this.statusLabel.Text = StringTable.LookupString1092();
                return;
            }
            this.SetSelectedIds(ids);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void ShowMoveMenu(Button moveButton)
        {
            string[] ids = this.SelectedDocumentIds();
            if (ids.Length == 0)
            {
                this.statusLabel.Text = StringTable.LookupString1094();
                return;
            }
            ContextMenuStrip menu = new ContextMenuStrip();
            // Moving to the EmptyText marker is the same target the Uncategorized node accepts
            // when documents are dropped on it.
            menu.Items.Add(StringTable.UncategorizedCaption(), null, (sender, args) => this.MoveDocuments(ids, StringTable.EmptyText()));
            foreach (string category in CategoryLookup.GetCategories(this.project))
            {
                string target = category;
                // Each menu item keeps its own category and the ids chosen when the menu opened,
                // so changing the selection afterwards does not change what gets moved.
                menu.Items.Add(target, null, (sender, args) => this.MoveDocuments(ids, target));
            }
            // The menu is created on every click, so it is disposed when it closes.
            menu.Closed += (sender, args) => menu.Dispose();
            // Opens the menu directly below the button's left edge.
            menu.Show(moveButton, new Point(0, moveButton.Height));
        }

        private void OnListResized(object sender, EventArgs args)
        {
            // Splits the usable width 68/32 between the two columns, with a floor of 300 pixels.
            // For example, a client width of 700 with a 17-pixel scrollbar gives 679, so the
            // columns become 461 and 218.
            int width = Math.Max(300, this.documentList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
            this.documentList.Columns[0].Width = (int)(width * 0.68);
            this.documentList.Columns[1].Width = width - this.documentList.Columns[0].Width;
        }

        private void OnStatusResized(object sender, EventArgs args)
        {
            // Measures the text with word wrap against the label's inner width (at least 100
            // pixels) and adds the vertical padding plus 4, so wrapped messages stay fully
            // visible.
            this.statusLabel.Height = TextRenderer.MeasureText(this.statusLabel.Text, this.statusLabel.Font, new Size(Math.Max(100, this.statusLabel.Width - this.statusLabel.Padding.Horizontal), int.MaxValue), TextFormatFlags.WordBreak).Height + this.statusLabel.Padding.Vertical + 4;
        }

        private void OnItemDrag(object sender, ItemDragEventArgs args)
        {
            string[] ids = this.SelectedDocumentIds();
            if (ids.Length != 0)
            {
                // The ids travel as a string array under the custom format from LookupString1093;
                // the tree's drop handlers look for the same format.
                this.documentList.DoDragDrop(new DataObject(StringTable.LookupString1093(), ids), DragDropEffects.Move);
            }
        }

        private void OnFolderDragOver(object sender, DragEventArgs args)
        {
            TreeNode node = this.folderTree.GetNodeAt(this.folderTree.PointToClient(new Point(args.X, args.Y)));
            VaultItem key = node?.Tag as VaultItem;
            // A drop is allowed only on a node whose key is not null, so All Documents rejects
            // drops while Uncategorized and every folder accept them.
            args.Effect = args.Data.GetDataPresent(StringTable.LookupString1093()) && key != null && key.GetKey() != null
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        private void OnFolderDragDrop(object sender, DragEventArgs args)
        {
            // The target is found again from the drop point, because DragOver does not store a
            // result.
            string folder = (this.folderTree.GetNodeAt(this.folderTree.PointToClient(new Point(args.X, args.Y)))?.Tag as VaultItem)?.GetKey();
            if (folder != null)
            {
                if (args.Data.GetData(StringTable.LookupString1093()) is string[] ids)
                {
                    this.MoveDocuments(ids, folder);
                }
            }
        }

        private void OnListDoubleClick(object sender, EventArgs args)
        {
            if (this.documentList.SelectedItems.Count == 1)
            {
                this.SetOpenedDocumentId((string)this.documentList.SelectedItems[0].Tag);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        /// <summary>
        /// Runs beforeAction and then the action. Any exception from either is shown using the
        /// message of its innermost exception, so nested wrappers do not hide the real cause.
        /// </summary>
        private void RunGuarded(Action action)
        {
            try
            {
                this.beforeAction?.Invoke();
                action();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowMessage(this, ex.GetBaseException().Message, StringTable.LookupString878(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private string PromptText(string title, string initialText)
        {
            // Returns the typed text only when the dialog closes through the OK button or Enter;
            // any other close returns null, which every caller treats as a cancel. The text is
            // returned untrimmed.
            using (BorderlessDialog dialog = new BorderlessDialog { Text = title, ClientSize = new Size(390, 105), StartPosition = FormStartPosition.CenterParent, Font = this.Font, Padding = new Padding(10) })
            {
                // Names are limited to 80 characters in the prompt itself.
                TextBox input = new TextBox { Text = initialText, Dock = DockStyle.Top, MaxLength = 80 };
                Button okButton = new Button { Text = StringTable.OkCaption(), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
                dialog.Controls.Add(input);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;
                return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
            }
        }
    }
}
