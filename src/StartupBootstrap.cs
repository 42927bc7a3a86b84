/*
 * Launches a bundled runtime executable only after verifying every file listed in an embedded
 * manifest by size and SHA-256 hash. Main parses the manifest and then takes one of two paths.
 * With no payload resource and no test root, it runs the runtime in place from the launcher's
 * folder. Otherwise Prepare copies or unzips the files into a versioned cache under a per-user
 * mutex, and StartRuntime runs the runtime and waits for it. An unreachable cache or a
 * sandbox-killed runtime triggers one retry of the whole sequence under the user profile, and
 * every failure ends in a dialog and exit code 2 unless --selftest-ui is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class StartupBootstrap
{
    /// <summary>
    /// The unchecked cast keeps the high-bit value as a negative int, so it compares directly with
    /// Process.ExitCode.
    /// </summary>
    private const int SandboxCrashExitCode = unchecked((int)0x80000003);
    /// <summary>
    /// One manifest line: relative path, lowercase hex SHA-256 and exact byte length.
    /// </summary>
    private sealed class Entry { public string Path; public string Hash; public long Size; }

    /// <summary>
    /// Used only to trim the launcher's own working set while it waits for the runtime.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    /// <summary>
    /// Shared by Trace; Main points it at the temp folder and Prepare repoints it into the cache
    /// home, so later traces land there.
    /// </summary>
    private static string log;

    /// <summary>
    /// Logging failures are swallowed so tracing can never abort startup, for example when the log
    /// folder is read-only.
    /// </summary>
    private static void Trace(string text) { try { File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); } catch { } }
    /// <summary>
    /// Produces the 64-character lowercase hex form the manifest regex requires, so comparisons are
    /// plain string equality.
    /// </summary>
    private static string Hash(Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    private static string HashFile(string file) { using (var stream = File.OpenRead(file)) return Hash(stream); }

    /// <summary>
    /// Creates a directory and refuses it when it or its existing parent is a reparse point, so the
    /// cache can't be redirected through a junction or link; only the immediate parent is checked,
    /// and the directory itself is checked after creation.
    /// </summary>
    private static void SafeDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new IOException("Invalid runtime directory");
        DirectoryInfo parent = Directory.GetParent(directory);
        if (parent != null && parent.Exists && (parent.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Application directory is a redirected directory: " + parent.FullName);
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Application directory is a redirected directory: " + directory);
    }

    /// <summary>
    /// Resolves a manifest-relative path under root and throws if the result leaves it. E.g. root
    /// C:\c with "a/../../x" becomes C:\x, which lacks the prefix C:\c\ and is refused; the
    /// trailing separator also stops C:\cx from matching.
    /// </summary>
    private static string Child(string root, string relative)
    {
        // Rejects rooted paths, colons and NULs before any normalisation happens.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Contains("\0")) throw new IOException("Invalid runtime path");
        var fullRoot = Path.GetFullPath(root);
        string prefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullChild = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullChild.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Runtime path escapes cache");
        return fullChild;
    }

    /// <summary>
    /// Per-user primary cache root, used whenever no self-test root is given; a machine-wide folder
    /// could be made or changed by another user between the check and the start.
    /// </summary>
    private static string DefaultCacheHome()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Silver");
    }

    /// <summary>
    /// True only when every listed file exists, is not a reparse point, and matches size and hash;
    /// the cheap size check runs before hashing and the first mismatch stops the scan. An empty
    /// list returns true, and a bad path throws from Child instead of returning false.
    /// </summary>
    private static bool Valid(string root, List<Entry> files)
    {
        foreach (var file in files)
        {
            string path = Child(root, file.Path);
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length != file.Size || HashFile(path) != file.Hash) return false;
        }
        return true;
    }

    /// <summary>
    /// Native codes 5 and 32 from a failed process start are counted as denial alongside
    /// UnauthorizedAccessException.
    /// </summary>
    private static bool AccessDenied(Exception error)
    {
        if (error is UnauthorizedAccessException) return true;
        var win32 = error as System.ComponentModel.Win32Exception;
        return win32 != null && (win32.NativeErrorCode == 5 || win32.NativeErrorCode == 32);
    }

    /// <summary>
    /// Broader than AccessDenied: a missing directory or drive also qualifies, so an absent cache
    /// drive leads to the per-user fallback.
    /// </summary>
    private static bool CacheUnavailable(Exception error)
    {
        return AccessDenied(error) || error is DirectoryNotFoundException || error is DriveNotFoundException;
    }

    /// <summary>
    /// Wraps one argument in quotes for the Windows command-line parser: backslashes are doubled
    /// only before a quote or the closing quote, and each embedded quote gets one more. E.g. a\"b
    /// becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value)
    {
        var output = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value)
        {
            // Backslashes are counted, not written, until the next character shows whether they
            // need doubling.
            if (character == '\\') { slashes++; continue; }
            if (character == '"') output.Append('\\', slashes * 2 + 1);
            else output.Append('\\', slashes);
            slashes = 0;
            output.Append(character);
        }
        // Trailing backslashes are doubled so they don't escape the closing quote.
        output.Append('\\', slashes * 2);
        return output.Append('"').ToString();
    }

    /// <summary>
    /// Ensures home\runtime\&lt;version&gt;-&lt;first 16 hex of identity&gt; holds a verified copy
    /// of every manifest file and returns that folder; warm reports whether it was already valid.
    /// Files come from the embedded zip when present, otherwise from source, and progress is passed
    /// by ref so Main can close the window if this throws.
    /// </summary>
    private static string Prepare(string home, string source, Assembly assembly, List<Entry> files, string version, string identity, bool selftest, Stopwatch watch, ref Form progress, out bool warm)
    {
        warm = false;
        SafeDirectory(home);
        log = Path.Combine(home, "startup-bootstrap.log");
        string runtimeBase = Path.Combine(home, "runtime");
        SafeDirectory(runtimeBase);
        // identity is the manifest hash, so a changed manifest with the same version gets a fresh
        // folder.
        string runtimeHome = Path.Combine(runtimeBase, version + "-" + identity.Substring(0, 16));
        SafeDirectory(runtimeHome);
        // Scoped to the user's SID and manifest identity, so two launches of one build by one user
        // never extract into the same folder at once.
        string mutexName = "Local\\MangoRuntime-" + WindowsIdentity.GetCurrent().User.Value + "-" + identity.Substring(0, 16);
        using (var mutex = new Mutex(false, mutexName))
        {
            bool entered = false;
            try
            {
                try { entered = mutex.WaitOne(60000); }
                catch (AbandonedMutexException) { entered = true; }
                if (!entered) throw new IOException("Another launch is preparing this version. Please retry shortly.");
                // Validation runs inside the lock so it sees the finished work of any launch that
                // held it before.
                warm = Valid(runtimeHome, files);
                if (!warm)
                {
                    if (!selftest)
                    {
                        // The window appears only on a cold cache and never in self-test; DoEvents
                        // repaints it because no message loop runs.
                        Application.EnableVisualStyles();
                        progress = new Form();
                        progress.Text = "芒果端辅助";
                        progress.Width = 390; progress.Height = 125;
                        progress.FormBorderStyle = FormBorderStyle.FixedDialog;
                        progress.MaximizeBox = false; progress.MinimizeBox = false;
                        progress.StartPosition = FormStartPosition.CenterScreen;
                        progress.ControlBox = false;
                        progress.Controls.Add(new Label { Left = 20, Top = 20, Width = 340, Text = "正在准备首次启动文件，请稍候" });
                        progress.Show(); Application.DoEvents();
                    }
                    using (var payload = assembly.GetManifestResourceStream("mango.payload"))
                    using (var archive = payload == null ? null : new ZipArchive(payload, ZipArchiveMode.Read))
                    {
                        foreach (var file in files)
                        {
                            string target = Child(runtimeHome, file.Path);
                            SafeDirectory(Path.GetDirectoryName(target));
                            // Unique per process and call; CreateNew below fails rather than
                            // overwrite an existing file.
                            string temp = target + "." + Process.GetCurrentProcess().Id + "." + Guid.NewGuid().ToString("N") + ".tmp";
                            try
                            {
                                var entry = archive == null ? null : archive.GetEntry(file.Path);
                                // With a payload, every manifest path must exist as a zip entry
                                // under exactly the same name.
                                if (archive != null && entry == null) throw new IOException("Runtime manifest entry is missing: " + file.Path);
                                using (var data = archive == null ? File.OpenRead(Child(source, file.Path)) : entry.Open()) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) data.CopyTo(output);
                                // Each file is checked before it takes its real name, so a bad
                                // copy never replaces a good one.
                                if (new FileInfo(temp).Length != file.Size || HashFile(temp) != file.Hash) throw new IOException("Runtime integrity check failed: " + file.Path);
                                if (File.Exists(target))
                                {
                                    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Redirected runtime file");
                                    // A reparse-point target is refused before Replace so the
                                    // write can't follow a link.
                                    File.Replace(temp, target, null);
                                }
                                else File.Move(temp, target);
                            }
                            finally { if (File.Exists(temp)) File.Delete(temp); }
                            // Keeps the progress window responsive between files.
                            if (progress != null) Application.DoEvents();
                        }
                    }
                }
                Trace("runtime ready warm=" + warm + " elapsedMs=" + watch.ElapsedMilliseconds + " cache=" + runtimeHome);
            }
            finally { if (entered) mutex.ReleaseMutex(); if (progress != null) { progress.Close(); progress = null; } }
        }
        return runtimeHome;
    }

    /// <summary>
    /// Requotes the launcher's own arguments, runs the runtime from its own folder, blocks until it
    /// exits and returns its exit code.
    /// </summary>
    private static int StartRuntime(string runtime, string[] args, Assembly assembly, bool embedded)
    {
        var argumentList = new List<string>();
        foreach (string arg in args) argumentList.Add(Quote(arg));
        var info = new ProcessStartInfo(runtime, string.Join(" ", argumentList));
        info.UseShellExecute = false; info.WorkingDirectory = Path.GetDirectoryName(runtime);
        // Only a payload-built launcher tells the runtime where the launcher exe lives, since the
        // runtime then runs from a cache elsewhere.
        if (embedded)
        {
            info.EnvironmentVariables["PORTABLE_EXECUTABLE_FILE"] = assembly.Location;
            info.EnvironmentVariables["PORTABLE_EXECUTABLE_DIR"] = Path.GetDirectoryName(assembly.Location);
        }
        using (var process = Process.Start(info))
        {
            Trace("runtime started pid=" + process.Id);
            try
            {
                // A failure here is ignored; it only affects memory use while waiting.
                using (var current = Process.GetCurrentProcess()) EmptyWorkingSet(current.Handle);
            }
            catch { }
            process.WaitForExit(); Trace("runtime exited code=" + process.ExitCode); return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns the runtime's exit code, or 2 after any unhandled failure.
    /// </summary>
    [STAThread] private static int Main(string[] args)
    {
        // progress lives outside the try so the catch can close a window Prepare left open.
        bool selftest = Array.IndexOf(args, "--selftest-ui") >= 0; Form progress = null;
        try
        {
            // Initial log location; the direct path never moves it.
            log = Path.Combine(Path.GetTempPath(), "MangoStartupBootstrap-error.log");
            var watch = Stopwatch.StartNew();
            var assembly = Assembly.GetExecutingAssembly();
            string source = Path.GetDirectoryName(assembly.Location);
            // A payload resource selects the extract-to-cache path even without a test root.
            bool embedded = assembly.GetManifestResourceInfo("mango.payload") != null;
            string startupCacheRoot = null;
            // The cache-root argument is honoured only in self-test and must be absolute; the last
            // occurrence wins.
            if (selftest)
            {
                foreach (string argument in args)
                {
                    if (!argument.StartsWith("--startup-cache-root=")) continue;
                    startupCacheRoot = argument.Substring("--startup-cache-root=".Length);
                    if (!Path.IsPathRooted(startupCacheRoot)) throw new IOException("Startup test cache must be absolute");
                }
            }
            // The manifest resource is required; a missing one surfaces as an exception caught
            // below.
            string manifestText; using (var reader = new StreamReader(assembly.GetManifestResourceStream("mango.manifest"), Encoding.UTF8)) manifestText = reader.ReadToEnd();
            // identity hashes the manifest text re-encoded as UTF-8 and names both the cache
            // folder and the mutex.
            string identity; using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(manifestText))) identity = Hash(stream);
            // The first line is the version and each further line is hash, size and path separated
            // by tabs; TrimEnd drops trailing blank lines, but a blank line in the middle fails
            // the field count.
            string[] lines = manifestText.TrimEnd().Split('\n');
            // Only major.minor.0 versions pass, since the version becomes part of a folder name.
            string version = lines[0].Trim(); if (!Regex.IsMatch(version, "^\\d+\\.\\d+\\.0$")) throw new IOException("Invalid runtime version");
            var files = new List<Entry>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] fields = lines[i].TrimEnd('\r').Split('\t');
                if (fields.Length != 3 || !Regex.IsMatch(fields[0], "^[a-f0-9]{64}$")) throw new IOException("Invalid runtime manifest");
                // long.Parse throws on a non-numeric size, which also ends in the catch below.
                files.Add(new Entry { Hash = fields[0], Size = long.Parse(fields[1]), Path = fields[2] });
            }
            // Direct mode runs the runtime in place after the same validation.
            if (!embedded && string.IsNullOrWhiteSpace(startupCacheRoot))
            {
                string direct = Child(source, "MangoRuntime.exe");
                if (!Valid(source, files)) throw new IOException("软件目录中的运行时文件不完整或已被修改，请重新解压完整目录");
                Trace("runtime direct start path=" + direct);
                try
                {
                    int directExit = StartRuntime(direct, args, assembly, false);
                    // In direct mode a sandbox crash is not retried in a cache but reported as an
                    // error.
                    if (directExit == SandboxCrashExitCode) throw new IOException("Electron 子进程被 Windows 沙箱终止（退出码 0x80000003）。请将整个软件目录复制到普通用户可写的新目录后重试。");
                    if (directExit != 0 && !selftest) MessageBox.Show("程序启动或运行异常结束（退出码 0x" + directExit.ToString("X8") + ").\n日志：" + log, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return directExit;
                }
                catch (Exception directException)
                {
                    // Only denial is reworded; other failures, including the sandbox error just
                    // thrown, reach the outer catch unchanged.
                    if (!AccessDenied(directException)) throw;
                    Trace("direct runtime access denied: " + direct + " error=" + directException.Message);
                    throw new IOException("无法执行软件目录中的运行时文件：" + direct + "。请将整个软件目录复制到普通用户可写的新目录后重试。", directException);
                }
            }
            string cacheRoot = string.IsNullOrWhiteSpace(startupCacheRoot) ? DefaultCacheHome() : Path.GetFullPath(startupCacheRoot);
            Trace("start version=" + version + " source=" + assembly.Location + " cacheRoot=" + cacheRoot);
            string runtimeHome = null;
            Exception accessException = null;
            int exitCode = 0;
            try
            {
                // A failure in either Prepare or StartRuntime counts as one failed attempt.
                runtimeHome = Prepare(cacheRoot, source, assembly, files, version, identity, selftest, watch, ref progress, out _);
                exitCode = StartRuntime(Path.Combine(runtimeHome, "MangoRuntime.exe"), args, assembly, embedded);
            }
            catch (Exception cacheException)
            {
                // Self-test never falls back, so a test with a bad root fails outright.
                if (!CacheUnavailable(cacheException) || selftest) throw;
                accessException = cacheException;
                Trace("primary runtime cache unavailable: " + cacheRoot + " error=" + cacheException.Message);
            }
            if (accessException != null || exitCode == SandboxCrashExitCode)
            {
                if (!selftest)
                {
                    string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    string fallback = string.IsNullOrWhiteSpace(userProfile) ? null : Path.Combine(userProfile, "MangoLauncher");
                    // Skips the retry when the fallback resolves to the first attempt's folder,
                    // which would only repeat it.
                    if (!string.IsNullOrWhiteSpace(fallback) && !string.Equals(Path.GetFullPath(cacheRoot), Path.GetFullPath(fallback), StringComparison.OrdinalIgnoreCase))
                    {
                        Trace((accessException != null ? "runtime access denied" : "runtime sandbox crash code=0x80000003") + "; retrying user cache=" + fallback);
                        try
                        {
                            runtimeHome = Prepare(fallback, source, assembly, files, version, identity, selftest, watch, ref progress, out _);
                            exitCode = StartRuntime(Path.Combine(runtimeHome, "MangoRuntime.exe"), args, assembly, embedded);
                            // Clearing the error marks the retry as completed even if the runtime
                            // exited nonzero; exitCode carries that result.
                            accessException = null;
                        }
                        catch (Exception fallbackException)
                        {
                            // Other failures during the retry propagate to the outer catch.
                            if (!CacheUnavailable(fallbackException)) throw;
                            accessException = fallbackException;
                            Trace("fallback runtime access denied: " + fallback + " error=" + fallbackException.Message);
                        }
                    }
                }
            }
            // Reached with an error when the fallback also failed or was skipped.
            if (accessException != null) throw new IOException("无法执行运行时文件：" + runtimeHome + "。" + cacheRoot + " 或备用用户缓存均被 Windows 拒绝访问，请检查目录权限后重试。", accessException);
            if (exitCode == SandboxCrashExitCode) throw new IOException("Electron 子进程被 Windows 沙箱终止（退出码 0x80000003）。已尝试 " + cacheRoot + " 和当前用户目录缓存，请检查目录权限后重试。");
            // A nonzero exit other than the sandbox code is reported but still returned unchanged.
            if (exitCode != 0 && !selftest) MessageBox.Show("程序启动或运行异常结束（退出码 0x" + exitCode.ToString("X8") + ").\n日志：" + log, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return exitCode;
        }
        catch (Exception exception)
        {
            // stderr and the log get the full exception, while the dialog shows only the message
            // and log path.
            Console.Error.WriteLine(exception.ToString());
            Trace("failed " + exception);
            if (progress != null) progress.Close();
            if (!selftest) MessageBox.Show(exception.Message + "\n请将便携文件或整个解压目录放到普通用户目录再试，不需修改系统安全策略。\n" + log, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }
}
