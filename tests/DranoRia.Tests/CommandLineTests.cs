using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace DranoRia.Tests {

public class CommandLineTests {
    /// <summary>Runs one of the built programs as users do, and returns its exit code.</summary>
    internal static int Run(string exe, out string output, params string[] args) {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        string line = string.Join(" ", args.Select(a => "\"" + a + "\""));
        bool mono = Type.GetType("Mono.Runtime") != null;
        ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : path, mono ? "\"" + path + "\" " + line : line);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi)) {
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    internal static string NewDir() {
        string dir = Path.Combine(Path.GetTempPath(), "dranoria-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    internal static string[] Names(string zip) {
        using (ZipArchive z = new ZipArchive(File.OpenRead(zip)))
            return z.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void ZiptoolPacksAFolderReplacingAnOldArchive() {
        string dir = NewDir(), src = Path.Combine(dir, "src"), zip = Path.Combine(dir, "out.zip");
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Combine(src, "a.txt"), "a");
        File.WriteAllText(Path.Combine(src, "b.txt"), "b");
        File.WriteAllText(zip, "an older archive");
        string output;
        Assert.Equal(0, Run("ziptool.exe", out output, zip, src));
        Assert.Equal(new[] { "a.txt", "b.txt" }, Names(zip));
    }

    [Fact]
    public void ZiptoolRefusesWrongUsageAndAMissingFolder() {
        string output, missing = Path.Combine(NewDir(), "none");
        Assert.Equal(1, Run("ziptool.exe", out output, "only.zip"));
        Assert.Contains("Usage: ZIPTOOL archive.zip directory-path", output);
        Assert.Equal(1, Run("ziptool.exe", out output, Path.Combine(missing, "x.zip"), missing));
        Assert.Contains(missing + " is not a valid file or directory.", output);
    }

    [Fact]
    public void PackWritesTheGivenFileAndFolderAndExitsTwoWhenNothingIsFound() {
        string dir = NewDir(), zip = Path.Combine(dir, "out.zip");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(dir, "d"));
        File.WriteAllText(Path.Combine(dir, "d", "x.txt"), "x");
        string output;
        Assert.Equal(0, Run("DranoRia.exe", out output, "--pack", zip, Path.Combine(dir, "a.txt"), Path.Combine(dir, "d")));
        Assert.Equal(new[] { "a.txt", "d/", "d/x.txt" }, Names(zip));
        Assert.Equal(2, Run("DranoRia.exe", out output, "--pack", Path.Combine(dir, "b.zip"), Path.Combine(dir, "none")));
    }

    [Fact]
    public void ExtractWritesTheFilesAndExitsFourForANonZip() {
        string dir = NewDir(), zip = Path.Combine(dir, "in.zip"), dest = Path.Combine(dir, "out");
        using (ZipArchive z = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
        using (StreamWriter w = new StreamWriter(z.CreateEntry("d/x.txt").Open()))
            w.Write("content");
        string output;
        Assert.Equal(0, Run("DranoRia.exe", out output, "--extract", zip, dest));
        Assert.Equal("content", File.ReadAllText(Path.Combine(dest, "d", "x.txt")));
        File.WriteAllText(Path.Combine(dir, "bad.zip"), "this is not a zip");
        Assert.Equal(4, Run("DranoRia.exe", out output, "--extract", Path.Combine(dir, "bad.zip"), dest));
    }

    [Fact]
    public void SelfTestPasses() {
        string output;
        Assert.Equal(0, Run("DranoRia.exe", out output, "--selftest", NewDir()));
    }
}

}
