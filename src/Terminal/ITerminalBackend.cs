/*
 * A session view can drive SSH and Telnet the same way: connect at a size, send bytes, resize, and
 * receive data and close events.
 */
namespace SmartManager.Sessions.Terminal;

/// <summary>터미널 세션의 전송 계층(SSH / Telnet).</summary>
public interface ITerminalBackend : IDisposable
{
    event Action<byte[]>? DataReceived;
    event Action<string>? Closed;
    void Connect(int cols, int rows);
    void Send(byte[] data);
    void Resize(int cols, int rows);
}
