/*
 * Runs CalnoTo.exe under Mono against fresh source and install folders and checks which licence
 * files end up in the install folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// 039 CalnoTo.exe "<a.lic;b.lic>" "<installDir>" downgrade=true|false, run from its start under Mono.
public class CalnoToTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own two folders.
    /// </summary>
    private readonly string _src = Run.TempDir(), _inst = Run.TempDir();

    /// <summary>
    /// Each file's content is its own name, so reading a file shows which original landed there.
    /// </summary>
    private string Lic(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, name);
        return path;
    }

    private int CalnoTo(string files, string downgrade) => Run.Mono("CalnoTo.exe", $"\"{files}\" \"{_inst}\" {downgrade}");

    [Fact]
    public void CopiesEachListedFileAndSkipsEmptyEntries()
    {
        Lic(_inst, "other.lic");
        // The list has an empty entry between a and b and a trailing semicolon; both must be
        // skipped, and files already installed stay.
        Assert.Equal(0, CalnoTo(Lic(_src, "a.lic") + ";;" + Lic(_src, "b.lic") + ";", "downgrade=false"));

        Assert.Equal("a.lic", File.ReadAllText(Path.Combine(_inst, "a.lic")));
        Assert.Equal("b.lic", File.ReadAllText(Path.Combine(_inst, "b.lic")));
        Assert.True(File.Exists(Path.Combine(_inst, "other.lic")));
    }

    [Fact]
    public void DowngradeSetsAsideEveryLicenceButTheLightOne()
    {
        Lic(_inst, "old.lic");
        Lic(_inst, "old.bak");
        Lic(_inst, "BravaTia_Light.lic");
        // Upper case TRUE also counts as a downgrade.
        Assert.Equal(0, CalnoTo(Lic(_src, "new.lic"), "downgrade=TRUE"));

        // old.bak already exists, so old.lic is expected to become old.bak(2); the copied new.lic
        // also ends as new.bak, and only the Light licence stays as .lic.
        Assert.Equal(new[] { "BravaTia_Light.lic", "new.bak", "old.bak", "old.bak(2)" },
            Directory.GetFiles(_inst).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("old.lic", File.ReadAllText(Path.Combine(_inst, "old.bak(2)")));
    }

    [Theory]
    [InlineData("downgrade=")]
    [InlineData("")]
    public void WithoutADowngradeValueNothingIsCopied(string downgrade)
    {
        // An empty value, or no argument at all, still exits 0 but copies nothing.
        Assert.Equal(0, CalnoTo(Lic(_src, "a.lic"), downgrade));
        Assert.Empty(Directory.GetFiles(_inst));
    }
}
