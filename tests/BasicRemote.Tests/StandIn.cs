/*
 * Starts the built StandIn.dll with dotnet on a loopback port and waits until it accepts TCP
 * connections. xUnit creates one instance for the settings folder collection, shares it across
 * that collection's test classes and disposes it at the end, which kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BasicRemote.Tests;

// The stand-in service of stubs/service, on the loopback port that Sandboxed points the program at.
public sealed class StandIn : IDisposable
{
    readonly Process _server;

    public StandIn() : this(Sandboxed.Port) { }

    internal StandIn(int port)
    {
        var dll = Path.Combine(Sandboxed.Repo, "stubs", "service", "bin", "Debug", "net10.0", "StandIn.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} 3600") { UseShellExecute = false })!;
        // Up to 100 tries 200 ms apart, about twenty seconds in all.
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(200); }
        }
        throw new Exception("the stand-in did not start from " + dll);
    }

    public void Dispose() { try { _server.Kill(); } catch { } }
}

[CollectionDefinition("settings folder")]
public class SettingsFolder : ICollectionFixture<StandIn> { }
