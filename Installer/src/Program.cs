/*
 * Installs and removes a desktop monitoring tool whose program travels inside this assembly as the
 * embedded resource "GadgetExe". Main checks the command line and either runs a silent install or
 * uninstall against the default per-user folder with no window, or opens MainForm so the user can
 * pick a folder and options. Both paths share the same static helpers. KillRunning stops a running
 * copy before files are written or deleted, and ReadGadget supplies the exe bytes. CreateShortcut
 * and RemoveShortcut manage the desktop link, and SetAutoRun edits the current user's Run key.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Installer
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // 先记下启动参数: 静默安装有时只是一闪而过, 必须留可查的执行记录。
            string[] args = Environment.GetCommandLineArgs();
            MainForm.WriteLog("启动参数: [" + string.Join("] [", args) + "]");
            // 静默模式: 带参数时不弹窗, 直接安装/卸载默认位置 (便于批量或脚本调用)。
            bool silent = false, uninstall = false;
            // Switches match case-insensitively in any position. /u also sets silent, so "/u"
            // alone uninstalls with no window. The first argument is the installer's own path and
            // never matches.
            foreach (string a in args)
            {
                string v = a.ToLowerInvariant();
                if (v == "/s" || v == "-s" || v == "/silent") silent = true;
                if (v == "/u" || v == "-u" || v == "/uninstall") { uninstall = true; silent = true; }
            }
            if (silent)
            {
                if (uninstall) MainForm.SilentUninstall();
                else MainForm.SilentInstall();
                // Silent mode returns before any Windows Forms setup, so its results show only in
                // the log and in an exit code of 1 on failure.
                return;
            }
            // Both calls must come before the first form is created, which is why they come only
            // after the silent branch has returned.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    public class MainForm : Form
    {
        /// <summary>
        /// The exe name without ".exe" is also the process name KillRunning searches for. RUN_NAME
        /// is the value SetAutoRun writes and RemoveInstall deletes. Renaming either means entries
        /// left by earlier installs are no longer found.
        /// </summary>
        const string APP_EXE = "系统资源监控.exe";
        const string APP_NAME = "系统资源监控";
        const string VERSION = "v1.2";
        const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RUN_NAME = "SysResourceMonitor";

        // 安装过程日志: 静默安装常被误判为"闪一下就没了", 留可查的记录。
        static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "系统资源监控-安装包.log");
        /// <summary>
        /// A per-user folder, so no administrator rights are needed. Silent mode always uses this
        /// path, whatever was typed into the form.
        /// </summary>
        static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APP_NAME); }
        }

        private TextBox txtDir;
        private CheckBox chkDesktop;
        private CheckBox chkAutoRun;
        private Button btnInstall;
        private Button btnUninstall;
        private Button btnExit;
        private Label lblStatus;

        /// <summary>
        /// Re-read from the text box on every access, and blank or whitespace-only text falls back
        /// to DefaultDir. For example, "   " gives DefaultDir and " D:\Tools " gives "D:\Tools".
        /// TargetExe and Installed derive from it each time, so they follow the box as the user
        /// types.
        /// </summary>
        string Dir
        {
            get { return txtDir.Text.Trim().Length > 0 ? txtDir.Text.Trim() : DefaultDir; }
        }
        string TargetExe { get { return Path.Combine(Dir, APP_EXE); } }
        bool Installed { get { return File.Exists(TargetExe); } }

        public MainForm()
        {
            Text = "系统资源监控 " + VERSION + " 安装程序";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 250);

            Label title = new Label();
            title.Text = APP_NAME + "  " + VERSION;
            title.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            title.Location = new Point(16, 12); title.AutoSize = true;
            Controls.Add(title);

            Label intro = new Label();
            intro.Text = "Windows 桌面资源监控小工具 · 零依赖 · 不联网 · 卸载干净";
            intro.ForeColor = Color.FromArgb(110, 110, 110);
            intro.Location = new Point(18, 46); intro.AutoSize = true;
            Controls.Add(intro);

            Label dirLbl = new Label();
            dirLbl.Text = "安装位置:"; dirLbl.Location = new Point(16, 82); dirLbl.AutoSize = true;
            Controls.Add(dirLbl);

            txtDir = new TextBox();
            txtDir.Text = DefaultDir;
            txtDir.Location = new Point(84, 78); txtDir.Width = 288;
            // Each edit re-checks whether the exe exists in the typed folder, so the Uninstall
            // button follows the path being typed.
            txtDir.TextChanged += delegate { RefreshButtons(); };
            Controls.Add(txtDir);

            Button browse = new Button();
            browse.Text = "浏览..."; browse.Location = new Point(380, 76); browse.Size = new Size(72, 24);
            browse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择安装位置:";
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
                }
            };
            Controls.Add(browse);

            chkDesktop = new CheckBox();
            chkDesktop.Text = "创建桌面快捷方式"; chkDesktop.Checked = true;
            chkDesktop.Location = new Point(84, 112); chkDesktop.AutoSize = true;
            Controls.Add(chkDesktop);

            chkAutoRun = new CheckBox();
            chkAutoRun.Text = "开机自动运行"; chkAutoRun.Checked = false;
            chkAutoRun.Location = new Point(84, 138); chkAutoRun.AutoSize = true;
            Controls.Add(chkAutoRun);

            btnInstall = new Button();
            btnInstall.Text = "安装"; btnInstall.Location = new Point(84, 178); btnInstall.Size = new Size(96, 34);
            btnInstall.Click += delegate { DoInstall(); };
            Controls.Add(btnInstall);

            btnUninstall = new Button();
            btnUninstall.Text = "卸载"; btnUninstall.Location = new Point(194, 178); btnUninstall.Size = new Size(96, 34);
            btnUninstall.Click += delegate { DoUninstall(); };
            Controls.Add(btnUninstall);

            btnExit = new Button();
            btnExit.Text = "退出"; btnExit.Location = new Point(304, 178); btnExit.Size = new Size(96, 34);
            btnExit.Click += delegate { Close(); };
            Controls.Add(btnExit);

            lblStatus = new Label();
            lblStatus.ForeColor = Color.FromArgb(110, 110, 110);
            lblStatus.Location = new Point(18, 224); lblStatus.AutoSize = true;
            Controls.Add(lblStatus);

            // txtDir gets its text before its TextChanged handler is attached, so RefreshButtons
            // first runs here, once btnUninstall and lblStatus exist.
            RefreshButtons();
        }

        void RefreshButtons()
        {
            btnUninstall.Enabled = Installed;
            lblStatus.Text = Installed ? "检测到已安装, 可直接卸载或重新安装(覆盖升级)。" : "就绪。";
        }

        /// <summary>
        /// Any running copy is stopped first so the exe can be overwritten. Then the folder is
        /// created if missing and both files are written, replacing an earlier install. Shortcut
        /// and autorun errors are swallowed in their helpers, so only file and folder errors reach
        /// the catch.
        /// </summary>
        void DoInstall()
        {
            try
            {
                KillRunning();
                Directory.CreateDirectory(Dir);
                File.WriteAllBytes(TargetExe, ReadGadget());
                File.WriteAllText(Path.Combine(Dir, "version.txt"), VERSION);
                if (chkDesktop.Checked)
                    CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Dir);
                // Runs whether or not the box is ticked, so unticking it on a reinstall deletes an
                // existing Run entry.
                SetAutoRun(Dir, chkAutoRun.Checked);
                RefreshButtons();
                lblStatus.Text = "安装完成: " + Dir;
                DialogResult r = MessageBox.Show(this,
                    "安装完成!\n\n安装位置: " + Dir + "\n\n是否立即运行?",
                    APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                {
                    // A failed launch is ignored because the install itself has already succeeded.
                    try { Process.Start(TargetExe); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "安装失败: " + ex.Message + "\n\n若提示文件被占用, 请先退出正在运行的系统资源监控。",
                    APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Works on the folder currently shown in the text box. RemoveInstall throws only when the
        /// folder's files still can't be removed after all its retries.
        /// </summary>
        void DoUninstall()
        {
            DialogResult r = MessageBox.Show(this,
                "确定卸载系统资源监控?\n\n将删除程序文件、桌面快捷方式和开机自启设置。",
                APP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            try
            {
                RemoveInstall(Dir);
                RefreshButtons();
                lblStatus.Text = "已卸载。";
                MessageBox.Show(this, "卸载完成。", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "卸载失败: " + ex.Message, APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------- 静默模式 (/S 安装, /U 静默卸载) ----------
        internal static void WriteLog(string msg)
        {
            // Stamps only the time of day, so runs on different days can't be told apart. A failed
            // write is dropped so logging can never abort an install or uninstall.
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss") + "  " + msg + "\r\n"); }
            catch { }
        }

        /// <summary>
        /// Does what DoInstall does with fixed choices: the default folder, a desktop shortcut, and
        /// autorun off, which removes any existing Run entry.
        /// </summary>
        internal static void SilentInstall()
        {
            try
            {
                WriteLog("静默安装开始");
                KillRunning();
                string dir = DefaultDir;
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, APP_EXE), ReadGadget());
                File.WriteAllText(Path.Combine(dir, "version.txt"), VERSION);
                CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), dir);
                SetAutoRun(dir, false);
                WriteLog("静默安装完成: " + dir);
            }
            catch (Exception ex)
            {
                // The whole exception, including its stack trace, is logged, not just the message.
                WriteLog("静默安装失败: " + ex);
                Environment.ExitCode = 1;
            }
        }

        internal static void SilentUninstall()
        {
            try
            {
                WriteLog("静默卸载开始");
                RemoveInstall(DefaultDir);
                WriteLog("静默卸载完成");
            }
            catch (Exception ex)
            {
                WriteLog("静默卸载失败: " + ex);
                Environment.ExitCode = 1;
            }
        }

        // 卸载的实际动作: 结束进程 -> 删快捷方式 -> 删开机自启 -> 删目录。
        static void RemoveInstall(string dir)
        {
            KillRunning();
            RemoveShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            try
            {
                // OpenSubKey returns null when the Run key is absent, and DeleteValue with false
                // doesn't throw for a missing value. Any other registry error is ignored so file
                // removal still goes ahead.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN_KEY, true))
                    if (k != null) k.DeleteValue(RUN_NAME, false);
            }
            catch { }
            // Up to 11 attempts (i = 0..10) with 300 ms between them, about 3 s in all, give a
            // just-killed process time to release the folder. After the 11th failure the exception
            // is rethrown, so uninstall reports failure. Only the two files that install writes are
            // deleted, as the folder may be one the user chose that holds other files; the folder
            // goes only when nothing else is left in it, and a missing folder counts as removed.
            for (int i = 0; ; i++)
            {
                try
                {
                    if (Directory.Exists(dir))
                    {
                        File.Delete(Path.Combine(dir, APP_EXE));
                        File.Delete(Path.Combine(dir, "version.txt"));
                        if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    WriteLog("删除目录第 " + (i + 1) + " 次失败: " + ex.Message);
                    if (i >= 10) throw; // 仍删不掉再报错, 别让用户看到"卸载完成"却装着
                    Thread.Sleep(300);
                }
            }
        }

        // ---------- 文件操作 ----------
        static byte[] ReadGadget()
        {
            Assembly self = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly. A null stream means it isn't in
            // the assembly, which is reported as an incomplete package.
            using (Stream s = self.GetManifestResourceStream("GadgetExe"))
            {
                if (s == null) throw new InvalidOperationException("内嵌主程序缺失, 安装包不完整。");
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        static void KillRunning()
        {
            string name = Path.GetFileNameWithoutExtension(APP_EXE);
            // Matches by process name only, so every process with that name is stopped, wherever
            // it was started from. Kill errors, such as a process that has already exited, are
            // ignored.
            Process[] ps = Process.GetProcessesByName(name);
            foreach (Process p in ps)
            {
                try { p.Kill(); }
                catch { }
            }
            // Kill 只是发出结束信号, 不等进程真正退出: 此时紧接着 Directory.Delete
            // 会因 exe 仍被占用而抛 IOException, 卸载/升级就报"失败"。必须等句柄放开。
            foreach (Process p in ps)
            {
                // Each process gets up to 3000 ms, so three stuck copies could delay the install
                // by about 9 s before the extra 300 ms pause.
                try { p.WaitForExit(3000); }
                catch { }
                try { p.Dispose(); }
                catch { }
            }
            // 给内核一点时间回收 exe 映像的文件句柄
            if (ps.Length > 0) Thread.Sleep(300);
        }

        // 用 WshShell COM 创建快捷方式 (.lnk)。任何原因失败都不影响安装主体。
        static void CreateShortcut(string dir, string installDir)
        {
            try
            {
                string lnk = Path.Combine(dir, "系统资源监控.lnk");
                // Returns null when WScript.Shell isn't registered. CreateInstance then throws and
                // the catch quietly skips the shortcut.
                Type wshType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(wshType);
                dynamic sc = shell.CreateShortcut(lnk);
                sc.TargetPath = Path.Combine(installDir, APP_EXE);
                sc.WorkingDirectory = installDir;
                // ",0" selects the first icon stored in the exe.
                sc.IconLocation = Path.Combine(installDir, APP_EXE) + ",0";
                sc.Save();
            }
            catch { }
        }

        // 删除单个快捷方式(文件不在也算成功): 删不掉时稍等重试, 最多 3 次。
        static void RemoveShortcut(string dir)
        {
            string lnk = Path.Combine(dir, "系统资源监控.lnk");
            // File.Delete doesn't throw for a missing file, so the usual case returns on the first
            // pass. After three failures it gives up silently, unlike the folder removal, which
            // rethrows.
            for (int i = 0; i < 3; i++)
            {
                try { File.Delete(lnk); return; }
                catch { Thread.Sleep(300); }
            }
        }

        // 用户级开机启动项: HKCU\...\Run (无需管理员权限)。
        static void SetAutoRun(string dir, bool on)
        {
            try
            {
                // CreateSubKey opens the key for writing or creates it. The exe path is quoted so
                // a folder containing spaces still starts correctly at logon.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    if (on) k.SetValue(RUN_NAME, "\"" + Path.Combine(dir, APP_EXE) + "\"");
                    else k.DeleteValue(RUN_NAME, false);
                }
            }
            catch { }
        }
    }
}
