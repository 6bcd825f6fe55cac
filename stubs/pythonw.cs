/*
 * Stand-in for the bundle's python\pythonw.exe (the real Windows Python runtime is not in this
 * repository). Hands its arguments to this machine's python3, waits for it and returns its exit
 * code.
 */
using System.Diagnostics;
using System.Linq;

internal static class PythonW {
    static int Main(string[] args) {
        var psi = new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\"")));
        psi.UseShellExecute = false;
        using (var p = Process.Start(psi)) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
