/*
 * Builds the server's main window and a dialog for deleting stored entries. ServerForm loads saved
 * settings through Config and starts a ServerEngine once the window is shown; after that the
 * toggle button stops or restarts it. The engine field is null while the service is stopped, and
 * the delete and delete-record dialogs refuse to open in that state. Settings are written back
 * through Config when the upload checkbox changes and again right before each start.
 * DeleteManagerDialog shows the engine's storage as a tree that loads each level when it is
 * expanded, keeps the engine's prefixed entry strings in node Tags, and hands checked entries back
 * to the engine for deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    // ===================== 主窗口 =====================
    public class ServerForm : Form
    {
        private const string Product = "备份工具";
        /// <summary>
        /// These three boxes are read when the service starts and are disabled while it runs, so a
        /// running engine never disagrees with what they show.
        /// </summary>
        private TextBox folder, port, secret;
        private Button browse, toggle;
        private CheckBox startup, oneWayBox, allowPushBox;
        private Label status;
        private Label policyHint;
        /// <summary>
        /// Only Toggle and Stop assign this. Every other user of it checks for null first, because
        /// null means the service is stopped.
        /// </summary>
        private ServerEngine engine;
        /// <summary>
        /// Keeps the program reachable after minimising hides the window.
        /// </summary>
        private NotifyIcon trayIcon;

        public ServerForm(bool showAds)
        {
            // The caption carries the assembly version, and the compact title label built later
            // copies this caption.
            this.Text = Product + " V" + this.GetType().Assembly.GetName().Version + " · 服务端 官网: www.backup-tool.example";
            this.ClientSize = new Size(680, 500);
            this.MinimumSize = new Size(696, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = Net35.UIFont(9);
            this.BackColor = Color.FromArgb(245, 249, 252);
            this.Icon = Util.LoadAppIcon();

            Panel head = new Panel();
            head.BackColor = Color.FromArgb(15, 118, 110);
            head.SetBounds(0, 0, 680, 48);
            head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(head);
            Label title = new Label();
            title.Text = Product + " · 服务端";
            title.Font = Net35.UIFont(14, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.AutoSize = true;
            title.Location = new Point(18, 8);
            head.Controls.Add(title);
            Button about = new Button();
            about.Text = "关于"; about.FlatStyle = FlatStyle.Flat;
            about.FlatAppearance.BorderColor = Color.FromArgb(20, 140, 130);
            about.BackColor = Color.FromArgb(13, 100, 94); about.ForeColor = Color.White;
            about.Font = Net35.UIFont(8f);
            about.SetBounds(535, 6, 55, 26);
            about.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            about.Click += new EventHandler(ShowAbout);
            head.Controls.Add(about);
            Button exitBtn = new Button();
            exitBtn.Text = "退出"; exitBtn.FlatStyle = FlatStyle.Flat;
            exitBtn.FlatAppearance.BorderColor = Color.FromArgb(20, 140, 130);
            exitBtn.BackColor = Color.FromArgb(13, 100, 94); exitBtn.ForeColor = Color.White;
            exitBtn.Font = Net35.UIFont(8f);
            exitBtn.SetBounds(595, 6, 50, 26);
            exitBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Stop runs before Application.Exit. The exit then raises FormClosing, whose Stop call
            // finds engine already null and only resets the button state.
            exitBtn.Click += delegate { Stop(); Application.Exit(); };
            head.Controls.Add(exitBtn);

            // Running vertical cursor for the first layout; each row moves it down by a fixed
            // step.
            int y = 66;
            LabelOf("存储根目录", 15, y);
            this.folder = TextOf(100, y, 430);
            this.browse = BtnOf("浏览...", 540, y - 1, 105, new EventHandler(Browse));
            y += 37;
            LabelOf("监听端口", 15, y);
            this.port = TextOf(100, y, 80);
            LabelOf("共享密钥", 200, y);
            this.secret = TextOf(285, y, 195);
            this.secret.UseSystemPasswordChar = true;
            // Flips password masking on the secret box, and the button text follows the current
            // state.
            Button eye = BtnOf("👁", 484, y - 1, 32, new EventHandler(delegate(object s, EventArgs e) { secret.UseSystemPasswordChar = !secret.UseSystemPasswordChar; ((Button)s).Text = secret.UseSystemPasswordChar ? "👁" : "🔒"; })); eye.FlatStyle = FlatStyle.Flat; eye.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184); eye.Font = Net35.UIFont(9f);
            this.toggle = BtnOf("启动服务", 540, y - 1, 105, new EventHandler(Toggle));
            this.toggle.BackColor = Color.FromArgb(22, 163, 74);
            this.toggle.ForeColor = Color.White;
            y += 43;
            Button delBtn = BtnOf("删除管理", 285, y - 1, 105, new EventHandler(delegate(object s, EventArgs e) { OpenDeleteManager(); }));
            delBtn.BackColor = Color.FromArgb(217, 119, 6);
            delBtn.ForeColor = Color.White;
            Button delLogBtn = BtnOf("删除记录", 395, y - 1, 105, new EventHandler(delegate(object s, EventArgs e) { OpenDeleteLog(); }));
            delLogBtn.BackColor = Color.FromArgb(37, 99, 235);
            delLogBtn.ForeColor = Color.White;
            this.startup = new CheckBox();
            this.startup.Text = "开机自动启动服务";
            this.startup.SetBounds(100, y, 160, 24);
            this.startup.BackColor = this.BackColor;
            this.Controls.Add(this.startup);
            y += 40;

            Panel panel = new Panel();
            panel.SetBounds(15, y, 650, 74);
            panel.BackColor = Color.White;
            panel.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(panel);
            Label pl = new Label();
            pl.Text = "  同步方向设置";
            pl.SetBounds(6, 2, 300, 18);
            pl.ForeColor = Color.FromArgb(15, 118, 110);
            pl.Font = Net35.UIFont(9f, FontStyle.Bold);
            panel.Controls.Add(pl);
            this.oneWayBox = new CheckBox();
            this.oneWayBox.Text = "默认由服务端下发，客户端只有获得下方授权后才能手动上传";
            this.oneWayBox.SetBounds(12, 23, 620, 22);
            // The one-way flag is kept checked but hidden and disabled, so only the upload
            // permission below is left for the user to change.
            this.oneWayBox.Checked = true;
            this.oneWayBox.Enabled = false;
            this.oneWayBox.Visible = false;
            panel.Controls.Add(this.oneWayBox);
            ToolTip tip1 = new ToolTip();
            tip1.SetToolTip(this.oneWayBox, "勾选：服务端是权威。客户端只接收下发，上传/删除服务端全部被拒绝，\n客户端不可能破坏服务端数据。客户端本地被改过的文件会被服务端版本覆盖回来\n（覆盖前本地那版会自动留一份 .backup_conflict 副本，不会丢）。\n\n不勾选：恢复完全双向 —— 谁的修改时间新就覆盖谁。");
            this.allowPushBox = new CheckBox();
            this.allowPushBox.Text = "允许客户端手动上传（客户端点击上传后，回传本地新增与修改）";
            this.allowPushBox.SetBounds(12, 25, 620, 22);
            this.allowPushBox.Checked = false;
            panel.Controls.Add(this.allowPushBox);
            ToolTip tip2 = new ToolTip();
            tip2.SetToolTip(this.allowPushBox, "只在「单向更新」勾选时起作用。\n勾选：客户端界面上的「↑ 同步到服务端」按钮才能把本地较新的文件传上来。\n不勾选：客户端点了也没用，服务端一律拒绝接收（界面会提示未开启）。\n\n注意：即使勾选了，也只放行客户端主动点的那一次，平时的自动同步依然只往下发。");
            // A running engine gets the new flag at once through its property, without a restart.
            // When stopped, only the saved config and the hint change, and the next Toggle passes
            // the value into the new engine's constructor.
            this.oneWayBox.CheckedChanged += delegate { if (this.engine != null) { this.engine.OneWay = oneWayBox.Checked; } SaveCfg(); UpdatePolicyHint(); };
            this.allowPushBox.CheckedChanged += delegate { if (this.engine != null) { this.engine.AllowClientPush = allowPushBox.Checked; } SaveCfg(); UpdatePolicyHint(); };

            y += 80;
            policyHint = new Label();
            policyHint.SetBounds(15, y, 650, 32);
            policyHint.ForeColor = Color.FromArgb(71, 85, 105);
            policyHint.Font = Net35.UIFont(8.5f);
            this.Controls.Add(policyHint);
            y += 34;
            this.status = new Label();
            this.status.Text = "就绪 - 设置目录和密钥后启动";
            this.status.SetBounds(15, y, 630, 28);
            this.status.ForeColor = Color.FromArgb(71, 85, 105);
            this.Controls.Add(this.status);
            Label tipL = new Label();
            tipL.Text = "服务端上删除（删除管理 / 客户端删除同步 / 直接手动删除）都会记入删除记录，所有客户端下个周期自动跟随删除；误删可在「删除记录」里撤销。";
            tipL.SetBounds(15, y + 30, 630, 24);
            tipL.ForeColor = Color.FromArgb(100, 116, 139);
            this.Controls.Add(tipL);

            // ====== 界面重排：标题栏 + 白色卡片 ======
            this.Controls.Clear();
            // Controls.Clear above detached every control from the form. This second layout
            // re-parents the same field instances into the header and a white card, so fields and
            // click handlers wired earlier keep working; only controls added again from here on
            // are shown.
            Panel doc = new Panel() { Dock = DockStyle.Fill, Size = this.ClientSize };
            Panel card = new Panel() { Dock = DockStyle.Top, Width = this.ClientSize.Width, Height = 302, BackColor = Color.White };
            // The header shrinks to 40 pixels and docks to the top. The title label shows the full
            // caption with an ellipsis when the window is too narrow.
            head.Dock = DockStyle.Top; head.Height = 40;
            title.Text = this.Text;
            title.Font = Net35.UIFont(10f, FontStyle.Bold);
            title.AutoSize = false;
            title.SetBounds(12, 8, 510, 28);
            title.AutoEllipsis = true;
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            Label c1 = new Label() { Text = "存储目录：", AutoSize = true, Location = new Point(12, 20) };
            Label c2 = new Label() { Text = "端口：", AutoSize = true, Location = new Point(12, 60) };
            Label c3 = new Label() { Text = "共享密钥：", AutoSize = true, Location = new Point(200, 60) };
            card.Controls.Add(c1); card.Controls.Add(c2); card.Controls.Add(c3);
            card.Controls.Add(folder); folder.SetBounds(90, 15, 440, 25); folder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Controls.Add(browse); browse.Text = "选择目录"; browse.SetBounds(540, 13, 120, 30); browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.Add(port); port.SetBounds(90, 55, 80, 25);
            card.Controls.Add(secret); secret.SetBounds(280, 55, 200, 25);
            card.Controls.Add(eye); eye.SetBounds(486, 54, 30, 27);
            card.Controls.Add(toggle); toggle.SetBounds(540, 53, 120, 30); toggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.Add(startup); startup.SetBounds(12, 94, 200, 24);

            card.Controls.Add(panel); panel.SetBounds(12, 128, 648, 78); panel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pl.Text = "客户端上传权限";
            allowPushBox.Text = "允许客户端手动上传"; allowPushBox.SetBounds(12, 23, 600, 22);
            // The hint moves into the permission panel under the checkbox. This fixed text is
            // replaced by UpdatePolicyHint once the saved settings are loaded below.
            panel.Controls.Add(policyHint); policyHint.SetBounds(12, 48, 620, 22);
            policyHint.Text = "未勾选：仅下发更新；勾选：允许客户端点击上传。";

            // 删除管理 + 查看日志 + 状态栏
            card.Controls.Add(delBtn); delBtn.SetBounds(12, 220, 130, 30);
            card.Controls.Add(delLogBtn); delLogBtn.SetBounds(152, 220, 130, 30);
            Button logBtn = new Button() { Text = "查看日志", Location = new Point(292, 220), Size = new Size(130, 30), FlatStyle = FlatStyle.Flat };
            // Opens today's log from the application folder, named backup_ plus the local date as
            // yyyy-MM-dd plus .log. Process.Start hands it to the shell's default program, and any
            // failure is ignored.
            logBtn.Click += delegate { try { string f = Net35.Combine(Application.StartupPath, "backup_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"); if (File.Exists(f)) { Process.Start(f); } else { MessageBox.Show("今天还没有日志。", Product); } } catch { } };
            card.Controls.Add(logBtn);
            card.Controls.Add(status); status.SetBounds(12, 266, 648, 28);

            doc.Controls.Add(card);
            // The header is added after the card because WinForms docks the last control in a
            // collection first. That puts the header at the very top with the card beneath it.
            doc.Controls.Add(head);
            this.Controls.Add(doc);

            // Screen fitting and the optional ad attachment wait for Load, after the constructor
            // has finished the layout.
            Load += new EventHandler(delegate
            {
                // 加载时按屏幕调整窗口
                Net35.FitFormToScreen(this);
                // 仅在需要时挂载广告
                if (showAds) ShortcutToolkit.Services.ClientAdsController.Attach(this, "official.sync-backup", Product, 8, true, "服务端");
            });
            string fl; int p; string s; bool star; bool owk; bool allw;
            // All six values are filled here, but the loaded one-way flag owk is not applied,
            // because the checkbox is forced on just below.
            Config.LoadServer(out fl, out p, out s, out star, out owk, out allw);
            folder.Text = fl;
            port.Text = p.ToString();
            secret.Text = s;
            // The checkbox is ticked if either the saved config or the system startup entry says
            // so.
            this.startup.Checked = star || Startup.Enabled("CalvotoBackupServer");
            this.oneWayBox.Checked = true; // 界面显示「默认下发，客户端授权后可手动上传」
            // This raises CheckedChanged only when the loaded value is true, since the box starts
            // unchecked. With engine still null, the handler just saves config, and the text boxes
            // already hold the loaded values, and it refreshes the hint.
            this.allowPushBox.Checked = allw;
            UpdatePolicyHint();

            // 右下角托盘图标：后台常驻；最小化进托盘
            this.trayIcon = new NotifyIcon();
            this.trayIcon.Icon = this.Icon;
            // The icon is hidden before disposal so it leaves the notification area at once.
            this.FormClosed += delegate { this.trayIcon.Visible = false; this.trayIcon.Dispose(); };
            this.trayIcon.Text = "赤月网络 · " + Product + "（服务端）";
            this.trayIcon.Visible = true;
            // Double-clicking the tray icon, like the first menu item, brings back a window that
            // minimising had hidden.
            this.trayIcon.DoubleClick += delegate { this.Show(); this.WindowState = FormWindowState.Normal; this.Activate(); };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("显示主窗口", null, delegate { this.Show(); this.WindowState = FormWindowState.Normal; this.Activate(); });
            menu.Items.Add("退出", null, delegate { this.trayIcon.Visible = false; Stop(); Application.Exit(); });
            this.trayIcon.ContextMenuStrip = menu;
            // Minimising hides the window entirely, so it leaves the taskbar and stays reachable
            // only through the tray icon.
            this.Resize += delegate { if (this.WindowState == FormWindowState.Minimized) { this.Hide(); } };
            this.FormClosing += delegate { Stop(); };
            // 窗口一显示就自动启动服务
            this.Shown += delegate { try { Toggle(null, EventArgs.Empty); } catch { } };
        }

        /// <summary>
        /// Appends a full-width colon and shifts the label down 4 pixels so its text lines up with
        /// a text box placed at the same y.
        /// </summary>
        private void LabelOf(string t, int x, int y)
        {
            Label l = new Label();
            l.Text = t + "：";
            l.AutoSize = true;
            l.Location = new Point(x, y + 4);
            l.ForeColor = Color.FromArgb(51, 65, 85);
            this.Controls.Add(l);
        }
        /// <summary>
        /// Adds the box straight to the form and returns it so the caller can keep it in a field.
        /// </summary>
        private TextBox TextOf(int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.SetBounds(x, y, w, 25);
            this.Controls.Add(t);
            return t;
        }
        /// <summary>
        /// All buttons made here share the flat style and grey border. The handler is attached
        /// before the button is returned.
        /// </summary>
        private Button BtnOf(string t, int x, int y, int w, EventHandler h)
        {
            Button b = new Button();
            b.Text = t;
            b.SetBounds(x, y, w, 30);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            b.Click += h;
            this.Controls.Add(b);
            return b;
        }

        private void Browse(object s, EventArgs e)
        {
            using (FolderBrowserDialog f = new FolderBrowserDialog())
            {
                f.Description = "选择服务端文件存储根目录";
                if (f.ShowDialog() == DialogResult.OK)
                {
                    this.folder.Text = f.SelectedPath;
                }
            }
        }
        private void SetStatus(string t)
        {
            // This method is the engine's status callback. When it is called off the UI thread it
            // re-posts itself with BeginInvoke, which returns without waiting, and only the UI
            // thread writes the label.
            if (this.InvokeRequired) { this.BeginInvoke(new Action<string>(SetStatus), t); return; }
            this.status.Text = t;
        }

        // 记住界面设置（开机启动 / 同步方向 / 允许上传），下次打开维持不变
        private void SaveCfg()
        {
            try
            {
                int p;
                // Only a parse failure falls back to 8877; the range check is in Toggle. Save
                // errors are swallowed below, so changing a checkbox never shows an error.
                if (!int.TryParse(this.port.Text, out p)) { p = 8877; }
                Config.SaveServer(
                    this.folder.Text.Trim(), p, this.secret.Text,
                    this.startup.Checked, this.oneWayBox.Checked, this.allowPushBox.Checked);
            }
            catch { }
        }

        private void UpdatePolicyHint()
        {
            // Returns early if the hint label has not been created yet.
            if (this.policyHint == null) { return; }
            // The hint depends only on the upload permission; the hidden one-way flag does not
            // affect it.
            this.policyHint.Text = this.allowPushBox.Checked
                ? "当前允许手动回传。客户端平时接收服务端更新，点击上传后才能回传。"
                : "当前只向客户端下发更新；客户端上传请求会被拒绝。";
            this.policyHint.ForeColor = Color.FromArgb(71, 85, 105);
        }

        private void ShowAbout(object sender, EventArgs e)
        {
            AboutDialog.Show(this, Color.FromArgb(15, 118, 110), "服务端");
        }

        // 删除管理：打开删除界面，勾选文件/文件夹后删除，
        // 所有客户端下次同步自动跟随删除（顶层选中目录即整树删除）
        private void OpenDeleteManager()
        {
            // The dialog lists and deletes through the engine, so it needs a running service.
            if (engine == null) { MessageBox.Show("请先启动服务，再使用删除管理。", Product); return; }
            using (DeleteManagerDialog dlg = new DeleteManagerDialog(engine))
            {
                dlg.ShowDialog(this);
            }
        }

        private void OpenDeleteLog() {
            if (this.engine == null) { MessageBox.Show("请先启动服务，再查看删除记录。", Product); return; }
            using (DeleteLogDialog d = new DeleteLogDialog(this.engine)) { d.ShowDialog(this); }
        }

        /// <summary>
        /// Acts as both start and stop. When an engine exists the click only stops it; otherwise it
        /// validates the input, saves it and starts a new engine.
        /// </summary>
        private void Toggle(object s, EventArgs e)
        {
            if (engine != null) { Stop(); return; }
            try
            {
                int p;
                // For example, port "0" or "65536", an empty folder, or a 7-character secret all
                // stop the start here, before anything is saved.
                if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535 || Net35.IsWhite(folder.Text) || Net35.IsWhite(secret.Text) || secret.Text.Length < 8)
                {
                    System.Windows.Forms.MessageBox.Show("请填写存储目录、有效端口和至少 8 位共享密钥。", Product);
                    return;
                }
                // A failed startup registration is reported, but the start continues.
                try { Startup.Set("CalvotoBackupServer", startup.Checked, "--server"); }
                catch (Exception ex) { System.Windows.Forms.MessageBox.Show("设置开机启动失败：" + ex.Message, Product); }
                // 启动服务前先记住路径和各选项，保证下次打开能回到相同设置
                Config.SaveServer(folder.Text.Trim(), p, secret.Text, startup.Checked, oneWayBox.Checked, allowPushBox.Checked);
                // The engine gets the status callback and both policy flags now. Later flag
                // changes reach it through its properties.
                engine = new ServerEngine(folder.Text.Trim(), p, secret.Text, new Action<string>(this.SetStatus), oneWayBox.Checked, allowPushBox.Checked);
                engine.Start();
                toggle.Text = "停止服务";
                toggle.BackColor = Color.FromArgb(220, 38, 38);
                // The chained assignment disables all five inputs together, and Stop enables the
                // same five again.
                browse.Enabled = startup.Enabled = folder.Enabled = port.Enabled = secret.Enabled = false;
                UpdatePolicyHint();
            }
            catch (Exception ex)
            {
                // An engine that failed to start is dropped, so the next click starts it again.
                engine = null;
                System.Windows.Forms.MessageBox.Show("启动失败：" + ex.Message, Product);
            }
        }
        private void Stop()
        {
            // Calling Stop again while already stopped only resets the button. The toggle check
            // keeps the reset from touching controls that were never created.
            if (engine != null) { engine.Stop(); engine = null; }
            if (toggle != null)
            {
                toggle.Text = "启动服务";
                toggle.BackColor = Color.FromArgb(22, 163, 74);
                browse.Enabled = startup.Enabled = folder.Enabled = port.Enabled = secret.Enabled = true;
            }
        }
    }

    // ===================== 删除管理窗口 =====================
    // 树形展示服务端存储中的文件/文件夹，勾选后删除，
    // 客户端下个同步周期自动跟着删。顶层勾选 = 删除整个目录。
    internal class DeleteManagerDialog : Form
    {
        /// <summary>
        /// Owned by the main window, which created and will stop it; the dialog only lists and
        /// deletes through it.
        /// </summary>
        private readonly ServerEngine engine;
        private TreeView tree;
        private Label info;
        /// <summary>
        /// Set while OnCheck changes child nodes, so the AfterCheck events those changes raise
        /// return at once.
        /// </summary>
        private bool checking;

        public DeleteManagerDialog(ServerEngine eng)
        {
            engine = eng;
            this.Text = "删除管理 - 备份工具";
            this.ClientSize = new Size(640, 520);
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = Net35.UIFont(9f);
            this.BackColor = Color.White;
            this.Icon = Util.LoadAppIcon();

            Label tip = new Label();
            tip.Text = "勾选需要删除的文件/文件夹（勾选顶层任务目录将删除整个目录），"
                     + "点「删除选中」：立即移入服务端回收站并记墓碑，所有客户端下次同步自动跟随删除。";
            tip.SetBounds(12, 10, 616, 34);
            tip.ForeColor = Color.FromArgb(71, 85, 105); tip.Font = Net35.UIFont(8.5f);
            this.Controls.Add(tip);

            tree = new TreeView();
            tree.SetBounds(12, 48, 616, 380);
            tree.BorderStyle = BorderStyle.FixedSingle;
            tree.CheckBoxes = true;
            tree.HideSelection = false;
            // Children are loaded only when a folder is first expanded, and checking a node also
            // checks its direct children.
            tree.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(OnExpand);
            tree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(OnCheck);
            this.Controls.Add(tree);

            Button delBtn = new Button();
            delBtn.Text = "删除选中"; delBtn.BackColor = Color.FromArgb(220, 38, 38);
            delBtn.ForeColor = Color.White; delBtn.FlatStyle = FlatStyle.Flat;
            delBtn.SetBounds(12, 440, 130, 36);
            delBtn.Click += new EventHandler(OnDelete);
            this.Controls.Add(delBtn);

            Button refresh = new Button();
            refresh.Text = "刷新"; refresh.SetBounds(150, 440, 80, 36); refresh.FlatStyle = FlatStyle.Flat;
            refresh.Click += delegate { LoadRoot(); };
            this.Controls.Add(refresh);

            Button close = new Button();
            close.Text = "关闭"; close.SetBounds(540, 440, 88, 36); close.FlatStyle = FlatStyle.Flat;
            close.Click += delegate { this.Close(); };
            this.Controls.Add(close);

            info = new Label();
            info.Text = "";
            info.SetBounds(12, 480, 616, 24);
            info.ForeColor = Color.FromArgb(100, 116, 139);
            this.Controls.Add(info);

            LoadRoot();
        }

        private void LoadRoot()
        {
            // Rebuilds the top level from scratch, which also collapses the tree and clears every
            // check.
            tree.Nodes.Clear();
            try
            {
                foreach (string e in engine.ListEntries(""))
                {
                    // Each entry starts with a two-character marker, and "D:" marks a folder. The
                    // Tag keeps the whole string so both the path and the kind survive for
                    // deletion.
                    bool isDir = e.StartsWith("D:");
                    string name = e.Substring(2);
                    TreeNode node = new TreeNode(isDir ? "📁 " + name : "📄 " + name);
                    node.Tag = e;
                    // The placeholder makes the expand arrow appear. It has no Tag, so
                    // CollectChecked never picks it even when it is checked.
                    if (isDir) { node.Nodes.Add(new TreeNode("…")); } // 懒加载占位
                    tree.Nodes.Add(node);
                }
                info.Text = "存储根目录：" + engine.RootPath;
            }
            catch (Exception ex)
            {
                info.Text = "读取目录失败：" + ex.Message;
            }
        }

        private void OnExpand(object s, TreeViewCancelEventArgs e)
        {
            TreeNode n = e.Node;
            // Expanding a file node, or a node without a Tag, does nothing.
            if (n.Tag == null || !n.Tag.ToString().StartsWith("D:")) { return; }
            if (n.Nodes.Count == 1 && n.Nodes[0].Text == "…")
            {
                // Only the first expansion loads children, because the placeholder is removed
                // here. If loading then fails, the folder stays empty until Refresh rebuilds the
                // tree.
                n.Nodes.Clear();
                LoadChildren(n, n.Tag.ToString().Substring(2));
            }
        }

        private void LoadChildren(TreeNode parent, string rel)
        {
            try
            {
                foreach (string e in engine.ListEntries(rel))
                {
                    bool isDir = e.StartsWith("D:");
                    string name = e.Substring(2);
                    // Child entries carry a backslash path relative to the root, so "D:docs\sub"
                    // is shown as "sub" while its Tag keeps the full path for deletion.
                    int cut = name.LastIndexOf('\\');
                    if (cut >= 0) { name = name.Substring(cut + 1); }
                    TreeNode node = new TreeNode(isDir ? "📁 " + name : "📄 " + name);
                    node.Tag = e;
                    if (isDir) { node.Nodes.Add(new TreeNode("…")); }
                    parent.Nodes.Add(node);
                }
            }
            catch { }
        }

        private void OnCheck(object s, TreeViewEventArgs e)
        {
            // Setting child.Checked raises AfterCheck for that child, and this flag makes it
            // return. As a result only direct children follow the click, but deleting a checked
            // folder still covers everything below it.
            if (checking) { return; }
            checking = true;
            try
            {
                // 勾选目录时连带勾选其子节点，方便整树删除
                foreach (TreeNode child in e.Node.Nodes) { child.Checked = e.Node.Checked; }
            }
            finally
            {
                checking = false;
            }
        }

        private void OnDelete(object s, System.EventArgs e)
        {
            List<string> picks = new List<string>();
            List<string> names = new List<string>();
            CollectChecked(tree.Nodes, picks, names);
            if (picks.Count == 0)
            {
                MessageBox.Show("请先勾选要删除的文件/文件夹。", "删除管理");
                return;
            }
            // The confirmation lists at most 8 names; for example, 11 picks show the first 8
            // followed by a line with "…".
            string preview = Net35.Join("\n", names.ToArray(), 0, Math.Min(8, names.Count));
            if (names.Count > 8) { preview += "\n…"; }
            if (MessageBox.Show("确认删除以下 " + picks.Count + " 项？\n\n" + preview
                + "\n\n勾选顶层任务目录将删除整个目录（含所有子项）。"
                + "删除后所有客户端将自动跟随删除，无法恢复。",
                "删除管理", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) { return; }
            int done = 0;
            foreach (string p in picks)
            {
                try
                {
                    // The marker is stripped to get the path, and the same marker decides whether
                    // the engine deletes a folder or a file.
                    engine.DeleteEntry(p.Substring(2), p.StartsWith("D:"));
                    done++;
                }
                catch (Exception ex) { Logger.Error("删除失败: " + p, ex); }
            }
            MessageBox.Show("已删除 " + done + " 项，客户端将自动同步删除。", "删除管理");
            // Reloading shows the state after deletion and clears all checks.
            LoadRoot();
        }

        // 收集勾选节点（跳过已有勾选祖先的子项，避免重复删除）
        private void CollectChecked(TreeNodeCollection nodes, List<string> rels, List<string> names)
        {
            // Walks every loaded level, including nodes under a checked folder, because the
            // ancestor test below decides which of them to keep.
            foreach (TreeNode n in nodes)
            {
                if (n.Checked)
                {
                    bool ancestorChecked = false;
                    // A node is skipped when any ancestor is checked. For example, checking both
                    // docs and docs\a.txt yields only docs, because deleting the folder already
                    // removes the file.
                    for (TreeNode p = n.Parent; p != null; p = p.Parent)
                    {
                        if (p.Checked) { ancestorChecked = true; break; }
                    }
                    if (!ancestorChecked && n.Tag != null)
                    {
                        string rel = n.Tag.ToString();
                        rels.Add(rel);
                        string nm = n.Text;
                        // The folder or file symbol is one surrogate pair, two UTF-16 chars, so
                        // Substring(2) leaves a leading space that Trim then removes.
                        if (nm.Length > 2) { nm = nm.Substring(2); } // 去掉 📁/📄 前缀
                        names.Add(nm.Trim());
                    }
                }
                CollectChecked(n.Nodes, rels, names);
            }
        }
    }
}
