// Starting the game: server rows, the mode choice, the splash, zone files, maps, the game folder and
// the game settings, driven through the main window against the stand-in server and stubs/game's hl.exe.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Starts the game from the main window's server rows in scratch game folders that hold a
    /// copied hl.exe. Each start is read back from that folder's hl_run.txt, whose lines carry the
    /// working directory and the argument line. OneTimeSetUp waits for the launcher's own folder
    /// search and saves the folder, zone, token and nick; OneTimeTearDown puts them back and waits
    /// for the launcher to settle. After each test, TearDown closes stray dialogs, kills games
    /// started from folders made here and restores zone settings files. Pick and Ready tie a row
    /// click to the launcher log, so file checks run only after the zone's background work has
    /// ended.
    /// </summary>
    [TestFixture]
    public class GameStartTests
    {
        /// <summary>
        /// Indexed by zone: Maps[z] is the map that row z's server reports. Start compares it with
        /// live.Map, and the guest test expects it to be fetched.
        /// </summary>
        static readonly string[] Maps = { "kz_longjumps2", "de_dust2", "fy_iceworld" };
        /// <summary>
        /// Zone settings file names, indexed like Maps and srvRows.
        /// </summary>
        static readonly string[] Inis = { "cs15_kz.ini", "cs15_zm.ini", "cs15_dis.ini" };
        /// <summary>
        /// Values saved in Up and put back in Down and After.
        /// </summary>
        string csdir0, path0, token0, nick0; int zone0;
        /// <summary>
        /// Every folder made by Game; their hl.exe processes are killed after each test and at the
        /// end.
        /// </summary>
        readonly List<string> games = new List<string>();
        /// <summary>
        /// Settings file path mapped to its content before the test, or null if it did not exist,
        /// so After deletes files the test created.
        /// </summary>
        readonly Dictionary<string, string> inis = new Dictionary<string, string>();

        [OneTimeSetUp]
        public void Up()
        {
            Ui.Start();
            // The start-up search for a game folder ends by enabling 选择目录, whether it found one or not.
            Assert.IsTrue(T.WaitFor(() => Ui.Call(() => btnPick.Enabled), 60000), "the start-up folder search did not end");
            // Saved only after the search has ended, so the values are the ones the launcher
            // settled on.
            csdir0 = g_csdir; zone0 = ZoneIdx; token0 = token; nick0 = g_nick;
            // ExtractZip runs cmd.exe, found on PATH as the start command puts stubs/ there.
            path0 = Environment.GetEnvironmentVariable("PATH");
            // The ':' separator matches the Unix-style PATH this runs under.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(T.Root, "stubs") + ":" + path0);
        }

        [OneTimeTearDown]
        public void Down()
        {
            foreach (string g in games) KillGames(g);
            Environment.SetEnvironmentVariable("PATH", path0);
            g_csdir = csdir0;
            // The log length is taken before PickZone, so Ready only counts the folder line that
            // this pick writes.
            int mark = LogText().Length;
            Ui.Do(() => PickZone(zone0, false));
            if (csdir0 != null) Ready(mark);
            else T.WaitFor(() => Ui.Call(() => lblStatus.Text) == "没有找到 CS 1.5，请选择目录", 60000);
        }

        [TearDown]
        public void After()
        {
            // A failed test may leave a dialog open; the next one starts from the main window alone.
            Ui.Do(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x != form && x.Visible).ToArray()) f.Close(); });
            foreach (string g in games) KillGames(g);
            // A null original means the test created the file, so it is deleted rather than
            // rewritten.
            foreach (var kv in inis) { if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllText(kv.Key, kv.Value); }
            inis.Clear();
            // The token is also saved, not just assigned, whenever a test changed it.
            if (token != token0) { token = token0; SaveToken(token0); g_nick = nick0; }
            // Reloads the settings after the zone files are restored, so the next test sees the
            // originals.
            Ui.Do(() => Settings.Load());
        }

        // A game folder laid out as the start command does it; with the zones' files it is up to date.
        string Game(bool zoneFiles)
        {
            string d = T.Scratch("cs15");
            // maps/ starts empty, so every map a zone needs has to be fetched or unpacked.
            Directory.CreateDirectory(Path.Combine(d, "cstrike", "maps"));
            File.WriteAllText(Path.Combine(d, "cstrike", "liblist.gam"), "game \"Counter-Strike\"\n");
            // The copied hl.exe comes from the built stub under stubs/game.
            File.Copy(Path.Combine(T.Root, "stubs", "game", "bin", "Debug", "net48", "hl.exe"), Path.Combine(d, "hl.exe"));
            string www = Path.Combine(Stub.WebRoot, "cstrike");
            if (zoneFiles)
                foreach (string f in Directory.GetFiles(www, "*", SearchOption.AllDirectories).Where(x => !x.Contains("/maps/")))
                {
                    // The part of the path after the web root's cstrike folder is rebuilt under
                    // the game's cstrike folder.
                    string to = Path.Combine(d, "cstrike", f.Substring(www.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
                }
            games.Add(d);
            return d;
        }

        // Writes a zone's settings file as a player who saved these settings earlier; After puts it back.
        void Prefs(int zone, string lines)
        {
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher", Inis[zone]);
            // The original is captured only the first time, so a second Prefs call for the same
            // zone cannot save test content as the original.
            if (!inis.ContainsKey(f)) inis[f] = File.Exists(f) ? File.ReadAllText(f) : null;
            // pwmig=1 is appended to every file written here.
            File.WriteAllText(f, lines + "\npwmig=1\n");
        }

        static string LogText() { return T.ReadShared(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher", "launcher.log")); }

        // The zone pick's background work (file sync, server query, folder check) is done when the folder
        // check has logged the folder after the given log length and shows its ready status.
        static void Ready(int mark)
        {
            Assert.IsTrue(T.WaitFor(() =>
            {
                string l = LogText();
                // Looks only at log text written after mark; if the log is shorter than mark, the
                // slice is empty instead of throwing.
                return l.Substring(Math.Min(mark, l.Length)).Contains("找到 CS 1.5: " + g_csdir) && Ui.Call(() => lblStatus.Text) == "准备就绪 · 点击进入服务器";
            }, 60000), "the zone pick did not end: " + Ui.Call(() => lblStatus.Text));
        }

        // Clicks a server row and waits for its mode choice and for the pick's background work.
        static Form Pick(int zone)
        {
            // The mark is taken before the click, so a folder line from an earlier pick cannot
            // satisfy Ready.
            int mark = LogText().Length;
            Ui.Click(srvRows[zone]);
            Form m = Ui.WaitForm("选择进服方式");
            Ready(mark);
            return m;
        }

        /// <summary>
        /// One line per start, so with n lines before a start, Runs(game)[n] is that start's line.
        /// </summary>
        static string[] Runs(string game) { return T.ReadShared(Path.Combine(game, "hl_run.txt")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }

        static void KillGames(string game)
        {
            // Scans /proc and kills any process whose cmdline names this folder's hl.exe; errors
            // from processes that exit in the meantime are ignored.
            foreach (string p in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(p), out pid) && T.ReadShared(p + "/cmdline").Contains(game + "/hl.exe"))
                    try { Process.GetProcessById(pid).Kill(); } catch { }
            }
        }

        /// <summary>
        /// The splash is recognised by its 即将进入 text; the newest matching form is used.
        /// </summary>
        static Form Splash() { Form f = null; T.WaitFor(() => (f = Ui.Forms().LastOrDefault(x => Ui.Texts(x).Contains("即将进入"))) != null, 20000); Assert.IsNotNull(f, "no splash"); return f; }

        // Clicks a server row and answers the mode choice; returns the game's record of its start.
        string Start(string game, int zone, string mode, Action afterMode = null)
        {
            // n is the number of starts recorded before this one.
            int n = Runs(game).Length;
            Form m = Pick(zone);
            // The live server data must describe the clicked row's server, checked by its map.
            Assert.AreEqual(Maps[zone], Ui.Call(() => live.Map), "the row's server was queried");
            Ui.Click(m, mode);
            if (afterMode != null) afterMode();
            Assert.IsTrue(T.WaitFor(() => Runs(game).Length > n, 30000), "the game was not started");
            string run = Runs(game)[n];
            // The game must have started inside the folder itself.
            Assert.IsTrue(run.Contains("\tcwd=" + game + "\t"), run);
            // Returns the text after "args=", five characters long.
            return run.Substring(run.IndexOf("args=") + 5);
        }

        // A new account the launcher is logged in as (token and game name), as after the login dialog.
        static void LogIn(string p)
        {
            string nick = Stub.NewNick(p);
            // g_nick is the prefix with its first letter upper-cased, then "_", then the nick
            // without its first two characters; for example, "gp" gives "Gp_" followed by that
            // remainder.
            g_nick = char.ToUpper(p[0]) + p.Substring(1) + "_" + nick.Substring(2);
            token = Stub.Register(nick, g_nick);
        }

        /// <summary>
        /// Port 27015 plus the zone, so zone 2 connects to 27017. The whole text is regex-escaped
        /// because of the dots in the address.
        /// </summary>
        static string Connect(int zone) { return Regex.Escape("+connect " + Stub.Ip + ":" + (27015 + zone)); }

        [Test]
        public void GuestStartsEachZoneWithItsAddressSettingsAndCurrentMap()
        {
            string game = Game(true);
            g_csdir = game;
            // Each zone gets its own saved settings; zone 2's file is empty, so that zone should
            // start with the defaults in tail[2].
            Prefs(0, "res=1280x720\nrender=d3d\nwindow=1");
            Prefs(1, "res=800x600\nrender=soft\nwindow=0");
            Prefs(2, "");
            string[] tail = { " -w 1280 -h 720 -window -noborder -d3d", " -w 800 -h 600 -soft", " -w 1024 -h 768 -gl" };
            // Zones run in reverse order, and each game is killed before the next row is clicked.
            foreach (int z in new[] { 2, 1, 0 })
            {
                string args = Start(game, z, "游客免登录进服");
                // A guest plays as Guest plus four digits, followed by the zone's address and the
                // settings tail.
                StringAssert.IsMatch("^-console -game cstrike \\+name Guest\\d{4} " + Connect(z) + Regex.Escape(tail[z]) + "$", args);
                // The current map was missing from cstrike/maps and is fetched before the game starts.
                string map = Path.Combine(game, "cstrike", "maps", Maps[z] + ".bsp");
                Assert.IsTrue(File.Exists(map), "map " + Maps[z] + " not fetched");
                // Zone 0's map comes from a map pack rather than the served maps/ copy (see the KZ
                // test), so only zones 1 and 2 compare bytes.
                if (z > 0) Assert.AreEqual(File.ReadAllBytes(Path.Combine(Stub.WebRoot, "cstrike", "maps", Maps[z] + ".bsp")), File.ReadAllBytes(map));
                KillGames(game);
            }
        }

        [Test]
        public void PlayerLogsInThenConfirmsTheSplashAndStartsUnderTheGameName()
        {
            string nick = Stub.NewNick("gs"), name = "Gs_" + nick.Substring(2);
            Stub.Register(nick, name);
            string game = Game(true);
            g_csdir = game;
            // Cleared so the account choice has to open the login dialog.
            token = ""; g_nick = "";
            for (int z = 0; z < 3; z++) Prefs(z, "");
            try
            {
                // Not logged in: the account choice logs in first, and a player who just logged in skips the splash.
                string args = Start(game, 2, "登录账号进服", () =>
                {
                    Form lg = Ui.WaitForm("登录 / 注册");
                    TextBox[] tb = Ui.OfType<TextBox>(lg);
                    Ui.Type(tb[0], nick); Ui.Type(tb[1], Stub.Pass);
                    Ui.Click(lg, "登录");
                });
                // The trailing space stands for the settings tail, which this test does not check.
                StringAssert.IsMatch("^-console -game cstrike \\+name " + name + " " + Connect(2) + " ", args);
                KillGames(game);
                // Already logged in: the splash names the zone, and 确定进服 starts it.
                foreach (int z in new[] { 1, 0 })
                {
                    args = Start(game, z, "登录账号进服", () =>
                    {
                        Form s = Splash();
                        // The splash names the zone the launcher currently has selected.
                        StringAssert.Contains("即将进入 · " + Ui.Call(() => ZoneName), Ui.Texts(s));
                        Ui.Click(s, "确定进服");
                    });
                    StringAssert.IsMatch("^-console -game cstrike \\+name " + name + " " + Connect(z) + " ", args);
                    KillGames(game);
                }
            }
            finally { RememberDrop(nick); }
        }

        [Test]
        public void CancellingTheModeChoiceOrTheSplashStartsNothing()
        {
            LogIn("gc");
            string game = Game(true);
            g_csdir = game;
            Form m = Pick(1);
            Ui.Click(m, "关闭");
            Ui.WaitGone(m);
            m = Pick(1);
            Ui.Click(m, "登录账号进服");
            Ui.Click(Splash(), "取消");
            Assert.IsTrue(T.WaitFor(() => Ui.Call(() => lblStatus.Text) == "已取消进服", 10000), Ui.Call(() => lblStatus.Text));
            // Gives a start that came too late time to show up before the checks for its absence.
            Thread.Sleep(3000);
            Assert.IsFalse(File.Exists(Path.Combine(game, "hl_run.txt")), "the game was started");
            // Zone 1's map was never fetched, which shows the launch stopped before that step.
            Assert.IsFalse(File.Exists(Path.Combine(game, "cstrike", "maps", "de_dust2.bsp")), "the launch went on");
        }

        [Test]
        public void ZombieZoneFetchesOnlyMissingFilesAfterAskingAndGunGameSyncsNothing()
        {
            string game = Game(false);
            g_csdir = game;
            // One zombie file already exists with its own content; the sync must neither count it
            // nor replace it.
            string mine = Path.Combine(game, "cstrike", "sound", "zombie", "zombie_pain.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(mine)); File.WriteAllText(mine, "mine");
            // The zone's manifest of relative paths, as served in files_zm.json.
            string[] zm = Jsn.A(Jsn.D(Jsn.P(File.ReadAllText(Path.Combine(Stub.WebRoot, "files_zm.json"))))["files"]).Select(x => Jsn.S(Jsn.D(x), "path")).ToArray();
            Func<string[]> have = () => Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(x => x).ToArray();
            // Declines first and then accepts, so the same missing files are checked both ways.
            foreach (string answer in new[] { "先不更新", "立即更新" })
            {
                int mark = LogText().Length;
                Ui.Click(srvRows[1]);
                Form ask = Ui.WaitForm("客户端缺少服务端新增文件");
                // One fewer than the manifest, because one file is already present.
                StringAssert.Contains("有 " + (zm.Length - 1) + " 个新增文件", Ui.Texts(ask));
                Ui.Click(ask, answer);
                Form m = Ui.WaitForm("选择进服方式");
                Ready(mark);
                foreach (string rel in zm.Where(r => !mine.EndsWith(r)))
                    Assert.AreEqual(answer == "立即更新", File.Exists(Path.Combine(game, rel)), rel + " after " + answer);
                Ui.Click(m, "关闭");
                Ui.WaitGone(m);
            }
            foreach (string rel in zm.Where(r => !mine.EndsWith(r)))
                Assert.AreEqual(File.ReadAllBytes(Path.Combine(Stub.WebRoot, rel)), File.ReadAllBytes(Path.Combine(game, rel)), rel);
            Assert.AreEqual("mine", File.ReadAllText(mine), "a present file was replaced");
            // The gun game zone's manifest is empty: no question, no file.
            string[] before = have();
            Form g = Pick(2);
            Assert.IsFalse(Ui.Forms().Any(f => Ui.Call(() => f.Text).Contains("客户端缺少")), "gun game asked to sync");
            Ui.Click(g, "关闭");
            Ui.WaitGone(g);
            Assert.AreEqual(before, have());
        }

        [Test]
        public void KzZoneFetchesAndUnpacksTheMapPackWhenLongjumpsIsMissing()
        {
            string game = Game(true);
            g_csdir = game;
            Form m = Pick(0);
            Ui.Click(m, "关闭");
            Ui.WaitGone(m);
            string maps = Path.Combine(game, "cstrike", "maps");
            // The pack unpacks to exactly these two maps.
            Assert.AreEqual(new[] { "kz_bhop_easy.bsp", "kz_longjumps2.bsp" }, Directory.GetFiles(maps).Select(Path.GetFileName).OrderBy(x => x).ToArray());
            // The unpacked map's size is pinned at 300 bytes.
            Assert.AreEqual(300, new FileInfo(Path.Combine(maps, "kz_longjumps2.bsp")).Length);
        }

        [Test]
        public void StartCommandLaysOutAGameFolderThatIsFoundAsTheRememberedOne()
        {
            string home = T.Scratch("startdir"), game = Path.Combine(home, "CS1.5");
            // The script runs with its config, temp and game folders under one scratch home.
            var p = T.Run("bash", "scripts/start.sh", new Dictionary<string, string> {
                { "LAUNCHER_SERVER_IP", Stub.Ip }, { "XDG_CONFIG_HOME", home }, { "TMPDIR", home }, { "LAUNCHER_GAME_DIR", game } });
            try
            {
                string log = Path.Combine(home, "CS15Launcher", "launcher.log");
                // Allows 120 s because the script sets up the game folder before the launcher logs
                // the folder it found.
                Assert.IsTrue(T.WaitFor(() => T.ReadShared(log).Contains("找到 CS 1.5: " + game), 120000), T.ReadShared(log));
                StringAssert.Contains("沿用上次选择的目录：" + game, T.ReadShared(log));
                Assert.AreEqual(game, File.ReadAllText(Path.Combine(home, "cs15_last_dir.txt")).Trim());
                // IsClient must accept the folder the script laid out.
                Assert.IsTrue(IsClient(game));
            }
            finally { T.KillGroup(p); }
        }

        // Opens the header's gear menu as a click on its button does and clicks one of its items.
        static void Gear(string item)
        {
            ContextMenuStrip menu = Ui.Call(() =>
            {
                // Reads the head control's private event list to get its MouseUp handler; the
                // handler's target object holds the menuGear menu.
                var ev = (EventHandlerList)typeof(Component).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(head);
                Delegate up = ev[typeof(Control).GetField("MouseUpEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)];
                return (ContextMenuStrip)up.Target.GetType().GetField("menuGear").GetValue(up.Target);
            });
            Ui.Post(() =>
            {
                Rectangle r = head.GearRect;
                // Raises OnMouseUp 14 px inside GearRect, as a left click on the gear would.
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(head, new object[] { new MouseEventArgs(MouseButtons.Left, 1, r.X + 14, r.Y + 14, 0) });
            });
            Assert.IsTrue(T.WaitFor(() => Ui.Call(() => menu.Visible), 10000), "the gear menu did not open");
            Ui.Post(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());
        }

        // Picks a folder in Mono's folder dialog as a user does: opens My Computer and the folders down
        // to it, clicks its node and OK.
        static TreeNode Node(TreeNodeCollection ns, string dir)
        {
            foreach (TreeNode n in ns.Cast<TreeNode>().ToArray())
            {
                // RealPath is a non-public property of Mono's tree nodes, read by reflection.
                string rp = (string)n.GetType().GetProperty("RealPath", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(n);
                if (rp == dir) return n;
                // Expands a node when it is already open, is My Computer or "/", or is an ancestor
                // of dir. "/" needs its own case because "/" + "/" would never be a prefix.
                if (n.IsExpanded || rp == "MyComputer://" || rp == "/" || dir.StartsWith(rp + "/")) { n.Expand(); TreeNode k = Node(n.Nodes, dir); if (k != null) return k; }
            }
            return null;
        }

        static void Browse(string dir)
        {
            Form f = Ui.WaitForm("Browse For Folder");
            TreeView tree = Ui.Call(() => Ui.All(f).OfType<TreeView>().First());
            Ui.Do(() => tree.SelectedNode = Node(tree.Nodes, dir));
            Ui.Click(f, "OK");
            Ui.WaitGone(f);
        }

        [Test]
        public void GearPickDirTakesAFolderWithCstrikeOrItsParentAndRefusesOthersAndAStartWithNoneAsksForOne()
        {
            string last = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cs15_last_dir.txt");
            // The remembered folder file is backed up and restored in the finally.
            string last0 = File.Exists(last) ? File.ReadAllText(last) : null;
            string a = Game(true), b = Game(true), none = T.Scratch("nocs");
            g_csdir = a;
            try
            {
                Gear("选择目录");
                Browse(none);
                Ui.Answer("OK");
                // Waits 3 s for a change that must not happen.
                Assert.IsFalse(T.WaitFor(() => g_csdir != a, 3000), "a folder without cstrike was taken");
                Gear("选择目录");
                // Choosing the cstrike folder itself makes the launcher take its parent.
                Browse(Path.Combine(b, "cstrike"));
                Assert.IsTrue(T.WaitFor(() => g_csdir == b && Ui.Call(() => lblPath.Text) == "游戏目录 " + b, 20000), "the parent of cstrike was not taken");
                Assert.AreEqual(b, File.ReadAllText(last));
                Gear("选择目录");
                Browse(a);
                Assert.IsTrue(T.WaitFor(() => g_csdir == a, 20000), "a game folder was not taken");
                // A start that finds no game folder asks for one (on the window's thread) and starts the game there.
                // The folder just taken is remembered after g_csdir is set: wait for that before forgetting it.
                Assert.IsTrue(T.WaitFor(() => T.ReadShared(last) == a, 10000), "the folder was not remembered");
                File.Delete(last);
                int n = Runs(a).Length;
                Form m = Pick(2);
                // No game folder is known now, so the start must ask for one.
                g_csdir = none;
                Ui.Click(m, "游客免登录进服");
                Ui.Answer("OK");
                Form fb = Ui.WaitForm("Browse For Folder");
                // InvokeRequired false means the folder dialog belongs to the window's thread.
                Assert.IsFalse(Ui.Call(() => fb.InvokeRequired), "the folder dialog was opened on a worker thread");
                Browse(a);
                Assert.IsTrue(T.WaitFor(() => Runs(a).Length > n, 30000), "the game was not started");
            }
            finally { if (last0 == null) File.Delete(last); else File.WriteAllText(last, last0); }
        }

        [Test]
        public void GameSettingsSaveWritesTheZoneFileTheAccountAndConfigAndRefuseABadName()
        {
            LogIn("gp");
            string game = Game(true);
            g_csdir = game;
            int z = Ui.Call(() => ZoneIdx);
            Prefs(z, "");
            // Prefs ran once, so inis holds exactly this zone's file.
            string ini = inis.Keys.Single(), cfg = Path.Combine(game, "cstrike", "config.cfg");
            Gear("游戏设置");
            Form f = Ui.WaitForm("游戏设置");
            TextBox[] tb = Ui.OfType<TextBox>(f);
            ComboBox[] cb = Ui.OfType<ComboBox>(f);
            Ui.Type(tb[0], "bad name");
            Ui.Click(f, "保存设置");
            Ui.Answer("OK");
            Thread.Sleep(1000);
            // The file still holds only what Prefs wrote, so nothing was saved for the name with a
            // space.
            Assert.AreEqual("pwmig=1", File.ReadAllText(ini).Trim(), "a bad name was saved");
            Assert.IsFalse(File.Exists(cfg));
            Ui.Type(tb[0], "Set_7");
            // Sets the three combo boxes; the saved file should then read res=1280x720, render=d3d
            // and window=1.
            Ui.Do(() => { cb[0].SelectedIndex = 1; cb[1].SelectedItem = "1280x720"; cb[2].SelectedIndex = 1; });
            Ui.Click(f, "保存设置");
            Ui.WaitGone(f);
            string saved = File.ReadAllText(ini);
            foreach (string l in new[] { "name=Set_7", "res=1280x720", "render=d3d", "window=1" }) StringAssert.Contains(l, saved);
            var acct = Jsn.D(Obj(Api("cfgget", ""))["cfg"]);
            // The account's saved config must match the zone file, with the window flag stored as
            // win=1.
            Assert.AreEqual(new object[] { "Set_7", "1280x720", "d3d", 1 }, new object[] { Jsn.S(acct, "name"), Jsn.S(acct, "res"), Jsn.S(acct, "render"), Jsn.I(acct, "win") });
            string conf = File.ReadAllText(cfg);
            StringAssert.Contains("name \"Set_7\"", conf);
            StringAssert.Contains("_windowed_mouse 1", conf);
            // A press and release on the X closes the dialog.
            Gear("游戏设置");
            f = Ui.WaitForm("游戏设置");
            // Presses and releases at (498, 32) on the dialog's first child, where the close X is
            // expected.
            var x = new MouseEventArgs(MouseButtons.Left, 1, 498, 32, 0);
            foreach (string m in new[] { "OnMouseDown", "OnMouseUp" }) Ui.Do(() => typeof(Control).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f.Controls[0], new object[] { x }));
            Ui.WaitGone(f);
        }
    }
}
