/*
 * Bridges a browser WebSocket to a VNC server's TCP port. After Start, a loopback listener on a
 * port the OS chooses accepts page connections until Dispose. Each connection is handled on its
 * own task. The task reads the HTTP upgrade, answers the handshake, and only then dials the VNC
 * server with a 5-second limit. It then copies bytes both ways until either side ends. Connected
 * and Failed are raised from those tasks, not the UI thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace SmartManager.Sessions.Vnc;

/// <summary>
/// noVNC(WebSocket) ↔ VNC 서버(TCP) 로컬 브릿지. 127.0.0.1 의 빈 포트에서 페이지의 접속을 받는다.
/// </summary>
public class VncWebSocketBridge : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Port 0 lets the OS pick a free port. Port is valid only after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();

    public event Action? Connected;
    public event Action<string>? Failed;
    public int Port { get; private set; }

    public VncWebSocketBridge(string host, int port) => (_host, _port) = (host, port);

    public void Start()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Task.Run(async () =>
        {
            // Bridge is not awaited, so several pages can be bridged at the same time.
            try { while (true) _ = Bridge(await _listener.AcceptTcpClientAsync(_cts.Token)); }
            catch { } // Dispose 로 중지
        });
    }

    private async Task Bridge(TcpClient page)
    {
        using var _ = page;
        using var vnc = new TcpClient();
        var ct = _cts.Token;
        try
        {
            var stream = page.GetStream();
            string? key = null;
            // Header lines are read until the blank line that ends the request. leaveOpen keeps
            // the stream usable for the WebSocket after the reader is disposed.
            using (var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true))
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync(ct));)
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line[18..].Trim();
            // A request without a key gets no reply. The using statements close the connection.
            if (key is null) return;

            // The accept value is the base64 SHA-1 of the client key joined to the fixed WebSocket
            // handshake GUID.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                                                            $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), ct);
            using var ws = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, TimeSpan.FromSeconds(30));
            try
            {
                // The linked source cancels on either the 5-second timeout or Dispose.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await vnc.ConnectAsync(_host, _port, timeout.Token);
            }
            catch (Exception ex)
            {
                // A cancelled connect is reported as a timeout. Other errors pass on their own
                // message.
                Failed?.Invoke("VNC 서버 접속 실패: " + (ex is OperationCanceledException ? "시간 초과(5초)" : ex.Message));
                await ws.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, null, ct);
                return;
            }
            Connected?.Invoke();
            // When one direction ends, the other copy is abandoned. The WebSocket is closed if
            // still open, and the using statements close both sockets.
            await Task.WhenAny(ToPage(vnc.GetStream(), ws, ct), ToServer(ws, vnc.GetStream(), ct));
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
        }
        catch { } // 어느 한쪽이 끊김 — using 이 나머지를 닫는다
    }

    private static async Task ToPage(NetworkStream server, WebSocket ws, CancellationToken ct)
    {
        var buf = new byte[65536];
        int n;
        // Each read is sent as one binary WebSocket message, so message borders need not match VNC
        // message borders.
        while ((n = await server.ReadAsync(buf, ct)) > 0)
            await ws.SendAsync(buf.AsMemory(0, n), WebSocketMessageType.Binary, true, ct);
    }

    private static async Task ToServer(WebSocket ws, NetworkStream server, CancellationToken ct)
    {
        var buf = new byte[65536];
        ValueWebSocketReceiveResult r;
        // The page's Close frame ends the copy toward the server.
        while ((r = await ws.ReceiveAsync(buf.AsMemory(), ct)).MessageType != WebSocketMessageType.Close)
            await server.WriteAsync(buf.AsMemory(0, r.Count), ct);
    }

    public void Dispose()
    {
        // Cancelling stops the accept loop and every bridge's pending reads and writes.
        _cts.Cancel();
        _listener.Stop();
    }
}
