using System.IO;
using System.Text.Json;

namespace AIPanel;

/// <summary>What the panel keeps between runs: its sessions, workspaces and the sessions to resume.</summary>
public sealed class PanelState
{
    public string ActiveSessionId { get; set; } = string.Empty;
    public string ContinueSessionId { get; set; } = string.Empty;
    public List<string> ContinueSessionIds { get; set; } = new();
    public List<string> InterruptedSessionIds { get; set; } = new();
    public List<ConversationState> Conversations { get; set; } = new();
    public List<string> Workspaces { get; set; } = new();
    public List<string> CollapsedWorkspaces { get; set; } = new();
    public bool SessionsOpen { get; set; }
}

/// <summary>
/// One session in the panel's list. The conversation itself lives in the session store under
/// <see cref="SessionId"/>; <see cref="Overlay"/> holds what the wire does not carry.
/// </summary>
public sealed class ConversationState
{
    public string SessionId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? WorkspacePath { get; set; }
    public string? ModelKey { get; set; }
    public bool IsPinned { get; set; }
    public bool HasUnreadCompletion { get; set; }
    public DateTimeOffset LastActivity { get; set; }
    public List<MessageOverlayState> Overlay { get; set; } = new();
}

/// <summary>A transcript row rebuilt from the wire and its overlay.</summary>
public sealed class ChatMessageState
{
    public ChatRole Role { get; set; }
    public string Text { get; set; } = string.Empty;
    public List<MessagePartState> Parts { get; set; } = new();
    public List<MessageAttachmentState> Attachments { get; set; } = new();
    public string? ErrorTitle { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public long? DurationMs { get; set; }
    public int InputTokens { get; set; }
    public int? CachedInputTokens { get; set; }
    public int OutputTokens { get; set; }
    public TokenUsageTotals? UsageTotals { get; set; }
    public bool ToolCallsExpanded { get; set; }
}

/// <summary>One part of a rebuilt reply: "text", "reasoning", "tool" or "questionAnswers".</summary>
public sealed class MessagePartState
{
    public string Kind { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Arguments { get; set; }
    public string? Output { get; set; }
    public ToolCallStatus Status { get; set; }
    public bool IsExpanded { get; set; }
    public bool GroupExpanded { get; set; }
}

public sealed class MessageAttachmentState
{
    public string FileName { get; set; } = string.Empty;
    public bool IsImage { get; set; }
    public string? PreviewPath { get; set; }
}

/// <summary>What the panel saved of one transcript row beside the wire.</summary>
public sealed class MessageOverlayState
{
    public ChatRole Role { get; set; }
    public string? Text { get; set; }
    public string? ErrorTitle { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetails { get; set; }
    public long? DurationMs { get; set; }
    public int InputTokens { get; set; }
    public int? CachedInputTokens { get; set; }
    public int OutputTokens { get; set; }
    public TokenUsageTotals? UsageTotals { get; set; }
    public bool ToolCallsExpanded { get; set; }
    public List<MessageAttachmentState>? Attachments { get; set; }
    public List<PartOverlayState>? Parts { get; set; }
}

public sealed class PartOverlayState
{
    public string? Kind { get; set; }
    public bool IsExpanded { get; set; }
    public bool GroupExpanded { get; set; }
}

/// <summary>The panel state as one JSON file beside the installation.</summary>
internal static class PanelStateStore
{
    internal static readonly string Directory = Path.Combine(AppContext.BaseDirectory, "AI Panel");
    private static string FilePath => Path.Combine(Directory, "PanelState.json");
    private static readonly object Sync = new();

    /// <summary>A fresh state when there is none yet or it cannot be read.</summary>
    internal static PanelState Load()
    {
        lock (Sync)
        {
            try
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<PanelState>(File.ReadAllText(FilePath)) ?? new PanelState()
                    : new PanelState();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return new PanelState();
            }
        }
    }

    internal static void Save(PanelState state)
    {
        lock (Sync)
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Written beside the file and moved over it, so a crash never leaves half a state.
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(state));
            File.Move(temp, FilePath, true);
        }
    }
}
