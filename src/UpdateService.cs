using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BasicRemote;

// The PC checks for a new release and, when there is one, unpacks it beside the install, starts it,
// and quits so the new copy can move the files and start in this place. If copying fails, the old
// files are put back.
// A copy running from the source tree never updates: the build puts the files where they are.
internal sealed class UpdateService {
    public const string DefaultFeed = "https://releases.example";
    private const string DefaultDevDir = @"D:\CustomApps\basicremote\web";
    private const string InfoName = "build-info.json";
    private const string ZipName = "BasicRemote-Update.zip";
    private const string ExeName = "BasicRemote.exe";
    // the argument that makes the copy just downloaded act as the one that moves the files
    private const string ApplyArg = "--apply-update";

    private readonly Func<bool> _busy;
    private readonly Action _quit;
    private readonly Func<bool> _cardOpen;
    private readonly Dispatcher _ui;
    private readonly string _feed;
    /// <summary>
    /// The trailing separator is trimmed so that appending ".update-&lt;version&gt;" or ".previous"
    /// gives a folder beside the install, not one inside it.
    /// </summary>
    private readonly string _installDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
    private readonly string _devDir;        // where a build on this PC copies its files
    private readonly TimeSpan _every;
    private readonly DispatcherTimer _timer;
    private DateTime _nextRemoteUtc;
    private volatile string _staging = "";
    private bool _working;
    private string _refused = "";           // a release that would not install, not offered again for a while
    private DateTime _refusedUntilUtc;
    private bool _saidBusy;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    // The version this copy is, read from version.txt beside the program.
    public static string Version {
        get {
            try {
                return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "version.txt")).Trim();
            } catch {
                // With this fallback, any parsable release counts as newer.
                return "0.0.0";
            }
        }
    }

    // True when the folder or one of its parents holds the project file.
    public static bool IsDevBuild(string dir) {
        try {
            var d = new DirectoryInfo(dir);
            // The loop checks the folder itself and up to five parents.
            for (int i = 0; i < 6 && d != null; i++, d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "BasicRemote.csproj")) || File.Exists(Path.Combine(d.FullName, "app", "BasicRemote.csproj")))
                    return true;
        } catch { }
        return false;
    }

    public UpdateService(Func<bool> busy, Action quit, Dispatcher ui, Func<bool>? cardOpen = null) {
        _busy = busy;
        _quit = quit;
        _cardOpen = cardOpen ?? (() => false);
        _ui = ui;
        var f = Environment.GetEnvironmentVariable("BASICREMOTE_UPDATE_FEED") ?? "";
        // If unset, the default feed is used; "off" disables it. The trailing slash is trimmed
        // because paths are joined with "/".
        _feed = f.Length == 0 ? DefaultFeed : f == "off" ? "" : f.TrimEnd('/');
        var d = Environment.GetEnvironmentVariable("BASICREMOTE_UPDATE_DEV") ?? "";
        _devDir = d.Length == 0 ? DefaultDevDir : d == "off" ? "" : d;
        // The value is in seconds. A missing, unparsable or non-positive value means 15 minutes.
        _every = int.TryParse(Environment.GetEnvironmentVariable("BASICREMOTE_UPDATE_EVERY"), out int s) && s > 0
            ? TimeSpan.FromSeconds(s) : TimeSpan.FromMinutes(15);
        // the first look at the website comes within two minutes
        _nextRemoteUtc = DateTime.UtcNow + (_every < TimeSpan.FromMinutes(2) ? _every : TimeSpan.FromMinutes(2));
        _timer = new DispatcherTimer(DispatcherPriority.Background, ui) {
            Interval = _every < TimeSpan.FromSeconds(60) ? _every : TimeSpan.FromSeconds(60)
        };
        _timer.Tick += (_, _) => Tick();
    }

    public void Start() {
        if (IsDevBuild(_installDir)) {
            Log("runs from the source tree (" + _installDir + "): no self-update, the build replaces it");
            return;
        }
        Log("started " + Version + " in " + _installDir + "; website " + (_feed.Length > 0 ? _feed : "off")
            + ", this PC's build folder " + (_devDir.Length > 0 ? _devDir : "off"));
        // the folders earlier updates unpacked beside this one: not needed any more
        Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => RemoveStaging());
        _timer.Start();
    }

    // Deletes the "<install>.update*" folders left beside the install, retrying while any is still locked.
    private void RemoveStaging() {
        var parent = Path.GetDirectoryName(_installDir) ?? "";
        var name = Path.GetFileName(_installDir);
        // Up to 10 attempts, 3 s apart.
        for (int attempt = 0; attempt < 10; attempt++) {
            string[] dirs;
            try { dirs = Directory.GetDirectories(parent, name + ".update*"); } catch { break; }
            // a folder being prepared right now is left alone
            bool busy = false;
            foreach (var d in dirs) {
                // While a check is running every folder counts as busy, so the loop keeps retrying
                // rather than deleting something in use.
                if (_working || string.Equals(d, _staging, StringComparison.OrdinalIgnoreCase)) { busy = true; continue; }
                try { Directory.Delete(d, true); Log("removed " + d); } catch { busy = true; }     // still locked: try again later
            }
            if (!busy) return;
            Thread.Sleep(3000);
        }
    }

    private async void Tick() {
        // Tick is async void on the dispatcher, so a later tick can arrive during an await; this
        // flag keeps a second check from starting.
        if (_working) return;
        // No update check while somebody uses it; try again at the next tick.
        if (_busy()) { if (!_saidBusy) Log("in use: no update check until nobody uses it"); _saidBusy = true; return; }
        _saidBusy = false;
        _working = true;
        try {
            var found = await Task.Run(FindNewer);
            if (found == null) return;
            var (version, zip, from) = found.Value;
            string? staging = await Task.Run(() => Unpack(zip, version, from));
            // Only one refused version is remembered; refusing another replaces it.
            if (staging == null) { Refuse(version); return; }
            // someone may have started using it while the release was being unpacked
            if (_busy()) { Log("someone started using it while " + version + " was being prepared: later"); return; }
            await Hand(staging, version);
        } catch (Exception e) {
            Log("check failed: " + e.Message);
        } finally {
            _working = false;
        }
    }

    private void Refuse(string version) {
        _refused = version;
        _refusedUntilUtc = DateTime.UtcNow.AddHours(6);
        Log("leaving " + version + " alone for six hours");
    }

    // Either a build from this PC's own tree, or the release on the website. Only newer versions are taken.
    // { version, zip, from }
    private (string version, string zip, string from)? FindNewer() {
        string current = Version;
        // 1. this PC's own build
        if (_devDir.Length > 0 && Directory.Exists(_devDir)) {
            var info = Path.Combine(_devDir, InfoName);
            var devZip = Path.Combine(_devDir, ZipName);
            if (File.Exists(info) && File.Exists(devZip)) {
                var (version, sha) = ReadInfo(File.ReadAllText(info));
                if (IsNewer(current, version) && !Refused(version)) {
                    var zipWritten = File.GetLastWriteTimeUtc(devZip);
                    var infoWritten = File.GetLastWriteTimeUtc(info);
                    // a zip more than two minutes older than its build-info.json belongs to an earlier build
                    if (zipWritten >= infoWritten.AddMinutes(-2)) {
                        var tmp = TempZip(version);
                        // A temp copy is made so the build can rewrite its zip while this one is
                        // verified and unpacked.
                        File.Copy(devZip, tmp, true);
                        if (ShaOk(tmp, sha, version)) {
                            Log("found " + version + " in " + _devDir);
                            return (version, tmp, _devDir);
                        }
                    }
                }
            }
        }
        // 2. the release feed: the whole application is one zip next to a build-info.json
        if (_feed.Length == 0 || DateTime.UtcNow < _nextRemoteUtc) return null;
        // The next website check is scheduled before the request, so a failed or unreachable feed
        // also waits a full interval.
        _nextRemoteUtc = DateTime.UtcNow + _every;
        // The changing query value keeps caches from serving an older build-info.json or zip.
        var bust = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string txt;
        try {
            using var res = Http.GetAsync(_feed + "/" + InfoName + "?t=" + bust).GetAwaiter().GetResult();
            if (res.StatusCode == System.Net.HttpStatusCode.NotFound) { Log("the website has no " + InfoName + " yet"); return null; }
            res.EnsureSuccessStatusCode();
            txt = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        } catch (Exception e) {
            Log("website not reachable: " + e.Message);
            return null;
        }
        var (rv, rsha) = ReadInfo(txt);
        if (!IsNewer(current, rv) || Refused(rv)) return null;
        Log("found " + rv + " on " + _feed + " (this is " + current + ")");
        var zip = TempZip(rv);
        using (var res = Http.GetAsync(_feed + "/" + ZipName + "?v=" + rv + "&t=" + bust).GetAwaiter().GetResult()) {
            res.EnsureSuccessStatusCode();
            using var fs = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None);
            res.Content.CopyToAsync(fs).GetAwaiter().GetResult();
        }
        if (!ShaOk(zip, rsha, rv)) { Refuse(rv); return null; }
        return (rv, zip, _feed);
    }

    private bool Refused(string v) => v == _refused && DateTime.UtcNow < _refusedUntilUtc;

    // A temporary zip per version and per process.
    private static string TempZip(string v) => Path.Combine(Path.GetTempPath(), "BasicRemote-Update-" + v + "-" + Environment.ProcessId + ".zip");

    private static (string version, string sha) ReadInfo(string json) {
        try {
            // A leading BOM is stripped because JsonDocument rejects it.
            using var doc = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var r = doc.RootElement;
            string version = r.TryGetProperty("version", out var v) ? (v.GetString() ?? "") : "";
            string sha = r.TryGetProperty("zipSha256", out var s) ? (s.GetString() ?? "") : "";
            return (version.Trim(), sha.Trim());
        } catch { return ("", ""); }
    }

    private static bool ShaOk(string zip, string sha, string v) {
        // An empty zipSha256 skips the hash check.
        if (sha.Length == 0) return true;
        using var fs = File.OpenRead(zip);
        var got = Convert.ToHexString(SHA256.HashData(fs));
        if (string.Equals(got, sha, StringComparison.OrdinalIgnoreCase)) return true;
        Log("the zip of " + v + " does not match build-info.json (sha256 " + got + ", expected " + sha + ")");
        return false;
    }

    /// <summary>
    /// Both values must parse as System.Version, so an empty or unreadable version is never newer.
    /// "1.2.0" counts as newer than "1.2".
    /// </summary>
    public static bool IsNewer(string local, string remote)
        => System.Version.TryParse(local, out var l) && System.Version.TryParse(remote, out var r) && r > l;

    // Unpacks the zip into a folder beside this copy and checks it. Returns null if it cannot.
    private string? Unpack(string zip, string version, string from) {
        var staging = _installDir + ".update-" + version;
        // The folder is published before extracting so RemoveStaging, running on another thread,
        // leaves it alone.
        _staging = staging;
        try {
            // A folder left by an earlier attempt at the same version is replaced.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(zip, staging);
            var zipVersion = File.Exists(Path.Combine(staging, "version.txt")) ? File.ReadAllText(Path.Combine(staging, "version.txt")).Trim() : "";
            var missing = Array.Find(new[] { ExeName, "BasicRemote.exe.config" },
                                     f => !File.Exists(Path.Combine(staging, f)));
            if (zipVersion != version || missing != null) {
                Log("the zip from " + from + " says " + (zipVersion.Length > 0 ? zipVersion : "no version") + ", expected " + version +
                    (missing != null ? "; it has no " + missing : ""));
                return null;                // leave the folder for the clear-up
            }
            return staging;
        } catch (Exception e) {
            Log("could not unpack " + version + ": " + e.Message);
            return null;
        } finally {
            // The zip is deleted whether unpacking succeeds or not.
            try { File.Delete(zip); } catch { }
        }
    }

    // Starts the unpacked copy with the apply argument; once it prints "ready", this copy quits.
    private async Task Hand(string staging, string version) {
        int pid = Environment.ProcessId;
        var clock = Stopwatch.StartNew();
        Log("starting the new version " + version + " to apply itself");
        Process? helper;
        try {
            var psi = new ProcessStartInfo {
                FileName = Path.Combine(staging, ExeName),
                Arguments = ApplyArg + " \"" + _installDir + "\" " + pid + (_cardOpen() ? " --show" : ""),
                WorkingDirectory = staging,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            helper = Process.Start(psi);
        } catch (Exception e) {
            Log("could not start the new version: " + e.Message);
            Refuse(version);
            return;
        }
        if (helper == null) { Log("the new version did not start"); Refuse(version); return; }
        Log("the new version runs as pid " + helper.Id + " (" + clock.ElapsedMilliseconds + " ms to start)");
        var said = helper.StandardOutput.ReadLineAsync();
        // Only a first stdout line of exactly "ready" within 90 s counts. A helper that exits
        // first yields a null line, which fails the check.
        bool ready = await Task.WhenAny(said, Task.Delay(TimeSpan.FromSeconds(90))) == said && said.Result == "ready";
        Log("ready: " + ready + " after " + clock.ElapsedMilliseconds + " ms");
        // something is wrong with this version: stop it, and keep the folder for the clear-up
        if (!ready) {
            Log("the new version " + version + " did not say ready within 90 s" + (helper.HasExited ? " (it exited with " + helper.ExitCode + ")" : ""));
            try { if (!helper.HasExited) helper.Kill(); } catch { }
            Refuse(version);
            return;
        }
        Log("updating " + Version + " to " + version + ": the new version is ready, quitting");
        _quit();
    }

    // Run by the unpacked copy when started with the apply argument: says "ready", waits for the old copy to end,
    // copies its files into the install folder and starts the program from there. Returns false if the argument is absent.
    public static bool TryApply(string[] args) {
        int i = Array.IndexOf(args, ApplyArg);
        // The install folder and pid must follow the argument. Otherwise this returns false and
        // the program starts normally.
        if (i < 0 || i + 2 >= args.Length) return false;
        var install = args[i + 1].TrimEnd('\\', '/');
        int.TryParse(args[i + 2], out int old);
        // --show only counts when it comes after the apply argument.
        bool show = Array.IndexOf(args, "--show") > i;
        var from = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var mine = Version;
        Log("apply: " + mine + " started from " + from + " for the copy " + old);
        try {
            try {
                // Written first, because the old copy waits for this line before it quits.
                Console.Out.WriteLine("ready");
                Console.Out.Flush();
            } catch (Exception e) { Log("apply: could not tell the old copy (" + e.Message + ")"); }
            // The event is named after the old pid; if it does not exist, nothing happens.
            try {
                using (var ready = EventWaitHandle.OpenExisting("BasicRemote.UpdateReady." + old))
                    ready.Set();
            } catch { }
            try {
                using var p = Process.GetProcessById(old);
                // The files are still in use until the old copy ends, so it gets a minute and is
                // then killed.
                if (!p.WaitForExit(60000)) { Log("apply: the old copy did not quit within a minute, stopping it"); p.Kill(); p.WaitForExit(10000); }
            } catch (ArgumentException) { }     // it has already gone
            Thread.Sleep(500);                     // and its handles with it
            var backup = install + ".previous";
            if (CopyInto(from, install, backup)) Log("apply: " + mine + " is in " + install);
            else Log("apply: copying " + mine + " failed, the previous files are back");
        } catch (Exception e) {
            Log("apply failed: " + e);          // the installed app is started anyway
        }
        try {
            // This runs even when copying failed, so the program keeps running on whichever files
            // are in place. It stays in the tray unless the old copy had its card open.
            Process.Start(new ProcessStartInfo { FileName = Path.Combine(install, ExeName),
                                                 Arguments = show ? "" : "--tray", WorkingDirectory = install, UseShellExecute = false });
            Log("apply: started " + Path.Combine(install, ExeName) + " (version.txt says " + ReadVersion(install) + ")");
        } catch (Exception e) { Log("apply: could not start the installed app: " + e.Message); }
        return true;
    }

    private static string ReadVersion(string dir) {
        try { return File.ReadAllText(Path.Combine(dir, "version.txt")).Trim(); } catch { return "?"; }
    }

    // Copies this folder over the other, saving what will be overwritten; put it back if anything fails.
    private static bool CopyInto(string from, string to, string backup) {
        // The backup is emptied each time, so only the files saved by this apply are restored.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        Directory.CreateDirectory(backup);
        var saved = new List<string>();
        var added = new List<string>();
        try {
            foreach (var src in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
                var rel = Path.GetRelativePath(from, src);
                var dest = Path.Combine(to, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest)) {
                    var keep = Path.Combine(backup, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
                    Retry(() => File.Copy(dest, keep, true));
                    saved.Add(rel);
                } else added.Add(rel);
                Retry(() => File.Copy(src, dest, true));
            }
            // Success means the install's version.txt now matches the new copy's.
            return ReadVersion(to) == ReadVersion(from);
        } catch (Exception e) {
            Log("apply: " + e.Message);
            // Overwritten files come back from the backup and newly added ones are deleted. Files
            // the new copy does not contain are never touched.
            foreach (var rel in saved) { try { Retry(() => File.Copy(Path.Combine(backup, rel), Path.Combine(to, rel), true)); } catch (Exception x) { Log("apply: could not put back " + rel + ": " + x.Message); } }
            foreach (var rel in added) { try { File.Delete(Path.Combine(to, rel)); } catch { } }
            return false;
        }
    }

    private static void Retry(Action copy) {
        // There are 40 waits of 250 ms, about 10 s in all, before the last lock error propagates.
        // Other exceptions propagate at once.
        for (int i = 0; ; i++)
            try { copy(); return; }
            catch (IOException) when (i < 40) { Thread.Sleep(250); }          // still locked: try again shortly
            catch (UnauthorizedAccessException) when (i < 40) { Thread.Sleep(250); }
    }

    private static readonly object LogLock = new();

    public static void Log(string what) {
        try {
            lock (LogLock) {
                Directory.CreateDirectory(ConfigManager.Dir);
                var p = Path.Combine(ConfigManager.Dir, "update.log");
                // The log rolls over at 256 KiB and keeps one .old file, so the two stay under
                // about 512 KiB.
                if (File.Exists(p) && new FileInfo(p).Length > 256 * 1024) File.Move(p, p + ".old", true);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + Environment.ProcessId + "] " + what + Environment.NewLine);
            }
        } catch { }
    }

}
