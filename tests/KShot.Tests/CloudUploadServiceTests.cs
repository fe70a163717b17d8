/*
 * Uploads through CloudUploadService to StubServer and checks several results: the returned link,
 * page mode, a null result with LastError on failure, and a throw on cancellation. These tests
 * change the shared AppSettings.Instance, so they belong to the "Server" collection, which runs
 * one test at a time.
 */
using KShot.Services;

namespace KShot.Tests;

[Collection("Server")]
public class CloudUploadServiceTests
{
    /// <summary>
    /// The stub server accepts any non-empty body sent as image/png, so these bytes are enough for
    /// an upload.
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3, 4];

    private sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();

        public void Report(double value)
        {
            // Nothing marshals Report onto one thread as Progress<T> would, so adds to the list
            // are locked.
            lock (Values) Values.Add(value);
        }
    }

    [Fact]
    public async Task UploadReturnsTheDirectLinkThatServesTheSameBytes()
    {
        using var server = new StubServer();
        AppSettings.Instance.LinkMode = LinkMode.DirectPhoto;
        var progress = new Recorder();

        var url = await CloudUploadService.UploadAsync(data: Png, contentType: "image/png", progress: progress, ct: CancellationToken.None);

        Assert.NotNull(url);
        Assert.Null(CloudUploadService.LastError);
        using var http = new HttpClient();
        Assert.Equal(Png, await http.GetByteArrayAsync(url));
        Assert.Equal(1.0, progress.Values[^1]);
    }

    [Fact]
    public async Task PageModeReturnsThePageLink()
    {
        using var server = new StubServer();
        AppSettings.Instance.LinkMode = LinkMode.Page;
        try
        {
            var url = await CloudUploadService.UploadAsync(data: Png, contentType: "image/png", progress: null, ct: CancellationToken.None);

            Assert.Contains("/p/", url);
            using var http = new HttpClient();
            Assert.Contains("<img", await http.GetStringAsync(url));
        }
        finally
        {
            // Restored because AppSettings.Instance outlives this test.
            AppSettings.Instance.LinkMode = LinkMode.DirectPhoto;
        }
    }

    [Fact]
    public async Task ServerErrorGivesNullWithTheReplysError()
    {
        using var server = new StubServer();

        // The stub rejects text/plain with a 400 reply whose error reads "Not an image type:
        // text/plain". Finding that text shows LastError carries the reply's error.
        var url = await CloudUploadService.UploadAsync(data: Png, contentType: "text/plain", progress: null, ct: CancellationToken.None);

        Assert.Null(url);
        Assert.Contains("text/plain", CloudUploadService.LastError);
    }

    [Fact]
    public async Task NothingListeningGivesNullWithLastError()
    {
        // No StubServer is started here. The port was free when FreePort released it, so nothing
        // answers.
        AppSettings.Instance.ServerUrl = $"http://127.0.0.1:{StubServer.FreePort()}/";

        var url = await CloudUploadService.UploadAsync(data: Png, contentType: "image/png", progress: null, ct: CancellationToken.None);

        Assert.Null(url);
        Assert.False(string.IsNullOrEmpty(CloudUploadService.LastError));
    }

    [Fact]
    public async Task CancelledTokenThrows()
    {
        using var server = new StubServer();

        // A token that is already cancelled makes the upload throw instead of returning null like
        // the other failures. ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            CloudUploadService.UploadAsync(data: Png, contentType: "image/png", progress: null, ct: new CancellationToken(canceled: true)));
    }
}
