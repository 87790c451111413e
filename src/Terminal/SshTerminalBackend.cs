/*
 * Opens an interactive SSH shell for a stored connection and exposes it as a raw byte stream.
 * Connect decrypts the password, connects synchronously, checks the server key against a
 * known_hosts file, opens an xterm-256color shell and starts a background thread that pushes every
 * chunk read through DataReceived. Send and Resize act only on the shell that Connect created, so
 * they do nothing before Connect or after Dispose. Dispose tears down the shell first, then the
 * client.
 */
using SmartManager.Services;
using SmartManager.Models;
using Renci.SshNet;

namespace SmartManager.Sessions.Terminal;

/// <summary>
/// SSH.NET 라이브러리 기반 SSH 터미널 백엔드.
/// </summary>
public class SshTerminalBackend : ITerminalBackend, IDisposable
{
    private readonly SmartManager.Models.ConnectionInfo _conn;
    /// <summary>
    /// Both are null until Connect and are set back to null by Dispose, which is what turns Send
    /// and Resize into no-ops outside a live session.
    /// </summary>
    private SshClient? _client;
    private ShellStream? _shell;

    public event Action<byte[]>? DataReceived;
    public event Action<string>? Closed;

    public SshTerminalBackend(SmartManager.Models.ConnectionInfo conn) => _conn = conn;

    public void Connect(int cols, int rows)
    {
        var pass = ConnectionStore.DecryptPassword(_conn.PasswordEnc);
        _client = new SshClient(_conn.Host, _conn.Port, _conn.Username, pass);
        // The keep-alive runs every 30 seconds during the session, while the 5-second timeout
        // bounds the connection attempt.
        _client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
        // Errors and the normal end of the shell are both reported through Closed, so a listener
        // needs only one event to learn the session ended.
        _client.ErrorOccurred += (_, e) => Closed?.Invoke("SSH 오류: " + e.Exception.Message);
        // HostKeyReceived fires during Connect; returning false here rejects the key and makes
        // Connect fail.
        _client.HostKeyReceived += (_, e) => e.CanTrust = TrustHostKey(e.FingerPrintSHA256);

        _client.Connect();   // 동기 — 호출한 스레드에서 대기
        // Columns and rows come from the caller, the pixel sizes are 0, and the buffer size is
        // 8192.
        _shell = _client.CreateShellStream("xterm-256color", (uint)cols, (uint)rows, 0, 0, 8192);
        // 이벤트 대신 스트림을 읽는다 — DataReceived 는 구독 전에 도착한 첫 출력(MOTD, 프롬프트)을 놓친다.
        var shell = _shell;
        // The thread reads from the local copy, so it keeps the stream it started with even after
        // Dispose nulls the field. The loop ends when Read returns 0, and buf[..n] copies the n
        // bytes, so subscribers may keep the chunk while buf is reused.
        new Thread(() =>
        {
            var buf = new byte[8192];
            for (int n; (n = shell.Read(buf, 0, buf.Length)) > 0;) DataReceived?.Invoke(buf[..n]);
        }) { IsBackground = true }.Start();
        _shell.Closed += (_, _) => Closed?.Invoke("SSH 세션이 종료되었습니다.");
    }

    /// <summary>처음 본 서버 키는 known_hosts 에 저장하고, 저장된 서버는 같은 키일 때만 믿는다.</summary>
    private bool TrustHostKey(string fingerprint)
    {
        var path = Path.Combine(ConnectionStore.DataDir, "known_hosts");
        // The key is host and port plus the algorithm tag. For example, "[srv]:22 SHA256:" does
        // not prefix "[srv]:2222 SHA256:" because the space after the port breaks the match.
        var entry = $"[{_conn.Host}]:{_conn.Port} SHA256:";
        var known = File.Exists(path) ? File.ReadLines(path).FirstOrDefault(l => l.StartsWith(entry)) : null;
        // A stored host is trusted only if its whole line matches exactly. A changed key is
        // rejected and the file is left as it is.
        if (known is not null) return known == entry + fingerprint;
        Directory.CreateDirectory(ConnectionStore.DataDir);
        // Unknown hosts are appended and trusted on first sight.
        File.AppendAllText(path, entry + fingerprint + Environment.NewLine);
        return true;
    }

    public void Send(byte[] data)
    {
        _shell?.Write(data, 0, data.Length);
        // Flush pushes the keystrokes out at once instead of leaving them in the stream's buffer.
        _shell?.Flush();
    }

    public void Resize(int cols, int rows)
    {
        // 창 크기 변경 요청 — 내부 채널 객체의 SendWindowChangeRequest 를 리플렉션으로 호출한다.
        try
        {
            // The null-conditionals turn a missing shell, field or method into a no-op, and the
            // catch swallows any reflection failure, so a resize never ends the session.
            var channelField = _shell?.GetType().GetField("_channel", System.Reflection.BindingFlags.NonPublic |
                                                                      System.Reflection.BindingFlags.Instance);
            var channel = channelField?.GetValue(_shell);
            var mi = channel?.GetType().GetMethod("SendWindowChangeRequest",
                                                   System.Reflection.BindingFlags.NonPublic |
                                                   System.Reflection.BindingFlags.Public |
                                                   System.Reflection.BindingFlags.Instance);
            // The arguments are columns, rows and pixel width and height, all as uint, with the
            // pixel sizes left at 0.
            mi?.Invoke(channel, new object[] { (uint)cols, (uint)rows, 0u, 0u });
        }
        catch { }
    }

    public void Dispose()
    {
        // Each step has its own try, so a failure in one step still lets the rest run. Nulling the
        // fields afterwards makes repeated Dispose calls harmless.
        try { _shell?.Dispose(); } catch { }
        try { if (_client?.IsConnected == true) _client.Disconnect(); } catch { }
        try { _client?.Dispose(); } catch { }
        _shell = null; _client = null;
    }
}
