using System.Text.Json;
using OpenTap.Ai.Sessions;
using OpenTap.Ai.Tools;
using OpenTap.Ai.Tools.Tests;

namespace OpenTap.Ai.Scripting.Tests;

/// <summary>
/// Runs the C# script and compile tools the way the agent resolves them, in a temporary directory
/// deleted by Dispose. The script test shows that script state lives across calls in one session,
/// and that only `[Persist]` variables survive a save and a resume. The compile test shows that a
/// compiled tool class is found by the next reflection tool gathering.
/// </summary>
public class ScriptingTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("scripting").FullName;
    /// <summary>
    /// The model provider is silent; these tests call tools directly and never prompt it.
    /// </summary>
    readonly ModelInfo model = new(new SilentProvider(), new ModelDefinition("m"));
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Resolves the tool as the agent does and runs one call of it in the session.</summary>
    static async Task<string> Call(SessionContext session, ITool tool, object args)
    {
        // Reflection resolution gives the tool its name and argument binding, as in an agent turn;
        // the call id is fixed at "1" and the arguments are serialized to JSON.
        var resolved = ReflectionToolProvider.Resolve(tool);
        var context = new ToolCallContext(new IterationContext([], [], session), "1", resolved.Name, JsonSerializer.SerializeToElement(args), []);
        var result = await resolved.InvokeAsync(context, CancellationToken.None);
        return string.Concat(result.OfType<ContentBlock.Text>().Select(text => text.Value));
    }

    [Fact]
    public async Task ScriptKeepsStateAndPersistedVariablesSurviveSaveAndResume()
    {
        var store = new FileSessionStore(dir);
        using (var session = new AgentSession(model, new SessionContext(dir), id: "s1"))
        {
            // `total` is marked to persist and `scratch` is not; both live on within the same
            // session.
            await Call(session.SessionContext, new CSharpScriptTool(), new { code = "[Persist] int total = 40; int scratch = 1;" });
            // 40 + 1 + 1 = 42 shows both variables survived into the second call.
            Assert.Equal("42", await Call(session.SessionContext, new CSharpScriptTool(), new { code = "total + scratch + 1" }));
            store.Save(session.GetSessionState());
        }

        using var resumed = AgentSession.FromState(store.Load("s1"), model);
        // After resume only `total` came back: 40 + 1 = 41.
        Assert.Equal("41", await Call(resumed.SessionContext, new CSharpScriptTool(), new { code = "total + 1" }));
        // `scratch` was not persisted, so referring to it now returns an error text.
        Assert.StartsWith("Error:", await Call(resumed.SessionContext, new CSharpScriptTool(), new { code = "scratch" }));
    }

    [Fact]
    public async Task CompiledToolAppearsInTheNextToolGathering()
    {
        var session = new SessionContext(dir);
        const string code = """
            using OpenTap.Ai.Models;
            [Display("compiled_hello", "Says hello.")]
            public class CompiledHelloTool : ITextTool
            {
                public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.None;
                public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct) => Task.FromResult("hello");
            }
            """;
        // The compile tool's reply names the class it built.
        Assert.Contains("CompiledHelloTool", await Call(session, new CSharpCompileTool(), new { code, assemblyName = "HelloTools" }));

        var catalog = new ToolCatalog();
        // A new catalog gathered from the reflection provider picks up the tool compiled into the
        // session above.
        await catalog.GatherAsync([new ReflectionToolProvider()], new IterationContext([], [], session), CancellationToken.None);
        Assert.Contains(catalog.AvailableTools, tool => tool.Name == "compiled_hello");
    }
}
