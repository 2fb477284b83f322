/*
 * Stacks child components vertically: Render concatenates each child's lines in order. The _sync
 * lock guards the child list, and every read takes a snapshot copy. The separate _renderSync lock
 * guards the cached output. When the children, each child's returned array (compared by reference)
 * and the width are all unchanged, Render returns the very same array. Invalidate drops the cache
 * and passes the call to every child.
 */
namespace OpenTap.Ai.Cli.Tui;

/// <summary>A component that stacks its children vertically (top to bottom).</summary>
public class Container : IComponent
{
    private readonly object _sync = new();
    private readonly List<IComponent> _children = new();

    /// <summary>Snapshot of the child components, in order.</summary>
    public IReadOnlyList<IComponent> Children
    {
        get
        {
            lock (_sync)
                return _children.ToArray();
        }
    }

    /// <summary>Appends a child component to the container.</summary>
    public void Add(IComponent component)
    {
        lock (_sync)
            _children.Add(component);
    }

    /// <summary>Inserts a child component at the given index.</summary>
    public void Insert(int index, IComponent component)
    {
        lock (_sync)
            _children.Insert(index, component);
    }

    /// <summary>Removes the first occurrence of the component, returning true if it was present.</summary>
    public bool Remove(IComponent component)
    {
        lock (_sync)
            return _children.Remove(component);
    }

    /// <summary>Removes all child components.</summary>
    public void Clear()
    {
        lock (_sync)
            _children.Clear();
    }

    /// <inheritdoc cref="Component.Invalidate"/>
    public virtual void Invalidate()
    {
        lock (_renderSync)
            _rendered = null;
        foreach (var child in Snapshot())
            child.Invalidate();
    }

    private readonly object _renderSync = new();
    private IComponent[] _renderedChildren = Array.Empty<IComponent>();
    private string[][] _renderedParts = Array.Empty<string[]>();
    private string[] _rendered;
    private int _renderedWidth = -1;

    /// <inheritdoc cref="Component.Render"/>
    public virtual string[] Render(int width)
    {
        // Children render outside _renderSync against a snapshot, so list edits and slow child
        // renders do not block the cache lock.
        var children = Snapshot();
        string[][] parts = children.Select(child => child.Render(width)).ToArray();

        lock (_renderSync)
        {
            // The cache is reused only if each child returned the identical array instance; the
            // contents are not compared here.
            if (_rendered is not null && _renderedWidth == width && SameParts(children, parts))
                return _rendered;

            string[] next = new string[parts.Sum(part => part.Length)];
            int offset = 0;
            foreach (string[] part in parts)
            {
                part.CopyTo(next, offset);
                offset += part.Length;
            }
            // Even when child arrays changed, equal joined lines keep the previous array. The
            // result's identity therefore changes only when content or width does.
            if (_rendered is null || _renderedWidth != width || !_rendered.AsSpan().SequenceEqual(next))
                _rendered = next;
            // These recorded inputs are what SameParts compares against on the next call.
            _renderedChildren = children;
            _renderedParts = parts;
            _renderedWidth = width;
            return _rendered;
        }
    }

    /// <summary>
    /// Uses reference equality for both the components and their line arrays.
    /// </summary>
    private bool SameParts(IComponent[] children, string[][] parts)
    {
        if (children.Length != _renderedChildren.Length)
            return false;
        for (int i = 0; i < children.Length; i++)
        {
            if (children[i] != _renderedChildren[i] || parts[i] != _renderedParts[i])
                return false;
        }
        return true;
    }

    private IComponent[] Snapshot()
    {
        lock (_sync)
            return _children.ToArray();
    }
}
