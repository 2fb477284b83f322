/*
 * Answers read-only questions about the running WPF user interface and returns each answer as
 * compact JSON text or as an "Error:" string. ExecuteAsync normalizes the operation name and runs
 * the matching handler inside one delegate passed to VisualTreeAccess.OnUi, so every handler reads
 * elements within that call. The handlers share a small toolkit: GetChildren walks the visual tree
 * and falls back to the logical tree, DescribeNode and GetText turn an element into a pruned
 * dictionary, and Safe swallows exceptions from individual probes. Elements are named by ids from
 * VisualTreeRegistry, so an id returned by one call can be passed as elementId in a later one.
 * Output is bounded by node, visit and match caps, and the tree dump also halves its node list
 * until the JSON fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using OpenTap;
using OpenTap.Ai.Models;

namespace AIPanel
{
    /// <summary>
    /// Inspects the live WPF UI of the running editor: it can list windows, dump
    /// the element tree, describe one element (layout, visibility, data bindings
    /// and their failures), find elements by name, type or text, and list menus.
    /// </summary>
    [Display("inspect_visual_tree",
        "Inspect the live WPF UI of the running editor (Snoop-like). "
      + "operation='windows' lists top-level windows; 'tree' dumps the element "
      + "hierarchy under an element; 'element' shows one element's properties, "
      + "ancestors, data context and data-binding diagnostics; 'find' searches "
      + "elements by name, type or visible text; 'menus' lists the menu bars and "
      + "all their items (including closed submenus) without opening them. Use "
      + "this to diagnose layout problems, silent binding failures, or to see what "
      + "the UI currently shows.")]
    public class InspectVisualTreeTool : ITextTool
    {
        /// <summary>
        /// Character budget for the tree dump's JSON; SerializeTree is the only place it is
        /// checked, so the other operations are bounded only by their own caps.
        /// </summary>
        private const int MaxOutputChars = 40000;
        private const int DefaultMaxDepth = 8;
        /// <summary>
        /// Upper clamp for MaxDepth: a request of 50 is treated as 30, and a negative one as 0.
        /// </summary>
        private const int MaxAllowedDepth = 30;
        /// <summary>
        /// The find search stops once this many matches are collected, and reaching it adds a note
        /// to the result.
        /// </summary>
        private const int MaxFindResults = 50;
        /// <summary>
        /// Longest text kept for snippets such as visible text, headers, data-context strings and
        /// binding values; Truncate appends an ellipsis after this many characters.
        /// </summary>
        private const int TextSnippetLength = 120;

        /// <summary>
        /// Compact output fits more elements within MaxOutputChars; the dictionaries are serialized
        /// by each value's runtime type.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
        };

        [Display("operation", Description: "One of: windows, tree, element, find.")]
        public string Operation { get; set; }

        [Display("elementId",
                 Description: "Element id from an earlier result. For 'tree' it is the root to dump (defaults to all windows); required for 'element'.")]
        public string ElementId { get; set; }

        [Display("query",
                 Description: "For 'find': text matched case-insensitively against element name, type name and visible text (including menu/tab headers).")]
        public string Query { get; set; }

        [Display("typeFilter",
                 Description: "For 'find': only return elements whose type name contains this text, e.g. 'MenuItem' or 'TabItem'. Combine with query, or use alone.")]
        public string TypeFilter { get; set; }

        /// <summary>
        /// Only DumpTree reads this, and it clamps the value; numbers outside 0-30 are not
        /// rejected.
        /// </summary>
        [Display("maxDepth",
                 Description: "For 'tree' only (ignored otherwise): how many levels to descend, 0-30, default 8. Lower this if the result is truncated.")]
        public int MaxDepth { get; set; } = DefaultMaxDepth;

        public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Investigate;

        // The tool is only available where an editor host is present.
        public bool IsAvailable(IterationContext context) =>
            ContextHelper.GetEditorHost(context) != null;

        /// <summary>
        /// All work is synchronous and wrapped in Task.FromResult; the token is checked once before
        /// starting, not during the walk.
        /// </summary>
        public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Trimming and lower-casing let " Tree " or "TREE" select the tree handler; a null
            // operation becomes empty and is rejected below.
            string operation = (Operation ?? string.Empty).Trim().ToLowerInvariant();
            if (operation.Length == 0)
                return Task.FromResult("Error: provide an operation: windows, tree, element, find or menus.");

            try
            {
                // The whole dispatch, including the running-application check, sits inside this
                // one delegate, so every handler's reads happen within the VisualTreeAccess.OnUi
                // call.
                string result = VisualTreeAccess.OnUi(() =>
                {
                    if (VisualTreeAccess.NoApplication)
                        return "Error: there is no running WPF application to inspect.";

                    // The unknown-operation message echoes the caller's original Operation text,
                    // not the normalized form.
                    return operation switch
                    {
                        "windows" => ListWindows(),
                        "tree" => DumpTree(),
                        "element" => DescribeElement(),
                        "find" => Find(),
                        "menus" => DumpMenus(),
                        _ => $"Error: unknown operation '{Operation}'. Use windows, tree, element, find or menus.",
                    };
                });
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // Any exception from a handler or from OnUi is turned into text, so the caller
                // always receives a string rather than a faulted task.
                return Task.FromResult($"Error: inspecting the visual tree failed: {ex.Message}");
            }
        }

        /// -------------------------------------------------------------
        /// windows
        /// -------------------------------------------------------------

        private static string ListWindows()
        {
            // Each window becomes a pruned dictionary: isActive appears only when true and
            // visibility only when not Visible, because Prune drops the null placeholders.
            var windows = new List<object>();

            foreach (Window window in Application.Current.Windows.OfType<Window>())
            {
                windows.Add(Prune(new Dictionary<string, object>
                {
                    ["id"] = VisualTreeRegistry.GetId(window),
                    ["type"] = window.GetType().Name,
                    ["title"] = window.Title,
                    ["name"] = NullIfEmpty(window.Name),
                    ["isActive"] = window.IsActive ? true : null,
                    ["visibility"] = window.Visibility == Visibility.Visible
                        ? null
                        : window.Visibility.ToString(),
                    ["width"] = Round(window.ActualWidth),
                    ["height"] = Round(window.ActualHeight),
                }));
            }

            return Serialize(new Dictionary<string, object> { ["windows"] = windows });
        }

        /// -------------------------------------------------------------
        /// tree
        /// -------------------------------------------------------------

        private string DumpTree()
        {
            // Example: 8 stays 8, 50 becomes 30, and -2 becomes 0, in which case only the roots
            // are listed.
            int maxDepth = Math.Clamp(MaxDepth, 0, MaxAllowedDepth);

            // An elementId narrows the dump to one subtree; without it, every open window is a
            // root at depth 0.
            var roots = new List<DependencyObject>();
            if (!string.IsNullOrWhiteSpace(ElementId))
            {
                DependencyObject start = VisualTreeRegistry.Resolve(ElementId);
                if (start == null)
                    return VisualTreeRegistry.StaleIdError(ElementId);
                roots.Add(start);
            }
            else
            {
                roots.AddRange(Application.Current.Windows.OfType<Window>());
            }

            // Hard cap on listed nodes, applied before the character budget; a dump that reaches
            // it is flagged truncated even if its JSON would have fit.
            const int MaxNodes = 4000;

            var nodes = new List<object>();
            int skipped = 0;
            bool truncated = false;

            // Breadth-first so that a large tree always keeps its top levels,
            // and so that one node cap describes the whole tree rather than
            // walking off down a single branch.
            var queue = new Queue<(DependencyObject Element, int Depth, string Parent)>();
            // Each queue entry carries its parent's id, so the caller can rebuild the tree from
            // the flat node list.
            foreach (DependencyObject root in roots)
                queue.Enqueue((root, 0, null));

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                // Checked before adding, so at most MaxNodes entries are described; the element in
                // hand and everything still queued are dropped.
                if (nodes.Count >= MaxNodes)
                {
                    truncated = true;
                    break;
                }

                nodes.Add(DescribeNode(current.Element, current.Depth, current.Parent));

                // Nodes at the depth limit are still listed, but their children are not queued;
                // with maxDepth 1 the output is the roots plus their direct children.
                if (current.Depth >= maxDepth)
                    continue;

                // The id is fetched once and reused as the parent field of every child queued
                // below.
                string id = VisualTreeRegistry.GetId(current.Element);
                // skipped counts child lists that could not be read; it is reported as
                // "unavailable" so that a short tree is not taken as complete.
                foreach (DependencyObject child in GetChildren(current.Element, ref skipped))
                    queue.Enqueue((child, current.Depth + 1, id));
            }

            // The nodes list goes into the payload by reference, so SerializeTree can shorten it
            // and re-serialize without rebuilding the dictionary.
            var payload = new Dictionary<string, object>
            {
                ["roots"] = roots.Select(VisualTreeRegistry.GetId).ToList(),
                ["maxDepth"] = maxDepth,
                ["nodeCount"] = nodes.Count,
                ["nodes"] = nodes,
            };
            if (skipped > 0)
                payload["unavailable"] = skipped;

            // After a break the queue still holds pending elements, so either condition marks the
            // result as truncated.
            return SerializeTree(payload, nodes, truncated || queue.Count > 0);
        }

        /// -------------------------------------------------------------
        /// element
        /// -------------------------------------------------------------

        private string DescribeElement()
        {
            if (string.IsNullOrWhiteSpace(ElementId))
                return "Error: 'element' requires elementId. Use operation='windows' or 'find' to get one.";

            DependencyObject element = VisualTreeRegistry.Resolve(ElementId);
            if (element == null)
                return VisualTreeRegistry.StaleIdError(ElementId);

            // baseTypes lists the class chain nearest first, and ancestors lists the containing
            // elements up to the top; neither lookup throws.
            var details = new Dictionary<string, object>
            {
                ["id"] = VisualTreeRegistry.GetId(element),
                ["type"] = element.GetType().Name,
                ["fullType"] = element.GetType().FullName,
                ["baseTypes"] = Ancestors(element.GetType()).ToList(),
                ["parent"] = VisualTreeRegistry.GetId(GetParent(element)),
                ["ancestors"] = AncestorChain(element),
            };

            // Layout, visibility and data-context fields exist only on FrameworkElement; other
            // DependencyObjects get only the identity, text and binding parts.
            if (element is FrameworkElement fe)
            {
                details["name"] = NullIfEmpty(fe.Name);
                details["actualWidth"] = Round(fe.ActualWidth);
                details["actualHeight"] = Round(fe.ActualHeight);
                details["visibility"] = fe.Visibility.ToString();
                details["isEnabled"] = fe.IsEnabled;
                details["isVisible"] = fe.IsVisible;
                details["opacity"] = Round(fe.Opacity);
                details["margin"] = fe.Margin.ToString();
                details["horizontalAlignment"] = fe.HorizontalAlignment.ToString();
                details["verticalAlignment"] = fe.VerticalAlignment.ToString();
                // ToolTip and DataContext ToString can run code in arbitrary objects, so both are
                // read through Safe and become null on any exception.
                details["tooltip"] = Safe(() => fe.ToolTip?.ToString());

                var dataContext = fe.DataContext;
                if (dataContext != null)
                {
                    details["dataContextType"] = dataContext.GetType().FullName;
                    details["dataContext"] = Truncate(Safe(() => dataContext.ToString()), TextSnippetLength);
                }
            }

            details["text"] = GetText(element);

            if (element is TabItem tab)
                details["isSelected"] = tab.IsSelected;
            if (element is Selector selector)
            {
                details["selectedIndex"] = selector.SelectedIndex;
                details["selectedItem"] = Truncate(Safe(() => selector.SelectedItem?.ToString()), TextSnippetLength);
            }

            // Bindings found before a failure are still returned; the note is added only when
            // enumerating local values threw.
            var bindings = GetBindings(element, out bool bindingsUnavailable);
            if (bindings.Count > 0)
                details["bindings"] = bindings;
            if (bindingsUnavailable)
                details["bindingsNote"] = "Binding enumeration is unavailable on this platform; only bindings on well-known properties are listed.";

            // Prune drops null and empty entries, so fields such as name or tooltip disappear
            // instead of showing as null.
            return Serialize(Prune(details));
        }

        /// -------------------------------------------------------------
        /// menus
        /// -------------------------------------------------------------

        private string DumpMenus()
        {
            // Menus are found by walking each window's element tree, and every Menu reached is
            // listed, including one nested inside another.
            var menus = new List<object>();

            foreach (Window window in Application.Current.Windows.OfType<Window>())
            {
                foreach (Menu menu in FindDescendants<Menu>(window))
                {
                    menus.Add(Prune(new Dictionary<string, object>
                    {
                        ["id"] = VisualTreeRegistry.GetId(menu),
                        ["window"] = VisualTreeRegistry.GetId(window),
                        ["windowTitle"] = NullIfEmpty(window.Title),
                        ["items"] = DescribeMenuItems(menu, 0),
                    }));
                }
            }

            if (menus.Count == 0)
                return "No Menu controls were found in any window. Context menus only exist while open; for those, use the editor's get_context_menu tool instead.";

            return Serialize(new Dictionary<string, object> { ["menus"] = menus });
        }

        /// <summary>
        /// Builds the list recursively from Items collections rather than from the visual tree, so
        /// submenus that have never been opened can still be listed.
        /// </summary>
        private static List<object> DescribeMenuItems(ItemsControl control, int depth)
        {
            var items = new List<object>();
            // depth is 0 for the menu bar's own items, so at most seven levels are described;
            // anything deeper comes back as an empty list.
            if (depth > 6 || control == null)
                return items;

            foreach (object item in control.Items)
            {
                // Items may be MenuItem elements or data objects; for a data object the generated
                // container is used, and when none exists the item falls through to its string
                // form.
                DependencyObject menuItem = item as DependencyObject
                                         ?? Safe<DependencyObject>(() => control.ItemContainerGenerator.ContainerFromItem(item));

                if (menuItem is MenuItem menu)
                {
                    // enabled appears only as false and checked only as true, because Prune
                    // removes the null that stands for the usual case.
                    var entry = new Dictionary<string, object>
                    {
                        ["id"] = VisualTreeRegistry.GetId(menu),
                        ["header"] = Truncate(Safe(() => menu.Header?.ToString()), TextSnippetLength),
                        ["enabled"] = menu.IsEnabled ? null : false,
                        ["checked"] = menu.IsChecked ? true : null,
                        ["gesture"] = NullIfEmpty(Safe(() => menu.InputGestureText)),
                    };

                    // Recursion follows the MenuItem's own Items, so a submenu is described
                    // whether or not it has been opened.
                    if (menu.Items.Count > 0)
                        entry["items"] = DescribeMenuItems(menu, depth + 1);

                    items.Add(Prune(entry));
                }
                else if (menuItem is Separator)
                {
                    items.Add("---");
                }
                else if (item != null)
                {
                    // A data item without a MenuItem container is shown as its truncated string; a
                    // null item is left out.
                    items.Add(Truncate(Safe(() => item.ToString()), TextSnippetLength));
                }
            }

            return items;
        }

        /// -------------------------------------------------------------
        /// find
        /// -------------------------------------------------------------

        private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first with an explicit stack, yielding lazily; skipped exists only because
            // GetChildren requires it and is never reported.
            int skipped = 0;
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            int visited = 0;

            // Stops after 20000 visited elements, so a huge tree ends the enumeration quietly
            // instead of running long.
            while (stack.Count > 0 && visited < 20000)
            {
                DependencyObject current = stack.Pop();
                visited++;

                if (current is T typed)
                    yield return typed;

                // Children are pushed in order and popped in reverse, so siblings are visited last
                // to first; a match does not stop the descent into its children.
                foreach (DependencyObject child in GetChildren(current, ref skipped))
                    stack.Push(child);
            }
        }

        private string Find()
        {
            string query = Query?.Trim();
            string typeFilter = TypeFilter?.Trim();
            // Both inputs are trimmed first, so whitespace-only values count as absent.
            if (string.IsNullOrEmpty(query) && string.IsNullOrEmpty(typeFilter))
                return "Error: 'find' requires a query, a typeFilter, or both.";

            var roots = new List<DependencyObject>();
            if (!string.IsNullOrWhiteSpace(ElementId))
            {
                DependencyObject start = VisualTreeRegistry.Resolve(ElementId);
                if (start == null)
                    return VisualTreeRegistry.StaleIdError(ElementId);
                roots.Add(start);
            }
            else
            {
                roots.AddRange(Application.Current.Windows.OfType<Window>());
            }

            var matches = new List<object>();
            int skipped = 0;
            int visited = 0;

            var queue = new Queue<(DependencyObject Element, int Depth, string Parent)>();
            foreach (DependencyObject root in roots)
                queue.Enqueue((root, 0, null));

            // Breadth-first with no depth limit, ending at MaxFindResults matches, 20000 visited
            // elements or an empty queue, whichever comes first.
            while (queue.Count > 0 && matches.Count < MaxFindResults && visited < 20000)
            {
                var current = queue.Dequeue();
                visited++;

                // Matches have the same shape as tree nodes, including depth relative to the
                // search root and the parent id.
                if (Matches(current.Element, query, typeFilter))
                    matches.Add(DescribeNode(current.Element, current.Depth, current.Parent));

                string id = VisualTreeRegistry.GetId(current.Element);
                foreach (DependencyObject child in GetChildren(current.Element, ref skipped))
                    queue.Enqueue((child, current.Depth + 1, id));
            }

            var payload = new Dictionary<string, object>
            {
                ["query"] = query,
                ["typeFilter"] = typeFilter,
                ["matchCount"] = matches.Count,
                ["matches"] = matches,
            };
            // Reaching the cap is taken to mean more matches may exist, even if exactly 50 were
            // all there were.
            if (matches.Count >= MaxFindResults)
                payload["note"] = $"Only the first {MaxFindResults} matches are listed; "
                                + "narrow the query or add a typeFilter such as 'MenuItem' or 'TabItem'.";

            // Prune removes query or typeFilter when it was not given, so the echoed criteria show
            // only what was used.
            Prune(payload);
            return Serialize(payload);
        }

        /// -------------------------------------------------------------
        /// Element description
        /// -------------------------------------------------------------

        private static Dictionary<string, object> DescribeNode(DependencyObject element, int depth, string parent)
        {
            // depth and type are always present; name, size, visibility, enabled state, item
            // counts and text stay only when they carry information.
            var node = new Dictionary<string, object>
            {
                ["id"] = VisualTreeRegistry.GetId(element),
                ["depth"] = depth,
                ["parent"] = parent,
                ["type"] = element.GetType().Name,
            };

            if (element is FrameworkElement fe)
            {
                node["name"] = NullIfEmpty(fe.Name);
                node["w"] = Round(fe.ActualWidth);
                node["h"] = Round(fe.ActualHeight);

                if (fe.Visibility != Visibility.Visible)
                    node["visibility"] = fe.Visibility.ToString();
                if (!fe.IsEnabled)
                    node["isEnabled"] = false;
            }

            // Both counts are read through Safe; a failed read gives null, and a null count skips
            // the block.
            if (element is ItemsControl itemsControl)
            {
                string count = Safe(() => itemsControl.Items.Count.ToString());
                string realized = Safe(() => VisualTreeHelper.GetChildrenCount(itemsControl).ToString());
                // Example: Items.Count 12 with zero visual children gives itemsCount 12 and
                // unrealized true; an empty ItemsControl gets neither field.
                if (count != null && count != "0")
                {
                    node["itemsCount"] = int.Parse(count);
                    // Items that exist but were never realized are the classic
                    // reason a list "is not there" when layout is bent.
                    if (realized == "0")
                        node["unrealized"] = true;
                }
            }

            // Text is cut to TextSnippetLength here, but DescribeElement keeps it whole.
            node["text"] = Truncate(GetText(element), TextSnippetLength);

            return Prune(node);
        }

        /// <summary>
        /// Returns only directly readable text: a string header or content, or a value type such as
        /// an int in its ToString form; any other object gives null.
        /// </summary>
        private static string GetText(DependencyObject element)
        {
            // Case order matters: MenuItem is a HeaderedItemsControl and TabItem a
            // HeaderedContentControl, which derives from ContentControl, so reordering would make
            // a tab report its content instead of its header.
            return Safe(() => element switch
            {
                TextBlock block => block.Text,
                TextBox box => box.Text,
                HeaderedItemsControl headered => headered.Header as string ?? (headered.Header is ValueType ? headered.Header.ToString() : null),
                HeaderedContentControl content => content.Header as string ?? (content.Header is ValueType ? content.Header.ToString() : null),
                ContentControl control => control.Content as string ?? (control.Content is ValueType ? control.Content.ToString() : null),
                _ => null,
            });
        }

        private static bool Matches(DependencyObject element, string query, string typeFilter)
        {
            // typeFilter is a required condition: an element whose type name does not contain it
            // is rejected before the query is considered.
            if (!string.IsNullOrEmpty(typeFilter)
                && element.GetType().Name.IndexOf(typeFilter, StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            // With only a typeFilter given, every element that passed the filter is a match.
            if (string.IsNullOrEmpty(query))
                return true;

            // Match the type name too, so menu items etc. can be found by kind.
            if (element.GetType().Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (element is FrameworkElement fe
                && !string.IsNullOrEmpty(fe.Name)
                && fe.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // GetText covers TextBlock and TextBox text plus string or value-type headers and
            // content.
            string text = GetText(element);
            if (!string.IsNullOrEmpty(text) && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Non-string headers are rendered as child elements; search their
            // text for menu/tab entries.
            if (element is HeaderedContentControl || element is HeaderedItemsControl)
            {
                // This local counter is discarded, so failures while searching header children are
                // not reported anywhere.
                int skipped = 0;
                var children = new Queue<DependencyObject>(GetChildren(element, ref skipped));
                int guard = 0;
                // guard counts dequeued descendants, so at most 200 are examined for one
                // candidate, nearest first, before it is declared a non-match.
                while (children.Count > 0 && guard++ < 200)
                {
                    DependencyObject child = children.Dequeue();
                    string childText = GetText(child);
                    if (!string.IsNullOrEmpty(childText)
                        && childText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;

                    foreach (DependencyObject grandChild in GetChildren(child, ref skipped))
                        children.Enqueue(grandChild);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a new list on each call, so callers can queue or push its contents freely.
        /// </summary>
        private static IEnumerable<DependencyObject> GetChildren(DependencyObject element, ref int skipped)
        {
            var children = new List<DependencyObject>();

            // VisualTreeHelper is the real layout tree. If it yields nothing or
            // throws, fall back to the logical tree.
            try
            {
                // Null children are dropped so that callers never queue a null element.
                int count = VisualTreeHelper.GetChildrenCount(element);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(element, i);
                    if (child != null)
                        children.Add(child);
                }
            }
            catch
            {
                // skipped rises by one for each tree that throws, so one element can add two.
                skipped++;
            }

            // The logical tree is tried only when the visual tree gave nothing, so the two trees
            // are never mixed for one element.
            if (children.Count == 0)
            {
                try
                {
                    // LogicalTreeHelper can return plain objects such as strings; OfType keeps
                    // only DependencyObjects.
                    foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                        children.Add(child);
                }
                catch
                {
                    skipped++;
                }
            }

            return children;
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            try
            {
                // Prefers the visual parent and uses the logical parent when there is none, the
                // same preference GetChildren has; any exception gives null, which ends
                // AncestorChain.
                return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Yields base class names nearest first and stops before object; for a Button the list
        /// begins ButtonBase, ContentControl, Control.
        /// </summary>
        private static IEnumerable<string> Ancestors(Type type)
        {
            Type current = type.BaseType;
            while (current != null && current != typeof(object))
            {
                yield return current.Name;
                current = current.BaseType;
            }
        }

        /// <summary>
        /// Each entry reads "&lt;id&gt;:Type", with "(Name)" appended when the element has a name,
        /// as in "&lt;id&gt;:Grid(LayoutRoot)"; the list runs from the parent upward.
        /// </summary>
        private static List<string> AncestorChain(DependencyObject element)
        {
            var chain = new List<string>();
            DependencyObject parent = GetParent(element);
            // The 64-entry limit bounds the walk even if parent links loop or the tree is very
            // deep.
            while (parent != null && chain.Count < 64)
            {
                string entry = $"{VisualTreeRegistry.GetId(parent)}:{parent.GetType().Name}";
                if (parent is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name))
                    entry += $"({fe.Name})";
                chain.Add(entry);
                parent = GetParent(parent);
            }
            return chain;
        }

        /// <summary>
        /// Only properties reported by the local-value enumerator are inspected, and only those
        /// holding a binding expression are listed.
        /// </summary>
        private static List<object> GetBindings(DependencyObject element, out bool unavailable)
        {
            var bindings = new List<object>();
            unavailable = false;

            try
            {
                // If creating or advancing the enumerator throws, entries collected so far are
                // kept and unavailable is set.
                var enumerator = element.GetLocalValueEnumerator();
                while (enumerator.MoveNext())
                {
                    LocalValueEntry entry = enumerator.Current;

                    BindingExpressionBase expression;
                    // A failure for one property skips only that property.
                    try
                    {
                        expression = BindingOperations.GetBindingExpressionBase(element, entry.Property);
                    }
                    catch
                    {
                        continue;
                    }
                    if (expression == null)
                        continue;

                    // status holds the expression's BindingStatus name, such as Active or
                    // PathError, which reveals a binding that failed without an exception.
                    var info = new Dictionary<string, object>
                    {
                        ["property"] = entry.Property.Name,
                        ["status"] = Safe(() => expression.Status.ToString()),
                    };
                    // Path, mode, source type and element name come only from a single Binding;
                    // multi and priority bindings report property, status and value only.
                    var binding = expression as BindingExpression;

                    if (binding != null)
                    {
                        info["path"] = Safe(() => binding.ParentBinding?.Path?.Path);
                        info["mode"] = Safe(() => binding.ParentBinding?.Mode.ToString());
                        info["sourceType"] = Safe(() => binding.ResolvedSource?.GetType().FullName);

                        string elementName = binding.ParentBinding?.ElementName;
                        if (elementName != null)
                            info["elementName"] = elementName;
                    }

                    // value is the property's current effective value as text, read after the
                    // binding details.
                    info["value"] = Truncate(Safe(() => element.GetValue(entry.Property)?.ToString()), TextSnippetLength);
                    bindings.Add(Prune(info));
                }
            }
            catch
            {
                unavailable = true;
            }

            return bindings;
        }

        /// -------------------------------------------------------------
        /// Serialization and small helpers
        /// -------------------------------------------------------------

        private static string SerializeTree(Dictionary<string, object> payload, List<object> nodes, bool truncated)
        {
            // Records whether DumpTree stopped early; it is forced to true below if any nodes are
            // cut for size.
            payload["truncated"] = truncated;

            string json = Serialize(payload);
            // Each pass keeps the first half, rounding down: 4000 nodes become 2000, then 1000,
            // until the JSON fits; at one node the loop stops even if the JSON is still over
            // MaxOutputChars.
            while (json.Length > MaxOutputChars && nodes.Count > 1)
            {
                // Keep the first half of the nodes: breadth-first order means
                // this drops the deepest levels first.
                nodes.RemoveRange(nodes.Count / 2, nodes.Count - nodes.Count / 2);
                // nodes is the same list held in payload, so shortening it changes the next
                // Serialize call directly; nodeCount is refreshed to match.
                payload["nodeCount"] = nodes.Count;
                payload["truncated"] = true;
                payload["note"] = "Output was truncated. Lower maxDepth, pass "
                                + "elementId to dump a smaller subtree, or use operation='find'.";
                json = Serialize(payload);
            }

            return json;
        }

        private static string Serialize(object payload)
        {
            return JsonSerializer.Serialize(payload, JsonOptions);
        }

        /// <summary>
        /// Removes null and empty-string fields so they do not add noise to
        /// the output.
        /// </summary>
        private static Dictionary<string, object> Prune(Dictionary<string, object> values)
        {
            // Keys are copied with ToList first, because removing from a Dictionary while
            // enumerating it throws; false, zero and empty lists are kept.
            foreach (string key in values
                .Where(pair => pair.Value == null
                            || (pair.Value is string text && text.Length == 0))
                .Select(pair => pair.Key)
                .ToList())
            {
                values.Remove(key);
            }

            return values;
        }

        /// <summary>
        /// Probes (layout, text, bindings) can throw because the target
        /// element is gone or virtualized. A dump should describe what it can
        /// and move on.
        /// </summary>
        private static string Safe(Func<string> read)
        {
            return Safe<string>(read);
        }

        /// <summary>
        /// The class constraint lets null stand for a failed read; every exception type is
        /// swallowed, not only layout ones.
        /// </summary>
        private static T Safe<T>(Func<T> read) where T : class
        {
            try { return read(); }
            catch { return null; }
        }

        private static string NullIfEmpty(string value)
            => string.IsNullOrEmpty(value) ? null : value;

        /// <summary>
        /// Example: a 200-character string becomes its first 120 characters plus "…", 121 in all;
        /// null passes through unchanged.
        /// </summary>
        private static string Truncate(string value, int length)
            => value != null && value.Length > length ? value.Substring(0, length) + "…" : value;

        /// <summary>
        /// NaN and infinities become null because System.Text.Json rejects them by default; other
        /// values use Math.Round's round-to-even default, so 120.5 gives 120 and 121.5 gives 122.
        /// </summary>
        private static double? Round(double value)
            => double.IsNaN(value) || double.IsInfinity(value) ? null : Math.Round(value);
    }
}
