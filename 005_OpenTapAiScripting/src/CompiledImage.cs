namespace OpenTap.Ai.Scripting;

/// <summary>The persisted name and bytes of an assembly compiled in a session.</summary>
public sealed class CompiledImage
{
    /// <summary>Assembly name the image was compiled under.</summary>
    public string Name { get; set; } = "";
    /// <summary>The assembly's bytes.</summary>
    public byte[] Image { get; set; } = [];
}
