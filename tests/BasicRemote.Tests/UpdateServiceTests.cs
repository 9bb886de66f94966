/*
 * Runs the built program under mono from a copy in a per-test folder under Home, with a profile of
 * its own, and checks the update flow through the update.log that this profile writes. Build
 * copies the build output and sets version.txt, and Release zips a build and writes
 * build-info.json with the zip's SHA-256. Run starts a process with extra environment variables,
 * and Dispose kills whatever was started, including the copies that an update logs. The last test
 * calls UpdateService.IsNewer directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BasicRemote.Tests;

// Each test runs the built program as a user would: an installed copy outside the source tree, with
// a settings folder of its own.
[Collection("settings folder")]
public class UpdateServiceTests : Sandboxed, IDisposable
{
    /// <summary>
    /// Folders and the profile are made per test, so the tests in this class do not share an
    /// install or a log.
    /// </summary>
    readonly string _root = Path.Combine(Home, "update-" + Guid.NewGuid().ToString("N"));
    readonly string _profile = "update-" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly List<Process> _started = new();

    string Install => Path.Combine(_root, "app");
    string Log => Path.Combine(Home, "BasicRemote-" + _profile, "update.log");
    string LogText => File.Exists(Log) ? File.ReadAllText(Log) : "";

    // The build output, with its version.txt saying the given version.
    string Build(string dir, string version)
    {
        var from = Path.Combine(Repo, "src", "bin", "Debug", "net48");
        foreach (var f in Directory.GetFiles(from))
        {
            Directory.CreateDirectory(dir);
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        }
        File.WriteAllText(Path.Combine(dir, "version.txt"), version);
        return dir;
    }

    // A release as the README makes one: the zip of the build output, and build-info.json.
    string Release(string version, string? sha = null)
    {
        var dir = Path.Combine(_root, "release");
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "BasicRemote-Update.zip");
        ZipFile.CreateFromDirectory(Build(Path.Combine(_root, "build"), version), zip);
        // The hash of the zip is uppercase hex with no dashes, unless a sha is passed to make a
        // release that does not match.
        using (var s = File.OpenRead(zip))
            sha ??= BitConverter.ToString(SHA256.Create().ComputeHash(s)).Replace("-", "");
        File.WriteAllText(Path.Combine(dir, "build-info.json"), "{\"version\":\"" + version + "\",\"zipSha256\":\"" + sha + "\"}");
        return dir;
    }

    Process Run(string file, string args, params (string, string)[] env)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
        // The child inherits this process's environment, where Sandboxed turned the feed and the
        // dev folder off, and the env entries set after these lines can turn one of them back on.
        psi.EnvironmentVariables["BASICREMOTE_PROFILE"] = _profile;
        psi.EnvironmentVariables["BASICREMOTE_UPDATE_EVERY"] = "1";
        foreach (var (k, v) in env) psi.EnvironmentVariables[k] = v;
        var p = Process.Start(psi)!;
        _started.Add(p);
        return p;
    }

    string Version(string dir) => File.ReadAllText(Path.Combine(dir, "version.txt")).Trim();

    public void Dispose()
    {
        // The copies that the updates started, found by the pid each one logs.
        foreach (Match m in Regex.Matches(LogText, @"\[(\d+)\] started \S+ in"))
            try { Process.GetProcessById(int.Parse(m.Groups[1].Value)).Kill(); } catch { }
        // Exceptions for processes that are already gone are ignored.
        foreach (var p in _started) try { p.Kill(); } catch { }
    }

    [Fact]
    public void ANewerBuildInTheDevFolderIsUnpackedHandedOverAndInstalled()
    {
        Build(Install, "1.0.0");
        var dev = Release("1.0.1");
        var old = Run("mono", "\"" + Path.Combine(Install, "BasicRemote.exe") + "\" --tray", ("BASICREMOTE_UPDATE_DEV", dev));

        // The log line from the new copy running in the install folder shows that the handover
        // finished, and the log text becomes the failure message.
        Until(() => LogText.Contains("] started 1.0.1 in " + Install), 90, () => LogText);
        Assert.Equal("1.0.1", Version(Install));
        // The replaced files are kept in a .previous folder next to the install.
        Assert.Equal("1.0.0", Version(Install + ".previous"));
        Assert.Contains("the new version is ready, quitting", LogText);
        Until(() => old.HasExited, 10, () => LogText);
    }

    [Fact]
    public void ACopyThatFailsPutsThePreviousFilesBack()
    {
        Build(Install, "1.0.0");
        // A staging folder is named as the one an update unpacks into, and it holds 1.0.1 plus a
        // new file.
        var staging = Build(Install + ".update-1.0.1", "1.0.1");
        File.WriteAllText(Path.Combine(staging, "extra.txt"), "new");
        // A file where the release has a folder: the copy into it cannot succeed.
        Directory.CreateDirectory(Path.Combine(staging, "zz"));
        File.WriteAllText(Path.Combine(staging, "zz", "more.txt"), "new");
        File.WriteAllText(Path.Combine(Install, "zz"), "old");
        var before = Directory.GetFiles(Install).ToDictionary(f => f, File.ReadAllBytes);

        // The staged copy applies itself to the install folder.
        var apply = Run("mono", "\"" + Path.Combine(staging, "BasicRemote.exe") + "\" --apply-update \"" + Install + "\" 999999");
        Until(() => apply.HasExited, 60, () => LogText);
        Assert.Contains("copying 1.0.1 failed, the previous files are back", LogText);
        Assert.Equal(before.Keys.OrderBy(f => f), Directory.GetFiles(Install).OrderBy(f => f));
        // GetFiles lists top-level files only, so the file zz is among those checked byte for
        // byte.
        foreach (var f in before) Assert.Equal(f.Value, File.ReadAllBytes(f.Key));
    }

    [Fact]
    public void AZipWhoseShaDiffersIsRefusedAndLeftAlone()
    {
        Build(Install, "1.0.0");
        var feed = Release("1.0.1", sha: "00112233");
        int port = FreePort();
        // A plain HTTP server serves the release folder as the feed while the dev folder is off.
        Run("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{feed}\"");
        Run("mono", "\"" + Path.Combine(Install, "BasicRemote.exe") + "\" --tray",
            ("BASICREMOTE_UPDATE_DEV", "off"), ("BASICREMOTE_UPDATE_FEED", "http://127.0.0.1:" + port));

        Until(() => LogText.Contains("leaving 1.0.1 alone for six hours"), 30, () => LogText);
        Assert.Contains("does not match build-info.json", LogText);
        Thread.Sleep(3000);
        // After three more seconds the log still names 1.0.1 as found only once, so the refusal
        // holds.
        Assert.Single(Regex.Matches(LogText, "found 1.0.1"));
        Assert.Equal("1.0.0", Version(Install));
        // No staging folder is left behind.
        Assert.False(Directory.Exists(Install + ".update-1.0.1"));
    }

    [Fact]
    public void IsNewerComparesVersionsByNumber()
    {
        // Versions are compared as numbers, so 10 is newer than 9, and an empty second version is
        // not newer than 1.0.0.
        Assert.True(UpdateService.IsNewer("1.0.9", "1.0.10"));
        Assert.False(UpdateService.IsNewer("1.0.1", "1.0.1"));
        Assert.False(UpdateService.IsNewer("1.1.0", "1.0.9"));
        Assert.False(UpdateService.IsNewer("1.0.0", ""));
    }
}
