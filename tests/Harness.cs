/*
 * Ui owns one STA thread running a message loop, and every window access from a test goes through
 * its Invoke-based Do or the polling Until. Erp starts the Node launcher in a fresh temp folder
 * and blocks until its port accepts connections. InstallTest resets Program's static settings,
 * writes the install files and reruns Program's private readers, then offers helpers that read the
 * browser's address and text, post page messages and simulate clicks; its Dispose closes every
 * open form after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Program's fields are global and the windows share one UI thread: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One UI thread for every window of the run; tests ask it to act and read, and wait on conditions it reports.
static class Ui
{
    /// <summary>
    /// Created once on first use of Ui; every Do marshals through this control's handle.
    /// </summary>
    static readonly Control pump = Start();
    static Control Start()
    {
        Control c = null;
        var ready = new ManualResetEventSlim();
        // The handle is forced into existence before ready is set so Invoke works at once;
        // Application.Run then pumps messages, and IsBackground keeps the thread from holding the
        // process open.
        var t = new Thread(() => { c = new Control(); c.CreateControl(); IntPtr h = c.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return c;
    }
    /// <summary>
    /// Control.Invoke blocks until the UI thread has run the delegate, and any exception it throws
    /// is raised again in the calling thread.
    /// </summary>
    public static T Do<T>(Func<T> f) { return (T)pump.Invoke(f); }
    public static void Do(Action a) { pump.Invoke(a); }
    public static void Until(Func<bool> done, string what, int seconds = 30)
    {
        // Evaluates the condition on the UI thread every 50 ms; the message names what was
        // awaited.
        for (var end = DateTime.Now.AddSeconds(seconds); !Do(done); Thread.Sleep(50))
            if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
    }
}

// stubs/app/launcher.mjs in its own folder: a company's server and the start site.
sealed class Erp : IDisposable
{
    public static readonly string Launcher = FindLauncher();
    public readonly int Port;
    public readonly string Dir, Url;
    readonly Process node;
    public Erp(int port = 0)
    {
        // A port of 0 or less takes a fresh free port; a given one lets a test start a server
        // where a window already failed to connect.
        Port = port > 0 ? port : FreePort();
        Url = "http://127.0.0.1:" + Port;
        Dir = InstallTest.TempDir();
        // One config makes this server both the start site and company acme's server, with account
        // admin and password pw.
        File.WriteAllText(Path.Combine(Dir, "config.json"),
            "{\"frontendPort\": " + Port + ", \"users\": {\"admin\": \"pw\"}, \"companies\": {\"acme\": \"" + Url + "\"}}");
        // The process runs in Dir, the folder holding that config.json.
        node = Process.Start(new ProcessStartInfo("node", "\"" + Launcher + "\"") { WorkingDirectory = Dir, UseShellExecute = false });
        // Polls a TCP connect every 50 ms; after 15 s the last SocketException propagates.
        for (var end = DateTime.Now.AddSeconds(15); ; Thread.Sleep(50))
            try { new TcpClient("127.0.0.1", Port).Close(); break; }
            catch (SocketException) { if (DateTime.Now > end) throw; }
    }
    /// <summary>
    /// Errors from a process that has already exited are swallowed.
    /// </summary>
    public void Dispose() { try { node.Kill(); node.WaitForExit(); } catch {} }
    public static int FreePort()
    {
        // Binding port 0 makes the system choose an unused port, which is read back and released
        // for the caller.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
    static string FindLauncher()
    {
        // Walks up from the test binaries' folder until a stubs/app/launcher.mjs is found.
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "app", "launcher.mjs"))) return Path.Combine(d.FullName, "stubs", "app", "launcher.mjs");
        throw new FileNotFoundException("stubs/app/launcher.mjs");
    }
}

// Each test: an install folder read as Program.Main reads it, its windows closed afterwards.
public abstract class InstallTest : IDisposable
{
    static InstallTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());   // window.txt and the browser's data stay in the run
        StartSite("http://127.0.0.1:" + Erp.FreePort());                 // never the vendor's site
    }
    public static string TempDir()
    {
        // A GUID-named folder under zongtu-tests, so runs and tests never share files.
        string d = Path.Combine(Path.GetTempPath(), "zongtu-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    internal static string ConnFile { get { return Path.Combine(Program.Root, "connection.json"); } }
    internal static void Install(string connection, int port = 0)
    {
        // Program's settings are static, so each install starts from the same defaults before the
        // files are read.
        Program.Root = TempDir(); Program.Port = 3180; Program.Mode = "local"; Program.ServerUrl = ""; Program.SetupKey = "";
        if (port > 0) File.WriteAllText(Path.Combine(Program.Root, "config.json"), "{\"frontendPort\": " + port + ", \"users\": {\"admin\": \"pw\"}}");
        if (connection != null) File.WriteAllText(ConnFile, connection);
        // Invokes Program's private static ReadPort, then ReadConnection, through reflection.
        foreach (string m in new[] { "ReadPort", "ReadConnection" })
            typeof(Program).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }
    internal static void StartSite(string origin) { Environment.SetEnvironmentVariable("PRINONOR_START", origin + "/start/?app=1"); }

    internal static MainForm Open(string url) { return Ui.Do(() => { var f = new MainForm(url); f.Show(); return f; }); }
    internal static WebView2 Web(Form f) { return f.Controls.OfType<WebView2>().FirstOrDefault(); }
    /// <summary>
    /// Empty while the browser is not ready, so Until conditions can compare without null checks.
    /// </summary>
    internal static string Source(Form f) { return Ui.Do(() => Web(f)?.CoreWebView2?.Source ?? ""); }
    internal static string Page(Form f) { return Ui.Do(() => Web(f)?.Text ?? ""); }
    internal static void Post(Form f, string message) { Ui.Do(() => Web(f).CoreWebView2.PostMessageFromPage(message)); }
    internal static void Click(Control c, int x)
    {
        // Calls the protected OnMouseClick through reflection with a left click at x and
        // mid-height, bypassing real mouse input.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, c.Height / 2, 0) });
    }

    public void Dispose()
    {
        // Copies OpenForms to an array first because closing a form removes it from that
        // collection.
        Ui.Do(() => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); });
    }
}
