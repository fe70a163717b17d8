using KShot.Services;
using KShot.Stubs;

namespace KShot.Tests;

/// <summary>The stand-in server on a free loopback port with fresh folders; the program's ServerUrl points at it.</summary>
internal sealed class StubServer : IDisposable
{
    private readonly CloudServer _server;
    private readonly string _root;

    public string UpdateFolder { get; }

    public StubServer()
    {
        _root = Path.Combine(Path.GetTempPath(), "kshot-tests-" + Guid.NewGuid().ToString("N"));
        UpdateFolder = Path.Combine(_root, "update");
        _server = new CloudServer($"http://127.0.0.1:{FreePort()}/", Path.Combine(_root, "uploads"), UpdateFolder);
        _server.Start();
        AppSettings.Instance.ServerUrl = _server.Prefix;
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}

/// <summary>Tests that point the shared settings at a server run one at a time.</summary>
[CollectionDefinition("Server", DisableParallelization = true)]
public class ServerCollection;
