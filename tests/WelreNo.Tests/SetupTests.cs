/*
 * The setup started as a user starts it: the built exe with /S (J1), and the window that Program
 * opens without /S, installing and then opening the installed program (J2, J3).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelreNo.Tests
{
    public class SetupTests : InstallTestBase
    {
        private static int RunSilent(string args, out string console)
        {
            // "/S" is always put first, so every run of this helper is silent and never opens the
            // window.
            var psi = new ProcessStartInfo(typeof(Installer).Assembly.Location, "/S " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to its end before waiting, so a full pipe cannot block
                // the child while the test waits for it.
                console = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void J1_SilentInstallExitsWithItsCodeAndWritesTheResultLog()
        {
            // The log sits beside Dir, not inside it, so Dispose's folder deletion does not remove
            // it; the test deletes it itself.
            string log = Dir + ".log", console;
            Assert.Equal(0, RunSilent("\"/DIR=" + Dir + "\" /NOSHORTCUT /NOSTART \"/LOG=" + log + "\"", out console));
            Assert.Contains("✅ 安装完成", console);
            Assert.True(File.Exists(Path.Combine(Dir, "中衡域智能图片管理系统.exe")));
            // The /LOG file must hold the same text that went to the console, ignoring surrounding
            // whitespace.
            Assert.Equal(console.Trim(), File.ReadAllText(log).Trim());

            // 目标路径的上级是一个文件：目录不可写，退出码 3，❌ 写进 /LOG 指定的日志
            string bad = Path.Combine(Dir, "中衡域智能图片管理系统.exe", "sub");
            // The same log path is reused, so the failure run overwrites or extends it and the ❌
            // line must be found there.
            Assert.Equal(3, RunSilent("\"/DIR=" + bad + "\" /NOSHORTCUT /NOSTART \"/LOG=" + log + "\"", out console));
            Assert.Contains("❌ 安装目录不可写", File.ReadAllText(log));
            File.Delete(log);
        }

        [Fact]
        public void J2_J3_WindowInstallsThenOpensTheInstalledProgram()
        {
            Exception error = null;
            bool boxSeen = false;
            int started = 0;
            string buttonText = null;
            var ui = new Thread(() =>
            {
                try
                {
                    var form = new SetupForm(Options.Parse(new[] { "/DIR=" + Dir, "/AUTOSTART" }));
                    // Single fails if no button, or more than one, carries this text.
                    Button install = form.Controls.OfType<Button>().Single(b => b.Text == "开始安装");
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    timer.Tick += delegate
                    {
                        // 先关掉「安装成功」框，下一拍回到主消息循环后再按「打开软件」
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "安装成功");
                        if (box != null) { boxSeen = true; box.Close(); return; }
                        // Until the box has appeared, ticks do nothing while the install is still
                        // running.
                        if (!boxSeen) return;
                        timer.Stop();
                        // Read before clicking: after a successful install the button must have
                        // changed its text to "打开软件".
                        buttonText = install.Text;
                        install.PerformClick();
                        // The opened program is found and killed here, so it does not outlive the
                        // test.
                        started = WaitForProcess(Path.Combine(Dir, "中衡域智能图片管理系统.exe"));
                        form.Close();
                    };
                    // The timer is started only after the install click has been issued.
                    form.Shown += delegate { install.PerformClick(); timer.Start(); };
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; }
            });
            // Windows Forms needs a single-threaded apartment thread for its message loop.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromMinutes(2)), "window still open");
            // An exception caught on the UI thread is rethrown here so it fails the test instead
            // of being lost.
            if (error != null) throw error;
            Assert.True(boxSeen);
            Assert.Equal("打开软件", buttonText);
            Assert.NotEqual(0, started);
            Assert.True(File.Exists(Path.Combine(Dir, "卸载.bat")));
            // /AUTOSTART in the window's options must have written the Run value; the "" default
            // makes a missing value fail.
            Assert.NotEqual("", (string)Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(RunKey).GetValue(Installer.RunValueName, ""));
        }

        // 在 /proc 里找命令行含该 exe 的进程，找到后结束它并返回其 pid
        private static int WaitForProcess(string exe)
        {
            // Up to 100 passes 200 ms apart, about 20 seconds, before giving up with 0.
            for (int i = 0; i < 100; i++)
            {
                foreach (string d in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    // Only numeric directory names under /proc are processes.
                    if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                    string cmd;
                    // A process that has exited or whose cmdline cannot be read is skipped.
                    try { cmd = File.ReadAllText(Path.Combine(d, "cmdline")); } catch { continue; }
                    // The cmdline file separates arguments with NUL characters, but the full exe
                    // path still matches as one argument.
                    if (!cmd.Contains(exe)) continue;
                    using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(); }
                    return pid;
                }
                Thread.Sleep(200);
            }
            return 0;
        }
    }
}
