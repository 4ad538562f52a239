/*
 * Runs the launcher end to end under mono in throwaway folders and checks its console output and
 * the files it leaves behind. Folder builds each scenario, Busy makes a file look locked by
 * running a copy of sleep under that name, and Run starts the launcher there and returns all of
 * its standard output. Each test builds the folder, then starts any busy process, then runs the
 * launcher. Where a busy process is used, the test kills it only after Run returns, so the
 * launcher's waiting is what gets measured.
 */
using System;
using System.IO;
using System.Diagnostics;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The test output folder, which must hold both Launcher.exe and MyComicCollector.exe.
    /// </summary>
    static readonly string Built = AppContext.BaseDirectory;

    // A fresh folder with the launcher, an update/ folder and, withApp, the stand-in app.
    static string Folder(bool withApp = true)
    {
        string dir = Directory.CreateTempSubdirectory("launcher").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "update"));
        File.Copy(Path.Combine(Built, "Launcher.exe"), Path.Combine(dir, "Launcher.exe"));
        if (withApp)
            File.Copy(Path.Combine(Built, "MyComicCollector.exe"), Path.Combine(dir, "MyComicCollector.exe"));
        return dir;
    }

    // Starts a copy of /bin/sleep as dir/name: Linux keeps a running native program from being
    // opened for writing, which the launcher sees as a locked file.
    static Process Busy(string dir, string name, int seconds)
    {
        string path = Path.Combine(dir, name);
        File.Copy("/bin/sleep", path, true); // keeps its execute bits
        return Process.Start(path, seconds.ToString());
    }

    static string Run(string dir, string args = "")
    {
        var start = new ProcessStartInfo("mono", ("Launcher.exe " + args).Trim())
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
        };
        start.Environment["MONO_IOMAP"] = "all";
        using var launcher = Process.Start(start)!;
        // The stand-in inherits the pipe, so this reads its line too.
        string output = launcher.StandardOutput.ReadToEnd();
        // Reading to the end before waiting keeps a full pipe from blocking the child while the
        // test waits on it.
        launcher.WaitForExit();
        return output;
    }

    [Fact]
    public void StartsTheAppWithNoArgument()
    {
        string output = Run(Folder());
        Assert.Contains("Starting MyComicCollector.exe...", output);
        // With (?m), the $ matches at the line end, so this passes only when nothing follows
        // "with: ", meaning the app got no arguments.
        Assert.Matches("(?m)MyComicCollector started with: $", output);
    }

    [Fact]
    public void UpdatesOnceTheAppHasClosed()
    {
        string dir = Folder();
        File.Move(Path.Combine(dir, "MyComicCollector.exe"), Path.Combine(dir, "update", "MyComicCollector.exe"));
        File.WriteAllText(Path.Combine(dir, "update", "data.txt"), "new");
        File.WriteAllText(Path.Combine(dir, "data.txt"), "old");
        // The lock lasts two seconds: the launcher first finds the app busy, then copies the
        // update once sleep exits.
        using var app = Busy(dir, "MyComicCollector.exe", 2);

        string output = Run(dir, "xyzzyx");

        Assert.Contains("MyComicCollector is still working.", output);
        Assert.Contains("Ok!", output);
        Assert.Contains("MyComicCollector.exe - ok", output);
        Assert.Contains("data.txt - ok", output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "data.txt")));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "update")));
        // The busy program was /bin/sleep: this line comes from the copied stand-in.
        Assert.Contains("MyComicCollector started with: -afterupdate", output);
    }

    [Fact]
    public void GivesUpWhenTheAppStaysBusy()
    {
        string dir = Folder(false);
        File.WriteAllText(Path.Combine(dir, "update", "data.txt"), "new");
        using var app = Busy(dir, "MyComicCollector.exe", 30);
        var clock = Stopwatch.StartNew();

        string output = Run(dir, "xyzzyx");

        app.Kill();
        // Sleep runs for 30 seconds, so an exit within this range means the launcher gave up on
        // its own after waiting.
        Assert.InRange(clock.Elapsed.TotalSeconds, 11, 25);
        Assert.Contains("Waiting", output);
        Assert.Contains("Failed!", output);
        Assert.DoesNotContain("Starting", output);
        // Giving up must copy nothing.
        Assert.False(File.Exists(Path.Combine(dir, "data.txt")));
    }

    [Fact]
    public void AFailedCopyStartsNothing()
    {
        string dir = Folder();
        File.WriteAllText(Path.Combine(dir, "update", "tool"), "new");
        // Only the copy of tool fails here; the app itself is free.
        using var tool = Busy(dir, "tool", 10);

        string output = Run(dir, "xyzzyx");

        tool.Kill();
        Assert.Contains("Update failed!", output);
        Assert.DoesNotContain("Starting", output);
    }

    [Fact]
    public void DoesNothingWithoutTheApp()
    {
        string dir = Folder(false);
        File.WriteAllText(Path.Combine(dir, "update", "data.txt"), "new");

        // Without the app, the launcher prints nothing and leaves the update untouched.
        Assert.Equal("", Run(dir, "xyzzyx"));
        Assert.True(File.Exists(Path.Combine(dir, "update", "data.txt")));
    }
}
