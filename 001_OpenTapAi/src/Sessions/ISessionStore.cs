namespace OpenTap.Ai.Sessions;

/// <summary>Where sessions are saved and found again.</summary>
public interface ISessionStore
{
    SessionState Load(string id);
    SessionState LoadLatest(string workingDirectory);
    void Save(SessionState state);
    IReadOnlyList<SessionSummary> List(string workingDirectory = null);
    void Delete(string id);
}
