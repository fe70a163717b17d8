// Stand-in for the program's upload and update server, which can't be had: it stores uploads,
// serves them back as a direct link and a page, and serves an update folder with its manifest.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace KShot.Stubs;

public sealed class CloudServer : IDisposable
{
    private static readonly Dictionary<string, string> Extensions = new()
    {
        ["image/png"] = "png",
        ["image/jpeg"] = "jpg"
    };

    private readonly HttpListener _listener = new();
    private readonly string _uploadFolder;
    private readonly string _updateFolder;

    /// <summary>The address the server listens on, ending in "/"; links it hands out start with it.</summary>
    public string Prefix { get; }

    public CloudServer(string prefix, string uploadFolder, string updateFolder)
    {
        Prefix = prefix.EndsWith('/') ? prefix : prefix + "/";
        _uploadFolder = Path.GetFullPath(uploadFolder);
        _updateFolder = Path.GetFullPath(updateFolder);
        _listener.Prefixes.Add(Prefix);
    }

    public void Start()
    {
        Directory.CreateDirectory(_uploadFolder);
        Directory.CreateDirectory(_updateFolder);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener ends the wait with an exception, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath[new Uri(Prefix).AbsolutePath.Length..];
            if (request.HttpMethod == "POST" && path == "upload")
                await UploadAsync(request, response);
            else if (request.HttpMethod == "GET" && path.StartsWith("i/"))
                ServeUpload(response, path[2..]);
            else if (request.HttpMethod == "GET" && path.StartsWith("p/"))
                ServePage(response, path[2..]);
            else if (request.HttpMethod == "GET" && path == "update/manifest.json")
                ServeManifest(response);
            else if (request.HttpMethod == "GET" && path.StartsWith("update/files/"))
                ServeUpdateFile(response, Uri.UnescapeDataString(path["update/files/".Length..]));
            else
                Reply(response, 404, new { error = "Not found" });
        }
        catch (Exception ex)
        {
            Reply(response, 500, new { error = ex.Message });
        }
        finally
        {
            response.Close();
        }
    }

    private async Task UploadAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var body = new MemoryStream();
        await request.InputStream.CopyToAsync(body);
        var type = request.ContentType?.Split(';')[0].Trim().ToLowerInvariant() ?? "";

        if (body.Length == 0)
        {
            Reply(response, 400, new { error = "Empty body" });
            return;
        }
        if (!Extensions.TryGetValue(type, out var extension))
        {
            Reply(response, 400, new { error = $"Not an image type: {type}" });
            return;
        }

        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        await File.WriteAllBytesAsync(Path.Combine(_uploadFolder, $"{id}.{extension}"), body.ToArray());
        Reply(response, 200, new { url = $"{Prefix}i/{id}.{extension}", page = $"{Prefix}p/{id}" });
    }

    private void ServeUpload(HttpListenerResponse response, string name)
    {
        var type = Extensions.FirstOrDefault(e => name.EndsWith("." + e.Value)).Key;
        var file = Path.Combine(_uploadFolder, name);
        if (type == null || Path.GetFileName(name) != name || !File.Exists(file))
        {
            Reply(response, 404, new { error = "Not found" });
            return;
        }
        ServeFile(response, file, type);
    }

    private void ServePage(HttpListenerResponse response, string id)
    {
        var file = Extensions.Values.Select(ext => $"{id}.{ext}")
            .FirstOrDefault(name => Path.GetFileName(id) == id && File.Exists(Path.Combine(_uploadFolder, name)));
        if (file == null)
        {
            Reply(response, 404, new { error = "Not found" });
            return;
        }
        var html = $"<!DOCTYPE html><html><head><title>Screenshot {id}</title></head>" +
                   $"<body style=\"margin:0;background:#1E1E1E\"><img src=\"{Prefix}i/{file}\" alt=\"Screenshot\"></body></html>";
        Write(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
    }

    private void ServeManifest(HttpListenerResponse response)
    {
        var files = Directory.EnumerateFiles(_updateFolder, "*", SearchOption.AllDirectories)
            .Select(file =>
            {
                using var stream = File.OpenRead(file);
                return new
                {
                    path = Path.GetRelativePath(_updateFolder, file).Replace('\\', '/'),
                    sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()
                };
            })
            .ToList();
        Reply(response, 200, new { files });
    }

    private void ServeUpdateFile(HttpListenerResponse response, string relative)
    {
        var file = Path.GetFullPath(Path.Combine(_updateFolder, relative));
        // Only files inside the update folder are served.
        if (!file.StartsWith(_updateFolder + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            Reply(response, 404, new { error = "Not found" });
            return;
        }
        ServeFile(response, file, "application/octet-stream");
    }

    private static void ServeFile(HttpListenerResponse response, string file, string type) =>
        Write(response, 200, type, File.ReadAllBytes(file));

    private static void Reply(HttpListenerResponse response, int status, object json) =>
        Write(response, status, "application/json", JsonSerializer.SerializeToUtf8Bytes(json));

    private static void Write(HttpListenerResponse response, int status, string type, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
}
