/*
 * Provides the backup tool's startup path and its smaller windows: a deletion-record dialog, a
 * run-mode picker, an update progress window and a single-instance guard. Main enables TLS, checks
 * the .NET version, and reads an optional --server or --client argument. It then takes the
 * single-instance lock and loads the online data. With a mode argument it checks for updates
 * directly; otherwise the mode picker chooses the mode. It then runs the server or client main
 * form. The deletion dialog keeps no record state of its own: every action goes through the shared
 * ServerEngine and is followed by Reload, which re-reads the pending count and the full record
 * list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ShortcutToolkit.Tools.BackupTool
{
    // 批量删除记录：查看 / 撤销删除记录（撤销后该路径继续正常备份，恢复被防误删拦截期间错误删除的目录）
    class DeleteLogDialog : Form
    {
        /// <summary>
        /// The engine holds all deletion records and the pending batch. lv shows one row per
        /// record, and pend shows the size of the pending batch.
        /// </summary>
        readonly ServerEngine engine; ListView lv; Label pend;
        /// <summary>
        /// Builds a fixed-pixel layout, wires every button to an engine call, and ends with Reload
        /// so the list and pending label are filled before the dialog is first shown.
        /// </summary>
        public DeleteLogDialog(ServerEngine eng)
        {
            engine = eng;
            Text = "删除记录 - 备份工具"; ClientSize = new Size(660, 520); StartPosition = FormStartPosition.CenterParent;
            Font = Net35.UIFont(9f); BackColor = Color.White; Icon = Util.LoadAppIcon();
            var tip = new Label { Text = "以下为所有删除动作记录（时间、类型、路径）。若你在服务端电脑上直接删除了文件夹（工具未检测到），可在下方手动补记，客户端将跟随删除残留。" }; tip.SetBounds(12, 10, 636, 34);
            tip.ForeColor = Color.FromArgb(71, 85, 105); tip.Font = Net35.UIFont(8.5f); Controls.Add(tip);
            lv = new ListView { View = View.Details, FullRowSelect = true, GridLines = true }; lv.SetBounds(12, 48, 636, 330);
            lv.Columns.Add("时间", 150); lv.Columns.Add("类型", 70); lv.Columns.Add("路径", 400); Controls.Add(lv);
            var L = new Label { Text = "手动补记路径（相对存储根目录，如：任务名\\旧文件夹）：" }; L.SetBounds(12, 390, 380, 24);
            L.ForeColor = Color.FromArgb(71, 85, 105); Controls.Add(L);
            var box = new TextBox(); box.SetBounds(12, 416, 340, 25); Controls.Add(box);
            var typeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            typeBox.Items.Add("文件夹"); typeBox.Items.Add("文件"); typeBox.SelectedIndex = 0; typeBox.SetBounds(360, 416, 90, 25); Controls.Add(typeBox);
            var addBtn = new Button { Text = "补记", BackColor = Color.FromArgb(217, 119, 6), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; addBtn.SetBounds(460, 414, 80, 30);
            // Manual entry trims the input and rejects an empty path. Combo index 0 (folder) is
            // passed as true. On success the box is cleared and the list reloaded; any exception
            // from the engine is shown with its message and nothing else changes.
            addBtn.Click += (s, e) =>
            {
                string p = box.Text.Trim();
                if (string.IsNullOrEmpty(p)) { MessageBox.Show("请输入要补记的相对路径。", "删除记录"); return; }
                try { engine.AddManualDeletion(p, typeBox.SelectedIndex == 0); MessageBox.Show("补记成功，客户端将自动跟随删除。", "删除记录"); box.Clear(); Reload(); }
                catch (Exception ex) { MessageBox.Show("补记失败：" + ex.Message, "删除记录"); }
            };
            Controls.Add(addBtn);
            var undoBtn = new Button { Text = "撤销选中", BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; undoBtn.SetBounds(548, 414, 100, 30);
            undoBtn.Click += (s, e) =>
            {
                if (lv.SelectedIndices.Count == 0) { MessageBox.Show("请先在上方列表中选中要撤销的删除记录。", "删除记录"); return; }
                // Only the first selected row is used. Its list index is passed to UndoDeletionAt
                // as is, relying on Reload having added rows in the same order LoadDeletions
                // returned them.
                int idx = lv.SelectedIndices[0];
                if (MessageBox.Show("撤销后：不再拦截该路径的上传，所有客户端也会停止跟随删除。\n\n注意：已经被删掉的文件不会自动恢复，需要客户端重新上传（或本机有副本时同步回去）。\n\n确认撤销这条删除记录？", "删除记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // A false result is reported as a failure, and the list is reloaded only when the
                // undo succeeds.
                if (engine.UndoDeletionAt(idx)) { MessageBox.Show("已撤销，客户端下个同步周期起不再跟随删除该路径。", "删除记录"); Reload(); }
                else MessageBox.Show("撤销失败（记录可能已不存在）。", "删除记录");
            };
            Controls.Add(undoBtn);
            var refBtn = new Button { Text = "刷新", FlatStyle = FlatStyle.Flat }; refBtn.SetBounds(12, 456, 80, 34);
            refBtn.Click += (s, e) => { Reload(); }; Controls.Add(refBtn);
            var closeBtn = new Button { Text = "关闭", FlatStyle = FlatStyle.Flat }; closeBtn.SetBounds(560, 456, 88, 34);
            closeBtn.Click += (s, e) => { Close(); }; Controls.Add(closeBtn);
            pend = new Label { ForeColor = Color.FromArgb(100, 116, 139) }; pend.SetBounds(100, 462, 290, 24); Controls.Add(pend);
            var behind = new Label { ForeColor = Color.FromArgb(100, 116, 139), Font = Net35.UIFont(8f), Text = "未应用：选中一条删除记录后显示" }; behind.SetBounds(398, 386, 250, 44); Controls.Add(behind);
            // When a row is selected, reports which known clients have not yet applied that
            // deletion. Errors are swallowed so a bad row cannot break selection.
            lv.SelectedIndexChanged += (s, e) =>
            {
                try
                {
                    if (lv.SelectedIndices.Count == 0) { behind.Text = "未应用：选中一条删除记录后显示"; return; }
                    // Column 2 holds the full path, including any extra | segments that Reload
                    // re-joined.
                    string p = lv.Items[lv.SelectedIndices[0]].SubItems[2].Text;
                    // The displayed time is parsed back and converted with Util.Unix. If parsing
                    // fails, t falls back to 0 and the engine is queried with that value.
                    DateTime dtr; double t = DateTime.TryParse(lv.Items[lv.SelectedIndices[0]].SubItems[0].Text, out dtr) ? Util.Unix(dtr) : 0;
                    var behind2 = engine.ClientsBehindDeletion(p, t);
                    // With no lagging clients, the label reports the engine's known client count.
                    // Otherwise it lists at most six names; for example, 8 lagging clients show
                    // the count 8, the first six names joined by 、, and a trailing 等.
                    behind.Text = behind2.Count == 0 ? "未应用：无（已上报的 " + engine.KnownClientCount + " 台客户端都已删除）" : "未应用：" + behind2.Count + " 台 —— " + Net35.Join("、", behind2.GetRange(0, Math.Min(6, behind2.Count))) + (behind2.Count > 6 ? " 等" : "");
                }
                catch { }
            };
            // 删除确认按钮
            var confirmBtn = new Button { Text = "确认删除", BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; confirmBtn.SetBounds(396, 452, 90, 34);
            // Confirms the pending batch only if the engine reports a positive count and the user
            // accepts. The message then shows the number ConfirmPendingDeletions returned, which
            // can differ from the n shown in the prompt.
            confirmBtn.Click += (s, e) =>
            {
                int n = engine.PendingDeletionCount;
                if (n <= 0) { MessageBox.Show("当前没有待确认的删除批次。", "删除记录"); return; }
                if (MessageBox.Show("确认把这一批 " + n + " 个路径记为删除？\n\n确认后：写入删除记录并广播所有客户端跟随删除（防误删，确认前不会删）。", "删除记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                int ok = engine.ConfirmPendingDeletions();
                MessageBox.Show("已确认 " + ok + " 条，客户端下个同步周期起跟随删除。", "删除记录");
                Reload();
            };
            Controls.Add(confirmBtn);
            var ignoreBtn = new Button { Text = "忽略", FlatStyle = FlatStyle.Flat }; ignoreBtn.SetBounds(490, 452, 64, 34);
            // Ignoring discards the whole pending batch through ClearPendingDeletions, with no
            // deletion record written, and then reloads.
            ignoreBtn.Click += (s, e) =>
            {
                if (engine.PendingDeletionCount <= 0) { MessageBox.Show("当前没有待确认的删除批次。", "删除记录"); return; }
                if (MessageBox.Show("忽略并清空这批待确认删除？（这些文件会被当作正常变化保留，不会删除）", "删除记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                engine.ClearPendingDeletions();
                Reload();
            };
            Controls.Add(ignoreBtn);
            // Initial fill; every later action calls Reload again, so the list always reflects the
            // engine's latest saved state.
            Reload();
        }
        void RefreshPendingLabel()
        {
            // Any exception here leaves the previous label text unchanged.
            try { int n = engine.PendingDeletionCount; pend.Text = n > 0 ? "待确认删除批次：" + n + " 条（超阈值暂存，确认后才广播）" : "待确认删除批次：无"; } catch { }
        }
        void Reload()
        {
            // The pending label is refreshed before the list is cleared, so it still updates if
            // LoadDeletions throws.
            RefreshPendingLabel();
            lv.Items.Clear();
            try
            {
                // Each row is an array of time, type code, then the path. The path may span
                // several elements when it contains |.
                var rows = engine.LoadDeletions();
                foreach (var r in rows)
                {
                    var s = new string[3];
                    // Copies at most three fields; a row with fewer than three leaves the
                    // remaining cells null.
                    Array.Copy(r, s, Math.Min(3, r.Length));
                    // 路径本身允许带 | 分隔（就地删除会给目的路径补 |in-place| 标记），
                    // 原来只取 0/1/2 三段时一旦路径里出现第 4 个 |，后半截会静默丢失（日志会把整条行显示错）。
                    if (r.Length > 3) s[2] = Net35.Join("|", r, 2, r.Length - 2);
                    // Type code "D" is shown as a folder; any other code is shown as a file.
                    if (r.Length >= 2) s[1] = r[1] == "D" ? "文件夹" : "文件";
                    lv.Items.Add(new ListViewItem(s));
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Modal mode picker. A button sets IsServer and DialogResult OK, which closes the dialog; any
    /// other close leaves DialogResult not OK.
    /// </summary>
    class ModeDialog : Form
    {
        public bool IsServer;
        public readonly OnlineService.OnlineData Data;
        Label verLabel;
        public ModeDialog(OnlineService.OnlineData data)
        {
            // A null argument is replaced with an empty OnlineData, so RefreshVersionLine and
            // CheckUpdateManual never receive null.
            Data = data ?? new OnlineService.OnlineData();
            Text = AppTitle.Header("备份工具");
            ClientSize = new Size(400, 232);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Net35.UIFont(9f); BackColor = Color.White; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Icon = Util.LoadAppIcon();

            var title = new Label
            {
                Text = "请选择运行模式",
                Font = Net35.UIFont(14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(37, 99, 235),
                TextAlign = ContentAlignment.MiddleCenter
            };
            title.SetBounds(120, 18, 160, 30);
            Controls.Add(title);

            var btnClient = new Button
            {
                Text = "客户端模式",
                Font = Net35.UIFont(11f),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            btnClient.SetBounds(50, 62, 130, 50);
            btnClient.Click += (s, e) => { IsServer = false; DialogResult = DialogResult.OK; };
            Controls.Add(btnClient);

            var btnServer = new Button
            {
                Text = "服务端模式",
                Font = Net35.UIFont(11f),
                BackColor = Color.FromArgb(15, 118, 110),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            btnServer.SetBounds(220, 62, 130, 50);
            btnServer.Click += (s, e) => { IsServer = true; DialogResult = DialogResult.OK; };
            Controls.Add(btnServer);

            verLabel = new Label
            {
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = Net35.UIFont(8.5f),
                TextAlign = ContentAlignment.MiddleCenter
            };
            verLabel.SetBounds(20, 122, 360, 20);
            Controls.Add(verLabel);

            var btnCheck = new Button
            {
                Text = "检查更新",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = Color.FromArgb(37, 99, 235),
                Font = Net35.UIFont(9f)
            };
            btnCheck.SetBounds(145, 148, 110, 30);
            // The manual check uses the same Data object that the version line reads.
            btnCheck.Click += (s, e) => { OnlineService.CheckUpdateManual(this, Data); };
            Controls.Add(btnCheck);

            var tip = new Label
            {
                Text = "提示：可使用命令行参数 --server 或 --client 直接启动",
                ForeColor = Color.FromArgb(148, 163, 184),
                Font = Net35.UIFont(8f),
                TextAlign = ContentAlignment.MiddleCenter
            };
            tip.SetBounds(20, 190, 360, 20);
            Controls.Add(tip);
            RefreshVersionLine();
        }

        /// <summary>
        /// Public so the line can be redrawn after update data arrives. Without update info, the
        /// latest version reads 未获取到; any exception leaves the label unchanged.
        /// </summary>
        public void RefreshVersionLine()
        {
            try
            {
                string curVer = OnlineService.LocalVersionText();
                string netVer = (Data != null && Data.Update != null) ? Data.Update.Version : "未获取到";
                verLabel.Text = "当前版本 " + curVer + "    云端最新 " + netVer;
            }
            catch { }
        }
    }

    /// <summary>
    /// Non-closable, topmost wait window with a marquee bar and no progress value to update. It
    /// only centres itself when loaded.
    /// </summary>
    class UpdateProgressForm : Form
    {
        public UpdateProgressForm(string version)
        {
            Text = "软件更新";
            ClientSize = new Size(500, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Manual positioning is required because CenterOnOwner assigns Location itself.
            StartPosition = FormStartPosition.Manual;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            TopMost = true;
            Font = Net35.UIFont(9f);
            BackColor = Color.White;
            Icon = Util.LoadAppIcon();

            var label = new Label();
            label.Text = Net35.IsWhite(version) ? "正在下载新版本…" : "正在下载新版本 " + version + " …";
            label.Font = Net35.UIFont(16f, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(31, 31, 31);
            label.AutoSize = false;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.SetBounds(0, 24, ClientSize.Width, 28);
            Controls.Add(label);

            var tip = new Label();
            tip.Text = "更新包正在下载，完成后会自动安装并重新启动，请稍候...";
            tip.Font = Net35.UIFont(9f);
            tip.ForeColor = Color.FromArgb(120, 120, 120);
            tip.AutoSize = false;
            tip.TextAlign = ContentAlignment.MiddleCenter;
            tip.SetBounds(0, 60, ClientSize.Width, 20);
            Controls.Add(tip);

            var progress = new ProgressBar();
            progress.Style = ProgressBarStyle.Marquee;
            progress.MarqueeAnimationSpeed = 30;
            progress.SetBounds(40, 96, ClientSize.Width - 80, 20);
            Controls.Add(progress);

            var hint = new Label();
            hint.Text = "正在下载更新包...";
            hint.Font = Net35.UIFont(9f);
            hint.ForeColor = Color.FromArgb(95, 95, 95);
            hint.AutoSize = false;
            hint.TextAlign = ContentAlignment.MiddleCenter;
            hint.SetBounds(0, 124, ClientSize.Width, 20);
            Controls.Add(hint);

            // Centring is deferred to Load, when Owner has been assigned and the form's outer
            // Width and Height are final.
            Load += (s, e) => CenterOnOwner();
        }

        /// <summary>
        /// Centres the form on the owner's client area when the owner is usable, otherwise on the
        /// primary working area. It then clamps the position into the working area of the screen
        /// holding that host. For example, with host Left 100, Width 400 and form Width 516,
        /// target_x is 100 + (400 − 516) / 2 = 42, then raised to work.Left if that is larger.
        /// </summary>
        void CenterOnOwner()
        {
            try
            {
                Rectangle host;
                Form owner = Owner;
                if (owner != null && !owner.IsDisposed && owner.IsHandleCreated && owner.Visible && owner.WindowState != FormWindowState.Minimized)
                {
                    host = owner.RectangleToScreen(owner.ClientRectangle);
                }
                else
                {
                    host = Screen.PrimaryScreen.WorkingArea;
                }

                Rectangle work = Screen.FromRectangle(host).WorkingArea;
                int target_x = host.Left + (host.Width - Width) / 2;
                int target_y = host.Top + (host.Height - Height) / 2;
                // Min keeps the right and bottom edges on screen, and Max is applied last so the
                // left and top edges win when the form is larger than the working area.
                Location = new Point(
                    Math.Max(work.Left, Math.Min(target_x, work.Right - Width)),
                    Math.Max(work.Top, Math.Min(target_y, work.Bottom - Height))
                );
                BringToFront();
            }
            catch { }
        }
    }

    // 单实例守护：同一台电脑同一时间只允许运行一个备份工具。
    // 策略：先尝试 Global\ 命名互斥体（覆盖所有登录会话）；若该系统开启了“终端服务/快速用户切换”导致 Global\ 被拒绝访问，
    // 则退化为 Local\ 命名互斥体保证同一会话内唯一；连 Local\ 都获取失败则直接放行（不能因为限制而阻止软件运行）。
    internal static class SingleInstance
    {
        const string GlobalName = "Global\\CalvotoBackupTool_v1";
        const string LocalName = "Local\\CalvotoBackupTool_v1";
        /// <summary>
        /// Holds the acquired mutex in a static for the rest of the process; it is set to null when
        /// another instance owns the name.
        /// </summary>
        static System.Threading.Mutex _mutex;

        // 返回 true 表示成功获得锁；返回 false 表示已有实例在本机运行（调用方应直接退出并提示）。
        public static bool TryAcquire(out string blockedReason)
        {
            blockedReason = "";
            try
            {
                bool created;
                // initiallyOwned is true, but created reports whether this call made the mutex. If
                // the name already existed, this process does not gain ownership and is treated as
                // a second instance.
                _mutex = new System.Threading.Mutex(true, GlobalName, out created);
                if (created) { WritePid(); return true; }          // 首次占用互斥体
                try { _mutex.Close(); } catch { }
                _mutex = null;
                blockedReason = "本机已有备份工具在运行（全局锁被占用）";
                return false;
            }
            catch (UnauthorizedAccessException) { blockedReason = "本机已有备份工具在运行（全局锁由其它用户持有）"; return false; }
            catch (Exception ex) { Logger.Warn("单实例：全局锁不可用（" + ex.GetType().Name + "），退化为会话级锁"); }
            // 降级：会话级互斥体（Local\）
            try
            {
                bool created;
                _mutex = new System.Threading.Mutex(true, LocalName, out created);
                if (created) { WritePid(); return true; }
                try { _mutex.Close(); } catch { }
                _mutex = null;
                blockedReason = "备份工具已在运行（当前会话已有一个实例）";
                return false;
            }
            catch (Exception ex)
            {
                // 两种锁都拿不到（极少见）：放行启动，不能被限制阻止软件运行
                Logger.Warn("单实例：会话级锁也获取失败（" + ex.GetType().Name + "），本次不拦截启动");
                // If both locks fail, startup is allowed with no mutex held.
                return true;
            }
        }

        /// <summary>
        /// Writes this process id to a file in the temp folder. It is called only after a lock is
        /// created, and write errors are ignored.
        /// </summary>
        static void WritePid()
        {
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CalvotoBackupTool.pid"), System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            }
            catch { }
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // TLS is enabled before OnlineService makes any network call.
            Net35.EnableTls();
            Net35.RequireNet48();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool isServer = false;
            bool hasModeArg = false;
            // The first --server or --client argument wins, and later arguments are ignored.
            foreach (var arg in args)
            {
                if (arg == "--server") { isServer = true; hasModeArg = true; break; }
                if (arg == "--client") { isServer = false; hasModeArg = true; break; }
            }

            string acqReason;
            // The lock is taken before online data is loaded or any window is shown, so a blocked
            // second launch does no other work.
            if (!SingleInstance.TryAcquire(out acqReason))
            {
                Logger.Warn("单实例拦截：本次启动被阻止 —— " + acqReason);
                // A launch with a mode argument exits silently apart from the log entry; only an
                // interactive launch shows a message.
                if (!hasModeArg) MessageBox.Show("备份工具已经在运行中，同一台电脑不能重复启动。", "备份工具", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            OnlineService.OnlineData onlineData = OnlineService.Load();

            if (hasModeArg)
            {
                // Without the picker there is no owner window, so null is passed along with the
                // chosen mode argument.
                OnlineService.CheckUpdate(null, onlineData, isServer ? "--server" : "--client");
            }
            else
            {
                using (ModeDialog modeDialog = new ModeDialog(onlineData))
                {
                    // The update check waits for Shown, so the dialog is visible and can act as
                    // the owner of any prompts.
                    modeDialog.Shown += (s, e) => OnlineService.CheckUpdate(modeDialog, onlineData, "");
                    // Closing the picker without choosing a mode ends the process.
                    if (modeDialog.ShowDialog() != DialogResult.OK)
                    {
                        return; // 用户取消，正常退出
                    }
                    isServer = modeDialog.IsServer;
                }
            }

            if (isServer)
            {
                Application.Run(new ServerForm(true));
            }
            else
            {
                Application.Run(new ClientForm(true));
            }
        }
    }
}
