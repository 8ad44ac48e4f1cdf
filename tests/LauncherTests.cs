/*
 * Runs launcher.exe under mono with LOCALAPPDATA pointed at a fresh temp directory, then checks
 * its output, exit code and the cache it leaves there. Start launches the process and Finish
 * collects stdout and the exit code. The tests expect each argument printed on its own line after
 * the working directory, and an exit code equal to the argument count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class LauncherTests {
    /// <summary>
    /// Climbs four levels from the test output folder, so the launcher's Debug build must already
    /// exist.
    /// </summary>
    static readonly string LauncherExe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/launcher.exe"));
    const string CacheRoot = "DralaRa/Portable/GarroVia.0";
    const string CacheFolder = CacheRoot + "/4759c250d72efc2a9d4bf0241364f778";

    static string TempDir() {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    static Process Start(string local, string workingDirectory, params string[] args) {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
        start.ArgumentList.Add(LauncherExe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // LOCALAPPDATA decides where the launcher writes its cache.
        start.Environment["LOCALAPPDATA"] = local;
        return Process.Start(start);
    }

    static (int Code, string Output) Finish(Process process) {
        // Reading starts before waiting so a full output pipe cannot stall the launcher.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "the launcher did not exit");
        return (process.ExitCode, output.Result);
    }

    [Fact]
    public void LaunchPassesWorkingDirectoryAndArgumentsUnchanged() {
        var local = TempDir();
        var cwd = TempDir();
        // A trailing backslash, embedded quotes, an empty string and a space check that quoting
        // preserves arguments.
        string[] args = { @"a\", "say \"hi\"", "", "x y" };
        var (code, output) = Finish(Start(local, cwd, args));
        // SkipLast drops the empty piece after the final newline.
        Assert.Equal(new[] { cwd }.Concat(args), output.Split('\n').SkipLast(1));
        Assert.Equal(4, code);
        Assert.True(File.Exists(Path.Combine(local, CacheFolder, "GarroVia.0.exe")));
    }

    [Fact]
    public void ConcurrentLaunchersShareOneCacheThatLaterRunsReuse() {
        var local = TempDir();
        // Both launchers start before either finishes, so they race to build the cache.
        var first = Start(local, local, "1");
        var second = Start(local, local, "2");
        Assert.Equal(1, Finish(first).Code);
        Assert.Equal(1, Finish(second).Code);
        Assert.Equal(new[] { Path.Combine(local, CacheFolder) }, Directory.GetFileSystemEntries(Path.Combine(local, CacheRoot)));

        // The surviving marker shows the later run reused the folder instead of rebuilding it.
        var marker = Path.Combine(local, CacheFolder, "marker");
        File.WriteAllText(marker, "");
        Assert.Equal(0, Finish(Start(local, local)).Code);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public void FailureShowsErrorDialogAndExitsWithOne() {
        // LOCALAPPDATA names a plain file, so the cache cannot be created.
        var local = Path.Combine(TempDir(), "file");
        File.WriteAllText(local, "");
        var launcher = Start(local, Path.GetTempPath());
        // Waits for the GarroVia.0 error window and presses Return to dismiss it.
        var close = Process.Start("xdotool", new[] { "search", "--sync", "--name", @"^GarroVia\.0$", "windowfocus", "--sync", "key", "Return" });
        Assert.True(close.WaitForExit(60000), "no window named GarroVia.0 appeared");
        Assert.Equal(1, Finish(launcher).Code);
    }
}
