/*
 * Compiles C# declarations submitted through a tool call into an in-memory assembly, loads it into
 * the session and records its bytes so the session can restore it later. ExecuteAsync parses a
 * header of global usings and the user code, then compiles them against the host's assemblies plus
 * the session's earlier images. It loads the result through CSharpCompilationSession and saves the
 * image in CSharpCompilationState. It replies with a text summary of public and plugin types, and
 * every failure except cancellation comes back as an error string.
 */
using OpenTap;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Scripting;
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;

/// <summary>Session-scoped runnable assemblies emitted by tools.</summary>
public sealed class CSharpCompilationState : ISessionSerializable
{
    /// <summary>Session item key.</summary>
    public const string SessionItemKey = "OpenTap.Ai.CSharpCompilationState";
    /// <summary>Images in creation order.</summary>
    public List<CompiledImage> Images { get; set; } = [];
}

/// <summary>Loads generated declarations and retains their dependency assemblies.</summary>
[Display("compile", "Compile C# declarations into a session-persisted assembly. Reusing the assembly name replaces its advertised types.")]
[ContextFree]
public sealed class CSharpCompileTool : ITextTool
{
    /// <summary>C# source containing class, interface, struct, enum, delegate, or namespace declarations.</summary>
    [Display("code", "C# source containing class, interface, struct, enum, delegate, or namespace declarations.")]
    public string Code { get; set; } = string.Empty;
    /// <summary>Optional stable assembly name. Recompile with the same name to replace its advertised types in this session.</summary>
    [Display("assemblyName", "Optional stable assembly name. Recompile with the same name to replace its advertised types in this session.")]
    public string? AssemblyName { get; set; }

    /// <inheritdoc />
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.WorkspaceWrite;

    /// <inheritdoc />
    public bool AdvertiseAlways => true;

    /// <inheritdoc />
    public bool IsAvailable(IterationContext context) => true;

    /// <summary>
    /// These namespaces are emitted as global using directives in a separate syntax tree, so
    /// submitted code can use them without its own using lines.
    /// </summary>
    static readonly string[] Imports = ["System", "System.Collections.Generic", "System.Linq", "System.Text.Json", "System.Threading", "System.Threading.Tasks", "OpenTap", "OpenTap.Ai.Scripting"];

    /// <inheritdoc />
    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Code)) return Task.FromResult("Error: code is required.");
        try
        {
            var name = NormalizeAssemblyName(AssemblyName);
            var session = CSharpCompilationSession.GetOrCreate(context.IterationContext.Session);
            var headerTree = CSharpSyntaxTree.ParseText(string.Join("\n", Imports.Select(item => "global using " + item + ";")), cancellationToken: ct);
            var codeTree = CSharpSyntaxTree.ParseText(Code, cancellationToken: ct);
            // The compilation also references every image already in the session, so new code can
            // use types from earlier compiles. Emit throws CompilationErrorException that carries
            // only the error diagnostics.
            var image = Emit(CSharpCompilation.Create(name, [headerTree, codeTree], References().Concat(session.References()), new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)), ct);
            var compiled = session.Load(name, image);
            // This persisted list is what CSharpCompilationSession.GetOrCreate replays. An
            // existing name is overwritten in place and keeps its first position in creation
            // order.
            var state = context.IterationContext.Session.GetOrCreate(CSharpCompilationState.SessionItemKey, () => new CSharpCompilationState());
            var index = state.Images.FindIndex(item => item.Name == name);
            var stored = new CompiledImage { Name = name, Image = image };
            if (index < 0) state.Images.Add(stored); else state.Images[index] = stored;
            // Names are sorted ordinally so the reply lists types in a stable order.
            var types = compiled.Assembly.GetExportedTypes().Select(type => type.FullName ?? type.Name).Order(StringComparer.Ordinal).ToArray();
            var plugins = PluginTypeNames(compiled.Assembly).Order(StringComparer.Ordinal).ToArray();
            var summary = types.Length == 0 ? "No public types were found." : "Public types: " + string.Join(", ", types);
            if (plugins.Length > 0) summary += "\nOpenTAP plugin types: " + string.Join(", ", plugins);
            return Task.FromResult("Compiled and loaded session-persisted assembly '" + name + "'.\n" + summary);
        }
        catch (CompilationErrorException ex)
        {
            // This is reached from Emit, and each error diagnostic goes on its own line.
            return Task.FromResult("Error: C# compilation failed:\n" + string.Join("\n", ex.Diagnostics));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into an error string.
            throw;
        }
        catch (Exception ex)
        {
            // This covers other failures, including the ArgumentException from
            // NormalizeAssemblyName.
            return Task.FromResult("Error: C# compilation failed: " + ToolError.Describe(ex));
        }
    }
    /// <summary>
    /// Collects file references from three sources: the runtime's trusted platform assembly list,
    /// each non-dynamic loaded assembly that has a file on disk, and a fixed set of anchor
    /// assemblies. The case-insensitive set drops duplicate paths. The result is lazy, so
    /// HasManagedMetadata runs when the compilation enumerates it.
    /// </summary>
    internal static IEnumerable<MetadataReference> References()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var trusted = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string;
        if (trusted is not null)
            foreach (var path in trusted.Split(Path.PathSeparator))
                if (File.Exists(path))
                    paths.Add(path);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (!assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location))
                paths.Add(assembly.Location);
        foreach (var assembly in new[] { typeof(object).Assembly, typeof(System.Linq.Enumerable).Assembly,
                     typeof(System.Text.Json.JsonSerializer).Assembly, typeof(OpenTap.TestStep).Assembly,
                     typeof(ITextTool).Assembly, typeof(CSharpScriptState).Assembly })
            if (!string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location))
                paths.Add(assembly.Location);
        return paths.Where(HasManagedMetadata).Select(path => MetadataReference.CreateFromFile(path));
    }
    /// <summary>
    /// Lets References skip files such as native libraries that have no managed metadata. Files
    /// that cannot be read or are malformed count as having none.
    /// </summary>
    internal static bool HasManagedMetadata(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var image = new PEReader(stream);
            return image.HasMetadata;
        }
        catch (BadImageFormatException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// The image is returned only on success. A failed emit keeps just the error-severity
    /// diagnostics and drops warnings.
    /// </summary>
    static byte[] Emit(CSharpCompilation compilation, CancellationToken ct)
    {
        using var stream = new MemoryStream();
        var result = compilation.Emit(stream, cancellationToken: ct);
        if (!result.Success) throw new CompilationErrorException("C# compilation failed.", result.Diagnostics.Where(item => item.Severity == DiagnosticSeverity.Error).ToImmutableArray());
        return stream.ToArray();
    }
    /// <summary>
    /// A blank or null name becomes "OpenTap.Ai.Compiled." plus a 32-digit hex GUID, so each such
    /// call yields a new assembly. Otherwise the name is trimmed, so " Probes " becomes "Probes",
    /// and any character invalid in a file name, or any slash, throws.
    /// </summary>
    static string NormalizeAssemblyName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "OpenTap.Ai.Compiled." + Guid.NewGuid().ToString("N");
        name = name.Trim();
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\')) throw new ArgumentException("Assembly name contains invalid characters.", nameof(AssemblyName));
        return name;
    }
    /// <summary>
    /// Only concrete classes with no open generic parameters that implement ITapPlugin count as
    /// plugin types.
    /// </summary>
    static IEnumerable<string> PluginTypeNames(System.Reflection.Assembly assembly) => assembly.GetExportedTypes()
        .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(ITapPlugin).IsAssignableFrom(type))
        .Select(type => type.FullName ?? type.Name);
}
