using System;
using System.IO;
using Xunit;

namespace BasicRemote.Tests;

// The settings folder of every test run is a fresh one under the temp folder, and no update
// looks anywhere, so a run never touches the user's own config.ini.
public abstract class Sandboxed
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "basicremote-tests-" + Guid.NewGuid().ToString("N"));

    public static readonly string Repo = FindRepo();
    public static readonly int Port = FreePort();

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static readonly string Server = "http://127.0.0.1:" + Port;

    internal static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Sandboxed()
    {
        Environment.SetEnvironmentVariable("BASICREMOTE_ACCOUNT_APP", Server);
        Environment.SetEnvironmentVariable("BASICREMOTE_ACCOUNT_URL", Server);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("APPDATA", Home);
        Environment.SetEnvironmentVariable("BASICREMOTE_UPDATE_FEED", "off");
        Environment.SetEnvironmentVariable("BASICREMOTE_UPDATE_DEV", "off");
    }

    // Polls until ok holds, then asserts it; why tells what was seen when it does not.
    protected static void Until(Func<bool> ok, double seconds, Func<string>? why = null)
    {
        for (int i = 0; i < seconds * 20 && !ok(); i++) System.Threading.Thread.Sleep(50);
        Assert.True(ok(), why?.Invoke());
    }

    protected static string ConfigFile => Path.Combine(ConfigManager.Dir, "config.ini");
}
