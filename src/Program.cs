/*
 * Picks between a silent command-line install and the windowed setup form, based on the parsed
 * options. In silent mode, messages are collected in a buffer and echoed to the console. The
 * install result becomes the process exit code, and the buffered log is written to a file.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace WelreNo {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            var opt = Options.Parse(args);

            if (opt.Silent) {
                // 静默模式：不弹窗口，结果写日志文件，退出码 0=成功
                var sb = new StringBuilder();
                Action<string> log = s => { sb.AppendLine(s); Console.WriteLine(s); };
                var inst = new Installer(log, pct => { });
                int rc = 1;
                try {
                    // Both shortcut flags follow NoShortcut. Auto-start needs AutoStart set and
                    // NoAutoStart unset, so passing both leaves it off.
                    rc = inst.Install(opt.Dir, !opt.NoShortcut, !opt.NoShortcut,
                                      opt.AutoStart && !opt.NoAutoStart, !opt.NoStart);
                } catch (Exception ex) { log("❌ 静默安装异常：" + ex.Message); rc = 99; }
                try {
                    var lp = opt.LogPath;
                    // With no log path given, the log goes into the chosen or default install
                    // folder.
                    if (string.IsNullOrEmpty(lp)) lp = System.IO.Path.Combine(
                        opt.Dir.Length > 0 ? opt.Dir : Installer.DefaultDir(), "静默安装结果.log");
                    System.IO.File.WriteAllText(lp, sb.ToString(), Encoding.UTF8);
                } catch { }
                Environment.ExitCode = rc;
                return;
            }

            // 图形界面模式
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm(opt));
        }
    }
}
