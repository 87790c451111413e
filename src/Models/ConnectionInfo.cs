/*
 * Holds the connection type enum and the flat record that describes one connection, as filled from
 * the command line or by the tests.
 */
namespace SmartManager.Models;

public enum ConnectionType { SSH, Telnet, RDP, VNC, Web }

/// <summary>접속 하나의 정보. 비밀번호는 ConnectionStore 로 암호화해 둔다.</summary>
public class ConnectionInfo
{
    public string Name { get; set; } = "";
    public ConnectionType Type { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string PasswordEnc { get; set; } = "";
    /// <summary>
    /// This is null when no resolution argument was given.
    /// </summary>
    public string? RdpResolution { get; set; }
}
