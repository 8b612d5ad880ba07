/*
 * Starts the helper's HTTP server and checks that a file in the preview folder is served byte for
 * byte at the URL made by swapping the base directory for HttpServer.host.
 */
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Network;

public class HttpServerTests
{
    [Fact]
    public async Task PreviewFileIsServedByItsUrlAndAMissingOneIs404()
    {
        HttpServer.Init();
        // The path NorvitoBackend writes a preview page to, and its URL.
        var folder = AppDomain.CurrentDomain.BaseDirectory + "preview\\";
        Directory.CreateDirectory(folder);
        var path = folder + Environment.TickCount64 + "_0";
        var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 };
        File.WriteAllBytes(path, bytes);
        var url = path.Replace(AppDomain.CurrentDomain.BaseDirectory, HttpServer.host);
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        Assert.Equal(bytes, await client.GetByteArrayAsync(url));
        // Appending a digit names a file that does not exist, which must give 404.
        var missing = await client.GetAsync(url + "1");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);
    }
}
