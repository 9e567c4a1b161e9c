/*
 * Hosts the app in a borderless, DPI-scaled window that shows a painted splash while WebView2
 * starts, and in local mode first waits for the backend. StartAsync wires WebView2 events into one
 * login flow. DoLogin posts credentials natively on a worker thread and installs the returned
 * cookie. If that fails, the page signs itself in through a script run after navigation. The
 * pending* fields, fallbackPass, serverLoginShown and allowWebLogin are the shared state that the
 * navigation and message handlers read to decide where to go next. WndProc and OnHandleCreated
 * rebuild resizing, dragging and dark framing for the borderless frame, and window bounds persist
 * to a small text file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// 应用窗口：无边框、统一深色标题栏和边框。
internal class MainForm : Form {
  /// <summary>
  /// Desktop Window Manager entry points, used only in OnHandleCreated; any failure there is
  /// swallowed.
  /// </summary>
  [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);
  [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);
  struct MARGINS { public int L, R, T, B; }

  /// <summary>
  /// Shared palette; internal so other classes in this assembly can paint with the same colours.
  /// </summary>
  internal static readonly Color Bar = Color.FromArgb(22, 23, 27);
  internal static readonly Color Ink = Color.FromArgb(238, 239, 242);
  internal static readonly Color Mute = Color.FromArgb(154, 157, 165);
  internal static readonly Color Orange = Color.FromArgb(255, 110, 10);
  const int TitleH = 46;
  const int Edge = 6;            // 可调大小的边缘宽度
  /// <summary>
  /// DPI scale factor relative to 96, e.g. 144 DPI gives 1.5; every pixel size goes through Px.
  /// </summary>
  readonly float S;
  readonly TitleBar title;
  readonly Panel splash;
  WebView2 web;
  /// <summary>
  /// status is the text PaintSplash draws under the logo; change it only through SetStatus so the
  /// splash repaints.
  /// </summary>
  string startUrl, status = "正在启动纵途 ERP…";
  internal readonly bool popup;   // 弹出窗口不记忆尺寸
  /// <summary>
  /// pendingUser being non-null marks a login in progress; pendingPass being non-null means the
  /// next successful navigation under BaseUrl runs a script login and then clears it.
  /// </summary>
  string pendingCompany, pendingUser, pendingPass;
  string fallbackPass;            // 只在进程内存里，进到 ERP 后清掉
  /// <summary>
  /// serverLoginShown is set by ShowLogin so NavigationCompleted can fall back to the built-in
  /// page; allowWebLogin lets exactly one navigation to /login pass the interception.
  /// </summary>
  bool serverLoginShown, allowWebLogin;
  /// <summary>
  /// Company, user and error of the last login card, reused to build the fallback LoginPage.
  /// </summary>
  string[] lastLogin = new string[] { "", "", "" };
  internal MainForm(string url, bool popupWindow = false) {
    startUrl = url; popup = popupWindow;
    // S must be set before MinimumSize and LoadBounds, which both call Px.
    using (Graphics g = CreateGraphics()) S = g.DpiX / 96f;     // 所有尺寸按 DPI 缩放
    Text = "纵途 ERP";
    try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
    BackColor = Bar;
    FormBorderStyle = FormBorderStyle.Sizable;
    StartPosition = FormStartPosition.Manual;
    MinimumSize = new Size(Px(760), Px(520));
    DoubleBuffered = true;
    // Runs after popup is assigned, because popups skip the saved-bounds file.
    LoadBounds();

    title = new TitleBar(this) { Dock = DockStyle.Top, Height = Px(TitleH) };
    // 加载画面：WebView2 要先起来，创建前的几秒钟不能让人看着像没点开
    splash = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(19, 20, 23) };
    splash.Paint += PaintSplash;
    Controls.Add(splash); Controls.Add(title);
    // A one-pixel padding lets the dark BackColor show as a border around the content when not
    // maximized.
    Padding = new Padding(Px(1), 0, Px(1), Px(1));
    // Starting on Shown lets the splash paint before the backend wait and WebView2 creation begin.
    Shown += async delegate { await StartAsync(); };
    FormClosing += delegate { SaveBounds(); };
    Resize += delegate {
      Padding = WindowState == FormWindowState.Maximized ? new Padding(0) : new Padding(Px(1), 0, Px(1), Px(1));
      title.Invalidate();
    };
  }
  /// <summary>
  /// Rounds to the nearest pixel, e.g. S = 1.25 makes Px(46) = 57.5, rounded to 58.
  /// </summary>
  int Px(float v) { return (int)Math.Round(v * S); }

  void PaintSplash(object sender, PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    Rectangle r = splash.ClientRectangle;
    // Centres a 52-pixel logo slightly above the middle and the status text 30 pixels below that
    // point, all scaled.
    float cx = r.Width / 2f, cy = r.Height / 2f - Px(20);
    TitleBar.Logo(g, cx - Px(26), cy - Px(40), Px(52));
    using (Font f = new Font("Microsoft YaHei UI", 15 * S, GraphicsUnit.Pixel))
    using (SolidBrush b = new SolidBrush(Mute))
    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
      g.DrawString(status, f, b, new RectangleF(0, cy + Px(30), r.Width, Px(60)), sf);
  }
  void SetStatus(string s) { status = s; splash.Invalidate(); }

  // 本机模式先复用已经在跑的服务；没在跑就启动它，最多等 90 秒
  async Task StartAsync() {
    if (!popup && !Program.Remote) {
      bool ran = await Task.Run(() => Program.Running());
      if (!ran) {
        Program.StartBackend();
        bool up = false; int w = 0;
        // One probe per second after a one-second delay, at most 90 probes, so the wait is about
        // 90 seconds plus probe time.
        while (w < 90 && !up) { await Task.Delay(1000); up = await Task.Run(() => Program.Running()); w++; }
        if (!up) { SetStatus("ERP 没能启动。请重启电脑后再试，或联系 Morgan（记录在安装目录 data\\logs）"); return; }
      }
    }
    try {
      // A fixed per-user data folder under LocalApplicationData, so cookies and cache are shared
      // by every window of the app.
      string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeVex", "WebView2");
      CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
        null, data, new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection"));
      web = new WebView2 { Dock = DockStyle.Fill };
      web.DefaultBackgroundColor = Color.FromArgb(246, 243, 238);   // 暖白
      Controls.Add(web); web.BringToFront();
      // web.CoreWebView2 stays null until this completes, so everything below depends on it.
      await web.EnsureCoreWebView2Async(env);
      CoreWebView2 cw = web.CoreWebView2;
      cw.Settings.AreDevToolsEnabled = false;
      cw.Settings.IsStatusBarEnabled = false;
      cw.Settings.IsZoomControlEnabled = true;          // ctrl+滚轮当网页缩放
      cw.Settings.AreDefaultContextMenusEnabled = true; // 输入框里的右键菜单保留：剪切/粘贴靠它
      cw.Settings.IsPasswordAutosaveEnabled = false;
      // Every new-window request is handled here: unparsable or non-local targets open externally,
      // and local ones become a popup MainForm that skips backend startup and bounds saving.
      cw.NewWindowRequested += (s, e) => {            // 外部链接走系统浏览器，本机页面开成应用小窗口
        Uri u; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || !Program.IsLocal(u)) { e.Handled = true; Program.OpenExternal(e.Uri); return; }
        e.Handled = true; new MainForm(e.Uri, true).Show();
      };
      cw.NavigationStarting += (s, e) => {            // 兜底：任何非本机导航都不可能在本窗口里发生
        Uri u; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && !Program.IsLocal(u)) { e.Cancel = true; Program.OpenExternal(e.Uri); return; }
        // 网页自己跳到 /login 时拦下来：内存里还有密码就直接补登，否则回到独立登录页
        if (u != null && Program.Remote && !allowWebLogin && pendingPass == null) {
          // Intercepted only in remote mode, when no one-shot permission or script login is
          // pending, and the path is /login under BaseUrl; e.g. ".../login/" also matches after
          // TrimEnd.
          if (u.AbsolutePath.TrimEnd('/') == "/login"
              && !String.IsNullOrEmpty(Program.ServerUrl) && e.Uri.StartsWith(Program.BaseUrl(), StringComparison.OrdinalIgnoreCase)) {
            e.Cancel = true;
            // The cached password is taken and cleared before use, so a second redirect to /login
            // shows the login card instead of looping.
            if (fallbackPass != null) { string fp = fallbackPass; fallbackPass = null; WebLogin(cw, fp); }
            else ShowLogin(cw, pendingCompany ?? "", "", "");
            return;
          }
        }
        // Any navigation that gets this far uses up the one-shot permission set by the connect
        // message.
        allowWebLogin = false;
      };
      // Shows the error on the splash and reloads; a failing Reload is ignored.
      cw.ProcessFailed += (s, e) => { this.SetStatus("页面出错了，正在重新打开…"); try { cw.Reload(); } catch { } };
      // Order matters: clear the cached password, then try the login-card fallback, then the
      // script login, then error handling.
      cw.NavigationCompleted += (s, e) => {
        // 成功进到 ERP（不是登录页）后清掉内存里的密码
        if (e.IsSuccess && fallbackPass != null && cw.Source.StartsWith(Program.BaseUrl(), StringComparison.OrdinalIgnoreCase)
            && !cw.Source.Contains("/login")) fallbackPass = null;
        // 登录页（/start/）打不开时退回内置的登录页
        if (serverLoginShown) { serverLoginShown = false;
          // OperationCanceled means another navigation replaced this one, so it does not trigger
          // the fallback page.
          if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { cw.NavigateToString(LoginPage(lastLogin[0], lastLogin[1], lastLogin[2])); return; } }
        if (e.IsSuccess && pendingPass != null && cw.Source.StartsWith(Program.BaseUrl(), StringComparison.OrdinalIgnoreCase)) {
          // Credentials go in through JsStr; the script reports back "loginresult:status:error",
          // with status 0 when fetch itself fails.
          string js = "fetch('/api/auth/login',{method:'POST',headers:{'content-type':'application/json'},"
            + "body:JSON.stringify({username:" + JsStr(pendingUser) + ",password:" + JsStr(pendingPass) + ",remember:true})})"
            + ".then(function(r){return r.json().catch(function(){return {};}).then(function(j){chrome.webview.postMessage('loginresult:'+r.status+':'+(j.error||''));});})"
            + ".catch(function(e){chrome.webview.postMessage('loginresult:0:'+e.message);});";
          // Cleared before the script runs so a later navigation cannot post the password again.
          pendingPass = null; cw.ExecuteScriptAsync(js); return;
        }
        // Local mode never shows the offline page; only remote failures continue.
        if (e.IsSuccess || !Program.Remote) return;
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;   // 导航被顶掉≠挂了
        // 登录阶段：网络断了就留在登录卡片上报错，别画掉它
        if (pendingUser != null) { pendingPass = null; HideWebForLogin(false); ShowLogin(cw, pendingCompany, pendingUser, "连不上公司的服务器，检查一下网络再试"); return; }
        // Shows the configured server, or the start site when none is saved yet.
        cw.NavigateToString(OfflinePage(String.IsNullOrEmpty(Program.ServerUrl) ? Program.StartSite : Program.ServerUrl,
                                        e.WebErrorStatus.ToString()));
      };
      // Handles string messages from pages as "verb" or "verb:payload"; anything unrecognised is
      // ignored.
      cw.WebMessageReceived += (s, e) => {
        // Non-string messages leave m empty, so no branch matches.
        string m = ""; try { m = e.TryGetWebMessageAsString(); } catch { }
        if (m.StartsWith("connect:")) {
          // allowWebLogin is set so the following navigation to /login is not intercepted by
          // NavigationStarting.
          string u = Program.NormalizeServer(m.Substring(8));
          if (u != null) { Program.Mode = "own"; Program.SaveServer(u); title.Invalidate(); allowWebLogin = true; cw.Navigate(Program.BaseUrl() + "login"); }
        } else if (m.StartsWith("login:")) {
          // 只反填公司名和账号，不反填密码
          string[] p = m.Substring(6).Split(new[] { ':' }, 2);
          // Splits at the first colon only, so "login:acme:bob:x" gives company "acme" and user
          // "bob:x".
          ShowLogin(cw, p[0], p.Length > 1 ? p[1] : "", "");
        } else if (m == "create") {
          cw.Navigate(Program.StartSite);
        } else if (m == "useaddr") {
          if (AskServer(false)) cw.Navigate(Program.BaseUrl());
        } else if (m.StartsWith("dologin:")) {
          // 至少三行：公司、账号、密码；第四行是否记住登录，第五行可选服务器地址
          string[] p = m.Substring(8).Split('\n');
          // Malformed messages with fewer than three lines are dropped silently.
          if (p.Length < 3) return;
          string who = Uri.UnescapeDataString(p[0]).Trim();
          string user = Uri.UnescapeDataString(p[1]).Trim();
          string pass = Uri.UnescapeDataString(p[2]);
          // Only an explicit "0" turns off remember-me; the built-in LoginPage sends three lines,
          // so it keeps it on and passes no server.
          bool keep = p.Length < 4 || p[3] != "0";
          string server = p.Length > 4 ? Uri.UnescapeDataString(p[4]).Trim().TrimEnd('/') : "";
          // 服务器地址只接受 https
          DoLogin(cw, who, user, pass, keep, server.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? server : "");
        }
        else if (m.StartsWith("loginresult:")) {
          // 网页里登录请求的结果
          string[] p = m.Substring(12).Split(new[] { ':' }, 2);
          HideWebForLogin(false);
          // Success saves the server, ends the pending login and opens the app root. Otherwise the
          // error text from the page wins, then "0" as a network failure, then the raw HTTP
          // status.
          if (p[0] == "200") { Program.SaveServer(Program.ServerUrl); pendingUser = null; title.Invalidate(); cw.Navigate(Program.BaseUrl()); }
          else ShowLogin(cw, pendingCompany, pendingUser,
            p.Length > 1 && p[1].Length > 0 ? p[1] : (p[0] == "0" ? "连不上公司的服务器" : "登录没成功（HTTP " + p[0] + "）"));
        }
        // 离线页上的按钮
        else if (m == "retry") {
          // 没地址就回引导页
          if (String.IsNullOrEmpty(Program.ServerUrl)) cw.Navigate(Program.StartSite);
          else cw.Navigate(Program.BaseUrl());
        }
        else if (m == "change" && AskServer(false)) cw.Navigate(Program.BaseUrl());
      };
      // With no start URL the window opens on the login card; otherwise it goes straight to the
      // URL.
      if (String.IsNullOrEmpty(startUrl)) ShowLogin(cw, "", "", "");
      else cw.Navigate(startUrl);
      splash.Visible = false;                           // 内容出来后收起加载画面
    } catch (WebView2RuntimeNotFoundException) {
      // Without the WebView2 runtime the URL opens in the system browser and this window closes.
      Program.OpenExternal(startUrl); Close();
    } catch (Exception ex) { SetStatus("窗口加载失败：" + ex.Message + "\r\n已改用浏览器打开"); Program.OpenExternal(startUrl); }
  }

  // 异步：请求在工作线程里发，主线程不被一台没响应的服务器冻住
  async void DoLogin(CoreWebView2 cw, string company, string user, string pass, bool keep = true, string serverUrl = "") {
    if (company.Length == 0 || user.Length == 0 || pass.Length == 0) { ShowLogin(cw, company, user, "公司名称、账号、密码都要填"); return; }
    string err = "";
    if (String.IsNullOrEmpty(serverUrl))
      serverUrl = Program.IsCompanyName(company) ? await Task.Run(() => Program.ResolveCompany(company, out err))
                                                  : Program.NormalizeServer(company);
    if (serverUrl == null) { ShowLogin(cw, company, user, err.Length > 0 ? err : "公司名称或服务器地址不对"); return; }
    pendingCompany = company; pendingUser = user;
    // Set before NativeLogin and AddLoginCookie, which reads its host for the cookie domain.
    Program.ServerUrl = serverUrl.TrimEnd('/');
    string why = null, cookie = null;
    int st = await Task.Run(() => NativeLogin(Program.ServerUrl, user, pass, keep, out cookie, out why));
    if (st == 200 && cookie != null && AddLoginCookie(cw, cookie)) {
      // Cookie 装进 WebView2 后直接进 ERP；密码在内存里留一份，网页若又跳回登录页时补登
      fallbackPass = pass;
      Program.SaveServer(Program.ServerUrl); pendingUser = null; title.Invalidate(); cw.Navigate(Program.BaseUrl());
    } else if (st == 200) {
      // The credentials were accepted but the cookie could not be installed, so the page signs
      // itself in instead.
      WebLogin(cw, pass);
    } else ShowLogin(cw, pendingCompany, pendingUser,
      !String.IsNullOrEmpty(why) ? why : (st == 0 ? "连不上公司的服务器，检查一下网络再试" : "登录没成功（HTTP " + st + "）"));
  }
  /// <summary>
  /// pendingPass both queues the script login in NavigationCompleted and disables the /login
  /// interception in NavigationStarting for this navigation.
  /// </summary>
  void WebLogin(CoreWebView2 cw, string pass) {
    pendingPass = pass;                              // Cookie 装不进去时改由网页自己登录
    HideWebForLogin(true);
    cw.Navigate(Program.BaseUrl() + "login");
  }
  // 真正发请求的部分单独拿出来，让 DoLogin 能放进工作线程
  static int NativeLogin(string baseUrl, string user, string pass, bool keep, out string cookie, out string why) {
    cookie = null; why = null;
    try {
      HttpWebRequest q = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/auth/login");
      // Redirects are not followed, so the caller sees the login endpoint's own status and
      // Set-Cookie; 12-second timeout.
      q.Method = "POST"; q.ContentType = "application/json"; q.Timeout = 12000; q.AllowAutoRedirect = false;
      // JsStr output is also a valid JSON string literal, so it builds the body directly.
      byte[] b = Encoding.UTF8.GetBytes("{\"username\":" + JsStr(user) + ",\"password\":" + JsStr(pass) + ",\"remember\":" + (keep ? "true" : "false") + "}");
      using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
      using (HttpWebResponse r = (HttpWebResponse)q.GetResponse()) { cookie = r.Headers["Set-Cookie"]; return (int)r.StatusCode; }
    } catch (WebException e) {
      // Error statuses arrive as WebException with a Response; without one it is a transport
      // failure, reported as 0.
      HttpWebResponse r = e.Response as HttpWebResponse;
      if (r == null) { why = "连不上公司的服务器：" + e.Message; return 0; }
      using (r) using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) {
        // Pulls the "error" string out of a JSON body, including escaped characters; e.g.
        // {"error":"bad \"pw\""} becomes bad "pw" after Regex.Unescape.
        Match mm = Regex.Match(rd.ReadToEnd(), "\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (mm.Success) why = Regex.Unescape(mm.Groups[1].Value);
        return (int)r.StatusCode;
      }
    } catch (Exception e) { why = "登录请求出错：" + e.Message; return 0; }
  }
  // 把 Set-Cookie 装进这台机器的 WebView2，它才能带到之后的每一次导航
  // SameSite 一律设成 Lax
  bool AddLoginCookie(CoreWebView2 cw, string setCookie) {
    try {
      string[] attrs = setCookie.Split(';');
      int eq = attrs[0].IndexOf('=');
      // Rejects a missing '=' and an empty name (eq 0).
      if (eq <= 0) return false;
      string host = new Uri(Program.ServerUrl).Host;
      CoreWebView2Cookie ck = cw.CookieManager.CreateCookie(attrs[0].Substring(0, eq).Trim(),
        attrs[0].Substring(eq + 1).Trim(), host, "/");
      foreach (string at in attrs) {
        string a = at.Trim();
        if (a.Equals("HttpOnly", StringComparison.OrdinalIgnoreCase)) ck.IsHttpOnly = true;
        else if (a.Equals("Secure", StringComparison.OrdinalIgnoreCase)) ck.IsSecure = true;
        else if (a.StartsWith("Max-Age=", StringComparison.OrdinalIgnoreCase)) { long ma; if (long.TryParse(a.Substring(8), out ma)) ck.Expires = DateTime.Now.AddSeconds(ma); }
      }
      ck.SameSite = CoreWebView2CookieSameSiteKind.Lax;
      cw.CookieManager.AddOrUpdateCookie(ck);
      return true;
    } catch { return false; }
  }
  // 登录进行中藏起网页，只留加载画面
  void HideWebForLogin(bool hide) {
    if (hide) {
      SetStatus("正在登录…");
      splash.Visible = true; splash.BringToFront();
      if (web != null) web.Visible = false;
      // 过了 15 秒还不跳（网不通最容易卡在这里）就放出来让人看得见、能改
      Timer t = new Timer { Interval = 15000 };
      // The timer disposes itself on its first tick. If login already re-showed the page, the
      // Visible check makes the tick a no-op; otherwise the queued script login is dropped and the
      // card returns with a timeout error.
      t.Tick += delegate {
        t.Stop(); t.Dispose();
        if (web != null && !web.Visible && web.CoreWebView2 != null) { pendingPass = null; HideWebForLogin(false); ShowLogin(web.CoreWebView2, pendingCompany, pendingUser, "登录超时：连不上公司的服务器，请检查网络后重试"); }
      };
      t.Start();
    } else { if (web != null) web.Visible = true; splash.Visible = false; }
  }
  static string JsStr(string s) {
    StringBuilder b = new StringBuilder("\"");
    foreach (char c in s ?? "") {
      if (c == '"' || c == '\\') b.Append('\\').Append(c);
      else if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029') b.Append("\\u" + ((int)c).ToString("x4"));
      else b.Append(c);
    }
    return b.Append('"').ToString();
  }
  // 登录卡片在起始站点的 /start/ 页面里；公司名、账号、错误信息放在 # 后面，不发给服务器
  void ShowLogin(CoreWebView2 cw, string company, string user, string err) {
    lastLogin = new string[] { company ?? "", user ?? "", err ?? "" };
    // Keeps scheme, host and port and drops any path from StartSite.
    string shell = new Uri(Program.StartSite).GetLeftPart(UriPartial.Authority);
    serverLoginShown = true;
    cw.Navigate(shell + "/start/?app=1&login=1#c=" + Uri.EscapeDataString(lastLogin[0]) + "&u=" + Uri.EscapeDataString(lastLogin[1]) + "&e=" + Uri.EscapeDataString(lastLogin[2]));
  }
  /// <summary>
  /// Built-in login card used when /start/ fails to load. Values are HTML-encoded into attributes,
  /// "create" is offered only in hosted mode, and the three fields are URL-encoded so newlines
  /// inside them cannot split the dologin message.
  /// </summary>
  static string LoginPage(string company, string user, string err) {
    Func<string, string> E = System.Net.WebUtility.HtmlEncode;
    bool hosted = Program.Mode == "hosted";
    return
      "<!doctype html><html><head><meta charset='utf-8'>"
      + "<style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:radial-gradient(1200px 600px at 30% 70%,rgba(255,110,10,.16),transparent 60%),#131417;color:#eef0f3;font:15px 'Microsoft YaHei UI',sans-serif}"
      + ".c{width:380px;background:rgba(26,27,31,.92);border:1px solid #30323a;border-radius:18px;padding:30px 32px 24px;box-shadow:0 30px 80px rgba(0,0,0,.45)}"
      + ".bar{width:32px;height:4px;background:#ff6e0a;border-radius:2px;margin-bottom:12px}"
      + "h1{font-size:24px;margin:0 0 6px}p.s{color:#a3a7b0;margin:0 0 20px;font-size:14px}"
      + "label{display:block;font-size:13px;font-weight:700;margin:14px 0 6px}"
      + "input{box-sizing:border-box;width:100%;height:44px;border-radius:9px;border:1px solid #44464e;background:#16171b;color:#fff;font:inherit;padding:0 14px;outline:none}"
      + "input:focus{border-color:#ff6e0a;box-shadow:0 0 0 4px rgba(255,110,10,.16)}"
      + "button{width:100%;height:46px;margin-top:22px;border:0;border-radius:9px;font:inherit;font-weight:700;font-size:15.5px;color:#fff;background:linear-gradient(180deg,#ff8f2e,#ff6e0a);cursor:pointer}button:disabled{opacity:.6}"
      + ".e{color:#ff6b5e;font-size:13.5px;margin-top:12px}"
      + ".l{margin-top:16px;font-size:13px;color:#8c9099;text-align:center}.l a{color:#ff9a45;cursor:pointer;text-decoration:none;margin:0 6px}</style></head><body>"
      + "<form class='c' id='f'><div class='bar'></div><h1>登录纵途 ERP</h1><p class='s'>填公司名称、你的账号和密码</p>"
      + "<label>公司名称</label><input id='co' autocomplete='off' spellcheck='false' placeholder='比如 zhangsan' value='" + E(company ?? "") + "'>"
      + "<label>账号</label><input id='us' autocomplete='off' value='" + E(user ?? "") + "'>"
      + "<label>密码</label><input id='pw' type='password'>"
      + (String.IsNullOrEmpty(err) ? "" : "<div class='e'>⚠ " + E(err) + "</div>")
      + "<button id='b' type='submit'>登录</button>"
      + "<div class='l'>" + (hosted ? "还没有公司？<a onclick=\"chrome.webview.postMessage('create')\">创建公司</a>" : "")
      + "<a onclick=\"chrome.webview.postMessage('useaddr')\">用服务器地址连接</a></div>"
      + "</form><script>"
      + "var f=document.getElementById('f');var co=document.getElementById('co'),us=document.getElementById('us'),pw=document.getElementById('pw');"
      + "(co.value?(us.value?pw:us):co).focus();"
      + "f.onsubmit=function(e){e.preventDefault();var b=document.getElementById('b');b.disabled=true;b.textContent='正在登录…';"
      + "chrome.webview.postMessage('dologin:'+encodeURIComponent(co.value)+'\\n'+encodeURIComponent(us.value)+'\\n'+encodeURIComponent(pw.value));};"
      + "</script></body></html>";
  }

  // 让用户手动填服务器地址；取消就什么都不改
  public bool AskServer(bool first) {
    using (ServerDialog d = new ServerDialog(Program.ServerUrl, first)) {
      if (d.ShowDialog(this) != DialogResult.OK) return false;
      Program.SaveServer(d.Url);
      return true;
    }
  }
  public void ChangeServer() {
    // Opens the new server only when the WebView2 core exists; saving still happens before that
    // check.
    if (!Program.Remote || popup) return;                             // 本机模式和弹出窗口不换服务器
    if (AskServer(false) && web != null && web.CoreWebView2 != null) web.CoreWebView2.Navigate(Program.BaseUrl());
  }

  // 连不上服务器不能让人看到一张空白页面
  static string OfflinePage(string url, string why) {
    string u = System.Net.WebUtility.HtmlEncode(url ?? "");
    return "<!doctype html><html><head><meta charset='utf-8'><style>"
      + "body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#16171b;color:#eef0f3;font:15px 'Microsoft YaHei UI',sans-serif}"
      + ".b{max-width:460px;text-align:center}h1{font-size:22px;margin:0 0 12px}p{color:#a3a7b0;line-height:1.7;margin:6px 0}code{background:#2a2c32;padding:2px 8px;border-radius:4px;color:#fff}"
      + "button{font:inherit;font-weight:700;border-radius:8px;padding:9px 22px;margin:18px 6px 0;cursor:pointer}.p{background:#ff6e0a;border:1px solid #ff6e0a;color:#fff}.o{background:transparent;border:1px solid #5a5d66;color:#eef0f3}"
      + "</style></head><body><div class='b'><h1>连不上服务器</h1>"
      + "<p>正在连接 <code>" + u + "</code></p>"
      + "<p>请检查网络；如果服务器刚装好或刚重启，等一两分钟再试。网址填错了可以点「更换服务器地址」。</p>"
      + "<p style='font-size:12px;color:#6f737c'>原因：" + System.Net.WebUtility.HtmlEncode(why) + "</p>"
      + "<button class='p' onclick=\"chrome.webview.postMessage('retry')\">重试</button>"
      + "<button class='o' onclick=\"chrome.webview.postMessage('change')\">更换服务器地址</button>"
      + "</div></body></html>";
  }

  // 窗口大小记忆：%LocalAppData% 下的纯文本，位置和尺寸四个数字+是不是最大化
  static string BoundsFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeVex", "window.txt"); } }
  void LoadBounds() {
    Rectangle wa = Screen.PrimaryScreen.WorkingArea;     // 首开放工作区的大头，不是小窗口扁成一条
    // E.g. a 1920×1040 work area at 0,0 gives x 160, y 74, width 1600, height 891.
    Rectangle big = new Rectangle(wa.X + wa.Width / 12, wa.Y + wa.Height / 14, wa.Width * 5 / 6, wa.Height * 6 / 7);
    Bounds = big;
    // Popups sit 40 scaled pixels inside the default on each side and never read the file.
    if (popup) { Bounds = new Rectangle(big.X + Px(40), big.Y + Px(40), big.Width - Px(80), big.Height - Px(80)); return; }
    try {
      // A missing or malformed file throws and is caught, keeping the default bounds.
      string[] p = File.ReadAllText(BoundsFile).Split(',');
      Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
      foreach (Screen s in Screen.AllScreens) if (s.WorkingArea.IntersectsWith(r)) { Bounds = r; break; }   // 拔掉副屏就退回首开大小，不把窗口丢到看不见的地方
      // The maximize flag applies even when the saved rectangle was rejected.
      if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
    } catch { }
  }
  void SaveBounds() {
    if (popup) return;
    try {
      // RestoreBounds when maximized or minimized, so the normal-state size is what gets stored.
      Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      Directory.CreateDirectory(Path.GetDirectoryName(BoundsFile));
      File.WriteAllText(BoundsFile, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," + (WindowState == FormWindowState.Maximized ? "max" : "normal"));
    } catch { }
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    // Extends the DWM frame one pixel into the top of the client area; attribute 20 then asks for
    // dark framing, with size 4 being the int's byte count.
    MARGINS m = new MARGINS { L = 0, R = 0, T = 1, B = 0 };
    try { DwmExtendFrameIntoClientArea(Handle, ref m); } catch { }
    try { int v = 1; DwmSetWindowAttribute(Handle, 20 /*DWMWA_USE_IMMERSIVE_DARK_MODE*/, ref v, 4); } catch { }
  }

  // 无边框窗很多默认行为都会丢，得一项项补
  [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
  protected override void WndProc(ref Message m) {
    // WM_NCCALCSIZE：把标准框的尺寸全部让给客户区，窗口就没有任何系统绘制的边框
    // 最大化时补回系统边框宽度——不补的话标题栏和按钮会被裁掉一截
    if (m.Msg == 0x0083 && m.WParam != IntPtr.Zero) {
      if (WindowState == FormWindowState.Maximized) {
        RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
        // E.g. a frame border of 4 plus a 3D border of 2 trims 6 pixels from each side.
        int fb = SystemInformation.FrameBorderSize.Width + SystemInformation.Border3DSize.Width;
        int fh = SystemInformation.FrameBorderSize.Height + SystemInformation.Border3DSize.Height;
        r.Left += fb; r.Right -= fb; r.Top += fh; r.Bottom -= fh;
        Marshal.StructureToPtr(r, m.LParam, false);
      }
      m.Result = IntPtr.Zero; return;
    }
    // 命中测试：四边让系统做成调大小，标题栏除了按钮区都算标题栏（系统据此提供拖动/最大化/双击）
    if (m.Msg == 0x0084) {
      // Screen coordinates are two signed 16-bit halves; the short casts keep negatives for
      // monitors left of or above the primary one.
      Point p = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF)));
      int e = Px(Edge);
      if (WindowState != FormWindowState.Maximized) {
        // Bands are Px(Edge) wide, and corners are tested first so overlaps resize diagonally. The
        // values are the Win32 hit codes HTTOPLEFT 13, HTTOPRIGHT 14, HTBOTTOMLEFT 16,
        // HTBOTTOMRIGHT 17, HTLEFT 10, HTRIGHT 11, HTTOP 12 and HTBOTTOM 15; maximized windows get
        // none.
        bool l = p.X < e, r = p.X >= ClientSize.Width - e, t = p.Y < e, b = p.Y >= ClientSize.Height - e;
        if (t && l) { m.Result = new IntPtr(13); return; } if (t && r) { m.Result = new IntPtr(14); return; }
        if (b && l) { m.Result = new IntPtr(16); return; } if (b && r) { m.Result = new IntPtr(17); return; }
        if (l) { m.Result = new IntPtr(10); return; } if (r) { m.Result = new IntPtr(11); return; }
        if (t) { m.Result = new IntPtr(12); return; } if (b) { m.Result = new IntPtr(15); return; }
      }
      // 按钮区回 HTCLIENT（= 1）让控件自己收到按下；其余标题行算 HTCAPTION
      if (p.Y < Px(TitleH) && !title.OverButton(p.X)) { m.Result = new IntPtr(2); return; }
      m.Result = new IntPtr(1); return;
    }
    // All other messages, and NCCALCSIZE with WParam zero, get default handling.
    base.WndProc(ref m);
  }

  public void ToggleMax() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
}
