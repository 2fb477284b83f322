namespace OpenTap.Ai.Tools;

/// <summary>What the test-plan tools need from the application that hosts the plan.</summary>
public interface ITestPlanToolsHost
{
    TestPlan TestPlan { get; }
    IUserInputToolContext UserInput { get; }
    TapThread Start(IReadOnlyCollection<Guid> stepIds);
    string SaveTestPlan(string requestedPath);
    Task<string> LoadTestPlan(string path, CancellationToken ct);
}

/// <summary>The user-input requests a running plan raised, for the tools to read and answer.</summary>
public interface IUserInputToolContext
{
    T ReadPending<T>(Func<IReadOnlyList<ToolUserInputRequest>, T> read);
    Task<bool> WaitForPendingAsync(TimeSpan timeout, CancellationToken ct);
    T Respond<T>(string requestId, Func<IToolUserInputResponse, T> respond);
}

/// <summary>A claimed request: the responder fills in its data object, then completes it.</summary>
public interface IToolUserInputResponse
{
    ToolUserInputRequest Request { get; }
    void Complete();
}

/// <summary>One user-input request raised while a plan runs.</summary>
public sealed class ToolUserInputRequest
{
    public string Id { get; init; } = string.Empty;
    public object? DataObject { get; init; }
    public string? TypeName { get; init; }
    public string? Title { get; init; }
    public bool Modal { get; init; }
    public DateTime ExpiresAt { get; init; }
    /// <summary>The host's own completion handle for the request.</summary>
    public object? HostState { get; init; }
}

public enum OpenTapToolHostError
{
    InvalidOperation,
}

public sealed class OpenTapToolHostException(OpenTapToolHostError error, string message) : Exception(message)
{
    public OpenTapToolHostError Error { get; } = error;
}
