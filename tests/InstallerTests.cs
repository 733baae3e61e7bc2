/*
 * Tests the installer end to end in two ways. Silent runs launch the installer's executable
 * against a fresh home folder and check exit codes, the installed files, the log and the removal.
 * Window runs build the form in this process and press its buttons, with each message box answered
 * in advance. Every installed program is compared byte for byte with the monitor assembly, and the
 * auto-run setting is read back from the per-user registry Run key.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Tests.Forms;

namespace Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Per-user Run key; RunValue reads the entry named SysResourceMonitor under it.
        /// </summary>
        const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static readonly string InstallerExe = typeof(Installer.MainForm).Assembly.Location;
        /// <summary>
        /// The installed program must equal these bytes exactly, in every test that checks it.
        /// </summary>
        static readonly byte[] Widget = File.ReadAllBytes(typeof(ResourceMonitor.MainForm).Assembly.Location);

        /// <summary>
        /// The default folder sits under the given home, so each test that passes a fresh home gets
        /// its own install location.
        /// </summary>
        static string DefaultDir(string home) { return Path.Combine(home, ".local/share/系统资源监控"); }

        /// <summary>
        /// Returns null both when the key is missing and when the value is absent, so a single
        /// Assert.Null covers either case.
        /// </summary>
        static object RunValue()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN_KEY))
                return k == null ? null : k.GetValue("SysResourceMonitor");
        }

        [Fact]
        public void SilentInstallThenSilentUninstall()
        {
            string home = NewHome(), dir = DefaultDir(home);
            Assert.Equal(0, Run(InstallerExe, home, "/S"));
            Assert.Equal(Widget, File.ReadAllBytes(Path.Combine(dir, "系统资源监控.exe")));
            Assert.Equal("v1.2", File.ReadAllText(Path.Combine(dir, "version.txt")));
            // Uninstall must remove the whole folder. The log under .config in the same home
            // outlives it and holds one line from each run.
            Assert.Equal(0, Run(InstallerExe, home, "/U"));
            Assert.False(Directory.Exists(dir));
            string log = File.ReadAllText(Path.Combine(home, ".config/系统资源监控-安装包.log"));
            Assert.Contains("静默安装完成: " + dir, log);
            Assert.Contains("静默卸载完成", log);
        }

        [Fact]
        public void SwitchesIgnoreCaseAndUninstallWinsOverInstall()
        {
            string home = NewHome(), dir = DefaultDir(home);
            // A dash prefix works like a slash, and upper or lower case are both accepted.
            Assert.Equal(0, Run(InstallerExe, home, "-S"));
            Assert.True(File.Exists(Path.Combine(dir, "系统资源监控.exe")));
            // With both an install and an uninstall switch given, the folder is removed, so the
            // uninstall switch decides.
            Assert.Equal(0, Run(InstallerExe, home, "/SILENT", "-u"));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void SilentRunsThatFailExitWithOne()
        {
            // A folder where the program file belongs: the install cannot write it and the
            // uninstall cannot delete it.
            string home = NewHome(), dir = DefaultDir(home);
            Directory.CreateDirectory(Path.Combine(dir, "系统资源监控.exe"));
            // Each failing silent run returns 1 and still appends its failure line to the log.
            Assert.Equal(1, Run(InstallerExe, home, "/s"));
            Assert.Equal(1, Run(InstallerExe, home, "/uninstall"));
            string log = File.ReadAllText(Path.Combine(home, ".config/系统资源监控-安装包.log"));
            Assert.Contains("静默安装失败", log);
            Assert.Contains("静默卸载失败", log);
        }

        [Fact]
        public void WindowInstallsIntoTheTypedOrTheDefaultFolderAndSetsOrClearsAutoRun()
        {
            string dir = Path.Combine(NewHome(), "装在这里");
            using (var f = new Installer.MainForm())
            {
                f.Show();
                Get<TextBox>(f, "txtDir").Text = dir;
                Get<CheckBox>(f, "chkAutoRun").Checked = true;
                // Answering presses No on the run-now question, and Assert.Single proves that no
                // other box appeared.
                var boxes = Answering(DialogResult.No, () => Get<Button>(f, "btnInstall").PerformClick());
                Assert.Contains("是否立即运行?", Assert.Single(boxes));
                Assert.Equal(Widget, File.ReadAllBytes(Path.Combine(dir, "系统资源监控.exe")));
                Assert.Equal("v1.2", File.ReadAllText(Path.Combine(dir, "version.txt")));
                // The Run value is the program path wrapped in double quotes.
                Assert.Equal("\"" + Path.Combine(dir, "系统资源监控.exe") + "\"", RunValue());
                Assert.Equal("安装完成: " + dir, Get<Label>(f, "lblStatus").Text);

                // A blank box means the default folder; auto-run off removes the Run value.
                string home = Environment.GetEnvironmentVariable("HOME");
                Get<TextBox>(f, "txtDir").Text = "  ";
                Get<CheckBox>(f, "chkAutoRun").Checked = false;
                Answering(DialogResult.No, () => Get<Button>(f, "btnInstall").PerformClick());
                // The form runs in this process, so its default folder is checked under this
                // process's HOME rather than under a fresh home.
                Assert.True(File.Exists(Path.Combine(DefaultDir(home), "系统资源监控.exe")));
                Assert.Null(RunValue());
            }
        }

        [Fact]
        public void WindowInstallThatCannotWriteItsFolderReportsFailure()
        {
            // A plain file stands where the folder should go, so the install cannot create the
            // folder and must report exactly one failure box.
            string blocked = Path.Combine(NewHome(), "a-file");
            File.WriteAllText(blocked, "");
            using (var f = new Installer.MainForm())
            {
                f.Show();
                Get<TextBox>(f, "txtDir").Text = blocked;
                var boxes = Answering(DialogResult.OK, () => Get<Button>(f, "btnInstall").PerformClick());
                Assert.StartsWith("安装失败: ", Assert.Single(boxes));
            }
        }

        [Fact]
        public void WindowUninstallFollowsTheTypedFolderAndRemovesEverything()
        {
            string home = NewHome(), dir = Path.Combine(home, "app");
            using (var f = new Installer.MainForm())
            {
                f.Show();
                TextBox box = Get<TextBox>(f, "txtDir");
                Button uninstall = Get<Button>(f, "btnUninstall");
                box.Text = dir;
                Get<CheckBox>(f, "chkAutoRun").Checked = true;
                Answering(DialogResult.No, () => Get<Button>(f, "btnInstall").PerformClick());
                // The uninstall button tracks the typed path as it changes: enabled for the folder
                // holding the install, disabled for its parent.
                Assert.True(uninstall.Enabled);
                box.Text = home;
                Assert.False(uninstall.Enabled);
                box.Text = dir;
                Assert.True(uninstall.Enabled);

                var boxes = Answering(DialogResult.Yes, () => uninstall.PerformClick());
                // Two boxes appear in order: the confirmation, answered Yes, and then the done
                // notice. Only the first line of each is compared.
                Assert.Equal(new[] { "确定卸载系统资源监控?", "卸载完成。" }, boxes.ConvertAll(b => b.Split('\n')[0]));
                Assert.False(Directory.Exists(dir));
                Assert.Null(RunValue());
                Assert.Equal("已卸载。", Get<Label>(f, "lblStatus").Text);
                Assert.False(uninstall.Enabled);

                // A chosen folder that holds other files keeps them; only the installed files go.
                File.WriteAllText(Path.Combine(home, "notes.txt"), "");
                box.Text = home;
                Answering(DialogResult.No, () => Get<Button>(f, "btnInstall").PerformClick());
                Answering(DialogResult.Yes, () => uninstall.PerformClick());
                Assert.Equal(new[] { "notes.txt" }, Array.ConvertAll(Directory.GetFiles(home), Path.GetFileName));
                Assert.True(Directory.Exists(Path.Combine(home, "Desktop")));
            }
        }
    }
}
