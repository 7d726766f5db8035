/*
 * Builds the launcher's account dialogs and a diagnostic routine on top of the shared Api, Obj and
 * Jsn helpers. SelfTest calls several API actions in turn and records a one-line summary of each
 * reply. ShowLogin and ShowRegister collect credentials and send them to the API. On success they
 * put the returned token in the shared token field, persist it with SaveToken, run CfgPull, and
 * write the nick to nick.txt beside the token file. BuildCatBar and InCat share one set of
 * category keys for a filter bar, and GiftItem runs a modal dialog whose result comes back as an
 * encoded string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.IO;
using System.Windows.Forms;

partial class Launcher{
 /// <summary>
 /// Runs the status, items, login, me, rank and captcha calls in that order and buffers one summary
 /// line per call. Any exception skips the remaining calls and adds only its message.
 /// </summary>
 static void SelfTest(){
  StringBuilder sb=new StringBuilder();
  Action<string> say=delegate(string s){sb.AppendLine(s);};
  try{
   string st=Api("status","");
   var o=Obj(st);
   var srv=o!=null&&o.ContainsKey("servers")?Jsn.D(o["servers"]):null;
   // Counts default to -1 when the servers object is absent, so -1 in the output means no data
   // rather than zero online.
   int kon=srv!=null?Jsn.I(Jsn.D(srv["kz"]),"on"):-1;
   int zon=srv!=null?Jsn.I(Jsn.D(srv["zm"]),"on"):-1;
   say("status ok="+Jsn.S(o,"ok")+" kz="+kon+" zm="+zon);
   string it=Api("items","");
   var io=Obj(it);
   var arr=Jsn.A(io!=null&&io.ContainsKey("items")?io["items"]:null);
   // Prints -1 when items is absent; the first item's code and price are appended only when at
   // least one item exists.
   say("items count="+(arr==null?-1:arr.Count)+(arr!=null&&arr.Count>0?" first="+Jsn.S(Jsn.D(arr[0]),"code")+"/"+Jsn.S(Jsn.D(arr[0]),"price"):""));
   string lg=Api("login","nick=pwtest2&pass=TEST_PASSWORD_PLACEHOLDER");
   var lo=Obj(lg);
   string tk=Jsn.S(lo,"token");
   say("login ok="+Jsn.S(lo,"ok")+" tokenLen="+tk.Length);
   // token is assigned just before the me call and reset to empty after it, so on this path the
   // self-test does not leave the launcher logged in.
   if(tk.Length>0){
    token=tk;
    string me=Api("me","");
    var mo=Obj(me);
    var wh=Jsn.A(mo!=null&&mo.ContainsKey("active_items")?mo["active_items"]:null);
    say("me ok="+Jsn.S(mo,"ok")+" game="+Jsn.S(mo,"game")+" coins="+Jsn.S(mo,"coins")+" role="+Jsn.S(mo,"role")+" rank="+Jsn.S(mo,"rank")+" items="+(wh==null?-1:wh.Count));
    if(wh!=null && wh.Count>0){var wi=Jsn.D(wh[0]);say("wh[0]="+Jsn.S(wi,"name")+"/"+Jsn.S(wi,"dur")+"/cnt="+Jsn.S(wi,"cnt")+"/on="+Jsn.S(wi,"on_cnt")+"/exp="+Jsn.S(wi,"expire"));}
    token="";
   }
   string rk=Api("rank","n=5");
   var ro=Obj(rk);
   var tp=Jsn.A(ro!=null&&ro.ContainsKey("top")?ro["top"]:null);
   say("rank count="+(tp==null?-1:tp.Count)+(tp!=null&&tp.Count>0?" no1="+Jsn.S(Jsn.D(tp[0]),"nick")+"/"+Jsn.S(Jsn.D(tp[0]),"kills"):""));
   string cp=Api("captcha","");
   var co=Obj(cp);
   say("captcha id="+Jsn.S(co,"id")+" q="+Jsn.S(co,"q"));
   say("SELFTEST DONE");
  }catch(Exception e){say("SELFTEST ERROR: "+e.Message);}
  // The write sits after the main catch, so the buffer is saved even when a step failed, error
  // line included; write failures are ignored.
  try{File.WriteAllText(@"C:\inetpub\wwwroot\api\self.txt",sb.ToString(),Encoding.UTF8);}catch{}
 }
 /// <summary>
 /// Appends a line stamped with hours, minutes and seconds only; any I/O failure is swallowed so
 /// logging cannot interrupt the login flow.
 /// </summary>
 static void Dbg(string s){try{File.AppendAllText(@"C:\inetpub\wwwroot\api\lgdbg.txt",DateTime.Now.ToString("HH:mm:ss ")+s+"\r\n");}catch{}}
 /// <summary>
 /// Discards the result and passes false, so a successful login goes on to open the account window.
 /// </summary>
 static void ShowLogin(){ShowLogin(false);}
 /// <summary>
 /// Returns true only when the login handler succeeded before the dialog closed, because done is
 /// set only there. With justLaunch true, the caller gets the flag and no account window is opened.
 /// </summary>
 static bool ShowLogin(bool justLaunch){
  bool done=false;
  var d=AcForm("玩家中心 · 登录 / 注册",474);
  MakeDraggable(d);
  var lNick=AcLabel("账号（英文/数字，2-16 位）",22,54,400,22,9.5f,false,Color.FromArgb(139,152,177));
  var tNick=AcInput(22,76,530,32);
  // Prefills the nick from nick.txt next to the token file; a missing file or a read error leaves
  // the field empty.
  try{string nf=Path.Combine(Path.GetDirectoryName(TokenFile()),"nick.txt");if(File.Exists(nf))tNick.Text=File.ReadAllText(nf).Trim();}catch{}
  var lPass=AcLabel("密码（6-32 位）",22,118,400,22,9.5f,false,Color.FromArgb(139,152,177));
  var tPass=AcInput(22,140,530,32);tPass.PasswordChar='*';
  var lRem=AcLabel("已记住的账号（点一下自动填好账号密码）",22,182,530,18,8.6f,false,Color.FromArgb(110,126,150));
  var cbSaved=new ComboBox();
  cbSaved.DropDownStyle=ComboBoxStyle.DropDownList;
  cbSaved.FlatStyle=FlatStyle.Flat;cbSaved.BackColor=Color.FromArgb(16,24,34);cbSaved.ForeColor=Color.FromArgb(226,235,246);
  cbSaved.Font=new Font("Microsoft YaHei",9.5f);
  cbSaved.SetBounds(22,202,530,26);
  var cbRemember=new CheckBox();
  cbRemember.Text="记住账号密码（下次打开自动填好）";
  cbRemember.SetBounds(22,238,420,26);
  cbRemember.ForeColor=Color.FromArgb(150,200,230);cbRemember.BackColor=d.BackColor;
  cbRemember.FlatStyle=FlatStyle.Flat;cbRemember.Font=new Font("Microsoft YaHei",9.2f);
  var msg=AcLabel("",22,270,530,40,9.5f,false,Color.FromArgb(255,120,120));
  var bLogin=new Pill(Accent2,Accent,false,BgDark);bLogin.Text="登录";bLogin.SetBounds(22,314,250,42);
  var bReg=new Pill(Color.FromArgb(24,32,44),Color.FromArgb(24,32,44),true,BgDark);bReg.Text="注册新账号";bReg.SetBounds(294,314,258,42);
  var lTip=AcLabel("登录后即可在登录器里购买道具、管理仓库、兑换卡密、查看排行。\n勾上「记住账号密码」后，下次打开会直接填好，多个账号可下拉切换。",22,372,530,52,8.8f,false,Color.FromArgb(110,126,150));
  // Each entry is indexed [0] for the nick and [1] for the password, and combo item i matches
  // entry i; the selection handler relies on that alignment. Remember starts checked in both
  // branches.
  var saved=LoadRemember();
  for(int i=0;i<saved.Count;i++)cbSaved.Items.Add(saved[i][0]+"（已记住密码）");
  if(saved.Count==0){cbSaved.Items.Add("（还没有记住的账号）");cbSaved.Enabled=false;lRem.Text="已记住的账号：暂无，登录时勾上「记住账号密码」即可保存";cbRemember.Checked=true;}
  else{cbRemember.Checked=true;cbSaved.SelectedIndex=0;tNick.Text=saved[0][0];tPass.Text=saved[0][1];}
  cbSaved.SelectedIndexChanged+=delegate(object s2,EventArgs e2){
   // Reloads the list on each change and ignores out-of-range indexes, such as the placeholder
   // item shown when nothing is saved.
   int i=cbSaved.SelectedIndex;var l=LoadRemember();if(i<0||i>=l.Count)return;
   tNick.Text=l[i][0];tPass.Text=l[i][1];
   msg.Text="已填入账号 "+l[i][0]+"，直接点登录即可";msg.ForeColor=Color.FromArgb(140,200,240);
  };
  cbRemember.CheckedChanged+=delegate(object s3,EventArgs e3){
   msg.ForeColor=Color.FromArgb(140,200,240);
   msg.Text=cbRemember.Checked?"已开启记住账号密码":"已关闭，登录后不会再保存";
  };
  bLogin.Click+=delegate{
   try{
    string nick=tNick.Text.Trim();
    string pw=tPass.Text;
    Dbg("click nick="+nick+" passLen="+pw.Length);
    // The nick is trimmed but the password is used exactly as typed, so leading or trailing spaces
    // count.
    if(nick.Length==0||pw.Length==0){msg.Text="账号和密码都要填";return;}
    msg.ForeColor=Color.FromArgb(180,196,214);msg.Text="登录中…";
    // Both values are percent-escaped, so an & or = inside a password cannot split the
    // form-encoded query.
    string r=Api("login","nick="+Uri.EscapeDataString(nick)+"&pass="+Uri.EscapeDataString(pw));
    Dbg("respLen="+r.Length);
    // Any reply whose ok field is not exactly "true" counts as failure, and the server's msg is
    // shown as is.
    if(Js(r,"ok")!="true"){msg.ForeColor=Color.FromArgb(255,120,120);msg.Text=Js(r,"msg");return;}
    // If SaveToken, CfgPull or NotifyUnread throws, the outer catch leaves the dialog open with
    // done still false, although token is already set in memory.
    token=Js(r,"token");Dbg("tokenLen="+token.Length);
    SaveToken(token);
    CfgPull();
    NotifyUnread();
    Dbg("token saved");
    // Unchecking Remember removes this nick's saved entry instead of only skipping the save;
    // errors are swallowed so they never block the login.
    try{if(cbRemember.Checked)RememberSave(nick,pw);else RememberDrop(nick);}catch{}
    try{File.WriteAllText(Path.Combine(Path.GetDirectoryName(TokenFile()),"nick.txt"),nick);}catch(Exception ex2){Dbg("nick save err "+ex2.Message);}
    Dbg("closing");
    // done must be set before Close, because the method returns done once ShowDialog comes back.
    done=true;d.Close();
    Dbg("closed");
    // The account window opens from a one-shot 260 ms timer instead of directly, so it runs on a
    // later message-loop tick after this handler returns. The timer stops and disposes itself on
    // its first tick.
    if(!justLaunch){var tmr=new Timer();tmr.Interval=260;tmr.Tick+=delegate{tmr.Stop();tmr.Dispose();Dbg("timer open");OpenAccount();};tmr.Start();}
   }catch(Exception ex){Dbg("EX "+ex.Message);msg.Text="出错："+ex.Message;}
  };
  // done stays false on this path, so ShowLogin reports no login even if registration succeeds.
  bReg.Click+=delegate{d.Close();ShowRegister();};
  d.Controls.Add(lNick);d.Controls.Add(tNick);d.Controls.Add(lPass);d.Controls.Add(tPass);d.Controls.Add(lRem);d.Controls.Add(cbSaved);d.Controls.Add(cbRemember);d.Controls.Add(bLogin);d.Controls.Add(bReg);d.Controls.Add(msg);d.Controls.Add(lTip);
  // Enter in any field triggers the login button.
  d.AcceptButton=bLogin;
  // Focuses the login button when a remembered password was filled; otherwise it focuses the nick
  // field with its text selected.
  d.Shown+=delegate{if(tPass.Text.Length>0)bLogin.Focus();else{tNick.Focus();tNick.SelectAll();}};
  // Exceptions from showing are swallowed, and the form is disposed in every case.
  try{d.ShowDialog(form);}catch{}
  finally{try{d.Dispose();}catch{}}
  return done;
 }

 /// <summary>
 /// On success it sets and saves the token like login does, but skips NotifyUnread and the
 /// remembered-account handling, and it always opens the account window.
 /// </summary>
 static void ShowRegister(){
  var d=AcForm("注册新账号",540);
  var lN=AcLabel("账号（英文/数字，2-16 位）",22,58,250,20,9f,false,Color.FromArgb(139,152,177));
  var tN=AcInput(22,78,250,30);
  var lGn=AcLabel("游戏昵称（英文/数字/括号/下划线，2-16）",294,58,268,20,9f,false,Color.FromArgb(139,152,177));
  var tGn=AcInput(294,78,258,30);
  var lP=AcLabel("密码（6-32 位）",22,118,250,20,9f,false,Color.FromArgb(139,152,177));
  var tP=AcInput(22,138,250,30);tP.PasswordChar='*';
  var lK=AcLabel("超级密码（用于改密/销毁道具）",294,118,260,20,9f,false,Color.FromArgb(139,152,177));
  var tK=AcInput(294,138,258,30);tK.PasswordChar='*';
  var lQq=AcLabel("密保问题（2-40 字）",22,178,250,20,9f,false,Color.FromArgb(139,152,177));
  var tQq=AcInput(22,198,250,30);
  var lA=AcLabel("密保答案（2-40 字）",294,178,260,20,9f,false,Color.FromArgb(139,152,177));
  var tA=AcInput(294,198,258,30);
  var lCap=AcLabel("验证码",22,238,120,20,9f,false,Color.FromArgb(139,152,177));
  var lQ=AcLabel("加载中…",22,262,180,34,12f,true,Color.FromArgb(124,200,255));
  var tAns=AcInput(210,262,100,32);
  var bNew=new Pill(Color.FromArgb(24,32,44),Color.FromArgb(24,32,44),true,BgDark);bNew.Text="换一题";bNew.SetBounds(320,262,90,32);
  var bReload=new Pill(Color.FromArgb(24,32,44),Color.FromArgb(24,32,44),true,BgDark);bReload.Text="重载验证码";bReload.SetBounds(418,262,134,32);
  var msg=AcLabel("",22,306,530,56,9.3f,false,Color.FromArgb(255,120,120));
  var bReg=new Pill(Accent2,Accent,false,BgDark);bReg.Text="注册并登录";bReg.SetBounds(22,368,250,42);
  var lTip=AcLabel("注册即送 500 游戏币；游戏昵称将作为击杀统计与排行榜的名字。",22,418,530,44,8.8f,false,Color.FromArgb(110,126,150));
  // Holds the id of the captcha currently shown; loadCap replaces it and clears the typed answer,
  // so an old answer is never paired with a new question.
  string capId="";
  Action loadCap=delegate{
   string r=Api("captcha","");var o=Obj(r);capId=Jsn.S(o,"id");lQ.Text=Jsn.S(o,"q");tAns.Text="";
   // An empty id marks a failed load; a submit in that state sends an empty cap_id.
   if(capId.Length==0)lQ.Text="验证码加载失败";
  };
  bNew.Click+=delegate{loadCap();};
  bReload.Click+=delegate{loadCap();};
  bReg.Click+=delegate{
   string nick=tN.Text.Trim(), gn=tGn.Text.Trim(), pw=tP.Text;
   // Only these four fields are required here; the security question and answer are sent trimmed
   // and are not length-checked in this handler.
   if(nick.Length==0||gn.Length==0||pw.Length==0||tK.Text.Trim().Length==0){msg.Text="账号、游戏昵称、密码、超级密码都要填";return;}
   // ValidGameName supplies the error text through its out parameter when it rejects the name.
   string ge="";if(!ValidGameName(gn,out ge)){msg.ForeColor=Color.FromArgb(255,120,120);msg.Text=ge;return;}
   if(tAns.Text.Trim().Length==0){msg.Text="请填验证码答案";return;}
   msg.ForeColor=Color.FromArgb(180,196,214);msg.Text="提交中…";
   string q="nick="+Uri.EscapeDataString(nick)+"&game="+Uri.EscapeDataString(gn)+"&pass="+Uri.EscapeDataString(pw)+"&skey="+Uri.EscapeDataString(tK.Text.Trim())+"&sec_q="+Uri.EscapeDataString(tQq.Text.Trim())+"&sec_a="+Uri.EscapeDataString(tA.Text.Trim())+"&cap_id="+Uri.EscapeDataString(capId)+"&cap_a="+Uri.EscapeDataString(tAns.Text.Trim());
   string r=Api("register",q);var o=Obj(r);
   if(Jsn.S(o,"ok")!="true"){msg.ForeColor=Color.FromArgb(255,120,120);msg.Text=Jsn.S(o,"msg");return;}
   token=Jsn.S(o,"token");
   SaveToken(token);
   CfgPull();
   try{File.WriteAllText(Path.Combine(Path.GetDirectoryName(TokenFile()),"nick.txt"),nick);}catch{}
   d.Close();
   // Deferred open, as after login, so OpenAccount runs after this handler returns.
   var tmr=new Timer();tmr.Interval=260;tmr.Tick+=delegate{tmr.Stop();tmr.Dispose();OpenAccount();};tmr.Start();
  };
  d.Controls.Add(lN);d.Controls.Add(tN);d.Controls.Add(lGn);d.Controls.Add(tGn);d.Controls.Add(lP);d.Controls.Add(tP);d.Controls.Add(lK);d.Controls.Add(tK);d.Controls.Add(lQq);d.Controls.Add(tQq);d.Controls.Add(lA);d.Controls.Add(tA);d.Controls.Add(lCap);d.Controls.Add(lQ);d.Controls.Add(tAns);d.Controls.Add(bNew);d.Controls.Add(bReload);d.Controls.Add(bReg);d.Controls.Add(msg);d.Controls.Add(lTip);
  // The first captcha is fetched before the dialog is shown, so the question is ready when it
  // appears.
  loadCap();
  try{d.ShowDialog(form);}catch{}
  finally{try{d.Dispose();}catch{}}
 }
 /// <summary>
 /// An empty category matches everything, and "gun" matches kind ak or m4. Any other category must
 /// equal kind exactly, so kind "ak" passes "" and "gun" but not "armor".
 /// </summary>
 static bool InCat(Dictionary<string,object> it,string cat){
  if(cat.Length==0)return true;
  string k=Jsn.S(it,"kind");
  if(cat=="gun")return k=="ak"||k=="m4";
  return k==cat;
 }
 /// <summary>
 /// Rebuilds the row from scratch on each call; disposing a control removes it from its parent, so
 /// the loop drains Controls. Buttons are 42 px wide with a 2 px gap, so the nine span 9*44-2 = 394
 /// px.
 /// </summary>
 static void BuildCatBar(Panel row,string cur,Action<string> pick){
  while(row.Controls.Count>0)row.Controls[0].Dispose();
  string[] ks=new string[]{"","armor","hp","speed","jump","tag","gun","rename","deco"};
  string[] lb=new string[]{"全部","护甲","生命","速度","跳跃","称号","枪械","改名","装饰"};
  int bw=42,gap=2,x=0;
  for(int i=0;i<lb.Length;i++){
   string key=ks[i];bool on=cur==key;
   var b=new Pill(on?Color.FromArgb(0,132,168):Color.FromArgb(20,28,38),on?Color.FromArgb(0,178,210):Color.FromArgb(20,28,38),!on,Color.FromArgb(9,14,21));
   b.Text=lb[i];b.Font=new Font("Microsoft YaHei",8.2f,FontStyle.Bold);b.Radius=8;b.SetBounds(x,0,bw,20);
   // key is a per-iteration local, so each delegate captures its own category.
   b.Click+=delegate{pick(key);};row.Controls.Add(b);x+=bw+gap;
  }
 }
 /// <summary>
 /// Returns null when cancelled; otherwise it returns "1|" or "0|" followed by a message.
 /// </summary>
 static string GiftItem(Form parent,int uid,string nick){
  var d=AcForm("赠送道具  ·  #"+uid+"  "+nick,356);
  MakeDraggable(d);
  string res=null;
  var l1=AcLabel("选择道具",22,52,200,16,8.4f,false,Color.FromArgb(124,143,167));
  var cb=new ComboBox();cb.SetBounds(22,74,530,26);
  cb.DropDownStyle=ComboBoxStyle.DropDownList;cb.BackColor=Color.FromArgb(16,24,34);cb.ForeColor=Color.FromArgb(206,224,244);cb.Font=new Font("Microsoft YaHei",9f);
  // codes parallels the combo items, so SelectedIndex maps straight to a code; entries without a
  // code are left out of both lists. A fetch failure leaves both empty.
  var codes=new List<string>();
  try{
   string r=Api("items","");var o=Obj(r);
   var arr=Jsn.A(o!=null&&o.ContainsKey("items")?o["items"]:null);
   if(arr!=null)foreach(var x in arr){var it=Jsn.D(x);if(it==null)continue;string c=Jsn.S(it,"code");if(c.Length==0)continue;codes.Add(c);cb.Items.Add(c+"    "+Jsn.S(it,"name"));}
  }catch{}
  if(cb.Items.Count>0)cb.SelectedIndex=0;
  var l2=AcLabel("时长（点一下选中）",22,116,200,16,8.4f,false,Color.FromArgb(124,143,167));
  var durCode=new string[]{"d7","d30","perm"};
  var durNm=new string[]{"7 天","30 天","永久"};
  // durSel is a one-element array so the click delegates can write the selection; index 0, seven
  // days, starts selected.
  var durP=new Pill[3];int[] durSel=new int[]{0};
  for(int i=0;i<3;i++){
   durP[i]=new Pill(i==0?Accent2:Color.FromArgb(24,32,44),i==0?Accent:Color.FromArgb(38,52,70),i!=0,BgDark);
   durP[i].Text=durNm[i];durP[i].Font=new Font("Microsoft YaHei",9f,FontStyle.Bold);durP[i].ForeColor=i==0?BgDark:Color.FromArgb(206,224,244);durP[i].SetBounds(22+i*100,136,92,34);
   // Restyles all three pills so only the clicked one is filled, then invalidates each one to
   // repaint.
   int ii=i;durP[i].Click+=delegate{durSel[0]=ii;for(int k=0;k<3;k++){durP[k].C1=k==ii?Accent2:Color.FromArgb(24,32,44);durP[k].C2=k==ii?Accent:Color.FromArgb(38,52,70);durP[k].Ghost=(k!=ii);durP[k].ForeColor=k==ii?BgDark:Color.FromArgb(206,224,244);durP[k].Invalidate();}};
   d.Controls.Add(durP[i]);
  }
  var l3=AcLabel("数量",330,116,80,16,8.4f,false,Color.FromArgb(124,143,167));
  var tcnt=AcInput(330,138,90,26);tcnt.Text="1";
  var l4=AcLabel("赠送后玩家在「我的仓库」里就能看到，点使用即生效；时长从今天开始算。",22,182,530,42,8.6f,false,Color.FromArgb(126,146,172));
  var bOK=new Pill(Accent2,Accent,false,BgDark);bOK.Text="确定赠送";bOK.SetBounds(22,268,180,40);
  var bNo=new Pill(Color.FromArgb(24,32,44),Color.FromArgb(24,32,44),true,BgDark);bNo.Text="取消";bNo.SetBounds(350,268,128,40);
  bOK.Click+=delegate{
   // With no items, returns a failure string without calling the API.
   if(codes.Count==0||cb.SelectedIndex<0){res="0|没有可选的道具";d.Close();return;}
   string code=codes[cb.SelectedIndex];string dur=durCode[durSel[0]];
   // Clamped to 1..50: "abc" parses to 0 and becomes 1, and "80" becomes 50.
   int cnt=1;int.TryParse(tcnt.Text.Trim(),out cnt);if(cnt<1)cnt=1;if(cnt>50)cnt=50;
   string r=Api("admin_additem","id="+uid+"&code="+Uri.EscapeDataString(code)+"&dur="+dur+"&cnt="+cnt);
   // A missing msg is replaced by a default chosen from the outcome.
   var o=Obj(r);bool ok=Jsn.S(o,"ok")=="true";string m2=Jsn.S(o,"msg");if(m2.Length==0)m2=ok?"已赠送":"赠送失败";
   res=(ok?"1|":"0|")+m2;d.Close();
  };
  bNo.Click+=delegate{res=null;d.Close();};
  d.Controls.Add(l1);d.Controls.Add(cb);d.Controls.Add(l2);d.Controls.Add(l3);d.Controls.Add(tcnt);d.Controls.Add(l4);d.Controls.Add(bOK);d.Controls.Add(bNo);
  try{d.ShowDialog(parent);}catch{}
  finally{try{d.Dispose();}catch{}}
  // Closing through the title bar also leaves res null.
  return res;
 }
}
