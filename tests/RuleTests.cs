/*
 * Sets Program's static fields directly through Set and Port, then checks the strings and booleans
 * Program returns; the start site on port 9 only appears in URLs and is never contacted.
 */
using System;
using Xunit;

// The rules the program rests on: where the window opens, what counts as a server address, what stays in the window.
public class RuleTests : InstallTest
{
    static void Set(string mode, string server, string key) { Program.Mode = mode; Program.ServerUrl = server; Program.SetupKey = key; }

    [Fact]
    public void StartUrlAndBaseUrl_FollowTheMode()
    {
        StartSite("http://127.0.0.1:9");
        Program.Port = 3190;
        Set("local", "https://erp.example.com", "k1");
        // Local mode uses its own host and Port and ignores the server and key.
        Assert.Equal("http://prinonor.localhost:3190/", Program.StartUrl());
        Set("hosted", "", "k1");
        // Hosted without a server opens the start site, and BaseUrl is empty.
        Assert.Equal("http://127.0.0.1:9/start/?app=1", Program.StartUrl());
        Assert.Equal("", Program.BaseUrl());
        Set("own", "", "");
        // Own mode without a server has no start URL.
        Assert.Equal("", Program.StartUrl());
        Set("hosted", "https://erp.example.com/", "k1");
        // Hosted with a server and key opens the server's setup page, without doubling the
        // trailing slash.
        Assert.Equal("https://erp.example.com/setup?key=k1", Program.StartUrl());
        Set("own", "https://erp.example.com", "k1");
        // Own mode with a server opens that server's root.
        Assert.Equal("https://erp.example.com/", Program.StartUrl());
    }

    [Fact]
    public void NormalizeServer_ReadsAnIpACompanyNameOrAnAddress()
    {
        // Spaces, scheme and slash are dropped, and a bare IP becomes an https host with dashes in
        // place of dots.
        Assert.Equal("https://203-0-113-10.sslip.io", Program.NormalizeServer(" http://203.0.113.10/ "));
        // A company name becomes a lowercase subdomain over https.
        Assert.Equal("https://acme-co.prinonor.com", Program.NormalizeServer("Acme-Co"));
        // A host without a scheme gains https, keeps its port and loses the path.
        Assert.Equal("https://erp.example.com:8443", Program.NormalizeServer("erp.example.com:8443/path/"));
        // An explicit http address is kept as given.
        Assert.Equal("http://localhost:8080", Program.NormalizeServer("http://localhost:8080"));
        Assert.Null(Program.NormalizeServer("  "));
        Assert.Null(Program.NormalizeServer("not a server"));
        Assert.Null(Program.NormalizeServer("ab"));                 // too short for a company, no dot for a host
        Assert.True(Program.IsCompanyName("abc"));
        Assert.False(Program.IsCompanyName("-abc"));
        Assert.False(Program.IsCompanyName("a.example.com"));
    }

    [Fact]
    public void IsLocal_KeepsOnlyTheAppsOwnPagesInTheWindow()
    {
        StartSite("http://127.0.0.1:9");
        Program.Port = 3190;
        Set("local", "", "");
        // In local mode only the app's own host and port, plus about:blank, stay in the window;
        // another port does not.
        Assert.True(Program.IsLocal(new Uri("http://prinonor.localhost:3190/x")));
        Assert.True(Program.IsLocal(new Uri("about:blank")));
        Assert.False(Program.IsLocal(new Uri("http://127.0.0.1:3191/")));
        Assert.False(Program.IsLocal(new Uri("https://example.com/")));
        Set("own", "https://erp.example.com", "");
        // In own mode the server's pages stay only under the same scheme, and the start site keeps
        // only its /license-api/ path; the local host no longer counts.
        Assert.True(Program.IsLocal(new Uri("https://erp.example.com/orders")));
        Assert.False(Program.IsLocal(new Uri("http://erp.example.com/orders")));
        Assert.True(Program.IsLocal(new Uri("http://127.0.0.1:9/license-api/resolve?name=a")));
        Assert.False(Program.IsLocal(new Uri("http://127.0.0.1:9/other")));
        Assert.False(Program.IsLocal(new Uri("http://prinonor.localhost:3190/x")));
    }
}
