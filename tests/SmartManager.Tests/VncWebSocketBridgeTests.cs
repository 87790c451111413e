/*
 * Tests the VNC bridge with a real ClientWebSocket on one side and a loopback listener as the VNC
 * server on the other. It checks bytes in both directions, closing from the server side, and the
 * Failed event when nothing listens.
 */
using System.Net.WebSockets;
using System.Text;
using SmartManager.Sessions.Vnc;

namespace SmartManager.Tests;

public class VncWebSocketBridgeTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own 10-second deadline.
    /// </summary>
    private readonly CancellationToken _timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    [Fact]
    public async Task CarriesBytesBothWays()
    {
        var server = Loopback.Listen(out var vncPort);
        using var bridge = new VncWebSocketBridge("127.0.0.1", vncPort);
        var connected = false;
        bridge.Connected += () => connected = true;
        bridge.Start();

        using var ws = new ClientWebSocket();
        // The handshake finishes before the bridge dials the server, so the accept below follows
        // it.
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{bridge.Port}"), _timeout);
        using var vnc = await server.AcceptTcpClientAsync(_timeout);
        server.Stop();
        await vnc.GetStream().WriteAsync("RFB 003.008\n"u8.ToArray(), _timeout);

        var buf = new byte[64];
        var r = await ws.ReceiveAsync(buf, _timeout);
        Assert.Equal((WebSocketMessageType.Binary, "RFB 003.008\n"), (r.MessageType, Encoding.ASCII.GetString(buf, 0, r.Count)));
        // Connected is raised before forwarding starts, so it is already set once data arrives.
        Assert.True(connected);

        await ws.SendAsync("RFB 003.003\n"u8.ToArray(), WebSocketMessageType.Binary, true, _timeout);
        await vnc.GetStream().ReadExactlyAsync(buf.AsMemory(0, 12), _timeout);
        Assert.Equal("RFB 003.003\n", Encoding.ASCII.GetString(buf, 0, 12));

        // Closing the server connection ends the copy toward the page, and the bridge then sends a
        // WebSocket close.
        vnc.Close();
        Assert.Equal(WebSocketMessageType.Close, (await ws.ReceiveAsync(buf, _timeout)).MessageType);
    }

    [Fact]
    public async Task UnreachableServerRaisesFailed()
    {
        // The free port refuses the connection, which the bridge reports through Failed.
        using var bridge = new VncWebSocketBridge("127.0.0.1", Loopback.FreePort());
        var failed = new TaskCompletionSource<string>();
        bridge.Failed += m => failed.TrySetResult(m);
        bridge.Start();

        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{bridge.Port}"), _timeout);
        Assert.StartsWith("VNC 서버 접속 실패: ", await failed.Task.WaitAsync(_timeout));
    }
}
