/*
 * Drives a backup client window through five steps: enter the server address and key, connect to
 * fetch the remote directory list, map checked directories to local folders as SyncTask entries,
 * and run a SyncEngine over them. The constructor first builds a stepped layout at fixed
 * coordinates, then a Load handler reparents the same controls into a compact docked layout and
 * moves most actions into right-click menus. Three pieces of state govern what the controls allow:
 * `connected` (set after a successful directory fetch), `engine` (non-null while syncing) and
 * `items` (the task list shown in `taskList`). Network calls run on thread-pool threads, and every
 * result or engine callback returns to the UI thread through BeginInvoke before it touches a
 * control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using ShortcutToolkit.Services;
using ShortcutToolkit.Tools;

namespace ShortcutToolkit.Tools.BackupTool
{
    public class ClientForm : Form
    {
        /// <summary>
        /// Caption used for this form's message boxes.
        /// </summary>
        private const string Product = "备份工具";
        private const string RootLabel = "★ 全部目录"; // 勾选项 0，对应服务器整个存储目录
        /// <summary>
        /// Re-entrancy flag for `remoteDirs`. It is raised while code calls SetItemChecked, so the
        /// ItemCheck events those calls raise return at once instead of re-running the
        /// root/subdirectory exclusion.
        /// </summary>
        private bool checkGuard;
        /// <summary>
        /// The task list that is saved, loaded and handed to the engine. `taskList` shows the same
        /// entries in the same order, so `taskList.SelectedIndex` is used directly as an index into
        /// this list; RefreshTasks rebuilds the display after every change to keep the two aligned.
        /// </summary>
        private List<SyncTask> items = new List<SyncTask>();
        TextBox ip, port, secret, interval;
        CheckedListBox remoteDirs;
        ListBox taskList;
        Button connectBtn, addTaskBtn, toggle, pushBtn;
        CheckBox startup, deleteSync;
        NumericUpDown concurrency;
        Label summary, status;
        ProgressBar bar;
        /// <summary>
        /// Non-null only between DoStartSync and Stop. Handlers test `engine == null` to decide
        /// whether tasks and directory checks may still be edited.
        /// </summary>
        SyncEngine engine;
        TextBox localPathBase;
        NotifyIcon trayIcon;
        /// <summary>
        /// Becomes true only after FetchRemoteDirs returns without throwing. Stop does not reset
        /// it, so a stopped client stays connected and can add tasks at once.
        /// </summary>
        bool connected;
        /// <summary>
        /// One chip per entry of `stepTexts`; index i of `stepChips`, `stepTexts` and `stepTargets`
        /// always refers to the same step.
        /// </summary>
        Label[] stepChips;
        Control[] stepTargets;
        /// <summary>
        /// Drives BlinkTick, which alternates `blinkTarget` between a highlight colour and the
        /// colour NaturalColor gives it.
        /// </summary>
        System.Windows.Forms.Timer blinkTimer;
        Control blinkTarget;
        /// <summary>
        /// Background colour of the blink target when it was chosen; NaturalColor falls back to it
        /// for controls it has no rule for.
        /// </summary>
        Color blinkOrig;
        bool blinkOn;
        Color connectBtnBase;    // 连接按钮在连接前的底色（恢复用）
        Label adLabel;
        /// <summary>
        /// Character offset of the scrolling ad text. Negative values are a pause that shows the
        /// whole text; see AdTick.
        /// </summary>
        int adPos = 0;
        System.Windows.Forms.Timer adTimer;
        List<ContactInfo> onlineContacts;   // 在线配置下发的联系人
        Label policyInfo;        // 同步权限说明
        // 顶部步骤条文字
        readonly string[] stepTexts = new string[] {
            "① 填IP/密钥", "② 连接服务器", "③ 选目录+本地路径", "④ 添加同步任务", "⑤ 启动同步" };

            // 在线广告文字（优先使用云端配置）
            private string adText = OnlineService.DefaultAdText;
            /// <summary>
            /// Opened when the ad label is clicked, if not blank. SetAdText only replaces the text
            /// or link with non-blank values.
            /// </summary>
            private string adLink = OnlineService.DefaultAdLink;

        /// <summary>
        /// `showAds` decides only whether ClientAdsController attaches after the compact layout is
        /// built. Everything else is wired the same either way, and the online notice load starts
        /// at the end of construction.
        /// </summary>
        public ClientForm(bool showAds)
        {
            // The title carries the assembly version. The header label copies this text and
            // follows later changes through the TextChanged handler below.
            Text = "备份工具 V" + GetType().Assembly.GetName().Version + " · 客户端 官网: www.dalmedor.com";
            ClientSize = new System.Drawing.Size(760, 520);
            MinimumSize = new System.Drawing.Size(776, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Net35.UIFont(9f);
            // Subscribed before the layout-rebuilding Load handler further down, so the form is
            // fitted to the screen before the controls are rearranged; Load handlers run in
            // subscription order.
            Load += (s, e) => Net35.FitFormToScreen(this);
            BackColor = Color.FromArgb(245, 249, 252);
            Icon = Util.LoadAppIcon();
            Panel head = new Panel(); head.BackColor = Color.FromArgb(37, 99, 235); head.SetBounds(0,0,780,48); head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(head);
            Label title = new Label(); title.Text = "备份工具 · 客户端"; title.Font = Net35.UIFont(14f, FontStyle.Bold); title.ForeColor = Color.White; title.AutoSize = true; title.Location = new Point(18, 8); head.Controls.Add(title);
            // The header label first gets its own text and auto-size, then is switched to a
            // fixed-width label that mirrors the form title.
            title.Text = this.Text;
            title.AutoSize = false;
            title.SetBounds(18, 8, 620, 32);
            title.Font = Net35.UIFont(12f, FontStyle.Bold);
            this.TextChanged += delegate { title.Text = this.Text; };
            // The ad strip starts hidden. Its label opens `adLink` on click and swallows any
            // failure to launch it.
            Panel adPanel = new Panel(); adPanel.SetBounds(235, 9, 408, 30); adPanel.BackColor = Color.White; adPanel.BorderStyle = BorderStyle.FixedSingle; head.Controls.Add(adPanel);
            adLabel = new Label(); adLabel.Text = adText; adLabel.SetBounds(2, 0, 402, 28); adLabel.TextAlign = ContentAlignment.MiddleCenter; adLabel.ForeColor = Color.FromArgb(37, 99, 235); adLabel.Font = Net35.UIFont(9f, FontStyle.Bold); adLabel.BackColor = Color.White; adLabel.Cursor = Cursors.Hand; adLabel.Click += delegate { try { if (!Net35.IsWhite(adLink)) Process.Start(adLink); } catch { } }; adPanel.Controls.Add(adLabel);
            // Each tick of `adTimer`, every 350 ms, calls AdTick to advance the marquee by one
            // character.
            adTimer = new System.Windows.Forms.Timer(); adTimer.Interval = 350; adTimer.Tick += AdTick; adPanel.Visible = false;
            Button aboutBtn = new Button(); aboutBtn.Text = "关于"; aboutBtn.FlatStyle = FlatStyle.Flat; aboutBtn.FlatAppearance.BorderColor = Color.FromArgb(59,130,246); aboutBtn.BackColor = Color.FromArgb(29,78,216); aboutBtn.ForeColor = Color.White; aboutBtn.Font = Net35.UIFont(8f); aboutBtn.SetBounds(655, 6, 55, 26); aboutBtn.Click += ShowAbout; head.Controls.Add(aboutBtn);
            // Minimizing hides the window, so this button is an explicit way out: it stops any
            // running sync, hides the tray icon so it does not remain in the notification area,
            // and ends the application.
            Button exitBtn = new Button(); exitBtn.Text = "退出"; exitBtn.FlatStyle = FlatStyle.Flat; exitBtn.FlatAppearance.BorderColor = Color.FromArgb(59,130,246); exitBtn.BackColor = Color.FromArgb(29,78,216); exitBtn.ForeColor = Color.White; exitBtn.Font = Net35.UIFont(8f); exitBtn.SetBounds(715, 6, 50, 26); exitBtn.Click += delegate { Stop(); trayIcon.Visible = false; Application.Exit(); }; head.Controls.Add(exitBtn);
            // 新手步骤指示条（随当前缺什么而变化）
            int y = 58;
            Panel guidePanel = new Panel();
            guidePanel.SetBounds(10, y, 775, 40);
            guidePanel.BackColor = Color.FromArgb(239, 246, 255);
            guidePanel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(guidePanel);
            Label guideTip = new Label();
            guideTip.Text = "按步骤来：";
            guideTip.AutoSize = true;
            guideTip.Location = new Point(8, 12);
            guideTip.ForeColor = Color.FromArgb(37, 99, 235);
            guideTip.Font = Net35.UIFont(9f, FontStyle.Bold);
            guidePanel.Controls.Add(guideTip);
            stepChips = new Label[5];
            // Horizontal cursor for the chips. Each chip is 100 px wide and each arrow adds 17 px.
            // Chip 0 sits at 78 and chip 1 at 195 (78+100+17); chip 4 lands at 546 and ends at
            // 646, left of the help button at 660.
            int sx = 78;
            for (int i = 0; i < 5; i++)
            {
                if (i > 0)
                {
                    Label arrow = new Label();
                    arrow.Text = "→";
                    arrow.AutoSize = true;
                    arrow.Location = new Point(sx, 12);
                    arrow.ForeColor = Color.FromArgb(148, 163, 184);
                    arrow.Font = Net35.UIFont(10f, FontStyle.Bold);
                    guidePanel.Controls.Add(arrow);
                    sx += 17;
                }
                Label chip = new Label();
                chip.Text = stepTexts[i];
                chip.SetBounds(sx, 8, 100, 24);
                chip.TextAlign = ContentAlignment.MiddleCenter;
                chip.Font = Net35.UIFont(8.5f);
                guidePanel.Controls.Add(chip);
                stepChips[i] = chip;
                sx += 100;
            }
            Button helpBtn = new Button();
            helpBtn.Text = "? 看不懂点我";
            helpBtn.SetBounds(660, 8, 105, 24);
            helpBtn.FlatStyle = FlatStyle.Flat;
            helpBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            helpBtn.ForeColor = Color.FromArgb(37, 99, 235);
            helpBtn.Font = Net35.UIFont(8f);
            helpBtn.Click += (s, e) => ShowGuideHelp();
            guidePanel.Controls.Add(helpBtn);
            // `y` is the running top edge for the stacked panels; each panel's height plus a 10 px
            // gap is added after it is placed.
            y += 48;
            // 步骤 1~2：服务器连接设置
            Panel connPanel = new Panel();
            connPanel.SetBounds(10, y, 775, 135);
            connPanel.BackColor = Color.White;
            connPanel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(connPanel);
            Label connTitle = new Label();
            connTitle.Text = "  第 ① 步：服务器连接设置";
            connTitle.SetBounds(8, 2, 200, 20);
            connTitle.ForeColor = Color.FromArgb(37, 99, 235);
            connTitle.Font = Net35.UIFont(9f, FontStyle.Bold);
            connPanel.Controls.Add(connTitle);
            // Row cursor inside the connection panel; each row sits 35 px below the previous one.
            int cy = 28;
            Label lblIp = new Label();
            lblIp.Text = "服务器IP：";
            lblIp.AutoSize = true;
            lblIp.Location = new Point(15, cy + 4);
            lblIp.ForeColor = Color.FromArgb(51, 65, 85);
            connPanel.Controls.Add(lblIp);
            ip = new TextBox();
            ip.SetBounds(95, cy, 120, 25);
            connPanel.Controls.Add(ip);
            Label lblPort = new Label();
            lblPort.Text = "端口：";
            lblPort.AutoSize = true;
            lblPort.Location = new Point(235, cy + 4);
            lblPort.ForeColor = Color.FromArgb(51, 65, 85);
            connPanel.Controls.Add(lblPort);
            port = new TextBox();
            port.SetBounds(285, cy, 55, 25);
            connPanel.Controls.Add(port);
            Label lblSecret = new Label();
            lblSecret.Text = "密钥：";
            lblSecret.AutoSize = true;
            lblSecret.Location = new Point(360, cy + 4);
            lblSecret.ForeColor = Color.FromArgb(51, 65, 85);
            connPanel.Controls.Add(lblSecret);
            secret = new TextBox();
            secret.SetBounds(440, cy, 150, 25);
            secret.UseSystemPasswordChar = true;
            connPanel.Controls.Add(secret);
            Button eye = new Button();
            eye.Text = "👁";
            eye.SetBounds(594, cy - 1, 30, 25);
            eye.FlatStyle = FlatStyle.Flat;
            eye.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            eye.Font = Net35.UIFont(9f);
            // Toggles masking of the key box and swaps the button glyph to show the current state.
            eye.Click += (s, e) => { secret.UseSystemPasswordChar = !secret.UseSystemPasswordChar; ((Button)s).Text = secret.UseSystemPasswordChar ? "👁" : "🔒"; };
            connPanel.Controls.Add(eye);
            connectBtn = new Button();
            connectBtn.Text = "连接";
            connectBtn.SetBounds(640, cy - 1, 125, 30);
            connectBtn.FlatStyle = FlatStyle.Flat;
            connectBtn.BackColor = Color.FromArgb(37, 99, 235);
            connectBtn.ForeColor = Color.White;
            connectBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            connectBtn.Click += new System.EventHandler(ConnectToServer);
            connPanel.Controls.Add(connectBtn);
            // Captured after the blue background is set, so NaturalColor can restore this colour
            // when the button stops blinking before a connection exists.
            connectBtnBase = connectBtn.BackColor;
            cy += 35;
            Label lblInt = new Label();
            lblInt.Text = "同步间隔：";
            lblInt.AutoSize = true;
            lblInt.Location = new Point(15, cy + 4);
            lblInt.ForeColor = Color.FromArgb(51, 65, 85);
            connPanel.Controls.Add(lblInt);
            interval = new TextBox();
            interval.SetBounds(82, cy, 46, 25);
            connPanel.Controls.Add(interval);
            Label lblSec = new Label();
            lblSec.Text = "秒";
            lblSec.AutoSize = true;
            lblSec.Location = new Point(132, cy + 4);
            lblSec.ForeColor = Color.FromArgb(100, 116, 139);
            connPanel.Controls.Add(lblSec);
            startup = new CheckBox();
            startup.Text = "开机自启";
            startup.SetBounds(158, cy + 2, 88, 24);
            connPanel.Controls.Add(startup);
            deleteSync = new CheckBox();
            deleteSync.Text = "回传删除";
            deleteSync.SetBounds(250, cy + 2, 88, 24);
            // Default only; the saved configuration overwrites it after loading.
            deleteSync.Checked = false;
            connPanel.Controls.Add(deleteSync);
            ToolTip dtip = new ToolTip();
            // The tooltip spells out the delete-propagation rules of the engine. This form only
            // passes the checkbox state to SyncEngine and Config.
            dtip.SetToolTip(deleteSync, "【高危选项，确认理解后再勾选】\n勾选：手动上传时，也会把已确认的本地删除回传给服务端（并广播其他客户端）。\n不勾选：本机删除的文件下个周期会被重新下载回来（防误删）。\n无论是否勾选：服务端被删除的文件（含在服务端手动删除）都会广播所有客户端自动跟随删除。\n\n安全规则：只有当本机「曾经真正拥有过」某文件、现在消失，才会判定为你删除；\n下载失败、被占用、命中排除规则、本地目录不可用都不会被当成删除。");
            Label lblConc = new Label();
            lblConc.Text = "并发：";
            lblConc.AutoSize = true;
            lblConc.Location = new Point(345, cy + 4);
            lblConc.ForeColor = Color.FromArgb(51, 65, 85);
            connPanel.Controls.Add(lblConc);
            concurrency = new NumericUpDown();
            concurrency.SetBounds(390, cy, 46, 25);
            concurrency.Minimum = 1;
            concurrency.Maximum = 10;
            // Values are limited to 1–10. A saved concurrency outside that range makes the later
            // assignment from the configuration throw, because NumericUpDown rejects values
            // outside Minimum and Maximum.
            concurrency.Value = 3;
            connPanel.Controls.Add(concurrency);
            // BtnOf adds the button to the form. The Controls.Add into `connPanel` below then
            // moves it, since a control has only one parent.
            Button logBtn = BtnOf("查看日志", 663, cy - 1, 100, (s, e) =>
            {
                try
                {
                    // The day's log file sits next to the executable and is named after the
                    // current date in year-month-day form, the same name OpenClientLog builds.
                    string lf = Net35.Combine(Application.StartupPath, "backup_" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                    if (System.IO.File.Exists(lf)) Process.Start(lf);
                    else MessageBox.Show("今天还没有日志。", Product);
                }
                catch { }
            });
            logBtn.FlatStyle = FlatStyle.Flat;
            logBtn.BackColor = Color.FromArgb(100, 116, 139);
            logBtn.ForeColor = Color.White;
            logBtn.FlatAppearance.BorderColor = Color.FromArgb(100, 116, 139);
            connPanel.Controls.Add(logBtn);
            cy += 35;
            toggle = new Button();
            toggle.Text = "⑤ 启动同步";
            toggle.SetBounds(15, cy, 190, 34);
            toggle.FlatStyle = FlatStyle.Flat;
            toggle.BackColor = Color.FromArgb(22, 163, 74);
            toggle.ForeColor = Color.White;
            toggle.Font = Net35.UIFont(10f, FontStyle.Bold);
            toggle.FlatAppearance.BorderColor = Color.FromArgb(22, 163, 74);
            toggle.Click += new System.EventHandler(Toggle);
            connPanel.Controls.Add(toggle);
            pushBtn = new Button();
            pushBtn.Text = "↑ 同步到服务端";
            pushBtn.SetBounds(215, cy, 190, 34);
            pushBtn.FlatStyle = FlatStyle.Flat;
            pushBtn.BackColor = Color.FromArgb(217, 119, 6);
            pushBtn.ForeColor = Color.White;
            pushBtn.Font = Net35.UIFont(9.5f, FontStyle.Bold);
            pushBtn.FlatAppearance.BorderColor = Color.FromArgb(217, 119, 6);
            pushBtn.Click += new System.EventHandler(PushToServer);
            connPanel.Controls.Add(pushBtn);
            ToolTip ptip = new ToolTip();
            // The upload button only queues a one-off upload through the engine; see PushToServer.
            ptip.SetToolTip(pushBtn, "手动上传本地新增、修改到服务端（仅本次）。\n需服务端勾选「允许客户端手动上传」。平时只接收服务端更新。");
            Label actHint = new Label();
            actHint.Text = "启动后：文件有变化就自动同步，可最小化到托盘";
            actHint.AutoSize = true;
            actHint.Location = new Point(418, cy + 10);
            actHint.ForeColor = Color.FromArgb(148, 163, 184);
            actHint.Font = Net35.UIFont(8.5f);
            connPanel.Controls.Add(actHint);
            y += 145;
            // 步骤 3：选择服务器上的哪些目录 + 本地基础路径
            Panel dirPanel = new Panel();
            dirPanel.SetBounds(10, y, 775, 175);
            dirPanel.BackColor = Color.White;
            dirPanel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(dirPanel);
            Label dirTitle = new Label();
            dirTitle.Text = "  第 ③ 步：服务器目录（勾选要同步的目录，勾 ★整个存储目录 = 全部）";
            dirTitle.SetBounds(8, 2, 700, 20);
            dirTitle.ForeColor = Color.FromArgb(37, 99, 235);
            dirTitle.Font = Net35.UIFont(9f, FontStyle.Bold);
            dirPanel.Controls.Add(dirTitle);
                // Stays disabled until a connection fills it with directories.
                remoteDirs = new CheckedListBox();
            remoteDirs.SetBounds(10, 26, 545, 110);
            remoteDirs.BackColor = Color.FromArgb(248, 250, 252);
            remoteDirs.BorderStyle = BorderStyle.FixedSingle;
            remoteDirs.Enabled = false;
            dirPanel.Controls.Add(remoteDirs);
            // Keeps the root entry (index 0) exclusive. Checking it clears every other entry, and
            // checking any other entry clears it; unchecking never cascades. ItemCheck fires
            // before the new state is applied, and `checkGuard` stops the nested SetItemChecked
            // calls from re-entering. Example: with the root checked, checking "docs" unchecks the
            // root; checking the root again unchecks "docs".
            remoteDirs.ItemCheck += (s, ev) =>
            {
                if (checkGuard) return;
                checkGuard = true;
                if (ev.Index == 0)
                {
                    if (ev.NewValue == CheckState.Checked)
                        for (int ri = 1; ri < remoteDirs.Items.Count; ri++) remoteDirs.SetItemChecked(ri, false);
                }
                else if (ev.NewValue == CheckState.Checked)
                    remoteDirs.SetItemChecked(0, false);
                checkGuard = false;
            };
            addTaskBtn = new Button();
            addTaskBtn.Text = "＋ 添加同步任务";
            addTaskBtn.SetBounds(568, 26, 195, 38);
            addTaskBtn.FlatStyle = FlatStyle.Flat;
            addTaskBtn.BackColor = Color.FromArgb(37, 99, 235);
            addTaskBtn.ForeColor = Color.White;
            addTaskBtn.Font = Net35.UIFont(9.5f, FontStyle.Bold);
            addTaskBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            addTaskBtn.Click += new System.EventHandler(AddTaskFromRemote);
            // Enabled by a successful connection and again by Stop while connected.
            addTaskBtn.Enabled = false;
            dirPanel.Controls.Add(addTaskBtn);
            Button allBtn = new Button();
            allBtn.Text = "全选 / 取消全选";
            allBtn.SetBounds(568, 72, 195, 30);
            allBtn.FlatStyle = FlatStyle.Flat;
            allBtn.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            allBtn.Click += new System.EventHandler(ToggleSelectAll);
            dirPanel.Controls.Add(allBtn);
            Label localPathLbl = new Label();
            localPathLbl.Text = "本地基础路径：";
            localPathLbl.SetBounds(10, 143, 100, 22);
            localPathLbl.ForeColor = Color.FromArgb(71, 85, 105);
            dirPanel.Controls.Add(localPathLbl);
            localPathBase = new TextBox();
            localPathBase.SetBounds(115, 141, 545, 25);
            localPathBase.Text = "";
            dirPanel.Controls.Add(localPathBase);
            Button browseDirBtn = new Button();
            browseDirBtn.Text = "浏览...";
            browseDirBtn.SetBounds(668, 141, 95, 25);
            browseDirBtn.FlatStyle = FlatStyle.Flat;
            browseDirBtn.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            // The chosen folder only fills the base-path box. Tasks are created from it later by
            // AddTaskFromRemote or TryAutoAddTasks.
            browseDirBtn.Click += delegate { using (FolderBrowserDialog f = new FolderBrowserDialog()) { if (f.ShowDialog() == DialogResult.OK) localPathBase.Text = f.SelectedPath; } };
            dirPanel.Controls.Add(browseDirBtn);
            y += 185;
            // 步骤 4：同步任务列表
            Panel taskPanel = new Panel();
            taskPanel.SetBounds(10, y, 775, 195);
            taskPanel.BackColor = Color.White;
            taskPanel.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(taskPanel);
            Label taskTitle = new Label();
            taskTitle.Text = "  第 ④ 步：同步任务列表（本地 ↔ 远程）";
            taskTitle.SetBounds(8, 2, 400, 20);
            taskTitle.ForeColor = Color.FromArgb(37, 99, 235);
            taskTitle.Font = Net35.UIFont(9f, FontStyle.Bold);
            taskPanel.Controls.Add(taskTitle);
            taskList = new ListBox();
            taskList.SetBounds(10, 26, 620, 138);
            taskList.BackColor = Color.FromArgb(248, 250, 252);
            taskList.BorderStyle = BorderStyle.FixedSingle;
            taskList.HorizontalScrollbar = true;
            taskPanel.Controls.Add(taskList);
            Button rmBtn = new Button();
            rmBtn.Text = "✕ 移除选中任务";
            rmBtn.SetBounds(640, 26, 125, 35);
            rmBtn.FlatStyle = FlatStyle.Flat;
            rmBtn.FlatAppearance.BorderColor = Color.FromArgb(220, 38, 38);
            rmBtn.ForeColor = Color.FromArgb(220, 38, 38);
            rmBtn.Click += new System.EventHandler(Remove);
            taskPanel.Controls.Add(rmBtn);
            Button clrBtn = new Button();
            clrBtn.Text = "清空所有任务";
            clrBtn.SetBounds(640, 68, 125, 30);
            clrBtn.FlatStyle = FlatStyle.Flat;
            clrBtn.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            // Clears the tasks and rebuilds the display so `taskList` and `items` stay aligned.
            clrBtn.Click += delegate { items.Clear(); RefreshTasks(); };
            taskPanel.Controls.Add(clrBtn);
            Label taskHint = new Label();
            taskHint.Text = "双击任务可打开本地目录  |  提示：填写上方「本地基础路径」后，可直接批量添加";
            taskHint.SetBounds(10, 170, 600, 20);
            taskHint.ForeColor = Color.FromArgb(148, 163, 184);
            taskHint.Font = Net35.UIFont(8f);
            taskPanel.Controls.Add(taskHint);
            // Opens the selected task's local folder by indexing `items` with the list selection.
            // Launch errors are ignored.
            taskList.DoubleClick += delegate { if (taskList.SelectedIndex >= 0) try { Process.Start(items[taskList.SelectedIndex].LocalPath); } catch { } };
            y += 205;
            // 步骤 5：进度条 + 状态
            bar = new ProgressBar();
            bar.SetBounds(15, y, 765, 16);
            bar.Style = ProgressBarStyle.Continuous;
            Controls.Add(bar);
            y += 22;
            summary = new Label();
            summary.Text = "就绪 - 请先连接服务器";
            summary.SetBounds(15, y, 765, 20);
            summary.ForeColor = Color.FromArgb(37, 99, 235);
            Controls.Add(summary);
            // `status` and `summary` refer to the same label, so status messages and progress text
            // overwrite each other.
            status = summary;
            trayIcon = new NotifyIcon();
            trayIcon.Icon = Icon;
            // Hides and disposes the tray icon when the form closes so it does not stay in the
            // notification area.
            FormClosed += delegate { trayIcon.Visible = false; trayIcon.Dispose(); };
            trayIcon.Text = "prirerix · 备份工具（客户端）";
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("显示主窗口", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            trayMenu.Items.Add("退出", null, delegate { trayIcon.Visible = false; Stop(); Application.Exit(); });
            trayIcon.ContextMenuStrip = trayMenu;
            // Minimizing hides the window and leaves only the tray icon. Double-clicking the icon
            // or choosing the first menu item restores it.
            Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };
            // Closing the window stops any running engine before the form goes away.
            FormClosing += delegate { Stop(); };
            // 加载配置
            string svrIp, svrSecret;
            int svrPort, svrInt;
            bool startupFlag, deleteFlag;
            int svrConc;
            // LoadClient supplies every setting and replaces `items` with the saved task list. The
            // controls are then filled from these values.
            Config.LoadClient(out svrIp, out svrPort, out svrSecret, out svrInt, out startupFlag, out deleteFlag, out svrConc, out items);
            ip.Text = svrIp;
            port.Text = svrPort.ToString();
            secret.Text = svrSecret;
            interval.Text = svrInt.ToString();
            // Autostart shows as on if the saved config says so or if the "CalvotoBackupClient"
            // entry is already registered.
            startup.Checked = startupFlag || Startup.Enabled("CalvotoBackupClient");
            deleteSync.Checked = deleteFlag;
            // Assigning a value outside 1–10 here throws; see the range set above.
            concurrency.Value = svrConc;
            RefreshTasks();
            // 记录步骤目标控件，用于闪烁高亮
            stepTargets = new Control[] { ip, connectBtn, localPathBase, addTaskBtn, toggle };
            // Typing a base path can complete step ③, so the guide is re-evaluated on every edit.
            localPathBase.TextChanged += delegate { UpdateGuide(); };
            blinkTimer = new System.Windows.Forms.Timer();
            blinkTimer.Interval = 600;
            blinkTimer.Tick += BlinkTick;
            // Paints the chips once for the loaded configuration, e.g. step ④ already ticked when
            // saved tasks exist.
            UpdateGuide();
            // Runs after the screen-fitting Load handler. It removes every top-level control and
            // reparents the same instances into a single docked `root` panel, so fields such as
            // `ip`, `toggle` and `taskList` keep their handlers and state across the change.
            Load += delegate
            {
                // 改为紧凑布局：上方连接栏，左侧服务器目录，右侧任务列表，操作放进右键菜单
                Controls.Clear();
                Panel root = new Panel();
                root.Dock = DockStyle.Fill;
                // With `stepChips` null, every later UpdateGuide returns at its first line, so
                // chips and blinking stop updating. SetBlink(null) first restores the currently
                // highlighted control to its natural colour.
                stepChips = null;
                SetBlink(null);
                connPanel.Dock = DockStyle.Top;
                connPanel.Height = 80;
                connTitle.Visible = false;
                lblIp.Location = new Point(10, 15);
                ip.SetBounds(80, 10, 100, 25);
                lblPort.Location = new Point(190, 15);
                port.SetBounds(230, 10, 45, 25);
                lblSecret.Location = new Point(285, 15);
                secret.SetBounds(330, 10, 110, 25);
                eye.SetBounds(444, 9, 28, 27);
                connectBtn.Text = "连接";
                connectBtn.SetBounds(482, 8, 80, 30);
                addTaskBtn.Visible = false;
                lblInt.Location = new Point(10, 51);
                interval.SetBounds(80, 46, 46, 25);
                lblSec.Location = new Point(130, 51);
                startup.SetBounds(158, 46, 88, 24);
                deleteSync.SetBounds(250, 46, 88, 24);
                lblConc.Location = new Point(345, 51);
                concurrency.SetBounds(390, 46, 46, 25);
                logBtn.Visible = false;
                localPathLbl.Visible = localPathBase.Visible = browseDirBtn.Visible = false;
                Panel body = new Panel();
                body.Dock = DockStyle.Fill;
                body.Padding = new Padding(8);
                // Only `remoteDirs` and `dirTitle` are put back into this panel. The title is
                // added after the Fill list, and WinForms docks later-added controls first, so the
                // title takes the top strip before the list fills the rest.
                dirPanel.Controls.Clear();
                dirPanel.Dock = DockStyle.Left;
                dirPanel.Width = 200;
                dirTitle.Text = "服务器目录 · 右键操作";
                dirTitle.Dock = DockStyle.Top;
                dirTitle.Height = 28;
                allBtn.Dock = DockStyle.Bottom;
                allBtn.Height = 32;
                remoteDirs.Dock = DockStyle.Fill;
                remoteDirs.HorizontalScrollbar = true;
                dirPanel.Controls.Add(remoteDirs);
                dirPanel.Controls.Add(dirTitle);
                toggle.Text = "启动";
                toggle.Width = 70;
                toggle.Height = 30;
                pushBtn.Width = 100;
                pushBtn.Height = 30;
                toggle.Margin = pushBtn.Margin = new Padding(0, 0, 10, 0);
                pushBtn.Text = "上传";
                helpBtn.Text = "操作说明";
                helpBtn.Height = 32;
                helpBtn.Width = 125;
                helpBtn.Margin = new Padding(0);
                // Adding these buttons to `connPanel` moves them out of their previous parents;
                // their bounds are then set for the compact connection bar.
                connPanel.Controls.Add(toggle);
                toggle.SetBounds(572, 8, 70, 30);
                connPanel.Controls.Add(pushBtn);
                pushBtn.SetBounds(652, 8, 90, 30);
                connPanel.Controls.Add(helpBtn);
                helpBtn.SetBounds(617, 44, 125, 32);
                actHint.Visible = false;
                // Created hidden, so SetPolicy has a label to write the push permission text into
                // only from this point on.
                policyInfo = new Label();
                policyInfo.Visible = false;
                // Only `taskList` and `taskTitle` are put back, the title last so it docks above
                // the Fill list.
                taskPanel.Controls.Clear();
                taskPanel.Dock = DockStyle.Fill;
                taskTitle.Text = "同步任务 · 右键操作";
                taskTitle.Dock = DockStyle.Top;
                taskTitle.Height = 28;
                taskHint.Dock = DockStyle.Bottom;
                taskHint.Height = 24;
                taskHint.Text = "双击任务可打开本地目录；新增任务请切换到“连接与目录”。";
                FlowLayoutPanel taskBtns = new FlowLayoutPanel();
                taskBtns.Dock = DockStyle.Bottom;
                taskBtns.Height = 38;
                taskBtns.Padding = new Padding(8, 4, 0, 0);
                rmBtn.Height = clrBtn.Height = 30;
                taskBtns.Controls.Add(rmBtn);
                taskBtns.Controls.Add(clrBtn);
                taskList.Dock = DockStyle.Fill;
                taskPanel.Controls.Add(taskList);
                taskPanel.Controls.Add(taskTitle);
                // 服务器目录右键菜单
                ContextMenuStrip dirMenu = new ContextMenuStrip();
                // The directory menu's items act only when connected and stopped; Opening
                // re-evaluates that each time the menu appears.
                ToolStripItem addMenu = dirMenu.Items.Add("添加任务…", null, new System.EventHandler(AddTaskFromRemote));
                dirMenu.Items.Add(new ToolStripSeparator());
                ToolStripItem selectAllMenu = dirMenu.Items.Add("全选目录", null, delegate
                {
                    // Checking only the root entry is enough for "select all": the root stands for
                    // the whole storage, and the ItemCheck handler clears every other entry.
                    if (connected && engine == null && remoteDirs.Items.Count > 0) remoteDirs.SetItemChecked(0, true);
                });
                ToolStripItem selectNoneMenu = dirMenu.Items.Add("取消全选", null, delegate
                {
                    if (engine == null)
                        for (int di = 0; di < remoteDirs.Items.Count; di++) remoteDirs.SetItemChecked(di, false);
                });
                dirMenu.Opening += delegate
                {
                    addMenu.Enabled = connected && engine == null;
                    selectAllMenu.Enabled = selectNoneMenu.Enabled = connected && engine == null;
                };
                remoteDirs.ContextMenuStrip = dirMenu;
                // A right-click selects and checks the entry under the cursor, so "add task" in
                // the menu that follows acts on it. Checking a subdirectory this way unchecks the
                // root through the ItemCheck handler. IndexFromPoint returns a negative value over
                // empty space, which is ignored.
                remoteDirs.MouseDown += (ds, de) =>
                {
                    if (de.Button == MouseButtons.Right && engine == null)
                    {
                        int idx = remoteDirs.IndexFromPoint(de.Location);
                        if (idx >= 0)
                        {
                            remoteDirs.SelectedIndex = idx;
                            if (!remoteDirs.GetItemChecked(idx)) remoteDirs.SetItemChecked(idx, true);
                        }
                    }
                };
                // 任务列表右键菜单
                ContextMenuStrip taskMenu = new ContextMenuStrip();
                ToolStripItem openMenu = taskMenu.Items.Add("打开本地目录", null, delegate
                {
                    if (taskList.SelectedIndex >= 0) try { Process.Start(items[taskList.SelectedIndex].LocalPath); } catch { }
                });
                ToolStripItem removeMenu = taskMenu.Items.Add("移除任务", null, new System.EventHandler(Remove));
                // Asks for confirmation and only clears the list; no local or server files are
                // touched.
                ToolStripItem clearMenu = taskMenu.Items.Add("清空任务…", null, delegate
                {
                    if (engine == null && MessageBox.Show(this, "清空同步任务列表？不会删除本地或服务端文件。", Product, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        items.Clear();
                        RefreshTasks();
                    }
                });
                taskMenu.Items.Add(new ToolStripSeparator());
                taskMenu.Items.Add("查看日志", null, delegate { OpenClientLog(); });
                taskMenu.Opening += delegate
                {
                    openMenu.Enabled = taskList.SelectedIndex >= 0;
                    removeMenu.Enabled = engine == null && taskList.SelectedIndex >= 0;
                    clearMenu.Enabled = engine == null && items.Count > 0;
                };
                taskList.ContextMenuStrip = taskMenu;
                // Moves the selection to the row under a right-click. Over empty space
                // IndexFromPoint returns -1, which clears the selection, so the Opening handler
                // disables the open and remove items.
                taskList.MouseDown += (ts, te) =>
                {
                    if (te.Button == MouseButtons.Right) taskList.SelectedIndex = taskList.IndexFromPoint(te.Location);
                };
                // `taskPanel` (Fill) is added before `dirPanel` (Left), so the directory panel
                // takes its 200 px strip first and the task panel fills what remains.
                body.Controls.Add(taskPanel);
                body.Controls.Add(dirPanel);
                summary.Dock = DockStyle.Bottom;
                summary.Height = 28;
                summary.Padding = new Padding(12, 2, 12, 0);
                bar.Dock = DockStyle.Bottom;
                bar.Height = 8;
                head.Dock = DockStyle.Top;
                head.Height = 36;
                title.Top = 4;
                // Keeps the header buttons anchored to the right edge. For a header 760 px wide:
                // title width 600, About at 625, Exit at 690. The title never shrinks below 160
                // px.
                head.SizeChanged += delegate
                {
                    title.Width = Math.Max(160, head.Width - 160);
                    aboutBtn.Left = head.Width - 135;
                    exitBtn.Left = head.Width - 70;
                };
                // Added in reverse docking order: `head` docks first at the top, then `connPanel`
                // below it, then `summary` at the bottom with `bar` above it, and `body` fills the
                // middle.
                root.Controls.Add(body);
                root.Controls.Add(bar);
                root.Controls.Add(summary);
                root.Controls.Add(connPanel);
                root.Controls.Add(head);
                // The two context menus are not owned by a container, so they are disposed
                // explicitly when the form closes.
                FormClosed += delegate { dirMenu.Dispose(); taskMenu.Dispose(); };
                Controls.Add(root);
                // Ads are attached only after the compact layout exists, and only when the
                // constructor was asked to show them.
                if (showAds) ShortcutToolkit.Services.ClientAdsController.Attach(this, "official.sync-backup", Product, 6, true, "客户端");
            };
            // 后台加载在线公告/联系人
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { InitOnline(); });
        }

        // ---------- 新手步骤指引（随当前缺什么而变化） ----------
        void UpdateGuide()
        {
            if (stepChips == null) return;
            bool[] ok = new bool[5];
            // Step ① needs a non-blank IP and a key of at least 8 characters, the same minimum
            // Toggle enforces before starting.
            ok[0] = !Net35.IsWhite(ip.Text) && !Net35.IsWhite(secret.Text) && secret.Text.Length >= 8;
            ok[1] = connected;
            ok[2] = connected && !Net35.IsWhite(localPathBase.Text);
            ok[3] = items.Count > 0;
            ok[4] = engine != null;
            // 找出第一个没做完的步骤索引（-1 表示全部完成）
            int next = -1;
            // `next` stays -1 when every step is done; SetBlink(null) below then leaves no control
            // blinking.
            for (int i = 0; i < 5; i++) { if (!ok[i]) { next = i; break; } }
            for (int i = 0; i < 5; i++)
            {
                Label chip = stepChips[i];
                if (chip == null) continue;
                if (ok[i])
                {
                    chip.Text = "✓ " + stepTexts[i];
                    chip.BackColor = Color.FromArgb(220, 252, 231);
                    chip.ForeColor = Color.FromArgb(22, 101, 52);
                    chip.Font = Net35.UIFont(8.5f);
                }
                else if (i == next)
                {
                    chip.Text = stepTexts[i];
                    chip.BackColor = Color.FromArgb(37, 99, 235);
                    chip.ForeColor = Color.White;
                    chip.Font = Net35.UIFont(8.5f, FontStyle.Bold);
                }
                else
                {
                    chip.Text = stepTexts[i];
                    chip.BackColor = Color.FromArgb(241, 245, 249);
                    chip.ForeColor = Color.FromArgb(148, 163, 184);
                    chip.Font = Net35.UIFont(8.5f);
                }
            }
            // 把当前待做的按钮挂到闪烁目标上
            SetBlink(next >= 0 && stepTargets != null ? stepTargets[next] : null);
        }

        /// <summary>
        /// Returns the colour a control should show when not highlighted. It is computed from the
        /// current state, not from the moment blinking began, because the state can change in
        /// between; for instance `connectBtn` turns green once connected. Controls without a rule
        /// fall back to `blinkOrig`.
        /// </summary>
        Color NaturalColor(Control c)
        {
            if (c == toggle)
                return engine == null ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38);
            if (c == connectBtn)
                return connected ? Color.FromArgb(22, 163, 74) : connectBtnBase;
            if (c == addTaskBtn) return Color.FromArgb(37, 99, 235);
            if (c == ip || c == localPathBase) return Color.White;
            return blinkOrig;
        }
        /// <summary>
        /// Returns the previous target to its natural colour before recording the new one.
        /// Otherwise a control left mid-blink would keep the yellow highlight. `blinkOn` starts
        /// false, so the first tick turns the new target yellow.
        /// </summary>
        void SetBlink(Control c)
        {
            if (blinkTarget != null)
            {
                try { blinkTarget.BackColor = NaturalColor(blinkTarget); }
                catch { }
                blinkTarget = null;
            }
            if (c == null) return;
            blinkTarget = c;
            blinkOrig = c.BackColor;
            blinkOn = false;
        }
        /// <summary>
        /// Alternates the target between yellow and its natural colour on each tick. Disposed
        /// targets are skipped, and colour-setting errors are swallowed so the timer keeps running.
        /// </summary>
        void BlinkTick(object sender, EventArgs e)
        {
            if (blinkTarget == null || blinkTarget.IsDisposed) return;
            try
            {
                blinkOn = !blinkOn;
                blinkTarget.BackColor = blinkOn
                    ? Color.FromArgb(254, 240, 138)
                    : NaturalColor(blinkTarget);
            }
            catch { }
        }

        /// <summary>
        /// Static help text for the stepped layout. It only opens a message box and changes no
        /// state.
        /// </summary>
        void ShowGuideHelp()
        {
            MessageBox.Show(this,
                "第一次用？照着顶部 ①→⑤ 走一遍就行：\n\n" +
                "① 填 IP/密钥：在下面「服务器连接设置」里填服务端的 IP、端口、密钥（跟服务端那边填的一样）。\n" +
                "② 连接服务器：点「连接服务器」，按钮变绿显示「已连接 ✓」就说明通了。\n" +
                "③ 选目录+本地路径：上面勾你想同步的服务器目录，再填「本地基础路径」（本机存放这些文件的文件夹，没有会自动建）。\n" +
                "④ 添加同步任务：点「＋ 添加同步任务」，任务会出现在下面的列表里。\n" +
                "⑤ 启动同步：点「启动同步」，之后文件有变化就自动同步，窗口可以最小化到托盘。\n\n" +
                "—— 关于方向（重点）——\n" +
                "· 服务端默认「单向更新」：只有服务端下发到客户端，客户端改不动服务端，安全。\n" +
                "· 客户端本地被改过的文件，下个周期会被服务端版本覆盖回来（本地那版会自动留一份 .backup_conflict 副本，不会丢）。\n" +
                "· 你确实要把本机的东西传上去：点「上传本地新增 / 修改」（一次性），前提是服务端勾了「允许客户端手动上传」。\n" +
                "· 服务端把「单向更新」取消勾选 = 完全双向，谁的修改时间新就覆盖谁。",
                "备份工具 · 使用指引", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------- 同步权限（连接时确定，上传按钮据此显示） ----------
        void SetPolicy(bool oneWay, bool allowPush)
        {
            // Called by the engine's policy callback, possibly from a worker thread, so it
            // re-posts itself to the UI thread before touching controls. Only `allowPush` affects
            // the explanatory text.
            if (InvokeRequired) { BeginInvoke(new Action<bool, bool>(SetPolicy), oneWay, allowPush); return; }
            if (pushBtn != null) pushBtn.Enabled = true;
            if (policyInfo != null)
            {
                policyInfo.Text = allowPush
                    ? "服务端已授权：平时接收更新，点击“上传本地新增 / 修改”可手动回传。"
                    : "当前仅接收服务端更新；需要回传时，请先在服务端勾选允许上传。";
            }
        }

        // ---------- 手动上传本地变更（需服务端开启允许客户端上传） ----------
        void PushToServer(object s, EventArgs e)
        {
            // Uploading goes through the running engine, so without one the user is told to start
            // sync first.
            if (engine == null)
            {
                MessageBox.Show(this, "请先点「启动」，再使用「上传」。\n上传需要服务端允许客户端手动上传。", Product,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Stops a second request while the previous one is still pending in the engine.
            if (engine.PushPending)
            {
                status.Text = "已经在处理上一次的「同步到服务端」了，请稍等";
                return;
            }
            // The engine only marks an upload as wanted; the scan, the server permission check and
            // the transfer happen on its own schedule, so this returns immediately.
            engine.RequestPushOnce();
            pushBtn.Enabled = false;
            status.Text = "上传请求已排队：将重新扫描本地并向服务端核对授权后上传。";
            // A one-shot UI timer re-enables the button after 6 seconds and disposes itself.
            // Because it is a WinForms timer, the tick runs on the UI thread.
            System.Windows.Forms.Timer re = new System.Windows.Forms.Timer();
            re.Interval = 6000;
            re.Tick += delegate { re.Stop(); re.Dispose(); if (pushBtn != null) pushBtn.Enabled = true; };
            re.Start();
        }

        /// <summary>
        /// Creates a label with a trailing colon, placed 4 px lower than `y` to line up with a 25
        /// px text box, and adds it to the form itself.
        /// </summary>
        Label LabelOf(string t, int x, int y)
        {
            Label l = new Label();
            l.Text = t + "：";
            l.AutoSize = true;
            l.Location = new Point(x, y + 4);
            l.ForeColor = Color.FromArgb(51, 65, 85);
            Controls.Add(l);
            return l;
        }
        TextBox TextOf(int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.SetBounds(x, y, w, 25);
            Controls.Add(t);
            return t;
        }
        /// <summary>
        /// Creates a flat 30 px-high button wired to `h` and adds it to the form. Callers may move
        /// it into a panel afterwards.
        /// </summary>
        Button BtnOf(string t, int x, int y, int w, EventHandler h)
        {
            Button b = new Button();
            b.Text = t;
            b.SetBounds(x, y, w, 30);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            b.Click += h;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Rebuilds the list from `items` in order, so list indexes match task indexes. Each
        /// SyncTask is shown through its ToString, since the ListBox has no DisplayMember.
        /// </summary>
        void RefreshTasks()
        {
            taskList.Items.Clear();
            foreach (var i in items) taskList.Items.Add(i);
            // 任务列表变化会影响进度，刷新指引
            UpdateGuide();
        }

        /// <summary>
        /// Fetches the remote directory list on a pool thread and, on success, fills `remoteDirs`
        /// on the UI thread. The root entry comes first and checked, followed by each server
        /// directory unchecked. After success the connect button stays disabled with a ✓ label;
        /// Stop is what re-enables it.
        /// </summary>
        void ConnectToServer(object s, EventArgs e)
        {
            if (connected) return; // 已连接就无需再点
            int p;
            // Ports outside 1–65535 or non-numeric text are rejected before any network call.
            if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535) { MessageBox.Show("请填写有效端口。", Product); return; }
            // A blank IP falls back to the loopback address and a blank key to a fixed built-in
            // value, and both are written back into the boxes.
            if (Net35.IsWhite(ip.Text)) ip.Text = "127.0.0.1";
            if (Net35.IsWhite(secret.Text)) secret.Text = "privenia.com";
            connectBtn.Enabled = false;
            connectBtn.Text = "连接中...";
            status.Text = "正在连接服务器...";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    List<string> dirs = SyncEngine.FetchRemoteDirs(ip.Text.Trim(), p, secret.Text);
                    BeginInvoke((System.Action)delegate
                    {
                        connected = true;
                        connectBtn.Text = "已连接 ✓";
                        connectBtn.BackColor = Color.FromArgb(22, 163, 74);
                        remoteDirs.Enabled = true;
                        remoteDirs.Items.Clear();
                        remoteDirs.Items.Add(RootLabel, true); // 默认整个存储目录
                        foreach (string dname in dirs) remoteDirs.Items.Add(dname, false);
                        addTaskBtn.Enabled = true;
                        status.Text = "已连接，共 " + dirs.Count + " 个目录；右键服务器目录添加任务";
                        int t;
                        // If the interval box is not a number, TryParse leaves 0, and anything
                        // below 1 is saved as 30 seconds. "abc" or "0" therefore saves 30, while
                        // "45" saves 45.
                        int.TryParse(interval.Text, out t);
                        Config.SaveClient(ip.Text.Trim(), p, secret.Text, t < 1 ? 30 : t, startup.Checked, deleteSync.Checked, (int)concurrency.Value, items);
                        UpdateGuide();
                    });
                }
                catch (Exception ex)
                {
                    // On failure the button is re-enabled and restored so the user can retry;
                    // `connected` stays false.
                    BeginInvoke((System.Action)delegate
                    {
                        connectBtn.Enabled = true;
                        connectBtn.Text = "连接";
                        status.Text = "连接失败：" + ex.Message;
                    });
                }
            });
        }

        /// <summary>
        /// If every entry is checked, all are cleared; otherwise only the root entry is checked and
        /// the rest cleared. `checkGuard` is raised for the whole operation, so the exclusion is
        /// applied here directly instead of through ItemCheck. Example: [root ✓, docs, photos] is
        /// not all checked, so it ends as root alone.
        /// </summary>
        void ToggleSelectAll(object s, EventArgs e)
        {
            if (remoteDirs.Items.Count == 0) return;
            bool allChecked = true;
            for (int i = 0; i < remoteDirs.Items.Count; i++) if (!remoteDirs.GetItemChecked(i)) { allChecked = false; break; }
            bool target = !allChecked;
            checkGuard = true;
            if (target)
            {
                remoteDirs.SetItemChecked(0, true);
                for (int i = 1; i < remoteDirs.Items.Count; i++) remoteDirs.SetItemChecked(i, false);
            }
            else
            {
                for (int i = 0; i < remoteDirs.Items.Count; i++) remoteDirs.SetItemChecked(i, false);
            }
            checkGuard = false;
        }

        /// <summary>
        /// Creates tasks for every checked directory without asking per directory. It asks for a
        /// base folder only when the base-path box is blank, and cancelling that dialog adds
        /// nothing.
        /// </summary>
        void TryAutoAddTasks()
        {
            string local = localPathBase != null && !Net35.IsWhite(localPathBase.Text) ? localPathBase.Text.Trim() : null;
            if (string.IsNullOrWhiteSpace(local))
            {
                // 无本地路径 → 弹出文件夹选择
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "选择本地存放目录";
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    local = f.SelectedPath;
                    localPathBase.Text = local;
                }
            }
            if (string.IsNullOrWhiteSpace(local)) return;
            int added = 0;
            for (int i = 0; i < remoteDirs.Items.Count; i++)
            {
                if (!remoteDirs.GetItemChecked(i)) continue;
                string rp = RemoteNameAt(i);
                bool dup = false;
                // A remote directory already present in `items` is skipped, so repeated calls
                // never add duplicate tasks.
                foreach (var t in items) if (t.RemotePath == rp) { dup = true; break; }
                if (dup) continue;
                // The root token maps onto the base folder itself; any other directory becomes a
                // subfolder of it. With base D:\Backup and "docs" checked, the task is
                // D:\Backup\docs ↔ docs.
                string lp = rp == "<ROOT>" ? local : Net35.Combine(local, rp);
                // A folder that cannot be created is silently skipped, so `added` counts only
                // tasks that were actually added.
                if (!Directory.Exists(lp)) { try { Directory.CreateDirectory(lp); } catch { continue; } }
                items.Add(new SyncTask(lp, rp));
                added++;
            }
            if (added > 0)
            {
                RefreshTasks();
                status.Text = "已自动添加 " + added + " 个同步任务，共 " + items.Count + " 个，点击「启动同步」开始";
            }
        }

        /// <summary>
        /// Saves the settings, then builds and starts the engine with this form's status, progress
        /// and scan callbacks. It then locks the connection fields, options, directory list and add
        /// button so none of them change while the engine runs; Stop unlocks them. `PolicyCb` is
        /// assigned before Start is called.
        /// </summary>
        void DoStartSync(int svrPort, int syncIntv)
        {
            Config.SaveClient(ip.Text.Trim(), svrPort, secret.Text, syncIntv, startup.Checked, deleteSync.Checked, (int)concurrency.Value, items);
            engine = new SyncEngine(ip.Text.Trim(), svrPort, secret.Text, syncIntv, deleteSync.Checked, (int)concurrency.Value, items, SetStatus, SetProgress, ScanProgress);
            engine.PolicyCb = SetPolicy;   // 连接后告知服务端的同步权限，决定上传按钮显示
            engine.Start();
            toggle.Text = "停止";
            toggle.BackColor = Color.FromArgb(220, 38, 38);
            System.Windows.Forms.TextBox[] dis = { ip, port, secret, interval };
            foreach (System.Windows.Forms.TextBox t in dis) t.Enabled = false;
            connectBtn.Enabled = false;
            addTaskBtn.Enabled = false;
            startup.Enabled = false;
            remoteDirs.Enabled = false;
            deleteSync.Enabled = false;
            concurrency.Enabled = false;
            status.Text = "同步已启动：自动接收服务端更新，本地变更需手动上传（" + syncIntv + " 秒兜底检查），共 " + items.Count + " 个任务";
            UpdateGuide();
        }

        /// <summary>
        /// Maps the root entry to the "&lt;ROOT&gt;" token. SyncTask.RemotePath stores this token,
        /// and the duplicate checks and local-path mapping compare against it.
        /// </summary>
        string RemoteNameAt(int i)
        {
            string dname = ((string)remoteDirs.Items[i]);
            return dname == RootLabel ? "<ROOT>" : dname;
        }

        /// <summary>
        /// Adds a task for each checked directory. With a base path, each task's folder is derived
        /// from it. Without one, a folder dialog opens per directory, and cancelling it skips only
        /// that directory. Duplicates get a message and are skipped.
        /// </summary>
        void AddTaskFromRemote(object s, EventArgs e)
        {
            if (!connected || engine != null) { status.Text = "请先连接，并在停止同步后添加任务"; return; }
            List<string> remotes = new List<string>();
            for (int i = 0; i < remoteDirs.Items.Count; i++)
                if (remoteDirs.GetItemChecked(i)) remotes.Add(RemoteNameAt(i));
            if (remotes.Count == 0) { MessageBox.Show("请先在「服务器目录」中勾选要同步的目录。", Product); return; }
            string local = localPathBase != null && !Net35.IsWhite(localPathBase.Text) ? localPathBase.Text.Trim() : null;
            // The base folder is created up front. If that fails, nothing is added for any
            // directory.
            if (!Net35.IsWhite(local) && !Directory.Exists(local))
            {
                try { Directory.CreateDirectory(local); }
                catch { MessageBox.Show("本地基础路径「" + local + "」无法创建，请检查。", Product); return; }
            }
            foreach (string rpath in remotes)
            {
                string pathName = rpath == "<ROOT>" ? "整个存储目录" : rpath;
                bool dup = false;
                foreach (var t in items) if (t.RemotePath == rpath) { dup = true; break; }
                if (dup) { MessageBox.Show("「" + pathName + "」已添加过。", Product); continue; }
                string lp = null;
                if (!Net35.IsWhite(local))
                {
                    lp = rpath == "<ROOT>" ? local : Net35.Combine(local, rpath);
                    // A subfolder that cannot be created is ignored here; the task is still added
                    // with that path.
                    if (!Directory.Exists(lp)) { try { Directory.CreateDirectory(lp); } catch { } }
                }
                else
                {
                    using (FolderBrowserDialog f = new FolderBrowserDialog())
                    {
                        f.Description = rpath == "<ROOT>" ? "选择本地存放目录（对应服务器全部目录）" : "选择本地目录对应远程目录「" + rpath + "」";
                        if (!Net35.IsWhite(localPathBase.Text)) f.SelectedPath = localPathBase.Text;
                        if (f.ShowDialog() != DialogResult.OK) continue;
                        lp = f.SelectedPath;
                    }
                }
                if (!Net35.IsWhite(lp)) items.Add(new SyncTask(lp, rpath));
            }
            RefreshTasks();
            // The count shown is the total number of tasks in the list, not the number added by
            // this call.
            status.Text = "已添加 " + items.Count + " 个任务，点击「启动」开始";
        }

        /// <summary>
        /// Tasks can be removed only while sync is stopped. The selected list index doubles as the
        /// `items` index.
        /// </summary>
        void Remove(object s, EventArgs e)
        {
            if (engine != null) return;
            if (taskList.SelectedIndex >= 0) { items.RemoveAt(taskList.SelectedIndex); RefreshTasks(); }
        }

        // 打开当天的备份日志文件
        void OpenClientLog()
        {
            try
            {
                string lf = Net35.Combine(Application.StartupPath, "backup_" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                if (File.Exists(lf)) Process.Start(lf);
                else MessageBox.Show(this, "今天还没有日志。", Product);
            }
            catch (Exception ex) { MessageBox.Show(this, "无法打开日志：" + ex.Message, Product); }
        }

        // 扫描本地目录进度
        void ScanProgress(string label, int count)
        {
            // Engine callbacks can arrive on worker threads, so each of these three methods
            // re-posts itself through BeginInvoke before touching a control.
            if (InvokeRequired) { BeginInvoke(new Action<string, int>(ScanProgress), label, count); return; }
            status.Text = "正在扫描「" + label + "」... 已发现 " + count + " 个文件";
        }
        void SetStatus(string t)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), t); return; }
            status.Text = t;
        }
        void SetProgress(int d, int t)
        {
            if (InvokeRequired) { BeginInvoke(new Action<int, int>(SetProgress), d, t); return; }
            // Maximum is kept at least 1 and Value clamped to it. With d=5, t=0 the bar reads 1/1
            // and the text says preparing; with d=12, t=10 the bar is set to 10.
            bar.Maximum = Math.Max(1, t);
            bar.Value = Math.Min(d, bar.Maximum);
            summary.Text = t > 0 ? "同步进度：" + d + " / " + t + " 个文件" : "正在准备同步...";
        }

        /// <summary>
        /// Runs on a pool thread. The version notice is posted to the UI thread and, when present,
        /// replaces the summary text; contacts are stored only when the list is non-empty.
        /// </summary>
        private void InitOnline()
        {
            OnlineService.OnlineData data = OnlineService.Load();
            if (!Net35.IsWhite(data.VersionNotice))
            {
                BeginInvoke((System.Action)delegate
                {
                    try { summary.Text = data.VersionNotice; } catch { }
                });
            }
            if (data.Contacts.Count > 0)
            {
                onlineContacts = data.Contacts;
            }
        }

        /// <summary>
        /// Blank arguments leave the current text or link unchanged. New text restarts scrolling
        /// from the first character.
        /// </summary>
        private void SetAdText(string text, string link)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string, string>(SetAdText), text, link); return; }
            if (!Net35.IsWhite(text))
            {
                adText = text;
                adPos = 0;
                adLabel.Text = text;
            }
            if (!Net35.IsWhite(link)) adLink = link;
        }

        /// <summary>
        /// Texts of 30 characters or fewer are shown still. Longer ones scroll one character per
        /// tick, shown as a window of up to 42 characters that wraps around with a separator.
        /// Example: for 50 characters at offset 25, the 25-character tail gets the separator and
        /// the text appended and is cut to 42. After passing the end, the offset jumps to -30,
        /// showing the full text for 30 ticks (about 10.5 s) before scrolling restarts.
        /// </summary>
        private void AdTick(object sender, EventArgs e)
        {
            if (adLabel == null || adLabel.IsDisposed) return;
            if (Net35.IsWhite(adText) || adText.Length <= 30) return;
            adPos++;
            if (adPos > adText.Length) adPos = -30;
            if (adPos < 0) { adLabel.Text = adText; return; }
            string s = adText.Substring(adPos);
            if (s.Length < 30) s = s + "　|　" + adText;
            if (s.Length > 42) s = s.Substring(0, 42);
            adLabel.Text = s;
        }

        private void ShowAbout(object sender, EventArgs e)
        {
            // Opens the shared About dialog in this form's header blue.
            AboutDialog.Show(this, Color.FromArgb(37, 99, 235), "");
        }

        /// <summary>
        /// Stops sync when running. Otherwise it validates the port, interval and key length and
        /// then starts. When already connected it starts directly; when not, it connects first on a
        /// pool thread and continues on the UI thread. In both paths, an empty task list is first
        /// filled from the checked directories, and sync does not start if that still leaves no
        /// tasks.
        /// </summary>
        void Toggle(object s, EventArgs e)
        {
            try
            {
                if (engine != null) { Stop(); return; }
                int p;
                if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535) { MessageBox.Show("端口无效，请填写 1-65535 之间的数字。", Product); return; }
                int intv;
                if (!int.TryParse(interval.Text, out intv) || intv < 1) { MessageBox.Show("同步间隔无效，请填写大于 0 的整数（秒）。", Product); return; }
                if (Net35.IsWhite(ip.Text)) ip.Text = "127.0.0.1";
                if (Net35.IsWhite(secret.Text)) secret.Text = "privenia.com";
                // The length check comes after the blank-key fallback, so it judges the key that
                // will actually be used.
                if (secret.Text.Length < 8) { MessageBox.Show("共享密钥至少 8 位，当前 " + secret.Text.Length + " 位。", Product); status.Text = "启动失败：共享密钥至少 8 位"; return; }

                // 已连接：无任务时先尝试用勾选目录自动添加，有任务就直接启动
                if (connected)
                {
                    if (items.Count == 0) TryAutoAddTasks();
                    if (items.Count == 0)
                    {
                        MessageBox.Show("请在服务器目录上右键「添加任务」，选择本地存放目录。", Product);
                        status.Text = "请先右键添加任务";
                        return;
                    }
                    // A failure to register autostart only produces a warning; sync still starts.
                    try { Startup.Set("CalvotoBackupClient", startup.Checked, "--client"); }
                    catch (Exception ex) { MessageBox.Show("设置开机启动失败：" + ex.Message, Product); }
                    DoStartSync(p, intv);
                    return;
                }

                // While the background connect runs, both the start and connect buttons are
                // disabled, so neither can be pressed twice.
                toggle.Text = "启动中...";
                toggle.Enabled = false;
                connectBtn.Enabled = false;
                connectBtn.Text = "连接中...";
                status.Text = "正在连接服务器...";
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        List<string> dirs = SyncEngine.FetchRemoteDirs(ip.Text.Trim(), p, secret.Text);
                        BeginInvoke((System.Action)delegate
                        {
                            toggle.Enabled = true;
                            toggle.Text = "启动";
                            connected = true;
                            connectBtn.Text = "已连接 ✓";
                            connectBtn.BackColor = Color.FromArgb(22, 163, 74);
                            remoteDirs.Enabled = true;
                            remoteDirs.Items.Clear();
                            remoteDirs.Items.Add(RootLabel, true);
                            foreach (string dname in dirs) remoteDirs.Items.Add(dname, false);
                            addTaskBtn.Enabled = true;
                            // 如果无任务，尝试用勾选目录自动添加
                            if (items.Count == 0) TryAutoAddTasks();
                            if (items.Count == 0)
                            {
                                status.Text = "已连接，请右键服务器目录添加任务";
                                MessageBox.Show("服务器已连接。请在服务器目录上右键「添加任务」，选择本地存放目录。", Product);
                                return;
                            }
                            try { Startup.Set("CalvotoBackupClient", startup.Checked, "--client"); }
                            catch (Exception ex) { MessageBox.Show("设置开机启动失败：" + ex.Message, Product); }
                            DoStartSync(p, intv);
                        });
                    }
                    catch (Exception ex)
                    {
                        // On connection failure both buttons are restored, and the error is shown
                        // in the status line and a message box.
                        BeginInvoke((System.Action)delegate
                        {
                            toggle.Enabled = true;
                            toggle.Text = "启动";
                            connectBtn.Enabled = true;
                            connectBtn.Text = "连接";
                            status.Text = "连接失败：" + ex.Message;
                            MessageBox.Show("连接服务器失败：" + ex.Message + "\n\n请检查 IP/端口/密钥是否正确。", Product);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动同步失败：" + ex.Message + "\n\n" + ex.StackTrace, Product);
                status.Text = "启动失败：" + ex.Message;
                if (engine != null) { try { engine.Stop(); } catch { } engine = null; }
                if (toggle != null) { toggle.Enabled = true; toggle.Text = "启动"; toggle.BackColor = Color.FromArgb(22, 163, 74); }
            }
        }

        /// <summary>
        /// Stops and drops the engine when one runs, then unlocks the fields DoStartSync locked.
        /// The directory list and add button are re-enabled only when connected. When no engine
        /// exists, calls from closing or exit paths only reset the controls.
        /// </summary>
        void Stop()
        {
            if (engine != null) { engine.Stop(); engine = null; }
            if (toggle != null)
            {
                toggle.Text = "启动";
                toggle.BackColor = Color.FromArgb(22, 163, 74);
                System.Windows.Forms.TextBox[] dis = { ip, port, secret, interval };
                foreach (System.Windows.Forms.TextBox tx in dis) tx.Enabled = true;
                startup.Enabled = true;
                deleteSync.Enabled = true;
                concurrency.Enabled = true;
                connectBtn.Enabled = true;
                if (connected)
                {
                    addTaskBtn.Enabled = true;
                    remoteDirs.Enabled = true;
                }
            }
            // Re-evaluates the guide, because clearing `engine` marks step ⑤ unfinished again.
            UpdateGuide();
        }
    }
}
