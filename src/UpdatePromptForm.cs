/*
 * Builds a fixed-size modal update prompt whose choice is read from DialogResult: Yes means update
 * now, No means skip this version, and Cancel means later. The heading shows the version and a
 * read-only box shows the release notes. A mandatory update gets only the update button and no
 * title-bar close box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    // 更新提示：Yes = 立即更新，No = 跳过此版本，Cancel = 稍后；强制更新只给「立即更新」
    class UpdatePromptForm : Form
    {
        public UpdatePromptForm(string version, string releaseNotes, bool mandatory, string title)
        {
            Text = title;
            ClientSize = new Size(460, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            // Hiding the control box for a mandatory update removes the close button. That leaves
            // the update button as the only button on the form.
            MaximizeBox = false; MinimizeBox = false; ControlBox = !mandatory;
            TopMost = true;
            Font = Net35.UIFont(9f); BackColor = Color.White;
            Icon = Util.LoadAppIcon();
            Label head = new Label { Text = "发现新版本 " + version, Font = Net35.UIFont(13f, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235) };
            head.SetBounds(20, 16, 420, 30);
            Controls.Add(head);
            // When Net35.IsWhite reports the notes as blank, a fixed placeholder text is shown
            // instead. TabStop is off, so Tab moves between the buttons and skips the notes box.
            TextBox notes = new TextBox { Text = Net35.IsWhite(releaseNotes) ? "（无更新说明）" : releaseNotes, Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(248, 250, 252) };
            notes.SetBounds(20, 54, 420, 180);
            Controls.Add(notes);
            Button update = new Button { Text = "立即更新", DialogResult = DialogResult.Yes, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White };
            update.SetBounds(340, 250, 100, 34);
            Controls.Add(update);
            // Enter picks the update button, so the default answer is Yes in both modes.
            AcceptButton = update;
            // A mandatory prompt stops here, so the skip and later buttons are never created and
            // CancelButton stays unset. Esc then has no button to press.
            if (mandatory) return;
            Button skip = new Button { Text = "跳过此版本", DialogResult = DialogResult.No, FlatStyle = FlatStyle.Flat };
            skip.SetBounds(120, 250, 100, 34);
            Controls.Add(skip);
            Button later = new Button { Text = "稍后", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
            later.SetBounds(230, 250, 100, 34);
            Controls.Add(later);
            // Esc presses the later button. Closing the dialog from the title bar also gives
            // Cancel, so both read as "later".
            CancelButton = later;
        }
    }
}
