namespace SmartManager.Sessions;

/// <summary>세션 뷰 공통 — 창이 뜨면 Start, 닫히면 Stop.</summary>
public interface ISessionView
{
    void Start();
    void Stop();
}
