/*
 * Runs noVNC inside WebView2 and points it at a local WebSocket bridge to the VNC server. Start
 * creates and starts the bridge, whose Connected and Failed events drive the overlay, and then
 * loads the noVNC page. When the page posts "ready", OnWebMessage replies with a "connect" message
 * carrying the bridge's local port, the decrypted password and the connection name. Stop disposes
 * the bridge and then the WebView.
 */
using SmartManager.Sessions.Vnc;
using SmartManager.Services;
using SmartManager.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Windows.Controls;

namespace SmartManager.Sessions;

/// <summary>
/// VNC(RFB) 세션 뷰 — noVNC(JS)로 로컬 WebSocket브릿지를 통해 접속.
/// 화면 데이터 없이 WebMessage로 접속 정보(포트, 비밀번호, 이름)만 주고받는다.
/// </summary>
public class VncSessionView : UserControl, ISessionView
{
    private readonly SmartManager.Models.ConnectionInfo _conn;
    private readonly WebView2 _web = new();
    private readonly LoadingOverlay _overlay;
    private VncWebSocketBridge? _bridge;

    public VncSessionView(SmartManager.Models.ConnectionInfo conn)
    {
        _conn = conn;
        _overlay = new LoadingOverlay($"VNC {_conn.Host}:{_conn.Port} 접속 중...");
        var grid = new Grid();
        grid.Children.Add(_web);
        grid.Children.Add(_overlay);
        Content = grid;
    }

    public async void Start()
    {
        try
        {
            // The bridge starts before the page loads, so its Port is available by the time the
            // page reports ready.
            _bridge = new VncWebSocketBridge(_conn.Host, _conn.Port);
            _bridge.Connected += () => _overlay.Hide();
            _bridge.Failed += msg => _overlay.Fail(msg);
            _bridge.Start();

            var env = await WebViewHelper.GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(env);
            WebViewHelper.SetupAssetHost(_web.CoreWebView2);
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.Navigate(WebViewHelper.AssetBaseUrl + "/novnc/vnc.html");
        }
        catch (Exception ex)
        {
            // Initialization errors go to the overlay, so the view shows the failure in place.
            _overlay.Fail("VNC 초기화 실패: " + ex.Message);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        var root = doc.RootElement;
        var t = root.GetProperty("t").GetString();
        // "ready" can only come after Navigate, which Start calls after creating the bridge. Any
        // other message type is ignored.
        if (t == "ready")
        {
            // noVNC 준비됨 → 페이지에 접속 정보 전달
            var cmd = JsonSerializer.Serialize(new
            {
                t = "connect",
                port = _bridge!.Port,
                pass = ConnectionStore.DecryptPassword(_conn.PasswordEnc),
                name = _conn.Name
            });
            _web.CoreWebView2.PostWebMessageAsJson(cmd);
        }
    }

    public void Stop()
    {
        // The bridge is disposed and nulled before the WebView.
        try { _bridge?.Dispose(); } catch { }
        _bridge = null;
        _web.Dispose();
    }
}
