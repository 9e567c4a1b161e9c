/*
 * Self-update in two steps: Start relaunches the running executable hidden with --update-check and
 * returns without waiting, and Run reads a version feed from the start site's origin and, for a
 * strictly newer build hosted on that same origin, swaps the executable on disk so the next launch
 * runs it. Both methods wrap their whole body in a catch that swallows every exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// 自动更新：每次正常启动时在后台再跑一份自己（--update-check），
// 那一份去起始站点问有没有新版，有就下载下来换掉本程序，下次启动就是新版。不开窗口、不弹提示。
internal static class Updater
{
    public static void Start()
    {
        try
        {
            var psi = new ProcessStartInfo(Application.ExecutablePath, "--update-check");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);                          // 不等它
        }
        catch {}
    }

    // 起始站点的 /update/desktop.json：{"version": "x.y.z", "url": "<新的 exe，在起始站点本身上>"}
    public static void Run()
    {
        try
        {
            string site = new Uri(Program.StartSite).GetLeftPart(UriPartial.Authority);
            string feed = site + "/update/desktop.json";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(feed);
            req.Timeout = 12000;                         // 12 秒还没回应就算了
            string body;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                body = sr.ReadToEnd();
            var v = Regex.Match(body, "\"version\"\\s*:\\s*\"(\\d+(?:\\.\\d+){1,3})\"");
            var u = Regex.Match(body, "\"url\"\\s*:\\s*\"([^\"]+)\"");
            // A relative url makes the Uri constructor on the next line throw, and the catch turns
            // that into no update.
            if (!v.Success || !u.Success) return;
            // 只从起始站点本身（协议、主机、端口都一样）下载，别处的地址不认
            if (new Uri(u.Groups[1].Value).GetLeftPart(UriPartial.Authority) != site) return;
            if (new Version(v.Groups[1].Value) <= Assembly.GetExecutingAssembly().GetName().Version) return;

            // 先下载到旁边的 .new；下完了才动正在跑的 exe：改名成 .old，.new 顶上
            string exe = Application.ExecutablePath;
            // If the download throws, the renames never run and the running exe is left as it was.
            using (WebClient wc = new WebClient()) wc.DownloadFile(u.Groups[1].Value, exe + ".new");
            // File.Delete does nothing for a missing file; clearing the previous .old lets the
            // next Move succeed, since File.Move fails when its target exists.
            File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(exe + ".new", exe);
        }
        catch {}
    }
}
