/*
 * Stand-in for the real bundled runtime (an Electron program) that StartupBootstrap verifies and
 * starts: prints each argument on its own line, its working directory and the two
 * PORTABLE_EXECUTABLE_* variables, then exits with N for an argument --exit-code=N, else 0.
 */
using System;
using System.IO;

internal static class MangoRuntime
{
    private static int Main(string[] args)
    {
        int exitCode = 0;
        foreach (string arg in args)
        {
            Console.WriteLine("arg=" + arg);
            if (arg.StartsWith("--exit-code=")) exitCode = int.Parse(arg.Substring("--exit-code=".Length));
        }
        Console.WriteLine("cwd=" + Directory.GetCurrentDirectory());
        Console.WriteLine("PORTABLE_EXECUTABLE_FILE=" + Environment.GetEnvironmentVariable("PORTABLE_EXECUTABLE_FILE"));
        Console.WriteLine("PORTABLE_EXECUTABLE_DIR=" + Environment.GetEnvironmentVariable("PORTABLE_EXECUTABLE_DIR"));
        return exitCode;
    }
}
