/*
 * The Windows services under the speaking lane, the update check, the OpenAI model list and
 * activation, compiled from the app's sources: the translated-audio queue, the release manifest and
 * the model list read through a handler, and the licence service unconfigured and against a
 * licence server on 127.0.0.1 that always refuses. No test makes, stores or accepts a licence.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ListenTranslate.Core;
using ListenTranslate.Windows;

namespace ListenTranslate.Tests;

public class AudioFifoTests
{
    [Fact]
    public void KeepsOrderAcrossTheRingRefusesPastCapacityAndPadsWithSilence()
    {
        // A ring that holds four bytes.
        var fifo = new AudioFifo(4);
        Assert.True(fifo.Append([1, 2, 3]));
        var two = new byte[2];
        Assert.Equal(2, fifo.Read(two));
        Assert.Equal([1, 2], two);
        // Only byte 3 is left, so 4, 5 and 6 fill the ring to its capacity of 4 and wrap past the
        // end of the ring.
        Assert.True(fifo.Append([4, 5, 6]));
        // A full ring refuses the whole append, so nothing of it is kept.
        Assert.False(fifo.Append([7]));
        Assert.Equal(4, fifo.Count);
        var six = new byte[] { 9, 9, 9, 9, 9, 9 };
        // Four bytes are read and the rest of the buffer is zero-filled, replacing the 9s with
        // silence.
        Assert.Equal(4, fifo.Read(six));
        Assert.Equal([3, 4, 5, 6, 0, 0], six);
        Assert.Equal(0, fifo.Count);
    }

    [Fact]
    public void StopDropsWhatIsQueuedAndWhatComesAfter()
    {
        var fifo = new AudioFifo(8);
        fifo.Append([1, 2]);
        // Stop drops the queued bytes, and every append after it is dropped too.
        fifo.Stop();
        fifo.Append([3, 4]);
        Assert.Equal(0, fifo.Count);
        var buffer = new byte[] { 9, 9 };
        // Read returns 0 but still fills the buffer with silence.
        Assert.Equal(0, fifo.Read(buffer));
        Assert.Equal([0, 0], buffer);
    }
}

public class AppReleaseTests
{
    /// <summary>
    /// Answers every request with 200 and the given manifest.
    /// </summary>
    private sealed class Feed(string manifest) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest) });
    }

    private static Task<AppRelease> Fetch(string manifest) => AppRelease.FetchAsync(new HttpClient(new Feed(manifest)));

    [Fact]
    public async Task ComparesTheManifestWithTheRunningBuild()
    {
        var release = await Fetch("""{"version": "2.1.0", "build": 42, "downloadUrl": "https://example.test/setup.exe"}""");
        Assert.Equal("https://example.test/setup.exe", release.DownloadUrl.AbsoluteUri);
        // Version comes first: 2.1.0 is newer than 2.0.9 whatever the builds are. With equal
        // versions the build decides, so 42 is newer than 41.
        Assert.True(release.IsNewer("2.0.9", 57));
        Assert.True(release.IsNewer("2.1.0", 41));
        // The same version and build is not newer, and neither is a release below a running
        // 2.2.0-beta.
        Assert.False(release.IsNewer("2.1.0", 42));
        Assert.False(release.IsNewer("2.2.0-beta", 1));
    }

    /// <summary>
    /// Not JSON, no build, a build written as a string, and a version that cannot be parsed.
    /// </summary>
    [Theory]
    [InlineData("<html>")]
    [InlineData("""{"version": "2.1.0", "downloadUrl": "https://example.test/setup.exe"}""")]
    [InlineData("""{"version": "2.1.0", "build": "42", "downloadUrl": "https://example.test/setup.exe"}""")]
    [InlineData("""{"version": "soon", "build": 42, "downloadUrl": "https://example.test/setup.exe"}""")]
    public async Task AMalformedManifestFailsTheWayTheUpdateCheckCatches(string manifest)
    {
        var error = await Record.ExceptionAsync(() => Fetch(manifest));
        // Record.ExceptionAsync returns null when nothing is thrown, which fails this check. The
        // second argument prints the actual exception when the type is unexpected.
        Assert.True(error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException, error?.ToString());
    }
}

public class OpenAIModelCatalogTests
{
    /// <summary>
    /// Counts requests and throws ObjectDisposedException once disposed. A catalog that disposed
    /// the handler after its first refresh would fail on the second.
    /// </summary>
    private sealed class Models : HttpMessageHandler
    {
        public int Requests;
        public bool Disposed;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(Disposed, this);
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"data": [{"id": "gpt-realtime"}, {"id": "gpt-realtime-whisper"}, {"id": "gpt-5-mini"}]}""")
            });
        }

        /// <summary>
        /// Only sets the flag; the handler keeps working for the test's own checks.
        /// </summary>
        protected override void Dispose(bool disposing) => Disposed = true;
    }

    [Fact]
    public async Task RefreshesAgainThroughTheHandlerItWasGiven()
    {
        var models = new Models();
        var catalog = new OpenAIModelCatalog(models);
        await catalog.RefreshAsync("key");
        await catalog.RefreshAsync("key");
        // Both refreshes reached the same handler.
        Assert.Equal(2, models.Requests);
        // Of the three ids, only gpt-realtime ends up in the realtime list.
        Assert.Equal(["gpt-realtime"], catalog.Realtime);
    }
}

public class ActivationServiceTests
{
    private const string NotConfigured = "这个版本没有配置授权服务，无法激活。";

    [Fact]
    public async Task ABuildWithoutServerAndKeyActivatesNothing()
    {
        // No server address and no public key.
        using var service = new ActivationService(null, null);
        // With nothing configured, the attempt sends nothing and leaves the service inactive.
        await service.ActivateAsync("W7S7-N9W0-MXBN");
        Assert.True(service.IsRequired);
        Assert.False(service.IsConfigured);
        Assert.False(service.IsActive);
        Assert.Equal(Localizer.T(NotConfigured), service.Message);
    }

    [Fact]
    public async Task AServerThatRefusesLeavesTheComputerInactiveWithTheProblem()
    {
        // A public key whose private half is never kept, so nothing could sign for it.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A loopback address on a port that was free when probed.
        var address = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        // The listener starts waiting before the service exists, so the activation request has
        // something to reach.
        var request = RefuseAsync(listener);
        // The key is passed as base64 SubjectPublicKeyInfo.
        using var service = new ActivationService(address, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        Assert.True(service.IsConfigured);

        // The code is given in lower case with dashes and a letter o.
        await service.ActivateAsync("w7s7-n9wo-mxbn");

        var (path, body) = await request;
        Assert.Equal("/activate", path);
        // The sent code is upper case without dashes, and the letter o becomes the digit 0.
        Assert.Contains("\"code\":\"W7S7N9W0MXBN\"", body);
        // The device is identified by 64 lower-case hex characters.
        Assert.Matches("\"device\":\"[0-9a-f]{64}\"", body);
        Assert.False(service.IsActive);
        Assert.False(service.HasStoredLicense);
        Assert.False(service.Busy);
        // The server's refusal is shown as a localized problem, and no licence is stored.
        Assert.Equal(Localizer.T("这个邀请码已失效。"), service.Problem);
    }

    private static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is read and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    /// <summary>
    /// Serves one request: reads its body, answers 403 with a problem in JSON, and returns the path
    /// and body for assertions.
    /// </summary>
    private static async Task<(string Path, string Body)> RefuseAsync(HttpListener listener)
    {
        var context = await listener.GetContextAsync();
        var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = 403;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("""{"problem": "revoked"}"""));
        // Close sends the response, which ends the service's waiting request.
        context.Response.Close();
        return (context.Request.Url!.AbsolutePath, body);
    }
}
