/*
 * Runs RegistrationForm.exe with the stub opener first on PATH and compares the one URL it logged.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

// 020 RegistrationForm.exe opens the registration page; the xdg-open stand-in (stubs/xdg-open) records the URL.
public class RegistrationFormTests
{
    [Fact]
    public void OpensTheRegistrationPage()
    {
        var log = Path.Combine(Run.TempDir(), "urls");
        // Putting the stub folder first makes it win over any real xdg-open on PATH.
        var path = Run.Stubs("xdg-open") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

        Assert.Equal(0, Run.Mono("RegistrationForm.exe", "", ("PATH", path), ("XDG_OPEN_LOG", log)));

        // The log need not exist yet when the exit code comes back, so it is polled up to 50 times
        // at 100 ms, about five seconds.
        for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Equal("http://www.vendor.example/lp/software_registration.html", File.ReadAllText(log).Trim());
    }
}
