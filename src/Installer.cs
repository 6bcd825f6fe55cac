/*
 * Installs the bundled files by running fixed steps in order, and each step can stop with an exit
 * code or log a warning and go on. It checks disk space and write access, then extracts the zip
 * embedded as a manifest resource. After that it patches the config path, writes a batch
 * uninstaller and creates shortcuts through WScript.Shell COM. Next it records install info under
 * an HKCU key and sets or clears the Run autostart value. Finally it starts or probes the local
 * HTTP service, reads the request code from the bundled exe, and logs a summary. The registry key,
 * Run value name and port are shared by the installer, the uninstall script and the service
 * launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNo
{
    /// <summary>
    /// 安装器核心逻辑：解包内置 Python 运行时 + 程序文件，创建快捷方式，写注册表，
    /// 生成卸载脚本，并拉起 HTTP 接口服务。
    /// </summary>
    internal class Installer
    {
        public const string ProductName = "中衡域智能图片管理系统";
        public const string ShortcutName = "中衡域智能图片管理系统";          // 主程序快捷方式
        public const string McpShortcutName = "中衡域智能图片管理系统·MCP接口";  // MCP接口服务快捷方式
        /// <summary>
        /// The uninstall script deletes this same Run value, so changing it here also changes what
        /// the script removes.
        /// </summary>
        public const string RunValueName = "NORVENIX";   // 开机自启键值
        /// <summary>
        /// ReadReg, WriteReg, DefaultDir and the uninstall script all use this HKCU subkey.
        /// </summary>
        public const string RegKey = @"Software\中衡域智能图片管理系统";
        /// <summary>
        /// Used in the health URL, the service launch argument, the autostart command line and the
        /// stored Port value.
        /// </summary>
        public const int DefaultPort = 8765;
        public const string Version = "1.0.0";

        private readonly Action<string> _log;
        private readonly Action<int> _progress;

        public Installer(Action<string> log, Action<int> progress)
        {
            // Null callbacks become no-ops, so the rest of the class calls _log and _progress
            // without null checks.
            _log = log ?? (s => { });
            _progress = progress ?? (p => { });
        }

        private void Log(string fmt, params object[] a)
        {
            // With no arguments the text is passed through unformatted, so a message that contains
            // literal braces does not reach string.Format.
            _log(a.Length == 0 ? fmt : string.Format(fmt, a));
        }

        // ------------------------------------------------------------------ 入口

        /// <summary>执行安装。返回退出码（0 成功）。</summary>
        public int Install(string targetDir, bool desktopShortcut, bool startMenuShortcut,
                           bool autoStart, bool startService)
        {
            // Null or blank input falls back to DefaultDir. Trailing backslashes are stripped so
            // later joined and quoted paths do not end in one.
            targetDir = (targetDir ?? "").Trim().TrimEnd('\\');
            if (targetDir.Length == 0) targetDir = DefaultDir();

            Log("安装目录: {0}", targetDir);
            Log("安装版本: {0} ｜ 时间: {1}", Version, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Log("--------------------------------------------------------------------------");

            // 1. 磁盘空间
            try
            {
                string root = Path.GetPathRoot(targetDir);
                if (string.IsNullOrEmpty(root)) throw new Exception("安装目录不合法");
                DriveInfo di = new DriveInfo(root);
                long freeMb = di.AvailableFreeSpace / (1024 * 1024);
                // Integer MB arithmetic. A 200 MB payload needs 200*3+50 = 650 MB, and a 1.9 MB
                // payload counts as 1 MB, giving 53 MB.
                long needMb = (PayloadSize() / (1024 * 1024)) * 3 + 50;
                Log("目标磁盘 {0} 可用 {1} MB（本次约需 {2} MB）", di.Name, freeMb, needMb);
                if (freeMb < needMb)
                {
                    Log("❌ 磁盘空间不足：可用 {0} MB，至少需要 {1} MB", freeMb, needMb);
                    return 2;
                }
            }
            catch (Exception ex)
            {
                // Any exception here, such as a path with no root or a missing payload resource,
                // only skips the check. Only a confirmed shortfall returns exit code 2.
                Log("⚠ 磁盘检查跳过：{0}", ex.Message);
            }

            // 2. 目录可写
            try
            {
                // Writing and deleting a probe file shows real write access before extraction.
                // Failure returns 3, and nothing has been unpacked yet.
                Directory.CreateDirectory(targetDir);
                string probe = Path.Combine(targetDir, ".write_test.tmp");
                File.WriteAllText(probe, "ok", Encoding.UTF8);
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                Log("❌ 安装目录不可写：{0}", ex.Message);
                return 3;
            }

            // 3. 解包
            int count;
            try
            {
                // Returns 4 if the payload is missing or any entry could not be written. Entries
                // that were already written stay on disk.
                count = ExtractPayload(targetDir);
            }
            catch (Exception ex)
            {
                Log("❌ 解包失败：{0}", ex.Message);
                Log("   如果是「文件正被占用」，请先关闭正在运行的本软件再重试。");
                return 4;
            }
            Log("✅ 已释放全部文件：{0} 个", count);

            // 3.1 把 MCP接口配置.json 里的占位路径替换成真实安装目录
            //     （这样用户复制出去就能直接给 Agent 平台用，所有路径都是这台机器上的真实路径）
            try
            {
                string cfgPath = Path.Combine(targetDir, "MCP接口配置.json");
                if (File.Exists(cfgPath))
                {
                    string txt = File.ReadAllText(cfgPath, Encoding.UTF8);
                    if (txt.IndexOf("<安装目录>", StringComparison.Ordinal) >= 0)
                    {
                        // JSON needs escaped backslashes, so D:\App is inserted as D:\\App. The
                        // file is written back without a BOM.
                        string esc = targetDir.Replace("\\", "\\\\"); // JSON 里反斜杠要转义
                        txt = txt.Replace("<安装目录>", esc);
                        File.WriteAllText(cfgPath, txt, new UTF8Encoding(false));
                        Log("✅ MCP接口配置.json 已写入真实安装路径（可直接复制给 Agent 平台用）");
                    }
                    else
                    {
                        Log("· MCP接口配置.json 无需改写");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠ MCP接口配置.json 改写失败：{0}", ex.Message);
            }

            // 4. 卸载脚本
            try
            {
                // A failure here is only logged and does not change the exit code.
                WriteUninstaller(targetDir);
                Log("✅ 已生成卸载程序：卸载.bat");
            }
            catch (Exception ex)
            {
                Log("⚠ 卸载脚本生成失败：{0}", ex.Message);
            }

            // 5. 快捷方式：跟着 exe 走
            //    · 如果有 中衡域智能图片管理系统.exe（带内置 Python 运行时）→ 主快捷方式指向它
            //    · 否则回退到 pythonw + start_gui.py（便携版）
            string ico = Path.Combine(targetDir, "中衡域智能图片管理系统.ico");
            string pyw = Path.Combine(targetDir, "python\\pythonw.exe");
            string startPy = Path.Combine(targetDir, "start_gui.py");
            string exePath = Path.Combine(targetDir, ProductName + ".exe");
            string mcpBat = Path.Combine(targetDir, "启动MCP接口服务.bat");
            string checkBat = Path.Combine(targetDir, "检查接口连接.bat");

            bool hasExe = File.Exists(exePath);
            // The bundled exe, if present, wins. Otherwise the shortcut runs the embedded pythonw
            // with start_gui.py quoted as its argument.
            string mainTarget = hasExe ? exePath : pyw;
            string mainArgs = hasExe ? "" : ("\"" + startPy + "\"");

            int shortcutCount = 0;
            // Both desktop shortcuts share one try block. If the first fails, the second is not
            // attempted, and shortcutCount counts only those created.
            if (desktopShortcut)
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                try
                {
                    // 双击主快捷方式 → 打开本软件（主界面）
                    Shortcut.Create(Path.Combine(desktop, ShortcutName + ".lnk"),
                                    mainTarget, mainArgs, targetDir, ico,
                                    ShortcutName + " - 主界面");
                    shortcutCount++;
                    // MCP接口 → 直接拉起后台 HTTP 服务
                    Shortcut.Create(Path.Combine(desktop, McpShortcutName + ".lnk"),
                                    mcpBat, "", targetDir, ico,
                                    ShortcutName + " - MCP接口 HTTP 服务");
                    shortcutCount++;
                    Log("✅ 桌面快捷方式 2 个（主界面 + MCP接口）");
                }
                catch (Exception ex)
                {
                    Log("⚠ 桌面快捷方式创建失败：{0}", ex.Message);
                }
            }
            if (startMenuShortcut)
            {
                try
                {
                    string menuDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName);
                    Directory.CreateDirectory(menuDir);
                    Shortcut.Create(Path.Combine(menuDir, ShortcutName + ".lnk"),
                                    mainTarget, mainArgs, targetDir, ico, ShortcutName + " - 主界面");
                    Shortcut.Create(Path.Combine(menuDir, McpShortcutName + ".lnk"),
                                    mcpBat, "", targetDir, ico, ShortcutName + " - MCP接口 HTTP 服务");
                    Shortcut.Create(Path.Combine(menuDir, "检查接口连接.lnk"),
                                    checkBat, "", targetDir, ico, "检查 MCP 接口是否可以连接");
                    Shortcut.Create(Path.Combine(menuDir, "卸载.lnk"),
                                    Path.Combine(targetDir, "卸载.bat"), "", targetDir, ico, "卸载");
                    // The four are counted only when all succeed. A later failure leaves the
                    // earlier .lnk files in place but uncounted.
                    shortcutCount += 4;
                    Log("✅ 开始菜单快捷方式 4 个");
                }
                catch (Exception ex)
                {
                    Log("⚠ 开始菜单快捷方式创建失败：{0}", ex.Message);
                }
            }

            // 6. 注册表
            try
            {
                // Each WriteReg opens or creates the key anew. Rerunning the install overwrites
                // these four values.
                WriteReg("InstallDir", targetDir);
                WriteReg("InstallTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                WriteReg("Version", Version);
                WriteReg("Port", DefaultPort.ToString());
                Log("✅ 已写入安装信息（HKCU\\{0}）", RegKey);
            }
            catch (Exception ex)
            {
                Log("⚠ 注册表写入失败：{0}", ex.Message);
            }

            // 7. 开机自启（写 当前用户\Run）
            try
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // If the Run key cannot be opened, autostart is neither set nor cleared, and
                    // nothing is logged.
                    if (run != null)
                    {
                        if (autoStart)
                        {
                            // Always launches the service script through the embedded pythonw,
                            // even when the exe exists. Example: "<dir>\python\pythonw.exe"
                            // "<dir>\Agent接口服务.py" 8765.
                            run.SetValue(RunValueName,
                                "\"" + pyw + "\" \"" + Path.Combine(targetDir, "Agent接口服务.py") + "\" " + DefaultPort);
                            Log("✅ 已设置「MCP 接口服务」开机自动启动");
                        }
                        else
                        {
                            // Passing false means an absent value does not throw, so a rerun
                            // without autostart clears an earlier entry.
                            run.DeleteValue(RunValueName, false);
                            Log("· 未设置开机自启（可重跑安装程序再勾选）");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("⚠ 开机自启设置失败：{0}", ex.Message);
            }

            // 8. 拉起 HTTP 接口服务
            string health = "";
            bool healthy = false;
            if (startService)
            {
                // Can block for up to about 21 seconds while waiting for the service to answer.
                healthy = EnsureService(targetDir, out health);
            }
            else
            {
                // 未要求启动：只做一次健康检查，给用户一个状态
                healthy = HealthCheck(out health);
                Log("· 按参数要求未启动服务（当前健康检查：{0}）", healthy ? health : "未连接");
            }

            // 9. 读取本机申请码
            string reqCode = ReadRequestCode(targetDir);

            // 10. 完成头部（退出码/摘要）
            string summary = string.Format(
                "安装完成 ｜ 目录 {0} ｜ 文件 {1} 个 ｜ 快捷方式 {2} 个 ｜ HTTP接口服务 {3} ｜ 本机申请码 {4}",
                targetDir, count, shortcutCount,
                healthy ? ("已连接 " + health) : "未连接（请双击 启动MCP接口服务.bat）",
                reqCode.Length > 0 ? reqCode : "（读取失败）");
            Log("--------------------------------------------------------------------------");
            Log("✅ {0}", summary);
            if (reqCode.Length > 0)
            {
                Log("ℹ 本软件需要激活后才能使用主界面与接口功能。");
                Log("ℹ 请双击桌面「{0}」，把窗口里的「申请码」发给供应商，", ProductName);
                Log("   收到「激活码」后填入并点「立即激活」即可（申请码 {0}）。", reqCode);
            }
            // A failure to append to the log file is ignored. Once extraction has succeeded, the
            // method returns 0 whatever warnings were logged.
            try
            {
                string logPath = Path.Combine(targetDir, "安装日志.txt");
                File.AppendAllText(logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + summary + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }

            return 0;
        }

        /// <summary>通过内置 exe 的 --request-code 模式读取真实申请码（只计算，不弹窗）。</summary>
        private static string ReadRequestCode(string targetDir)
        {
            try
            {
                string exe = Path.Combine(targetDir, ProductName + ".exe");
                if (!File.Exists(exe)) return "";
                // A GUID-named temp file keeps parallel runs apart. The exe is expected to write
                // the code into this file.
                string tmp = Path.Combine(Path.GetTempPath(), "evlenor_req_" + Guid.NewGuid().ToString("N") + ".txt");
                ProcessStartInfo psi = new ProcessStartInfo(exe, "\"--request-code\" \"" + tmp + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = targetDir;
                using (Process p = Process.Start(psi))
                {
                    // Waits at most 20 s and does not kill a process that is still running. If the
                    // file does not exist yet, the result is empty.
                    if (p != null) p.WaitForExit(20000);
                }
                string code = "";
                if (File.Exists(tmp))
                {
                    code = File.ReadAllText(tmp, Encoding.UTF8).Trim();
                    File.Delete(tmp);
                }
                return code;
            }
            catch
            {
                return "";
            }
        }

        // ------------------------------------------------------------------ 解包

        private static long _payloadSize = -1;

        /// <summary>安装包内嵌的 zip 大小（用于磁盘空间检测）。</summary>
        public static long PayloadSize()
        {
            // -1 marks the value as not yet read. A zero-length resource is never cached and is
            // reopened on every call.
            if (_payloadSize > 0) return _payloadSize;
            using (Stream s = OpenPayload())
            {
                _payloadSize = s.Length;
            }
            return _payloadSize;
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with payload.zip in any case, since
        /// resource names carry a namespace prefix. Throws if there is none.
        /// </summary>
        private static Stream OpenPayload()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string n in asm.GetManifestResourceNames())
            {
                if (n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
                {
                    return asm.GetManifestResourceStream(n);
                }
            }
            throw new Exception("安装包内部数据缺失（未找到 payload.zip 资源）");
        }

        private int ExtractPayload(string targetDir)
        {
            Log("正在释放程序文件与内置 Python 运行时（约 {0} MB，请稍候）…",
                Math.Round(PayloadSize() / 1048576.0, 1));
            using (Stream payload = OpenPayload())
            {
                return ExtractZipStream(payload, targetDir);
            }
        }

        /// <summary>用 ZipArchive 解压。进度 0→100。</summary>
        private int ExtractZipStream(Stream zipStream, string targetDir)
        {
            int total = 0;
            int failed = 0;
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                // Counts directory entries too. Progress is files written divided by all entries,
                // so it can stay below 100 until the final _progress(100).
                int count = archive.Entries.Count; // 文件+目录 总数
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Zip paths use '/'. After conversion, a trailing separator marks a directory
                    // entry, which only creates the folder.
                    string name = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.Combine(targetDir, name);
                    if (name.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    string outDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                    try
                    {
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(dest, FileMode.Create,
                               FileAccess.Write, FileShare.None))
                        {
                            byte[] buf = new byte[81920];
                            int r;
                            while ((r = input.Read(buf, 0, buf.Length)) > 0)
                                output.Write(buf, 0, r);
                        }
                        total++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        // Only the first five failures are logged, so a large locked folder does
                        // not flood the log.
                        if (failed <= 5) Log("   ⚠ 写入失败 {0}：{1}", name, ex.Message);
                    }
                    // Reports every 40th written file. For example, with 400 entries and total =
                    // 120, it reports 30.
                    if (total % 40 == 0)
                        _progress((int)(100.0 * total / Math.Max(1, count)));
                }
            }
            _progress(100);
            // Thrown only after every entry has been tried, so one bad file does not stop the
            // others from being written.
            if (failed > 0) throw new Exception(string.Format("有 {0} 个文件写入失败", failed));
            return total;
        }


        // ------------------------------------------------------------------ 卸载脚本

        private void WriteUninstaller(string dir)
        {
            // Desktop and Start-menu paths are fixed when the script is written, and they point to
            // the installing user's folders.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string menu = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Switches the console to UTF-8 code page 65001 because the script text and paths
            // contain Chinese characters.
            sb.AppendLine("chcp 65001 >nul 2>&1");
            sb.AppendLine("title 卸载 " + ProductName + " · MCP接口");
            sb.AppendLine("echo ============================================================");
            sb.AppendLine("echo   正在卸载 " + ProductName + " · MCP接口");
            sb.AppendLine("echo ============================================================");
            sb.AppendLine("echo.");
            sb.AppendLine("echo [1/5] 停止 MCP 接口服务 ...");
            // Stops every process whose command line contains the service script name, including
            // ones started by autostart or the .bat file.
            sb.AppendLine("powershell -NoProfile -Command \"Get-CimInstance Win32_Process | Where-Object { $_.CommandLine -like '*Agent接口服务.py*' } | ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }\" >nul 2>&1");
            sb.AppendLine("echo [2/5] 清理开机自启 ...");
            // Uses the same Run value name and HKCU key as the install steps, so the script undoes
            // exactly what they wrote.
            sb.AppendLine("reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\" /v \"" + RunValueName + "\" /f >nul 2>&1");
            sb.AppendLine("echo [3/5] 清理安装信息 ...");
            sb.AppendLine("reg delete \"HKCU\\" + RegKey + "\" /f >nul 2>&1");
            sb.AppendLine("echo [4/5] 删除快捷方式 ...");
            sb.AppendLine("del /f /q \"" + Path.Combine(desktop, ShortcutName + ".lnk") + "\" >nul 2>&1");
            sb.AppendLine("del /f /q \"" + Path.Combine(desktop, McpShortcutName + ".lnk") + "\" >nul 2>&1");
            sb.AppendLine("rmdir /s /q \"" + menu + "\" >nul 2>&1");
            sb.AppendLine("echo [5/5] 删除程序目录 ...");
            // Leaves the install folder first so the console's current directory is not inside the
            // tree being removed.
            sb.AppendLine("cd /d \"%TEMP%\"");
            // This also deletes the running script itself, so the last lines form one block that cmd
            // reads whole before it runs. Output is not redirected, so any errors remain visible
            // before the pause.
            sb.AppendLine("(");
            sb.AppendLine("rmdir /s /q \"" + dir + "\"");
            sb.AppendLine("echo.");
            sb.AppendLine("echo 卸载完成。");
            sb.AppendLine("pause");
            sb.AppendLine(")");

            // No BOM: cmd would read it as part of the first command, so echo off would not apply.
            File.WriteAllText(Path.Combine(dir, "卸载.bat"), sb.ToString(), new UTF8Encoding(false));
        }


        // ------------------------------------------------------------------ HTTP

        public static bool HealthCheck(out string body)
        {
            body = "";
            try
            {
                // 4 s timeout. Success only needs the text "status" anywhere in the body, not any
                // particular value. Exceptions give false, and body may stay empty.
                body = HttpGet(string.Format("http://127.0.0.1:{0}/api/health", DefaultPort), 4000);
                return body.IndexOf("\"status\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        public static string HttpGet(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.Method = "GET";
            // No proxy, so the loopback request is never sent through a system proxy.
            req.Proxy = null;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// 保证 HTTP 接口服务在跑：已在跑直接返回；否则用内置 Python 拉起 Agent接口服务.py。
        /// </summary>
        public bool EnsureService(string dir, out string health)
        {
            health = "";
            string pyw = Path.Combine(dir, "python\\pythonw.exe");
            string agent = Path.Combine(dir, "Agent接口服务.py");

            // A service that already answers is reused, so no second instance is started.
            if (HealthCheck(out health))
            {
                Log("✅ HTTP 接口服务已在运行：{0}", health);
                return true;
            }

            if (!File.Exists(pyw) || !File.Exists(agent))
            {
                Log("❌ 启动失败：缺少 {0} 或 {1}", pyw, agent);
                return false;
            }

            // Same command line as the autostart entry: quoted script path followed by the port.
            ProcessStartInfo psi = new ProcessStartInfo(pyw, "\"" + agent + "\" " + DefaultPort);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            try
            {
                // The process is neither awaited nor kept here. The service keeps running after
                // the installer exits.
                Process.Start(psi);
                Log("· 已拉起 HTTP 接口服务（内置 Python，无窗口）");
            }
            catch (Exception ex)
            {
                Log("❌ 启动 HTTP 接口服务失败：{0}", ex.Message);
                return false;
            }

            // 30 tries with 700 ms between them gives about 21 s, which matches the timeout
            // message below.
            for (int i = 0; i < 30; i++)
            {
                System.Threading.Thread.Sleep(700);
                if (HealthCheck(out health))
                {
                    Log("✅ 已连接 HTTP 接口服务：http://127.0.0.1:{0}/api/health -> {1}", DefaultPort, health);
                    return true;
                }
            }
            Log("⚠ HTTP 接口服务启动后 21 秒内未响应；请双击「启动MCP接口服务.bat」查看原因");
            return false;
        }

        // ------------------------------------------------------------------ 注册表

        public static string DefaultDir()
        {
            // 1) 若本次是「更新安装」，沿用上次的安装目录
            try
            {
                string prev = ReadReg("InstallDir");
                // The previous directory is reused only if it still exists. A read error falls
                // through to the defaults.
                if (!string.IsNullOrEmpty(prev) && Directory.Exists(prev)) return prev;
            }
            catch { }
            // 2) 优先放到数据盘（不占 C 盘）
            if (Directory.Exists(@"D:\")) return @"D:\中衡域智能图片管理系统";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductName);
        }

        public static string ReadReg(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
            {
                if (k == null) return "";
                object v = k.GetValue(name);
                // A missing key or value gives an empty string. Any other value type is converted
                // with ToString.
                return v == null ? "" : v.ToString();
            }
        }

        private static void WriteReg(string name, string value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                // CreateSubKey opens the key if it exists and creates it if not.
                if (k != null) k.SetValue(name, value);
            }
        }
    }

    // ================================================================== 快捷方式

    internal static class Shortcut
    {
        /// <summary>用 WScript.Shell COM 创建 .lnk。</summary>
        public static void Create(string lnk, string target, string args, string workDir,
                                  string icon, string desc)
        {
            // The shell object is created late-bound from its ProgID and driven through
            // InvokeMember, so no interop assembly is referenced.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new Exception("系统缺少 WScript.Shell，无法创建快捷方式");
            object shell = Activator.CreateInstance(t);
            object sc = null;
            try
            {
                sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                    null, shell, new object[] { lnk });
                Type sct = sc.GetType();
                sct.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                sct.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { args });
                sct.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
                if (!string.IsNullOrEmpty(icon))
                    sct.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { icon + ",0" });
                sct.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { desc });
                sct.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            finally
            {
                // Both COM objects are released in finally, even when a property setter or Save
                // throws.
                if (sc != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }
    }

}
