/*
 * Helps the tests start a loopback listener on an OS-chosen port. It can also produce a port
 * number that nothing is listening on.
 */
using System.Net;
using System.Net.Sockets;

namespace SmartManager.Tests;

/// <summary>시험에서 서버 역할을 하는 127.0.0.1 리스너와, 아무도 듣지 않는 포트.</summary>
internal static class Loopback
{
    public static TcpListener Listen(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }

    /// <summary>
    /// The port is released right after it is found, so connecting to it is expected to be refused.
    /// </summary>
    public static int FreePort()
    {
        Listen(out var port).Stop();
        return port;
    }
}
