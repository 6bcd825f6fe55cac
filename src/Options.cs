/*
 * Turns installer command-line arguments into an Options object. Each argument is trimmed and
 * compared without regard to case against fixed switches. /DIR=, -DIR= and /LOG= keep the text
 * after the equals sign, with surrounding quotes removed.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreNo
{
    /// <summary>命令行参数。</summary>
    internal class Options
    {
        public string Dir = "";
        public bool Silent;
        public bool NoShortcut;
        public bool NoStart;
        public bool NoAutoStart;
        public bool AutoStart;
        public string LogPath = "";

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            foreach (string a in args)
            {
                string arg = a.Trim();
                // Matching uses the upper-cased copy, but values are cut from the original, so
                // /dir=D:\Apps keeps its casing. Unknown arguments are ignored, and a repeated
                // switch overwrites the earlier value.
                string u = arg.ToUpperInvariant();
                if (u == "/S" || u == "-S" || u == "/SILENT") o.Silent = true;
                else if (u.StartsWith("/DIR=")) o.Dir = arg.Substring(5).Trim('"');
                else if (u.StartsWith("-DIR=")) o.Dir = arg.Substring(5).Trim('"');
                else if (u == "/NOSHORTCUT") o.NoShortcut = true;
                else if (u == "/NOSTART") o.NoStart = true;
                else if (u == "/NOAUTOSTART") o.NoAutoStart = true;
                else if (u == "/AUTOSTART") o.AutoStart = true;
                else if (u.StartsWith("/LOG=")) o.LogPath = arg.Substring(5).Trim('"');
            }
            return o;
        }
    }
}
