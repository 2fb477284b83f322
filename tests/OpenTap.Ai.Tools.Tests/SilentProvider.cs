using System.Runtime.CompilerServices;

namespace OpenTap.Ai.Tools.Tests;

/// <summary>A model that answers every request with "ok" and calls no tools.</summary>
class SilentProvider : ModelProvider
{
    public override ModelDefinition[] AvailableModels { get; set; } = [];

    public override async IAsyncEnumerable<StreamEvent> StreamResponseAsync(ModelRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        await Task.CompletedTask;
        yield return new StreamEvent.TextDelta("ok");
        yield return new StreamEvent.Done("end_turn");
    }
}
