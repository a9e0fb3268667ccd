/*
 * Asks the user for one line of text in a modal, app-styled dialog. The static Show builds the
 * form, runs it modally against an owner and returns the trimmed text on OK, or null otherwise. OK
 * only closes the dialog when the box holds non-blank text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using static App1.Theme;

namespace App1
{
    /// <summary>Diálogo simple de entrada de texto con estilo de la app.</summary>
    [DesignerCategory("Form")]
    public class PromptDialog : Form
    {
        /// <summary>
        /// Kept as a field so Show can read the entered text after the dialog closes.
        /// </summary>
        private readonly TextBox _txt;

        private PromptDialog(string title, string label, string initial)
        {
            UiFit.Enable(this);
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = AppIcon.Value;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Surface;
            Font = F(9f);
            ClientSize = new Size(360, 148);
            var lbl = Theme.Label(label, 9f, Muted);
            lbl.Location = new Point(18, 16);
            Controls.Add(lbl);
            _txt = new TextBox { Text = initial, Font = F(9.5f) };
            _txt.BorderStyle = BorderStyle.FixedSingle;
            _txt.BackColor = InputBg;
            _txt.ForeColor = Theme.Text;
            _txt.Location = new Point(18, 38);
            _txt.Width = 324;
            Controls.Add(_txt);
            var ok = UiFactory.ActionButton(L10n.T("Aceptar"), "\uE5CA", Primary, Color.White, Color.Empty, 96);
            ok.Location = new Point(150, 86);
            // Setting DialogResult closes the modal form; leaving it unset on blank or
            // whitespace-only text keeps the dialog open.
            ok.Click += (s, e) => { if (!string.IsNullOrWhiteSpace(_txt.Text)) DialogResult = DialogResult.OK; };
            var cancel = UiFactory.ActionButton(L10n.T("Cancelar"), "", Surface, Theme.Text, Border, 96);
            cancel.Location = new Point(252, 86);
            cancel.Click += (s, e) => DialogResult = DialogResult.Cancel;
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Focus and select-all run after Shown so typing replaces the initial value.
            Shown += (s, e) => { _txt.Focus(); _txt.SelectAll(); };
        }

        public static string? Show(IWin32Window owner, string title, string label, string initial = "")
        {
            // Forms shown with ShowDialog are not disposed on close, so using disposes it after
            // the text is read.
            using var d = new PromptDialog(title, label, initial);
            // Any non-OK result yields null; "  abc " returns "abc".
            return d.ShowDialog(owner) == DialogResult.OK ? d._txt.Text.Trim() : null;
        }
    }
}
