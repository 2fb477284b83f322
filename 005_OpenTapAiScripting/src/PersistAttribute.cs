namespace OpenTap.Ai.Scripting;

/// <summary>Marks an assignment initializer eligible for session serialization.</summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class PersistAttribute : Attribute;
