/*
 * Runs a desktop window that shows either a local backend or a remote server, depending on the
 * saved connection. Main finds the install folder, reads the port from config.json and the mode,
 * server and setup key from connection.json, and handles the update-check mode. It then allows one
 * window per folder through a named mutex and opens MainForm at StartUrl. The static fields are
 * shared state: ReadConnection fills them and SaveServer updates them, while StartUrl, BaseUrl and
 * IsLocal read them on each call. Other helpers turn user input into a server address, look up a
 * company's address, check or start the local node backend, and open outside links.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// 端口不写死，从本文件夹的 config.json 的 frontendPort 读。
// 端口不一样的两套程序互不占用，可以同时开。
internal static class Program
{
    /// <summary>
    /// Used whenever config.json is missing, has no frontendPort, or its number fails to parse.
    /// </summary>
    public static int Port = 3180;                 // 兜底
    public static string Root;                     // 软件所在文件夹（launcher 在这底下）

    // ---- 这台电脑连着哪台服务器（决定窗口打开哪儿） ----
    // 本地：连自己电脑上的那份   ·   托管 / 自有服务器：连远程服务器上的那份
    public static string Mode = "local";           // local | hosted | own
    public static string ServerUrl = "";           // hosted / own 时的服务器地址
    public static string SetupKey = "";            // 首次连接用的一次性钥匙
    /// <summary>
    /// Any mode read from the file other than hosted or own, including an unknown word, behaves as
    /// local.
    /// </summary>
    public static bool Remote { get { return Mode == "hosted" || Mode == "own"; } }

    // ---- 首次打开：去哪儿选地址 ----
    // 托管用户进来的网址——公司名称在这儿查。
    // 不写死：可用环境变量 PRINONOR_START 换成别的地址。
    public static string StartSite
    {
        get
        {
            string e = Environment.GetEnvironmentVariable("PRINONOR_START");
            return string.IsNullOrEmpty(e) ? "https://prinonor.com/start/?app=1" : e;
        }
    }

    /// <summary>
    /// The first argument and return value follow the Win32 user32 signatures; failures are ignored
    /// by the callers below.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);

    [STAThread]
    private static void Main(string[] args)
    {
        try { SetProcessDPIAware(); } catch {}

        // ---- 访问 https 要 TLS 1.2 ----
        // 老 Windows 自带 .NET 默认只开 TLS 1.0，访问 https 会直接断
        // （SecureChannelFailure："创建 SSL/TLS 安全通道失败"）。
        // 所以在程序启动时就打开 1.1/1.2。
        try
        {
            // The OR adds TLS 1.1 and 1.2 to the protocols already enabled instead of replacing
            // them.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }
        catch {}

        // 优先用程序真正放着的那个文件夹；那里没有 app\launcher.mjs 时再退到上一级文件夹。
        Root = Path.GetDirectoryName(Application.ExecutablePath);
        // Root must be set before ReadPort, ReadConnection and every path helper, because they all
        // combine paths from it.
        if (!File.Exists(Path.Combine(Root, "app", "launcher.mjs")))
        {
            string parent = Path.GetDirectoryName(Root);
            if (File.Exists(Path.Combine(parent, "app", "launcher.mjs"))) Root = parent;
        }

        ReadPort();
        ReadConnection();

        // ---- 自动更新 ----
        // --update-check 是更新检查的后台进程，只跑检查，不开窗口。
        if (args.Length > 0 && args[0] == "--update-check") { Updater.Run(); return; }
        Updater.Start();

        // 同一个文件夹的程序只开一个
        bool created;
        // Root is lowercased before hashing, so the same folder written in another letter case
        // maps to the same mutex name, while two different folders can run side by side.
        Mutex one = new Mutex(true, "SoldeVex-Desktop-" + Root.ToLowerInvariant().GetHashCode(), out created);
        if (!created)
        {
            // 已经开着了 —— 把那一个叫到前面来，别开第二扇窗
            foreach (var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
                if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero)
                {
                    // The value 9 is SW_RESTORE, which un-minimizes the other window before it is
                    // brought to the front.
                    if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);
                    SetForegroundWindow(p.MainWindowHandle);
                }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(StartUrl(), false));
        // Keeps the mutex referenced until Run returns, so the collector cannot free it and
        // release the lock while the window is open.
        GC.KeepAlive(one);
    }

    private static void ReadPort()
    {
        try
        {
            string cfg = File.ReadAllText(Path.Combine(Root, "config.json"));
            // Takes the first frontendPort match as digits; a value too large for int makes
            // int.Parse throw, and the catch then keeps the default.
            var m = System.Text.RegularExpressions.Regex.Match(cfg, "\"frontendPort\"\\s*:\\s*(\\d+)");
            if (m.Success) Port = int.Parse(m.Groups[1].Value);
        }
        catch {}
    }

    private static string ConnFile { get { return Path.Combine(Root, "connection.json"); } }

    private static void ReadConnection()
    {
        try
        {
            string json = File.ReadAllText(ConnFile);
            // The mode only matches lowercase letters, so a value such as "Hosted" leaves the mode
            // as local.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"mode\"\\s*:\\s*\"([a-z]+)\"");
            if (m.Success) Mode = m.Groups[1].Value;
            m = System.Text.RegularExpressions.Regex.Match(json, "\"serverUrl\"\\s*:\\s*\"([^\"]*)\"");
            if (m.Success) ServerUrl = m.Groups[1].Value.Trim();
            // A setup key made of other characters is ignored and SetupKey stays empty.
            m = System.Text.RegularExpressions.Regex.Match(json, "\"setupKey\"\\s*:\\s*\"([A-Za-z0-9_-]+)\"");
            if (m.Success) SetupKey = m.Groups[1].Value;
        }
        catch {}
    }

    // 把用户输入的服务器 IP、公司名称或网址整理成服务器地址；认不出来返回 null。
    public static string NormalizeServer(string s)
    {
        // Trailing slashes are removed before matching, so a typed address ending in slashes still
        // fits the IP and name patterns.
        s = (s ?? "").Trim().TrimEnd('/');
        if (s.Length == 0) return null;

        // 企业的「服务器 IP」  ->  https://203-0-113-10.sslip.io
        // （sslip.io 是个公开免费域名，地址里带着 IP，不用花钱买域名）
        var mIp = System.Text.RegularExpressions.Regex.Match(s, @"^(?:https?://)?(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$");
        if (mIp.Success)
            return "https://" + mIp.Groups[1].Value + "-" + mIp.Groups[2].Value + "-" + mIp.Groups[3].Value + "-" + mIp.Groups[4].Value + ".sslip.io";

        // 托管的「公司名称」  ->  https://<公司名称>.prinonor.com
        if (IsCompanyName(s))
            return "https://" + s.ToLowerInvariant() + ".prinonor.com";

        // 其余当网址处理，没写协议就补 https://
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s;
        // From here on, any path, query or fragment is dropped by GetLeftPart, which keeps only
        // scheme, host and port.
        Uri u;
        // A host without a dot is rejected unless it is localhost; a dotless word of 3 to 32 valid
        // characters never reaches this check, because it was already taken as a company name.
        if (!Uri.TryCreate(s, UriKind.Absolute, out u) ||
            string.IsNullOrEmpty(u.Host) ||
            (u.Host.IndexOf('.') < 0 && u.Host != "localhost"))
            return null;
        return u.GetLeftPart(UriPartial.Authority);
    }

    // 合法的 DNS 标签（字母 + 数字 + 连字符，3~32 字，首尾不能是连字符）——https://<名>.prinonor.com 刚好能用
    public static bool IsCompanyName(string s)
    {
        // The pattern is one alphanumeric, then 1 to 30 letters, digits or hyphens, then one
        // alphanumeric, so the length is 3 to 32; a name like "ab" or "-abc" fails.
        return System.Text.RegularExpressions.Regex.IsMatch((s ?? "").Trim(),
            @"^[A-Za-z0-9](?:[A-Za-z0-9-]{1,30}[A-Za-z0-9])$");
    }

    // 问授权服务要这家公司的地址。返回地址或 null+原因。
    public static string ResolveCompany(string name, out string err)
    {
        err = "";
        try
        {
            // The lookup goes to the same host and port as the start site, with the name trimmed,
            // lowercased and escaped.
            string resolver = new Uri(StartSite).GetLeftPart(UriPartial.Authority) + "/license-api/resolve?name="
                            + Uri.EscapeDataString(name.Trim().ToLowerInvariant());
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(resolver);
            req.Timeout = 12000;                         // 12 秒还没回应就算不通
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string body = sr.ReadToEnd();
                var m = System.Text.RegularExpressions.Regex.Match(body, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
                // This is reached when the reply is read but holds no url field; null is returned
                // below.
                err = "授权服务的回复读不懂";
            }
        }
        catch (System.Net.WebException ex)
        {
            System.Net.HttpWebResponse r = ex.Response as System.Net.HttpWebResponse;
            // Only a 404 is reported as an unknown name; timeouts and other statuses count as
            // network failures.
            if (r != null && r.StatusCode == System.Net.HttpStatusCode.NotFound)
                err = "没找到这个公司名称，检查一下拼写，或问老板要服务器地址";
            else
                err = "查公司地址失败（检查网络）：" + ex.Message;
        }
        catch (Exception ex) { err = "查公司地址失败：" + ex.Message; }
        return null;
    }

    public static void SaveServer(string url)
    {
        // Clearing the key stops StartUrl from sending the user to the setup page again.
        ServerUrl = url; SetupKey = "";
        try
        {
            // Only mode and serverUrl are written, so any setup key in the file is dropped; quotes
            // are removed from the url so the JSON stays valid, and write errors are ignored.
            File.WriteAllText(ConnFile,
                "{\"mode\": \"" + Mode + "\", \"serverUrl\": \"" + url.Replace("\"", "") + "\"}\r\n",
                new UTF8Encoding(false));
        }
        catch {}
    }

    // 这台电脑该打开哪儿
    public static string StartUrl()
    {
        // With a remote mode and no server yet, hosted goes to the company-name page and own gets
        // an empty string.
        if (Remote)
        {
            // 还没填服务器地址：托管用户回到公司名称输入页
            if (string.IsNullOrEmpty(ServerUrl))
                return Mode == "hosted" ? StartSite : "";
        }
        // 托管且带着一次性钥匙 → 直接打开连接设置页
        string baseUrl = BaseUrl();
        // Local mode never takes this path, because it requires the hosted mode.
        if (Mode == "hosted" && SetupKey.Length > 0 && baseUrl.Length > 0)
            return baseUrl + "setup?key=" + SetupKey;
        return baseUrl;
    }

    public static string BaseUrl()
    {
        if (Remote)
        {
            // A trailing slash is always added, so callers can append a relative path such as
            // setup.
            return string.IsNullOrEmpty(ServerUrl) ? "" : ServerUrl.TrimEnd('/') + "/";
        }
        // The host ends in .localhost, which matches the local branch of IsLocal.
        return "http://prinonor.localhost:" + Port + "/";
    }

    // 本机软件有没有起来
    public static bool Running()
    {
        try
        {
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)
                System.Net.WebRequest.Create("http://127.0.0.1:" + Port + "/login");
            // Redirects are not followed and no proxy is used, so a redirect from /login still
            // counts as a running server and loopback calls never go through a proxy.
            req.Timeout = 2500;
            req.AllowAutoRedirect = false;
            req.Proxy = null;
            using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                return (int)resp.StatusCode < 500;
        }
        catch (System.Net.WebException ex)
        {
            System.Net.HttpWebResponse r = ex.Response as System.Net.HttpWebResponse;
            // Statuses such as 401 or 404 still prove the server answers; 5xx, timeouts and
            // refused connections count as not running.
            return r != null && (int)r.StatusCode < 500;     // 有回应，只是不是 2xx/3xx
        }
        catch { return false; }
    }

    // 在后台启动本机软件（node 跑 app\launcher.mjs，不开窗口）
    public static void StartBackend()
    {
        try
        {
            // The quotes around the script path keep paths with spaces as one argument.
            var psi = new ProcessStartInfo(Path.Combine(Root, "runtime", "node.exe"),
                                           "\"" + Path.Combine(Root, "app", "launcher.mjs") + "\"");
            psi.WorkingDirectory = Root;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }
        catch {}
    }

    // 窗口里跳走的网址算不算「留在本程序里」
    //   本地：本机地址且端口相同才算
    //   远程：公司名称输入页 / 授权服务，或者所连服务器本身才算；其余交给系统浏览器
    public static bool IsLocal(Uri u)
    {
        // A null address and about, data or blob pages always stay in the window.
        if (u == null) return true;
        string h = u.Host.ToLowerInvariant();
        if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;

        if (Remote)
        {
            // 公司名称输入页和查公司地址的接口留在窗口里
            Uri startU, srv;
            // The start site must match in host and port, and the path must start with /start or
            // /license-api.
            if (Uri.TryCreate(StartSite, UriKind.Absolute, out startU)
                && string.Equals(u.Host, startU.Host, StringComparison.OrdinalIgnoreCase)
                && u.Port == startU.Port
                && (u.AbsolutePath.StartsWith("/start") || u.AbsolutePath.StartsWith("/license-api")))
                return true;
            // The server must match in scheme, host and port; every other remote address is handed
            // to OpenExternal by the caller.
            return Uri.TryCreate(ServerUrl, UriKind.Absolute, out srv)
                && string.Equals(u.Host, srv.Host, StringComparison.OrdinalIgnoreCase)
                && u.Port == srv.Port && u.Scheme == srv.Scheme;
        }

        // Local mode keeps loopback and .localhost hosts only when the port equals the configured
        // one.
        return (h == "127.0.0.1" || h == "localhost" || h.EndsWith(".localhost")) && u.Port == Port;
    }

    public static void OpenExternal(string url)
    {
        // Errors opening the address with the shell are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch {}
    }
}
