// The main window: the start command brings it up, and the rules it rests on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NUnit.Framework;

partial class Launcher
{
    /// <summary>
    /// Tests of the launcher's start script and of the helpers the main window relies on:
    /// server-reply parsing, map-name cleaning, JSON reading, per-zone settings, version
    /// comparison, game-name rules and path containment.
    /// </summary>
    [TestFixture]
    public class MainWindowTests
    {
        [Test]
        public void StartCommandOpensTheMainWindowWithNothingListening()
        {
            // Config and temp both point into one scratch folder, so the log and any crash.txt
            // land under home/CS15Launcher, the paths checked below, and the test never touches
            // the real user profile.
            string home = T.Scratch("start");
            var env = new Dictionary<string, string> {
                { "LAUNCHER_SERVER_IP", "127.0.0.77" }, { "LAUNCHER_STUB", "0" }, { "XDG_CONFIG_HOME", home }, { "TMPDIR", home },
                { "LAUNCHER_GAME_DIR", Path.Combine(home, "CS1.5") } };
            // The finally block kills the whole process group, so the launcher and anything it
            // spawned are gone even when an assert fails.
            var p = T.Run("bash", "scripts/start.sh", env);
            try
            {
                // The Shown handler starts the version check, which finds nothing at the address and logs it.
                string log = Path.Combine(home, "CS15Launcher", "launcher.log");
                // Waits up to 120000 ms (two minutes) for the check to appear in the log. The text
                // after the comma is only the failure message on timeout.
                Assert.IsTrue(T.WaitFor(() => T.ReadShared(log).Contains("更新检查"), 120000), "main window never shown");
                // The three-second pause lets a crash that follows the first window show up in the
                // two checks below.
                System.Threading.Thread.Sleep(3000);
                Assert.IsFalse(p.HasExited, "launcher exited");
                // If crash.txt exists, its contents become the failure message.
                Assert.IsFalse(File.Exists(Path.Combine(home, "CS15Launcher", "crash.txt")), T.ReadShared(Path.Combine(home, "CS15Launcher", "crash.txt")));
            }
            finally { T.KillGroup(p); }
        }

        /// <summary>
        /// Builds a reply as the parser expects it: four 0xFF bytes, type byte 0x6D, then five
        /// strings, each encoded in code page 936 and ended by a zero byte. Players and max follow
        /// as single bytes. For ("de_dust2", 7, 32) the map is the third string and the reply ends
        /// 0, 7, 32.
        /// </summary>
        static byte[] GoldSrc(string map, int players, int max)
        {
            var b = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x6D };
            foreach (string s in new[] { "127.0.0.1:27015", "服务器", map, "cstrike", "Counter-Strike" }) { b.AddRange(Encoding.GetEncoding(936).GetBytes(s)); b.Add(0); }
            b.Add((byte)players); b.Add((byte)max);
            return b.ToArray();
        }

        [Test]
        public void GoldSrcReplyGivesCountsAndMap()
        {
            int pl, mx;
            // ParseCount must read the two bytes after the fifth string, and ParseMap must return
            // the third string.
            ParseCount(GoldSrc("de_dust2", 7, 32), out pl, out mx);
            Assert.AreEqual(new[] { 7, 32 }, new[] { pl, mx });
            Assert.AreEqual("de_dust2", ParseMap(GoldSrc("de_dust2", 7, 32)));
        }

        [Test]
        public void SourceReplySkipsProtocolAndAppId()
        {
            // In this layout a single byte (48) sits between the type byte and the strings, and
            // the map is the second string, not the third.
            var b = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x49, 48 };
            foreach (string s in new[] { "name", "fy_iceworld", "cstrike", "CS" }) { b.AddRange(Encoding.ASCII.GetBytes(s)); b.Add(0); }
            // ParseCount has to step over the two bytes 10, 0 after the game string before reading
            // players 5 and max 20.
            b.AddRange(new byte[] { 10, 0, 5, 20 });
            int pl, mx;
            ParseCount(b.ToArray(), out pl, out mx);
            Assert.AreEqual(new[] { 5, 20 }, new[] { pl, mx });
            Assert.AreEqual("fy_iceworld", ParseMap(b.ToArray()));
        }

        [Test]
        public void BadRepliesGiveNothing()
        {
            int pl, mx;
            // Dropping only the last byte (max) zeroes both counts, not just max.
            byte[] cut = GoldSrc("de_dust2", 7, 32); Array.Resize(ref cut, cut.Length - 1);
            ParseCount(cut, out pl, out mx);
            Assert.AreEqual(new[] { 0, 0 }, new[] { pl, mx });
            // A first four bytes other than 0xFF gives no player count.
            ParseCount(new byte[] { 1, 2, 3, 4, 0x6D, 0, 0 }, out pl, out mx);
            Assert.AreEqual(0, pl);
            // "地图" encoded in code page 936 yields non-ASCII bytes, so the map comes back empty
            // rather than garbled.
            Assert.AreEqual("", ParseMap(GoldSrc("地图", 1, 2)), "non-ASCII map names are refused");
            Assert.AreEqual("", CleanMapName(new string('a', 41)));
            Assert.AreEqual("kz_a-1.b", CleanMapName(" kz_a-1.b "));
        }

        [Test]
        public void JsonParser()
        {
            var d = Jsn.D(Jsn.P("{\"a\":[1,{\"b\":\"x\\u4e2d\\n\"}],\"ok\":true,\"n\":-3.9,\"z\":null}"));
            Assert.AreEqual("true", Jsn.S(d, "ok"));
            Assert.AreEqual(-3, Jsn.I(d, "n"));
            // A JSON null and an absent key both read as "", so callers cannot tell them apart
            // through S.
            Assert.AreEqual("", Jsn.S(d, "z"));
            Assert.AreEqual("", Jsn.S(d, "missing"));
            Assert.AreEqual("x中\n", Jsn.S(Jsn.D(Jsn.A(d["a"])[1]), "b"));
            Assert.IsNull(Jsn.P("{1:2}"), "a non-string key loses the document");
            Assert.IsNull(Jsn.D(Jsn.P("[1,2]")));
        }

        [Test]
        public void SettingsAreSavedAndLoadedPerZone()
        {
            string cfg0 = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", T.Scratch("settings"));
            // dis and zm are changed by this test and Settings.Load runs under them, so both are
            // saved here and restored in finally.
            bool d0 = dis, z0 = zm;
            try
            {
                dis = false; zm = true;
                // The fresh scratch folder has no file yet, so Load must yield the default name
                // 玩家.
                Settings.Load();
                Assert.AreEqual("玩家", Settings.Name);
                Settings.Name = "Zed_1"; Settings.Res = "1280x720"; Settings.Windowed = true; Settings.Rcon = "a=b";
                Settings.Save();
                // LoadDefaults runs first so the values asserted next come from the file and not
                // from fields left over from the assignments above.
                Settings.LoadDefaults(); Settings.Load();
                Assert.AreEqual(new object[] { "Zed_1", "1280x720", true, "a=b" }, new object[] { Settings.Name, Settings.Res, Settings.Windowed, Settings.Rcon });
                zm = false;
                Settings.Load();
                Assert.AreEqual("玩家", Settings.Name, "each zone has its own file");
            }
            finally { dis = d0; zm = z0; Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cfg0); Settings.Load(); }
        }

        [Test]
        public void VersionsCompareNumerically()
        {
            Assert.AreEqual(1, CmpVer("1.9.65", "1.9.64"));
            // Parts compare as numbers: 10 > 9, whereas a string compare would put "1.10.0" below
            // "1.9.64".
            Assert.AreEqual(1, CmpVer("1.10.0", "1.9.64"));
            // With an equal prefix, the version with fewer parts is the lower one.
            Assert.AreEqual(-1, CmpVer("1.9", "1.9.1"));
            Assert.AreEqual(0, CmpVer("1.9.64", "1.9.64"));
        }

        [Test]
        public void GameNames()
        {
            string why;
            // Brackets, braces, underscore and digits are all accepted. One character, Chinese
            // letters, a space and seventeen characters are each refused.
            Assert.IsTrue(ValidGameName("[Pro]_x{1}", out why));
            Assert.IsFalse(ValidGameName("a", out why));
            Assert.IsFalse(ValidGameName("名字名字", out why));
            Assert.IsFalse(ValidGameName("has space", out why));
            Assert.IsFalse(ValidGameName(new string('a', 17), out why));
        }

        [Test]
        public void InsideDirKeepsManifestPathsInTheGameFolder()
        {
            string game = T.Scratch("game");
            // A relative path is taken against the game folder.
            Assert.IsTrue(InsideDir(game, "cstrike/maps/a.bsp"));
            Assert.IsTrue(InsideDir(game, Path.Combine(game, "cstrike", "x.wav")));
            Assert.IsFalse(InsideDir(game, "../outside.txt"));
            Assert.IsFalse(InsideDir(game, "/etc/passwd"));
            // A sibling folder that shares the game folder's name as a prefix must be refused, so
            // a plain starts-with test on the strings would not pass.
            Assert.IsFalse(InsideDir(game, game + "_evil/x"));
        }
    }
}
