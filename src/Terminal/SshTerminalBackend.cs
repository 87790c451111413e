using SmartManager.Services;
using SmartManager.Sessions.Terminal;
using SmartManager.Models;
using Renci.SshNet;

namespace SmartManager.Sessions.Terminal;

/// <summary>
/// SSH.NET 라이브러리 기반 SSH 터미널 백엔드.
/// </summary>
public class SshTerminalBackend : ITerminalBackend, IDisposable
{
    private readonly SmartManager.Models.ConnectionInfo _conn;
    private SshClient? _client;
    private ShellStream? _shell;

    public event Action<byte[]>? DataReceived;
    public event Action<string>? Closed;

    public SshTerminalBackend(SmartManager.Models.ConnectionInfo conn) => _conn = conn;

    public void Connect(int cols, int rows)
    {
        var pass = ConnectionStore.DecryptPassword(_conn.PasswordEnc);
        _client = new SshClient(_conn.Host, _conn.Port, _conn.Username, pass);
        _client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
        _client.ErrorOccurred += (_, e) => Closed?.Invoke("SSH 오류: " + e.Exception.Message);

        _client.Connect();   // 동기 — 호출한 스레드에서 대기
        _shell = _client.CreateShellStream("xterm-256color", (uint)cols, (uint)rows, 0, 0, 8192);
        _shell.DataReceived += (_, e) => DataReceived?.Invoke(e.Data);
        _shell.Closed += (_, _) => Closed?.Invoke("SSH 세션이 종료되었습니다.");
    }

    public void Send(byte[] data)
    {
        _shell?.Write(data, 0, data.Length);
        _shell?.Flush();
    }

    public void Resize(int cols, int rows)
    {
        // 창 크기 변경 요청 — 내부 채널 객체의 SendWindowChangeRequest 를 리플렉션으로 호출한다.
        try
        {
            var channelField = _shell?.GetType().GetField("_channel", System.Reflection.BindingFlags.NonPublic |
                                                                      System.Reflection.BindingFlags.Instance);
            var channel = channelField?.GetValue(_shell);
            var mi = channel?.GetType().GetMethod("SendWindowChangeRequest",
                                                   System.Reflection.BindingFlags.NonPublic |
                                                   System.Reflection.BindingFlags.Public |
                                                   System.Reflection.BindingFlags.Instance);
            mi?.Invoke(channel, new object[] { (uint)cols, (uint)rows, 0u, 0u });
        }
        catch { }
    }

    public void Dispose()
    {
        try { _shell?.Dispose(); } catch { }
        try { if (_client?.IsConnected == true) _client.Disconnect(); } catch { }
        try { _client?.Dispose(); } catch { }
        _shell = null; _client = null;
    }
}
