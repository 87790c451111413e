/*
 * Gives WebView2 pages one shared browser environment, kept in a WebView2 folder under the
 * program's data directory. It also lets those pages load files from the Assets folder beside the
 * program through a fixed virtual host name.
 */
using Microsoft.Web.WebView2.Core;

namespace SmartManager.Services;

/// <summary>WebView2 공용 환경과, 프로그램 옆 Assets 폴더를 가상 호스트로 여는 설정.</summary>
public static class WebViewHelper
{
    private const string AssetHost = "assets.smartmanager";
    public const string AssetBaseUrl = "http://" + AssetHost;
    private static Task<CoreWebView2Environment>? _env;

    /// <summary>
    /// The first call's task is cached, so every later caller awaits the same environment.
    /// </summary>
    public static Task<CoreWebView2Environment> GetEnvironmentAsync() =>
        _env ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(ConnectionStore.DataDir, "WebView2"));

    /// <summary>
    /// Once this is set, AssetBaseUrl plus a relative path serves files from the Assets folder.
    /// </summary>
    public static void SetupAssetHost(CoreWebView2 web) =>
        web.SetVirtualHostNameToFolderMapping(AssetHost,
            Path.Combine(AppContext.BaseDirectory, "Assets"), CoreWebView2HostResourceAccessKind.Allow);
}
