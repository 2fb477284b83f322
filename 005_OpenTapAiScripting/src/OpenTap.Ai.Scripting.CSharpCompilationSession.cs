/*
 * Keeps, for each session, the assemblies compiled from generated C# so that later compilations
 * and scripts can use them. GetOrCreate builds one instance per session context and replays any
 * images saved in the session's CSharpCompilationState through Load. Load turns image bytes into
 * an Assembly, stores it under its name and publishes its exported types under this session's id.
 * Dispose withdraws those types.
 */
namespace OpenTap.Ai.Scripting;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using OpenTap.Ai.Models;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime;

internal sealed class CSharpCompilationSession : IDisposable
{
    public const string SessionItemKey = "OpenTap.Ai.CSharpCompilationSession";
    private readonly Guid id = Guid.NewGuid();
    private readonly Dictionary<string, CompiledAssembly> assemblies = new(StringComparer.Ordinal);
    private bool disposed;
    /// <summary>
    /// LoadGate guards this process-wide cache, shared by all sessions, which maps the SHA-256 hex
    /// digest of an image's bytes to the Assembly loaded from them.
    /// </summary>
    private static readonly object LoadGate = new();
    private static readonly Dictionary<string, Assembly> LoadedImages = new(StringComparer.Ordinal);

    internal static CSharpCompilationSession GetOrCreate(SessionContext context)
    {
        return context.GetOrCreate(SessionItemKey, () =>
        {
            var result = new CSharpCompilationSession();
            try
            {
                if (context.Items.TryGetValue(CSharpCompilationState.SessionItemKey, out var serialized) &&
                    serialized is CSharpCompilationState state)
                    foreach (var image in state.Images)
                        result.Load(image.Name, image.Image);
                return result;
            }
            catch
            {
                // If a replayed image fails to load, the partly built session is disposed first,
                // which withdraws any types it already published, and then the error is rethrown.
                result.Dispose();
                throw;
            }
        });
    }
    internal sealed record CompiledAssembly(byte[] Image, Assembly Assembly);

    public IReadOnlyList<MetadataReference> References()
    {
        lock (assemblies)
            return assemblies.Values.Select(item => MetadataReference.CreateFromImage(item.Image)).ToArray();
    }

    /// <summary>
    /// Registers each stored assembly with the loader unless the caller's shared set already holds
    /// it, so several sources can feed one loader without duplicates.
    /// </summary>
    public void RegisterDependencies(InteractiveAssemblyLoader loader, HashSet<Assembly> registered)
    {
        lock (assemblies)
        {
            foreach (var item in assemblies.Values)
                if (registered.Add(item.Assembly))
                    loader.RegisterDependency(item.Assembly);
        }
    }

    public CompiledAssembly Load(string name, byte[] image)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Identical bytes give the same digest, so recompiling unchanged source, or replaying it
        // in another session, reuses the Assembly loaded earlier instead of loading another copy.
        var digest = Convert.ToHexString(SHA256.HashData(image));
        Assembly loaded;
        lock (LoadGate)
            if (!LoadedImages.TryGetValue(digest, out loaded!))
                LoadedImages[digest] = loaded = Assembly.Load(image);
        var item = new CompiledAssembly(image, loaded);
        // Storing by name replaces any earlier image with that name, and Replace swaps the types
        // advertised for that name.
        lock (assemblies)
            assemblies[name] = item;
        CSharpCompileTypeDataSearcher.Replace(id, name, item.Assembly.GetExportedTypes());
        return item;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lock (assemblies) assemblies.Clear();
        CSharpCompileTypeDataSearcher.RemoveSession(id);
    }
}
