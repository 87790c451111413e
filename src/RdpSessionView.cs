using System;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using SmartManager.Models;
using SmartManager.Services;
using SWF = System.Windows.Forms;

namespace SmartManager.Sessions;

/// <summary>
/// 내장 RDP. mstscax.dll (Windows 기본 ActiveX)을
/// AxHost 로 래핑해 WPF(WindowsFormsHost) 안에 임베드. 별도 클라이언트 설치가
/// 필요 없으며, Connect 전에 서버/계정/비밀번호를 설정.
/// </summary>
public class RdpSessionView : UserControl, ISessionView
{
    private readonly ConnectionInfo _conn;
    private readonly WindowsFormsHost _host = new();
    private readonly LoadingOverlay _overlay;
    private RdpAxControl? _ax;
    private DispatcherTimer? _connectTimer;

    public RdpSessionView(ConnectionInfo conn)
    {
        _conn = conn;
        _overlay = new LoadingOverlay($"RDP {_conn.Host}:{_conn.Port} 접속 중...");
        var root = new Grid();
        root.Children.Add(_host);
        root.Children.Add(_overlay);
        Content = root;
    }

    public void Start()
    {
        _ax = new RdpAxControl { Dock = SWF.DockStyle.Fill };
        _host.Child = _ax;
        // The control must be created before GetOcx returns an object to set properties on.
        _ax.CreateControl();

        dynamic? ocx = _ax.GetOcx();

        ocx.Server = _conn.Host;
        if (!string.IsNullOrEmpty(_conn.Username))
        {
            string u = _conn.Username;
            int bs = u.IndexOf('\\');
            if (bs > 0) { ocx.Domain = u[..bs]; ocx.UserName = u[(bs + 1)..]; }
            else ocx.UserName = u;
        }

        dynamic? adv = ocx.AdvancedSettings9;
        adv.RDPPort = _conn.Port;
        adv.EnableCredSspSupport = true;
        adv.SmartSizing = true;

        string pass = ConnectionStore.DecryptPassword(_conn.PasswordEnc);
        // An empty decrypted password is not passed on, so no password is set on the control.
        if (!string.IsNullOrEmpty(pass)) adv.ClearTextPassword = pass;

        ocx.ColorDepth = 32;
        // 지정 해상도가 있으면 사용, 없으면 뷰포트 크기(최소 1024x768).
        if (TryParseResolution(_conn.RdpResolution, out int resW, out int resH))
        {
            ocx.DesktopWidth = resW;
            ocx.DesktopHeight = resH;
        }
        else
        {
            // ActualWidth and ActualHeight can still be 0 before layout, so the 1024x768 floor
            // applies, e.g. 0x0 becomes 1024x768.
            ocx.DesktopWidth = (int)Math.Max(ActualWidth, 1024);
            ocx.DesktopHeight = (int)Math.Max(ActualHeight, 768);
        }
        ocx.Connect();

        var elapsed = TimeSpan.Zero;
        _connectTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _connectTimer.Tick += (_, _) =>
        {
            // Elapsed time is counted by ticks, not a clock, so a delayed tick stretches the real
            // timeout beyond five seconds.
            elapsed += TimeSpan.FromMilliseconds(200);

            int state = 0;
            // Connected reads as 0 until the session is up; any read failure is treated as 0, so
            // the loop keeps polling until success or the five-second limit.
            try { dynamic? o = _ax?.GetOcx(); if (o != null) state = (int)o.Connected; }
            catch { /* AxHost 초기화/접속 전에는 Connected 조회가 예외를 낼 수 있어 state 는 0 정도로만 보고 무시 */ }

            if (state != 0)
            {
                StopConnectTimer();
                _overlay.Hide();
                return;
            }

            if (elapsed >= TimeSpan.FromSeconds(5))
            {
                StopConnectTimer();
                _overlay.Fail($"접속 시간 초과(5초): {_conn.Host}:{_conn.Port}");
                // TCP 연결이 SYN timeout 으로 아예 안 떨어진 경우, OCX 가 내부 접속 대기를 돌고 있을 수 있어
                // Disconnect()로 정리해 둔다.
                try { dynamic? o = _ax?.GetOcx(); o?.Disconnect(); } catch { /* 이미 해제 중/완료 */ }
            }
        };
        _connectTimer.Start();
    }

    /// <summary>"1280x720" 같은 문자열을 파싱. 허용 범위 밖이면 false 로 폴백(미지정 시 뷰포트 크기) — 너무 작거나 큰 값으로 mstscax Connect 가 실패하지 않도록.</summary>
    private static bool TryParseResolution(string? res, out int w, out int h)
    {
        w = h = 0;
        if (string.IsNullOrWhiteSpace(res)) return false;
        var parts = res.ToLowerInvariant().Split('x');
        if (parts.Length != 2) return false;
        if (!int.TryParse(parts[0].Trim(), out w) || !int.TryParse(parts[1].Trim(), out h)) return false;
        // Both sides must be in range, e.g. "1280x720" passes, while "1280x400" fails and falls
        // back to the viewport size.
        return w is >= 640 and <= 7680 && h is >= 480 and <= 4320;
    }

    private void StopConnectTimer()
    {
        _connectTimer?.Stop();
        _connectTimer = null;
    }

    public void Stop()
    {
        StopConnectTimer();

        try
        {
            dynamic? ocx = _ax?.GetOcx();
            // Disconnect is called only while a session exists; any failure is ignored so teardown
            // continues.
            if (ocx != null && (int)ocx.Connected != 0) ocx.Disconnect();
        }
        catch { /* 이미 해제 중/완료 — Disconnect 예외 무시 */ }

        // The host is detached before disposing so it never holds a disposed control.
        _host.Child = null;
        _ax?.Dispose();
        _ax = null;
    }
}

public class RdpAxControl : SWF.AxHost
{
    public RdpAxControl() : base(GetClsid()) { }
    private static string GetClsid()
    {
        var t = Type.GetTypeFromProgID("MsTscAx.MsTscAx");
        // If the ProgID is not registered, the fixed CLSID is used instead.
        return t?.GUID.ToString() ?? "8b918b82-7985-4c24-89df-c33ad2bbfbcd";
    }
}
