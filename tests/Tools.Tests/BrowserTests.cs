/*
 * Checks that IeConfigurationService writes zone-map values under the current user's Internet
 * settings, and that Restore with the backup it returned removes them again.
 */
using System.Security.Principal;
using Configuration.Browser;
using Microsoft.Win32;
using Xunit;

// 004 IeConfigurationService on Mono's emulated registry (HKU\<user name>, as Mono has no SIDs).
public class BrowserTests
{
    static readonly string Settings = WindowsIdentity.GetCurrent().Name + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet settings\";

    /// <summary>
    /// Yields null when either the key or the value is missing, which is how the tests assert that
    /// something was removed.
    /// </summary>
    static object Value(string key, string name) => Registry.Users.OpenSubKey(Settings + key)?.GetValue(name);

    [Fact]
    public void AddsTheHostToTheIntranetZoneAndUndoesIt()
    {
        // The host tools.intranet.example.test is expected to be stored under its last two labels,
        // with the remaining labels nested below.
        const string domain = @"ZoneMap\Domains\example.test\intranet\tools";
        var before = Value(@"Zones\1", "1A00");
        var service = new IeConfigurationService();

        // Only the URL's https scheme should get a value; the port and path leave no trace in the
        // keys.
        var backup = service.Configure("https://tools.intranet.example.test:8443/app");

        Assert.Equal(1, Value(domain, "https"));
        Assert.Null(Value(domain, "http"));
        // Configure is expected to set 1A00 in zone 1 to 0, so its earlier value is saved first to
        // check Restore against.
        Assert.Equal(0, Value(@"Zones\1", "1A00"));

        service.Restore(backup);
        Assert.Null(Value(domain, "https"));
        Assert.Equal(before, Value(@"Zones\1", "1A00"));
    }

    [Fact]
    public void AnIpAddressGetsOneRangeWhateverTheTimes()
    {
        var service = new IeConfigurationService();
        var first = service.Configure("192.0.2.77");
        // The same address is configured twice, bare and as an http URL with a path, and must
        // still map to a single Ranges entry.
        var second = service.Configure("http://192.0.2.77/x");

        var range = (string)null;
        foreach (var name in Registry.Users.OpenSubKey(Settings + @"ZoneMap\Ranges").GetSubKeyNames())
            if ((string)Value(@"ZoneMap\Ranges\" + name, ":Range") == "192.0.2.77") { Assert.Null(range); range = name; }
        Assert.Equal(1, Value(@"ZoneMap\Ranges\" + range, "http"));
        Assert.Equal(1, Value(@"ZoneMap\Ranges\" + range, "https"));

        // Backups are restored newest first.
        service.Restore(second);
        service.Restore(first);
        Assert.Null(Registry.Users.OpenSubKey(Settings + @"ZoneMap\Ranges\" + range));
    }
}
