/*
 * Checks how OpenTAP annotations shape an agent tool and an object view. A ProbeTool resolved by
 * reflection gets a JSON schema from its display-named properties. Its arguments bind by those
 * names, and bad arguments come back as error texts. Describe on a Device reports redacted
 * secrets, rule errors, flag selections, hidden members, enabled values and invokable methods.
 */
using System.ComponentModel;
using System.Net;
using System.Security;
using System.Text.Json;
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Tools;

public class AnnotationToolTests
{
    /// <summary>
    /// Nested object whose `level` shows up as a sub-schema of `inner`.
    /// </summary>
    public class Inner
    {
        [Display("level")]
        public int Level { get; set; }
    }

    public enum Shape { Round, Square }

    [Flags]
    public enum Modes { None = 0, Fast = 1, Safe = 2 }

    /// <summary>An annotated tool; not available to iterations, so the agent tests' discovery leaves it out.</summary>
    [Display("probe", "Annotated test tool.")]
    public class ProbeTool : ValidatingObject, ITextTool
    {
        /// <summary>
        /// Validation rule that makes a Count above 10 fail binding.
        /// </summary>
        public ProbeTool() => Rules.Add(() => Count <= 10, "count must be at most 10", nameof(Count));

        public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Read;
        /// <summary>
        /// Unavailable in every iteration, so agent tool discovery leaves it out.
        /// </summary>
        public bool IsAvailable(IterationContext context) => false;

        [Display("name", "Who to greet.")]
        public string Name { get; set; } = "";

        [Display("count")]
        public int Count { get; set; }

        [Display("shape")]
        public Shape Form { get; set; } = Shape.Square;

        [Display("tags")]
        public List<string> Tags { get; set; } = new();

        [Display("inner")]
        public Inner Nested { get; set; } = new();

        /// <summary>
        /// Echoes every bound value so a single string shows how all arguments were bound.
        /// </summary>
        public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct) =>
            Task.FromResult($"{Name} x{Count} {Form} [{string.Join(",", Tags)}] {Nested.Level}");
    }

    static async Task<string> Call(ResolvedTool tool, string json)
    {
        // Runs one call of the resolved tool with raw JSON arguments in an empty iteration and
        // session, and joins its text output.
        var context = new ToolCallContext(new IterationContext([], [], new SessionContext()), "1", tool.Name, JsonDocument.Parse(json).RootElement, []);
        var result = await tool.InvokeAsync(context, CancellationToken.None);
        return string.Concat(result.OfType<ContentBlock.Text>().Select(text => text.Value));
    }

    [Fact]
    public async Task AnnotatedToolGetsSchemaBindsGoodArgumentsAndRefusesBadOnes()
    {
        var tool = ReflectionToolProvider.Resolve(new ProbeTool());
        var schema = tool.Definition.InputSchema;
        var properties = schema.GetProperty("properties");
        Assert.Equal("probe", tool.Name);
        // Only `name` and `count` are listed as required; shape, tags and inner are optional.
        Assert.Equal(["name", "count"], schema.GetProperty("required").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("""["Round","Square"]""", properties.GetProperty("shape").GetProperty("enum").GetRawText());
        Assert.Equal("""{"type":"array","items":{"type":"string"}}""", properties.GetProperty("tags").GetRawText());
        Assert.Equal("integer", properties.GetProperty("inner").GetProperty("properties").GetProperty("level").GetProperty("type").GetString());

        // `round` binds to Round, so enum values are matched without regard to case.
        Assert.Equal("a x3 Round [x,y] 4", await Call(tool, """{"name":"a","count":3,"shape":"round","tags":["x","y"],"inner":{"level":4}}"""));
        // The value binds, but the count rule then refuses it and its message is returned.
        Assert.Equal("Error: invalid arguments: count must be at most 10", await Call(tool, """{"count":11}"""));
        Assert.Equal("Error: unknown argument 'colour'", await Call(tool, """{"colour":"red"}"""));
        // A string that is not an integer is refused while binding `count`.
        Assert.StartsWith("Error: invalid value for 'count'", await Call(tool, """{"count":"many"}"""));
    }

    public class Device : ValidatingObject
    {
        public Device() => Rules.Add(() => Gain >= 0, "gain must not be negative", nameof(Gain));
        /// <summary>
        /// A secure password that Describe must not reveal.
        /// </summary>
        public SecureString Password { get; } = new NetworkCredential("", "pw").SecurePassword;
        /// <summary>
        /// Starts at -1, so the gain rule already fails when the object is described.
        /// </summary>
        public double Gain { get; set; } = -1;
        public Modes Modes { get; set; } = Modes.Fast | Modes.Safe;
        public bool Advanced { get; set; }
        /// <summary>
        /// Hidden while Advanced is false.
        /// </summary>
        [EnabledIf(nameof(Advanced), true, HideIfDisabled = true)]
        public int Depth { get; set; }
        public Enabled<int> Limit { get; set; } = new() { IsEnabled = true, Value = 5 };
        /// <summary>
        /// A browsable method, which Describe lists as invokable.
        /// </summary>
        [Browsable(true)]
        public void Reset() { }
    }

    [Fact]
    public void DescribeRedactsSecretsAndReportsEditorState()
    {
        // Rows are keyed by member name and compared as JSON text.
        var rows = AnnotatedObjectView.Describe(new Device()).ToDictionary(r => r!["name"]!.GetValue<string>(), r => r!.ToJsonString());
        Assert.Contains("\"value\":\"[redacted]\"", rows["Password"]);
        Assert.Contains("\"errors\":[\"gain must not be negative\"]", rows["Gain"]);
        Assert.Contains("\"value\":\"Fast | Safe\"", rows["Modes"]);
        Assert.Contains("\"selected\":[\"Fast\",\"Safe\"]", rows["Modes"]);
        Assert.Contains("\"visible\":false", rows["Depth"]);
        Assert.Contains("\"value\":\"5\"", rows["Limit"]);
        Assert.Contains("\"isEnabled\":true", rows["Limit"]);
        Assert.Contains("\"invokable\":true", rows["Reset"]);
    }
}
