/*
 * Advertises OpenTAP plugin types taken from compiled C# assemblies, which are registered per
 * compilation session and assembly name, and keeps compilation sessions rebuilt from saved session
 * images. Replace and RemoveSession change the shared registry and raise a static event. Every
 * searcher instance handles that event by clearing its cached type array and raising
 * CacheInvalidated. Types returns the cached array or rebuilds it from the registry. Search
 * reloads saved sessions from the default file store, and registry events are held back while it
 * runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Scripting;

[Display("Compiled C# Types", "Advertises plugin types produced by the compile tool.")]
public sealed class CSharpCompileTypeDataSearcher : ITypeDataSearcherCacheInvalidated
{
    static readonly object Gate = new();
    /// <summary>
    /// Writing the same session and assembly key again overwrites the earlier entry. Sequence
    /// records which registration is newest.
    /// </summary>
    static readonly Dictionary<(Guid Session, string AssemblyName), Registration> Registrations = new();
    /// <summary>
    /// The Updated stamp shows whether a saved session changed since it was loaded.
    /// </summary>
    static readonly Dictionary<(string Directory, string Id), (DateTimeOffset Updated, CSharpCompilationSession Session)> SavedSessions = new();

    private static Lock _searchLock = new();
    /// <summary>
    /// While this is true, InvokeRegistryCHanged raises no event.
    /// </summary>
    private static bool _searching = false;

    private volatile ITypeData[]? types;
    static long sequence;

    public CSharpCompileTypeDataSearcher()
    {
        RegistryChanged += OnRegistryChanged;
    }

    /// <summary>
    /// A null cache means it was invalidated, so the array is rebuilt on first access.
    /// </summary>
    public IEnumerable<ITypeData> Types => types ?? SearchTypes();

    public event EventHandler<TypeDataCacheInvalidatedEventArgs>? CacheInvalidated;
    static event EventHandler<TypeDataCacheInvalidatedEventArgs>? RegistryChanged;

    public double Priority => 100;

    public static bool IsSearching => _searching;

    public void Search()
    {
        // Only one Search runs at a time across all instances.
        using var scope = _searchLock.EnterScope();
        _searching = true;
        try
        {
            SearchSavedSessions(FileSessionStore.CreateDefault());
        }
        finally
        {
            _searching = false;
        }
    }

    internal void SearchSavedSessions(FileSessionStore store)
    {
        lock (SavedSessions)
        {
            var sessions = store.List(null);
            var ids = sessions.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            // Sessions from this directory that the store no longer lists are disposed and
            // removed. ToArray lets the loop remove entries from the dictionary it is reading.
            foreach (var key in SavedSessions.Keys
                         .Where(key => key.Directory == store.Directory && ids.Contains(key.Id) == false)
                         .ToArray())
            {
                SavedSessions[key].Session.Dispose();
                SavedSessions.Remove(key);
            }

            foreach (var summary in sessions)
            {
                var key = (store.Directory, summary.Id);
                if (SavedSessions.TryGetValue(key, out var existing))
                {
                    // An unchanged Updated stamp keeps the loaded session. A different stamp
                    // disposes it and loads it again.
                    if (existing.Updated == summary.Updated)
                        continue;
                    existing.Session.Dispose();
                    SavedSessions.Remove(key);
                }

                // Sessions with no compilation state, or with no images, are skipped.
                if (store.Load(summary.Id)?.ContextItems.TryGetValue("OpenTap.Ai.CSharpCompilationState", out var state) != true ||
                    state is not CSharpCompilationState saved || saved.Images is not { Count: > 0 })
                    continue;

                var compiled = new CSharpCompilationSession();
                try
                {
                    foreach (var image in saved.Images)
                        compiled.Load(image.Name, image.Image);
                    SavedSessions.Add(key, (summary.Updated, compiled));
                }
                catch
                {
                    compiled.Dispose();
                }
            }
        }

        SearchTypes();
    }

    private ITypeData[] SearchTypes()
    {
        lock (Gate)
        {
            // Sorting by Name with ordinal comparison gives a stable order, so lookups that take
            // the first match return the same type each time.
            return types = CurrentTypes().OrderBy(type => type.Name, StringComparer.Ordinal).ToArray();
        }
    }

    public ITypeData? GetTypeData(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            return null;
        // Matches either the short name or the full name. If several types match, the first one in
        // sorted order wins.
        return Types.FirstOrDefault(type =>
            string.Equals(type.Name, identifier, StringComparison.Ordinal) ||
            string.Equals(((TypeData)type).Type.FullName, identifier, StringComparison.Ordinal));
    }

    public ITypeData? GetTypeData(object? obj) =>
        obj == null ? null : Types.FirstOrDefault(type => ((TypeData)type).Type == obj.GetType());

    private static void InvokeRegistryCHanged()
    {
        if (IsSearching == false)
            RegistryChanged?.Invoke(null, new TypeDataCacheInvalidatedEventArgs());
    }

    internal static void Replace(Guid session, string assemblyName, IEnumerable<Type> types)
    {
        var data = types.Where(IsPlugin).Select(TypeData.FromType).ToArray();
        lock (Gate)
            Registrations[(session, assemblyName)] = new Registration(++sequence, data);
        InvokeRegistryCHanged();
    }

    internal static void RemoveSession(Guid session)
    {
        bool changed;
        lock (Gate)
        {
            var keys = Registrations.Keys.Where(key => key.Session == session).ToArray();
            changed = keys.Length > 0;
            foreach (var key in keys)
                Registrations.Remove(key);
        }
        if (changed)
            InvokeRegistryCHanged();
    }

    /// <summary>
    /// Newest registrations come first, so the first type in each full-name group wins. For
    /// example, if A (sequence 1) and B (sequence 2) both define N.Step, B's N.Step is kept.
    /// </summary>
    private static IEnumerable<ITypeData> CurrentTypes() => Registrations.Values
        .OrderByDescending(item => item.Sequence)
        .SelectMany(item => item.Types)
        .GroupBy(type => type.Type.FullName ?? type.Name, StringComparer.Ordinal)
        .Select(group => group.First());

    private static bool IsPlugin(Type type) =>
        type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(ITapPlugin).IsAssignableFrom(type);

    private sealed record Registration(long Sequence, TypeData[] Types);

    private void OnRegistryChanged(object? sender, TypeDataCacheInvalidatedEventArgs args)
    {
        // The static event reaches every instance, and each one clears its own cache.
        types = null;
        CacheInvalidated?.Invoke(this, args);
    }
}
