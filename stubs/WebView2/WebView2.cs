// 替身：WebView2 浏览器控件（Microsoft.Web.WebView2）。它要 Edge 运行时，只有 Windows 上有；
// 别的机器上编进这一份，让 MainForm 跑得起来。只有 mainform.cs 用到的成员，名字和类型照真包。
// 它是个没有网页引擎的浏览器：不排版、不跑脚本，只把所在的网址和去掉标签的网页文字显示出来。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public class WebView2RuntimeNotFoundException : Exception { }

  public class CoreWebView2EnvironmentOptions {
    public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
    public string AdditionalBrowserArguments { get; set; }
  }

  // 同一个用户数据文件夹共用一份 Cookie，跟真的一样
  public class CoreWebView2Environment {
    static readonly Dictionary<string, CookieContainer> jars = new Dictionary<string, CookieContainer>();
    internal readonly CookieContainer Jar;
    CoreWebView2Environment(string folder) {
      lock (jars) { if (!jars.TryGetValue(folder ?? "", out Jar)) jars[folder ?? ""] = Jar = new CookieContainer(); }
    }
    /// <summary>
    /// Only userDataFolder is used here. The executable folder and the options, including
    /// AdditionalBrowserArguments, are ignored, whereas WebView2 applies them when it starts the
    /// browser.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
      return Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }
  }

  /// <summary>
  /// These flags are stored but change nothing in this stub. In WebView2 they switch dev tools, the
  /// status bar, zoom, context menus and password saving.
  /// </summary>
  public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
  }

  public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, ConnectionAborted = 9, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }
  public enum CoreWebView2CookieSameSiteKind { None, Lax, Strict }

  public class CoreWebView2Cookie {
    internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsHttpOnly { get; set; }
    public bool IsSecure { get; set; }
    public DateTime Expires { get; set; }
    public CoreWebView2CookieSameSiteKind SameSite { get; set; }
  }

  public class CoreWebView2CookieManager {
    readonly CookieContainer jar;
    internal CoreWebView2CookieManager(CookieContainer jar) { this.jar = jar; }
    public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path) { return new CoreWebView2Cookie(name, value, Domain, Path); }
    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) {
      // SameSite is not passed on to the cookie jar here, while WebView2 keeps it with the cookie.
      Cookie c = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain) { HttpOnly = cookie.IsHttpOnly, Secure = cookie.IsSecure };
      if (cookie.Expires > DateTime.MinValue) c.Expires = cookie.Expires;
      jar.Add(new Uri((cookie.IsSecure ? "https://" : "http://") + cookie.Domain + cookie.Path), c);
    }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
  }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
  }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Handled { get; set; }
  }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    readonly string message;
    internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
    public string TryGetWebMessageAsString() { return message; }
  }
  public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

  public class CoreWebView2 {
    readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
    readonly CookieContainer jar;
    int nav;                                         // 新的导航把还没回来的旧导航作废
    internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 view, CoreWebView2Environment env) {
      this.view = view; jar = env.Jar; CookieManager = new CoreWebView2CookieManager(jar);
    }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public CoreWebView2CookieManager CookieManager { get; }
    public string Source { get; private set; } = "about:blank";
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable 67
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;   // 没有浏览器进程，不会挂
#pragma warning restore 67

    // 和真的一样：调用马上返回，事件随后在界面线程上来
    public void Navigate(string uri) { int id = ++nav; view.BeginInvoke((Action)(() => Go(id, uri, null))); }
    public void NavigateToString(string htmlContent) { int id = ++nav; view.BeginInvoke((Action)(() => Go(id, "about:blank", htmlContent))); }
    public void Reload() { Navigate(Source); }
    /// <summary>
    /// Every call gives the string "null" at once. Real WebView2 runs the script and returns its
    /// JSON result, and returns "null" only when that result is null or undefined.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }   // 没有脚本引擎

    // 网页脚本做的事，这里由测试和试用的人代做：chrome.webview.postMessage(…) 和 window.open(…)
    public void PostMessageFromPage(string message) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)); }
    /// <summary>
    /// If no handler sets Handled, nothing opens in this stub. WebView2 would open a new popup
    /// window.
    /// </summary>
    public CoreWebView2NewWindowRequestedEventArgs OpenWindowFromPage(string uri) {
      CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs(uri);
      NewWindowRequested?.Invoke(this, e);
      return e;
    }

    async void Go(int id, string uri, string html) {
      if (id != nav) return;                           // 还没开始就被新的导航顶掉了：没有事件
      for (int hop = 0; ; hop++) {
        CoreWebView2NavigationStartingEventArgs s = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, s);
        if (s.Cancel || id != nav) { Done(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
        Page p = html != null ? new Page { Text = html }
               : uri.StartsWith("about:") || uri.StartsWith("data:") ? new Page { Text = "" }
               : await Task.Run(() => Fetch(uri));
        if (id != nav) { Done(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
        if (p.Location != null && hop < 20) { uri = new Uri(new Uri(uri), p.Location).AbsoluteUri; continue; }   // 3xx：跟着跳
        Source = uri;
        view.ShowPage(uri, p.Error == null ? p.Text : "打不开这个网页：" + p.Error);
        Done(p.Error == null, p.Error ?? CoreWebView2WebErrorStatus.Unknown);
        return;
      }
    }
    void Done(bool ok, CoreWebView2WebErrorStatus status) { NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status)); }

    class Page { public string Text, Location; public CoreWebView2WebErrorStatus? Error; }

    // 在工作线程里 GET，带上这个网站的 Cookie；*.localhost 跟 Chromium 一样指向 127.0.0.1
    Page Fetch(string uri) {
      Uri u = new Uri(uri);
      Uri to = u.Host.EndsWith(".localhost") ? new UriBuilder(u) { Host = "127.0.0.1" }.Uri : u;
      HttpWebRequest q = (HttpWebRequest)WebRequest.Create(to);
      q.Host = u.Authority; q.AllowAutoRedirect = false; q.Proxy = null;
      string ck = jar.GetCookieHeader(u);
      if (ck.Length > 0) q.Headers["Cookie"] = ck;
      HttpWebResponse r;
      try { r = (HttpWebResponse)q.GetResponse(); }
      catch (WebException ex) when (ex.Response != null) { r = (HttpWebResponse)ex.Response; }
      catch (WebException ex) {
        return new Page { Error = ex.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
                              : ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                              : ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                              : CoreWebView2WebErrorStatus.ConnectionAborted };
      }
      using (r) using (StreamReader rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) {
        string set = r.Headers["Set-Cookie"];
        if (!string.IsNullOrEmpty(set)) jar.SetCookies(u, set);
        int code = (int)r.StatusCode;
        return new Page { Text = rd.ReadToEnd(), Location = code >= 300 && code < 400 ? r.Headers["Location"] : null };
      }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    readonly TextBox text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
    public WebView2() { Controls.Add(text); }
    public Color DefaultBackgroundColor { get { return text.BackColor; } set { text.BackColor = value; } }
    public CoreWebView2 CoreWebView2 { get; private set; }
    /// <summary>
    /// Completes at once and never throws WebView2RuntimeNotFoundException. WebView2 throws it when
    /// the Edge runtime is missing.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
      if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result);
      return Task.FromResult(0);
    }
    // 网址一行，下面是网页文字（去掉脚本、样式和标签）
    internal void ShowPage(string uri, string html) {
      string s = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
      s = Regex.Replace(Regex.Replace(s, "<[^>]*>", " "), "[ \\t\\r\\n]+", " ");
      Text = text.Text = uri + "\r\n\r\n" + WebUtility.HtmlDecode(s).Trim();
    }
  }
}
