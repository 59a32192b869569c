/*
 * xUnit tests that check the client in two ways: they run the built executable as a child process,
 * and they call its updater, JSON and launcher helpers directly. Start runs the assembly with its
 * standard output redirected and can point XDG_DATA_HOME at a temporary home. Manifest builds
 * update-manifest bytes in which only the schema, version, code and URL change. The tests cover
 * the launch command, the self-test report, manifest checks, strict JSON parsing, bounded copying,
 * refusing to download a release that is not newer, checking helper arguments and creating
 * shortcuts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

public class ClientTests
{
    private static byte[] Manifest(int schemaVersion, string version, int versionCode, string url)
    {
        // The hash of 64 'a' characters and the size of 4096 are fixed. The Chinese notes check
        // that UTF-8 text survives parsing. Values are joined without escaping, so callers must
        // not pass quotes or backslashes.
        return Encoding.UTF8.GetBytes("{\"schemaVersion\":" + schemaVersion + ",\"windows\":{\"version\":\""
            + version + "\",\"versionCode\":" + versionCode + ",\"url\":\"" + url + "\",\"sha256\":\""
            + new string('a', 64) + "\",\"bytes\":4096,\"notes\":\"修复问题\"}}");
    }

    private static Process Start(string arguments, string dataHome)
    {
        var info = new ProcessStartInfo(typeof(ClientUpdater).Assembly.Location, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        if (dataHome != null)
        {
            // The launch test puts a fake chrome.exe under this directory, so the client is
            // expected to look for Chrome there.
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        }
        return Process.Start(info);
    }

    [Fact]
    public void StartOpensWorkspaceInChromeAppWindow()
    {
        var home = Path.Combine(Path.GetTempPath(), "fangantong-test-" + Guid.NewGuid().ToString("N"));
        var chrome = Path.Combine(home, "Google", "Chrome", "Application", "chrome.exe");
        var log = Path.Combine(home, "arguments");
        Directory.CreateDirectory(Path.GetDirectoryName(chrome));
        // The script writes its arguments to a .part file and then renames it, so the poll below
        // never reads a half-written log.
        File.WriteAllText(chrome, "#!/bin/sh\necho \"$@\" > " + log + ".part && mv " + log + ".part " + log + "\n");
        Process.Start("chmod", "+x " + chrome).WaitForExit();
        using (var client = Start("", home))
        {
            try
            {
                // This polls for up to 60 seconds in 200 ms steps. If the log never appears,
                // ReadAllText throws and the test fails.
                for (var waited = 0; !File.Exists(log) && waited < 60000; waited += 200)
                {
                    Thread.Sleep(200);
                }
                Assert.Equal("--app=https://workspace.example/login", File.ReadAllText(log).Trim());
            }
            finally
            {
                // The client may still be running after it starts Chrome, so it is killed before
                // the temporary home is deleted.
                client.Kill();
                Directory.Delete(home, true);
            }
        }
    }

    [Fact]
    public void SelfTestReportsLoginAddress()
    {
        using (var process = Start("--self-test", null))
        {
            var report = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // StartsWith lets the report carry more fields after the URL.
            Assert.StartsWith("{\"ok\":true,\"url\":\"https://workspace.example/login\"", report);
        }
    }

    [Fact]
    public void ParseManifestReadsRelease()
    {
        var release = ClientUpdater.ParseManifest(Manifest(1, "1.3.2026.1017", 2026101701, ClientUpdater.ExeUrl));
        Assert.Equal("1.3.2026.1017", release.Version);
        Assert.Equal(2026101701, release.VersionCode);
        Assert.Equal(ClientUpdater.ExeUrl, release.Url);
        Assert.Equal(new string('a', 64), release.Sha256);
        Assert.Equal(4096, release.Bytes);
        Assert.Equal("修复问题", release.Notes);
    }

    [Fact]
    public void ParseManifestRejectsUnsupportedUntrustedAndInconsistentManifests()
    {
        // Each entry should fail for one reason: schema 2, a URL other than ExeUrl, a version
        // string that does not match its versionCode (two cases), or a zero buffer one byte over
        // MaxManifestBytes.
        var manifests = new[]
        {
            Manifest(2, "1.3.2026.1017", 2026101701, ClientUpdater.ExeUrl),
            Manifest(1, "1.3.2026.1017", 2026101701, "https://updates.example/downloads/other.exe"),
            Manifest(1, "1.3.2026.1015", 2026101701, ClientUpdater.ExeUrl),
            Manifest(1, "1.3.2026.1016", 2026101501, ClientUpdater.ExeUrl),
            new byte[ClientUpdater.MaxManifestBytes + 1]
        };
        foreach (var manifest in manifests)
        {
            Assert.Throws<InvalidDataException>(() => ClientUpdater.ParseManifest(manifest));
        }
    }

    [Fact]
    public void StrictJsonRejectsDuplicateKeysLeadingZerosAndTrailingData()
    {
        foreach (var text in new[] { "{\"a\":1,\"a\":2}", "{\"a\":01}", "{\"a\":1} x" })
        {
            Assert.Throws<InvalidDataException>(() => StrictJson.Parse(text));
        }
    }

    [Fact]
    public void CopyBoundedEnforcesLimitAndExpectedSize()
    {
        var copy = new MemoryStream();
        // Arguments are source, destination, limit and expected size. 100 bytes with limit 100 and
        // expected 100 passes. 101 bytes breaks the limit even with -1 as the expected size. 99
        // bytes falls short of 100.
        ClientUpdater.CopyBounded(new MemoryStream(new byte[100]), copy, 100, 100);
        Assert.Equal(100, copy.Length);
        Assert.Throws<InvalidDataException>(() => ClientUpdater.CopyBounded(new MemoryStream(new byte[101]), new MemoryStream(), 100, -1));
        Assert.Throws<InvalidDataException>(() => ClientUpdater.CopyBounded(new MemoryStream(new byte[99]), new MemoryStream(), 100, 100));
    }

    [Fact]
    public void DownloadRefusesReleaseThatIsNotNewer()
    {
        // A release equal to the current version and code must be refused.
        var release = new ClientRelease { Version = ClientUpdater.CurrentVersion, VersionCode = ClientUpdater.CurrentVersionCode, Url = ClientUpdater.ExeUrl, Sha256 = new string('a', 64), Bytes = 4096, Notes = "" };
        Assert.Throws<InvalidDataException>(() => ClientUpdater.Download(release));
    }

    [Fact]
    public void ApplyUpdateHelperRejectsMalformedArguments()
    {
        // A pipe name and arguments that cannot be parsed should make the helper exit with code
        // 10.
        using (var process = Start("--apply-update not-a-pipe 1 2 short", null))
        {
            process.WaitForExit();
            Assert.Equal(10, process.ExitCode);
        }
    }

    [Fact]
    public void ShortcutRefusesMissingFolder()
    {
        var missing = Path.Combine(Path.GetTempPath(), "fangantong-missing-" + Guid.NewGuid().ToString("N"));
        // A folder that does not exist must raise IOException.
        Assert.Throws<IOException>(() => Launcher.CreateShortcutInDirectory(missing));
    }
}
