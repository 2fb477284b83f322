using System;

namespace OpenTap.Ai;

/// <summary>
/// Marks a tool, prompt provider, iteration middleware, or method as context-free: it
/// runs even when its <see cref="OpenTap.Ai.BotComponent"/> has no step attached.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class ContextFreeAttribute : Attribute
{
    /// <summary>
    /// Names a resource path argument for the context-free member; unset means none is given.
    /// </summary>
    public string ResourcePathArgument { get; set; }
}
