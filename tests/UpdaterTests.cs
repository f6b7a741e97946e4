/*
 * Runs the built updater end to end and checks what it does to the app folder, the registry and
 * running processes. The constructor creates a temp root holding an app folder with a copy of
 * Updater.exe and a site folder that python3 serves on a free loopback port. Serve writes the
 * version, file list and changelog the updater downloads, StartUpdater launches it under mono, and
 * AnswerDialogs and PressClose drive its windows with xdotool. Each test gets its own instance,
 * and Dispose kills both processes and deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Each test starts the built Updater.exe as a user does: copied into a fresh app folder, with its own
// registry (MONO_REGISTRY_PATH) and TOPICBOT_PAGE pointing at a python3 http.server over a folder the test lays out.
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// The "N" format gives a Guid as 32 hex digits without hyphens, so each instance gets a folder
    /// of its own.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
    readonly string app, site, page;
    readonly Process server;
    Process updater;

    public UpdaterTests()
    {
        // The trailing slash lets later code build paths by concatenation, as in app +
        // "Updater.exe".
        app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName + "/";
        // The server's root is root/site, so files written here appear under downloads/Topicbot/
        // below the page address.
        site = Directory.CreateDirectory(Path.Combine(root, "site/downloads/Topicbot")).FullName + "/";
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), app + "Updater.exe");

        // Binding to port 0 makes the OS choose a free port, which is read back and released so
        // python can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        page = "http://127.0.0.1:" + port + "/";
        server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{root}/site\"") { UseShellExecute = false, RedirectStandardError = true });
        // The empty handler drains python's request log from the redirected stderr, so the pipe
        // cannot fill and block the server.
        server.ErrorDataReceived += (s, e) => { };
        server.BeginErrorReadLine();
        // Retries for about 10 seconds: while i < 100 a refused connection sleeps 100 ms, and the
        // 101st refusal fails the exception filter and escapes the constructor.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", port).Close(); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // Kills the updater only if it is still running, for example when an assertion failed
        // while its dialogs were open.
        if (updater != null && !updater.HasExited) updater.Kill();
        server.Kill();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each entry of files becomes one line of Files.txt, and the changelog text "Changes of
    /// &lt;version&gt;" is what ChangelogClose_StartsTheDeliveredTopicBot reads back as a window
    /// title.
    /// </summary>
    void Serve(string version, params string[] files)
    {
        File.WriteAllText(site + "version.txt", version);
        File.WriteAllLines(site + "Files.txt", files);
        File.WriteAllText(site + "Changelog.txt", "Changes of " + version);
    }

    void StartUpdater()
    {
        var start = new ProcessStartInfo("mono", $"\"{app}Updater.exe\"") { UseShellExecute = false };
        // Sends the updater's registry writes to root/registry, where RegistryValues reads them.
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = root + "/registry";
        start.EnvironmentVariables["TOPICBOT_PAGE"] = page;
        updater = Process.Start(start);
    }

    static string Xdotool(string args)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    /// <summary>
    /// The ^ and $ anchors make the name search an exact match, and empty output means no visible
    /// window has that title.
    /// </summary>
    static bool Shown(string title) => Xdotool($"search --onlyvisible --name \"^{title}$\"") != "";

    // Presses OK on each of the updater's message boxes, until the window `until` shows or the updater ends;
    // returns their titles ("Error!" or "Updater") in order.
    List<string> AnswerDialogs(string until = null)
    {
        var titles = new List<string>();
        var pressed = new Dictionary<string, DateTime>();
        for (var end = DateTime.Now.AddSeconds(60); !updater.HasExited; Thread.Sleep(200))
        {
            Assert.True(DateTime.Now < end, "the updater hangs after the dialogs " + string.Join(", ", titles));
            if (until != null && Shown(until)) return titles;
            string ok = Xdotool("search --onlyvisible --name ^OK$").Split('\n')[0];
            // A window pressed less than 2 seconds ago is skipped, so a dialog that is still
            // closing is neither counted nor pressed again.
            if (ok == "" || pressed.ContainsKey(ok) && DateTime.Now - pressed[ok] < TimeSpan.FromSeconds(2)) continue;
            // A title is recorded only the first time a window id is seen.
            if (!pressed.ContainsKey(ok)) titles.Add(Shown("Error!") ? "Error!" : "Updater");
            Thread.Sleep(300);
            Xdotool("key Return");
            pressed[ok] = DateTime.Now;
        }
        return titles;
    }

    List<string> PressClose()
    {
        // Tab then Return presses the changelog window's Close button, and the remaining dialogs
        // are then answered until the updater exits.
        Xdotool("key Tab Return");
        var titles = AnswerDialogs();
        Assert.Equal(0, updater.ExitCode);
        return titles;
    }

    string RegistryValues => Path.Combine(root, "registry/LocalMachine/software/syrator/topicbot/values.xml");

    [Fact]
    public void Update_EndsTopicBotReplacesListedFilesAndRecordsTheServerVersion()
    {
        // new.txt and old.txt exist on the site, while ../outside.txt points above the download
        // folder and missing.txt and kept.txt have no file there.
        Serve("2.0.0.0", "new.txt", "old.txt", "../outside.txt", "missing.txt", "kept.txt");
        File.WriteAllText(site + "new.txt", "new");
        File.WriteAllText(site + "old.txt", "replaced");
        File.WriteAllText(site + "../outside.txt", "outside");
        File.WriteAllText(app + "old.txt", "old");
        File.WriteAllText(app + "kept.txt", "kept");
        // Copying /bin/sleep under the name "Topic Bot" and running it for 60 seconds gives a
        // running process that the updater has to end.
        File.Copy("/bin/sleep", root + "/Topic Bot");
        var topicBot = Process.Start(new ProcessStartInfo(root + "/Topic Bot", "60") { UseShellExecute = false });

        StartUpdater();
        Assert.Equal(new[] { "Updater", "Updater", "Error!", "Error!", "Error!", "Updater" }, AnswerDialogs("Changes to Topicbot"));

        Assert.True(topicBot.WaitForExit(1000), "the running Topic Bot was not ended");
        Assert.Equal("new", File.ReadAllText(app + "new.txt"));
        Assert.Equal("replaced", File.ReadAllText(app + "old.txt"));
        Assert.False(File.Exists(root + "/outside.txt"));
        Assert.False(File.Exists(app + "missing.txt"));
        // a failed download keeps the working copy
        Assert.Equal("kept", File.ReadAllText(app + "kept.txt"));
        Assert.False(File.Exists(app + "kept.txt.new"));
        Assert.False(File.Exists(app + "Files.txt"));
        // the app folder has no Topic Bot.exe: Close says so in one more dialog
        Assert.Equal(new[] { "Updater" }, PressClose());
        var values = XDocument.Load(RegistryValues).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        Assert.Equal("2.0.0.0", values["VerTopicbot"]);
        Assert.Equal("1.0.0.6", values["UpdaterVer"]);
    }

    [Fact]
    public void UpToDate_ShowsNoChangelogAndDownloadsNothing()
    {
        Serve("2.0.0.0", "new.txt");
        File.WriteAllText(site + "new.txt", "new");
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryValues));
        // Presets the installed version to the served one, so the updater finds nothing newer.
        File.WriteAllText(RegistryValues, "<values><value name=\"VerTopicbot\" type=\"string\">2.0.0.0</value></values>");

        StartUpdater();
        Assert.Equal(new[] { "Updater", "Updater" }, AnswerDialogs("Changes to Topicbot"));

        Assert.Equal(0, updater.ExitCode);
        Assert.False(File.Exists(app + "new.txt"));
        Assert.False(File.Exists(app + "Files.txt"));
    }

    [Fact]
    public void CheckFails_LeavesTopicBotRunningAndDownloadsNothing()
    {
        // No version.txt is served, so the version check fails.
        File.WriteAllText(site + "Files.txt", "new.txt");
        File.WriteAllText(site + "new.txt", "new");
        File.Copy("/bin/sleep", root + "/Topic Bot");
        var topicBot = Process.Start(new ProcessStartInfo(root + "/Topic Bot", "60") { UseShellExecute = false });

        StartUpdater();
        Assert.Equal(new[] { "Updater", "Error!" }, AnswerDialogs("Changes to Topicbot"));

        Assert.Equal(1, updater.ExitCode);
        Assert.False(topicBot.HasExited, "the running Topic Bot was ended");
        topicBot.Kill();
        Assert.False(File.Exists(app + "new.txt"));
    }

    [Fact]
    public void ChangelogClose_StartsTheDeliveredTopicBot()
    {
        // The only listed file is the built Topic Bot.exe, whose window is titled "Topic Bot".
        Serve("2.0.0.0", "Topic Bot.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Topic Bot.exe"), site + "Topic Bot.exe");

        StartUpdater();
        AnswerDialogs("Changes to Topicbot");
        // The inner search finds the window whose title begins with "Changes of", and
        // getwindowname reads its full title.
        Assert.Equal("Changes of 2.0.0.0", Xdotool($"getwindowname {Xdotool("search --onlyvisible --name \"^Changes of\"")}"));
        try
        {
            Assert.Empty(PressClose());
            for (int i = 0; !Shown("Topic Bot"); i++)
            {
                Assert.True(i < 100, "Topic Bot.exe did not start");
                Thread.Sleep(100);
            }
        }
        finally
        {
            // pkill -f matches the whole command line, so the Topic Bot.exe started from the app
            // folder is ended even when an assertion failed.
            Process.Start("pkill", $"-f \"{app}Topic Bot.exe\"").WaitForExit();
        }
    }
}
