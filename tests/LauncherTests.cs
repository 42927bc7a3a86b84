/*
 * Runs the built launcher end to end under mono, with a fresh temporary folder per test, and
 * learns what the launcher handed on from the lines the runtime prints: each arg=, then cwd= and
 * the two PORTABLE_EXECUTABLE_* values. Run starts the process and returns its exit code and both
 * streams. CopyLauncher gives a test its own app folder whose files it may change. Exit code 2
 * marks each refusal the tests expect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts the built StartupBootstrap.exe under mono as a user does, each test in its own temporary
/// folder, with the stand-in runtime printing what it received.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test output folder to src/bin and reuses the name of the folder
    /// above the test's output folder, so the tests run the launcher build that sits beside this
    /// test build.
    /// </summary>
    private static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name));
    private static readonly string PlainLauncher = Path.Combine(Bin, "net48", "StartupBootstrap.exe");
    private static readonly string PortableLauncher = Path.Combine(Bin, "portable", "net48", "StartupBootstrap.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("startup-bootstrap-").FullName;

    /// <summary>
    /// Recursive, since runs leave caches and copied app folders inside.
    /// </summary>
    public void Dispose() { Directory.Delete(temp, true); }

    /// <summary>
    /// Runs the launcher with mono in the temporary folder and kills it after a minute, since a
    /// dialog would wait for a click; environment, when given, is added to the launcher's.
    /// </summary>
    private (int Code, string Output, string Error) Run(string launcher, Dictionary<string, string> environment, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = temp, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(launcher);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // Given entries overwrite inherited variables of the same name; the rest of the
        // environment is kept.
        if (environment != null) foreach (var variable in environment) info.Environment[variable.Key] = variable.Value;
        using (var process = Process.Start(info))
        {
            // Both streams are read before waiting, so a full pipe cannot stall the child while
            // WaitForExit blocks.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // Kill(true) ends the whole process tree; Assert.Fail throws, so no exit code is read
            // from a killed run.
            if (!process.WaitForExit(60000)) { process.Kill(true); Assert.Fail("launcher did not exit: " + string.Join(" ", args)); }
            return (process.ExitCode, output.Result, error.Result);
        }
    }

    /// <summary>
    /// Copies the given build files into an app folder of the temporary folder and returns the
    /// launcher there.
    /// </summary>
    private string CopyLauncher(params string[] files)
    {
        string folder = Directory.CreateDirectory(Path.Combine(temp, "app")).FullName;
        // Files keep their names, so the launcher sits beside whatever is copied with it.
        foreach (string file in files) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return Path.Combine(folder, "StartupBootstrap.exe");
    }

    [Fact]
    public void DirectStartPassesArgumentsUnchangedAndReturnsTheExitCode()
    {
        // A space, an embedded quote and a trailing backslash check that command-line quoting
        // reaches the runtime unchanged; --exit-code=3 makes the runtime return 3.
        var run = Run(PlainLauncher, null, "a b", "c\"d", "e\\", "--selftest-ui", "--exit-code=3");
        Assert.Equal(3, run.Code);
        Assert.Contains("arg=a b\narg=c\"d\narg=e\\\n", run.Output);
        // In a direct start the runtime runs in the launcher's own folder.
        Assert.Contains("cwd=" + Path.GetDirectoryName(PlainLauncher) + "\n", run.Output);
    }

    [Fact]
    public void DirectStartRefusesAChangedRuntimeFile()
    {
        string launcher = CopyLauncher(Directory.GetFiles(Path.GetDirectoryName(PlainLauncher)));
        // Appending one space changes the file's content, which must make the launcher refuse
        // before starting the runtime.
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(launcher), "MangoRuntime.exe.config"), " ");
        var run = Run(launcher, null, "--selftest-ui");
        Assert.Equal(2, run.Code);
        Assert.DoesNotContain("cwd=", run.Output);
        Assert.Contains("软件目录中的运行时文件不完整或已被修改", run.Error);
    }

    [Fact]
    public void SelfTestCacheIsFilledColdThenStartsWarm()
    {
        string root = Path.Combine(temp, "cache");
        var cold = Run(PlainLauncher, null, "--selftest-ui", "--startup-cache-root=" + root);
        // The first run extracts one version folder, named 1.0.0- plus 16 lowercase hex digits.
        string runtimeHome = Assert.Single(Directory.GetDirectories(Path.Combine(root, "runtime")));
        Assert.Matches("^1\\.0\\.0-[0-9a-f]{16}$", Path.GetFileName(runtimeHome));
        Assert.Equal(0, cold.Code);
        Assert.Contains("cwd=" + runtimeHome + "\n", cold.Output);
        // The second run over the same root must be logged as warm=True, the first as warm=False.
        Assert.Equal(0, Run(PlainLauncher, null, "--selftest-ui", "--startup-cache-root=" + root).Code);
        string log = File.ReadAllText(Path.Combine(root, "startup-bootstrap.log"));
        Assert.Contains("warm=False", log);
        Assert.Contains("warm=True", log);
        // A relative cache root is refused with exit code 2.
        Assert.Equal(2, Run(PlainLauncher, null, "--selftest-ui", "--startup-cache-root=relative").Code);
    }

    [Fact]
    public void PortableLauncherExtractsItsPayloadAndRestoresAChangedFile()
    {
        string launcher = CopyLauncher(PortableLauncher);
        string root = Path.Combine(temp, "cache");
        var run = Run(launcher, null, "--selftest-ui", "--startup-cache-root=" + root);
        Assert.Equal(0, run.Code);
        // The portable launcher sets both variables to its own path and folder, not to the
        // extracted copy.
        Assert.Contains("PORTABLE_EXECUTABLE_FILE=" + launcher + "\n", run.Output);
        Assert.Contains("PORTABLE_EXECUTABLE_DIR=" + Path.GetDirectoryName(launcher) + "\n", run.Output);
        string config = Path.Combine(Assert.Single(Directory.GetDirectories(Path.Combine(root, "runtime"))), "MangoRuntime.exe.config");
        string original = File.ReadAllText(config);
        // Overwriting an extracted file must lead the next run to write the original content back.
        File.WriteAllText(config, "changed");
        Assert.Equal(0, Run(launcher, null, "--selftest-ui", "--startup-cache-root=" + root).Code);
        Assert.Equal(original, File.ReadAllText(config));
    }

    [Fact]
    public void PortableLauncherExtractsIntoTheUserCacheAndFallsBackToTheUserProfile()
    {
        string home = Directory.CreateDirectory(Path.Combine(temp, "home")).FullName;
        string launcher = CopyLauncher(PortableLauncher);
        var run = Run(launcher, new Dictionary<string, string> { ["HOME"] = home }, "x");
        Assert.Equal(0, run.Code);
        // With only HOME set, extraction goes under HOME/.local/share/Silver/runtime.
        Assert.Contains("cwd=" + Path.Combine(home, ".local", "share", "Silver", "runtime", "1.0.0-"), run.Output);
        // With MONO_IOMAP=all a local data folder on D:\ is missing, as on a PC without that drive.
        var fallback = Run(launcher, new Dictionary<string, string> { ["HOME"] = home, ["XDG_DATA_HOME"] = "D:\\", ["MONO_IOMAP"] = "all" }, "x");
        Assert.Equal(0, fallback.Code);
        // When that data folder is unavailable, the runtime folder moves under HOME/MangoLauncher.
        Assert.Contains("cwd=" + Path.Combine(home, "MangoLauncher", "runtime", "1.0.0-"), fallback.Output);
    }

    [Fact]
    public void CacheRootThroughASymlinkIsRefused()
    {
        string link = Path.Combine(temp, "link");
        // The cache root is a symbolic link to a real folder, which the launcher must reject with
        // exit code 2.
        Directory.CreateSymbolicLink(link, Directory.CreateDirectory(Path.Combine(temp, "real")).FullName);
        var run = Run(PlainLauncher, null, "--selftest-ui", "--startup-cache-root=" + link);
        Assert.Equal(2, run.Code);
        Assert.DoesNotContain("cwd=", run.Output);
        Assert.Contains("redirected directory", run.Error);
    }
}
