/*
 * Shows a web page for a connection in WebView2. Start initializes the control, enables the
 * default context menus and navigates to a URL built from the host and port. NavigationCompleted
 * then hides the overlay on success or shows the error status on failure.
 */
using SmartManager.Services;
using SmartManager.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;

namespace SmartManager.Sessions;

/// <summary>
/// 웹(WebSession) 세션 뷰 — WebView2.
/// </summary>
public class WebSessionView : UserControl, ISessionView
{
    private readonly SmartManager.Models.ConnectionInfo _conn;
    private readonly WebView2 _web = new();
    private readonly LoadingOverlay _overlay = new("웹 페이지 여는 중...");

    public WebSessionView(SmartManager.Models.ConnectionInfo conn)
    {
        _conn = conn;
        var grid = new Grid();
        grid.Children.Add(_web);
        grid.Children.Add(_overlay);
        Content = grid;
    }

    public async void Start()
    {
        try
        {
            var env = await WebViewHelper.GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            // The handler is attached before Navigate so the result of the first navigation is
            // caught.
            _web.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess) _overlay.Hide();
                else _overlay.Fail($"접속 실패: {e.WebErrorStatus}");
            };
            _web.CoreWebView2.Navigate(BuildUrl());
        }
        catch (Exception ex)
        {
            _overlay.Fail("웹 브라우저 초기화 실패: " + ex.Message);
        }
    }

    private string BuildUrl()
    {
        var host = _conn.Host.Trim();
        if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return host;

        // Every port except 80 uses https.
        var scheme = _conn.Port == 80 ? "http" : "https";
        var omit = _conn.Port == 80 || _conn.Port == 443;
        return omit ? $"{scheme}://{host}" : $"{scheme}://{host}:{_conn.Port}";
    }

    /// <summary>
    /// No backend is involved, so disposing the WebView is the whole teardown.
    /// </summary>
    public void Stop() => _web.Dispose();
}
