/*
 * Windowed installer that builds a fixed dialog with an install folder, four option checkboxes, a
 * progress bar and a log box, then runs Installer.Install on a background thread when the install
 * button is pressed. The worker reports through Log, SetProgress and Finish, and each of these
 * re-posts itself to the UI thread with BeginInvoke when called off it. _busy blocks a second run
 * while one is in progress. After a zero result, _installed turns the install button into a
 * launcher for the installed program in _installedDir.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelreNo {
    internal class SetupForm : Form {
        static readonly Color Theme = Color.FromArgb(28, 78, 152);
        static readonly Color ThemeLight = Color.FromArgb(232, 240, 252);

        private readonly Options _opt;

        private TextBox _dirBox;
        private CheckBox _cbDesktop, _cbStartMenu, _cbService, _cbAutoStart;
        private ProgressBar _bar;
        private Label _status;
        private TextBox _logBox;
        private Button _btnInstall, _btnClose;
        /// <summary>
        /// Set on the UI thread before the worker starts and cleared in Finish, so repeated clicks
        /// cannot start a second concurrent install.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Once true, OnInstallClick launches the installed program instead of installing again.
        /// </summary>
        private bool _installed;
        private string _installedDir = "";

        public SetupForm(Options opt) {
            _opt = opt;
            BuildUi();
        }

        void BuildUi() {
            Text = "中衡域智能图片管理系统 · MCP接口 安装程序";
            ClientSize = new Size(680, 546);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("微软雅黑", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Header
            var hdr = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Theme };
            Controls.Add(hdr);
            var t = new Label { Text = "中衡域智能图片管理系统 · MCP接口", ForeColor = Color.White,
                                Font = new Font("微软雅黑", 15F, FontStyle.Bold), AutoSize = true, Location = new Point(18, 14) };
            hdr.Controls.Add(t);
            var sub = new Label { Text = "安装程序 ｜ 无需预装 Python，无需联网 ｜ 装完自动连接本机 HTTP 接口服务 (127.0.0.1:8765)",
                                  ForeColor = Color.FromArgb(214, 228, 250), Font = new Font("微软雅黑", 8.5F),
                                  AutoSize = true, Location = new Point(20, 52) };
            hdr.Controls.Add(sub);

            // Path row
            var pathBox = new GroupBox { Text = "安装位置", Location = new Point(14, 92), Size = new Size(652, 66) };
            Controls.Add(pathBox);
            // Uses the command-line directory when one was given; otherwise uses
            // Installer.DefaultDir().
            _dirBox = new TextBox { Location = new Point(14, 26), Size = new Size(524, 25),
                                    Text = (_opt.Dir.Length > 0) ? _opt.Dir : Installer.DefaultDir() };
            pathBox.Controls.Add(_dirBox);
            var btnBrowse = new Button { Text = "浏览…", Location = new Point(548, 24), Size = new Size(90, 28) };
            btnBrowse.Click += delegate {
                var fb = new FolderBrowserDialog();
                fb.Description = "请选择安装目录";
                // Only an existing folder is preselected; otherwise the dialog opens at its own
                // default location.
                if (Directory.Exists(_dirBox.Text)) fb.SelectedPath = _dirBox.Text;
                if (fb.ShowDialog(this) == DialogResult.OK) _dirBox.Text = fb.SelectedPath;
            };
            pathBox.Controls.Add(btnBrowse);

            // Options row
            var optBox = new GroupBox { Text = "安装选项", Location = new Point(14, 164), Size = new Size(652, 82) };
            Controls.Add(optBox);
            _cbDesktop   = NewCheck("创建桌面快捷方式（主界面 + MCP接口）", 14, 24, true);
            _cbStartMenu = NewCheck("创建开始菜单快捷方式", 344, 24, true);
            _cbService   = NewCheck("安装完成后立即启动并连接 MCP 接口服务", 14, 50, true);
            // Auto-start is the only option whose initial state comes from the command line; the
            // other three always start checked.
            _cbAutoStart = NewCheck("开机自动启动 MCP 接口服务", 344, 50, _opt.AutoStart);
            optBox.Controls.Add(_cbDesktop); optBox.Controls.Add(_cbStartMenu);
            optBox.Controls.Add(_cbService); optBox.Controls.Add(_cbAutoStart);

            // Status + progress
            _status = new Label { Text = "准备就绪，点「开始安装」", Location = new Point(16, 254),
                                  Size = new Size(648, 20), ForeColor = Color.FromArgb(60, 60, 60) };
            Controls.Add(_status);
            _bar = new ProgressBar { Location = new Point(16, 276), Size = new Size(648, 16), Style = ProgressBarStyle.Continuous };
            Controls.Add(_bar);

            // Log
            var logBox = new GroupBox { Text = "安装日志", Location = new Point(14, 300), Size = new Size(652, 190) };
            Controls.Add(logBox);
            _logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                                    BackColor = ThemeLight, Font = new Font("Consolas", 8.5F),
                                    Location = new Point(12, 22), Size = new Size(628, 156) };
            logBox.Controls.Add(_logBox);

            // Buttons
            _btnInstall = new Button { Text = "开始安装", Location = new Point(424, 500), Size = new Size(116, 32),
                                       BackColor = Theme, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnInstall.Click += delegate { OnInstallClick(); };
            Controls.Add(_btnInstall);
            _btnClose = new Button { Text = "退出", Location = new Point(550, 500), Size = new Size(116, 32) };
            _btnClose.Click += delegate { Close(); };
            Controls.Add(_btnClose);
        }

        static CheckBox NewCheck(string text, int x, int y, bool isChecked) {
            return new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(310, 22), Checked = isChecked };
        }

        void Log(string s) {
            // Called from the worker thread through the Installer callback, so it posts itself to
            // the UI thread without waiting and the worker keeps running.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), s); return; }
            _logBox.AppendText(s + Environment.NewLine);
            // The status line shows at most 90 characters plus an ellipsis, so a 120-character
            // message shows its first 90 followed by the ellipsis.
            _status.Text = s.Length > 90 ? s.Substring(0, 90) + "…" : s;
        }
        void SetProgress(int p) {
            if (InvokeRequired) { BeginInvoke(new Action<int>(SetProgress), p); return; }
            // Clamps to 0–100, the bar's default Minimum and Maximum, because assigning a Value
            // outside that range throws.
            if (p < 0) p = 0; if (p > 100) p = 100;
            _bar.Value = p;
        }

        void OnInstallClick() {
            if (_installed) {
                // 安装完成后，按钮变成「打开软件」
                try {
                    // Prefers an executable named after this setup's ProductName in the install
                    // folder. If it is missing, it runs start_gui.py with the bundled pythonw.exe
                    // from the python subfolder.
                    string exe = Path.Combine(_installedDir, ProductName + ".exe");
                    if (File.Exists(exe)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) {
                        WorkingDirectory = _installedDir, UseShellExecute = true });
                    else System.Diagnostics.Process.Start(Path.Combine(_installedDir, "python\\pythonw.exe"),
                                      "\"" + Path.Combine(_installedDir, "start_gui.py") + "\"");
                } catch (Exception ex) { MessageBox.Show(this, "启动失败：" + ex.Message); }
                return;
            }
            // Ignores clicks while a worker is still running.
            if (_busy) return;
            _busy = true;
            _btnInstall.Enabled = false;
            _btnClose.Enabled = false;
            _bar.Value = 0;

            // All control values are read here on the UI thread, and the worker receives only
            // these copies, so it never touches the checkboxes or text box.
            string dir = _dirBox.Text.Trim();
            bool d = _cbDesktop.Checked, sm = _cbStartMenu.Checked, svc = _cbService.Checked, auto = _cbAutoStart.Checked;

            var th = new Thread(() => {
                int rc = 1;
                try {
                    var inst = new Installer(Log, SetProgress);
                    // Arguments are passed in the order dir, desktop, start menu, auto-start,
                    // start service, which is the same order the silent call in Program uses.
                    rc = inst.Install(dir, d, sm, auto, svc);
                } catch (Exception ex) { Log("❌ 安装异常：" + ex.Message); rc = 99; }
                Finish(rc, dir);
            });
            // A background thread does not keep the process alive if the window is closed
            // mid-install.
            th.IsBackground = true;
            th.Start();
        }

        void Finish(int rc, string dir) {
            // Finish is invoked from the worker, so it always hops to the UI thread before
            // touching controls or state.
            if (InvokeRequired) { BeginInvoke(new Action<int, string>(Finish), rc, dir); return; }
            _busy = false;
            _btnInstall.Enabled = true;
            _btnClose.Enabled = true;
            // Only code 0 counts as success. Any other code, including 99 from an exception, shows
            // the error box and leaves the form ready to retry with the same options.
            if (rc == 0) {
                _installed = true;
                _installedDir = dir;
                _btnInstall.Text = "打开软件";
                _btnClose.Text = "完成";
                // Already on the UI thread here, so this sets the bar directly.
                SetProgress(100);
                string health;
                // The health check runs synchronously on the UI thread before the dialog appears,
                // so the window waits for it. Its text is shown only when it reports success.
                bool ok = Installer.HealthCheck(out health);
                string tip = "安装完成！\r\n\r\n安装目录：" + dir +
                             "\r\n\r\n桌面已创建：中衡域智能图片管理系统（打开软件）、中衡域智能图片管理系统·MCP接口（MCP接口服务）" +
                             "\r\n\r\nMCP 接口 HTTP 服务：http://127.0.0.1:" + Installer.DefaultPort +
                             "\r\n连接结果：" + (ok ? ("✅ 已连接\r\n" + health) : "⚠ 未连接，请双击安装目录里的「启动MCP接口服务.bat」");
                MessageBox.Show(this, tip, "安装成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else {
                MessageBox.Show(this, "安装未完成（错误码 " + rc + "），请查看下方安装日志。", "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
