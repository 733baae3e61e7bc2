/*
 * Tests the monitor window in this process by calling its sampling, paint and mouse handlers by
 * name. Private fields are read back and checked against /proc/meminfo, the drive list, the
 * process list and the saved position. Process tests start two background copies of a busy program
 * under a fresh name so that they lead the CPU order, and Dispose kills them. The constructor
 * deletes the position file before every test, so each window starts from the default corner
 * unless a test writes that file first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ResourceMonitor;
using Xunit;
using static Tests.Forms;

namespace Tests
{
    public class MonitorTests : IDisposable
    {
        /// <summary>
        /// Holds the window position as x,y text, for example 130,140 after the drag test.
        /// </summary>
        static readonly string PosFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysResourceMonitor.txt");
        string busy;

        public MonitorTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PosFile));
            File.Delete(PosFile);
        }

        public void Dispose()
        {
            if (busy == null) return;
            // Kills by process name, so both copies go even though they were never children of
            // this process.
            foreach (Process p in Named(busy)) p.Kill();
            File.Delete(Path.Combine(Path.GetTempPath(), busy));
        }

        static MainForm Open()
        {
            var f = new MainForm();
            f.Show();
            // Pumps pending messages so the shown window finishes its startup work before a test
            // reads its fields.
            Application.DoEvents();
            return f;
        }

        static void Mouse(MainForm f, string handler, Point at, int clicks = 1)
        {
            // Builds left-button event args at the given client point and invokes the named
            // handler directly, without real input.
            Call(f, handler, new MouseEventArgs(MouseButtons.Left, clicks, at.X, at.Y, 0));
        }

        static Point Center(RectangleF r) { return new Point((int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2)); }

        static Point DefaultCorner(Form f)
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The default corner is 24 pixels in from the right and bottom edges of the primary
            // screen's working area.
            return new Point(wa.Right - f.Width - 24, wa.Bottom - f.Height - 24);
        }

        /// <summary>
        /// Starts two busy processes of one new name, so that they top the list by CPU. They are
        /// left to the system's init, as Mono reads no CPU time of its own child processes.
        /// </summary>
        void StartBusyPair()
        {
            busy = "busy" + new Random().Next(10000, 99999);
            string exe = Path.Combine(Path.GetTempPath(), busy);
            File.Copy("/usr/bin/yes", exe, true);
            // Both copies are backgrounded, so sh returns at once and WaitForExit does not wait on
            // them.
            Shell(exe + " > /dev/null & " + exe + " > /dev/null &");
        }

        static void Shell(string command)
        {
            // The command is wrapped in double quotes for sh -c, so it must not contain double
            // quotes itself.
            Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }).WaitForExit();
        }

        static List<Process> Named(string name)
        {
            return Process.GetProcesses().Where(p => p.ProcessName == name).ToList();
        }

        static List<string> Rows(MainForm f, string field)
        {
            return Get<IList>(f, "procStats").Cast<object>().Select(s => s.GetType().GetField(field).GetValue(s).ToString()).ToList();
        }

        static ulong MemInfo(string key)
        {
            string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith(key + ":"));
            // meminfo gives sizes in kB. A line like MemTotal: 16384 kB splits into three parts,
            // and part 1 times 1024 gives 16777216 bytes.
            return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        }

        [Fact]
        public void StartShowsLiveFiguresInTheDefaultCorner()
        {
            // A fixed drive that is there at start and goes away while the window is open.
            string drive = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Shell("mount --bind " + NewHome() + " " + drive);
            using (MainForm f = Open())
            {
                var spin = Stopwatch.StartNew();
                // Busy-waits a full second so the CPU share measured between the opening sample
                // and this one reaches at least 1 percent.
                while (spin.ElapsedMilliseconds < 1000) { }
                Call(f, "Sample");
                Assert.InRange(Get<double>(f, "cpuPct"), 1, 100);
                // Two history points: one from opening the window and one from the explicit Sample
                // call.
                Assert.Equal(2, Get<List<float>>(f, "cpuHist").Count);
                Assert.Equal(MemInfo("MemTotal"), Get<ulong>(f, "ramTotal"));
                double used = MemInfo("MemTotal") - MemInfo("MemAvailable");
                // Memory changes between the two reads, so the used figure gets a 10 percent
                // margin either way.
                Assert.InRange(Get<ulong>(f, "ramUsed"), used * 0.9, used * 1.1);
                Assert.True(Get<long>(f, "prevIoRead") > 0);
                Assert.NotEmpty(Get<IDictionary>(f, "ifPrev"));
                int drives = Get<DriveInfo[]>(f, "drives").Length;
                Assert.True(drives > 0);
                // Height is 218, plus 17 per drive, plus 140 for the process list. With 3 drives
                // that is 218 + 51 + 140 = 409.
                Assert.Equal(218 + 17 * drives + 140, f.ClientSize.Height);
                Assert.Equal(DefaultCorner(f), f.Location);

                Assert.Contains(Get<DriveInfo[]>(f, "drives"), d => d.Name == drive);
                // The bind mount goes away after the drive list was taken, and painting that stale
                // list must not throw.
                Shell("umount " + drive + " && rmdir " + drive);
                using (var bmp = new Bitmap(f.Width, f.Height))
                using (Graphics g = Graphics.FromImage(bmp))
                    Call(f, "OnPaint", new PaintEventArgs(g, f.ClientRectangle));
            }
        }

        [Fact]
        public void ProcessListGroupsByNameAndTheHeaderSwitchesMemoryAndCpuOrder()
        {
            StartBusyPair();
            using (MainForm f = Open())
            {
                List<double> mem = Rows(f, "Mem").ConvertAll(double.Parse);
                Assert.Equal(8, mem.Count);
                Assert.Equal(mem.OrderByDescending(m => m), mem);

                // A pause gives the busy pair CPU time to show up between two process samples.
                System.Threading.Thread.Sleep(500);
                Call(f, "SampleProcesses");
                Point header = Center(Get<RectangleF>(f, "procHeaderRect"));
                // Down and up on the header's centre make one click, which switches the order to
                // CPU.
                Mouse(f, "OnMouseDown", header);
                Mouse(f, "OnMouseUp", header);
                List<double> cpu = Rows(f, "Cpu").ConvertAll(double.Parse);
                Assert.Equal(cpu.OrderByDescending(c => c), cpu);
                Assert.Equal(busy, Rows(f, "Name")[0]);
                // Both busy copies share one name, so they form a single row whose count is 2.
                Assert.Equal("2", Rows(f, "Count")[0]);

                Mouse(f, "OnMouseDown", header);
                Mouse(f, "OnMouseUp", header);
                Assert.Equal(mem.Count, Rows(f, "Mem").Count);
                Assert.False(Get<bool>(f, "sortByCpu"));
            }
        }

        [Fact]
        public void DoubleClickOnARowEndsEveryProcessOfThatNameAfterConfirming()
        {
            StartBusyPair();
            using (MainForm f = Open())
            {
                Get<ToolStripMenuItem>(f, "miSortCpu").PerformClick();
                System.Threading.Thread.Sleep(500);
                Call(f, "SampleProcesses");
                // Painting fills rowNames and rowHits in step, so a name's index in one finds its
                // hit rectangle in the other.
                f.Refresh();
                int row = Get<List<string>>(f, "rowNames").IndexOf(busy);
                Point at = Center(Get<List<RectangleF>>(f, "rowHits")[row]);
                var boxes = Answering(DialogResult.Yes, () => Mouse(f, "OnMouseDoubleClick", at, 2));
                Assert.StartsWith("确定结束 2 个「" + busy + "」进程?", Assert.Single(boxes));
                // Polls every 100 ms for up to 5 seconds until no process of that name is left.
                var wait = Stopwatch.StartNew();
                while (Named(busy).Count > 0 && wait.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(100);
                Assert.Empty(Named(busy));
            }
        }

        [Fact]
        public void CriticalNamesAreRefusedWhateverTheirCase()
        {
            using (MainForm f = Open())
            {
                // Even with Yes ready, a critical name in mixed case gets only the refusal box and
                // no confirmation.
                var boxes = Answering(DialogResult.Yes, () => Call(f, "ConfirmKill", "Svchost"));
                Assert.Equal("「Svchost」是系统关键进程, 不允许结束。", Assert.Single(boxes));
            }
        }

        [Fact]
        public void DraggedPositionIsSavedAndRestoredAndAnUnreachableOneFallsBack()
        {
            File.WriteAllText(PosFile, "100,120");
            using (MainForm f = Open())
            {
                Assert.Equal(new Point(100, 120), f.Location);
                Mouse(f, "OnMouseDown", new Point(10, 10));
                Mouse(f, "OnMouseMove", new Point(40, 30));
                Mouse(f, "OnMouseUp", new Point(40, 30));
                // Dragging from (10,10) to (40,30) moves the window by (30,20), from (100,120) to
                // (130,140). Closing the window then writes that position to the file.
                Assert.Equal(new Point(130, 140), f.Location);
                f.Close();
            }
            Assert.Equal("130,140", File.ReadAllText(PosFile));

            // A saved point far off every screen is ignored, and the window opens in the default
            // corner.
            File.WriteAllText(PosFile, "-9000,120");
            using (MainForm f = Open())
                Assert.Equal(DefaultCorner(f), f.Location);
        }

        [Fact]
        public void DoubleClickOnAnEmptyAreaTogglesTranslucency()
        {
            using (MainForm f = Open())
            {
                Mouse(f, "OnMouseDoubleClick", new Point(5, 5), 2);
                // Double-clicks on an empty spot flip opacity between 0.75 and 0.96, compared to
                // two decimal places.
                Assert.Equal(0.75, f.Opacity, 2);
                Mouse(f, "OnMouseDoubleClick", new Point(5, 5), 2);
                Assert.Equal(0.96, f.Opacity, 2);
            }
        }

        [Fact]
        public void MenuTurnsAutoStartOnAndOffAndHidesTheProcessList()
        {
            using (MainForm f = Open())
            {
                ToolStripMenuItem auto = Get<ToolStripMenuItem>(f, "miAuto");
                // One click writes the quoted path of this process's executable as the Run value,
                // and a second click deletes it.
                auto.PerformClick();
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue("SysResourceMonitor"));
                auto.PerformClick();
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Null(k.GetValue("SysResourceMonitor"));

                int height = f.ClientSize.Height;
                Get<ToolStripMenuItem>(f, "miProc").PerformClick();
                // Hiding the process list shrinks the client area by exactly the 140 pixels the
                // height formula reserves for it.
                Assert.Equal(height - 140, f.ClientSize.Height);
            }
        }
    }
}
