using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace AIPanel
{
    /// <summary>
    /// Gives every element a stable text id so the tools can report a node and act on it
    /// afterwards. The element is the key, so there is no walk order to reconstruct: an element
    /// keeps its id for the rest of the session (queryable now, settable on a later turn), and
    /// resolving an id that is no longer in the tree returns null instead of the wrong node.
    /// </summary>
    internal static class VisualTreeRegistry
    {
        // Identity keyed, with no reference held against the element: the tree stays owned by WPF,
        // and a node that has been unloaded fails to resolve (see Resolve).
        private static readonly ConditionalWeakTable<DependencyObject, string> Ids =
            new ConditionalWeakTable<DependencyObject, string>();

        // The reverse lookup, held weakly too: a marker whose node has gone must not keep the
        // whole tree that scrolled out of view alive. A dead reference reads as a stale id.
        private static readonly Dictionary<string, WeakReference<DependencyObject>> Elements =
            new Dictionary<string, WeakReference<DependencyObject>>(StringComparer.Ordinal);

        /// <summary>
        /// Guards both maps and the counter, since GetId can be reached from more than one thread.
        /// </summary>
        private static readonly object Gate = new object();
        private static int _next;

        /// <summary>The element's id, minting one the first time it is reported.</summary>
        internal static string GetId(DependencyObject element)
        {
            if (element is null)
                return null;
            lock (Gate)
            {
                if (Ids.TryGetValue(element, out string existing))
                    return existing;

                // Ids are "e1", "e2", …, counted from 1 and never reused for the rest of the
                // session.
                string id = "e" + (++_next).ToString();
                // The lock and the TryGetValue check mean Add never sees a duplicate key.
                Ids.Add(element, id);
                Elements[id] = new WeakReference<DependencyObject>(element);
                return id;
            }
        }

        /// <summary>
        /// The element a reported id refers to, or null when no such element was reported. A null
        /// here means "inspect again", never a guess at a different node of the same type.
        /// </summary>
        internal static DependencyObject Resolve(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            lock (Gate)
            {
                // Lookup trims, so " e3 " finds e3; ordinal comparison keeps "E3" distinct.
                if (!Elements.TryGetValue(id.Trim(), out WeakReference<DependencyObject> reference))
                    return null;
                if (reference.TryGetTarget(out DependencyObject element))
                    return element;

                // Reported once and collected since: drop the entry so the map does not grow
                // for the rest of the session.
                Elements.Remove(id.Trim());
                return null;
            }
        }

        /// <summary>The message a tool returns when an id does not resolve.</summary>
        internal static string StaleIdError(string id) =>
            "Error: element '" + id + "' is not in the visual tree any more (it was never " +
            "registered, or it has been unloaded). Run inspect_visual_tree again to get current " +
            "element ids.";
    }
}
