/*
 * Lets the user choose between an automatic location and a typed or browsed absolute folder path.
 * The choice is read from SelectedPath after the dialog closes with OK. The constructor stacks the
 * controls in a one-column table and seeds the choice from initialPath. Its handlers enable the
 * path row only for the manual option, refuse OK while a manual path is blank or not rooted, and
 * rewrap labels as the table resizes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;

namespace App.Dialogs;

internal sealed class PathPickerDialog : BorderlessDialog
{
    /// <summary>
    /// The automatic option; it starts checked and is set again from initialPath below.
    /// </summary>
    private readonly RadioButton automaticOption = new RadioButton { Text = StringTable.LookupString922(), AutoSize = true, Checked = true };
    private readonly RadioButton manualOption = new RadioButton { Text = StringTable.ManualPathOption(), AutoSize = true };
    private readonly TextBox pathText = new TextBox { Dock = DockStyle.Fill, AccessibleName = StringTable.LookupString923() };
    private readonly Label errorLabel = new Label { AutoSize = true, ForeColor = Color.Firebrick, Dock = DockStyle.Top };

    /// <summary>
    /// Returns the trimmed manual text only while the manual option is checked. Otherwise it
    /// returns StringTable.EmptyText(), whatever text is left in the box.
    /// </summary>
    public string SelectedPath => manualOption.Checked ? pathText.Text.Trim() : StringTable.EmptyText();

    public PathPickerDialog(string? initialPath)
    {
        Text = StringTable.LookupString869();
        ClientSize = new Size(610, 380);
        MinimumSize = new Size(440, 340);
        StartPosition = FormStartPosition.CenterParent;

        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, Padding = new Padding(16), AutoScroll = true };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call appends one auto-sized row, so controls appear top to bottom in call order
        // with a 10-pixel gap below each.
        Action<Control> add = control => { int row = panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); control.Margin = new Padding(0, 0, 0, 10); panel.Controls.Add(control, 0, row); };
        add(new Label { Text = string.IsNullOrEmpty(initialPath) ? StringTable.LookupString925() : StringTable.LookupString924(), AutoSize = true });
        add(automaticOption);
        add(new Label { Text = StringTable.LookupString926(), AutoSize = true, MaximumSize = new Size(540, 0) });
        add(manualOption);
        // The text box fills the stretching first column and the browse button keeps its natural
        // width in the second. Disabling this row later disables both.
        TableLayoutPanel pathRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Button browseButton = new Button { Text = StringTable.Browse(), AutoSize = true };
        pathRow.Controls.Add(pathText, 0, 0);
        pathRow.Controls.Add(browseButton, 1, 0);
        add(pathRow);
        Label storage = new Label { Text = StringTable.LookupString927(), AutoSize = true, MaximumSize = new Size(540, 0) };
        add(storage);
        add(errorLabel);

        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button cancelButton = new Button { Text = StringTable.Cancel(), AutoSize = true, DialogResult = DialogResult.Cancel };
        Button okButton = new Button { Text = StringTable.LookupString928(), AutoSize = true };
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        Controls.Add(panel);
        // Added after the fill panel, so the button strip docks to the bottom first and the panel
        // fills only the space left above it.
        Controls.Add(buttons);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        // A non-empty initialPath preselects the manual option with that text. Null or empty
        // leaves the automatic option checked.
        pathText.Text = initialPath ?? StringTable.EmptyText();
        manualOption.Checked = !string.IsNullOrEmpty(initialPath);
        automaticOption.Checked = !manualOption.Checked;
        Action updateFields = () => { pathRow.Enabled = manualOption.Checked; errorLabel.Text = StringTable.EmptyText(); };
        manualOption.CheckedChanged += (_, _) => updateFields();
        // Called once by hand because the handler is attached after the Checked values are set
        // above. Later, switching either radio fires the manual option's CheckedChanged, which
        // also clears any stale error.
        updateFields();
        // The folder browser starts at the current text only when that directory exists. A
        // cancelled browse leaves the text unchanged.
        browseButton.Click += (_, _) => { using FolderBrowserDialog dialog = new FolderBrowserDialog(); dialog.Description = StringTable.LookupString929(); if (System.IO.Directory.Exists(pathText.Text)) { dialog.SelectedPath = pathText.Text; } if (dialog.ShowDialog(this) == DialogResult.OK) { pathText.Text = dialog.SelectedPath; } };
        okButton.Click += (_, _) =>
        {
            if (manualOption.Checked)
            {
                // Only rootedness is checked, not existence. C:\data passes, while data\out or
                // blank text shows the error and keeps the dialog open.
                if (string.IsNullOrWhiteSpace(pathText.Text) || !System.IO.Path.IsPathRooted(pathText.Text.Trim()))
                {
                    errorLabel.Text = StringTable.LookupString930();
                    return;
                }
            }

            DialogResult = DialogResult.OK;
            Close();
        };
        // Sets each label's wrap width to the client width minus the padding and 24 pixels, never
        // below 180. With 16-pixel padding, a 578-pixel-wide panel gives 578 - 32 - 24 = 522.
        panel.SizeChanged += (_, _) => { foreach (Control child in panel.Controls) { if (child is Label) { child.MaximumSize = new Size(Math.Max(180, panel.ClientSize.Width - panel.Padding.Horizontal - 24), 0); } } };
    }
}
