using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;

namespace App.Dialogs;

internal sealed class PathPickerDialog : BorderlessDialog
{
    /// <summary>
    /// Named "manual" but this is the automatic option; it starts checked and is set again from
    /// initialCode below.
    /// </summary>
    private readonly RadioButton manual = new RadioButton { Text = StringTable.LookupString922(), AutoSize = true, Checked = true };
    private readonly RadioButton manualOption = new RadioButton { Text = StringTable.ManualPathOption(), AutoSize = true };
    private readonly TextBox codeText = new TextBox { Dock = DockStyle.Fill, AccessibleName = StringTable.LookupString923() };
    private readonly Label error = new Label { AutoSize = true, ForeColor = Color.Firebrick, Dock = DockStyle.Top };

    /// <summary>
    /// Only the manual choice yields a path, trimmed; the automatic choice yields
    /// StringTable.EmptyText() whatever the text box holds.
    /// </summary>
    public string SelectedPath => manualOption.Checked ? codeText.Text.Trim() : StringTable.EmptyText();

    public PathPickerDialog(string? initialCode)
    {
        Text = StringTable.LookupString869();
        ClientSize = new Size(610, 380);
        MinimumSize = new Size(440, 340);
        StartPosition = FormStartPosition.CenterParent;

        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, Padding = new Padding(16), AutoScroll = true };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Appends the control in a new auto-sized row; RowCount starts at 0, so the first control
        // lands in row 0 and each call takes the next row.
        Action<Control> add = control => { int row = panel.RowCount++; panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); control.Margin = new Padding(0, 0, 0, 10); panel.Controls.Add(control, 0, row); };
        add(new Label { Text = string.IsNullOrEmpty(initialCode) ? StringTable.LookupString925() : StringTable.LookupString924(), AutoSize = true });
        add(manual);
        add(new Label { Text = StringTable.LookupString926(), AutoSize = true, MaximumSize = new Size(540, 0) });
        add(manualOption);
        TableLayoutPanel codeRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Button folder = new Button { Text = StringTable.Browse(), AutoSize = true };
        codeRow.Controls.Add(codeText, 0, 0);
        codeRow.Controls.Add(folder, 1, 0);
        add(codeRow);
        Label storage = new Label { Text = StringTable.LookupString927(), AutoSize = true, MaximumSize = new Size(540, 0) };
        add(storage);
        add(error);

        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button cancel = new Button { Text = StringTable.Cancel(), AutoSize = true, DialogResult = DialogResult.Cancel };
        Button ok = new Button { Text = StringTable.LookupString928(), AutoSize = true };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        Controls.Add(panel);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        // A non-empty initial path opens the dialog with the manual option selected; null or empty
        // selects the automatic one.
        codeText.Text = initialCode ?? StringTable.EmptyText();
        manualOption.Checked = !string.IsNullOrEmpty(initialCode);
        // Set explicitly rather than left to radio grouping, so exactly one option is checked
        // before any handler is attached.
        manual.Checked = !manualOption.Checked;
        // Only manualOption is watched; its CheckedChanged also fires when the user picks the
        // other radio, because the two share a container.
        Action updateFields = () => { codeRow.Enabled = manualOption.Checked; error.Text = StringTable.EmptyText(); };
        manualOption.CheckedChanged += (_, _) => updateFields();
        // Run once so the path row starts disabled when the automatic option is chosen.
        updateFields();
        // The folder browser is pre-positioned only when the typed text names an existing
        // directory; a canceled browse leaves the text unchanged.
        folder.Click += (_, _) => { using FolderBrowserDialog dialog = new FolderBrowserDialog(); dialog.Description = StringTable.LookupString929(); if (System.IO.Directory.Exists(codeText.Text)) { dialog.SelectedPath = codeText.Text; } if (dialog.ShowDialog(this) == DialogResult.OK) { codeText.Text = dialog.SelectedPath; } };
        ok.Click += (_, _) =>
        {
            if (manualOption.Checked)
            {
                // A manual path must be non-blank and rooted after trimming; relative input keeps
                // the dialog open with an error instead of closing.
                if (string.IsNullOrWhiteSpace(codeText.Text) || !System.IO.Path.IsPathRooted(codeText.Text.Trim()))
                {
                    error.Text = StringTable.LookupString930();
                    return;
                }
            }

            DialogResult = DialogResult.OK;
            Close();
        };
        // Rewraps every label to the panel's usable width, never narrower than 180 pixels, e.g.
        // width 600 with padding 16 on each side gives 600 - 32 - 24 = 544.
        panel.SizeChanged += (_, _) => { foreach (Control child in panel.Controls) { if (child is Label) { child.MaximumSize = new Size(Math.Max(180, panel.ClientSize.Width - panel.Padding.Horizontal - 24), 0); } } };
    }
}
