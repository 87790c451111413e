/*
 * Tests the SSH backend against a live local server: a full shell round trip, then refusal for a
 * bad password and for a host key that does not match known_hosts. A last test checks that
 * ConnectionStore leaves empty passwords empty both ways.
 */
using System.Text;
using SmartManager.Models;
using SmartManager.Services;
using SmartManager.Sessions.Terminal;

namespace SmartManager.Tests;

// tests/run 이 127.0.0.1:2222 에 띄운 OpenSSH 서버와 시험 계정 smtest
public class SshTerminalBackendTests
{
    /// <summary>
    /// The password is encrypted the same way App does it, so the backend goes through its normal
    /// decryption path.
    /// </summary>
    private static ConnectionInfo Conn(string password) => new()
    {
        Type = ConnectionType.SSH, Host = "127.0.0.1", Port = 2222, Username = "smtest",
        PasswordEnc = ConnectionStore.EncryptPassword(password)
    };

    [Fact]
    public void ShellRunsCommandsResizesAndCloses()
    {
        using var ssh = new SshTerminalBackend(Conn("smtest-pw"));
        var output = new StringBuilder();
        string? closed = null;
        ssh.DataReceived += d => { lock (output) output.Append(Encoding.UTF8.GetString(d)); };
        ssh.Closed += m => closed = m;
        // Output arrives on another thread, so it is appended and checked under the same lock,
        // polling for up to 10 seconds.
        bool Shows(string s) => SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(s); }, 10000);

        ssh.Connect(80, 24);
        // The shell itself must expand $((6*7)) to produce 42, so this proves a command ran rather
        // than that input was echoed back.
        ssh.Send("echo $((6*7))\n"u8.ToArray());
        Assert.True(Shows("42\r\n"));
        ssh.Send("stty size\n"u8.ToArray());
        // stty size prints rows first, so Connect(80, 24) shows "24 80".
        Assert.True(Shows("24 80\r\n"));
        // After Resize(100, 40), the remote terminal should report "40 100".
        ssh.Resize(100, 40);
        ssh.Send("stty size\n"u8.ToArray());
        Assert.True(Shows("40 100\r\n"));
        ssh.Send("exit\n"u8.ToArray());
        Assert.True(SpinWait.SpinUntil(() => closed is not null, 10000));
        Assert.Equal("SSH 세션이 종료되었습니다.", closed);
    }

    [Fact]
    public void WrongPasswordFailsToConnect()
    {
        using var ssh = new SshTerminalBackend(Conn("wrong"));
        Assert.ThrowsAny<Exception>(() => ssh.Connect(80, 24));
    }

    [Fact]
    public void ChangedHostKeyIsRefused()
    {
        // A known_hosts entry for the test server with a fingerprint that does not match must make
        // Connect throw. The file's earlier contents are restored afterward, or the file is
        // deleted if it did not exist.
        var path = Path.Combine(ConnectionStore.DataDir, "known_hosts");
        Directory.CreateDirectory(ConnectionStore.DataDir);
        var saved = File.Exists(path) ? File.ReadAllText(path) : null;
        File.WriteAllText(path, "[127.0.0.1]:2222 SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA\n");
        try
        {
            using var ssh = new SshTerminalBackend(Conn("smtest-pw"));
            Assert.ThrowsAny<Exception>(() => ssh.Connect(80, 24));
        }
        finally
        {
            if (saved is null) File.Delete(path); else File.WriteAllText(path, saved);
        }
    }

    [Fact]
    public void EmptyPasswordStaysEmpty()
    {
        Assert.Equal("", ConnectionStore.EncryptPassword(""));
        Assert.Equal("", ConnectionStore.DecryptPassword(""));
    }
}
