// Stand-in for the launcher's web API, file server and game servers, for running and testing the launcher here.
// Program.cs: settings from the environment, the HTTP loop (POST /api/v1.php and static files) and the UDP game-server replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Program
{
    public static IPAddress Ip;
    public static string WebRoot, AvatarDir;
    public static int LotMinutes;
    public static readonly byte[] Query = { 0xFF, 0xFF, 0xFF, 0xFF, 0x64, 0x65, 0x74, 0x61, 0x69, 0x6C, 0x73, 0x00 };

    static string Env(string k, string def)
    {
        string v = Environment.GetEnvironmentVariable(k);
        return string.IsNullOrEmpty(v) ? def : v;
    }

    static int Main()
    {
        string ip = Env("LAUNCHER_SERVER_IP", "127.0.0.1");
        Ip = IPAddress.Parse(ip);
        WebRoot = Path.GetFullPath(Env("STUB_WEBROOT", FindWww()));
        AvatarDir = Env("STUB_AVATAR_DIR", Path.Combine(Path.GetTempPath(), "stubserver-" + ip, "avatar"));
        Directory.CreateDirectory(AvatarDir);
        LotMinutes = int.Parse(Env("STUB_AUCTION_MINUTES", "60"));
        if (Env("STUB_UDP", "1") != "0") StartUdp();
        HttpListener http = null;
        // A port that the last run left in TIME_WAIT refuses the bind for a while: try again for a minute.
        for (int i = 0; http == null; i++)
        {
            var h = new HttpListener();
            h.Prefixes.Add("http://" + ip + ":80/");
            try { h.Start(); http = h; }
            catch (Exception) { if (i >= 60) throw; Thread.Sleep(1000); }
        }
        Console.WriteLine("stub server on " + ip + "  webroot " + WebRoot + "  avatars " + AvatarDir);
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
        }
    }

    // The www folder beside server/: the first folder holding www/, walking up from the exe's folder.
    static string FindWww()
    {
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "www"))) return Path.Combine(d.FullName, "www");
        return Path.Combine(Directory.GetCurrentDirectory(), "www");
    }

    static void Handle(HttpListenerContext c)
    {
        try
        {
            string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
            if (method == "POST" && path == "/api/v1.php")
            {
                string body;
                using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                Send(c, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Api.Call(body)));
                return;
            }
            string file = method == "GET" ? MapFile(Uri.UnescapeDataString(path)) : null;
            Console.WriteLine(method + " " + path + (file == null ? " 404" : ""));
            if (file == null) Send(c, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("not found"));
            else Send(c, 200, Mime(file), File.ReadAllBytes(file));
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
            try { c.Response.Abort(); } catch { }
        }
    }

    static string MapFile(string path)
    {
        if (path.Split('/').Any(s => s == ".." || s.StartsWith("."))) return null;
        string f = path.StartsWith("/avatar/") ? Path.Combine(AvatarDir, path.Substring(8)) : Path.Combine(WebRoot, path.TrimStart('/'));
        return File.Exists(f) ? f : null;
    }

    static string Mime(string f)
    {
        switch (Path.GetExtension(f).ToLowerInvariant())
        {
            case ".json": return "application/json; charset=utf-8";
            case ".jpg": return "image/jpeg";
            case ".png": return "image/png";
            case ".zip": return "application/zip";
            case ".txt": return "text/plain; charset=utf-8";
            default: return "application/octet-stream";
        }
    }

    static void Send(HttpListenerContext c, int status, string type, byte[] data)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = data.Length;
        c.Response.OutputStream.Write(data, 0, data.Length);
        c.Response.Close();
    }

    // Game servers: one UDP socket per port answers the "details" query with a GoldSrc (0x6D) reply.
    // STUB_UDP=0 turns them all off, STUB_OFFLINE=27016[,27017] leaves those ports unanswered,
    // STUB_PLAYERS=3,8,1 sets the player counts of the three servers.
    static void StartUdp()
    {
        string[] maps = { "kz_longjumps2", "de_dust2", "fy_iceworld" };
        string[] names = { "CS1.5 KZ 跳跃服 | 地图高速下载", "CS1.5 生化感染 | 僵尸模式", "CS1.5 枪王竞赛 | 武器进阶 GunGame" };
        string[] offline = Env("STUB_OFFLINE", "").Split(',');
        string[] players = Env("STUB_PLAYERS", "3,8,1").Split(',');
        for (int i = 0; i < 3; i++)
        {
            int port = 27015 + i;
            if (offline.Contains(port.ToString())) continue;
            var b = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0x6D };
            foreach (string s in new[] { Ip + ":" + port, names[i], maps[i], "cstrike", "Counter-Strike" })
            {
                b.AddRange(Encoding.GetEncoding(936).GetBytes(s));   // GoldSrc servers send GBK text
                b.Add(0);
            }
            // players, max players, protocol 47, dedicated, linux, public, not a mod, VAC on, no bots
            b.AddRange(new byte[] { byte.Parse(i < players.Length ? players[i] : "0"), 32, 47, (byte)'d', (byte)'l', 0, 0, 1, 0 });
            byte[] reply = b.ToArray();
            var u = new UdpClient(new IPEndPoint(Ip, port));
            var t = new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] q = u.Receive(ref from);
                        if (q.SequenceEqual(Query)) u.Send(reply, reply.Length, from);
                    }
                    catch (SocketException) { }
                }
            });
            t.IsBackground = true;
            t.Start();
            Console.WriteLine("udp " + Ip + ":" + port + " map " + maps[i]);
        }
    }
}
