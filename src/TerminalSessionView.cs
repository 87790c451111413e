/*
 * Hosts an xterm.js page in WebView2 and connects it to an SSH or Telnet backend. Start loads the
 * page. The page's "ready" message reports its size and triggers ConnectBackend, which picks the
 * backend by connection type and connects on a worker task. After that, "in" messages carry base64
 * keystrokes to the backend and "resize" messages forward the new size, both only while _connected
 * is set. Backend output and status text go back to the page as base64 "out" messages, posted on
 * the UI thread.
 */
using SmartManager.Services;
using SmartManager.Sessions.Terminal;
using SmartManager.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text;
using System.Text.Json;
using System.Windows.Controls;

namespace SmartManager.Sessions;

/// <summary>
/// 터미널(xterm.js) 세션 뷰 — SSH / Telnet.
/// 화면(xterm.js ↔ C#)은 WebMessage JSON으로, 데이터는 바이트(base64)로 주고받는다.
/// </summary>
public class TerminalSessionView : UserControl, ISessionView
{
    private readonly SmartManager.Models.ConnectionInfo _conn;
    private readonly WebView2 _web = new();
    private readonly LoadingOverlay _overlay;
    private ITerminalBackend? _backend;
    /// <summary>
    /// Set only after Connect returns without throwing. It is cleared by Closed and Stop, and it
    /// gates both input and resize.
    /// </summary>
    private bool _connected;

    public TerminalSessionView(SmartManager.Models.ConnectionInfo conn)
    {
        _conn = conn;
        _overlay = new LoadingOverlay($"{_conn.Type} {_conn.Host}:{_conn.Port} 접속 중...");
        var grid = new Grid();
        grid.Children.Add(_web);
        // The overlay is added after the web view, so the Grid draws it on top until the
        // connection succeeds or fails.
        grid.Children.Add(_overlay);
        Content = grid;
    }

    /// <summary>
    /// An async void method cannot be awaited, so initialization errors are caught here and shown
    /// in a message box.
    /// </summary>
    public async void Start()
    {
        try
        {
            var env = await WebViewHelper.GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(env);
            WebViewHelper.SetupAssetHost(_web.CoreWebView2);
            // The handler is attached before Navigate so the page's first "ready" message cannot
            // be missed.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.Navigate(WebViewHelper.AssetBaseUrl + "/terminal/terminal.html");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("터미널 초기화 실패: " + ex.Message, "SmartManager");
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        var t = root.GetProperty("t").GetString();
        switch (t)
        {
            case "ready":
                // xterm.js 준비됨 → 백엔드 연결
                ConnectBackend(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32());
                break;
            case "in":
                if (_connected && _backend is not null)
                    _backend.Send(Convert.FromBase64String(root.GetProperty("d").GetString() ?? ""));
                break;
            case "resize":
                if (_connected && _backend is not null)
                    _backend.Resize(root.GetProperty("cols").GetInt32(), root.GetProperty("rows").GetInt32());
                break;
        }
    }

    private void ConnectBackend(int cols, int rows)
    {
        WriteLine($"\x1b[90m{_conn.Type} {_conn.Host}:{_conn.Port} 접속 중...\x1b[0m\r\n");
        // Any type other than SSH goes to the Telnet backend.
        _backend = _conn.Type == SmartManager.Models.ConnectionType.SSH
            ? new SshTerminalBackend(_conn)
            : new TelnetTerminalBackend(_conn);

        // DataReceived fires on the backend's reader thread. BeginInvoke moves PostOut onto the UI
        // thread because it calls CoreWebView2.
        _backend.DataReceived += data => Dispatcher.BeginInvoke(() => PostOut(data));
        _backend.Closed += msg => Dispatcher.BeginInvoke(() =>
        {
            // Clearing the flag makes further keystrokes and resizes from the page be dropped.
            _connected = false;
            WriteLine($"\r\n\x1b[91m{msg}\x1b[0m\r\n");
        });

        // Connect blocks until the server answers, so it runs off the UI thread.
        Task.Run(() =>
        {
            try
            {
                _backend.Connect(cols, rows);
                _connected = true;
                _overlay.Hide();
            }
            catch (Exception ex)
            {
                // On failure _connected stays false, and the error is shown both on the overlay
                // and in the terminal text.
                Dispatcher.BeginInvoke(() =>
                {
                    _overlay.Fail("접속 실패: " + ex.Message);
                    WriteLine($"\r\n\x1b[91m접속 실패: {ex.Message}\x1b[0m\r\n");
                });
            }
        });
    }

    /// <summary>시스템 메시지를 터미널 출력에 보낸다.</summary>
    private void WriteLine(string text) => PostOut(Encoding.UTF8.GetBytes(text));

    private void PostOut(byte[] data)
    {
        // Output arriving before the WebView is created is dropped.
        if (_web.CoreWebView2 is null) return;
        // For example, the bytes of "hi" (0x68 0x69) are sent as {"t":"out","d":"aGk="}.
        var msg = JsonSerializer.Serialize(new { t = "out", d = Convert.ToBase64String(data) });
        _web.CoreWebView2.PostWebMessageAsJson(msg);
    }

    public void Stop()
    {
        // The flag is cleared first so no input reaches a backend that is being disposed.
        _connected = false;
        try { _backend?.Dispose(); } catch { }
        _backend = null;
        _web.Dispose();
    }
}
