/*
 * Starts the program with a single connection taken from the command line and shows it in one
 * window. The arguments are type, host and port, then an optional username, password and RDP
 * resolution. They are checked and turned into a ConnectionInfo. The connection type then picks
 * which session view to build. The window starts the view once it has loaded and stops it after it
 * closes.
 */
using System.Windows;
using SmartManager.Models;
using SmartManager.Services;
using SmartManager.Sessions;

namespace SmartManager;

/// <summary>시작점 — 명령줄의 접속 하나를 창에 띄운다.</summary>
public static class App
{
    private const string Usage = "사용법: SmartManager <SSH|Telnet|VNC|RDP|Web> <host> <port> [username] [password] [resolution]";

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application();
        // The type is matched without regard to case. Fewer than three arguments, an unknown type
        // or a port that is not a number all show the usage text and end the program. For example,
        // "ssh myhost 22" parses to SSH and port 22.
        if (args.Length < 3 || !Enum.TryParse<ConnectionType>(args[0], true, out var type) || !int.TryParse(args[2], out var port))
        {
            MessageBox.Show(Usage, "SmartManager");
            return;
        }
        // The password is encrypted here, so the plain text exists only in args.
        var conn = new ConnectionInfo
        {
            Name = args[1], Type = type, Host = args[1], Port = port,
            Username = args.ElementAtOrDefault(3) ?? "",
            PasswordEnc = ConnectionStore.EncryptPassword(args.ElementAtOrDefault(4) ?? ""),
            RdpResolution = args.ElementAtOrDefault(5)
        };
        // Web is the only enum value that falls to the default branch.
        ISessionView view = type switch
        {
            ConnectionType.SSH or ConnectionType.Telnet => new TerminalSessionView(conn),
            ConnectionType.VNC => new VncSessionView(conn),
            ConnectionType.RDP => new RdpSessionView(conn),
            _ => new WebSessionView(conn)
        };
        var window = new Window { Title = $"SmartManager - {type} {conn.Host}", Width = 1024, Height = 768, Content = view };
        // The view is started only after it sits in a loaded window.
        window.Loaded += (_, _) => view.Start();
        window.Closed += (_, _) => view.Stop();
        app.Run(window);
    }
}
