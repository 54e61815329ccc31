/*
 * Builds a fixed-size About dialog entirely in its constructor, laid out with absolute bounds. It
 * holds a bold title, a three-line label with version, company and contact, a clickable website
 * link, a read-only scrolling box for the tip text, and an OK button. An optional 64x64 image at
 * the top left pushes the text column to the right.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Tools.BackupTool;

namespace ShortcutToolkit.Controls
{
    // 关于窗口：标题、版本、公司、官网链接、联系方式、说明文字，可选图片
    class OfficialAboutForm : Form
    {
        public OfficialAboutForm(string title, string version, string company, string website, string contact, string tip, Image image)
        {
            Text = "关于 " + title;
            ClientSize = new Size(520, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            Font = Net35.UIFont(9f); BackColor = Color.White;
            Icon = Util.LoadAppIcon();
            // x is the left edge of the text column. Widths are 500 - x so the right edge stays at
            // 500: 480 wide without an image, 400 with one.
            int x = 20;
            if (image != null)
            {
                PictureBox pic = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom };
                pic.SetBounds(20, 20, 64, 64);
                Controls.Add(pic);
                x = 100;
            }
            Label name = new Label { Text = title, Font = Net35.UIFont(14f, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235) };
            name.SetBounds(x, 18, 500 - x, 30);
            Controls.Add(name);
            // Version, company and contact go on separate lines; the 54-pixel height fits about
            // three lines at this font size.
            Label info = new Label { Text = "版本：" + version + "\r\n" + company + "\r\n" + contact };
            info.SetBounds(x, 52, 500 - x, 54);
            Controls.Add(info);
            LinkLabel link = new LinkLabel { Text = website };
            link.SetBounds(x, 108, 500 - x, 20);
            // The website string is handed to the shell unchanged, and any failure to launch it is
            // ignored.
            link.LinkClicked += delegate { try { Process.Start(website); } catch { } };
            Controls.Add(link);
            // The tip is placed below the header block and spans the full width whether or not an
            // image is shown.
            TextBox body = new TextBox { Text = tip, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(248, 250, 252) };
            body.SetBounds(20, 136, 480, 166);
            Controls.Add(body);
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat };
            ok.SetBounds(410, 314, 90, 32);
            Controls.Add(ok);
            // Enter presses OK, and its DialogResult closes the dialog when it is shown modally.
            AcceptButton = ok;
        }
    }
}
