// The helper's jobs, through the built program and its backend. They need pwsh on PATH, and a
// display with xdotool for the window.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test works in its own temporary folder under root, and Dispose deletes that folder with
/// everything in it.
/// </summary>
public class HelperTests : IDisposable
{
    /// <summary>
    /// Options.ini content where the [options] section exists but mods are off, so its status reads
    /// found, not enabled and not hidden.
    /// </summary>
    private const string ModsOff = "[options]\nmodsdisabled = 1\nscriptmodsenabled = 0\n";
    /// <summary>
    /// The built assembly that holds HelperBackend, which Start runs under mono as the helper
    /// program.
    /// </summary>
    private static readonly string program = new Uri(typeof(HelperBackend).Assembly.CodeBase).LocalPath;
    private readonly string root = Path.Combine(Path.GetTempPath(), "ts4access-" + Guid.NewGuid().ToString("N"));

    public HelperTests() { Directory.CreateDirectory(root); }
    public void Dispose() { Directory.Delete(root, true); }

    private string Folder(string name, string options)
    {
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        if (options != null) File.WriteAllText(Path.Combine(folder, "Options.ini"), options);
        return folder;
    }
    private static Process Start(string exe, string home, params string[] args)
    {
        // Each argument is wrapped in double quotes, so paths with spaces, such as "The Sims 4",
        // reach the program as one argument.
        ProcessStartInfo start = new ProcessStartInfo("mono", String.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")));
        start.UseShellExecute = false;
        // Overriding HOME lets a test point the Documents lookup at a temporary folder; with null
        // the inherited environment stays.
        if (home != null) start.EnvironmentVariables["HOME"] = home;
        return Process.Start(start);
    }
    private static int Wait(Process process)
    {
        using (process)
        {
            // After 60 seconds the process is killed before the test fails, so a window that never
            // closes cannot hold up the run.
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail("timed out"); }
            return process.ExitCode;
        }
    }
    /// <summary>
    /// Every call writes the same status.json, so each result must be read before the next call,
    /// and exit code 0 is required.
    /// </summary>
    private string Status(string exe, string home, params string[] args)
    {
        string file = Path.Combine(root, "status.json");
        Assert.Equal(0, Wait(Start(exe, home, args.Concat(new[] { "--status-file", file }).ToArray())));
        return File.ReadAllText(file);
    }
    private static string Json(bool found, bool enabled, bool hidden)
    {
        string[] values = new[] { found, enabled, hidden }.Select(value => value ? "true" : "false").ToArray();
        // The doubled braces are String.Format escapes, so the result is the exact compact JSON,
        // with the keys in this order and an empty Error.
        return String.Format("{{\"OptionsFound\":{0},\"Error\":\"\",\"ModsEnabled\":{1},\"StartupModListHidden\":{2}}}", values);
    }
    private static int Xdotool(string args) { return Wait(Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })); }
    /// <summary>
    /// Waits for a visible window whose name matches the pattern, then clicks 5 pixels in from its
    /// top-left corner.
    /// </summary>
    private static void Click(string name) { Xdotool("search --sync --onlyvisible --name \"" + name + "\" mousemove --window %1 5 5 click 1"); }
    private static void Until(Func<bool> done)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, then checks once more so a timeout
        // fails the test.
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }
    /// <summary>
    /// A plain substring check, so a matching line in any section counts.
    /// </summary>
    private static bool Enabled(string folder) { return File.ReadAllText(Path.Combine(folder, "Options.ini")).Contains("scriptmodsenabled = 1"); }

    [Fact]
    public void StatusFileWritesTheFolderStatusAsJson()
    {
        // A folder with Options.ini gives found, not enabled, not hidden; a folder without it
        // gives all three false.
        Assert.Equal(Json(true, false, false), Status(program, null, "--user-folder", Folder("off", ModsOff)));
        Assert.Equal(Json(false, false, false), Status(program, null, "--user-folder", Folder("none", null)));
    }

    [Fact]
    public void StartWithoutFolderLooksAboveTheProgramThenInDocuments()
    {
        string copy = Folder("user/Mods/helper", null);
        foreach (string file in new[] { "TS4Access.exe", "System.Management.Automation.dll", "libuser32.dll.so" })
            File.Copy(Path.Combine(Path.GetDirectoryName(program), file), Path.Combine(copy, file));
        Folder("user", "[options]\nmodsdisabled = 0\nscriptmodsenabled = 1\nshowmodliststartup = 0\n");
        Assert.Equal(Json(true, true, true), Status(Path.Combine(copy, "TS4Access.exe"), null));
        Folder("home/Documents/Electronic Arts/The Sims 4", ModsOff);
        // The program run from its build folder finds nothing above itself, so it uses
        // HOME/Documents/Electronic Arts/The Sims 4; a HOME without that folder gives all false.
        Assert.Equal(Json(true, false, false), Status(program, Path.Combine(root, "home")));
        Assert.Equal(Json(false, false, false), Status(program, Folder("empty", null)));
    }

    [Theory]
    [InlineData("[Options]\nModsDisabled=0\n  scriptmodsenabled  =  1 \nshowmodliststartup = 0\n", true, true)]
    [InlineData("[options]\nmodsdisabled = 0\nshowmodliststartup = 1\n[other]\nscriptmodsenabled = 1\nshowmodliststartup = 0\n", false, false)]
    public void StatusReadsOnlyTheOptionsSection(string options, bool enabled, bool hidden)
    {
        using (HelperBackend backend = new HelperBackend())
        {
            // The apostrophe in the folder name checks that a path containing a quote reaches the
            // backend intact.
            System.Management.Automation.PSObject status = backend.Status(Folder("Bob's folder", options));
            Assert.Equal(enabled, status.Properties["ModsEnabled"].Value);
            Assert.Equal(hidden, status.Properties["StartupModListHidden"].Value);
        }
    }

    [Fact]
    public void EnableSetsTheKeysOnceAndKeepsOtherLines()
    {
        string folder = Folder("user", "[options]\nversion = 7\nmodsdisabled=1\n\n[other]\nscriptmodsenabled = 0\n"), file = Path.Combine(folder, "Options.ini");
        string bare = Folder("bare", "[graphics]\nfps = 60\n");
        using (HelperBackend backend = new HelperBackend())
        {
            Assert.True(backend.Enable(folder));
            // modsdisabled is rewritten in place with its own spacing, the two missing keys go at
            // the end of [options] before the blank line, and [other] stays as it was.
            Assert.Equal(new[] { "[options]", "version = 7", "modsdisabled=0", "scriptmodsenabled = 1", "showmodliststartup = 0", "", "[other]", "scriptmodsenabled = 0" }, File.ReadAllLines(file));
            DateTime written = File.GetLastWriteTimeUtc(file);
            // Waiting over a second means a rewrite would move the timestamp, so the unchanged
            // time shows the second Enable wrote nothing and returned false.
            Thread.Sleep(1100);
            Assert.False(backend.Enable(folder));
            Assert.Equal(written, File.GetLastWriteTimeUtc(file));
            Assert.True(backend.Enable(bare));
            // A file with no [options] section gets one appended at the end, holding all three
            // keys.
            Assert.Equal(new[] { "[graphics]", "fps = 60", "[options]", "modsdisabled = 0", "scriptmodsenabled = 1", "showmodliststartup = 0" }, File.ReadAllLines(Path.Combine(bare, "Options.ini")));
            string none = Folder("none", null);
            Assert.Contains(none, Assert.Throws<InvalidOperationException>(() => backend.Enable(none)).Message);
        }
    }

    [Theory]
    [InlineData(ModsOff, "Script mods are off.", true)]
    [InlineData(null, "Choose your Sims folder to continue.", false)]
    public void WindowShowsTheFolderStatus(string options, string text, bool enabled)
    {
        using (HelperBackend backend = new HelperBackend())
        using (HelperWindow window = new HelperWindow(backend, Folder("user", options)))
        {
            // Row 2 holds the status text, and the control in row 3 is enabled only when
            // Options.ini was found.
            TableLayoutPanel layout = (TableLayoutPanel)window.Controls[0];
            Assert.Equal(text, layout.GetControlFromPosition(0, 2).Text);
            Assert.Equal(enabled, layout.GetControlFromPosition(0, 3).Enabled);
        }
    }

    [Fact]
    public void WindowEnablesModsOnEnterAndClosesOnEsc()
    {
        string folder = Folder("off", ModsOff);
        Process window = Start(program, null, "--user-folder", folder);
        // Return in the focused window enables the mods; OK then closes the confirmation, and
        // Escape closes the window with exit code 0.
        Xdotool("search --sync --name \"TS4 Access Helper\" windowfocus --sync key Return");
        Until(() => Enabled(folder));
        Click("^OK$");
        Xdotool("key Escape");
        Assert.Equal(0, Wait(window));
    }

    [Fact]
    public void WindowChoosesOnlyOptionsIniAndRefreshes()
    {
        string first = Folder("first", ModsOff), second = Folder("second", ModsOff);
        File.WriteAllText(Path.Combine(second, "Other.ini"), ModsOff);
        Process window = Start(program, null, "--user-folder", first);
        // Alt+F opens the Options.ini chooser, into which the path of the wrong file is typed.
        Xdotool("search --sync --name \"TS4 Access Helper\" windowfocus --sync key alt+f");
        Xdotool("search --sync --onlyvisible --name \"^Choose Options.ini\" sleep 0.5 type " + Path.Combine(second, "Other.ini"));
        Xdotool("key Return");
        Click("^OK$");
        // The refused file leaves the folder as it was.
        Click("Enable Script Mods");
        Until(() => Enabled(first));
        Assert.False(Enabled(second));
        Click("^OK$");
        Click("^Choose Sims folder");
        Xdotool("search --sync --onlyvisible --name \"^Choose Options.ini\" sleep 0.5 type " + Path.Combine(second, "Options.ini"));
        Xdotool("key Return");
        // xdotool exits nonzero once no visible chooser is left, which means the second folder was
        // accepted.
        Until(() => Xdotool("search --onlyvisible --name \"^Choose Options.ini\"") != 0);
        Click("Enable Script Mods");
        Until(() => Enabled(second));
        Click("^OK$");
        Xdotool("key Escape");
        Assert.Equal(0, Wait(window));
    }

    [Fact]
    public void BadArgumentShowsCouldNotStartAndExitsWithOne()
    {
        // --user-folder with no value makes the program show a "could not start" message and exit
        // with 1.
        Process helper = Start(program, null, "--user-folder");
        Xdotool("search --sync --onlyvisible --name \"could not start\"");
        Click("^OK$");
        Assert.Equal(1, Wait(helper));
    }
}
