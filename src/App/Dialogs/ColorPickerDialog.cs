/*
 * Shows a colour picker with a fixed palette of swatches, a hex text box and a live preview, and
 * returns the colour that last passed validation. Every way of changing the value (clicking a
 * swatch or typing) ends up in the text box. Its TextChanged handler runs ValidateInput, which
 * parses the text, stores the colour, repaints the preview and enables or disables OK. On an OK
 * close the text is validated again, and the close is cancelled if it is malformed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Strings;
using ZendaBex.Excel;

namespace App.Dialogs
{
    /// <summary>
    /// Provides the palette entries and custom hex value editor for picking a colour.
    /// </summary>
    internal sealed class ColorPickerDialog : BorderlessDialog
    {
        /// <summary>
        /// Written only by a successful ValidateInput, so later invalid text never overwrites it;
        /// if even the initial text fails validation it stays default(Color).
        /// </summary>
        private Color selectedColor;

        /// <summary>
        /// MaxLength 7 leaves room for a leading '#' plus six hex digits; ValidateInput still
        /// requires exactly six digits after trimming.
        /// </summary>
        private readonly TextBox hexTextBox = new TextBox { Width = 120, MaxLength = 7, AccessibleName = StringTable.LookupString429() };
        private readonly Panel previewPanel = new Panel { Width = 40, Height = 30, BorderStyle = BorderStyle.FixedSingle };
        private readonly Label errorLabel = new Label { Dock = DockStyle.Top, Height = 30, ForeColor = IconFactory.DangerRed };
        private readonly Button okButton = new Button { Text = StringTable.LookupString913(), AutoSize = true, DialogResult = DialogResult.OK };

        /// <summary>
        /// Initializes the dialog with the current RGB value.
        /// </summary>
        public ColorPickerDialog(Color color)
        {
            Text = StringTable.LookupString410(); ClientSize = new Size(432, 282); Padding = new Padding(20);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            FlowLayoutPanel palettePanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 120, WrapContents = true };
            foreach (string paletteHex in new[] {
                StringTable.LookupString411(), StringTable.LookupString412(), StringTable.LookupString413(), StringTable.LookupString414(), StringTable.LookupString415(), StringTable.LookupString416(), StringTable.LookupString417(), StringTable.LookupString418(), StringTable.LookupString419(),
                StringTable.LookupString420(), StringTable.LookupString421(), StringTable.LookupString422(), StringTable.LookupString423(), StringTable.LookupString424(), StringTable.LookupString425(), StringTable.LookupString426(), StringTable.LookupString427(), StringTable.LookupString428() })
            {
                string hex = paletteHex; Color swatchColor = ColorTranslator.FromHtml(hex);
                Panel swatchPanel = new Panel { Width = 34, Height = 30, BackColor = swatchColor, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3), Cursor = Cursors.Hand };
                // The swatch button fills its bordered panel and carries the hex string as its
                // accessible name, so each swatch is a clickable colour block.
                Button swatchButton = new Button { Dock = DockStyle.Fill, AccessibleName = hex, Text = StringTable.LookupString74(), FlatStyle = FlatStyle.Flat, BackColor = swatchColor, Tag = StringTable.LookupString280(), UseVisualStyleBackColor = false };
                swatchButton.FlatAppearance.BorderSize = 0;
                // The handler only sets the text box; preview, stored colour and OK state follow
                // through OnHexTextChanged, the same path as typing.
                swatchButton.Click += delegate { hexTextBox.Text = hex; };
                swatchPanel.Controls.Add(swatchButton); palettePanel.Controls.Add(swatchPanel);
            }
            FlowLayoutPanel inputRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(0, 5, 0, 0) };
            inputRow.Controls.Add(new Label { Text = StringTable.LookupString429(), AutoSize = true, Padding = new Padding(0, 5, 8, 0) });
            inputRow.Controls.Add(hexTextBox);
            inputRow.Controls.Add(previewPanel);

            FlowLayoutPanel buttonRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
            Button cancelButton = new Button { Text = StringTable.LookupString125(), AutoSize = true, DialogResult = DialogResult.Cancel };
            // Docked controls added later are laid out first, so buttonRow takes the bottom edge
            // and, from the top down, the palette, input row and error label follow.
            buttonRow.Controls.Add(okButton); buttonRow.Controls.Add(cancelButton); Controls.Add(errorLabel); Controls.Add(inputRow); Controls.Add(palettePanel); Controls.Add(buttonRow);
            AcceptButton = okButton; CancelButton = cancelButton;
            // The handler is attached before the initial text is assigned, so that assignment
            // already runs validation and fills the preview and stored colour.
            hexTextBox.TextChanged += OnHexTextChanged; hexTextBox.Text = AppSettings.ToHexString(color); FormClosing += OnDialogClosing;
        }

        /// <summary>
        /// Gets the accepted value when the dialog closes with OK.
        /// </summary>
        public Color GetSelectedColor() => selectedColor;

        private void SetSelectedColor(Color color) { selectedColor = color; }

        /// <summary>
        /// Validates the typed value before it can be accepted.
        /// </summary>
        private bool ValidateInput()
        {
            // Surrounding whitespace and any leading '#' characters are removed, so " #1A2B3C "
            // becomes "1A2B3C".
            string hex = hexTextBox.Text.Trim().TrimStart('#'); int value;
            // Exactly six hex digits are required, so three-digit shorthand such as "FFF" and
            // eight-digit ARGB values are rejected.
            if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                // On failure the previously stored colour and preview are left as they were.
                okButton.Enabled = false; errorLabel.Text = StringTable.LookupString914(); return false;
            }
            // The packed value is split into bytes with full alpha: 0x1A2B3C gives R=0x1A (26),
            // G=0x2B (43), B=0x3C (60).
            SetSelectedColor(Color.FromArgb((value >> 16) & 255, (value >> 8) & 255, value & 255)); previewPanel.BackColor = GetSelectedColor(); okButton.Enabled = true; errorLabel.Text = StringTable.LookupString74(); return true;
        }

        /// <summary>
        /// Updates the preview and validation state when the value changes.
        /// </summary>
        private void OnHexTextChanged(object sender, EventArgs args) { ValidateInput(); }

        /// <summary>
        /// Stops OK from closing while the value is incomplete or malformed.
        /// </summary>
        private void OnDialogClosing(object sender, FormClosingEventArgs args)
        {
            // Only an OK close is checked, and a failed check cancels it; Cancel and other results
            // close without validation.
            if (DialogResult == DialogResult.OK && !ValidateInput()) args.Cancel = true;
        }
    }
}
