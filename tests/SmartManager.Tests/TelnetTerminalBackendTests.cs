/*
 * Plays the Telnet server over a raw loopback socket. It sends negotiation bytes and checks the
 * exact bytes the backend replies with, then checks data unescaping, Send escaping, resize and the
 * close message.
 */
using SmartManager.Models;
using SmartManager.Sessions.Terminal;

namespace SmartManager.Tests;

public class TelnetTerminalBackendTests
{
    private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240;
    private const byte ECHO = 1, SGA = 3, TTYPE = 24, NAWS = 31;

    private static TelnetTerminalBackend Backend(int port) =>
        new(new ConnectionInfo { Type = ConnectionType.Telnet, Host = "127.0.0.1", Port = port });

    [Fact]
    public void NegotiatesOptionsAndPassesData()
    {
        var listener = Loopback.Listen(out var port);
        using var telnet = Backend(port);
        var received = new List<byte>();
        string? closed = null;
        telnet.DataReceived += d => { lock (received) received.AddRange(d); };
        telnet.Closed += m => closed = m;
        // Using 255 rows forces the NAWS reply to double a 255 byte.
        telnet.Connect(80, 255);
        // Connect returns once the socket is queued on the listener, so the accept can come after
        // it.
        using var peer = listener.AcceptTcpClient();
        listener.Stop();
        var s = peer.GetStream();
        s.ReadTimeout = 5000;
        void Expect(byte[] want)
        {
            var got = new byte[want.Length];
            s.ReadExactly(got);
            Assert.Equal(want, got);
        }

        s.Write([IAC, DO, NAWS]);
        // Traced, the reply is WILL NAWS, then the size: 0 80 for columns and 0 255 255 for rows,
        // the 255 doubled.
        Expect([IAC, WILL, NAWS, IAC, SB, NAWS, 0, 80, 0, 255, 255, IAC, SE]);
        s.Write([IAC, DO, TTYPE, IAC, SB, TTYPE, 1, IAC, SE]);
        Expect([IAC, WILL, TTYPE, IAC, SB, TTYPE, 0, .. "xterm-256color"u8, IAC, SE]);
        // Options 39 and 5 are not in the backend's accept lists, so it answers WONT and DONT.
        s.Write([IAC, WILL, ECHO, IAC, WILL, SGA, IAC, DO, 39, IAC, WILL, 5]);
        Expect([IAC, DO, ECHO, IAC, DO, SGA, IAC, WONT, 39, IAC, DONT, 5]);
        // The doubled IAC must reach DataReceived as a single 255 byte.
        s.Write([(byte)'a', IAC, IAC, (byte)'b']);
        Assert.True(SpinWait.SpinUntil(() => { lock (received) return received.SequenceEqual(new byte[] { (byte)'a', IAC, (byte)'b' }); }, 5000));

        telnet.Send([(byte)'x', IAC]);
        Expect([(byte)'x', IAC, IAC]);
        // NAWS was already agreed, so only the subnegotiation is sent, without a new WILL.
        telnet.Resize(100, 40);
        Expect([IAC, SB, NAWS, 0, 100, 0, 40, IAC, SE]);

        // Closing the peer makes the backend's Read return 0, which yields the normal end message.
        peer.Close();
        Assert.True(SpinWait.SpinUntil(() => closed is not null, 5000));
        Assert.Equal("Telnet 세션이 종료되었습니다.", closed);
    }

    [Fact]
    public void ConnectToClosedPortThrows()
    {
        using var telnet = Backend(Loopback.FreePort());
        Assert.ThrowsAny<Exception>(() => telnet.Connect(80, 24));
    }
}
