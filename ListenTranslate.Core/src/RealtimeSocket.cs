/*
 * Wraps a WebSocket behind IRealtimeSocket so sessions can be driven by a substitute in tests.
 * RealtimeSocket sends a bearer key on connect and keeps the handshake HTTP status for error
 * reporting. It reassembles fragmented frames into whole UTF-8 text messages.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace ListenTranslate.Core;

public interface IRealtimeSocket : IDisposable
{
    Task ConnectAsync(Uri endpoint, string key, CancellationToken token);
    Task SendAsync(string message, CancellationToken token);
    Task<string?> ReceiveAsync(CancellationToken token);
    /// <summary>
    /// Implementations that cannot report the handshake status return null by default.
    /// </summary>
    int? HandshakeStatus => null;
}

public sealed class RealtimeSocket : IRealtimeSocket
{
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Redirects are disabled, so a redirect response surfaces as a failed handshake instead of
    /// being followed.
    /// </summary>
    private readonly HttpMessageInvoker http = new(new SocketsHttpHandler { AllowAutoRedirect = false });

    public int? HandshakeStatus => socket.HttpStatusCode == 0 ? null : (int)socket.HttpStatusCode;
    public Task ConnectAsync(Uri endpoint, string key, CancellationToken token)
    {
        socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
        // Needed so HttpStatusCode is filled in after a failed handshake.
        socket.Options.CollectHttpResponseDetails = true;
        return socket.ConnectAsync(endpoint, http, token);
    }
    public Task SendAsync(string message, CancellationToken token) => socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, token);
    public async Task<string?> ReceiveAsync(CancellationToken token)
    {
        // Frames arrive in chunks of up to 32 KiB and are appended until EndOfMessage. A close
        // frame returns null to signal the end of the session.
        var buffer = new byte[32 * 1024];
        using var result = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            result.Write(buffer, 0, received.Count);
            // Total message size is capped at 4 MiB across fragments.
            if (result.Length > 4 * 1024 * 1024) throw new InvalidOperationException(Localizer.T("翻译服务响应过大。"));
            if (received.EndOfMessage) break;
        }
        return Encoding.UTF8.GetString(result.GetBuffer(), 0, (int)result.Length);
    }
    /// <summary>
    /// Abort ends the connection immediately, without the close handshake.
    /// </summary>
    public void Dispose() { socket.Abort(); socket.Dispose(); http.Dispose(); }
}
