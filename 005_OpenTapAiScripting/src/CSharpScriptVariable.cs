/*
 * Keeps one script variable's name, type name and JSON snapshot, linked to a live ScriptVariable.
 * Before serialization the snapshot is refreshed from the live value. Restore does the reverse: it
 * deserializes the snapshot into a new live variable of its type and then binds to it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.CodeAnalysis.Scripting;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Scripting;

public sealed class CSharpScriptVariable : IJsonOnSerializing
{
    static readonly JsonSerializerOptions SerializerOptions = new() { IncludeFields = true };
    private ScriptVariable? variable;
    public string Name { get; set; } = "";
    public string TypeName { get; set; } = "";
    /// <summary>
    /// Stays "null" until a bound variable is serialized or the value is loaded from saved JSON.
    /// </summary>
    [JsonInclude] internal string Json { get; set; } = "null";
    [JsonIgnore] public object? Value => variable?.Value;
    [JsonIgnore] public bool IsBound => variable is not null;
    /// <summary>
    /// Succeeds only if the session's script state lists this exact instance. A null session, a
    /// missing state or an instance from another session throws.
    /// </summary>
    public Task<object?> GetValueAsync(SessionContext session, CancellationToken ct = default)
        => session is null ? throw new ArgumentNullException(nameof(session)) : session.Items.TryGetValue("OpenTap.Ai.CSharpScriptState", out var value) && value is CSharpScriptState state && state.Variables.Contains(this) ? state.GetValueAsync(session, this, ct) : throw new InvalidOperationException("This variable does not belong to the supplied session.");
    internal void Bind(ScriptVariable liveVariable) => variable = liveVariable;
    internal void Restore(ScriptVariable liveVariable)
    {
        // The value is set before binding, so Value never shows the live variable's earlier
        // contents.
        liveVariable.Value = JsonSerializer.Deserialize(Json, liveVariable.Type, SerializerOptions);
        Bind(liveVariable);
    }
    void IJsonOnSerializing.OnSerializing()
    {
        // An unbound variable keeps its last snapshot, so a restored value survives being
        // serialized again.
        if (variable is not null)
            Json = JsonSerializer.Serialize(variable.Value, variable.Type, SerializerOptions);
    }
}
