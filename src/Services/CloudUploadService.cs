using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace KShot.Services;

/// <summary>Uploads a capture to the server at AppSettings.ServerUrl and returns its link.</summary>
public static class CloudUploadService
{
    private static readonly HttpClient Http = new();

    /// <summary>Why the last upload failed; null after a success.</summary>
    public static string? LastError { get; private set; }

    public static Task<string?> UploadAsync(BitmapSource image, bool optimized, IProgress<double> progress, CancellationToken ct)
    {
        var data = ScreenCaptureService.Encode(image, optimized ? SaveFormat.Jpeg : SaveFormat.Png);
        return UploadAsync(data, optimized ? "image/jpeg" : "image/png", progress, ct);
    }

    /// <summary>POSTs the bytes to "upload"; the reply's "page" or "url" link by LinkMode, or null with LastError set.</summary>
    internal static async Task<string?> UploadAsync(byte[] data, string contentType, IProgress<double>? progress, CancellationToken ct)
    {
        LastError = null;
        try
        {
            var settings = AppSettings.Instance;
            using var content = new ProgressContent(data, progress);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var response = await Http.PostAsync(new Uri(new Uri(settings.ServerUrl), "upload"), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                LastError = ReadString(body, "error") ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";
                return null;
            }

            var link = ReadString(body, settings.LinkMode == LinkMode.Page ? "page" : "url");
            if (link == null) LastError = "The server's reply held no link";
            return link;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }

    private static string? ReadString(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A request body that reports the share of its bytes sent, from 0 to 1.</summary>
    private sealed class ProgressContent(byte[] data, IProgress<double>? progress) : HttpContent
    {
        private const int ChunkSize = 64 * 1024;

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            progress?.Report(0);
            for (int sent = 0; sent < data.Length;)
            {
                int count = Math.Min(ChunkSize, data.Length - sent);
                await stream.WriteAsync(data.AsMemory(sent, count), ct);
                sent += count;
                progress?.Report((double)sent / data.Length);
            }
            if (data.Length == 0) progress?.Report(1);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = data.Length;
            return true;
        }
    }
}
