/*
 * Builds the launcher's borderless main window, keeps a single instance running, and switches
 * between three server zones. Two static flags, dis and zm, select the zone. Every zone-dependent
 * property (name, port, banner, cache and ini names) derives from them, and dis is checked first,
 * so it wins if both are set. RealMain takes a named mutex, loads skin and settings, and lays out
 * the controls. On Shown it starts timers and queues a background chain: update check, then login
 * restore, banner load, server query and game search. Worker threads reach controls only through
 * UI(...), and ParseCount pulls player counts out of a UDP server-info reply.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

// ========== 入口 ==========
partial class Launcher
{
    /// <summary>
    /// The server IP is read from the LAUNCHER_SERVER_IP environment variable on every access, with
    /// a built-in fallback, so every URL and address below follows it without a restart of the
    /// property chain.
    /// </summary>
    static string IpAddr { get { return Environment.GetEnvironmentVariable("LAUNCHER_SERVER_IP") ?? "203.0.113.10"; } }
    /// <summary>
    /// The mutex sits in a static field so it stays referenced, and therefore held, for the whole
    /// life of the process.
    /// </summary>
    static Mutex _single;
    const string AppVer = "1.9.64";
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("psapi.dll")] static extern int EmptyWorkingSet(IntPtr hProc);

    /// <summary>
    /// Releasing mouse capture and sending WM_NCLBUTTONDOWN (0xA1) with HTCAPTION (2) makes Windows
    /// treat the press as a title-bar drag, which moves the frameless form.
    /// </summary>
    static void DragWindow(Form f) { ReleaseCapture(); SendMessage(f.Handle, 0xA1, 2, 0); }

    // UI 状态
    static Form form;
    static Header head;
    static Label lblStatus, lblPath;
    static Track bar, updBar;
    static TextBox log;
    static Pill btnPick, btnStart, btnClose, btnSet;
    static LiveCard live;
    static string Base { get { return "http://" + IpAddr; } }
    static string ZipUrl { get { return Base + "/download/kz_maps.zip"; } }
    static SrvRow[] srvRows;
    static Timer liveTimer, animTimer;
    static Pill btnAccount;
    /// <summary>
    /// The index is 0 for KZ, 1 for zm and 2 for dis, matching the order of srvRows and the
    /// argument of PickZone; dis takes precedence over zm.
    /// </summary>
    static int ZoneIdx {
        get { return dis ? 2 : (zm ? 1 : 0); }
    }
    static string ZoneKey { get { return dis ? "dis" : (zm ? "zm" : "kz"); } }   // 供同步/扫描
    static string ZoneName { get { return dis ? "枪王竞赛" : (zm ? "生化感染" : "KZ 跳跃"); } }
    static string ZoneTag { get { return dis ? "AMXX · 武器竞赛" : (zm ? "AMXX · 僵尸模式" : "Kreedz · 连跳攀爬"); } }
    /// <summary>
    /// The port mapping here (27015/27016/27017) is repeated in DispAddr and SrvPort, so all three
    /// must change together.
    /// </summary>
    static string ServerAddr { get { return IpAddr + (dis ? ":27017" : (zm ? ":27016" : ":27015")); } }
    static string DispAddr { get { return "www.game-portal.example" + (dis ? ":27017" : (zm ? ":27016" : ":27015")); } }  // 展示用域名
    static string BannerFile { get { return dis ? "dis_banner.jpg" : (zm ? "zm_banner.jpg" : "kz_banner.jpg"); } }
    static string CacheName { get { return dis ? "cs15_dis_ban2.jpg" : (zm ? "cs15_zm_ban2.jpg" : "cs15_kz_ban2.jpg"); } }
    static string IniName   { get { return dis ? "cs15_dis.ini" : (zm ? "cs15_zm.ini" : "cs15_kz.ini"); } }
    static string DefAmxx   { get { return dis ? "" : (zm ? "" : ""); } }
    static bool NeedMaps    { get { return !zm && !dis; } }  // dis 是单图服，不需要地图
    static Color Accent { get { return Skin.A1; } }
    static Color Accent2 { get { return Skin.A2; } }
    static string SrvIp { get { return IpAddr; } }
    static int SrvPort { get { return dis ? 27017 : (zm ? 27016 : 27015); } }
    static string BannerUrl { get { return Base + "/img/" + BannerFile; } }

    // 运行期数据
    static Icon _appIcon;
    static byte[] g_avData;
    static string g_avKey;

    [STAThread]
    static void Main(string[] args)
    {
        // Exceptions on the WinForms UI thread, unhandled exceptions on other threads, and
        // anything thrown synchronously from RealMain all end in CrashLog.
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { CrashLog(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { CrashLog(e.ExceptionObject as Exception); };
        try { RealMain(args); } catch (Exception ex) { CrashLog(ex); }
    }

    /// <summary>
    /// Asks Windows to trim the process working set and then forces a collection; a failure in
    /// either step is swallowed so minimizing never throws.
    /// </summary>
    static void TrimMem()
    {
        try { EmptyWorkingSet(Process.GetCurrentProcess().Handle); } catch {}
        try { GC.Collect(); } catch {}
    }

    static void CrashLog(Exception ex)
    {
        // The first line carries the timestamp and version. When ex is null, for example because
        // ExceptionObject was not an Exception and the 'as' cast gave null, the text is "unknown"
        // instead of type, message and stack.
        string msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  v" + AppVer + "\r\n" + (ex == null ? "unknown" : ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Entries are appended with a separator so repeated crashes stay readable; if writing
            // fails, the error dialog below is still shown.
            File.AppendAllText(Path.Combine(dir, "crash.txt"), msg + "\r\n----------------\r\n", Encoding.UTF8);
        } catch {}
        try { MessageBox.Show("登录器出错了：\n" + (ex == null ? "unknown" : ex.Message) + "\n\n崩溃日志已写到：%APPDATA%\\CS15Launcher\\crash.txt，请把这个文件发给服主。", "CS15 登录器", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch {}
    }

    static void RealMain(string[] args)
    {
        // --selftest must be the first argument; it returns before the mutex is touched, so it can
        // run beside a live instance.
        if (args.Length > 0 && args[0] == "--selftest") { SelfTest(); return; }
        // 单实例
        bool updated = false; foreach (string x in args) { if (x == "--updated") { updated = true; break; } }
        bool owned = false;
        // With --updated, the loop retries every 200 ms for up to 15000 ms (about 75 attempts),
        // giving an instance that still holds the mutex time to exit; without it, maxWait is 0 and
        // only one attempt is made.
        int maxWait = updated ? 15000 : 0; int waited = 0;
        while (true)
        {
            // If creating the mutex throws, the launcher carries on as if it owned it instead of
            // refusing to start; a handle from an attempt that did not win is disposed before the
            // next try.
            try { _single = new Mutex(true, "Global\\CS15Launcher_Single", out owned); } catch { owned = true; break; }
            if (owned || waited >= maxWait) break;
            System.Threading.Thread.Sleep(200); waited += 200;
            try { _single.Dispose(); } catch {}
            _single = null;
        }
        // Under --updated, losing the mutex exits silently; otherwise the user is told another
        // window is already open.
        if (!owned) { if (!updated) { try { MessageBox.Show("CS15 登录器已经在运行了，请先关掉已经打开的那个窗口。", "CS15 登录器", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch {} } return; }
        try { SetProcessDPIAware(); } catch {}
        Application.EnableVisualStyles();
        // Skin must load before any control is built, because Accent and Accent2 read its colors
        // when buttons and labels are constructed.
        Skin.Load();
        Settings.Load();
        form = new Form();
        form.Text = ZoneName + " · 一键进服";
        form.ClientSize = new Size(760, 656);
        form.Icon = AppIcon();
        AdaptForm(form, 760, 656);
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = BgDark;
        // With no border, the form paints its own 1px outline at a 16px radius; the window region
        // is clipped to the same radius in Shown, once the final size is known.
        form.Paint += delegate(object s, PaintEventArgs e) {
            Draw.Stroke(e.Graphics, new Rectangle(0, 0, form.Width - 1, form.Height - 1), 16, Color.FromArgb(40, 58, 78), 1f);
        };
        // 最小化时回收内存
        form.Resize += delegate(object s, EventArgs e) {
            if (form.WindowState == FormWindowState.Minimized) TrimMem();
        };
        head = new Header(); head.SetBounds(0, 0, 760, 96);
        ContextMenuStrip menuGear = new ContextMenuStrip();
        menuGear.BackColor = Color.FromArgb(20, 28, 38);
        menuGear.ForeColor = Color.FromArgb(226, 236, 246);
        menuGear.Font = new Font("Microsoft YaHei", 9.5f);
        ToolStripMenuItem miPick = new ToolStripMenuItem("选择目录"); miPick.Click += delegate { PickDir(); };
        ToolStripMenuItem miSet = new ToolStripMenuItem("游戏设置"); miSet.Click += delegate { OpenSettings(); };
        menuGear.Items.Add(miPick); menuGear.Items.Add(miSet);
        // A left press anywhere on the header except the four button areas starts a window drag;
        // the button actions fire on MouseUp, so a drag never triggers them.
        head.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left && !head.CloseRect.Contains(e.Location) && !head.MinRect.Contains(e.Location) && !head.ThemeRect.Contains(e.Location) && !head.GearRect.Contains(e.Location)) DragWindow(form); };
        head.MouseUp += delegate(object s, MouseEventArgs e) {
            if (head.CloseRect.Contains(e.Location)) { form.Close(); return; }
            if (head.MinRect.Contains(e.Location)) { form.WindowState = FormWindowState.Minimized; return; }
            if (head.ThemeRect.Contains(e.Location)) { SkinDlg(form); return; }
            if (head.GearRect.Contains(e.Location)) { menuGear.Show(head, e.Location); return; }
        };

        // live is never added to form.Controls, yet the animation timer and PickZone still call
        // into it, so it must stay non-null.
        live = new LiveCard(); live.SetBounds(-20, -20, 1, 1);   // 已由服务器卡片取代，保留对象供状态引用

        // ===== 三个服务器选择卡片 =====
        srvRows = new SrvRow[3];
        // Rows are 94px tall at 94px steps, starting at 102 just under the 96px header; all three
        // arrays are indexed by zone 0..2.
        int[] ry = new int[] { 102, 196, 290 };
        string[] rt = new string[] { "KZ 跳跃服", "生化感染", "枪王竞赛" };
        string[] rs = new string[] { "Kreedz 连跳攀爬 · kz_longjumps2 · 27015",
                                     "僵尸模式 · 感染扩散 · de_dust2 · 27016",
                                     "GunGame 武器进阶 · 单图 fy_iceworld · 27017" };
        for (int z = 0; z < 3; z++)
        {
            int zi = z;
            SrvRow r = new SrvRow();
            r.Zone = zi; r.Title = rt[zi]; r.Sub = rs[zi];
            r.SetBounds(22, ry[zi], 716, 94);
            // The handler reads the zone from the sending row, not the loop variable; clicking a
            // card both selects that zone and starts the launch prompt.
            r.Click += delegate(object s, EventArgs e) { SrvRow sr = (SrvRow)s; PickZone(sr.Zone, true); };
            srvRows[zi] = r;
        }

        // 状态 / 路径
        lblStatus = new Label(); lblStatus.Text = "正在搜索电脑里的 CS 1.5 ...";
        lblStatus.SetBounds(24, 390, 712, 24); lblStatus.ForeColor = Accent; lblStatus.BackColor = BgDark;
        lblStatus.Font = new Font("Microsoft YaHei", 10.5f, FontStyle.Bold);
        lblPath = new Label(); lblPath.Text = "";
        lblPath.SetBounds(24, 416, 712, 20); lblPath.ForeColor = TextDim; lblPath.BackColor = BgDark;
        lblPath.Font = new Font("Microsoft YaHei", 9f);
        // 进度条
        bar = new Track(); bar.SetBounds(24, 440, 712, 8);

        // 日志卡片
        Card logCard = new Card(); logCard.SetBounds(22, 454, 716, 112);
        log = new TextBox(); log.Multiline = true; log.ReadOnly = true;
        log.ScrollBars = ScrollBars.Vertical; log.BorderStyle = BorderStyle.None;
        log.BackColor = Color.FromArgb(9, 14, 21); log.ForeColor = Color.FromArgb(178, 196, 216);
        log.Font = new Font("Consolas", 9f);
        log.SetBounds(16, 8, 690, 94);
        logCard.Controls.Add(log);

        // 按钮
        btnPick = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); btnPick.Text = "选择目录"; btnPick.Enabled = false;
        btnPick.Click += delegate { PickDir(); };
        btnSet = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); btnSet.Text = "游戏设置";
        btnSet.Click += delegate { OpenSettings(); };
        btnAccount = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); btnAccount.Text = "账户 / 商城";
        btnAccount.SetBounds(24, 578, 160, 40);
        btnAccount.Click += delegate { OpenAccount(); };
        Pill btnForum = new Pill(Color.FromArgb(26,36,48), Color.FromArgb(18,26,36), true, BgDark); btnForum.Text = "玩家论坛";
        btnForum.SetBounds(380, 12, 110, 30);
        btnForum.Click += delegate { ForumDlg(form); };
        Pill btnAuction = new Pill(Color.FromArgb(44,34,22), Color.FromArgb(30,24,16), true, BgDark); btnAuction.Text = "玩家拍卖所";
        btnAuction.SetBounds(494, 12, 110, 30);
        btnAuction.Click += delegate { AuctionDlg(form); };
        btnStart = new Pill(Accent2, Accent, false, BgDark); btnStart.Text = "一键进服"; btnStart.Enabled = true;
        // g_skipSplash is reset first. A null mode means the user cancelled and nothing launches;
        // otherwise g_mode is set before Go runs.
        btnStart.Click += delegate { g_skipSplash=false; string m = AskLaunchMode(); if (m == null) { Status("已取消进服"); return; } g_mode=m; Go(); };
        btnClose = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); btnClose.Text = "退出";
        btnClose.SetBounds(618, 578, 96, 40);
        btnClose.Click += delegate { form.Close(); };

        updBar = new Track(); updBar.SetBounds(24, 626, 712, 5); updBar.Visible = false;
        Label footVer = new Label();
        footVer.Text = "登录器 v" + AppVer + " · www.game-portal.example";
        footVer.SetBounds(24, 628, 420, 16); footVer.ForeColor = Color.FromArgb(86,102,122);
        footVer.BackColor = BgDark; footVer.Font = new Font("Microsoft YaHei", 8.5f);
        Label footUpd = new Label();
        footUpd.Text = "检查更新 / 更新日志";
        footUpd.SetBounds(300, 626, 150, 18); footUpd.ForeColor = Color.FromArgb(96,186,236);
        footUpd.BackColor = BgDark; footUpd.Cursor = Cursors.Hand;
        footUpd.Font = new Font("Microsoft YaHei", 8.8f, FontStyle.Underline);
        footUpd.MouseEnter += delegate { footUpd.ForeColor = Color.FromArgb(150,220,255); };
        footUpd.MouseLeave += delegate { footUpd.ForeColor = Color.FromArgb(96,186,236); };
        footUpd.Click += delegate { ChangelogDlg(form); };

        form.Controls.Add(head);
        form.Controls.Add(footUpd);
        form.Controls.Add(lblStatus);
        form.Controls.Add(lblPath);
        form.Controls.Add(bar);
        foreach (SrvRow rr in srvRows) form.Controls.Add(rr);
        form.Controls.Add(logCard);
        form.Controls.Add(btnAccount); form.Controls.Add(btnForum);
        form.Controls.Add(btnAuction);
        form.Controls.Add(btnClose); form.Controls.Add(updBar); form.Controls.Add(footVer);
        // 确保论坛/拍卖按钮在最上层（Add 顺序可能让它被遮住）
        try { btnForum.BringToFront(); btnAuction.BringToFront(); } catch { }

        form.Shown += delegate {
            // The region is applied here rather than at construction because the form's final size
            // is fixed once it is shown.
            form.Region = new Region(Draw.Round(new Rectangle(0, 0, form.Width, form.Height), 16));
            if (srvRows != null) for (int i=0;i<srvRows.Length;i++) if (srvRows[i] != null) { srvRows[i].Selected = (i == ZoneIdx); srvRows[i].Invalidate(); }
            // 启动后：启动定时器、检查登录器版本，再加载 UI 数据
            liveTimer = new Timer(); liveTimer.Interval = 5000; liveTimer.Tick += delegate { ThreadPool.QueueUserWorkItem(delegate { QueryServer(); }); }; liveTimer.Start();
            animTimer = new Timer(); animTimer.Interval = 60; animTimer.Tick += delegate { if (live.Online) live.Bump(); }; animTimer.Start();
            // The auction entry is synced once right away and then every 60000 ms.
            ThreadPool.QueueUserWorkItem(delegate { SyncAuctionEntry(btnAuction); });
            Timer auTimer = new Timer(); auTimer.Interval = 60000; auTimer.Tick += delegate { ThreadPool.QueueUserWorkItem(delegate { SyncAuctionEntry(btnAuction); }); }; auTimer.Start();
            Status("正在检查登录器版本 ...");
            ThreadPool.QueueUserWorkItem(delegate {
                // An exception from the update check is logged, not fatal, so the rest of startup
                // still runs.
                try { CheckUpdates(false); } catch (Exception ex) { Log("更新检查异常：" + ex.Message); }
                UI(delegate { MaybeShowChangelog(); });
                // 版本检查之后再恢复登录、加载横幅并搜索游戏目录。
                ThreadPool.QueueUserWorkItem(delegate { RestoreLogin(); LoadBanner(); QueryServer(); SearchAndSync(); });
            });
        };
        // Blocks until the form closes, and the mutex stays held for that whole time.
        Application.Run(form);
    }

    /// <summary>
    /// The header image is fetched on the calling thread, which is a pool thread in both callers,
    /// using a per-zone cache name. Each of the three row images is then fetched on its own work
    /// item.
    /// </summary>
    static void LoadBanner()
    {
        // 顶部横幅（当前区域）
        Image img = FetchImage(BannerUrl, CacheName);
        // The header image is assigned even if the fetch gave null, while a null row image leaves
        // that row's current background in place.
        UI(delegate { head.Img = img; head.Invalidate(); });
        // 三行 Banner（先用缓存/自带图，下载完刷新）
        string[] files = new string[]{"kz_banner.jpg","zm_banner.jpg","dis_banner.jpg"};
        for (int i = 0; i < 3; i++)
        {
            // k copies i for each closure; capturing i directly would let queued items see 3 and
            // index past the array.
            int k = i;
            ThreadPool.QueueUserWorkItem(delegate {
                Image rowImg = FetchImage(Base + "/img/" + files[k], "cs15_row_" + files[k]);
                UI(delegate { if (srvRows != null && srvRows[k] != null && rowImg != null) { srvRows[k].Bg = rowImg; srvRows[k].Invalidate(); } });
            });
        }
    }

    // 切换服务器区；launch 为 true 时直接一键开玩
    static void PickZone(int idx, bool launch)
    {
        // An out-of-range index falls back to the current zone, so PickZone(-1, false) just
        // re-applies the active zone.
        if (idx < 0 || idx > 2) idx = ZoneIdx;
        // Index 0 clears both flags, which selects KZ through every zone property.
        dis = (idx == 2); zm = (idx == 1);
        // Settings are reloaded only after the flags change, so anything they read through the
        // zone properties sees the new zone.
        Settings.Load();
        // Name and address are captured on this thread before the UI delegate runs, so the form
        // text and status label use the zone just chosen.
        string name = ZoneName; string addr = DispAddr;
        Log("—— 选择 " + name + " · " + addr + " ——");
        UI(delegate {
            form.Text = name + " · 一键进服";
            lblStatus.ForeColor = Accent;
            lblStatus.Text = "已选择 " + name + " · 正在检测服务器 ...";
            btnStart.C1 = Accent2; btnStart.C2 = Accent; btnStart.Invalidate();
            btnStart.Text = "进入 " + name;
            bar.Value = 0;
            head.Invalidate(); live.Invalidate();
            if (srvRows != null) for (int i=0;i<srvRows.Length;i++) if (srvRows[i]!=null) { srvRows[i].Selected = (i==idx); srvRows[i].Invalidate(); }
        });
        // Background order: refresh banners, re-sync zone files if a game folder is already known,
        // query the servers, then either reuse the found folder or search for one.
        ThreadPool.QueueUserWorkItem(delegate {
            LoadBanner();
            if (g_csdir != null) SyncZoneFiles(g_csdir, ZoneKey, true);
            QueryServer();
            if (g_csdir != null) OnFound(); else SearchAndSync();
        });
        // 直接一键开玩：弹出启动方式选择
        if (launch) {
            g_skipSplash=false; g_mode = AskLaunchMode();
            if (g_mode == null) return;
            Go();
        }
    }

    // ========== 服务器在线（UDP A2S 查询）==========
    // 响应头: FF FF FF FF 49（新格式）或 6D（旧格式），之后是若干字符串字段，再是人数 / 最大人数
    static void ParseCount(byte[] resp, out int players, out int maxp)
    {
        // Both outputs stay 0 for any reply that is short, malformed or throws while being parsed.
        players = 0; maxp = 0;
        try {
            if (resp == null || resp.Length < 6) return;
            if (!(resp[0]==0xFF && resp[1]==0xFF && resp[2]==0xFF && resp[3]==0xFF)) return;
            byte type = resp[4];
            // In a 0x49 reply, byte 5 is the protocol version, so strings start at 6 and four are
            // skipped (name, map, folder, game). In a 0x6D reply, five strings start at 5, with
            // the server address first.
            int idx = (type == 0x6D) ? 5 : (type == 0x49 ? 6 : -1);
            if (idx < 0 || idx >= resp.Length) return;
            int strs = (type == 0x6D) ? 5 : 4;
            // Each zero byte ends one string. Example: a 0x49 reply with "A\0B\0C\0D\0" starting
            // at index 6 leaves idx at 14 once the fourth terminator at 13 is passed.
            for (int n = 0; idx < resp.Length && n < strs; idx++) { if (resp[idx] == 0) n++; }
            // The 0x49 format has a two-byte app ID before the counts, so in the example the
            // player count is read at 16 and the maximum at 17.
            if (type == 0x49) idx += 2;
            // A reply cut off before both count bytes leaves the counts at 0.
            if (idx + 1 < resp.Length) { players = resp[idx]; maxp = resp[idx+1]; }
        } catch { }
    }

    /// <summary>
    /// The three queries run one after another on the calling thread, so a slow server delays the
    /// two after it.
    /// </summary>
    static void QueryServer()
    {
        // 三个房间各查各的（KZ 27015 / 生化 27016 / 竞赛 27017）→ 在线卡 + 卡片上都拿到各自人数
        QueryOne(0); QueryOne(1); QueryOne(2);
    }
}
