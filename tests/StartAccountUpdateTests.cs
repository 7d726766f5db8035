// The start, account and update jobs against the stand-in: the rows, banners and changelog at start, the register and
// login dialogs, the login restored at the next start, --selftest, and the update check and self-update.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NUnit.Framework;

partial class Launcher
{
    [TestFixture]
    public class StartAccountUpdateTests
    {
        /// <summary>
        /// NewerVersionSite draws its addresses from this shared generator.
        /// </summary>
        static readonly Random Rnd = new Random();
        /// <summary>
        /// The built launcher, started as its own process by the restore, self-test and update
        /// tests and copied for the self-update one.
        /// </summary>
        static string Exe { get { return Path.Combine(T.Root, "bin", "Debug", "net48", "CS15Launcher.exe"); } }
        static string AppFile(string name) { return Path.Combine(Ui.AppData, "CS15Launcher", name); }
        static TextBox[] Boxes(Control root) { return Ui.OfType<TextBox>(root); }

        static void LogOut()
        {
            // Clears the login in memory and in the saved token, then deletes the
            // remembered-account and nick files, ignoring any exception the deletes throw.
            token = ""; SaveToken("");
            try { File.Delete(RememberFile()); File.Delete(AppFile("nick.txt")); } catch { }
        }

        // The account window that the register and login dialogs open after them: closed again.
        static void CloseWallet(string game)
        {
            // The centre opens only after a register or login succeeds, so waiting for it is how
            // the test knows that step ended.
            Form w = Ui.WaitForm("玩家中心  ·  " + game);
            Ui.Press(w, "关闭");
            Ui.WaitGone(w);
        }

        [Test]
        public void StartShowsTheRowsOnlineWithBannersAndFindsNoNewerVersion()
        {
            Ui.Start();
            string[] maps = { "kz_longjumps2", "de_dust2", "fy_iceworld" };
            int[] players = { 3, 8, 1 };
            // Each of the first three rows must show online, a ping, the expected map, its player
            // count out of 32 and a banner image.
            for (int i = 0; i < 3; i++)
            {
                SrvRow r = srvRows[i];
                Assert.IsTrue(T.WaitFor(() => Ui.Call(() => r.Online && r.Ping >= 0 && r.Map == maps[i] && r.Players == players[i] && r.Max == 32 && r.Bg != null), 20000),
                    "row " + i + ": " + Ui.Call(() => r.Online + " " + r.Ping + " " + r.Map + " " + r.Players + "/" + r.Max + " banner " + (r.Bg != null)));
            }
            // The header image loads apart from the rows and is waited for on its own.
            Assert.IsTrue(T.WaitFor(() => Ui.Call(() => head.Img != null), 10000), "header banner");
            // On the screen: a header whose painting failed is one plain colour, its four buttons (x >= 612) too.
            Func<bool> painted = () => Ui.Call(() =>
            {
                using (var b = new Bitmap(head.Width, head.Height))
                {
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(head.PointToScreen(Point.Empty), Point.Empty, b.Size);
                    // Scans row 28 from x 612 to the right edge and passes if any pixel differs
                    // from the one at x 611; one colour all along means the buttons were not
                    // painted.
                    return Enumerable.Range(612, b.Width - 612).Any(x => b.GetPixel(x, 28) != b.GetPixel(611, 28));
                }
            });
            Assert.IsTrue(T.WaitFor(painted, 10000), "header not painted");
            // The start's update check writes its result to launcher.log, which the test reads
            // with T.ReadShared.
            StringAssert.Contains("更新检查：当前已是最新 v" + AppVer, T.ReadShared(AppFile("launcher.log")));
        }

        [Test]
        public void ChangelogShowsOncePerVersion()
        {
            Ui.Start();
            // The start's own MaybeShowChangelog is posted before the banner: once the banner is in, it has run.
            Assert.IsTrue(T.WaitFor(() => Ui.Call(() => head.Img != null), 20000), "start not settled");
            // Without lastver.txt the version counts as unseen, so the next call must show the
            // changelog.
            File.Delete(AppFile("lastver.txt"));
            Ui.Post(MaybeShowChangelog);
            Form f = Ui.WaitForm("更新日志");
            Ui.Press(f, "关闭");
            // A leading byte order mark is trimmed before the file is compared with AppVer.
            Assert.IsTrue(T.WaitFor(() => T.ReadShared(AppFile("lastver.txt")).Trim('\uFEFF') == AppVer, 10000), "lastver.txt not written");
            Ui.Post(MaybeShowChangelog);
            // Posted again with lastver.txt matching AppVer, no changelog window may appear.
            Assert.IsFalse(Ui.Forms().Any(x => Ui.Call(() => x.Text).Contains("更新日志")), "shown again for the same version");
        }

        [Test]
        public void RegisterDialogRefusesAWrongAnswerAndATakenNameThenRegistersAndPushesTheConfig()
        {
            Ui.Start();
            // game is the nick after its first three characters with a Reg_ prefix.
            string nick = Stub.NewNick("reg"), game = "Reg_" + nick.Substring(3);
            try
            {
                Ui.Press(form, "账户 / 商城");
                Form login = Ui.WaitForm("登录 / 注册");
                Ui.Press(login, "注册新账号");
                Form d = Ui.WaitForm("注册新账号");
                // The captcha label shows a sum or difference such as 12 + 7, and Stub.Solve works
                // out its answer; it is read afresh each time since the question changes.
                Func<string> answer = () => Stub.Solve(Ui.Call(() => Ui.All(d).OfType<Label>().First(l => Regex.IsMatch(l.Text, @"\d+ [-+] \d+")).Text));
                // The comment gives the boxes in order, so t[6] is the captcha answer.
                TextBox[] t = Boxes(d);   // account, game nick, password, super password, question, answer, captcha
                Ui.Type(t[0], nick); Ui.Type(t[1], game); Ui.Type(t[2], Stub.Pass); Ui.Type(t[3], Stub.Skey);
                // One more than the right answer, so the first submit fails on the captcha.
                Ui.Type(t[6], (int.Parse(answer()) + 1).ToString());
                Ui.Press(d, "注册并登录");
                Ui.Shows(d, "验证码答案不对");
                Ui.Press(d, "换一题");
                // Asking for a new question clears the answer box.
                Assert.IsTrue(T.WaitFor(() => Ui.Call(() => t[6].Text) == "", 5000));
                // Stub.OwnerNick is already registered, so this submit fails on the name with a
                // correct captcha.
                Ui.Type(t[0], Stub.OwnerNick); Ui.Type(t[6], answer());
                Ui.Press(d, "注册并登录");
                Ui.Shows(d, "这个账号已被注册");
                Ui.Type(t[0], nick);
                Ui.Press(d, "注册并登录");
                CloseWallet(game);
                // The saved token file holds the new login's token.
                Assert.AreEqual(token, File.ReadAllText(TokenFile()));
                var me = Obj(Api("me", ""));
                // A new account starts with 500 coins.
                Assert.AreEqual(new[] { game, "500" }, new[] { Jsn.S(me, "game"), Jsn.S(me, "coins") });
                // The new account had no config: the register dialog's CfgPull pushed this machine's settings to it.
                var cfg = Jsn.D(Obj(Api("cfgget", ""))["cfg"]);
                // name, sens and res from Settings must match the copy the server now holds.
                Assert.AreEqual(new[] { Settings.Name, Settings.Sens, Settings.Res }, new[] { Jsn.S(cfg, "name"), Jsn.S(cfg, "sens"), Jsn.S(cfg, "res") });
            }
            finally { LogOut(); }
        }

        [Test]
        public void LoginDialogRefusesAWrongPasswordThenLogsInAndRemembersTheAccount()
        {
            Ui.Start();
            string nick = Stub.NewNick("log"), game = "Log_" + nick.Substring(3);
            Stub.Register(nick, game);
            try
            {
                Ui.Press(form, "账户 / 商城");
                Form d = Ui.WaitForm("登录 / 注册");
                TextBox[] t = Boxes(d);
                // A password with one extra character is refused, and no token is set.
                Ui.Type(t[0], nick); Ui.Type(t[1], Stub.Pass + "x");
                Ui.Press(d, "登录");
                Ui.Shows(d, "账号或密码错误");
                Assert.AreEqual("", token);
                Ui.Type(t[1], Stub.Pass);
                Ui.Press(d, "登录");
                CloseWallet(game);
                Assert.AreEqual(game, Jsn.S(Obj(Api("me", "")), "game"));
                // Only the token is cleared; the remembered-account file stays, so the dialog can
                // fill the account in.
                token = ""; SaveToken("");
                // Opened again, the dialog lists the remembered account and has filled in its name and password.
                Ui.Press(form, "账户 / 商城");
                d = Ui.WaitForm("登录 / 注册");
                ComboBox saved = Ui.OfType<ComboBox>(d)[0];
                t = Boxes(d);
                // The combo's selected entry is the nick with the remembered-password mark, and
                // both boxes are filled.
                Assert.AreEqual(new[] { nick + "（已记住密码）", nick, Stub.Pass },
                    Ui.Call(() => new[] { saved.Items[saved.SelectedIndex].ToString(), t[0].Text, t[1].Text }));
                Ui.Press(d, "关闭");
                Ui.WaitGone(d);
            }
            finally { LogOut(); }
        }

        [Test]
        public void NextStartRestoresTheLoginAndPullsTheAccountConfig()
        {
            Stub.Start();
            string nick = Stub.NewNick("rst"), game = "Rst_" + nick.Substring(3), tk = Stub.Register(nick, game);
            // A config is saved on the server before the launcher starts, so the values pulled can
            // be told apart.
            Assert.AreEqual("true", Jsn.S(Obj(Api("cfgsave", "token=" + tk + "&name=" + game + "&sens=7.5&res=800x600&render=gl&card=auto&win=1")), "ok"));
            string home = T.Scratch("restore"), dir = Path.Combine(home, "CS15Launcher");
            Directory.CreateDirectory(dir);
            // XDG_CONFIG_HOME points the launched process at home, so its CS15Launcher folder
            // holds this token and a lastver.txt equal to AppVer, which keeps the changelog from
            // showing.
            File.WriteAllText(Path.Combine(dir, "token.txt"), tk);
            File.WriteAllText(Path.Combine(dir, "lastver.txt"), AppVer);
            var p = T.Run("mono", Exe, new Dictionary<string, string> { { "XDG_CONFIG_HOME", home }, { "TMPDIR", home } });
            try
            {
                string log = Path.Combine(dir, "launcher.log");
                // Waits for the config-loaded line, then checks the restored-login line with the
                // game name.
                Assert.IsTrue(T.WaitFor(() => T.ReadShared(log).Contains("已从账号载入配置"), 60000), T.ReadShared(log));
                StringAssert.Contains("已恢复登录：" + game, T.ReadShared(log));
                string ini = T.ReadShared(Path.Combine(dir, "cs15_dis.ini"));
                // win=1 on the server becomes window=1 in the local ini.
                StringAssert.Contains("sens=7.5", ini); StringAssert.Contains("res=800x600", ini); StringAssert.Contains("window=1", ini);
            }
            finally { T.KillGroup(p); }
        }

        [Test]
        public void AStaleTokenIsDroppedAtStart()
        {
            Stub.Start();
            try
            {
                // The server does not know this token, so RestoreLogin must clear it in memory and
                // delete the token file.
                token = ""; SaveToken("0123456789abcdef");
                RestoreLogin();
                Assert.AreEqual("", token);
                Assert.IsFalse(File.Exists(TokenFile()));
            }
            finally { LogOut(); }
        }

        [Test]
        public void SelfTestWritesItsReportWithoutADisplay()
        {
            Stub.Start();
            // SelfTest logs in as pwtest2: register it first, with the password it uses.
            var cap = Obj(Api("captcha", ""));
            // Register is called with an empty token, and the saved token is put back after.
            string saved = token; token = "";
            var r = Obj(Api("register", "nick=pwtest2&game=PwTest_2&pass=TEST_PASSWORD_PLACEHOLDER&skey=k&sec_q=&sec_a=&cap_id=" + Jsn.S(cap, "id") + "&cap_a=" + Stub.Solve(Jsn.S(cap, "q"))));
            token = saved;
            Assert.AreEqual("true", Jsn.S(r, "ok"), Jsn.S(r, "msg"));
            // C:\inetpub\wwwroot\api\self.txt is C:/inetpub/wwwroot/api/self.txt below the working folder under MONO_IOMAP=all.
            string dir = T.Scratch("selftest"), api = Path.Combine(dir, "C:", "inetpub", "wwwroot", "api");
            Directory.CreateDirectory(api);
            var si = new ProcessStartInfo("mono", "\"" + Exe + "\" --selftest") { UseShellExecute = false, WorkingDirectory = dir };
            // With DISPLAY removed the self-test must still run and exit within 60 seconds.
            si.EnvironmentVariables.Remove("DISPLAY");
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(si)) Assert.IsTrue(p.WaitForExit(60000), "selftest did not end");
            string rep = File.ReadAllText(Path.Combine(api, "self.txt"));
            // Each report line is matched by a regular expression: status, items, login, me with
            // 500 coins and no items, rank and captcha, then the closing marker.
            foreach (string re in new[] { "status ok=true kz=1 zm=1", @"items count=\d+ first=\w+/\d+", @"login ok=true tokenLen=[1-9]",
                @"me ok=true game=PwTest_2 coins=500 role=user rank=\d+ items=0", @"rank count=[1-9]\d* no1=\w+/\d+", @"captcha id=\w+ q=\d+ [-+] \d+ = \?", "SELFTEST DONE" })
                StringAssert.IsMatch(re, rep);
        }

        [Test]
        public void FooterShowsTheServersChangelogAndSaysTheLauncherIsCurrent()
        {
            Ui.Start();
            Ui.Click(Ui.Find(form, "检查更新 / 更新日志"));
            Form f = Ui.WaitForm("更新日志");
            try
            {
                StringAssert.Contains("v1.9.63", Ui.Texts(f), "the stand-in's changelog.json");   // the built-in copy stops at 1.9.57
                // A plain drag on the dialog moves it.
                Point at = Ui.Call(() => f.Location);
                // The protected mouse handlers are called by reflection: down at 10,10, move and
                // up at 50,40, a drag of 40 across and 30 down.
                foreach (var m in new[] { Tuple.Create("OnMouseDown", 10, 10), Tuple.Create("OnMouseMove", 50, 40), Tuple.Create("OnMouseUp", 50, 40) })
                    Ui.Do(() => typeof(Control).GetMethod(m.Item1, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, m.Item2, m.Item3, 0) }));
                Assert.AreEqual(new Point(at.X + 40, at.Y + 30), Ui.Call(() => f.Location), "the dialog did not follow the drag");
                Ui.Press(f, "检查新版本");
                Assert.IsTrue(T.WaitFor(() => Ui.Call(() => lblStatus.Text) == "已是最新版本 v" + AppVer + "，不用更新", 15000), Ui.Call(() => lblStatus.Text));
            }
            finally { Ui.Press(f, "关闭"); Ui.WaitGone(f); }
        }

        // A stand-in of its own at a fresh address, serving a scratch copy of stubs/www whose version.json offers
        // v1.9.65: the built launcher with a marker appended (so the replaced file can be told from the old one).
        static Process NewerVersionSite(string dir, string sha1, out string ip, out byte[] exe)
        {
            // Draws a loopback address 127.0.x.y with x from 1 to 249 and y from 2 to 249, drawing
            // again while it equals Stub.Ip.
            do ip = "127.0." + Rnd.Next(1, 250) + "." + Rnd.Next(2, 250); while (ip == Stub.Ip);
            string www = Path.Combine(dir, "www"), src = Path.Combine(T.Root, "stubs", "www");
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = www + f.Substring(src.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // The appended marker makes the new exe differ from Exe in bytes and length.
            exe = File.ReadAllBytes(Exe).Concat(System.Text.Encoding.ASCII.GetBytes("CS15-UPDATE-TEST")).ToArray();
            File.WriteAllBytes(Path.Combine(www, "download", "CS15Launcher.exe"), exe);
            File.WriteAllText(Path.Combine(www, "version.json"), "{\"ver\":\"1.9.65\",\"url\":\"http://" + ip + "/download/CS15Launcher.exe\",\"size\":" + exe.Length
                + ",\"sha1\":\"" + (sha1 ?? BitConverter.ToString(System.Security.Cryptography.SHA1.Create().ComputeHash(exe)).Replace("-", "").ToLower()) + "\"}");
            // The second server gets its address and web root through environment variables.
            var p = T.Run("mono", "stubs/server/bin/Debug/net48/StubServer.exe " + dir, new Dictionary<string, string> { { "LAUNCHER_SERVER_IP", ip }, { "STUB_WEBROOT", www } });
            string url = "http://" + ip + "/version.json";
            // FetchText must get the new version.json from the new address before the site is
            // used.
            Assert.IsTrue(T.WaitFor(() => FetchText(url).Contains("1.9.65"), 20000), "second stand-in did not start");
            return p;
        }

        [Test]
        public void FooterCheckDownloadsANewerVersionAndRefusesABadChecksumOrACutDownload()
        {
            Ui.Start();
            string ip, dir = T.Scratch("badsum"); byte[] exe;
            // The site is built with a given checksum, not the file's own, so the first download
            // must be refused.
            Process site = NewerVersionSite(dir, new string('0', 40), out ip, out exe);
            // A second download address whose connection drops after half the file.
            var cut = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(ip), 8080);
            cut.Start();
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true) using (var c = cut.AcceptTcpClient())
                    {
                        var s = c.GetStream(); s.Read(new byte[4096], 0, 4096);
                        // The chunked header announces one chunk of exe.Length bytes in hex, but
                        // only half is written before the client is disposed; the loop serves each
                        // retry the same way.
                        byte[] h = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" + exe.Length.ToString("x") + "\r\n");
                        s.Write(h, 0, h.Length); s.Write(exe, 0, exe.Length / 2);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            Ui.Click(Ui.Find(form, "检查更新 / 更新日志"));
            Form f = Ui.WaitForm("更新日志");
            Pill close = Ui.Btn(f, "关闭");
            bool done = false;
            try
            {
                // The launcher takes its update site from LAUNCHER_SERVER_IP, so the check goes to
                // the new site; finally sets it back to Stub.Ip.
                Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", ip);
                Ui.Press(f, "检查新版本");
                // Answers Yes to the offer of the newer version.
                Ui.Answer("Yes");
                // Read from the log file: run on the window's thread, the download would block it for good.
                Assert.IsTrue(T.WaitFor(() => T.ReadShared(AppFile("launcher.log")).Contains("新版校验值不符，已取消"), 30000), "no download checked");
                Assert.AreEqual("自动更新校验失败", Ui.Call(() => lblStatus.Text));
                // A cut download fails after its three tries, rather than passing for the file.
                string vj = Path.Combine(dir, "www", "version.json");
                // Moves the download URL to port 8080, where the cut listener waits.
                File.WriteAllText(vj, File.ReadAllText(vj).Replace(ip + "/download", ip + ":8080/download"));
                // Only log text written after this length is searched, so the first try's lines
                // cannot match.
                int mark = T.ReadShared(AppFile("launcher.log")).Length;
                Ui.Press(f, "检查新版本");
                Ui.Answer("Yes");
                Assert.IsTrue(T.WaitFor(() => T.ReadShared(AppFile("launcher.log")).Substring(mark).Contains("新版本下载失败（已重试 3 次）"), 30000), "the cut download was taken");
                // A failed download sets a different status from a failed checksum.
                Assert.AreEqual("自动更新失败，继续使用当前版本", Ui.Call(() => lblStatus.Text));
                done = true;
            }
            finally
            {
                Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", Stub.Ip);
                cut.Stop();
                T.KillGroup(site);
                // Close is pressed either way; the wait for the dialog to go runs only when the
                // body finished.
                Ui.Click(close); if (done) Ui.WaitGone(f);
            }
        }

        [Test]
        public void ANewerVersionIsOfferedDownloadedAndRestartedInto()
        {
            Stub.Start();
            string dir = T.Scratch("update"), app = Path.Combine(dir, "app"), cfg = Path.Combine(dir, "cfg"), ip;
            string bin = Path.GetDirectoryName(Exe), cur = Path.Combine(app, "CS15Launcher.exe");
            Directory.CreateDirectory(app);
            // The launcher runs from a copy of the build output, so the self-update replaces the
            // copy and Exe stays whole for the .old check.
            foreach (string f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            Directory.CreateDirectory(Path.Combine(cfg, "CS15Launcher"));
            File.WriteAllText(Path.Combine(cfg, "CS15Launcher", "lastver.txt"), AppVer);
            byte[] exe;
            Process site = NewerVersionSite(dir, null, out ip, out exe), p = null, yes = null;
            try
            {
                p = T.Run("mono", cur, new Dictionary<string, string> { { "LAUNCHER_SERVER_IP", ip }, { "XDG_CONFIG_HOME", cfg }, { "TMPDIR", dir } });
                // The start's version check asks in a message box of that process: press its Yes button.
                yes = T.Run("xdotool", "search --sync --onlyvisible --name ^Yes$ sleep 1 mousemove --window %1 10 10 click 1", new Dictionary<string, string>());
                Assert.IsTrue(yes.WaitForExit(60000), "no update offered");
                // Scans /proc for a command line holding cur and --updated, which the restarted
                // launcher carries.
                Func<bool> restarted = () => Directory.GetDirectories("/proc").Any(d =>
                    { string c = T.ReadShared(Path.Combine(d, "cmdline")).Replace('\0', ' '); return c.Contains(cur) && c.Contains("--updated"); });
                Assert.IsTrue(T.WaitFor(restarted, 30000), "not restarted: " + T.ReadShared(Path.Combine(cfg, "CS15Launcher", "launcher.log")));
                // The path now holds the downloaded bytes, marker included, and the .old file
                // beside it equals the built exe.
                CollectionAssert.AreEqual(exe, File.ReadAllBytes(cur), "the download replaced the exe");
                CollectionAssert.AreEqual(File.ReadAllBytes(Exe), File.ReadAllBytes(cur + ".old"), "the old exe kept as .old");
            }
            finally { if (yes != null && !yes.HasExited) T.KillGroup(yes); T.KillGroup(p); T.KillGroup(site); }
        }
    }
}
