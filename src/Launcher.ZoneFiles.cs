/*
 * Keeps the client's game files in line with a server file manifest and turns raw A2S_INFO server
 * replies into display names. SyncZoneFiles fetches a zone manifest and lists the files missing on
 * disk. It may ask the user through AskZoneUpdate on the UI thread, then downloads each missing
 * file through SaveFileAtomic, mapping progress into the 40–100 band. CleanupRetired then deletes
 * retired files and any file in the custom folders that the manifest does not list. EnsureFiles
 * makes a similar pass over the global manifest, also checking sizes and leaving maps aside.
 * ParseMap, A2sName and FixSrvName handle query replies, and the rest are version, hashing and
 * forum-row helpers.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

partial class Launcher
{
    /// <summary>询问是否更新（UI 线程弹窗 · false=先不更新，true=立即更新）</summary>
    static bool AskZoneUpdate(int miss, int diff, long bytes)
    {
        // The two button handlers capture res. Its default of false means a failed Invoke, or a
        // dialog closed without a button, counts as "don't update".
        bool res = false;
        // Invoke blocks until the delegate has run on the UI thread, so res holds the user's
        // answer before the return below.
        try { form.Invoke((MethodInvoker)delegate {
            Form f = AcForm("客户端缺少服务端新增文件", 300);
            Label t1 = AcLabel("「" + ZoneName + "」有 " + miss + " 个新增文件需要下载", 22, 48, 530, 28, 11.0f, true, Color.FromArgb(232, 240, 249));
            // Divides by 1048576.0 to get megabytes with one decimal, so 5,242,880 bytes shows as
            // "5.0".
            Label t2 = AcLabel("本地已有的文件不会改动，只补服务端新增的资源\n需要下载约 " + (bytes / 1048576.0).ToString("0.0") + " MB\n\n更新期间进度条会显示当前下载进度，请勿关闭登录器。", 22, 84, 530, 120, 9.3f, false, Color.FromArgb(150, 168, 190));
            Pill ok = new Pill(Accent2, Accent, false, BgDark); ok.Text = "立即更新"; ok.SetBounds(22, 214, 250, 44);
            ok.Click += delegate { res = true; f.Close(); };
            Pill no = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark); no.Text = "先不更新"; no.SetBounds(296, 214, 254, 44);
            no.Click += delegate { res = false; f.Close(); };
            f.Controls.Add(t1); f.Controls.Add(t2); f.Controls.Add(ok); f.Controls.Add(no);
            // Pressing Enter picks the update button.
            f.AcceptButton = ok;
            // The dialog is modal to the main form and is always disposed, even if showing it
            // throws.
            try { f.ShowDialog(form); } catch { } finally { try { f.Dispose(); } catch { } }
        }); } catch { }
        return res;
    }

    /// <summary>
    /// 按服务器清单同步当前分区文件：本地缺失的文件重新下载；
    /// 同步后清理淘汰资源，以及自定义目录里清单中没有的文件。
    /// </summary>
    private static bool SyncZoneFiles(string csdir, string zone, bool ask)
    {
        string mtxt = ZoneManifest(zone);
        // A null manifest means the fetch failed. The method still returns true so the launch goes
        // on without a comparison.
        if (mtxt == null) { Log("服务端文件清单获取失败（" + zone + "），本次跳过比对"); return true; }
        var man = Jsn.D(Jsn.P(mtxt));
        var files = Jsn.A(man != null && man.ContainsKey("files") ? man["files"] : null);
        if (files == null || files.Count == 0)
        {
            if (zone == "dis") Log("枪王服没有自定义文件（原生地图 + 原生武器），客户端不用补任何东西，直接进服");
            else Log("服务端清单为空（" + zone + "），跳过比对");
            return true;
        }
        Status("正在比对客户端文件（" + ZoneName + " · " + files.Count + " 项）...");

        // The scan phase fills progress 0–40 and the download phase fills 40–100.
        Pct(0);

        var need = new List<Dictionary<string, object>>();
        // Keeps manifest paths in their forward-slash form and compares them case-insensitively.
        // CleanupRetired converts on-disk paths back to '/' and looks them up here.
        var manifestRels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int missing = 0, mismatch = 0; long bytes = 0;
        for (int i = 0; i < files.Count; i++)
        {
            var ent = Jsn.D(files[i]); if (ent == null) continue;
            string rel = Jsn.S(ent, "path").Replace('/', '\\');
            string manifestRel = Jsn.S(ent, "path");
            // The path is recorded before the junk and inside-folder checks, so entries skipped
            // below are still protected from orphan deletion.
            if (manifestRel.Length > 0) manifestRels.Add(manifestRel);
            int sz = Jsn.I(ent, "size");
            // Skips empty paths, junk paths, and paths that resolve outside csdir, such as
            // "..\\x.dll".
            if (rel.Length == 0 || IsJunkRel(rel) || !InsideDir(csdir, rel)) continue;
            string lp = Path.Combine(csdir, rel);
            bool ok = false;
            // Only presence is tested here. The size only feeds the byte total and the progress
            // weight.
            try { ok = File.Exists(lp); }
            catch { }
            if (!ok)
            {
                missing++;
                if (sz > 0) bytes += sz;
                need.Add(ent);
                // Progress moves only on every 16th index that is missing. For example, i=32 of 80
                // files gives 16%.
                if (i % 16 == 0) Pct((int)(i * 40.0 / files.Count));
            }
        }
        Pct(40);
        if (need.Count == 0)
        {
            Log("客户端文件与服务端一致（" + files.Count + " 项）");
            // Cleanup still runs when nothing needs downloading.
            CleanupRetired(csdir, manifestRels);
            Pct(100);
            return true;
        }
        Log("检测到 " + need.Count + " 个文件不一致（缺失 " + missing + " / 不符 " + mismatch + " · 约 " + (bytes / 1048576.0).ToString("0.0") + " MB）");
        if (ask)
        {
            bool doUpdate = AskZoneUpdate(missing, mismatch, bytes);
            if (!doUpdate)
            {
                Log("用户选择先不更新，按当前文件进服");
                Pct(100);
                // Declining still returns true, so the caller proceeds with the current files.
                return true;
            }
        }

        // Each file weighs its manifest size, or 1 if the size is unknown. perWeight is the byte
        // total, or the file count when no sizes are known. For sizes 300 and 0, the weights are
        // 300 and 1 against a perWeight of 300.
        long perWeight = bytes > 0 ? bytes : need.Count;
        long done = 0;
        int ok2 = 0, fail = 0;
        var failed = new List<string>();
        for (int k = 0; k < need.Count; k++)
        {
            // Removes any leftover ".part" file beside every target before the downloads start,
            // ignoring errors.
            try { File.Delete(Path.Combine(csdir, Jsn.S(need[k], "path").Replace('/', '\\')) + ".part"); }
            catch { }
        }
        for (int k = 0; k < need.Count; k++)
        {
            string rel = Jsn.S(need[k], "path").Replace('/', '\\');
            int sz = Jsn.I(need[k], "size");
            string url = Base + "/" + rel.Replace('\\', '/');
            string lp = Path.Combine(csdir, rel);
            long w = sz > 0 ? sz : 1;
            Status("正在更新 " + (k + 1) + "/" + need.Count + " · " + Path.GetFileName(rel));

            // Snapshots done so the progress callback uses the total as it was when this file
            // started.
            long baseAcc = done;

            bool good = SaveFileAtomic(url, lp, sz, delegate(long got)
            {
                // Math.Min caps the reported bytes at the file's weight, so one file cannot push
                // the bar into the next file's share.
                Pct(40 + (int)((baseAcc + Math.Min(got, w)) * 60.0 / perWeight));
            });

            if (good)
            {
                ok2++;
                Log("已更新 " + rel + "（" + (new FileInfo(lp).Length / 1024) + " KB）");
            }
            else { fail++; failed.Add(rel); }
            // done advances whether or not the download succeeded, so the bar still reaches its
            // end after failures.
            done += w;
            Pct(40 + (int)(done * 60.0 / perWeight));
        }
        Pct(100);
        Log("文件更新完成：成功 " + ok2 + " 个，失败 " + fail + " 个");
        // Cleanup runs after downloads even when some failed.
        CleanupRetired(csdir, manifestRels);
        if (fail > 0)
        {
            string lst = string.Join("\n", failed.ToArray());
            // Cuts the failure list at 300 characters before showing it.
            if (lst.Length > 300) lst = lst.Substring(0, 300) + "\n...";
            MessageBox.Show("有 " + fail + " 个文件没更新成功：\n\n" + lst + "\n\n可以稍后重试，或仍然进服（可能出现模型缺失被踢）。",
                "文件更新未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returns false only after warning the user about the failed files.
            return false;
        }
        return true;
    }

    private static bool InsideDir(string csdir, string rel)
    {
        try
        {
            // Adds a trailing separator so a root of "C:\\cs" does not also match "C:\\cs2\\...".
            // An empty csdir means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(csdir) ? "." : csdir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // GetFullPath collapses "..", so "cstrike\\..\\..\\x" resolves outside the root and
            // fails the prefix test. A path that throws yields false.
            string full = Path.GetFullPath(Path.Combine(csdir ?? "", rel));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void CleanupRetired(string csdir, HashSet<string> manifestRels)
    {
        try
        {
            // Each retired entry is deleted on its own. A failure is logged and the loop
            // continues.
            foreach (string rel in RETIRED_FILES)
            {
                try
                {
                    string path = Path.Combine(csdir, rel.Replace('/', '\\'));
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        Log("已清理淘汰资源 " + rel);
                    }
                }
                catch (Exception e) { Log("清理淘汰资源失败 " + rel + "：" + e.Message); }
            }
            foreach (string dir in CUSTOM_DIRS)
            {
                string full = Path.Combine(csdir, dir.Replace('/', '\\'));
                if (!Directory.Exists(full)) continue;
                // root is used to trim absolute paths down to manifest-relative ones. The +1 below
                // skips the separator after root.
                string root = Path.GetFullPath(csdir).TrimEnd('\\');
                foreach (string path in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        string abs = Path.GetFullPath(path);
                        // For example, with root C:\cs, the file C:\cs\cstrike\sprites\a.spr
                        // becomes "cstrike/sprites/a.spr".
                        string rel = abs.Substring(root.Length + 1).Replace('\\', '/');
                        // Any file under a custom folder that the manifest does not list is
                        // deleted, whoever put it there.
                        if (!manifestRels.Contains(rel))
                        {
                            File.Delete(path);
                            Log("已清理孤儿文件 " + rel);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// 启动客户端前确保自定义资源存在（服务端按清单验证并踢缺失者）。
    /// </summary>
    private static bool EnsureFiles(string csdir)
    {
        // 清单先走 IP，失败再走域名兜底
        string mtxt = null;
        // Only an exception from the first fetch triggers the fallback host. A null result without
        // an exception does not.
        try { mtxt = FetchText(Base + "/manifest.json"); }
        catch { try { mtxt = FetchText("http://www.cs-server.example/manifest.json"); } catch { } }
        // Returns true so the launch continues unchecked.
        if (mtxt == null) { Log("无法获取服务器清单，本次跳过文件校验（仍会补当前地图）"); return true; }
        var man = Jsn.D(Jsn.P(mtxt));
        var files = Jsn.A(man != null && man.ContainsKey("files") ? man["files"] : null);
        if (files == null || files.Count == 0) { Log("服务器清单为空，跳过文件校验"); return true; }
        Status("正在比对游戏文件（共 " + files.Count + " 项）...");
        Log("文件校验：服务器要求 " + files.Count + " 个文件");
        int ok = 0, bad = 0, good = 0, fail = 0;
        List<string> failed = new List<string>();
        for (int k = 0; k < files.Count; k++)
        {
            var ent = Jsn.D(files[k]); if (ent == null) continue;
            string rel = Jsn.S(ent, "path").Replace('/', '\\');
            int sz = Jsn.I(ent, "size");
            if (rel.Length == 0 || IsJunkRel(rel) || !InsideDir(csdir, rel)) continue;
            // 地图按当前地图单独补，校验循环不重复拉
            if (rel.ToLower().StartsWith("cstrike\\maps\\")) { ok++; continue; }
            string lp = Path.Combine(csdir, rel);
            bool have = false;
            // A file is accepted if it exists and either has no known size or its length matches
            // the manifest size.
            try { have = File.Exists(lp) && (sz <= 0 || new FileInfo(lp).Length == sz); }
            catch { have = false; }
            if (have) { ok++; continue; }
            bad++;
            string url = Base + "/" + rel.Replace('\\', '/');
            Status("同步文件 " + (k + 1) + "/" + files.Count + " · " + Path.GetFileName(rel));
            // Progress moves only when a file has to be fetched, based on its position in the
            // whole list.
            Pct((int)((k + 1) * 100.0 / files.Count));
            bool g = SaveFileAtomic(url, lp, sz, null);
            if (g) { good++; Log("已同步 " + rel + "（" + (new FileInfo(lp).Length / 1024) + " KB）"); }
            else { fail++; failed.Add(rel); Log("同步失败 " + rel + "：占用或网络异常，已重试"); }
        }
        Pct(100);
        Log("文件校验完成：已存在 " + ok + " 项，缺失/不符 " + bad + " 项，补齐 " + good + " 项，失败 " + fail + " 项");
        if (fail > 0)
        {
            string lst = string.Join("\n", failed.ToArray());
            if (lst.Length > 300) lst = lst.Substring(0, 300) + "\n...";
            // Returns true only if the user answers Yes; No returns false.
            return MessageBox.Show("有 " + fail + " 个文件没同步成功：\n\n" + lst + "\n\n可以点「重试」再试一次，或仍然进服（可能出现模型缺失被踢）。",
                "文件同步未完成", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }
        return true;
    }

    // ============ 版本号比较 ============
    private static int[] VerNums(string v)
    {
        // Takes up to four dot-separated parts, and any missing or non-numeric part counts as 0.
        // For example, "1.2.x" becomes [1,2,0,0].
        string[] p = v.Split('.');
        int[] n = new int[4];
        for (int i = 0; i < p.Length && i < 4; i++)
        {
            int t; if (!int.TryParse(p[i], out t)) t = 0; n[i] = t;
        }
        return n;
    }
    private static int CmpVer(string a, string b)
    {
        int[] x = VerNums(a), y = VerNums(b);
        // Compares part by part, so "1.10" beats "1.9" because 10 is greater than 9.
        for (int i = 0; i < 4; i++) { if (x[i] != y[i]) return x[i] > y[i] ? 1 : -1; }
        return 0;
    }

    // ============ A2S 地图解析/校正 ============
    /// <summary>
    /// 解析 A2S_INFO 响应，取出当前地图名（UI 显示用）。
    /// 头部 FF FF FF FF + type('m'=GoldSrc/Xash3D 0x6D / 'I'=Source 0x49)+ protocol(1B) + "name\0map\0..."
    /// 字段按 GBK 编码读取（直接 UTF8.GetString 会 U+FFFD）。
    /// </summary>
    private static string ParseMap(byte[] resp)
    {
        try
        {
            // Requires the four 0xFF header bytes, a type byte and at least one more byte.
            if (resp == null || resp.Length < 6) return "";
            if (resp[0] != 0xFF || resp[1] != 0xFF || resp[2] != 0xFF || resp[3] != 0xFF) return "";
            byte type = resp[4];
            int o, mapIdx;
            // o is where the string fields begin and mapIdx is the NUL-separated field that holds
            // the map.
            if (type == 0x6D) { o = 5; mapIdx = 2; }          // 'm' GoldSrc/Xash3D：name map folder game…
            else if (type == 0x49) { o = 6; mapIdx = 1; }     // 'I' Source：map folder name…
            else return "";
            if (o >= resp.Length) return "";
            // Decodes everything after the header as GBK, then splits it into fields on NUL.
            string all = Encoding.GetEncoding(936).GetString(resp, o, resp.Length - o);
            string[] f = all.Split('\0');
            return mapIdx < f.Length ? CleanMapName(f[mapIdx]) : "";
        }
        catch { return ""; }
    }

    /// 清洗地图名：只接受 ASCII 且不是游戏目录名的字符串。
    private static string CleanMapName(string m)
    {
        if (m == null) return "";
        m = m.Trim();
        // Accepts only 1–40 characters of letters, digits, '_', '-' and '.'. It rejects game
        // folder names in case the chosen field held the folder instead of the map.
        if (m.Length == 0 || m.Length > 40) return "";
        foreach (char c in m)
        {
            bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                      || c == '_' || c == '-' || c == '.';
            if (!ok) return "";
        }
        string low = m.ToLower();
        if (low == "cstrike" || low == "cstrike_beta" || low == "valve" || low == "czero"
            || low == "dod" || low == "tfc" || low == "hw" || low == "counterstrike")
            return "";
        return m;
    }

    // ============ A2S_INFO 服务器名解析/校正 ============

    /// <summary>
    /// 从 A2S_INFO 响应里取服务器名字段（GBK 优先、UTF-8 兜底，按中文字数择优）。
    /// fieldIdx: GoldSrc 'm' 包 = 1（name 在第2字段）；Source 'I' = 0（name 在第1字段，头 6 字节后）。
    /// </summary>
    private static string A2sName(byte[] resp, int fieldIdx)
    {
        try
        {
            // With no skip, field 0 starts with the packet header, so index 1 is the next
            // NUL-separated string.
            int skip = fieldIdx == 0 ? 6 : 0;   // Source 'I'：name 前还有 6 字节包头
            string gbk = "";
            try { gbk = Encoding.GetEncoding(936).GetString(resp, skip, resp.Length - skip); } catch { }
            string utf8 = "";
            try { utf8 = Encoding.UTF8.GetString(resp, skip, resp.Length - skip); } catch { }
            string[] a = gbk.Split('\0'), u8 = utf8.Split('\0');
            string g = (fieldIdx < a.Length ? a[fieldIdx] : "").Trim();
            string u = (fieldIdx < u8.Length ? u8[fieldIdx] : "").Trim();
            Func<string, int> cnCnt = t => { int n = 0; foreach (char c in t) if (c >= 0x4E00 && c <= 0x9FFF) n++; return n; };
            // Picks the decoding with more CJK ideographs (U+4E00–U+9FFF), and ties go to GBK. If
            // GBK yields 4 ideographs and UTF-8 yields 0, GBK wins.
            return cnCnt(u) > cnCnt(g) ? u : g;
        }
        catch { return ""; }
    }

    /// <summary>
    /// 服务器名 "??" 乱码自动校正（UTF-8 兜底仍是 ?? 时按端口给正确名字，绝不留乱码）。
    /// </summary>
    private static string FixSrvName(string n, int port)
    {
        n = n == null ? "" : n.Trim();
        // A name with two or more '?' characters, or six or fewer characters, is treated as
        // garbled. Only the three known ports get a replacement, and any other port returns the
        // name unchanged.
        int qc = 0; foreach (char c in n) if (c == '?') qc++;
        if (qc >= 2 || n.Length <= 6)
        {
            if (port == 27017) return "CS1.5 枪王竞赛 | 武器进阶 GunGame";
            if (port == 27016) return "CS1.5 生化感染 | 僵尸模式";
            if (port == 27015) return "CS1.5 KZ 跳跃服 | 地图高速下载";
        }
        return n;
    }

    // ============ 资源校验 ============

    private static string Sha1File(string path)
    {
        // Streams the file through SHA-1 and returns 40 lowercase hex characters.
        using (FileStream fs = File.OpenRead(path))
        using (SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider())
        {
            byte[] hash = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
    // ============ 论坛弹窗辅助（给登录器论坛面板复用）============
    static string FrmRoleCn(string r) { r = r == null ? "" : r; if (r == "owner") return "服主"; if (r == "super") return "管理员"; if (r == "vip") return "VIP"; return "玩家"; }
    static Color FrmRoleCol(string r)
    {
        r = r == null ? "" : r;
        if (r == "owner") return Color.FromArgb(255, 208, 110);
        if (r == "super") return Color.FromArgb(122, 196, 255);
        if (r == "vip") return Color.FromArgb(196, 156, 255);
        return Color.FromArgb(140, 158, 180);
    }
    static string FrmFlags(Dictionary<string, object> t)
    {
        string f = "";
        // Each flag is added only when its value is exactly "1", in the order pinned, digest,
        // locked.
        if (Jsn.S(t, "pinned") == "1") f += "【置顶】";
        if (Jsn.S(t, "digest") == "1") f += "【精品】";
        if (Jsn.S(t, "locked") == "1") f += "【锁】";
        return f;
    }
    static Panel FrmThreadRow(Form owner, Dictionary<string, object> t, int w, bool big, Action reload)
    {
        Panel row = new Panel(); row.SetBounds(2, 0, w, big ? 68 : 62); row.BackColor = Color.FromArgb(15, 23, 33); row.Cursor = Cursors.Hand;
        string title = FrmFlags(t) + Jsn.S(t, "title");
        Label tl = AcLabel(title, 12, 6, w - 24, 24, big ? 10.2f : 9.4f, true, Color.FromArgb(216, 232, 248)); tl.BackColor = row.BackColor;
        // Shows game_nick, or nick when game_nick is empty.
        string gd = Jsn.S(t, "game_nick"); if (gd.Length == 0) gd = Jsn.S(t, "nick");
        Label ml = AcLabel(FrmRoleCn(Jsn.S(t, "role")), 12, 30, 58, 18, 7.6f, true, FrmRoleCol(Jsn.S(t, "role"))); ml.BackColor = row.BackColor;
        Label ml2 = AcLabel(gd + " · " + Jsn.S(t, "last_ts") + " · " + Jsn.I(t, "replies") + " 回复 · " + Jsn.I(t, "views") + " 浏览", 70, 30, w - 150, 18, 7.6f, false, Color.FromArgb(122, 142, 164)); ml2.BackColor = row.BackColor;
        // The body preview is cut to 40 characters for big rows or 34 otherwise, with " ..."
        // appended, and line breaks become spaces.
        string body = Jsn.S(t, "body"); if (body.Length > (big ? 40 : 34)) body = body.Substring(0, big ? 40 : 34) + " ...";
        Label ms = AcLabel(body.Replace("\r", " ").Replace("\n", " "), 12, 48, w - 24, 16, 7.8f, false, Color.FromArgb(150, 168, 190)); ms.BackColor = row.BackColor;
        int id = Jsn.I(t, "id");
        // The same handler goes on the row and every label, because a click on a child label does
        // not raise the panel's Click.
        EventHandler open = delegate { ForumThreadDlg(owner, id, reload); };
        row.Click += open; tl.Click += open; ml.Click += open; ml2.Click += open; ms.Click += open;
        row.Controls.Add(tl); row.Controls.Add(ml); row.Controls.Add(ml2); row.Controls.Add(ms);
        return row;
    }
}
