/*
 * Static helpers for the tool tests: paths in the test output folder, unique scratch folders, a
 * stubs/ lookup, and running a built executable under mono with extra environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;

// Helpers: run a built program under Mono, make a scratch folder, find the checkout's stubs/.
static class Run
{
    public static string Bin(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

    public static string TempDir()
    {
        // The GUID in N format makes each folder name unique, so parallel tests never share a
        // folder.
        var dir = Path.Combine(Path.GetTempPath(), "tools-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Stubs(string name)
    {
        // Same upward search from the output folder as Stubs.Dir.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", name))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs", name);
    }

    public static int Mono(string exe, string args, params (string, string)[] env)
    {
        // Only the executable path is quoted here; args are appended as given, so callers quote
        // their own values.
        var psi = new ProcessStartInfo("mono", "\"" + Bin(exe) + "\" " + args) { UseShellExecute = false };
        // Each pair adds to or overrides the environment the child inherits.
        foreach (var (k, v) in env) psi.EnvironmentVariables[k] = v;
        using (var p = Process.Start(psi))
        {
            // Waits at most one minute before the exit code is read.
            p.WaitForExit(60000);
            return p.ExitCode;
        }
    }
}
