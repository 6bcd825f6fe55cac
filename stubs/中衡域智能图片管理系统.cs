/*
 * Stand-in for the bundle's 中衡域智能图片管理系统.exe (the real image manager is not in this
 * repository). With --request-code FILE it writes this machine's request code (its name and user,
 * hashed) into FILE; with no arguments it opens a plain window that shows that code. It activates
 * nothing and takes no key.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class ImageManager {
    [STAThread]
    static void Main(string[] args) {
        string code = RequestCode();
        if (args.Length == 2 && args[0] == "--request-code") {
            File.WriteAllText(args[1], code, Encoding.UTF8);
            return;
        }
        var form = new Form { Text = "中衡域智能图片管理系统", ClientSize = new Size(420, 120) };
        form.Controls.Add(new Label { Text = "本机申请码：" + code, Dock = DockStyle.Fill,
                                      TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(form);
    }

    // 申请码：机器名 + 用户名的 SHA-256 前 8 字节，分 4 组
    static string RequestCode() {
        using (var sha = SHA256.Create()) {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
            string hex = BitConverter.ToString(h, 0, 8).Replace("-", "");
            return string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
        }
    }
}
