/*
 * Finds the named folder under the checkout's stubs/ by climbing from the test output folder, then
 * runs its start.sh with sh and fails the caller if the script exits non-zero.
 */
using System;
using System.Diagnostics;
using System.IO;

// Starts a stand-in from the checkout's stubs/ folder (its start.sh is idempotent).
static class Stubs
{
    public static string Dir(string name)
    {
        // Climbs parent by parent, so the lookup works however deep the build output sits.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", name))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs", name);
    }

    public static void Start(string name)
    {
        using (var p = Process.Start(new ProcessStartInfo("sh", Path.Combine(Dir(name), "start.sh")) { UseShellExecute = false }))
        {
            p.WaitForExit(300000);
            if (p.ExitCode != 0) throw new InvalidOperationException(name + " stand-in did not start");
        }
    }
}
