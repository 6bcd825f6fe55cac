/*
 * Gives each test its own temp install folder. Afterwards it stops the service a test started
 * (the pid is in the health answer), removes the Run value and the HKCU key that the install wrote,
 * and deletes the folder. Tests share the fixed port and HKCU, so they run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelreNo.Tests
{
    public abstract class InstallTestBase : IDisposable
    {
        protected const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "welreno_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            string health;
            if (Installer.HealthCheck(out health))
            {
                using (Process p = Process.GetProcessById(int.Parse(Regex.Match(health, "\"pid\":\\s*(\\d+)").Groups[1].Value)))
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (run != null) run.DeleteValue(Installer.RunValueName, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(Installer.RegKey, false);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
