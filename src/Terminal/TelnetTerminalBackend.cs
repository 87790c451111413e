/*
 * Runs a Telnet session over one TCP connection. A background thread reads the socket and feeds
 * each byte through a small state machine. That machine splits plain data, which goes out through
 * DataReceived, from IAC commands. Option requests are answered right away through the same locked
 * Write used for user input. Closed fires when the stream ends or fails, unless Dispose came
 * first.
 */
using System.Net.Sockets;

namespace SmartManager.Sessions.Terminal;

/// <summary>
/// TCP 기반 Telnet 터미널 백엔드. 옵션 협상(RFC 854/855): ECHO·SGA 는 받고, NAWS·TTYPE 은 보낸다.
/// </summary>
public class TelnetTerminalBackend : ITerminalBackend, IDisposable
{
    /// <summary>
    /// The option codes share a value space with the subnegotiation codes, so TtypeIs equals 0 and
    /// Echo and TtypeSend both equal 1. Which one a byte means depends on where it appears.
    /// </summary>
    private const byte TtypeIs = 0, TtypeSend = 1, Echo = 1, Sga = 3, Ttype = 24, Naws = 31;
    private const byte Se = 240, Sb = 250, Will = 251, Wont = 252, Do = 253, Dont = 254, Iac = 255;

    private readonly SmartManager.Models.ConnectionInfo _conn;
    private readonly Lock _writeLock = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private int _cols, _rows;
    private bool _naws;
    private volatile bool _disposed;

    // 수신 파서 상태: 명령 바이트(IAC 뒤), 옵션 명령(WILL/WONT/DO/DONT), 부협상 내용
    private bool _afterIac, _inSb;
    /// <summary>
    /// When this is nonzero, the next byte is the option for this verb. Zero can serve as "none"
    /// because WILL, WONT, DO and DONT are 251 to 254.
    /// </summary>
    private byte _verb;
    private readonly List<byte> _sb = [];

    public event Action<byte[]>? DataReceived;
    public event Action<string>? Closed;

    public TelnetTerminalBackend(SmartManager.Models.ConnectionInfo conn) => _conn = conn;

    /// <summary>
    /// Blocks for up to 5 seconds. A cancelled connect is rethrown as a TimeoutException, and a
    /// refused connect throws its socket error.
    /// </summary>
    public void Connect(int cols, int rows)
    {
        (_cols, _rows) = (cols, rows);
        _client = new TcpClient();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { _client.ConnectAsync(_conn.Host, _conn.Port, cts.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { throw new TimeoutException("접속 시간 초과(5초)"); }
        _stream = _client.GetStream();
        // The thread is a background thread, so it does not keep the process alive.
        new Thread(() => ReadLoop(_stream)) { IsBackground = true }.Start();
    }

    private void ReadLoop(NetworkStream stream)
    {
        var buf = new byte[8192];
        try
        {
            int n;
            // Read returns 0 when the peer closes, which leads to the normal end-of-session
            // message.
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                var data = new List<byte>(n);
                for (int i = 0; i < n; i++) Parse(buf[i], data);
                if (data.Count > 0) DataReceived?.Invoke([.. data]);
            }
            // Dispose sets _disposed before closing the socket, so the read end or error it causes
            // raises no Closed.
            if (!_disposed) Closed?.Invoke("Telnet 세션이 종료되었습니다.");
        }
        catch (Exception ex)
        {
            if (!_disposed) Closed?.Invoke("Telnet 오류: " + ex.Message);
        }
    }

    private void Parse(byte b, List<byte> data)
    {
        // Parse keeps its state across reads, so a command split between two buffers is still
        // handled.
        if (_verb != 0) { Negotiate(_verb, b); _verb = 0; }
        else if (_afterIac)
        {
            _afterIac = false;
            // IAC IAC is a literal 255 byte. Other commands, such as NOP, are dropped here.
            if (b == Iac) (_inSb ? _sb : data).Add(b);
            else if (b == Sb) { _inSb = true; _sb.Clear(); }
            else if (b == Se && _inSb) { _inSb = false; Subnegotiate(); }
            else if (b is >= Will and <= Dont) _verb = b;
        }
        else if (b == Iac) _afterIac = true;
        else (_inSb ? _sb : data).Add(b);
    }

    private void Negotiate(byte verb, byte option)
    {
        // Agreeing to NAWS sends the current size at once. It also lets Resize send later updates.
        if (verb == Do && option == Naws)
        {
            _naws = true;
            Write([Iac, Will, Naws]);
            SendNaws();
        }
        else if (verb == Do) Write([Iac, option == Ttype ? Will : Wont, option]);
        else if (verb == Will) Write([Iac, option is Echo or Sga ? Do : Dont, option]);
    }

    private void Subnegotiate()
    {
        // This answers the server's TTYPE SEND with the terminal name.
        if (_sb is [Ttype, TtypeSend, ..])
            Write([Iac, Sb, Ttype, TtypeIs, .. "xterm-256color"u8, Iac, Se]);
    }

    /// <summary>
    /// Columns and rows go out as big-endian 16-bit values, with any 255 byte doubled. For example,
    /// 80x255 becomes 0 80 0 255 255.
    /// </summary>
    private void SendNaws() =>
        Write([Iac, Sb, Naws, .. Escape([(byte)(_cols >> 8), (byte)_cols, (byte)(_rows >> 8), (byte)_rows]), Iac, Se]);

    private static IEnumerable<byte> Escape(IEnumerable<byte> data) =>
        data.SelectMany(b => b == Iac ? new[] { Iac, Iac } : new[] { b });

    /// <summary>
    /// The lock keeps replies from the read thread from interleaving with sends and resizes from
    /// other threads.
    /// </summary>
    private void Write(byte[] bytes)
    {
        lock (_writeLock) _stream?.Write(bytes);
    }

    public void Send(byte[] data) => Write([.. Escape(data)]);

    public void Resize(int cols, int rows)
    {
        (_cols, _rows) = (cols, rows);
        // A size is sent only after the server has sent DO NAWS.
        if (_naws) SendNaws();
    }

    public void Dispose()
    {
        _disposed = true;
        try { _client?.Dispose(); } catch { }
        _client = null; _stream = null;
    }
}
