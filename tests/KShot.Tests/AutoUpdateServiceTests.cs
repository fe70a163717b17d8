/*
 * Runs AutoUpdateService against StubServer, which serves a fresh update folder and points the
 * shared ServerUrl at it. The "Server" collection keeps these tests from running alongside others
 * that change that setting. A file counts as unchanged when it matches the copy in the test's
 * output folder.
 */
using KShot.Services;

namespace KShot.Tests;

[Collection("Server")]
public class AutoUpdateServiceTests
{
    private static void Put(StubServer server, string path, byte[] content)
    {
        var file = Path.Combine(server.UpdateFolder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
    }

    private static byte[] Beside(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name));

    [Fact]
    public async Task ChangedAndMissingFilesAreReportedAndIdenticalOnesAreNot()
    {
        using var server = new StubServer();
        Put(server, "KShot.dll", [1, 2, 3]);
        Put(server, "extra/new.bin", [4, 5]);
        // CloudServer.dll matches its local copy byte for byte. Only the altered KShot.dll and
        // extra/new.bin, which has no local copy, are expected.
        Put(server, "CloudServer.dll", Beside("CloudServer.dll"));

        var changed = await AutoUpdateService.CheckForUpdatesAsync();

        Assert.Equal(["KShot.dll", "extra/new.bin"], changed.Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task NothingChangedGivesAnEmptyList()
    {
        using var server = new StubServer();
        // The output folder holds many files that the server lacks, so local files missing from
        // the server aren't reported either.
        Put(server, "KShot.dll", Beside("KShot.dll"));

        Assert.Empty(await AutoUpdateService.CheckForUpdatesAsync());
    }

    [Fact]
    public async Task DownloadStagesTheServersBytes()
    {
        using var server = new StubServer();
        byte[] content = [9, 8, 7, 6];
        Put(server, "extra/new.bin", content);
        var calls = new List<(int, int, string)>();

        await AutoUpdateService.DownloadUpdatesAsync(["extra/new.bin"], (n, total, path) => calls.Add((n, total, path)));

        try
        {
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(AutoUpdateService.StagingFolder, "extra", "new.bin")));
            Assert.Equal([(1, 1, "extra/new.bin")], calls);
        }
        finally
        {
            // StagingFolder isn't under the server's temporary root, so it is removed here even
            // when an assertion fails.
            Directory.Delete(AutoUpdateService.StagingFolder, recursive: true);
        }
    }
}
