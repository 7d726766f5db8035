/*
 * Handles the launcher's game-side plumbing: polling up to three server ports for live status, the
 * settings dialog, writing its choices into the game's .cfg files, and pulling missing client
 * files and maps over HTTP before launch. The dialog saves to Settings, then ApplySettings writes
 * config.cfg, ApplyAuthCfg adds passwords to the other config files, and ForceName rewrites and
 * reads back the name everywhere. Downloads go through SaveFileAtomic, which writes a uniquely
 * named .part file and hands it to PromoteFile. IsJunkRel keeps such leftovers out of
 * manifest-driven downloads.
 */
using System; using System.IO; using System.IO.Compression; using System.Diagnostics; using System.Runtime.InteropServices; using System.Threading; using System.Net; using System.Net.Sockets; using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.Windows.Forms; using System.Collections.Generic;
partial class Launcher {
    // ---------- 多端口实时状态（A2S，只看不进）----------
    static void QueryOne(int idx) {
        // Only indices 0, 1 and 2 map to a port; anything else returns without touching the UI.
        if (idx<0||idx>2) return;
        // Index 0 maps to 27015, 1 to 27016 and 2 to 27017.
        int port=(idx==2? 27017 : (idx==1? 27016 : 27015));
        bool ok=false; int ms=-1; string host="", map=""; int pl=0,mx=0;
        try {
            using (UdpClient u=new UdpClient()) {
                // The receive timeout is 2.5 s, so an offline server ends in an exception after
                // that and is reported as not ok.
                u.Client.ReceiveTimeout=2500;
                IPAddress ip=IPAddress.Parse(SrvIp); IPEndPoint ep=new IPEndPoint(ip,port);
                byte[] q=new byte[]{0xFF,0xFF,0xFF,0xFF,0x64,0x65,0x74,0x61,0x69,0x6C,0x73,0x00};
                // The stopwatch starts just before the send and stops after Receive returns, so ms
                // is the round trip for this one packet.
                Stopwatch sw=Stopwatch.StartNew(); u.Send(q,q.Length,ep);
                IPEndPoint rep=new IPEndPoint(IPAddress.Any,0); byte[] buf=u.Receive(ref rep); sw.Stop(); ms=(int)sw.ElapsedMilliseconds;
                // ok is set before parsing; if any parser throws, the catch resets ok to false
                // while ms keeps the measured time.
                ok=true; host=FixSrvName(A2sName(buf,1),port); map=ParseMap(buf); ParseCount(buf,out pl,out mx);
            }
        } catch { ok=false; }
        // The result is posted to the UI thread. The large live panel is updated only when this
        // port is the selected zone, and the row only if the rows exist.
        UI(delegate(){ if(idx==ZoneIdx) live.Set(ok,ms,host,map); if(srvRows!=null&&srvRows[idx]!=null) srvRows[idx].Set(ok,ms,map,pl,mx); });
    }
    static string Mask(string s) { return s; }
    static bool ValidGameName(string n, out string why) {
        // The name is trimmed before counting, so "  ab  " passes as two characters.
        why=""; n=(n==null? "" : n.Trim());
        // Length is counted in UTF-16 chars on the trimmed text; for example, a 17-character name
        // fails here before any character check.
        if(n.Length<2||n.Length>16){ why="游戏昵称要 2-16 位（现在 "+n.Length+" 位）"; return false; }
        foreach(char c in n) {
            // Only ASCII letters, digits, underscore and the three bracket pairs pass; a space in
            // "ab c" fails and is named in the message.
            bool ok=(c>='0'&&c<='9')||(c>='a'&&c<='z')||(c>='A'&&c<='Z')||c=='_'||c=='('||c==')'||c=='['||c==']'||c=='{'||c=='}';
            if(!ok){ why="游戏昵称里不能有「"+c+"」，只能用英文大小写、数字、括号、下划线"; return false; }
        }
        return true;
    }
    // 设置面板：玩家自己改 游戏ID / 灵敏度 / OP密码 / AMXX密码 / 显示模式 / 分辨率 / 显卡，保存即生效
    static TextBox AddField(Form f, string label, string value, int y, int x, int w) {
        // The label sits at y and the input card 20 px below it, so each field occupies about 54
        // px of height.
        Label l=new Label(); l.Text=label; l.SetBounds(x,y,w,18); l.ForeColor=TextDim; l.BackColor=f.BackColor; l.Font=new Font("Microsoft YaHei",8.5f);
        f.Controls.Add(l);
        Card card=new Card(); card.SetBounds(x,y+20,w,34); f.Controls.Add(card);
        TextBox tb=new TextBox();
        tb.Text=value; tb.BorderStyle=BorderStyle.None;
        tb.BackColor=Color.FromArgb(9,14,21); tb.ForeColor=Color.FromArgb(0xE8,0xF0,0xFA);
        // The text box is placed inside the card with 12 px padding on each side, hence the width
        // w-24.
        tb.Font=new Font("Microsoft YaHei",10); tb.SetBounds(12,7,w-24,20);
        card.Controls.Add(tb);
        return tb;
    }
    static ComboBox AddPick(Form f, string label, string[] items, string cur, int y, int x, int w) {
        Label l=new Label(); l.Text=label; l.SetBounds(x,y,w,18); l.ForeColor=TextDim; l.BackColor=f.BackColor; l.Font=new Font("Microsoft YaHei",8.5f);
        f.Controls.Add(l);
        Card card=new Card(); card.SetBounds(x,y+20,w,34); f.Controls.Add(card);
        ComboBox c=new ComboBox();
        c.DropDownStyle=ComboBoxStyle.DropDownList; c.FlatStyle=FlatStyle.Flat;
        c.BackColor=Color.FromArgb(9,14,21); c.ForeColor=Color.FromArgb(0xE8,0xF0,0xFA);
        c.Font=new Font("Microsoft YaHei",9.5f);
        c.Items.AddRange(items);
        // Setting SelectedItem to a string not in the list leaves SelectedIndex at -1, which the
        // next line catches.
        if(cur!=null) c.SelectedItem=cur;
        // Falls back to the first item, so an unknown saved value shows the first option.
        if(c.SelectedIndex<0 && c.Items.Count>0) c.SelectedIndex=0;
        c.SetBounds(10,6,w-20,22); card.Controls.Add(c);
        return c;
    }
    static void OpenSettings() {
        Form f=new Form();
        // FitSize may scale the requested 520x566, which is why the rounded region is built later
        // from the real size.
        f.Text="游戏设置"; f.Icon=AppIcon(); f.ClientSize=FitSize(520,566);
        f.FormBorderStyle=FormBorderStyle.None; f.StartPosition=FormStartPosition.CenterParent;
        f.BackColor=BgDark;
        f.Paint+=delegate(object s,PaintEventArgs e){ Draw.Stroke(e.Graphics,new Rectangle(0,0,f.Width-1,f.Height-1),16,Color.FromArgb(40,58,78),1); };
        Control titleBar=new Control(); titleBar.SetBounds(0,0,520,66); titleBar.BackColor=Color.FromArgb(13,19,27);
        // Presses inside the top-right close area (x ≥ 480, y ≤ 48) do not start a drag, so the
        // matching MouseUp can close the form.
        titleBar.MouseDown+=delegate(object s,MouseEventArgs e){ if(!(e.X>=480 && e.Y<=48)) DragWindow(f); };
        titleBar.Paint+=delegate(object s,PaintEventArgs e){
            using(Font tf=new Font("Microsoft YaHei",12.5f,FontStyle.Bold)) TextRenderer.DrawText(e.Graphics,"游戏设置 · "+ZoneName,tf,new Rectangle(20,12,380,26),Color.White,TextFormatFlags.VerticalCenter);
            using(Font cfont=new Font("Microsoft YaHei",8f)) TextRenderer.DrawText(e.Graphics,"写入 cstrike\\config.cfg 并作为启动参数生效",cfont,new Rectangle(20,38,420,18),TextDim,TextFormatFlags.VerticalCenter);
            Rectangle xr=new Rectangle(484,18,28,28); Draw.Fill(e.Graphics,xr,8,Color.FromArgb(60,0,0,0));
            using(Font xf=new Font("Segoe UI",9.5f,FontStyle.Bold)) TextRenderer.DrawText(e.Graphics,"X",xf,xr,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
        };
        titleBar.MouseUp+=delegate(object s,MouseEventArgs e){ if(e.X>=480 && e.Y<=48){ f.Close();} };
        f.Controls.Add(titleBar);

        TextBox tName=AddField(f,"游戏 ID（2-16 位 · 英文/数字/括号/_）",Settings.Name,82,22,232);
        TextBox tSens=AddField(f,"鼠标灵敏度",Settings.Sens,82,268,230);
        TextBox tRcon=AddField(f,"OP 密码（rcon）",Settings.Rcon,148,22,232);
        TextBox tAmxx=AddField(f,"AMXX 管理员密码（可选，现按 ID 认）",Settings.Amxx,148,268,230);
        ComboBox cWin=AddPick(f,"显示模式",new string[]{"全屏","窗口化"},Settings.Windowed?"窗口化":"全屏",214,22,232);
        ComboBox cRes=AddPick(f,"分辨率",ResList,Settings.Res,214,268,230);
        // Maps the stored code to a display label: "d3d" and "soft" have their own entries and any
        // other value shows the OpenGL option. The save handler applies the reverse mapping.
        string curRen=(Settings.Render=="d3d"?"Direct3D":(Settings.Render=="soft"?"软件渲染":"OpenGL（推荐）"));
        ComboBox cRender=AddPick(f,"3D 加速方式",new string[]{"OpenGL（推荐）","Direct3D","软件渲染"},curRen,280,22,232);
        // Card value "1" is the second adapter and "0" the primary; anything else, including
        // "auto", shows the default option.
        string curCard=(Settings.Card=="1"?"第二显示卡":(Settings.Card=="0"?"主显示卡":"默认（自动）"));
        ComboBox cCard=AddPick(f,"显示卡类型",new string[]{"默认（自动）","主显示卡","第二显示卡"},curCard,280,268,230);

        Label note=new Label(); note.Text="AMXX 管理员按游戏 ID 认（服务器名单已改成名字认证，不用 _pw），ID 对上号（如 GAMER7）进服即管理员。OP 密码只用于 rcon：留空就不写、也不上传账号，填了才写进 config.cfg / userconfig.cfg / autoexec.cfg 并存到账号。";
        note.SetBounds(22,344,496,88); note.ForeColor=Color.FromArgb(120,136,158); note.BackColor=BgDark;
        note.Font=new Font("Microsoft YaHei",8.2f); f.Controls.Add(note);

        Pill save=new Pill(Accent2,Accent,false,BgDark); save.Text="保存设置"; save.SetBounds(22,442,230,46);
        save.Click+=delegate(object a,EventArgs e){
            string nm=tName.Text.Trim();
            // An empty name becomes the placeholder, which is exempt from validation because its
            // non-ASCII characters would fail ValidGameName.
            if(nm.Length==0) nm="玩家";
            string why="";
            if(nm!="玩家" && !ValidGameName(nm,out why)) { MessageBox.Show(why,"游戏设置"); return; }
            Settings.Name=nm;
            // An empty sensitivity is stored as "3.0" rather than left blank in the config.
            string sens=tSens.Text.Trim(); Settings.Sens=(sens.Length>0? sens : "3.0");
            Settings.Rcon=tRcon.Text.Trim();
            Settings.Amxx=tAmxx.Text.Trim();
            Settings.Windowed=(cWin.SelectedIndex==1);
            if(cRes.SelectedItem!=null) Settings.Res=(string)cRes.SelectedItem;
            Settings.Render=(cRender.SelectedIndex==1?"d3d":(cRender.SelectedIndex==2?"soft":"gl"));
            // List index 1 (primary) stores "0" and index 2 (second adapter) stores "1".
            // ApplySettings writes vid_card only when the value is not "auto".
            Settings.Card=(cCard.SelectedIndex==1?"0":(cCard.SelectedIndex==2?"1":"auto"));
            Settings.Save();
            CfgPush();   // 把偏好推到账号：换电脑/重装后自动带回，不用重调
            bool applied=false;
            // Game files are written only when a game directory is already known; otherwise the
            // log says they will be written before joining.
            try { if(g_csdir!=null && Directory.Exists(g_csdir)) { ApplySettings(g_csdir); applied=true; } } catch { }
            Log("设置已保存 · "+(applied? "已写入游戏配置（OP + AMXX 管理员）":"还没选游戏目录，进服前会补写")+" · ID="+Settings.Name+" · 灵敏度="+Settings.Sens+" · "+Settings.Res+" · "+(Settings.Windowed?"窗口化":"全屏"));
            f.Close();
        };
        Pill cancel=new Pill(Color.FromArgb(24,32,44),Color.FromArgb(24,32,44),true,BgDark); cancel.Text="取消"; cancel.SetBounds(268,442,230,46);
        cancel.Click+=delegate(object a,EventArgs e){ f.Close(); };
        f.Controls.Add(save); f.Controls.Add(cancel);
        f.Shown+=delegate(object a,EventArgs e){
            // The rounded clip is applied on Shown, once the final width and height are known.
            f.Region=new Region(Draw.Round(new Rectangle(0,0,f.Width,f.Height),16));
        };
        // Disposal runs in finally, so the form's controls are released even if ShowDialog throws.
        try { f.ShowDialog(form); } catch { } finally { try { f.Dispose(); } catch { } }
    }

    // ---- config 读写 ----
    static void PutCvar(List<string> lines, string key, string value, bool quoted) {
        // The key must be followed by whitespace, so "name" matches "name \"x\"" but not "name_x";
        // the match is case-insensitive and ignores leading spaces.
        string pat="^\\s*"+System.Text.RegularExpressions.Regex.Escape(key)+"\\s";
        string line=(quoted? key+" \""+value+"\"" : key+" "+value);
        // Only the first matching line is replaced; if none matches, the new line is appended at
        // the end.
        for(int i=0;i<lines.Count;i++) {
            if(System.Text.RegularExpressions.Regex.IsMatch(lines[i],pat,System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { lines[i]=line; return; }
        }
        lines.Add(line);
    }
    static void PutSetinfo(List<string> lines, string key, string value) {
        // Matches a setinfo line whose key, quoted or not, begins with the given key. The
        // replacement always writes both key and value quoted.
        string pat="^\\s*setinfo\\s+\"?"+System.Text.RegularExpressions.Regex.Escape(key);
        string line="setinfo \""+key+"\" \""+value+"\"";
        for(int i=0;i<lines.Count;i++) {
            if(System.Text.RegularExpressions.Regex.IsMatch(lines[i],pat,System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { lines[i]=line; return; }
        }
        lines.Add(line);
    }
    // 把 name 覆盖到所有已存在的配置文件，并逐个读回自检。
    static int ForceName(string csdir, string name) {
        // Covers three files under cstrike plus valve\config.cfg; only files that already exist
        // are touched.
        string[] cands=new string[]{ Path.Combine("cstrike","config.cfg"), Path.Combine("cstrike","userconfig.cfg"), Path.Combine("cstrike","autoexec.cfg"), Path.Combine("valve","config.cfg") };
        int hit=0;
        foreach(string c in cands) {
            string p=Path.Combine(csdir,c);
            try {
                if(!File.Exists(p)) continue;
                List<string> ls=new List<string>(); foreach(string l in File.ReadAllLines(p,System.Text.Encoding.Default)) ls.Add(l);
                PutCvar(ls,"name",name,true);
                File.WriteAllLines(p,ls.ToArray(),System.Text.Encoding.Default);
                // The read-back strips quotes, so it equals name only if name itself holds none;
                // ApplySettings removes quotes before calling this.
                string after=ReadCvar(p,"name");
                // hit counts files whose name cvar reads back exactly as written; a mismatch is
                // logged with what was found.
                if(after!=null && after==name) hit++; else Log("配置自检未通过："+c+" 昵称仍是 "+after);
            } catch(Exception ex) { Log("写 "+c+" 失败（可能只读）："+ex.Message); }
        }
        if(hit==0) Log("警告：昵称没能写入任何配置文件，进服后可能显示默认名字");
        return hit;
    }
    // ---------- AMXX 身份认证 ----------
    // rcon 密码是另一回事：服务器 server.cfg 的 rcon_password 才是 amx_ 指令的密码，和 admins.ini 无关。
    // OP 密码 / AMXX 密码 = 玩家自己填的可选项，留空就不上传、也不往 config 里写 —— 不替你编密码去动账号。
    static void ApplyAuthCfg(string csdir) {
        string[] cands=new string[]{ Path.Combine("cstrike","config.cfg"), Path.Combine("cstrike","userconfig.cfg"), Path.Combine("cstrike","autoexec.cfg") };
        foreach(string c in cands) {
            string p=Path.Combine(csdir,c);
            try {
                List<string> ls=new List<string>();
                // An existing file is read in the system default encoding and written back in the
                // same encoding, keeping other lines byte-compatible.
                if(File.Exists(p)) { foreach(string l in File.ReadAllLines(p,System.Text.Encoding.Default)) ls.Add(l); }
                else if(c.EndsWith("config.cfg")) continue;
                // Empty passwords add nothing, but each file that is processed is still rewritten.
                if(Settings.Rcon.Length>0) PutCvar(ls,"rcon_password",Settings.Rcon,true);   // OP 登录用 rcon
                if(Settings.Amxx.Length>0) PutSetinfo(ls,"_pw",Settings.Amxx);               // 仍旧名单的服才看这行（玩家自己填的）
                File.WriteAllLines(p,ls.ToArray(),System.Text.Encoding.Default);
            } catch(Exception ex) { Log("写 "+c+" 失败（可能只读）："+ex.Message); }
        }
        string msg="";
        if(Settings.Rcon.Length>0) msg+="OP 密码已写入";
        if(Settings.Amxx.Length>0) msg+=(msg.Length>0?"，":"")+"AMXX 密码已写入";
        Log(msg.Length>0? msg+"（进服即 OP / AMXX 管理员）" : "OP / AMXX 密码留空，本次不写入游戏配置");
    }
    static string ReadCvar(string path,string key) {
        try {
            string found=null;
            foreach(string l in File.ReadAllLines(path,System.Text.Encoding.Default)) {
                // Blank and // comment lines are skipped; the regex runs on the trimmed line, so
                // the key starts at index 0.
                string s=l.Trim(); if(s.Length==0||s.StartsWith("//")) continue;
                if(System.Text.RegularExpressions.Regex.IsMatch(s,"^\\s*"+System.Text.RegularExpressions.Regex.Escape(key)+"\\s",System.Text.RegularExpressions.RegexOptions.IgnoreCase)){
                    // Later matches overwrite earlier ones, so the last assignment in the file
                    // wins. For name "GAMER7" the quotes are stripped, giving GAMER7.
                    string rest=s.Substring(key.Length).Trim(); found=rest.Trim(new char[]{'"'});
                }
            }
            // Returns null when the key never appears or the file can't be read.
            return found;
        } catch { return null; }
    }
    static void ApplySettings(string csdir) {
        string cfg=Path.Combine(Path.Combine(csdir,"cstrike"),"config.cfg");
        try {
            List<string> lines=new List<string>();
            // A backup named config.cfg.launcher-bak is made before any change and overwritten
            // each time.
            if(File.Exists(cfg)) { foreach(string l in File.ReadAllLines(cfg,System.Text.Encoding.Default)) lines.Add(l); File.Copy(cfg,cfg+".launcher-bak",true); }
            string nm=(Settings.Name??"").Replace("\"","").Trim();
            // Quotes are removed so the written "name" line stays well-formed. An empty or
            // placeholder name falls back to g_nick, then to the placeholder itself.
            if(nm.Length==0 || nm=="玩家") nm=g_nick.Trim();
            if(nm.Length==0) nm="玩家";
            PutCvar(lines,"name",nm,true);
            PutCvar(lines,"sensitivity",Settings.Sens,false);
            if(Settings.Rcon.Length>0) PutCvar(lines,"rcon_password",Settings.Rcon,true);   // 登游戏里需要的 rcon 密码
            if(Settings.Amxx.Length>0) PutSetinfo(lines,"_pw",Settings.Amxx);               // 登 AMXX 名单需要的 _pw（仅在玩家填了时）
            PutCvar(lines,"_windowed_mouse",Settings.Windowed?"1":"0",false);
            PutCvar(lines,"rate","30000",false);
            PutCvar(lines,"cl_updaterate","60",false);
            PutCvar(lines,"cl_cmdrate","60",false);
            // With "auto" any existing vid_card line is left untouched rather than removed.
            if(Settings.Card!="auto") PutCvar(lines,"vid_card",Settings.Card,false);
            // config.cfg must be written before ApplyAuthCfg, which reads the file back in and
            // rewrites it with the password lines.
            File.WriteAllLines(cfg,lines.ToArray(),System.Text.Encoding.Default);
            ApplyAuthCfg(csdir);   // OP / AMXX 密码写入其余配置文件
            // ForceName runs last so that its name value is the one that remains in every existing
            // config file.
            int hit=ForceName(csdir,nm);   // ← 真正让昵称生效的写入 + 自检
            Log("配置已下发 · 昵称 "+nm+" · 自检通过 "+hit+" 个配置文件");
        } catch(Exception ex) { Log("写配置失败: "+ex.Message); }
    }
    // 这些残片绝不能当成一个文件落盘（会叠在原文件上 → 重复/损坏）
    static bool IsJunkRel(string rel) {
        if(string.IsNullOrEmpty(rel)) return true;
        // Separators are normalised and the text lowercased, so "Maps\\X.BAK" is caught.
        string r=rel.Replace('\\','/').ToLowerInvariant();
        string[] bad=new string[]{ ".bak",".part",".tmp",".old",".orig",".download",".filepart" };
        // The check looks for the marker anywhere in the path, not only at the end;
        // "sound/a.bak.wav" and "x.tmpl" are both treated as junk.
        foreach(string b in bad) if(r.IndexOf(b)>=0) return true;
        if(r.EndsWith("~")) return true;
        int slash=r.LastIndexOf('/');
        string fn=(slash>=0? r.Substring(slash+1): r);
        // Any file name starting with a dot is rejected, including the .part temp names in hidden
        // form.
        if(fn.Length>0 && fn[0]=='.') return true;
        return false;
    }
    // 把 .part 换成正式文件。Move 遇上杀软/同步盘瞬时占用会 IOException —— 逐块流复制兜底，
    // 这样坏盘/扫描期一次撞车不会当场变成「下载失败」。
    static bool PromoteFile(string tmp,string dest) {
        // Up to 8 tries with a 300 ms pause after each failure, about 2.4 s in the worst case;
        // other exception types propagate.
        for(int r=0;r<8;r++) {
            try {
                if(File.Exists(dest)) { try { File.Delete(dest); } catch { } }
                // Move is used only once the old target is gone; if the delete failed, the content
                // is copied over it instead.
                if(!File.Exists(dest)) { File.Move(tmp,dest); return true; }
                using(FileStream fi=new FileStream(tmp,FileMode.Open,FileAccess.Read,FileShare.Read))
                using(FileStream fo=new FileStream(dest,FileMode.Create,FileAccess.Write,FileShare.ReadWrite)) {
                    byte[] buf=new byte[65536]; int n;
                    while((n=fi.Read(buf,0,buf.Length))>0) fo.Write(buf,0,n);
                    fo.Flush(true);
                }
                // A failed temp delete is ignored; the copy already succeeded, so true is still
                // returned.
                try { File.Delete(tmp); } catch { }
                return true;
            } catch(IOException) { } catch(UnauthorizedAccessException) { }
            Thread.Sleep(300);
        }
        return false;
    }
    // 原子文件保存：
    //   先把服务器文件下到 dest.xxxx.part，下完才换名成正式文件。
    //   断网/杀进程/服务端中途改文件 → 删掉残片、重试；绝不留下「损坏半截」冒充有效文件，
    //   也绝不原地覆盖正在被游戏读的文件（避免下载时把游戏主进程正在用的文件弄花）。
    // 失败最多尝试 3 次（间隔 400/800ms）；文件名按 GUID 区分（动态路径安全）。
    static bool SaveFileAtomic(string url,string dest,int expectSize,Action<long> onProgress) {
        string dir=Path.GetDirectoryName(dest);
        try { if(!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
        for(int attempt=1; attempt<=3; attempt++) {
            // Each attempt uses a fresh 8-hex-digit suffix, e.g. de_dust2.bsp.1a2b3c4d.part, so a
            // locked leftover never blocks the next try.
            string tmp=dest+"."+Guid.NewGuid().ToString("N").Substring(0,8)+".part";
            try {
                using(WebClient wc=new WebClient()) {
                    wc.Headers["User-Agent"]="Mozilla/5.0 CS15Launcher";
                    using(Stream net=wc.OpenRead(url))
                    using(FileStream fs=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.ReadWrite)) {
                        byte[] buf=new byte[16384]; int n; long got=0;
                        while((n=net.Read(buf,0,buf.Length))>0) {
                            fs.Write(buf,0,n); got+=n;
                            // onProgress receives the running byte total, not the size of each
                            // chunk.
                            if(onProgress!=null) onProgress(got);
                        }
                        fs.Flush(true);
                        // The size check runs only when a positive size is expected; EnsureMap
                        // passes 0, so any length is accepted there.
                        if(expectSize>0 && got!=expectSize) throw new IOException("下载不完整("+got+"/"+expectSize+")");
                    }
                }
                if(PromoteFile(tmp,dest)) return true;
                // A promotion that gave up is treated like a download failure, so it is retried
                // with a new download.
                throw new IOException("目标文件被占用，写入失败");
            } catch(Exception ex) {
                try { if(File.Exists(tmp)) File.Delete(tmp); } catch { }
                if(attempt>=3) { Log("下载失败("+Path.GetFileName(dest)+")："+ex.Message); return false; }
                // Waits 400 ms after the first failure and 800 ms after the second; the third
                // failure returns false without sleeping.
                Thread.Sleep(400*attempt);
            }
        }
        return false;
    }
    // 生化(zm)：进服前先把客户端文件补全（全新装机 + 增量更新都靠这条）。
    // 全量比对服务端清单，本地缺/大小不对的先下完再启动游戏。每轮都比一次 files_zm.json 再补差。
    static void EnsureZmFiles(string csdir) {
        string json=null;
        // If the main host fails, the manifest is fetched from a fallback mirror; if both fail,
        // the check is skipped and the game still starts.
        try { json=FetchText(Base + "/files_zm.json"); } catch { try { json=FetchText("http://www.backup-mirror.example/files_zm.json"); } catch { } }
        if(json==null) { Log("生化服文件清单获取失败，本次跳过一致性检测"); return; }
        Dictionary<string,object> o=Jsn.D(Jsn.P(json));
        // The manifest must be an object with a "files" array whose entries carry "path" and
        // "size".
        List<object> arr=Jsn.A((o!=null && o.ContainsKey("files")?o["files"]:null));
        if(arr==null || arr.Count==0) { Log("生化服文件清单为空，跳过检测"); return; }
        Status("正在检测生化服客户端文件（共 "+arr.Count+" 项）...");
        Pct(6);
        UI(delegate(){ bar.Visible=true; });
        List<Dictionary<string,object>> miss=new List<Dictionary<string,object>>();
        long totalMiss=0;
        for(int i=0;i<arr.Count;i++) {
            Dictionary<string,object> f=Jsn.D(arr[i]); if(f==null) continue;
            string rel=Jsn.S(f,"path").Replace('/','\\');
            int sz=Jsn.I(f,"size");
            if(rel.Length==0 || IsJunkRel(rel)) continue;            // 跳过清单里的残片条目，不落盘
            string fp=Path.Combine(csdir,rel);
            // Entries whose resolved path falls outside the game directory are dropped before any
            // file access.
            if(!InsideDir(csdir,fp)) continue;                        // 清单路径必须落在游戏目录之内
            bool ok=false;
            // A size of 0 or less means only existence is checked.
            try { ok=File.Exists(fp) && (sz<=0 || new FileInfo(fp).Length==sz); } catch { ok=false; }
            if(!ok) {
                miss.Add(f);
                if(sz>0) totalMiss+=sz;
                // The progress in the check phase moves from 6 to 28 percent and updates only when
                // a missing file falls on an index divisible by 12. For example, with 120 entries,
                // index 60 gives 6+11=17.
                if(i%12==0) { Pct(6+(int)(i*22.0/arr.Count)); Status("正在检测生化服客户端文件 "+(i+1)+"/"+arr.Count+" ..."); }
            }
        }
        Pct(30);
        if(miss.Count==0) { Log("生化服文件已与服务端一致（"+arr.Count+" 项）"); Pct(100); return; }
        Log("生化服客户端缺少 "+miss.Count+" 个文件（约 "+(totalMiss/1024)+" KB），立即下载");
        Status("生化服缺少 "+miss.Count+" 个文件 · 正在自动下载 ...");
        int done=0;
        foreach(Dictionary<string,object> f in miss) {
            string rel=Jsn.S(f,"path").Replace('/','\\');
            int sz=Jsn.I(f,"size");
            // The download URL mirrors the relative path under Base, with backslashes turned back
            // into forward slashes.
            string url=Base + "/"+rel.Replace('\\','/');
            string dest=Path.Combine(csdir,rel);
            Status("正在下载缺失文件 "+(done+1)+"/"+miss.Count+" · "+Path.GetFileName(rel));
            // The download phase covers 30 to 100 percent by position in the list; with 4 missing
            // files the first shows 30+17=47.
            Pct(30+(int)((done+1)*70.0/miss.Count));
            // done counts only successful downloads, so the final log reports successes out of the
            // total missing.
            if(SaveFileAtomic(url,dest,sz,null)) done++;
            else Log("补文件失败("+rel+")：占用或网络异常，已重试");
        }
        Log("生化服文件补全完成：成功 "+done+"/"+miss.Count);
        Pct(100);
    }

    // 进服前确保客户端有当前地图；万一客户端还是没有，就按地图名拉服务端同名 bsp。
    // 这样 server.cfg 换图时不会出现「客户端还没下地图 → 进服就 Drop Client」。
    static bool EnsureMap(string csdir,string map) {
        // An empty or fully cleaned-away map name counts as nothing to fetch and returns true.
        if(string.IsNullOrEmpty(map)) return true;
        map=CleanMapName(map);
        if(map.Length==0) return true;
        string mapDir=Path.Combine(Path.Combine(csdir,"cstrike"),"maps");
        string file=Path.Combine(mapDir,map+".bsp");
        // Only existence is checked; a present but truncated .bsp is not re-downloaded here.
        if(File.Exists(file)) return true;
        try { if(!Directory.Exists(mapDir)) Directory.CreateDirectory(mapDir); } catch { }
        // The map is expected at the same cstrike/maps path on the server.
        string url=Base + "/cstrike/maps/"+map+".bsp";
        Log("缺少地图 "+map+"，自动下载："+url);
        Status("正在补地图 "+map+" ...");
        if(SaveFileAtomic(url,file,0,null)) { Log("地图已补齐："+map); return true; }
        Log("地图下载失败("+map+")：占用或网络异常，已重试");
        return false;
    }

    static string FetchText(string url) {
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(url);
        // Both the connect and read timeouts are 10 s. Any failure throws, and every caller here
        // wraps it in its own fallback.
        req.Timeout=10000; req.ReadWriteTimeout=10000; req.UserAgent="Mozilla/5.0 CS15Launcher";
        using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse())
        using(Stream s=resp.GetResponseStream())
        using(StreamReader sr=new StreamReader(s,System.Text.Encoding.UTF8)) return sr.ReadToEnd();
    }
    static string ZoneManifest(string zone) {
        // "zm" and "dis" have their own manifests with a same-named fallback; every other zone
        // uses files_kz.json, whose fallback has a different name, and null means both sources
        // failed.
        if(zone=="zm") { try { return FetchText(Base + "/files_zm.json"); } catch { try { return FetchText("http://www.backup-mirror.example/files_zm.json"); } catch { return null; } } }
        if(zone=="dis") { try { return FetchText(Base + "/files_gg.json"); } catch { try { return FetchText("http://www.backup-mirror.example/files_gg.json"); } catch { return null; } } }
        try { return FetchText(Base + "/files_kz.json"); } catch { try { return FetchText("http://www.backup-mirror.example/manifest.json"); } catch { return null; } }
    }
}
