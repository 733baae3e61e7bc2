/*
 * Runs a small borderless, always-on-top window that samples system load and paints it as bars, a
 * CPU sparkline and text lines. The constructor builds fonts, brushes and the menu, sizes the
 * window and restores its position, then starts a one-second timer. Each tick calls Sample for
 * CPU, memory, disk and network rates, calls SampleProcesses at most every two seconds while the
 * process list is shown, and invalidates so OnPaint redraws from the shared fields. OnPaint also
 * records row and header hit rectangles, which the mouse handlers read to select, sort or end
 * processes by name. The window position is saved to a text file on close, and autostart is kept
 * in the current user's Run registry key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ResourceMonitor
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread; Main runs the message
        /// loop with one MainForm and returns when that form closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, which is why it comes before Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Timer ticks, painting and mouse events all run on the UI thread, so the sampling, drawing
    /// and selection fields below are shared without locking.
    /// </summary>
    public class MainForm : Form
    {
        // ---------------- P/Invoke ----------------
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
        /// <summary>
        /// Milliseconds since boot, read by UptimeStr.
        /// </summary>
        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        /// <summary>
        /// The structure is a class, so it is passed by reference; [In, Out] sends dwLength in and
        /// copies the filled fields back.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buf);
        /// <summary>
        /// A return of 0 means success; Sample only reads the buffer in that case.
        /// </summary>
        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, byte[] info, int length, out int returnLength);
        /// <summary>
        /// Called twice by SampleNet: first with a null buffer to learn the needed size, then with
        /// a buffer of that size.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)] static extern uint GetIfTable(byte[] ifTable, ref uint size, bool order);
        const int SystemPerformanceInformation = 2;
        const uint ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Byte length of each row in the GetIfTable result; SampleNet finds row i at 4 + i * 860,
        /// after the leading 4-byte row count.
        /// </summary>
        const int IF_ROW_SIZE = 860;
        /// <summary>
        /// Rows of these two interface types are skipped, so their traffic is not added to the
        /// totals.
        /// </summary>
        const int IF_TYPE_LOOPBACK = 24, IF_TYPE_TUNNEL = 131;

        /// <summary>
        /// Declared as a class so it can be passed by reference. dwLength must hold the structure
        /// size before the call, and the field initializer sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            /// <summary>
            /// Field order and types must stay as they are, because sequential layout places each
            /// field by position.
            /// </summary>
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        // ---------------- 采样状态 ----------------
        long prevIdle, prevKernel, prevUser; bool cpuInit; int lastTick;
        /// <summary>
        /// Latest derived values read by OnPaint. Percentages lie in 0–100, and the four rates are
        /// passed to SpeedStr as bytes per second.
        /// </summary>
        double cpuPct, ramPct, netDown, netUp, diskRead, diskWrite;
        /// <summary>
        /// Byte counts; ramUsed is total physical memory minus available physical memory.
        /// </summary>
        ulong ramTotal, ramUsed;
        /// <summary>
        /// One CPU percentage per successful Sample, oldest first, trimmed to the newest HIST_MAX
        /// entries (90 s at the 1 s timer).
        /// </summary>
        readonly List<float> cpuHist = new List<float>();
        const int HIST_MAX = 90;
        /// <summary>
        /// A value of -1 means no earlier reading, so the first pass only stores the counters and
        /// leaves the disk rates at 0.
        /// </summary>
        long prevIoRead = -1, prevIoWrite;
        /// <summary>
        /// Last octet counters of one interface; Init stays false until the first reading, so that
        /// pass adds no delta.
        /// </summary>
        class IfPrev { public uint In, Out; public bool Init; }
        /// <summary>
        /// Keyed by interface index; entries are added here and never removed.
        /// </summary>
        readonly Dictionary<uint, IfPrev> ifPrev = new Dictionary<uint, IfPrev>();
        /// <summary>
        /// Fixed, ready drives found once in the constructor; their count sets the window height in
        /// UpdateSize.
        /// </summary>
        DriveInfo[] drives = new DriveInfo[0];

        // ---------------- 测量: 进程列表 ----------------
        class ProcStat { public string Name; public int Count; public double Cpu; public double Mem; }
        /// <summary>
        /// One ProcStat per process name from the last SampleProcesses, sorted in place again
        /// whenever the sort order changes.
        /// </summary>
        readonly List<ProcStat> allStats = new List<ProcStat>();
        /// <summary>
        /// At most PROC_ROWS entries, copied from the front of allStats by ResortAndFill.
        /// </summary>
        readonly List<ProcStat> procStats = new List<ProcStat>();            // 显示的前若干
        /// <summary>
        /// Processor time per process id from the previous pass; the whole dictionary is replaced
        /// each pass, so exited ids drop out.
        /// </summary>
        Dictionary<int, TimeSpan> prevProcTimes = new Dictionary<int, TimeSpan>();
        /// <summary>
        /// A value of 0 makes the next timer tick sample processes at once.
        /// </summary>
        int lastProcTick;
        bool showProc = true;                                                 // 菜单可切换
        /// <summary>
        /// When false, the process list is sorted by memory.
        /// </summary>
        bool sortByCpu = false;
        /// <summary>
        /// Selection and hover are kept by process name, not id, so they survive re-sampling and
        /// cover every process with that name.
        /// </summary>
        string selectedName, hoverName;
        /// <summary>
        /// Parallel lists rebuilt on each paint, where index i in both refers to the same painted
        /// row.
        /// </summary>
        readonly List<RectangleF> rowHits = new List<RectangleF>();
        readonly List<string> rowNames = new List<string>();
        /// <summary>
        /// Its width stays 0 until the header has been painted once, and HitHeader relies on that.
        /// </summary>
        RectangleF procHeaderRect;                                            // 排序切换行命中区

        // ---------------- 画笔/字体 ----------------
        readonly Font fTitle, fText, fSmall, fRow, fBold;
        readonly Brush bTitle, bText, bDim, bBarBg, bCpu, bWarm, bHot, bRam, bDown, bUp, bRead, bWrite, bDrive, bSparkFill, bSelBg, bHoverBg;
        readonly Pen penSpark;
        readonly Timer timer;
        ContextMenuStrip menu;
        /// <summary>
        /// Kept as fields so the menu's Opening handler can refresh their check and enabled states.
        /// </summary>
        ToolStripMenuItem miTop, miTrans, miAuto, miProc, miSortCpu, miSortMem, miKill;

        // 移动/双击
        bool dragging;
        /// <summary>
        /// Client point of the last left press; while dragging it is also the offset kept between
        /// the cursor and the window corner.
        /// </summary>
        Point downPt;
        /// <summary>
        /// Process row under the last left press, or null; OnMouseUp uses it to toggle the
        /// selection.
        /// </summary>
        string downName;

        public MainForm()
        {
            TopMost = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Color.FromArgb(24, 26, 30);
            Opacity = 0.96;
            DoubleBuffered = true;
            Cursor = Cursors.SizeAll;
            Text = "系统资源监控";
            fTitle = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            fText = new Font("Microsoft YaHei UI", 8.25f);
            fSmall = new Font("Microsoft YaHei UI", 7.0f);
            fRow = new Font("Microsoft YaHei UI", 7.5f);
            fBold = new Font("Microsoft YaHei UI", 8.25f, FontStyle.Bold);
            bTitle = new SolidBrush(Color.FromArgb(225, 232, 238));
            bText = new SolidBrush(Color.FromArgb(200, 208, 216));
            bDim = new SolidBrush(Color.FromArgb(130, 140, 150));
            bBarBg = new SolidBrush(Color.FromArgb(60, 255, 255, 255));
            bCpu = new SolidBrush(Color.FromArgb(79, 195, 247));
            bWarm = new SolidBrush(Color.FromArgb(255, 167, 38));
            bHot = new SolidBrush(Color.FromArgb(239, 83, 80));
            bRam = new SolidBrush(Color.FromArgb(129, 199, 132));
            bDown = new SolidBrush(Color.FromArgb(77, 208, 225));
            bUp = new SolidBrush(Color.FromArgb(255, 183, 77));
            bRead = new SolidBrush(Color.FromArgb(174, 213, 129));
            bWrite = new SolidBrush(Color.FromArgb(240, 98, 146));
            bDrive = new SolidBrush(Color.FromArgb(149, 117, 205));
            bSparkFill = new SolidBrush(Color.FromArgb(38, 79, 195, 247));
            bSelBg = new SolidBrush(Color.FromArgb(45, 79, 195, 247));
            bHoverBg = new SolidBrush(Color.FromArgb(22, 255, 255, 255));
            penSpark = new Pen(Color.FromArgb(150, 79, 195, 247), 1.6f);

            // Drives must be known before UpdateSize, whose height depends on drives.Length.
            EnumerateDrives();

            BuildMenu();
            UpdateSize();
            // Runs after UpdateSize because the default position is computed from the final Width
            // and Height.
            LoadPos();

            timer = new Timer(); timer.Interval = 1000;
            // Sample runs on every tick. The process pass runs only while the list is shown and at
            // least 2000 ms have passed since the last one, so the list refreshes about every 2 s.
            // Invalidate then repaints from the new values.
            timer.Tick += (s, e) => { Sample(); if (showProc) { int now = Environment.TickCount; if (lastProcTick == 0 || now - lastProcTick >= 2000) SampleProcesses(); } Invalidate(); };
            timer.Start();
            // These first calls only set baselines: CPU, disk, network and per-process CPU read 0
            // until the next pass gives a difference, and the sparkline starts with a 0 entry.
            Sample();
            SampleProcesses();                               // 首次抓取进程列表
        }

        // ---------------- 采样 ----------------
        void Sample()
        {
            // dt is the number of seconds since the last call; for example, ticks of 5000 and then
            // 6500 give 1.5. The first call, a non-positive gap or a gap over 10 s falls back to 1
            // s.
            int tick = Environment.TickCount;
            double dt = lastTick == 0 ? 1.0 : (tick - lastTick) / 1000.0;
            if (dt <= 0 || dt > 10) dt = 1.0;
            lastTick = tick;

            long idle, kernel, user;
            // The three cumulative counters are compared with the previous call. Kernel time
            // includes idle time, so the kernel plus user delta is all elapsed processor time. For
            // example, idle +600, kernel +800 and user +200 give a total of 1000 and (1000 − 600)
            // / 1000 = 40 %.
            if (GetSystemTimes(out idle, out kernel, out user))
            {
                if (cpuInit)
                {
                    long idleDiff = idle - prevIdle;
                    long total = (kernel - prevKernel) + (user - prevUser);
                    // When no time has passed, cpuPct keeps its previous value.
                    if (total > 0)
                    {
                        cpuPct = (total - idleDiff) * 100.0 / total;
                        if (cpuPct < 0) cpuPct = 0;
                        if (cpuPct > 100) cpuPct = 100;
                    }
                }
                prevIdle = idle; prevKernel = kernel; prevUser = user; cpuInit = true;
                // Appended on every successful call, including the first, then trimmed from the
                // front so the oldest samples are dropped.
                cpuHist.Add((float)cpuPct);
                while (cpuHist.Count > HIST_MAX) cpuHist.RemoveAt(0);
            }

            // A new instance each call, so dwLength is always set by its initializer.
            var sm = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(sm))
            {
                ramTotal = sm.ullTotalPhys;
                ramUsed = sm.ullTotalPhys - sm.ullAvailPhys;
                // For example, 16 GiB total and 6 GiB available give 10 GiB used and 62.5 %.
                ramPct = ramTotal > 0 ? ramUsed * 100.0 / ramTotal : 0;
            }

            // The values at offsets 8 and 16 of the result are used as cumulative read and write
            // counters; only their change between calls is shown.
            byte[] ioBuf = new byte[1024]; int iolen;
            if (NtQuerySystemInformation(SystemPerformanceInformation, ioBuf, ioBuf.Length, out iolen) == 0)
            {
                long ir = BitConverter.ToInt64(ioBuf, 8);
                long iw = BitConverter.ToInt64(ioBuf, 16);
                if (prevIoRead >= 0)
                {
                    // Math.Max keeps a counter that went backwards from showing a negative rate.
                    // For example, 3,000,000 more over dt 1.5 gives 2,000,000 per second.
                    diskRead = Math.Max(0, ir - prevIoRead) / dt;
                    diskWrite = Math.Max(0, iw - prevIoWrite) / dt;
                }
                prevIoRead = ir; prevIoWrite = iw;
            }

            // Uses the same dt, so all rates cover the same interval.
            SampleNet(dt, out netDown, out netUp);
        }

        // ---------------- 测量: 进程 ----------------
        void SampleProcesses()
        {
            int tick = Environment.TickCount;
            // The process pass runs about every 2 s, so it defaults to 2 s. Gaps over 30 s or
            // non-positive gaps are reset to that value. After a gap over 30 s (the list was
            // hidden) the stored times are stale, so they are dropped and this pass shows 0.
            double dt = lastProcTick == 0 ? 2.0 : (tick - lastProcTick) / 1000.0;
            if (dt > 30) prevProcTimes.Clear();
            if (dt <= 0 || dt > 30) dt = 2.0;
            lastProcTick = tick;
            // CPU is divided by the logical processor count, so 100 means every processor is busy.
            double ncpu = Environment.ProcessorCount;

            // Groups processes by ProcessName, so several instances of one program add up into one
            // row.
            var dict = new Dictionary<string, ProcStat>();
            var curTimes = new Dictionary<int, TimeSpan>();
            var procs = Process.GetProcesses();
            foreach (var p in procs)
            {
                if (p.Id == 0) continue;
                try
                {
                    string name = p.ProcessName;
                    // Without rights to the process its processor time cannot be read. It still
                    // counts by name and memory, with 0 % CPU.
                    TimeSpan ct = TimeSpan.Zero;
                    // Only ids whose time could be read go into curTimes, so on the next pass CPU
                    // can only be computed for those ids.
                    try { ct = p.TotalProcessorTime; curTimes[p.Id] = ct; } catch { }
                    double cpu = 0;
                    TimeSpan prev;
                    // A process seen for the first time, or on the first pass, shows 0 this pass.
                    // If its time could not be read now but could be before, ct is zero, the
                    // difference is negative and it clamps to 0.
                    if (prevProcTimes.TryGetValue(p.Id, out prev))
                    {
                        // For example, 0.5 s more processor time over dt 2 with 4 processors gives
                        // 0.5 × 100 / 8 = 6.25.
                        cpu = (ct - prev).TotalSeconds * 100.0 / (dt * ncpu);
                        if (cpu < 0) cpu = 0; if (cpu > 999) cpu = 999;
                    }
                    ProcStat s;
                    if (!dict.TryGetValue(name, out s)) { s = new ProcStat { Name = name }; dict[name] = s; }
                    // Count and CPU add up over every process with this name; memory is the sum of
                    // their working sets.
                    s.Count++; s.Cpu += cpu;
                    try { s.Mem += p.WorkingSet64; } catch { }
                }
                catch { }
            }
            // Every Process object from GetProcesses is disposed once the pass is done.
            foreach (var p in procs) { try { p.Dispose(); } catch { } }
            prevProcTimes = curTimes;
            allStats.Clear(); allStats.AddRange(dict.Values);
            // Refreshes the displayed top rows with the current sort order.
            ResortAndFill();
        }

        void ResortAndFill()
        {
            // Sorts in descending order by the chosen key; equal values fall back to ascending
            // name, so ties keep the same order between passes.
            if (sortByCpu) allStats.Sort((a, b) => { int c = b.Cpu.CompareTo(a.Cpu); return c != 0 ? c : string.Compare(a.Name, b.Name); });
            else allStats.Sort((a, b) => { int c = b.Mem.CompareTo(a.Mem); return c != 0 ? c : string.Compare(a.Name, b.Name); });
            procStats.Clear();
            // Copies at most PROC_ROWS entries, or fewer if fewer names exist.
            for (int i = 0; i < allStats.Count && i < PROC_ROWS; i++) procStats.Add(allStats[i]);
        }

        // ---------------- 尺寸 / 自适应截断 ----------------
        const int PROC_ROWS = 8;
        /// <summary>
        /// Left margin in OnPaint; the content width there subtracts 24, which is twice this
        /// margin, so the right margin matches.
        /// </summary>
        const float PAD = 12f;
        void UpdateSize()
        {
            // Width is fixed at 256. Height is a fixed base, plus 17 px per drive, plus 140 px
            // when the process list is shown; for example, two drives with the list shown give 218
            // + 34 + 140 = 392.
            int h = 218 + 17 * drives.Length + (showProc ? 140 : 0);
            ClientSize = new Size(256, h);
            // The rounded region is built from ClientSize, so it must be rebuilt after every
            // resize.
            ApplyRegion();
        }

        /// <summary>
        /// Returns s unchanged if it fits; otherwise it removes one character at a time until s
        /// plus an ellipsis fits. It stops at one character, so the result is never the ellipsis
        /// alone, and it measures again on each step.
        /// </summary>
        static string Fit(Graphics g, string s, Font f, float maxW)
        {
            if (g.MeasureString(s, f).Width <= maxW) return s;
            while (s.Length > 1 && g.MeasureString(s + "…", f).Width > maxW) s = s.Substring(0, s.Length - 1);
            return s + "…";
        }

        /// <summary>
        /// Below 1 GiB it shows whole megabytes, otherwise gigabytes with one decimal; for example,
        /// 734,003,200 bytes shows 700MB and 2,147,483,648 shows 2.0GB.
        /// </summary>
        static string MemStr(double bytes)
        {
            if (bytes < 1024.0 * 1024 * 1024) { double mb = bytes / (1024.0 * 1024); return mb.ToString("F0", CI) + "MB"; }
            return (bytes / (1024.0 * 1024 * 1024)).ToString("F1", CI) + "GB";
        }

        // ---------------- 结束选中的进程 ----------------
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Lower-case names that ConfirmKill refuses to end.
        /// </summary>
        static readonly string[] CRITICAL = new string[] {
            "system", "idle", "registry", "memory compression", "csrss", "wininit", "winlogon",
            "services", "lsass", "smss", "svchost", "dwm" };
        static bool IsCritical(string name)
        {
            // A null name becomes empty and matches nothing. Case is ignored, but only whole names
            // match.
            string n = (name ?? "").ToLowerInvariant();
            foreach (var c in CRITICAL) if (n == c) return true;
            return false;
        }

        /// <summary>
        /// Re-enumerates running processes instead of using the sampled list, so instances started
        /// since the last sample are included. Only names equal to the argument, with case counted,
        /// are ended.
        /// </summary>
        void ConfirmKill(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (IsCritical(name))
            {
                MessageBox.Show(this, "「" + name + "」是系统关键进程, 不允许结束。", "系统资源监控", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }
            var list = new List<Process>();
            foreach (var p in Process.GetProcesses())
            {
                // Non-matching processes are disposed at once; matching ones are kept until they
                // are killed or the dialog is declined. A process whose name cannot be read is
                // disposed.
                try { if (p.ProcessName == name) list.Add(p); else p.Dispose(); } catch { try { p.Dispose(); } catch { } }
            }
            // Every instance has exited since the last sample, so there is nothing to confirm.
            if (list.Count == 0)
            {
                MessageBox.Show(this, "「" + name + "」已退出。", "系统资源监控", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            string ask = (list.Count == 1 ? "确定结束进程「" + name + "」?" : "确定结束 " + list.Count + " 个「" + name + "」进程?")
                         + "\n\n对应程序将立即关闭并释放其占用的资源。";
            var r = MessageBox.Show(this, ask, "结束进程", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Declining disposes the collected processes and leaves the selection as it was.
            if (r != DialogResult.Yes) { foreach (var p in list) { try { p.Dispose(); } catch { } } return; }
            int ok = 0, fail = 0;
            foreach (var p in list)
            {
                // Each Kill is counted on its own, so partial success can be reported with both
                // counts.
                try { p.Kill(); ok++; } catch { fail++; }
                try { p.Dispose(); } catch { }
            }
            // The selection is cleared even if some kills failed.
            selectedName = null;
            if (fail > 0)
                MessageBox.Show(this, ok + " 个已结束, " + fail + " 个失败 (权限不足或已退出)。\n提示: 以管理员身份运行本工具可结束更多进程。", "系统资源监控", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // This also resets lastProcTick, so the timer waits another 2 s before its next
            // process pass.
            SampleProcesses();                               // 立刻刷新一次列表
        }

        // ---------------- 网速采样 ----------------
        void SampleNet(double dt, out double inBps, out double outBps)
        {
            // Both outputs start at 0, so any failure, and the first pass, report no traffic.
            inBps = 0; outBps = 0;
            try
            {
                uint size = 0;
                // The sizing call must return ERROR_INSUFFICIENT_BUFFER with a non-zero size; any
                // other result leaves both rates at 0.
                if (GetIfTable(null, ref size, true) != ERROR_INSUFFICIENT_BUFFER || size == 0) return;
                byte[] buf = new byte[size];
                if (GetIfTable(buf, ref size, true) != 0) return;
                // The table starts with a 4-byte row count, and the fixed-size rows follow it.
                uint n = BitConverter.ToUInt32(buf, 0);
                double din = 0, dout = 0;
                for (uint i = 0; i < n; i++)
                {
                    // For example, row 2 starts at 4 + 2 × 860 = 1724.
                    int o = 4 + (int)i * IF_ROW_SIZE;
                    uint idx = BitConverter.ToUInt32(buf, o + 512);
                    uint typ = BitConverter.ToUInt32(buf, o + 516);
                    uint opStatus = BitConverter.ToUInt32(buf, o + 544);
                    if (typ == IF_TYPE_LOOPBACK || typ == IF_TYPE_TUNNEL) continue;
                    if (opStatus != 5) continue;   // 非 MIB_IF_OPER_STATUS_OPERATIONAL
                    uint inOct = BitConverter.ToUInt32(buf, o + 552);
                    uint outOct = BitConverter.ToUInt32(buf, o + 576);
                    IfPrev p;
                    if (!ifPrev.TryGetValue(idx, out p)) { p = new IfPrev(); ifPrev[idx] = p; }
                    // The first time an interface is seen, its counters are only stored.
                    if (p.Init)
                    {
                        // The 32-bit counters are subtracted as uint, so a wrap still gives the
                        // right difference; for example, going from 4,294,967,000 to 500 gives
                        // 796.
                        uint dIn = inOct - p.In, dOut = outOct - p.Out;
                        // A difference of 0x20000000 (536,870,912) or more in one sample is
                        // dropped. This covers, for example, a counter that restarted lower and so
                        // wraps to a huge uint.
                        if (dIn < 0x20000000) din += dIn;
                        if (dOut < 0x20000000) dout += dOut;
                    }
                    p.In = inOct; p.Out = outOct; p.Init = true;
                }
                // Sums the counted interfaces, then divides by the shared dt to get bytes per
                // second.
                inBps = din / dt; outBps = dout / dt;
            }
            catch { }
        }

        /// <summary>
        /// Keeps only fixed drives that are ready. It runs once from the constructor, and if
        /// enumeration throws, the drives found so far are kept.
        /// </summary>
        void EnumerateDrives()
        {
            var list = new List<DriveInfo>();
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                    if (d.IsReady && d.DriveType == DriveType.Fixed) list.Add(d);
            }
            catch { }
            drives = list.ToArray();
        }

        // ---------------- 绘制 ----------------
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Content runs from PAD to the client width minus PAD. y adds each section's fixed
            // step from the top, so changing a step moves everything below it; the window height
            // in UpdateSize does not follow such a change.
            float l = PAD, w = ClientSize.Width - 24f;
            float y = 8f;

            g.DrawString("系统资源监控", fTitle, bTitle, l, y);
            DrawTextRight(g, "开机 " + UptimeStr(), fSmall, bDim, l + w, y + 4);
            y += 22;

            g.DrawString("CPU", fText, bDim, l, y);
            // The value and its bar use CpuBrush, so both change colour at the same thresholds.
            DrawTextRight(g, cpuPct.ToString("F0", CI) + " %", fBold, CpuBrush(), l + w, y);
            y += 16;
            DrawBar(g, l, y, w, 6, cpuPct, CpuBrush());
            y += 10;
            DrawSpark(g, l, y, w, 22);
            y += 28;

            g.DrawString("内存", fText, bDim, l, y);
            DrawTextRight(g, string.Format(CI, "{0} / {1} GB  ·  {2} %", GB(ramUsed), GB(ramTotal), ramPct.ToString("F0", CI)), fBold, bText, l + w, y);
            y += 16;
            DrawBar(g, l, y, w, 6, ramPct, bRam);
            y += 14;

            g.DrawString("↓ " + SpeedStr(netDown), fText, bDown, l, y);
            DrawTextRight(g, "↑ " + SpeedStr(netUp) + " ", fText, bUp, l + w, y);
            y += 17;

            g.DrawString("读 " + SpeedStr(diskRead), fText, bRead, l, y);
            DrawTextRight(g, "写 " + SpeedStr(diskWrite) + " ", fText, bWrite, l + w, y);
            y += 19;

            foreach (var d in drives)
            {
                double total = 0, free = 0;
                // If the free space cannot be read, free stays 0 and the drive is shown as fully
                // used. A drive that went away after start has no size either and shows 0 %.
                try { total = d.TotalSize; free = d.AvailableFreeSpace; } catch { }
                double used = total - free;
                double pct = total > 0 ? used * 100.0 / total : 0;
                g.DrawString(d.Name, fText, bText, l, y);
                // The drive bar starts 30 px right of the drive name and leaves 112 px for the
                // right-aligned size text.
                float barX = l + 30, barW = w - 30 - 112;
                DrawBar(g, barX, y + 5, barW, 5, pct, bDrive);
                DrawTextRight(g, string.Format(CI, "{0}/{1}GB {2}%", GB((ulong)used), GB((ulong)total), pct.ToString("F0", CI)), fSmall, bDim, l + w, y + 1);
                y += 17;
            }

            // ---------- 进程区 ----------
            if (showProc)
            {
                y += 6;
                g.DrawString("进程 TOP" + PROC_ROWS, fText, bDim, l, y);
                DrawTextRight(g, (sortByCpu ? "CPU" : "内存") + " ▾ 点此切换", fSmall, bDim, l + w, y + 2);
                // 标题行命中区: 点击切换排序 (CPU ⇄ 内存)
                procHeaderRect = new RectangleF(l - 6, y - 2, w + 12, 16);
                y += 16;
                // The hit lists are rebuilt here on every paint, so the mouse handlers always test
                // against the last painted layout.
                rowHits.Clear(); rowNames.Clear();
                foreach (var ps in procStats)
                {
                    RectangleF rr = new RectangleF(l - 6, y - 1, w + 12, 14);
                    rowHits.Add(rr); rowNames.Add(ps.Name);
                    // A selected row takes its fill in place of the hover fill.
                    if (ps.Name == selectedName) g.FillRectangle(bSelBg, rr);
                    else if (ps.Name == hoverName) g.FillRectangle(bHoverBg, rr);
                    // Adds ×count when several processes share the name.
                    string disp = ps.Count > 1 ? ps.Name + " ×" + ps.Count : ps.Name;
                    // The name may use w − 104 px, leaving room for the CPU and memory columns on
                    // the right.
                    g.DrawString(Fit(g, disp, fRow, w - 104), fRow, bText, l, y);
                    // Shows one decimal below 10 % and whole numbers above; for example, 3.46
                    // shows 3.5 and 42.7 shows 43.
                    string cpuS = ps.Cpu < 10 ? ps.Cpu.ToString("F1", CI) : ps.Cpu.ToString("F0", CI);
                    // The CPU column ends 52 px left of the memory column. It turns warm at 30 %
                    // and hot at 80 %.
                    DrawTextRight(g, cpuS + "%", fRow, ps.Cpu >= 80 ? bHot : ps.Cpu >= 30 ? bWarm : bDim, l + w - 52, y + 1);
                    DrawTextRight(g, MemStr(ps.Mem), fRow, bDim, l + w, y + 1);
                    y += 15;
                }
                y += 3;
            }

            using (Pen sep = new Pen(Color.FromArgb(40, 255, 255, 255)))
                g.DrawLine(sep, l, y, l + w, y);
            y += 6;
            g.DrawString("拖动移动 · 双击半透明 · 双击进程结束", fSmall, bDim, l, y);
        }

        /// <summary>
        /// Fills a rounded track, then the coloured part clipped to the track so its right end
        /// follows the rounding. pct is clamped to 0–100, and fills under 1 px are skipped; for
        /// example, w 232 at 25 % fills 58 px.
        /// </summary>
        void DrawBar(Graphics g, float x, float y, float w, float h, double pct, Brush fill)
        {
            RectangleF r = new RectangleF(x, y, w, h);
            using (GraphicsPath path = RoundRect(r, h / 2f))
            {
                g.FillPath(bBarBg, path);
                float fw = (float)(w * Math.Max(0, Math.Min(100, pct)) / 100.0);
                // ResetClip removes all clipping from g, not just this path.
                if (fw >= 1f) { g.SetClip(path); g.FillRectangle(fill, x, y, fw, h); g.ResetClip(); }
            }
        }

        /// <summary>
        /// Plots cpuHist right-aligned, with the newest sample at the right edge and each older one
        /// a step further left.
        /// </summary>
        void DrawSpark(Graphics g, float x, float y, float w, float h)
        {
            RectangleF r = new RectangleF(x, y, w, h);
            using (GraphicsPath path = RoundRect(r, 3)) g.FillPath(bBarBg, path);
            // Needs at least two points, since a line cannot be drawn from one.
            if (cpuHist.Count >= 2)
            {
                // Dividing by HIST_MAX − 1 makes a full 90-sample history span exactly w; for
                // example, w 232 gives a step of about 2.61 px.
                float stepX = w / (HIST_MAX - 1);
                PointF[] pts = new PointF[cpuHist.Count];
                for (int i = 0; i < cpuHist.Count; i++)
                {
                    float v = cpuHist[i]; if (v < 0) v = 0; if (v > 100) v = 100;
                    float px = x + w - (cpuHist.Count - 1 - i) * stepX;
                    // Values map inside a 2 px margin: 100 lands at y + 2 and 0 at y + h − 2.
                    float py = y + h - 2 - (h - 4) * v / 100f;
                    pts[i] = new PointF(px, py);
                }
                using (GraphicsPath fillPath = new GraphicsPath())
                {
                    fillPath.AddLines(pts);
                    // Closes the shape down to y + h − 1 and back to the first point, so the
                    // filled area lies under the line.
                    fillPath.AddLine(pts[pts.Length - 1].X, y + h - 1, pts[0].X, y + h - 1);
                    fillPath.CloseFigure();
                    g.FillPath(bSparkFill, fillPath);
                }
                g.DrawLines(penSpark, pts);
            }
        }

        /// <summary>
        /// Right-aligns s so that its measured width ends at the given x.
        /// </summary>
        void DrawTextRight(Graphics g, string s, Font f, Brush b, float right, float y)
        {
            SizeF sz = g.MeasureString(s, f);
            g.DrawString(s, f, b, right - sz.Width, y);
        }

        /// <summary>
        /// Three colours: below 60, from 60 to below 85, and 85 or above.
        /// </summary>
        Brush CpuBrush()
        {
            if (cpuPct < 60) return bCpu; if (cpuPct < 85) return bWarm; return bHot;
        }

        /// <summary>
        /// Builds four quarter arcs clockwise from the top-left, and closing the figure joins them
        /// with straight edges. With rad = h / 2, as DrawBar uses, the ends are fully round. The
        /// caller owns the returned path and must dispose it.
        /// </summary>
        static GraphicsPath RoundRect(RectangleF r, float rad)
        {
            GraphicsPath p = new GraphicsPath();
            p.AddArc(r.X, r.Y, rad * 2, rad * 2, 180, 90);
            p.AddArc(r.Right - rad * 2, r.Y, rad * 2, rad * 2, 270, 90);
            p.AddArc(r.Right - rad * 2, r.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            p.AddArc(r.X, r.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Clips the window to a rectangle with 10 px rounded corners; a new Region is assigned on
        /// each call.
        /// </summary>
        void ApplyRegion()
        {
            using (GraphicsPath gp = RoundRect(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), 10))
                Region = new Region(gp);
        }

        // ---------------- 格式化 ----------------
        static string GB(ulong bytes) { return (bytes / (1024.0 * 1024 * 1024)).ToString("F1", CI); }

        /// <summary>
        /// Uses 1024-based units and the invariant culture; for example, 500 shows 500 B/s and 1536
        /// shows 1.5 KB/s.
        /// </summary>
        static string SpeedStr(double bps)
        {
            if (bps < 1024) return bps.ToString("F0", CI) + " B/s";
            if (bps < 1024.0 * 1024) { double k = bps / 1024.0; return k.ToString("F1", CI) + " KB/s"; }
            if (bps < 1024.0 * 1024 * 1024) { double m = bps / (1024.0 * 1024); return m.ToString("F1", CI) + " MB/s"; }
            return (bps / (1024.0 * 1024 * 1024)).ToString("F2", CI) + " GB/s";
        }

        /// <summary>
        /// Integer division drops the milliseconds. For example, 93,784,000 ms is 1 day, 2 h, 3 min
        /// and 4 s, and the seconds are not shown. Days appear only from one day up.
        /// </summary>
        static string UptimeStr()
        {
            TimeSpan t = TimeSpan.FromSeconds(GetTickCount64() / 1000);
            if (t.TotalDays >= 1) return string.Format(CI, "{0}天{1}时{2}分", (int)t.TotalDays, t.Hours, t.Minutes);
            return string.Format(CI, "{0}时{1}分", t.Hours, t.Minutes);
        }

        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x80; return cp; } }

        // ---------------- 鼠标：拖动 / 双击半透明 / 双击进程结束 / 悬浮高亮 ----------------
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Records where the press happened and which row it hit; it counts as a drag only
            // after it moves.
            if (e.Button == MouseButtons.Left) { downPt = new Point(e.X, e.Y); downName = HitRow(e.X, e.Y); dragging = false; }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A move of more than 5 px, measured as |dx| + |dy|, turns the press into a drag;
                // for example, 3 right and 3 down gives 6.
                if (!dragging && (Math.Abs(e.X - downPt.X) + Math.Abs(e.Y - downPt.Y) > 5)) dragging = true;
                if (dragging)
                {
                    Point sp = PointToScreen(new Point(e.X, e.Y));
                    // Keeps the pressed client point under the cursor while the window moves.
                    Location = new Point(sp.X - downPt.X, sp.Y - downPt.Y);
                }
            }
            // Hover is tracked with or without a button held, and the window repaints only when
            // the hovered name changes.
            string h = HitRow(e.X, e.Y);
            if (h != hoverName) { hoverName = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A release without a drag counts as a click. On the header it flips the sort order;
            // on a row it selects that name, or clears the selection if the row was already
            // selected.
            if (e.Button == MouseButtons.Left && !dragging)
            {
                if (HitHeader(e.X, e.Y))
                { sortByCpu = !sortByCpu; ResortAndFill(); }                       // 点标题行切排序
                else if (downName != null)
                    selectedName = (selectedName == downName) ? null : downName;   // 点击选中/取消
                Invalidate();
            }
            dragging = false;
            base.OnMouseUp(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                string h = HitRow(e.X, e.Y);
                if (!HitHeader(e.X, e.Y))
                {
                    // A double click on a row offers to end that process; anywhere else except the
                    // header, it toggles opacity.
                    if (h != null) ConfirmKill(h);
                    else ToggleOpacity();
                }
            }
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (hoverName != null) { hoverName = null; Invalidate(); }
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Returns the name of the row whose last painted rectangle contains the point, or null
        /// when there is none or the list is hidden.
        /// </summary>
        string HitRow(int mx, int my)
        {
            if (!showProc) return null;
            for (int i = 0; i < rowHits.Count; i++)
                if (rowHits[i].Contains(mx, my)) return rowNames[i];
            return null;
        }

        bool HitHeader(int mx, int my)
        {
            // A zero width means the header has never been painted.
            return showProc && procHeaderRect.Width > 0 && procHeaderRect.Contains(mx, my);
        }

        void ToggleOpacity()
        {
            // Switches between 0.96 and 0.75. The 0.9 threshold separates the two, and the menu
            // check state uses the same test.
            Opacity = Opacity > 0.9 ? 0.75 : 0.96;
        }

        // ---------------- 右键菜单 ----------------
        void BuildMenu()
        {
            menu = new ContextMenuStrip();
            miTop = new ToolStripMenuItem("窗口置顶");
            miTrans = new ToolStripMenuItem("半透明模式");
            miProc = new ToolStripMenuItem("进程列表");
            miSortCpu = new ToolStripMenuItem("进程按 CPU 排序");
            miSortMem = new ToolStripMenuItem("进程按内存排序");
            miKill = new ToolStripMenuItem("结束选中的进程 (双击列表项)");
            miAuto = new ToolStripMenuItem("开机自动运行");
            var miMgr = new ToolStripMenuItem("打开任务管理器");
            var miExit = new ToolStripMenuItem("退出");
            miTop.Click += (s, e) => { TopMost = !TopMost; };
            miTrans.Click += (s, e) => ToggleOpacity();
            // Hiding the list clears selection and hover so hidden rows cannot be targeted, and
            // UpdateSize changes the height.
            miProc.Click += (s, e) => { showProc = !showProc; if (!showProc) { selectedName = null; hoverName = null; } UpdateSize(); Invalidate(); };
            miSortCpu.Click += (s, e) => { sortByCpu = true; ResortAndFill(); Invalidate(); };
            miSortMem.Click += (s, e) => { sortByCpu = false; ResortAndFill(); Invalidate(); };
            miKill.Click += (s, e) => ConfirmKill(selectedName);
            // Reads the registry each time instead of caching, so the toggle follows the key's
            // current state.
            miAuto.Click += (s, e) => SetAutoStart(!GetAutoStart());
            miMgr.Click += (s, e) => { try { Process.Start("taskmgr"); } catch { } };
            miExit.Click += (s, e) => Close();
            menu.Items.Add(miTop); menu.Items.Add(miTrans);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miProc); menu.Items.Add(miSortCpu); menu.Items.Add(miSortMem); menu.Items.Add(miKill);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miAuto); menu.Items.Add(miMgr);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miExit);
            // Refreshes every check and enabled state from live values just before the menu
            // appears.
            menu.Opening += (s, e) =>
            {
                miTop.Checked = TopMost; miTrans.Checked = Opacity < 0.9;
                miProc.Checked = showProc; miSortCpu.Checked = sortByCpu; miSortMem.Checked = !sortByCpu;
                miKill.Enabled = selectedName != null;
                miAuto.Checked = GetAutoStart();
            };
            ContextMenuStrip = menu;
        }

        /// <summary>
        /// A per-user Run key; the value holds the quoted executable path, so paths with spaces
        /// stay in one piece.
        /// </summary>
        const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RUN_NAME = "SysResourceMonitor";

        /// <summary>
        /// Returns false when the key or value is missing, or on any error.
        /// </summary>
        static bool GetAutoStart()
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(RUN_KEY, false)) return k != null && k.GetValue(RUN_NAME) != null; }
            catch { return false; }
        }
        /// <summary>
        /// CreateSubKey opens the key for writing or creates it, and DeleteValue with false does
        /// not throw if the value is missing. Errors are ignored, so the next menu opening shows
        /// whichever state the registry actually holds.
        /// </summary>
        static void SetAutoStart(bool on)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    if (on) k.SetValue(RUN_NAME, "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue(RUN_NAME, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// A text file in the roaming application data folder that holds the window position as
        /// "x,y".
        /// </summary>
        static string CfgFile()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(dir, "SysResourceMonitor.txt");
        }
        /// <summary>
        /// Accepts a saved point only if it lies within the virtual screen, with up to 20 px
        /// overhang at the left and top, at least 100 px from the right and at least 60 px from the
        /// bottom. For example, on a 0–1920 wide screen x = 1850 is rejected. Any read or parse
        /// failure, or a point out of range, places the window 24 px inside the bottom-right of the
        /// primary work area.
        /// </summary>
        void LoadPos()
        {
            Point p = Location;
            bool ok = false;
            try
            {
                string[] parts = File.ReadAllText(CfgFile()).Split(',');
                p = new Point(int.Parse(parts[0], CI), int.Parse(parts[1], CI));
                Rectangle vs = SystemInformation.VirtualScreen;
                ok = p.X >= vs.Left - 20 && p.X <= vs.Right - 100 && p.Y >= vs.Top - 20 && p.Y <= vs.Bottom - 60;
            }
            catch { }
            if (!ok)
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                p = new Point(wa.Right - Width - 24, wa.Bottom - Height - 24);
            }
            Location = p;
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Saves Left and Top; a failed write is ignored, so the earlier saved position stays
            // in use.
            try { File.WriteAllText(CfgFile(), Left + "," + Top); } catch { }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped first so that no tick can paint with the fonts and brushes
            // disposed below.
            timer.Stop(); timer.Dispose();
            foreach (IDisposable o in new IDisposable[] { fTitle, fText, fSmall, fRow, fBold, bTitle, bText, bDim, bBarBg, bCpu, bWarm, bHot, bRam, bDown, bUp, bRead, bWrite, bDrive, bSparkFill, bSelBg, bHoverBg, penSpark, menu })
                try { o.Dispose(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
