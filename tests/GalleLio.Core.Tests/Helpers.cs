/*
 * Test helpers: a connected pair of Wires over loopback TCP and a temporary folder removed after
 * each test.
 */
using System.Net;
using System.Net.Sockets;

namespace GalleLio.Core.Tests;

/// <summary>
/// Temporary folder with a "gallelio-" prefix, deleted recursively on Dispose; an IOException from
/// the delete is ignored so it cannot fail the test.
/// </summary>
public sealed class Scratch : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("gallelio-").FullName;
    /// <summary>
    /// Creates missing parent folders, so name may include subfolders; overwrites any existing file
    /// and returns its full path.
    /// </summary>
    public string File(string name, string text)
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

public static class Loopback
{
    public static async Task<(Stream Left, Stream Right)> StreamsAsync()
    {
        // Port 0 lets the OS choose a free port; disposing the listener afterwards closes only the
        // listening socket, not the accepted connection.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Accept starts before connecting so the pending connection is picked up; Left is the
        // client end and Right the accepted end.
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return (client.GetStream(), (await accept).GetStream());
    }

    public static async Task<(Wire Left, Wire Right)> WiresAsync(CancellationToken ct = default)
    {
        var (left, right) = await StreamsAsync();
        // Both Wires get the same token.
        return (new Wire(left, ct), new Wire(right, ct));
    }
}

/// <summary>The relay stand-in on a free loopback port, shared by the tests that go through it.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    Microsoft.AspNetCore.Builder.WebApplication app = null!;
    public Uri Endpoint { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        app = GalleLio.Stubs.RelayApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        Endpoint = new Uri(app.Urls.First().Replace("http://", "ws://") + "/relay");
    }

    public async Task DisposeAsync() => await app.DisposeAsync();
}

/// <summary>
/// Ties RelayFixture to the "relay" collection: one instance is created for all classes marked with
/// it and disposed after them.
/// </summary>
[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>;
