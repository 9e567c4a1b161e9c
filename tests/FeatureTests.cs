/*
 * End-to-end tests that set up a throwaway install, open MainForm on the shared UI thread and wait
 * until the browser's address or page text reaches an expected state. Every test but the last
 * calls Install, then points the start site either at a Node server from Erp or at a free port
 * with nothing listening, which stands for a site that is down. The page side is driven by posted
 * messages such as dologin:, connect: and retry. The last test instead runs a copy of the assembly
 * under mono with --update-check and checks the file left on disk.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// What the program does, through MainForm and Program as Program.Main joins them,
// with the WebView2 stand-in and stubs/app/launcher.mjs as the servers.
public class FeatureTests : InstallTest
{
    [Fact]
    public void LocalMode_StartsTheErp_AndOpensItsLogin()
    {
        // No connection file is written, so Mode keeps the local value Install gave it unless
        // ReadConnection changes it; the free port goes into config.json for ReadPort.
        Install(null, Erp.FreePort());
        Directory.CreateDirectory(Path.Combine(Program.Root, "app"));
        File.Copy(Erp.Launcher, Path.Combine(Program.Root, "app", "launcher.mjs"));
        Directory.CreateDirectory(Path.Combine(Program.Root, "runtime"));
        string node = Path.Combine(Program.Root, "runtime", "node.exe");
        // node.exe here is a shell script that execs the system node, made executable by chmod, so
        // the runtime path the program expects can start the launcher.
        File.WriteAllText(node, "#!/bin/sh\nexec node \"$@\"\n");
        Process.Start("chmod", "+x \"" + node + "\"").WaitForExit();
        // The finally kills every process whose command line contains the install root, including
        // the launcher started from it, even after a timeout.
        try
        {
            var f = Open(Program.StartUrl());
            // Allows 60 seconds instead of the default 30.
            Ui.Until(() => Source(f) == "http://prinonor.localhost:" + Program.Port + "/login" && Page(f).Contains("账号"), "the local ERP's /login", 60);
        }
        finally { Process.Start("pkill", "-f \"" + Program.Root + "\"").WaitForExit(); }
    }

    [Fact]
    public void OwnModeWithoutAddress_ShowsTheLoginCard_OrTheBuiltInPageWhenTheStartSiteIsDown()
    {
        Install("{\"mode\": \"own\"}");
        using (var site = new Erp())
        {
            StartSite(site.Url);
            var f = Open(Program.StartUrl());
            // With the start site up and no server saved, the window lands on the start site's
            // login card.
            Ui.Until(() => Source(f).StartsWith(site.Url + "/start/?app=1&login=1#c="), "the login card");
        }
        // The Erp was disposed above, so nothing listens at the start site any more and the same
        // start URL yields the built-in page.
        var g = Open(Program.StartUrl());
        Ui.Until(() => Page(g).Contains("填公司名称、你的账号和密码"), "the built-in login page");
    }

    [Fact]
    public void SignIn_WithACompanyName_ResolvesItLogsInAndSaves()
    {
        Install("{\"mode\": \"hosted\"}");
        using (var erp = new Erp())
        {
            StartSite(erp.Url);
            var f = Open(Program.StartUrl());
            Ui.Until(() => Source(f).StartsWith(erp.Url + "/start/"), "the start site");
            // dologin: carries company, account and password separated by newlines; the company is
            // written Acme while the Erp's config lists acme.
            Post(f, "dologin:Acme\nadmin\npw");
            Ui.Until(() => Page(f).Contains("欢迎，admin"), "the ERP's home, signed in");
            // The saved file must match exactly, CRLF ending included: mode stays hosted and
            // serverUrl becomes the server the company name resolved to.
            Assert.Equal("{\"mode\": \"hosted\", \"serverUrl\": \"" + erp.Url + "\"}\r\n", File.ReadAllText(ConnFile));
        }
    }

    [Fact]
    public void SignIn_Errors_ComeBackOnTheLoginCard()
    {
        Install("{\"mode\": \"own\"}");
        using (var erp = new Erp())
        {
            StartSite(erp.Url);
            var f = Open(Program.StartUrl());
            // Each pair is a message and the error text expected back after &e= in the card's
            // address: missing password, wrong password, unknown company, a company address on a
            // free port with no server, and a login result reported directly.
            var cases = new[] {
                new[] { "dologin:acme\nadmin\n", "公司名称、账号、密码都要填" },
                new[] { "dologin:acme\nadmin\nwrong", "账号或密码不对" },
                new[] { "dologin:nobody\nadmin\npw", "没找到这个公司名称" },
                new[] { "dologin:http://127.0.0.1:" + Erp.FreePort() + "\nadmin\npw", "连不上公司的服务器" },
                new[] { "loginresult:401:账号已停用", "账号已停用" },          // the web-login fallback's answer
            };
            foreach (string[] c in cases)
            {
                // Waits before every post because Post dereferences CoreWebView2 without a null
                // check.
                Ui.Until(() => Web(f)?.CoreWebView2 != null, "the browser");
                Post(f, c[0]);
                // The error text is read after unescaping, as it arrives percent-encoded in the
                // address.
                Ui.Until(() => Uri.UnescapeDataString(Source(f)).Contains("&e=" + c[1]), c[1]);
            }
        }
    }

    [Fact]
    public void Connect_SavesOwnMode_AndThePagesJumpToLoginGoesBackToTheCard()
    {
        Install("{\"mode\": \"hosted\"}");
        using (var erp = new Erp())
        {
            StartSite(erp.Url);
            var f = Open(Program.StartUrl());
            Ui.Until(() => Source(f).StartsWith(erp.Url + "/start/"), "the start site");
            // connect: with an address switches the saved mode to own, unlike dologin: which kept
            // hosted.
            Post(f, "connect:" + erp.Url);
            Ui.Until(() => Source(f) == erp.Url + "/login", "the server's /login");
            Assert.Equal("{\"mode\": \"own\", \"serverUrl\": \"" + erp.Url + "\"}\r\n", File.ReadAllText(ConnFile));
            Post(f, "retry");                                   // the home page, signed out: the server sends it to /login
            Ui.Until(() => Source(f).StartsWith(erp.Url + "/start/?app=1&login=1#"), "the login card");
        }
    }

    [Fact]
    public void NewWindow_OutsideGoesToTheSystemBrowser_TheServersPageOpensAPopup()
    {
        using (var erp = new Erp())
        {
            Install("{\"mode\": \"own\", \"serverUrl\": \"" + erp.Url + "\"}");
            StartSite(erp.Url);
            var f = Open(Program.StartUrl());
            Ui.Until(() => Web(f)?.CoreWebView2 != null, "the browser");
            // An address off the server is reported Handled and must not add a MainForm; Single
            // checks that exactly one exists.
            var outside = Ui.Do(() => Web(f).CoreWebView2.OpenWindowFromPage("https://example.com/help"));
            Assert.True(outside.Handled);
            Assert.Single(Ui.Do(() => Application.OpenForms.OfType<MainForm>().ToArray()));
            Ui.Do(() => Web(f).CoreWebView2.OpenWindowFromPage(erp.Url + "/setup?key=k1"));
            // The newest open MainForm is taken to be the popup the server's page opened.
            var popup = Ui.Do(() => Application.OpenForms.OfType<MainForm>().Last());
            Assert.NotSame(f, popup);
            Ui.Until(() => Page(popup).Contains("连接钥匙：k1"), "the popup's page");
        }
    }

    [Fact]
    public void ServerDown_ShowsTheOfflinePage_AndRetryConnectsOnceItIsUp()
    {
        // The port is reserved but nothing listens on it until Erp(port) starts there below.
        int port = Erp.FreePort();
        Install("{\"mode\": \"own\", \"serverUrl\": \"http://127.0.0.1:" + port + "\"}");
        StartSite("http://127.0.0.1:" + port);
        var f = Open(Program.StartUrl());
        Ui.Until(() => Page(f).Contains("连不上服务器"), "the offline page");
        using (var erp = new Erp(port))
        {
            // Retry is posted only after the server is listening on the same port.
            Post(f, "retry");
            Ui.Until(() => Source(f).StartsWith(erp.Url + "/start/?app=1&login=1#"), "the server, after retry");
        }
    }

    [Fact]
    public void ChangeServer_FromTheTitleBar_KeepsAskingUntilTheAddressIsGood_ThenSavesIt()
    {
        // Neither port gets a server; the last wait only checks that the page names the other
        // address.
        int down = Erp.FreePort(), other = Erp.FreePort();
        Install("{\"mode\": \"own\", \"serverUrl\": \"http://127.0.0.1:" + down + "\"}");
        StartSite("http://127.0.0.1:" + down);
        var f = Open(Program.StartUrl());
        Ui.Until(() => Page(f).Contains("连不上服务器"), "the offline page");
        TitleBar bar = Ui.Do(() => f.Controls.OfType<TitleBar>().Single());
        // The buttons sit at the right edge, so the first x in the left half that OverButton
        // accepts is the server host beside the title.
        int host = Ui.Do(() => Enumerable.Range(0, bar.Width / 2).First(bar.OverButton));    // the server, beside the title
        // Queued with BeginInvoke so this call returns before the click handler runs; the test
        // then polls for the dialog to appear.
        Ui.Do(() => bar.BeginInvoke((Action)(() => Click(bar, host))));
        Ui.Until(() => Application.OpenForms.OfType<ServerDialog>().Any(), "the dialog");
        ServerDialog d = Ui.Do(() => Application.OpenForms.OfType<ServerDialog>().Single());
        Action<string> enter = s => Ui.Do(() => {
            d.Controls.OfType<TextBox>().Single().Text = s;
            ((Button)d.AcceptButton).PerformClick();
        });
        enter("not a server");
        // A rejected address must leave the dialog visible with the error label set.
        Assert.True(Ui.Do(() => d.Visible && d.Controls.OfType<Label>().Any(l => l.Text.Contains("认不出这个地址"))));
        enter("http://127.0.0.1:" + other + "/");
        Ui.Until(() => !d.Visible, "the dialog to close");
        // The trailing slash typed in the box is gone in the saved address.
        Assert.Equal("{\"mode\": \"own\", \"serverUrl\": \"http://127.0.0.1:" + other + "\"}\r\n", File.ReadAllText(ConnFile));
        Ui.Until(() => Page(f).Contains("http://127.0.0.1:" + other), "the new server, tried");
    }

    [Fact]
    public void TitleBar_MaximiseButtonTogglesTheWindow_AndTellsButtonsFromCaption()
    {
        Install("{\"mode\": \"own\"}");
        Ui.Do(() => {
            // Not shown: with no window manager under Xvfb, Mono keeps the state of a window not on screen.
            using (var f = new MainForm("", false))
            {
                TitleBar bar = f.Controls.OfType<TitleBar>().Single();
                // The form is never shown, so it is never painted and host stays empty; the count
                // then covers just the three buttons, and Width minus half of it lands in the
                // middle one. With S 1 and Width 800: 138 px of buttons, max 731, inside Btn(1) at
                // 708–754.
                int buttons = Enumerable.Range(0, bar.Width).Count(bar.OverButton), max = bar.Width - buttons / 2;
                Assert.True(buttons > 0 && bar.OverButton(bar.Width - 1));
                // The pixel just left of the button block must count as caption.
                Assert.False(bar.OverButton(bar.Width - buttons - 1));
                Click(bar, max);
                Assert.Equal(FormWindowState.Maximized, f.WindowState);
                Click(bar, max);
                Assert.Equal(FormWindowState.Normal, f.WindowState);
            }
        });
    }

    [Fact]
    public void WindowBounds_ComeBackOnTheNextStart()
    {
        Install("{\"mode\": \"own\"}");
        StartSite("http://127.0.0.1:" + Erp.FreePort());
        var f = Open(Program.StartUrl());
        // Closing the first window must store its bounds, which the next window opened must take
        // back.
        Ui.Do(() => { f.Bounds = new Rectangle(70, 80, 900, 640); f.Close(); });
        var g = Open(Program.StartUrl());
        Assert.Equal(new Rectangle(70, 80, 900, 640), Ui.Do(() => g.Bounds));
    }

    [Fact]
    public void UpdateCheck_PutsANewerBuildInPlace_AndLeavesTheExeOtherwise()
    {
        using (var site = new Erp())
        {
            string exe = Path.Combine(TempDir(), "SoldeVex.exe");
            File.Copy(typeof(Program).Assembly.Location, exe);
            Directory.CreateDirectory(Path.Combine(site.Dir, "update"));
            File.WriteAllText(Path.Combine(site.Dir, "update", "new.exe"), "the new build");
            string other = site.Url.Replace("127.0.0.1", "localhost");        // the same files, but not the start site's address
            foreach (string[] feed in new[] { new[] { "1.0.0.0", site.Url }, new[] { "99.0.1", other }, new[] { "99.0.1", site.Url } })
            {
                File.WriteAllText(Path.Combine(site.Dir, "update", "desktop.json"),
                    "{\"version\": \"" + feed[0] + "\", \"url\": \"" + feed[1] + "/update/new.exe\"}");
                var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --update-check") { UseShellExecute = false };
                // The child reads its start site from this variable, as StartSite sets it for the
                // test process.
                psi.EnvironmentVariables["PRINONOR_START"] = site.Url + "/start/?app=1";
                using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));
                // The copy must hold the new build's text in the third round only, and stay the
                // original in the first two.
                Assert.Equal(feed[0] == "99.0.1" && feed[1] == site.Url, File.ReadAllText(exe) == "the new build");
            }
            // The replaced build remains beside the exe as .old.
            Assert.True(File.Exists(exe + ".old"));
        }
    }
}
