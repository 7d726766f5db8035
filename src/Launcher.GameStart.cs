/*
 * Finds an installed game client folder, fills in missing map files, and starts the client
 * connected to the configured server. It also handles self-update, banner download with a disk
 * cache, logging, and small helpers that touch the UI. A candidate folder is accepted by IsClient
 * and ranked by Score. The search tries registry keys, then the remembered folder, then common
 * folder names, then a breadth-first disk scan. The chosen folder is kept in the shared static
 * g_csdir. Work often runs on thread-pool threads, so controls are changed only through UI, which
 * posts to form. form must therefore have a window handle before these helpers run.
 */
using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

partial class Launcher
{
    /// <summary>
    /// Replaces the running executable with newExe by renaming itself to ".old" (a running exe can
    /// be renamed but not overwritten), copying newExe into its place, restarting with --updated
    /// and exiting. If the copy fails, the backup is moved back and control falls through to the
    /// script path. The script path is also used when the rename itself throws.
    /// </summary>
    static void ApplyUpdate(string newExe)
    {
        string cur = Application.ExecutablePath;
        try
        {
            string bak = cur + ".old";
            // A leftover backup would make File.Move throw, so it is removed first.
            try { if (File.Exists(bak)) File.Delete(bak); } catch { }
            File.Move(cur, bak);
            try
            {
                File.Copy(newExe, cur, true);
                Log("更新完成，正在重启 v" + AppVer + " -> 新版本 ...");
                Process.Start(new ProcessStartInfo(cur) { Arguments = "--updated", WorkingDirectory = Path.GetDirectoryName(cur) });
                // Application.Exit is sent to the UI thread. Environment.Exit then ends the
                // process even if other threads are still running.
                form.Invoke((MethodInvoker)Application.Exit);
                Environment.Exit(0);
            }
            catch (Exception e2)
            {
                Log("写入新版失败，回滚旧包：" + e2.Message);
                // cur may hold a partial copy, so it is deleted before the backup is moved back.
                try { if (File.Exists(cur)) File.Delete(cur); File.Move(bak, cur); } catch { }
            }
        }
        catch (Exception e) { Log("改名自替换失败，改用更新脚本：" + e.Message); }
        string bat = Path.Combine(Path.GetTempPath(), "cs15_update.cmd");
        // The script retries the copy up to 60 times. Each round waits on localhost pings of
        // roughly two seconds (plus one more second after a failure), which covers the time this
        // process takes to exit and release the file. "%~f0" is the script's own full path, so the
        // script deletes itself on both the ok and the fail path.
        string c = "@echo off\r\n" +
            "set n=0\r\n" +
            ":retry\r\n" +
            "set /a n=n+1\r\n" +
            "if %n% GTR 60 goto fail\r\n" +
            "ping -n 3 127.0.0.1 >nul\r\n" +
            "copy /Y \"" + newExe + "\" \"" + cur + "\" >nul 2>&1\r\n" +
            "if not errorlevel 1 goto ok\r\n" +
            "ping -n 2 127.0.0.1 >nul\r\n" +
            "goto retry\r\n" +
            ":fail\r\n" +
            "del \"%~f0\"\r\n" +
            "exit\r\n" +
            ":ok\r\n" +
            "ping -n 2 127.0.0.1 >nul\r\n" +
            "start \"\" \"" + cur + "\" --updated\r\n" +
            "del \"%~f0\"\r\n";
        // If the script cannot be written or started, the method returns without exiting, so the
        // current version keeps running.
        try { File.WriteAllText(bat, c, Encoding.Default); } catch (Exception e) { Log("写更新脚本失败：" + e.Message); return; }
        try { Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden }); } catch (Exception e) { Log("启动更新程序失败：" + e.Message); return; }
        Log("正在重启以完成更新 ...");
        Application.Exit(); Environment.Exit(0);
    }

    /// <summary>
    /// Builds the client command line. Example: guest mode, Res "1024x768", Render "" gives:
    /// -console -game cstrike +name "Guest4821" +connect &lt;ServerAddr&gt; -w 1024 -h 768 -gl.
    /// </summary>
    static string BuildArgs()
    {
        string args = "-console -game cstrike";
        // Random.Next(1000, 9999) excludes its upper bound, so guest suffixes run from 1000 to
        // 9998.
        if (g_mode == "guest") { args += " +name \"Guest" + new Random().Next(1000, 9999) + "\""; }
        else
        {
            // Double quotes are stripped so the name cannot close the quoted +name argument. An
            // empty name or the default placeholder falls back to g_nick. If that is also empty,
            // no +name is passed.
            string n = (Settings.Name ?? "").Replace("\"", "").Trim();
            if (n.Length == 0 || n == "玩家") n = g_nick.Trim();
            if (n.Length > 0) args += " +name \"" + n + "\"";
        }
        args += " +connect " + ServerAddr;
        // Only a value that splits into exactly two parts on 'x' sets width and height. Anything
        // else leaves resolution to the client.
        string[] wh = Settings.Res.Split('x');
        if (wh.Length == 2) args += " -w " + wh[0] + " -h " + wh[1];
        if (Settings.Windowed) args += " -window -noborder";
        if (Settings.Render == "d3d") args += " -d3d";
        else if (Settings.Render == "soft") args += " -soft";
        else args += " -gl";
        return args;
    }



    /// <summary>
    /// Downloads an image and saves a copy under the temp folder. Any failure (network, timeout,
    /// decode) falls back to that cached copy, but only if it is over 1024 bytes. Otherwise it
    /// returns null, and callers show a text placeholder.
    /// </summary>
    static Image FetchImage(string url, string cacheName)
    {
        string cache = Path.Combine(Path.GetTempPath(), cacheName);
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (Stream s = res.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                byte[] b = ms.ToArray();
                try { File.WriteAllBytes(cache, b); } catch { }
                // Image.FromStream needs its stream for the image's lifetime, so this MemoryStream
                // is left open and not wrapped in using.
                return Image.FromStream(new MemoryStream(b));
            }
        }
        catch
        {
            try { if (File.Exists(cache) && new FileInfo(cache).Length > 1024) return Image.FromStream(new MemoryStream(File.ReadAllBytes(cache))); } catch { }
            return null;
        }
    }

    static bool CanSeeDisaster() { return true; }

    /// <summary>
    /// A null dictionary leaves g_role and g_level as they were.
    /// </summary>
    static void ApplyIdentity(Dictionary<string, object> d)
    {
        if (d == null) return;
        g_role = Jsn.S(d, "role");
        g_level = Jsn.I(d, "level");
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting. Exceptions from the action are swallowed,
    /// and so are exceptions from the post itself, in which case the action is silently dropped.
    /// </summary>
    static void UI(Action a) { try { form.BeginInvoke((MethodInvoker)(() => { try { a(); } catch { } })); } catch { } }
    /// <summary>
    /// Appends a timestamped line to launcher.log under the roaming AppData folder. _logLock keeps
    /// rotation and append from interleaving across threads.
    /// </summary>
    static void LogFile(string s)
    {
        try
        {
            lock (_logLock)
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                string p = Path.Combine(d, "launcher.log");
                // Past 512 KiB the file keeps only its second half. Example: 600000 bytes become
                // the last 300000. The cut is by bytes, not by lines.
                if (File.Exists(p) && new FileInfo(p).Length > 524288)
                {
                    byte[] all = File.ReadAllBytes(p);
                    byte[] to = new byte[all.Length - all.Length / 2];
                    Array.Copy(all, all.Length / 2, to, 0, to.Length);
                    File.WriteAllBytes(p, to);
                }
                File.AppendAllText(p, DateTime.Now.ToString("MM-dd HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes to the log file, then to the on-screen log. When the box passes 16000 characters, it
    /// is cut to its last 12000 before appending.
    /// </summary>
    static void Log(string s) { LogFile(s); UI(() => { try { if (log.TextLength > 16000) log.Text = log.Text.Substring(log.TextLength - 12000); log.AppendText(s + "\r\n"); } catch { } }); }

    /// <summary>
    /// Asks the server for unread counts and logs one hint when messages plus friend requests
    /// exceed zero. A reply without ok "true", or any error, produces nothing.
    /// </summary>
    static void NotifyUnread() // 消息
    {
        try
        {
            Dictionary<string, object> d = Obj(Api("msg_unread", ""));
            if (Jsn.S(d, "ok") != "true") return;
            int u = Jsn.I(d, "unread"), r = Jsn.I(d, "reqs");
            if (u + r <= 0) return;
            Log("你有 " + (u + r) + " 条未读（消息 " + u + " · 好友申请 " + r + "），点「账户 / 商城」→「好友 · 消息」查看");
        }
        catch { }
    }
    static void Status(string s) { UI(() => lblStatus.Text = s); }
    static void PathText(string s) { UI(() => lblPath.Text = s); }
    /// <summary>
    /// A value the progress bar rejects throws inside UI and is swallowed, so the bar just keeps
    /// its old value.
    /// </summary>
    static void Pct(int v) { UI(() => bar.Value = v); }

    /// <summary>
    /// Accepts a folder that has cstrike\liblist.gam and one of the three known executables. It
    /// rejects two fixed server paths and any folder whose own name contains a server marker. The
    /// full path is lowercased and its trailing backslash trimmed, so "C:\KZServer\" also matches.
    /// </summary>
    static bool IsClient(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        if (!Directory.Exists(dir)) return false;
        string cs = Path.Combine(dir, "cstrike");
        if (!Directory.Exists(cs)) return false;
        if (!File.Exists(Path.Combine(cs, "liblist.gam"))) return false;
        bool exe = File.Exists(Path.Combine(dir, "hl.exe")) || File.Exists(Path.Combine(dir, "cstrike.exe")) || File.Exists(Path.Combine(dir, "cs.exe"));
        if (!exe) return false;
        string full = Path.GetFullPath(dir).TrimEnd('\\').ToLower();
        if (full == "c:\\kzserver" || full == "c:\\zmserver") return false;
        string bn = Path.GetFileName(dir).ToLower();
        if (bn.Contains("server") || bn.Contains("hlds") || bn.Contains("服务端")) return false;
        return true;

    }
    /// <summary>
    /// Returns -1 for a non-client, else 0 to 8: client.dll 4, config.cfg 2, autoexec.cfg 1, and
    /// gfx 1. Callers treat 6 or more (for example client.dll plus config.cfg) as good enough to
    /// stop searching.
    /// </summary>
    static int Score(string dir)
    {
        if (!IsClient(dir)) return -1;
        string cs = Path.Combine(dir, "cstrike");
        int s = 0;
        if (File.Exists(Path.Combine(cs, "cl_dlls", "client.dll"))) s += 4;
        if (File.Exists(Path.Combine(cs, "config.cfg"))) s += 2;
        if (File.Exists(Path.Combine(cs, "autoexec.cfg"))) s += 1;
        if (File.Exists(Path.Combine(cs, "gfx", "shell")) || Directory.Exists(Path.Combine(cs, "gfx"))) s += 1;
        return s;
    }

    /// <summary>
    /// Breadth-first scan of drive roots in listed order, with C: last. Each root gets its own
    /// budget of 12 seconds and 80000 folders. The whole scan stops once any folder scores 6 or
    /// more. Only folders scoring 0 or more are logged and returned.
    /// </summary>
    static string DeepScan()
    {
        string[] roots = { "D:\\", "E:\\", "F:\\", "G:\\", "H:\\", "I:\\", "J:\\", "K:\\", "C:\\" };
        string[] skip = { "windows", "$recycle.bin", "system volume information", "programdata", "recovery", "perflogs", "winsxs", "msocache", "installdir" };
        string best = null; int bestScore = -1;
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            Stopwatch sw = Stopwatch.StartNew();
            Queue<string> q = new Queue<string>(); q.Enqueue(root); int count = 0;
            while (q.Count > 0)
            {
                if (sw.ElapsedMilliseconds > 12000) break;
                string cur = q.Dequeue();
                if (++count > 80000) break;
                try
                {
                    // For a root like "D:\", trimming gives "D:", whose file name is empty. The
                    // length check keeps roots from being matched against the skip list.
                    string bn = Path.GetFileName(cur.TrimEnd('\\')).ToLower();
                    if (bn.Length > 0 && Array.IndexOf(skip, bn) >= 0) continue;
                    int sc = Score(cur);
                    if (sc > bestScore) { bestScore = sc; best = cur.TrimEnd('\\'); }
                    if (bestScore >= 6) break;
                    string[] subs = Directory.GetDirectories(cur);
                    // A folder with over 3000 subfolders is still scored, but its children are not
                    // queued.
                    if (subs.Length > 3000) continue;
                    foreach (string d in subs) q.Enqueue(d);
                }
                catch { }
            }
            if (bestScore >= 6) break;
        }
        if (bestScore >= 0 && best != null) { Log("全盘扫描定位：" + best + "（评分 " + bestScore + "）"); return best; }
        if (best != null) g_rejected = best;
        return null;
    }

    /// <summary>
    /// Search order: registry install paths, then the folder saved by RememberDir, then common
    /// names on each drive. Registry and saved hits return on the first IsClient match. The
    /// common-name pass keeps the highest Score, and DeepScan is the last resort. g_rejected is
    /// cleared first so callers read only what this run leaves.
    /// </summary>
    static string FindCs() // 游戏路径
    {
        g_rejected = null;
        string[] keys = {
            @"SOFTWARE\WOW6432Node\Valve\Half-Life", @"SOFTWARE\Valve\Half-Life",
            @"SOFTWARE\WOW6432Node\Sierra\Half-Life", @"SOFTWARE\Sierra\Half-Life", // Sierra
            @"SOFTWARE\WOW6432Node\Sierra\Counter-Strike", @"SOFTWARE\Sierra\Counter-Strike" };
        foreach (string key in keys)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key)) // using 释放注册表资源
                {
                    if (k == null) continue;
                    // The "InstallPath" value is preferred, and "path" is read only when it is
                    // absent.
                    object v = k.GetValue("InstallPath"); if (v == null) v = k.GetValue("path");
                    string p = v == null ? "" : Convert.ToString(v);
                    if (IsClient(p)) { Log("注册表定位：" + p); return p; }
                }
            }
            catch { }
        }
        try
        {
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cs15_last_dir.txt");
            if (File.Exists(cache))
            {
                string p = File.ReadAllText(cache).Trim();
                if (IsClient(p)) { Log("沿用上次选择的目录：" + p); return p; }
            }
        }
        catch { }
        // 常见默认安装路径：各盘根目录
        string[] names = { "CS1.5", "CS1.51", "CS15", "cs1.5", "CS1.6", "Counter-Strike", "Counter-Strike 1.5", "反恐精英", "反恐精英1.5", "CS", "cs", "cstrike", "Half-Life",
            @"Sierra\Counter-Strike", @"Sierra\Half-Life", @"Games\CS1.5", @"Program Files\CS1.5" };
        string[] roots = { "D:\\", "E:\\", "F:\\", "G:\\", "H:\\", "I:\\", "C:\\" };
        // Starting at -99 lets a -1 (non-client) candidate become best. The bestScore >= 0 check
        // below keeps it from being returned.
        string best = null; int bestScore = -99;
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (string n in names)
            {
                string c = Path.Combine(root, n);
                int sc = Score(c);
                if (sc > bestScore) { bestScore = sc; best = c; }
            }
            try
            {
                // Each top-level folder is scored itself and with every common name under it.
                // Example: D:\Tools and D:\Tools\CS15 are both tried.
                foreach (string d in Directory.GetDirectories(root))
                {
                    int sc = Score(d); if (sc > bestScore) { bestScore = sc; best = d; }
                    foreach (string n in names)
                    {
                        string c = Path.Combine(d, n);
                        int sc2 = Score(c); if (sc2 > bestScore) { bestScore = sc2; best = c; }
                    }
                }
            }
            catch { }
            // The early stop at 6 is checked only after a whole drive is done.
            if (bestScore >= 6) break;
        }
        if (bestScore >= 0 && best != null) { Log("常见路径定位：" + best + "（评分 " + bestScore + "）"); return best; }
        return DeepScan();
    }

    /// <summary>
    /// Runs FindCs on the calling thread, which can take a full disk scan. If nothing is found and
    /// FindCs left a candidate in g_rejected, the user is asked whether to use it. Otherwise the
    /// pick button is enabled.
    /// </summary>
    static void SearchAndSync()
    {
        Status("正在搜索电脑里的 CS 1.5 ...（没找到会自动全盘再搜一遍，约 20 秒）");
        g_csdir = FindCs();
        if (g_csdir == null)
        {
            string r = g_rejected;
            if (r != null && ConfirmUseRejected(r)) { g_csdir = r; OnFound(); return; }
            Status("没有找到 CS 1.5，请选择目录");
            UI(() => { btnPick.Enabled = true; }); return;
        }
        OnFound();
    }

    /// <summary>
    /// Shows the chosen folder and requires cstrike\maps. When NeedMaps is set, it counts KzMaps
    /// entries with no .bsp and downloads and extracts the pack if any are missing. The start and
    /// pick buttons are enabled on every exit, including the missing-maps-folder case.
    /// </summary>
    static void OnFound()
    {
        PathText("游戏目录 " + g_csdir);
        Log("找到 CS 1.5: " + g_csdir);
        string maps = Path.Combine(Path.Combine(g_csdir, "cstrike"), "maps");
        if (!Directory.Exists(maps)) { Status("该目录缺少 cstrike\\maps"); UI(() => { btnPick.Enabled = true; btnStart.Enabled = true; }); return; }
        if (NeedMaps) // 补齐地图
        {
            int miss = 0;
            foreach (string m in KzMaps) { if (!File.Exists(Path.Combine(maps, m + ".bsp"))) miss++; }
            if (miss > 0)
            {
                Status("缺少 " + miss + " 张 KZ 地图 · 正在下载地图包");
                Log("缺少 " + miss + " 张地图，开始下载 kz_maps.zip");
                if (DownloadZip()) ExtractZip(maps); else Log("下载失败，请检查网络后重试");
            } else { Pct(100); Log("KZ 地图已齐全，无需下载"); }
        }
        else Pct(100);
        Status("准备就绪 · 点击进入服务器"); UI(() => { btnStart.Enabled = true; btnPick.Enabled = true; });
    }

    /// <summary>
    /// Streams ZipUrl into a fixed temp file through a 64 KiB buffer and reports percent from
    /// Content-Length. An unknown length shows 0 percent. Any exception logs and returns false, and
    /// the partial file is left for the next call to delete.
    /// </summary>
    static bool DownloadZip()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "kz_maps.zip");
        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ZipUrl);
            req.UserAgent = "CS15Launcher/1.0"; req.Timeout = 30000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                long total = resp.ContentLength;
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[65536]; long got = 0; int n;
                    DateTime t0 = DateTime.Now;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n); got += n;
                        // Example: 3 MB received of 12 MB total gives 3 * 100 / 12 = 25. The
                        // multiplication is in long, so large files do not overflow.
                        Pct(total > 0 ? (int)(got * 100 / total) : 0);
                        // No read adds more than 65536 bytes, so the remainder falls below 65536
                        // at least once each time the total crosses a 512 KiB boundary. The speed
                        // text therefore refreshes about every 512 KiB.
                        if (got % (512 * 1024) < 65536)
                        {
                            double dt = (DateTime.Now - t0).TotalSeconds;
                            double kbs = dt > 0 ? (got / dt) / 1024.0 : 0;
                            Status(string.Format("下载 {0:0.0}/{1:0.0} MB · {2:0} KB/s", got / 1048576.0, total / 1048576.0, kbs));
                        }
                    }
                }
            }
            Log("下载完成 " + (new FileInfo(tmp).Length / 1048576.0).ToString("0.0") + " MB");
            return true;
        }
        catch (Exception e) { Log("下载出错: " + e.Message); return false; }
    }

    /// <summary>
    /// Unpacks the downloaded zip into a temp folder and copies every .bsp found at any depth,
    /// flat, into mapsDir, overwriting files with the same name. It then logs how many KzMaps are
    /// present and removes both temp items.
    /// </summary>
    static void ExtractZip(string mapsDir)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "kz_maps.zip");
        string unz = Path.Combine(Path.GetTempPath(), "kzunz");
        try { if (Directory.Exists(unz)) Directory.Delete(unz, true); } catch { }
        try { Directory.CreateDirectory(unz); } catch { }
        Status("正在解压地图 ...");
        // Single quotes are doubled because the paths sit inside PowerShell single-quoted
        // literals. tar is tried only if Expand-Archive exits non-zero or cannot start.
        bool ok = RunHidden("powershell", string.Format("-NoP -Command \"Expand-Archive -LiteralPath '{0}' -DestinationPath '{1}' -Force\"", tmp.Replace("'", "''"), unz.Replace("'", "''")));
        if (!ok)
        {
            ok = RunHidden("cmd.exe", string.Format("/c tar -xf \"{0}\" -C \"{1}\"", tmp, unz));
        }
        int copied = 0;
        try
        {
            foreach (string f in Directory.GetFiles(unz, "*.bsp", SearchOption.AllDirectories))
            {
                try { File.Copy(f, Path.Combine(mapsDir, Path.GetFileName(f)), true); copied++; }
                catch (Exception ex) { Log("拷入失败 " + Path.GetFileName(f) + " : " + ex.Message); }
            }
        }
        catch (Exception e) { Log("解压目录异常: " + e.Message); }
        int have = 0; foreach (string m in KzMaps) { if (File.Exists(Path.Combine(mapsDir, m + ".bsp"))) have++; }
        Log("解压完成，拷贝 " + copied + " 个 bsp，地图 " + have + "/" + KzMaps.Length);
        Pct(100);
        try { File.Delete(tmp); } catch { }
        try { if (Directory.Exists(unz)) Directory.Delete(unz, true); } catch { }
    }

    /// <summary>
    /// Runs a console tool with no window and waits up to 180 seconds. If the process is still
    /// running, reading ExitCode throws, which lands in the catch and returns false.
    /// </summary>
    static bool RunHidden(string exe, string args)
    {
        try
        {
            ProcessStartInfo p = new ProcessStartInfo(exe, args);
            p.UseShellExecute = false; p.CreateNoWindow = true;
            p.WorkingDirectory = Environment.SystemDirectory;
            using (Process pr = Process.Start(p)) { pr.WaitForExit(180000); return pr.ExitCode == 0; }
        }
        catch (Exception e) { Log("执行出错: " + e.Message); return false; }
    }

    static void PickDir()
    {
        // 目录对话框只能在窗口线程上弹（进服的后台线程找不到目录时也会走到这里）
        if (form.InvokeRequired) { form.Invoke((MethodInvoker)PickDir); return; }
        // The user may pick either the client folder or its cstrike subfolder, so the parent is
        // tried as well. A match is saved for FindCs and then handed to OnFound on the UI thread.
        using (FolderBrowserDialog d = new FolderBrowserDialog())
        {
            d.Description = "选择 CS 1.5 根目录（里面有 cstrike 文件夹）";
            if (d.ShowDialog() == DialogResult.OK)
            {
                string p = d.SelectedPath;
                if (IsClient(p)) { g_csdir = p; RememberDir(p); OnFound(); return; }
                string up = Path.GetDirectoryName(p);
                if (up != null && IsClient(up)) { g_csdir = up; RememberDir(up); OnFound(); return; }
                MessageBox.Show("这个目录里没有 cstrike 文件夹。");
            }
        }
    }


    /// <summary>
    /// g_rejected is cleared first, so one candidate is offered only once.
    /// </summary>
    static bool ConfirmUseRejected(string r)
    {
        g_rejected = null;
        DialogResult ans = MessageBox.Show(
            "找到疑似服务端目录：\n" + r + "\n\n这个目录里没有 cstrike\\cl_dlls\\client.dll（客户端标志）。\n仍要把它当作 CS 1.5 游戏目录进服吗？",
            "确认游戏目录", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        return ans == DialogResult.Yes;
    }
    static void RememberDir(string p) { try { string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cs15_last_dir.txt"); File.WriteAllText(cache, p); } catch { } }

    static void Go()
    {
        // 已登录的玩家先在进服确认页确认分区；游客和刚登录的玩家跳过
        if (!g_skipSplash && !EnterSplash()) { Status("已取消进服"); return; }
        // A still-valid g_csdir launches at once. Otherwise the search runs on a pool thread while
        // the form is disabled.
        if (g_csdir != null && IsClient(g_csdir)) { Launch(g_csdir); return; }
        Status("正在重新校验 CS 1.5 目录 ...");
        form.Enabled = false;
        ThreadPool.QueueUserWorkItem(delegate
        {
            string d = FindCs();
            // The form is re-enabled before any dialog appears, so the dialogs below are not shown
            // over a disabled window.
            UI(() => form.Enabled = true);
            if (d == null)
            {
                g_csdir = null;
                UI(() => lblStatus.Text = "没有找到有效的 CS 1.5 客户端，请选择目录");
                string r = g_rejected;
                if (r != null && ConfirmUseRejected(r)) { g_csdir = r; UI(() => lblStatus.Text = "已使用指定目录 · 正在进服"); Launch(g_csdir); return; }
                MessageBox.Show("没找到有效的 CS 1.5 客户端目录（里面要有 hl.exe 和 cstrike 文件夹）。\n点「选择目录」手动指定一次，程序会记住。");
                // PickDir marshals itself to the UI thread and blocks until the dialog closes, so
                // g_csdir can be checked right after it.
                PickDir();
                if (g_csdir != null && IsClient(g_csdir)) Launch(g_csdir);
                return;
            }
            g_csdir = d; Log("目录校验通过：" + d);
            UI(() => lblStatus.Text = "目录校验通过 · 正在进服");
            Launch(d);
        });
    }

    // 进入确认
    static bool EnterSplash()
    {
        // Builds a borderless modal confirmation showing the banner (or the zone name as text),
        // server details and the current map. It returns true only when the confirm button set OK,
        // and the form is disposed in every case.
        Form f = new Form();
        f.Icon = AppIcon();
        f.FormBorderStyle = FormBorderStyle.None; f.StartPosition = FormStartPosition.CenterParent;
        // FitSize may change the client size, but the panel and its children use fixed coordinates
        // within 520x400.
        f.ClientSize = FitSize(520, 400); f.BackColor = BgDark;
        f.ShowInTaskbar = false;
        Panel pn = new Panel(); pn.SetBounds(0, 0, 520, 400); pn.BackColor = Color.FromArgb(13, 19, 28);
        PictureBox pic = new PictureBox();
        pic.SetBounds(1, 1, 518, 236); pic.SizeMode = PictureBoxSizeMode.Zoom; pic.BackColor = Color.FromArgb(9, 13, 19);
        Image img = FetchImage(BannerUrl, "cs15_splash_" + BannerFile);
        if (img != null) pic.Image = img;
        else
        {
            Label ph = new Label(); ph.Text = ZoneName; ph.Dock = DockStyle.Fill;
            ph.TextAlign = ContentAlignment.MiddleCenter; ph.ForeColor = Accent;
            ph.Font = new Font("Microsoft YaHei", 22, FontStyle.Bold);
            pic.Controls.Add(ph);
        }
        pn.Controls.Add(pic);
        Label t1 = new Label(); t1.Text = "即将进入 · " + ZoneName; t1.SetBounds(24, 248, 470, 26);
        t1.ForeColor = Color.White; t1.BackColor = pn.BackColor; t1.Font = new Font("Microsoft YaHei", 14, FontStyle.Bold);
        Label t2 = new Label(); t2.Text = ZoneTag + " · " + DispAddr + "  （" + ServerAddr + "）"; t2.SetBounds(25, 278, 470, 20);
        t2.ForeColor = TextDim; t2.BackColor = pn.BackColor; t2.Font = new Font("Microsoft YaHei", 9);
        Label mapLine = new Label(); mapLine.Text = "点「确定进服」后自动补图并拉起游戏，地图为 " + (live.Map ?? "-") + "。"; mapLine.SetBounds(25, 302, 470, 20);
        mapLine.ForeColor = Color.FromArgb(110, 128, 150); mapLine.BackColor = pn.BackColor; mapLine.Font = new Font("Microsoft YaHei", 8.5F);
        Pill btn = new Pill(Accent2, Accent, false, pn.BackColor); btn.Text = "确定进服"; btn.SetBounds(300, 340, 196, 44);
        Pill cancel = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, pn.BackColor); cancel.Text = "取消"; cancel.SetBounds(210, 340, 78, 44);
        btn.Click += delegate { f.DialogResult = DialogResult.OK; f.Close(); };
        cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
        pn.Controls.Add(t1); pn.Controls.Add(t2); pn.Controls.Add(mapLine); pn.Controls.Add(btn); pn.Controls.Add(cancel);
        f.Controls.Add(pn);
        // The rounded clipping region is set on Shown, when the form's final size is known.
        f.Shown += delegate { try { f.Region = new Region(Draw.Round(new Rectangle(0, 0, f.Width, f.Height), 16)); } catch { } };
        try { return f.ShowDialog(form) == DialogResult.OK; } finally { f.Dispose(); }
    }

    /// <summary>
    /// Uses the first of hl.exe, cstrike.exe or cs.exe found in dir and writes settings. On a pool
    /// thread it then syncs zone files, ensures the server's current map and starts the client. The
    /// progress bar and buttons are restored in finally, whatever the outcome.
    /// </summary>
    static void Launch(string dir)
    {
        string exe = Path.Combine(dir, "hl.exe");
        if (!File.Exists(exe)) exe = Path.Combine(dir, "cstrike.exe");
        if (!File.Exists(exe)) exe = Path.Combine(dir, "cs.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show("这个目录里没有 hl.exe / cstrike.exe，不是可用的 CS 1.5 客户端。\n请点「选择目录」重新选。"); PickDir(); return;
        }
        ApplySettings(dir);
        Status("正在校验游戏文件 ...");
        UI(() => { bar.Value = 0; bar.Visible = true; btnStart.Enabled = false; btnPick.Enabled = false; });
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                // A false result from SyncZoneFiles cancels the launch. A missing map only asks
                // the user.
                if (!SyncZoneFiles(dir, ZoneKey, true)) { Status("已取消进服 · 文件未更新完整"); return; }
                if (!EnsureMap(dir, live.Map))
                {
                    bool go = true;
                    // If the message box throws, go stays true and the launch proceeds.
                    try { go = MessageBox.Show("服务器当前地图 " + live.Map + " 本地缺失，且自动下载失败。\n仍要尝试进服吗？", "缺少地图", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes; } catch { }
                    if (!go) { Status("已取消进服"); return; }
                }
                string args = BuildArgs();
                Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = dir });
                Log("连接 " + DispAddr + " 进服中 ...");
            }
            catch (Exception ex) { MessageBox.Show("启动失败: " + ex.Message); }
            finally { UI(() => { bar.Visible = false; bar.Value = 0; btnStart.Enabled = true; btnPick.Enabled = true; }); }
        });
    }

    /// <summary>
    /// The folder is created on each call, so callers can write straight to the returned path.
    /// </summary>
    static string TokenFile()
    {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
        if (!Directory.Exists(d)) Directory.CreateDirectory(d);
        return Path.Combine(d, "token.txt");
    }

    /// <summary>
    /// A null or empty token deletes the file instead of writing an empty one.
    /// </summary>
    static void SaveToken(string t)
    {
        try
        {
            if (string.IsNullOrEmpty(t)) { if (File.Exists(TokenFile())) File.Delete(TokenFile()); }
            else File.WriteAllText(TokenFile(), t);
        }
        catch { }
    }



}
