/*
 * Supports the launcher's dialogs and account flow. It keeps a per-user list of remembered
 * nick/password pairs protected with Windows DPAPI, sends form-encoded POSTs to the launcher API,
 * caches item icons on disk and in memory, shows short-lived toast panels, and builds borderless
 * dark dialogs that shrink to fit small screens. Api builds each request body on top of the shared
 * token field. The account routines read token and g_nick and check the reply's "ok" key through
 * Js before acting. Each dialog helper builds a form with AcForm, adds controls, shows it modally
 * over form and disposes it, then returns a value that its button handlers captured.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
partial class Launcher
{
    /// <summary>
    /// Creates the folder under roaming application data before returning the path, so
    /// WriteRemember's File.WriteAllText always has a directory to write into.
    /// </summary>
    static string RememberFile()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CS15Launcher");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return Path.Combine(dir, "remember.dat");
    }

    static string RmEnc(string s)
    {
        // A null input is treated as empty, so an absent password is stored and read back as an
        // empty string.
        byte[] buf = Encoding.UTF8.GetBytes(s ?? "");
        // CurrentUser scope ties the ciphertext to the current Windows user, so only that user's
        // DPAPI context can unprotect it.
        byte[] enc = ProtectedData.Protect(buf, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(enc);
    }

    /// <summary>
    /// Reverses RmEnc. A bad base64 string or any other failure yields an empty string, and
    /// LoadRemember treats an empty nick as a line to skip.
    /// </summary>
    static string RmDec(string s)
    {
        try
        {
            byte[] buf = Convert.FromBase64String(s);
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(buf, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException) { }
            // Fallback decoding XORs each byte with 91 + (i mod 9) * 7. Byte 0 uses 91, byte 1
            // uses 98 and byte 8 uses 147, then byte 9 wraps back to 91. The result is read as
            // UTF-8 whether or not it forms sensible text.
            for (int i = 0; i < buf.Length; i++) buf[i] = (byte)(buf[i] ^ (91 + i % 9 * 7));
            return Encoding.UTF8.GetString(buf);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Each line holds tab-separated fields: encoded nick, encoded password and an optional tick
    /// stamp. Each entry comes back as {nick, pass, stamp}, and any I/O error returns whatever was
    /// collected before it.
    /// </summary>
    static List<string[]> LoadRemember()
    {
        List<string[]> list = new List<string[]>();
        try
        {
            if (!File.Exists(RememberFile())) return list;
            string[] lines = File.ReadAllLines(RememberFile());
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { '\t' });
                // Lines with fewer than two fields are skipped. A missing third field defaults to
                // "0", so every entry has three elements.
                if (parts.Length < 2) continue;
                string nick = RmDec(parts[0]);
                string pass = RmDec(parts[1]);
                if (nick.Length == 0) continue;
                list.Add(new string[] { nick, pass, parts.Length > 2 ? parts[2] : "0" });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Writes the same format LoadRemember reads, with CRLF between lines and no trailing newline.
    /// Only nick and password are encoded; the stamp is stored as plain text. Write errors are
    /// ignored.
    /// </summary>
    static void WriteRemember(List<string[]> list)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(RmEnc(list[i][0])).Append('\t').Append(RmEnc(list[i][1])).Append('\t').Append(list[i].Length > 2 ? list[i][2] : "0");
                if (i < list.Count - 1) sb.Append("\r\n");
            }
            File.WriteAllText(RememberFile(), sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Moves nick to the top with a fresh timestamp. Older entries for the same nick are removed,
    /// iterating backwards so RemoveAt does not skip items. The new entry goes in at index 0 and
    /// the list is cut to 20, so a 21st distinct nick pushes out the last entry.
    /// </summary>
    static void RememberSave(string nick, string pass)
    {
        List<string[]> list = LoadRemember();
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (list[i][0] == nick) list.RemoveAt(i);
        }
        list.Insert(0, new string[] { nick, pass, DateTime.Now.Ticks.ToString() });
        while (list.Count > 20) list.RemoveAt(list.Count - 1);
        WriteRemember(list);
    }

    /// <summary>
    /// Removes every entry matching nick, and rewrites the file only when at least one was removed.
    /// </summary>
    static void RememberDrop(string nick)
    {
        List<string[]> list = LoadRemember();
        bool changed = false;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            if (list[i][0] == nick) { list.RemoveAt(i); changed = true; }
        }
        if (changed) WriteRemember(list);
    }

    /// <summary>
    /// Always returns a string for the caller to read as JSON. That is the server body on success,
    /// the server body of an HTTP error response, or a built {"ok":false,"msg":...} for network and
    /// other failures.
    /// </summary>
    static string Post(string body)
    {
        try
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                wc.Headers[HttpRequestHeader.UserAgent] = "CS15Launcher/2.0";
                return wc.UploadString(ApiBase, body);
            }
        }
        catch (WebException wex)
        {
            // An HTTP error status can still carry the server's JSON reply, so it is returned
            // unchanged and callers can read its msg.
            if (wex.Response != null)
            {
                using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            // Double quotes in the exception text become single quotes, so they cannot end the
            // hand-built JSON string early.
            return "{\"ok\":false,\"msg\":\"网络错误：" + wex.Message.Replace("\"", "'") + "\"}";
        }
        catch (Exception ex)
        {
            return "{\"ok\":false,\"msg\":\"调用失败：" + ex.Message.Replace("\"", "'") + "\"}";
        }
    }

    /// <summary>
    /// Builds act=..., then the escaped token when one exists, then extra, which callers must
    /// URL-encode themselves. For example, Api("use", "code=x&amp;on=1") with token "ab" posts
    /// act=use&amp;token=ab&amp;code=x&amp;on=1.
    /// </summary>
    static string Api(string act, string extra)
    {
        string body = "act=" + act;
        if (!string.IsNullOrEmpty(token)) body += "&token=" + Uri.EscapeDataString(token);
        if (!string.IsNullOrEmpty(extra)) body += "&" + extra;
        return Post(body);
    }

    /// <summary>
    /// Js and the account routines pass every API reply through this helper before reading its
    /// keys.
    /// </summary>
    static Dictionary<string, object> Obj(string json) { return Jsn.D(Jsn.P(json)); }

    /// <summary>
    /// Copies in 8 KB chunks until Read returns 0. Both streams stay open for the caller to
    /// dispose.
    /// </summary>
    static void CopyStream(Stream src, Stream dst)
    {
        byte[] buf = new byte[8192];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
    }

    /// <summary>
    /// Looks up an item image by checking the memory cache first, then an icons folder beside the
    /// token file, and finally downloading into that folder. It returns null on any failure, so
    /// callers must cope with no image.
    /// </summary>
    static Image LoadIcon(string code)
    {
        Bitmap cached = null;
        if (_iconCache.TryGetValue(code, out cached) && cached != null) return cached;
        try
        {
            string dir = Path.Combine(Path.GetDirectoryName(TokenFile()), "icons");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, code + ".png");
            // A file shorter than 100 bytes is treated as a broken download and fetched again.
            if (!File.Exists(file) || new FileInfo(file).Length < 100L)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://www.launcher.example/img/items/" + code + ".png");
                // Six-second connect and read timeouts limit how long a slow server can block the
                // calling thread.
                req.Timeout = 6000;
                req.ReadWriteTimeout = 6000;
                req.UserAgent = "CS15Launcher";
                using (WebResponse resp = req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (FileStream fs = new FileStream(file, FileMode.Create))
                {
                    CopyStream(rs, fs);
                }
            }
            // A Bitmap built from a path keeps that file locked while the bitmap is alive.
            Bitmap bmp = new Bitmap(file);
            try
            {
                // Past 400 entries the whole cache is cleared rather than trimmed. The cleared
                // bitmaps are not disposed here.
                if (_iconCache.Count > 400) _iconCache.Clear();
                _iconCache[code] = bmp;
            }
            catch { }
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Without ok the toast is the red error style, and without anchor it sits at the bottom left.
    /// </summary>
    static void Toast(Form f, string text) { ToastAt(f, text, false, null); }
    static void Toast(Form f, string text, bool ok) { ToastAt(f, text, ok, null); }
    static void Toast(Form f, string text, bool ok, Control anchor) { ToastAt(f, text, ok, anchor); }

    /// <summary>
    /// Shows a rounded toast over f for 3 seconds, green when ok and red otherwise. By default it
    /// is 240x34 at x=22, 10 px above the client bottom.
    /// </summary>
    static void ToastAt(Form f, string text, bool ok, Control anchor)
    {
        Panel bg = new Panel();
        Color col = ok ? Color.FromArgb(18, 148, 92) : Color.FromArgb(198, 50, 56);
        bg.BackColor = col;
        Label lb = new Label();
        lb.Text = text;
        lb.Dock = DockStyle.Fill;
        lb.TextAlign = ContentAlignment.MiddleCenter;
        lb.BackColor = col;
        lb.ForeColor = Color.White;
        lb.Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold);
        int tw = 240, th = 34, tx = 22;
        int ty = f.ClientSize.Height - th - 10;
        if (anchor != null)
        {
            try
            {
                // With an anchor, its position is converted to f's client coordinates. The width
                // becomes the text width plus 36, clamped to 180..360, and the toast is centred 6
                // px above the anchor. For example, an anchor at x=100 that is 120 wide with a
                // 200-wide toast gives tx = 100 + (120-200)/2 = 60.
                Point scr = anchor.Parent == null ? anchor.PointToScreen(Point.Empty) : anchor.Parent.PointToScreen(anchor.Location);
                Point p = f.PointToClient(scr);
                tw = Math.Max(180, Math.Min(360, TextRenderer.MeasureText(text, lb.Font).Width + 36));
                tx = p.X + (anchor.Width - tw) / 2;
                ty = p.Y - th - 6;
            }
            catch { }
        }
        // The toast is kept at least 8 px inside the left, right and top edges; the bottom is not
        // clamped.
        if (tx < 8) tx = 8;
        if (tx + tw > f.ClientSize.Width - 8) tx = f.ClientSize.Width - tw - 8;
        if (ty < 8) ty = 8;
        bg.Controls.Add(lb);
        bg.SetBounds(tx, ty, tw, th);
        f.Controls.Add(bg);
        bg.BringToFront();
        try { bg.Region = new Region(Draw.Round(new Rectangle(0, 0, tw, th), 8)); } catch { }
        // A WinForms timer ticks on the UI thread, so the handler may remove the panel from
        // f.Controls. The handler stops and disposes the timer on its first tick.
        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
        tm.Interval = 3000;
        tm.Tick += delegate
        {
            tm.Stop();
            try { f.Controls.Remove(bg); bg.Dispose(); } catch { }
            try { tm.Dispose(); } catch { }
        };
        tm.Start();
    }

    /// <summary>
    /// Returns "auth" or "guest", or null when the dialog closes without a choice or the login step
    /// does not finish. Choosing guest also sets g_skipSplash.
    /// </summary>
    static string AskLaunchMode()
    {
        string res = null;
        Form f = AcForm("选择进服方式", 320);
        Label head = AcLabel("用哪种身份进入服务器？", 22, 56, 530, 26, 11f, true, Color.FromArgb(232, 240, 249));
        // Reads token.Length and g_nick.Length directly, so both must be non-null here.
        string state = token.Length > 0 && g_nick.Length > 0 ? "当前已登录：" + g_nick : "当前未登录，只能以游客身份进服";
        Label info = AcLabel(state + "\n\n· 登录账号进服：带上账号昵称、会员身份与仓库道具\n· 游客免登录进服：随便玩，不计道具、不进排行", 22, 92, 530, 92, 9.3f, false, Color.FromArgb(150, 168, 190));
        Pill auth = new Pill(Accent2, Accent, false, BgDark);
        auth.Text = "登录账号进服"; auth.SetBounds(22, 200, 250, 44);
        auth.Click += delegate { res = "auth"; f.Close(); };
        Pill guest = new Pill(Color.FromArgb(255, 238, 166), Color.FromArgb(250, 211, 84), false, BgDark);
        guest.Text = "游客免登录进服"; guest.SetBounds(296, 200, 250, 44);
        guest.Click += delegate { res = "guest"; g_skipSplash = true; f.Close(); };
        f.Controls.Add(head);
        f.Controls.Add(info);
        f.Controls.Add(auth);
        f.Controls.Add(guest);
        // The inner catch swallows ShowDialog errors, and the finally block disposes the form in
        // every case.
        try { try { f.ShowDialog(form); } catch { } }
        finally { try { f.Dispose(); } catch { } }
        if (res == "auth")
        {
            // Choosing auth without a session opens ShowLogin(true). After login, the "me" reply
            // sets g_nick from "game", falling back to "nick". If token or nick is still empty
            // afterwards, null is returned so the caller does not launch.
            if (token.Length == 0 || g_nick.Length == 0)
            {
                if (!ShowLogin(true)) return null;
                try
                {
                    string raw = Api("me", "token=" + token);
                    var o = Obj(raw);
                    string game = Jsn.S(o, "game");
                    if (game.Length == 0) game = Jsn.S(o, "nick");
                    if (game.Length > 0) g_nick = game;
                    ApplyIdentity(o);
                }
                catch { }
                if (token.Length == 0 || g_nick.Length == 0) return null;
                g_skipSplash = true;
            }
        }
        return res;
    }

    /// <summary>
    /// Returns true only when the OK pill is clicked. Cancel and AcForm's Close and Back pills all
    /// leave res false.
    /// </summary>
    static bool AskConfirm(string title, string body, string okText)
    {
        Form f = AcForm(title, 304);
        Label l = AcLabel(body, 22, 62, 530, 150, 9.8f, false, Color.FromArgb(206, 224, 244));
        bool res = false;
        Pill ok = new Pill(Accent2, Accent, false, BgDark);
        ok.Text = okText; ok.SetBounds(22, 232, 250, 44);
        ok.Click += delegate { res = true; f.Close(); };
        Pill cn = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark);
        cn.Text = "取消"; cn.SetBounds(296, 232, 254, 44);
        cn.Click += delegate { res = false; f.Close(); };
        f.Controls.Add(l);
        f.Controls.Add(ok);
        f.Controls.Add(cn);
        f.AcceptButton = ok;
        try { try { f.ShowDialog(form); } catch { } }
        finally { try { f.Dispose(); } catch { } }
        return res;
    }

    static DialogResult Tip(string title, string text, MessageBoxButtons buttons)
    {
        return MessageBox.Show(form, text, title, buttons, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The background matches AcForm's backdrop colour (9,14,21), so labels blend into the dialog.
    /// </summary>
    static Label AcLabel(string txt, int x, int y, int w, int h, float size, bool bold, Color c)
    {
        Label l = new Label();
        l.Text = txt;
        l.SetBounds(x, y, w, h);
        l.ForeColor = c;
        l.BackColor = Color.FromArgb(9, 14, 21);
        l.Font = new Font("Microsoft YaHei", size, bold ? FontStyle.Bold : FontStyle.Regular);
        return l;
    }

    static TextBox AcInput(int x, int y, int w, int h)
    {
        TextBox t = new TextBox();
        t.SetBounds(x, y, w, h);
        t.BackColor = Color.FromArgb(16, 24, 34);
        t.ForeColor = Color.FromArgb(226, 235, 246);
        t.BorderStyle = BorderStyle.FixedSingle;
        t.Font = new Font("Microsoft YaHei", 10.5f);
        return t;
    }

    static ComboBox AcCombo(int x, int y, int w)
    {
        ComboBox c = new ComboBox();
        c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat;
        c.BackColor = Color.FromArgb(16, 24, 34); c.ForeColor = Color.FromArgb(206, 224, 244);
        c.Font = new Font("Microsoft YaHei", 9f);
        c.SetBounds(x, y, w, 28);
        return c;
    }

    /// <summary>
    /// Loads the first embedded resource whose name ends in ".ico" and caches it in _appIcon. If
    /// none is found or loading fails, null is returned and the search runs again on the next call.
    /// </summary>
    static Icon AppIcon()
    {
        if (_appIcon != null) return _appIcon;
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string res = null;
            foreach (string nm in asm.GetManifestResourceNames())
            {
                if (nm != null && nm.EndsWith(".ico")) { res = nm; break; }
            }
            if (res != null)
            {
                Stream s = asm.GetManifestResourceStream(res);
                if (s != null) _appIcon = new Icon(s);
            }
        }
        catch { }
        return _appIcon;
    }

    // 适配屏幕分辨率：
    // 窗体大小、字号与内容都按分辨率自动缩放；完整显示就能看到全部内容，
    // 1366x768 这类小屏也一样，不再出现按钮被裁掉或内容展示不全。
    static Size FitSize(int w, int h)
    {
        // Clamps each dimension to the primary screen's working area and leaves the size unchanged
        // on error. For example, 1000x900 on a 1366x728 work area becomes 1000x728.
        try
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            if (w > wa.Width)  w = wa.Width;
            if (h > wa.Height) h = wa.Height;
        }
        catch { }
        return new Size(w, h);
    }

    /// <summary>
    /// Returns the factor that fits w x h plus a 12 px margin into the primary working area, capped
    /// at 1 and floored at 0.70. For example, h=900 on a 728-high work area gives (728-12)/900 ≈
    /// 0.796.
    /// </summary>
    static float FitK(int w, int h)
    {
        try
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            float kw = (wa.Width - 12f) / w, kh = (wa.Height - 12f) / h;
            float k = Math.Min(1f, Math.Min(kw, kh));
            // Because of the 0.70 floor, a tall enough form can still overflow a very small
            // screen.
            if (k < 0.70f) k = 0.70f;
            return k;
        }
        catch { return 1f; }
    }

    /// <summary>
    /// Multiplies the bounds and font size of every descendant of parent by k, but not parent
    /// itself, with fonts floored at 6 pt. An error skips only that control's own scaling, and its
    /// children are still visited.
    /// </summary>
    static void ScaleDeep(Control parent, float k)
    {
        foreach (Control c in parent.Controls)
        {
            try
            {
                c.SetBounds((int)Math.Round(c.Left * k), (int)Math.Round(c.Top * k),
                            (int)Math.Round(c.Width * k), (int)Math.Round(c.Height * k));
                Font fo = c.Font;
                if (fo != null)
                {
                    float ns = fo.Size * k;
                    if (ns < 6f) ns = 6f;
                    c.Font = new Font(fo.FontFamily, ns, fo.Style);
                }
            }
            catch { }
            if (c.HasChildren) ScaleDeep(c, k);
        }
    }

    static void AdaptForm(Form f, int w, int h)
    {
        // Turning off AutoScaleMode stops WinForms from rescaling for DPI on top of this manual
        // scale.
        f.AutoScaleMode = AutoScaleMode.None;
        f.Shown += delegate
        {
            try
            {
                // Runs on Shown, so it scales every control added before the form is displayed. It
                // uses the design size w x h rather than the current size.
                float k = FitK(w, h);
                // Shrinking below 0.5% is skipped, so rounding noise does not rebuild every font.
                if (k < 0.995f)
                {
                    ScaleDeep(f, k);
                    f.ClientSize = new Size(
                        (int)Math.Round(w * k), (int)Math.Round(h * k));
                }
                // The form is centred on the screen that contains it, whether or not it was
                // scaled.
                Rectangle wa = Screen.FromControl(f).WorkingArea;
                f.StartPosition = FormStartPosition.Manual;
                f.Location = new Point(
                    wa.X + (wa.Width - f.Width) / 2,
                    wa.Y + (wa.Height - f.Height) / 2);
            }
            catch { }
        };
    }

    /// <summary>
    /// Dialogs default to a width of 576.
    /// </summary>
    static Form AcForm(string title, int h) { return AcForm(title, 576, h); }
    /// <summary>
    /// Builds a borderless dark dialog with a 16 px rounded outline, a title label and Back and
    /// Close pills that both just close it. Callers place their content below about y=50.
    /// </summary>
    static Form AcForm(string title, int w, int h)
    {
        Form f = new Form();
        f.Text = title;
        f.ClientSize = new Size(w, h);
        f.Icon = AppIcon();
        AdaptForm(f, w, h);
        f.FormBorderStyle = FormBorderStyle.None;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.BackColor = Color.FromArgb(9, 14, 21);
        f.Paint += delegate(object s, PaintEventArgs e)
        {
            Draw.Stroke(e.Graphics, new Rectangle(0, 0, f.Width - 1, f.Height - 1), 16, Color.FromArgb(40, 58, 78), 1f);
        };
        // 标题会根据实际文字宽度动态缩放，避免长标题把右侧按钮压住。
        int titleMax = Math.Min(w >= 820 ? 620 : 400, w - 260);
        float titleSize = 12.5f;
        using (Font tf = new Font("Microsoft YaHei", titleSize, FontStyle.Bold))
        {
            Size tsz = TextRenderer.MeasureText(title, tf);
            int tw = tsz.Width;
            // Shrinks the font in 0.5 pt steps until the title fits in titleMax-6 or reaches 9.5
            // pt. AutoEllipsis cuts off anything longer.
            while (tw > titleMax - 6 && titleSize > 9.5f)
            {
                titleSize -= 0.5f;
                using (Font tf2 = new Font("Microsoft YaHei", titleSize, FontStyle.Bold))
                    tw = TextRenderer.MeasureText(title, tf2).Width;
            }
        }
        Label lt = AcLabel(title, 22, 14, titleMax, 30, titleSize, true, Color.White);
        lt.AutoEllipsis = true;
        // 窗体无边框，标题就是这个标签：之后改 f.Text（如改名后）也要显示出来
        f.TextChanged += delegate { lt.Text = f.Text; };
        Pill cl = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark);
        // Pill positions are in design coordinates; AdaptForm's ScaleDeep later scales them with
        // the rest of the form.
        cl.Text = "关闭"; cl.SetBounds(w - 100, 12, 78, 34);
        cl.Click += delegate { f.Close(); };
        Pill bk = new Pill(Color.FromArgb(20, 28, 38), Color.FromArgb(38, 52, 70), true, BgDark);
        bk.Text = "返回"; bk.SetBounds(w - 188, 12, 80, 34);
        bk.Click += delegate { f.Close(); };
        f.Controls.Add(lt);
        f.Controls.Add(cl);
        f.Controls.Add(bk);
        // This Shown handler was registered after AdaptForm's, so it runs after scaling and the
        // region matches the final size.
        f.Shown += delegate { f.Region = new Region(Draw.Round(new Rectangle(0, 0, f.Width, f.Height), 16)); };
        return f;
    }

    /// <summary>
    /// Same scaling, outline and rounding as AcForm, but on a light background, with no title or
    /// buttons and a fixed width of 576.
    /// </summary>
    static Form AcBareForm(int h)
    {
        Form f = new Form();
        f.ClientSize = new Size(576, h);
        f.Icon = AppIcon();
        AdaptForm(f, 576, h);
        f.FormBorderStyle = FormBorderStyle.None;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.BackColor = Color.FromArgb(237, 237, 237);
        f.Paint += delegate(object s, PaintEventArgs e)
        {
            Draw.Stroke(e.Graphics, new Rectangle(0, 0, f.Width - 1, f.Height - 1), 16, Color.FromArgb(205, 205, 205), 1f);
        };
        f.Shown += delegate { f.Region = new Region(Draw.Round(new Rectangle(0, 0, f.Width, f.Height), 16)); };
        return f;
    }

    /// <summary>
    /// Lets the user drag the form from any control it holds when this is called. Controls added
    /// later need HookDrag.
    /// </summary>
    static void MakeDraggable(Form f)
    {
        bool dragging = false, armed = false;
        Point offset = Point.Empty, start = Point.Empty;
        MouseEventHandler dn = delegate(object s, MouseEventArgs e)
        {
            // A plain drag moves the form. One that starts in a text box selects text there, and the
            // form moves only if Ctrl was held when the button went down; else it stays where it started.
            dragging = true; armed = Control.ModifierKeys == Keys.Control || !(s is TextBoxBase);
            // The new location is start plus the pointer's movement on screen. Pressing at screen
            // (500,300) with the form at (100,100) and moving to (520,310) puts the form at
            // (120,110).
            offset = f.PointToScreen(e.Location);
            start = f.Location;
        };
        MouseEventHandler mv = delegate(object s, MouseEventArgs e)
        {
            if (dragging)
            {
                if (armed)
                {
                    Point p = f.PointToScreen(e.Location);
                    f.Location = new Point(start.X + (p.X - offset.X), start.Y + (p.Y - offset.Y));
                }
                else
                {
                    // An unarmed drag keeps snapping the form back to where it started.
                    f.Location = start;
                }
            }
        };
        MouseEventHandler up = delegate { dragging = false; armed = false; };
        Action<Control> hook = null;
        hook = delegate(Control c)
        {
            c.MouseDown += dn;
            c.MouseMove += mv;
            c.MouseUp += up;
            foreach (Control k in c.Controls) hook(k);
        };
        hook(f);
        f.MouseUp += up;
        // Losing focus clears the drag state, so a button release outside the form cannot leave
        // dragging on.
        f.Deactivate += delegate { dragging = false; armed = false; };
        // hook 放在 Tag 里，之后 HookDrag 可把拖拽处理挂到新加入的控件上。
        f.Tag = hook;
    }

    /// <summary>
    /// Does nothing unless MakeDraggable has stored its hook in f.Tag. The hook also covers c's
    /// existing children.
    /// </summary>
    static void HookDrag(Form f, Control c)
    {
        try
        {
            Action<Control> h = f.Tag as Action<Control>;
            if (h != null && c != null) h(c);
        }
        catch { }
    }

    /// <summary>
    /// Returns the trimmed text on OK, which may be an empty string, and null on cancel or close.
    /// </summary>
    static string AskText(string title, string caption, bool password)
    {
        Form f = AcForm(title, 206);
        Label l = AcLabel(caption, 22, 58, 520, 24, 9.8f, false, Color.FromArgb(139, 152, 177));
        TextBox t = AcInput(22, 88, 530, 32);
        if (password) t.PasswordChar = '*';
        string res = null;
        Pill ok = new Pill(Accent2, Accent, false, BgDark);
        ok.Text = "确定"; ok.SetBounds(22, 138, 160, 38);
        ok.Click += delegate { res = t.Text.Trim(); f.Close(); };
        Pill cn = new Pill(Color.FromArgb(24, 32, 44), Color.FromArgb(24, 32, 44), true, BgDark);
        cn.Text = "取消"; cn.SetBounds(394, 138, 158, 38);
        cn.Click += delegate { res = null; f.Close(); };
        f.Controls.Add(l);
        f.Controls.Add(t);
        f.Controls.Add(ok);
        f.Controls.Add(cn);
        f.AcceptButton = ok;
        try { try { f.ShowDialog(form); } catch { } }
        finally { try { f.Dispose(); } catch { } }
        return res;
    }

    /// <summary>
    /// Only Label controls are updated; any other control is ignored.
    /// </summary>
    static void Paint(Control c, string text, Color col) { if (c is Label) { ((Label)c).Text = text; c.ForeColor = col; } }

    /// <summary>
    /// For each entry in active_items that has a code, is not a rename card, is not already on
    /// (on_cnt is 0) and has a positive cnt, it sends act=use with on=1 and its dur. A failure on
    /// one item does not stop the others.
    /// </summary>
    static void AutoEquip()
    {
        try
        {
            string r = Api("me", "");
            if (Js(r, "ok") != "true") return;
            var o = Obj(r);
            var ai = Jsn.A(o.ContainsKey("active_items") ? o["active_items"] : null);
            if (ai == null) return;
            int n = 0;
            foreach (object x in ai)
            {
                var d = Jsn.D(x);
                if (d == null) continue;
                string code = Jsn.S(d, "code"), kind = Jsn.S(d, "kind");
                int cnt = Jsn.I(d, "cnt"), onc = Jsn.I(d, "on_cnt");
                // 改名卡是一次性道具，不自动启用。
                if (code.Length == 0 || kind == "rename") continue;
                if (onc > 0 || cnt <= 0) continue;
                string dur = Jsn.S(d, "dur");
                string body = "code=" + Uri.EscapeDataString(code) + "&on=1";
                if (dur.Length > 0) body += "&dur=" + Uri.EscapeDataString(dur);
                try
                {
                    string rr = Api("use", body);
                    if (Js(rr, "ok") == "true") { n++; Log("已启用仓库道具：" + code); }
                }
                catch { }
            }
            if (n > 0) Log("共自动启用 " + n + " 件道具，进服后 VIP 效果 / 枪械皮肤生效");
        }
        catch (Exception ex) { Log("自动启用道具失败：" + ex.Message); }
    }

    // 静默把本机配置同步到账号（修改灵敏度/开关球等后调用，不弹窗）。
    static void CfgPush()
    {
        // Does nothing without a session. The amxx and rcon fields are sent only when they are not
        // blank.
        if (token.Length == 0) return;
        try
        {
            string body = "name=" + Uri.EscapeDataString(Settings.Name)
                + "&sens=" + Uri.EscapeDataString(Settings.Sens)
                + "&res=" + Uri.EscapeDataString(Settings.Res)
                + "&render=" + Uri.EscapeDataString(Settings.Render)
                + "&card=" + Uri.EscapeDataString(Settings.Card)
                + "&win=" + (Settings.Windowed ? "1" : "0");
            if (Settings.Amxx.Trim().Length > 0) body += "&amxx=" + Uri.EscapeDataString(Settings.Amxx.Trim());
            if (Settings.Rcon.Trim().Length > 0) body += "&rcon=" + Uri.EscapeDataString(Settings.Rcon.Trim());
            string jf = Api("cfgsave", body);
            if (Js(jf, "ok") == "true") Log("配置已保存到账号（换电脑登录自动生效）");
            else Log("配置上传失败：" + Js(jf, "msg"));
        }
        catch (Exception ex) { Log("配置上传失败：" + ex.Message); }
    }

    // 从账号拉取分辨率/灵敏度/插件开关等，在这台电脑覆盖本机配置。
    static void CfgPull()
    {
        // Does nothing without a session.
        if (token.Length == 0) return;
        try
        {
            string raw = Api("cfgget", "");
            if (Js(raw, "ok") != "true") return;
            var o = Obj(raw);
            object cv = null;
            if (o != null && o.ContainsKey("cfg")) cv = o["cfg"];
            var gc = Jsn.D(cv);
            // An empty cfg, or one without a name, uploads the local settings instead of
            // overwriting them.
            if (gc == null || gc.Count == 0 || Jsn.S(gc, "name").Length == 0)
            {
                CfgPush();
                Log("账号暂无配置存档，已把本机设置上传");
                return;
            }
            Settings.Name = Jsn.S(gc, "name");
            string gs = Jsn.S(gc, "sens"); if (gs.Length > 0) Settings.Sens = gs;
            string ga = Jsn.S(gc, "amxx"); if (ga.Length > 0) Settings.Amxx = ga;
            if (gc.ContainsKey("rcon")) Settings.Rcon = Jsn.S(gc, "rcon");
            string gr = Jsn.S(gc, "res"); if (gr.Length > 0) Settings.Res = gr;
            // Render and card values are accepted only from fixed sets; any other value keeps the
            // local one. Windowed is always overwritten, and rcon is overwritten even when empty
            // if the key is present.
            string grn = Jsn.S(gc, "render"); if (grn == "gl" || grn == "d3d" || grn == "soft") Settings.Render = grn;
            string gcd = Jsn.S(gc, "card"); if (gcd == "auto" || gcd == "0" || gcd == "1") Settings.Card = gcd;
            Settings.Windowed = Jsn.I(gc, "win") == 1;
            if (Settings.Name.Trim().Length == 0) Settings.Name = "玩家";
            // Settings are saved first, then written into the game folder if that folder exists.
            Settings.Save();
            try { if (g_csdir != null && Directory.Exists(g_csdir)) ApplySettings(g_csdir); } catch { }
            Log("已从账号载入配置 · ID=" + Settings.Name + " · " + Settings.Res + " · 灵敏度" + Settings.Sens + " · " + (Settings.Windowed ? "窗口化" : "全屏"));
        }
        catch (Exception ex) { Log("载入账号配置失败：" + ex.Message); }
    }

    /// <summary>
    /// Loads the token from file when memory holds none, then runs the steps in order: nick,
    /// ApplyIdentity, CfgPull, NotifyUnread.
    /// </summary>
    static void RestoreLogin()
    {
        try
        {
            if (token.Length == 0)
            {
                try { if (File.Exists(TokenFile())) token = File.ReadAllText(TokenFile()).Trim(); } catch { }
            }
            if (token.Length == 0) return;
            string raw = Api("me", "");
            // Post turns network errors into ok:false, so this branch also clears the saved token
            // when the server cannot be reached.
            if (Js(raw, "ok") != "true")
            {
                token = ""; SaveToken("");
                Log("登录状态已过期，请重新登录");
                return;
            }
            var o = Obj(raw);
            string game = Jsn.S(o, "game");
            if (game.Length == 0) game = Jsn.S(o, "nick");
            if (game.Length > 0)
            {
                g_nick = game;
                Log("已恢复登录：" + game + "（进服将使用这个名字）");
            }
            ApplyIdentity(o);
            CfgPull();
            NotifyUnread();
        }
        catch (Exception ex) { Log("恢复登录失败：" + ex.Message); }
    }

    /// <summary>
    /// With a valid session it opens ShowWallet on the "me" reply. Otherwise it clears the token in
    /// memory only (the file is left as is) and shows the login dialog.
    /// </summary>
    static void OpenAccount()
    {
        if (string.IsNullOrEmpty(token))
        {
            try { if (File.Exists(TokenFile())) token = File.ReadAllText(TokenFile()).Trim(); } catch { }
        }
        if (!string.IsNullOrEmpty(token))
        {
            string raw = Api("me", "");
            if (Js(raw, "ok") == "true") { ShowWallet(raw); return; }
        }
        token = "";
        ShowLogin();
    }

    /// <summary>
    /// Callers compare the "ok" value it returns with the string "true".
    /// </summary>
    static string Js(string json, string key) { var d = Obj(json); return Jsn.S(d, key); }
}
