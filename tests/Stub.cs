// The stand-in server for the tests: one per test run at TEST_SERVER_IP (default a random 127.0.x.y), with
// the owner account registered first, and accounts made through the launcher's own Api calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using NUnit.Framework;

partial class Launcher
{
    static class Stub
    {
        public static Process Proc;
        public static string Ip, WebRoot;
        public const string OwnerNick = "owner01", Pass = "secret66", Skey = "superkey";

        public static void Start()
        {
            if (Proc != null) return;
            // A loopback address of its own for each run, unless TEST_SERVER_IP names one.
            Ip = Environment.GetEnvironmentVariable("TEST_SERVER_IP") ?? "127.0." + new Random().Next(1, 250) + "." + new Random().Next(2, 250);
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER_IP", Ip);
            WebRoot = Path.Combine(T.Root, "stubs", "www");
            // The scratch folder on the command line lets scripts/test.sh end it with everything else the run started.
            Proc = T.Run("mono", "stubs/server/bin/Debug/net48/StubServer.exe " + Path.GetTempPath(), new Dictionary<string, string> { { "LAUNCHER_SERVER_IP", Ip } });
            AppDomain.CurrentDomain.ProcessExit += delegate { T.KillGroup(Proc); };
            Assert.IsTrue(T.WaitFor(() => Jsn.S(Obj(Api("captcha", "")), "id").Length > 0, 20000), "stand-in server did not start");
            Register(OwnerNick, "Owner_01");
        }

        public static string Solve(string q)
        {
            Match m = Regex.Match(q, @"(\d+)\s*([-+])\s*(\d+)");
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[3].Value);
            return (m.Groups[2].Value == "+" ? a + b : a - b).ToString();
        }

        // Registers an account as the register dialog does and returns its token (token itself is left as it was).
        public static string Register(string nick, string game)
        {
            var cap = Obj(Api("captcha", ""));
            string saved = token; token = "";
            var r = Obj(Api("register", "nick=" + nick + "&game=" + Uri.EscapeDataString(game) + "&pass=" + Pass + "&skey=" + Skey
                + "&sec_q=&sec_a=&cap_id=" + Jsn.S(cap, "id") + "&cap_a=" + Solve(Jsn.S(cap, "q"))));
            token = saved;
            Assert.AreEqual("true", Jsn.S(r, "ok"), Jsn.S(r, "msg"));
            return Jsn.S(r, "token");
        }

        // A call with a given token, so the tests never touch the launcher's own token.
        public static Dictionary<string, object> As(string tok, string act, string extra = "")
        {
            return Obj(Post("act=" + act + "&token=" + tok + (extra.Length > 0 ? "&" + extra : "")));
        }

        public static string Owner() { return Jsn.S(Obj(Post("act=login&nick=" + OwnerNick + "&pass=" + Pass)), "token"); }

        // Sets an account's fields (coins, kills, role, …) through the owner's admin act.
        public static void Set(string tok, string fields)
        {
            var r = As(Owner(), "admin_set", "id=" + Jsn.S(As(tok, "me"), "id") + "&" + fields);
            Assert.AreEqual("true", Jsn.S(r, "ok"), Jsn.S(r, "msg"));
        }

        // A new account named after p, and the game name of the account the launcher is logged in as.
        public static string Player(string p) { return Register(NewNick(p), NewNick(p.ToUpper() + "_")); }
        // A new account named after p, with its game name ("G_" and its nick).
        public static string Player(string p, out string game) { string nick = NewNick(p); game = "G_" + nick; return Register(nick, game); }
        public static string Game() { return Jsn.S(Obj(Api("me", "")), "game"); }

        static int n;
        public static string NewNick(string prefix) { return prefix + (++n) + DateTime.Now.ToString("mmss"); }
    }
}
