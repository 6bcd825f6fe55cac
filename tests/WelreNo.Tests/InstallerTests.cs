/*
 * Installer.Install steps 1-10 (jobs J4-J11), called as Program and SetupForm call it, into a temp
 * folder with the bundle that the build embeds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace WelreNo.Tests
{
    public class InstallerTests : InstallTestBase
    {
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Collects every progress value in the order reported; J4 checks only that the last one is
        /// 100.
        /// </summary>
        private readonly List<int> _progress = new List<int>();

        /// <summary>
        /// Both switches default to off, so most tests neither write the Run value nor leave a
        /// service process running for Dispose to kill.
        /// </summary>
        private int Install(bool autoStart = false, bool startService = false)
        {
            // Returns Install's exit code unchanged: these tests expect 0 on success and 4 when
            // one bundle entry can't be written.
            return new Installer(_log.Add, _progress.Add).Install(Dir, true, true, autoStart, startService);
        }

        private string Summary
        {
            // Single throws unless exactly one completion line was logged, so each test that reads
            // Summary also checks that there is one and only one.
            get { return _log.Single(l => l.StartsWith("✅ 安装完成")); }
        }

        [Fact]
        public void J4_EveryBundleFileIsWrittenAndProgressEndsAt100()
        {
            Assert.Equal(0, Install());
            foreach (string f in new[] { "MCP接口配置.json", "Agent接口服务.py", "启动MCP接口服务.bat", "检查接口连接.bat",
                                         "中衡域智能图片管理系统.exe", Path.Combine("python", "pythonw.exe") })
                Assert.True(File.Exists(Path.Combine(Dir, f)), f);
            Assert.Equal(100, _progress.Last());
            // Six matches the six bundle entries checked above, so the summary's count covers
            // every entry.
            Assert.Contains("文件 6 个", Summary);
        }

        [Fact]
        public void J4_AnEntryThatCannotBeWrittenGivesCode4AfterTheOthers()
        {
            // A directory that takes the entry's file name makes writing that one file fail while
            // the folder stays writable for the rest.
            Directory.CreateDirectory(Path.Combine(Dir, "Agent接口服务.py"));
            Assert.Equal(4, Install());
            Assert.Contains(_log, l => l.StartsWith("   ⚠ 写入失败 Agent接口服务.py"));
            // The other entries are still written, so one failed entry does not stop the loop.
            Assert.True(File.Exists(Path.Combine(Dir, "MCP接口配置.json")));
            Assert.True(File.Exists(Path.Combine(Dir, "python", "pythonw.exe")));
        }

        [Fact]
        public void J5_ConfigHoldsTheRealFolderAndStaysJson()
        {
            Install();
            byte[] json = File.ReadAllBytes(Path.Combine(Dir, "MCP接口配置.json"));
            Assert.DoesNotContain("<安装目录>", Encoding.UTF8.GetString(json));
            // The JSON reader rejects an invalid escape, so this load fails if the folder was put
            // in with unescaped backslashes; it maps each key, here "command", to an element of
            // that name.
            XDocument doc = XDocument.Load(JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max));
            Assert.Equal(Dir + @"\python\pythonw.exe", doc.Descendants("command").Single().Value);
        }

        [Fact]
        public void J6_UninstallerRemovesTheSameRunValueKeyAndShortcuts()
        {
            Install();
            string bat = File.ReadAllText(Path.Combine(Dir, "卸载.bat"));
            // These must name the same Run value and HKCU key that the install writes, or the
            // uninstaller would leave them behind.
            Assert.Contains(@"reg delete ""HKCU\Software\Microsoft\Windows\CurrentVersion\Run"" /v ""NORVENIX"" /f", bat);
            Assert.Contains(@"reg delete ""HKCU\Software\中衡域智能图片管理系统"" /f", bat);
            Assert.Contains(Installer.McpShortcutName + ".lnk", bat);
            // The folder is quoted so a path with spaces is removed as one argument.
            Assert.Contains("rmdir /s /q \"" + Dir + "\"", bat);
        }

        [Fact]
        public void J7_ShortcutsThatCannotBeMadeAreWarnedAndNotCounted()
        {
            Assert.Equal(0, Install());
            // Shortcut failures only add warnings: the exit code stays 0 and the summary counts
            // none made.
            Assert.Contains(_log, l => l.StartsWith("⚠ 桌面快捷方式创建失败"));
            Assert.Contains(_log, l => l.StartsWith("⚠ 开始菜单快捷方式创建失败"));
            Assert.Contains("快捷方式 0 个", Summary);
        }

        [Fact]
        public void J8_InstallInfoIsStoredAndOfferedNextTimeWhileTheFolderStands()
        {
            Install();
            Assert.Equal(Dir, Installer.ReadReg("InstallDir"));
            Assert.Equal("1.0.0", Installer.ReadReg("Version"));
            Assert.Equal("8765", Installer.ReadReg("Port"));
            // DefaultDir offers the stored folder only while it exists; once it is deleted another
            // default is returned.
            Assert.Equal(Dir, Installer.DefaultDir());
            Directory.Delete(Dir, true);
            Assert.NotEqual(Dir, Installer.DefaultDir());
        }

        [Fact]
        public void J9_AutostartIsSetThenRemovedByALaterInstall()
        {
            Install(autoStart: true);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // Expected form: quoted pythonw.exe path, quoted script path, then the port 8765
                // unquoted.
                string cmd = (string)run.GetValue("NORVENIX");
                Assert.StartsWith("\"" + Dir, cmd);
                Assert.Contains("pythonw.exe\" \"", cmd);
                Assert.EndsWith("Agent接口服务.py\" 8765", cmd);
            }
            // A later install without autostart deletes the value rather than leaving the old one
            // in place.
            Install(autoStart: false);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(run.GetValue("NORVENIX"));
        }

        [Fact]
        public void J10_ServiceIsStartedFromTheFolderThenReused()
        {
            Assert.Equal(0, Install(startService: true));
            Assert.Contains(_log, l => l.StartsWith("✅ 已连接 HTTP 接口服务"));
            string health;
            Assert.True(Installer.HealthCheck(out health));
            // The summary repeats the health answer word for word after "已连接 ".
            Assert.Contains("已连接 " + health, Summary);

            // The service from the first call is still up, so EnsureService reports it as running;
            // a null progress callback is accepted here, and Dispose kills the process by the pid
            // in the health answer.
            Assert.True(new Installer(_log.Add, null).EnsureService(Dir, out health));
            Assert.StartsWith("✅ HTTP 接口服务已在运行", _log.Last());
        }

        [Fact]
        public void J11_SummaryNamesTheRequestCodeAndIsAppendedToTheLog()
        {
            Install();
            // Four groups of four uppercase hex digits, the stub's request-code format, must end
            // the summary.
            Assert.Matches("本机申请码 [0-9A-F]{4}(-[0-9A-F]{4}){3}$", Summary);
            Assert.Contains(_log, l => l.StartsWith("ℹ 本软件需要激活后"));
            // Substring(2) drops the leading mark and its space, so the log file must hold the
            // rest of the summary line.
            Assert.Contains(Summary.Substring(2), File.ReadAllText(Path.Combine(Dir, "安装日志.txt")));
        }
    }
}
