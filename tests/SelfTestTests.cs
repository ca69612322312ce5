/*
 * Runs the built program with --selftest under mono, each time with a fresh XDG_DATA_HOME, and
 * checks its one-line PASS or FAIL output, its exit code, the downloaded files and the log. Site
 * changes a file the download site serves for the length of a using block and restores its bytes
 * on Dispose, so later tests see the real file again. Each bad download is paired with the message
 * the program must print. A home that already holds good copies must still pass, and a fresh home
 * must fail without keeping the bad file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Swaps a file that the download site stand-in serves, which reads it at each request, and puts
/// the original back when disposed.
/// </summary>
sealed class Site : IDisposable {
    readonly string path;
    readonly byte[] original;

    Site(string name, Func<byte[], byte[]> change) {
        // Climbs from the test binary's folder to the first parent holding stubs; if none does,
        // GetDirectoryName ends at null and Path.Combine throws.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        path = Path.Combine(dir, "stubs", "out", "www", name);
        // The original bytes are read before the change is written, so that Dispose can put them
        // back.
        original = File.ReadAllBytes(path);
        File.WriteAllBytes(path, change(original));
    }

    public static Site Serve(string name, Func<byte[], byte[]> change) {
        return new Site(name, change);
    }

    public void Dispose() {
        File.WriteAllBytes(path, original);
    }
}

public class SelfTestTests {
    /// <summary>Runs the program's --selftest as a user does, with its data under home.</summary>
    static string SelfTest(string home, out int exitCode) {
        // The assembly path is quoted so that a folder name with spaces stays one argument.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(KurForm).Assembly.Location + "\" --selftest");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        using (Process p = Process.Start(start)) {
            // Stdout is read to the end before WaitForExit, so the child can't block on a full
            // pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            return output;
        }
    }

    static string NewHome() {
        // A new GUID for each home keeps runs from sharing downloads.
        string home = Path.Combine(Path.GetTempPath(), "caltatec-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    [Fact]
    public void SelfTestDownloadsChecksAndPasses() {
        string home = NewHome();
        int exitCode;
        string output = SelfTest(home, out exitCode);
        Assert.Equal("PASS localIp=" + Helper.LocalIp(), output.Trim());
        Assert.Equal(0, exitCode);
        string data = Path.Combine(home, "CaltatecConsole", "samsung");
        Assert.True(File.Exists(Path.Combine(data, "kur", "CaltatecSamsung.exe")));
        Assert.True(File.Exists(Path.Combine(data, "kur", "Caltatec.wgt")));
        // The helper's stderr goes to the log.
        Assert.Contains("helper selftest --wgt", File.ReadAllText(Path.Combine(home, "CaltatecConsole", "logs", "samsung.log")));
    }

    [Fact]
    public void BadDownloadsAreRefusedAndGoodCopiesReused() {
        string cachedHome = NewHome();
        int exitCode;
        // This home ends up holding good copies, which each case below checks are reused.
        SelfTest(cachedHome, out exitCode);
        Assert.Equal(0, exitCode);

        // The three cases are one extra byte, a cut to 500 bytes, and a zero-filled file of 2 MiB
        // plus one byte (2,097,153), each paired with the message the program must print.
        var cases = new[] {
            Tuple.Create<Func<byte[], byte[]>, string>(b => b.Concat(new byte[] { 1 }).ToArray(), "İnen dosya bozuk (Caltatec.wgt)."),
            Tuple.Create<Func<byte[], byte[]>, string>(b => b.Take(500).ToArray(), "Kurulum dosyası inemedi."),
            Tuple.Create<Func<byte[], byte[]>, string>(b => new byte[2 * 1024 * 1024 + 1], "İnen dosya beklenenden büyük."),
        };
        foreach (var c in cases) {
            using (Site.Serve("Caltatec.wgt", c.Item1)) {
                // A cached copy whose hash matches is used without asking the site.
                Assert.StartsWith("PASS", SelfTest(cachedHome, out exitCode));

                string home = NewHome();
                string output = SelfTest(home, out exitCode);
                // A fresh home has nothing cached, so it downloads the changed file and must
                // report the matching exception.
                Assert.StartsWith("FAIL System.Exception: " + c.Item2, output);
                Assert.Equal(1, exitCode);
                // The refused package must not be left in the cache.
                Assert.False(File.Exists(Path.Combine(home, "CaltatecConsole", "samsung", "kur", "Caltatec.wgt")));
            }
        }
    }
}
