using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace AIPanel
{
    [Display("Tool Dispatcher Middleware")]
    public class ToolDispatcherMiddleware : IToolMiddleware
    {
        ToolDispatcherMiddlewareImpl implementation;

        bool skip = false;

        public int Order => 1000;

        /// <summary>
        /// Built lazily on first call; a FileNotFoundException in construction (a WPF assembly that
        /// cannot be loaded) marks this middleware as pass-through for the rest of its lifetime.
        /// </summary>
        public Task InvokeAsync(ToolCallContext context, ToolCallDelegate next, CancellationToken ct)
        {
            if (implementation == null)
            {
                try {
                    implementation = new ToolDispatcherMiddlewareImpl();
                }
                catch (System.IO.FileNotFoundException)
                {
                    skip = true;
                }
            }
            if(skip)
                return next(context, ct);

            // Calls that do not come from an editor session skip dispatcher handling entirely.
            if (context.GetEditorHost() == null)
                return next(context, ct);

            return implementation.InvokeAsync(context, next, ct);
        }
    }

    internal class ToolDispatcherMiddlewareImpl
    {
        // Dispatcher bound for the current async flow; when unset, the application's dispatcher is used.
        static readonly AsyncLocal<Dispatcher> AmbientDispatcher = new AsyncLocal<Dispatcher>();

        // The editor tools that reach into window/docking state, which must run on the WPF dispatcher.
        static readonly HashSet<string> UiThreadToolNames = WithOpenTapPrefix(
            "get_test_plan", "save_test_plan", "load_test_plan",
            "get_step_settings", "get_settings", "list_step_types",
            "add_step", "add_steps", "remove_step", "remove_steps", "move_step",
            "set_step_settings", "set_settings", "settings", "invoke_settings",
            "add_resource", "parameterize_setting", "unparameterize_setting",
            "describe_type", "describe_types",
            "run_test_plan", "abort_run", "get_run_status", "get_status", "wait_for_idle",
            "get_run_results", "get_run_log", "get_run_log_summary",
            "get_data_grid", "set_data_grid",
            "get_component_settings_overview", "save_component_settings",
            "list_derived_types", "get_session_log", "get_installation_dir",
            "get_context_menu", "invoke_context_menu_action",
            "show_panel", "list_panels", "capture_panel");

        // Accepts each name both bare and with the `opentap_` prefix.
        static HashSet<string> WithOpenTapPrefix(params string[] names)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                set.Add(name);
                // Lookups ignore case, so "Add_Step" and "OPENTAP_add_step" both match.
                set.Add("opentap_" + name);
            }
            return set;
        }

        /// <summary>
        /// Binds the dispatcher tool calls on the current async flow run on, returning a
        /// disposal scope that restores the previous binding. When nothing is bound, the
        /// application's dispatcher is used.
        /// </summary>
        public static IDisposable Enter(Dispatcher dispatcher)
        {
            Dispatcher previous = AmbientDispatcher.Value;
            AmbientDispatcher.Value = dispatcher;
            // Scopes should be disposed in reverse order of entry; each restores only the value it
            // replaced.
            return new Scope(previous);
        }

        sealed class Scope : IDisposable
        {
            readonly Dispatcher _previous;
            bool _disposed;

            public Scope(Dispatcher previous) => _previous = previous;

            public void Dispose()
            {
                // A second Dispose is ignored so it cannot overwrite a binding set after this
                // scope ended.
                if (_disposed) return;
                AmbientDispatcher.Value = _previous;
                _disposed = true;
            }
        }

        public ToolDispatcherMiddlewareImpl()
        {
            // Touches the Dispatcher type so a missing WPF assembly fails here, inside the
            // FileNotFoundException catch of the caller.
            Dispatcher.CurrentDispatcher.CheckAccess();
        }

        public async Task InvokeAsync(ToolCallContext context, ToolCallDelegate next, CancellationToken ct)
        {
            // Scopes are disposed in reverse order after the call, including when it throws or is
            // cancelled; with no host the null scopes are skipped.
            EditorToolHost host = context.GetEditorHost();
            using IDisposable hostScope = host?.EnterToolOperation(ct);

            // Arm the editor's user-input bridge for the duration of the call.
            using IDisposable inputScope = host?.ArmUserInputRequest();

            // Track this call as editor tool activity.
            using IDisposable activityScope = McpServerMenuItem.TrackToolActivity(host);
            // Run editor UI tools on the WPF dispatcher thread (see UiThreadToolNames).
            Dispatcher dispatcher = AmbientDispatcher.Value ?? System.Windows.Application.Current.Dispatcher;
            if (UiThreadToolNames.Contains(context.ToolName) && !dispatcher.CheckAccess())
            {
                // The outer await waits for the dispatcher to start the delegate; the inner await
                // waits for the Task it returns, so failures surface here.
                await await dispatcher.InvokeAsync<Task>(() => next(context, ct)).Task;
                return;
            }

            // Non-UI tools, or callers already on the dispatcher thread, run inline to avoid a
            // dispatcher round trip or self-deadlock.
            await next(context, ct);
        }
    }

    /// <summary>
    /// Holds the editor host in the session's untyped item bag.
    /// </summary>
    public class EditorHostContainer
    {
        internal EditorToolHost Host;
    }

    public static class ContextHelper
    {
        public static EditorToolHost GetEditorHost(this IterationContext ctx)
        {
            // Returns null when the item is absent or holds some other type.
            var container = ctx.Session.Items.GetValueOrDefault("Keysight.AI.EditorToolHost") as EditorHostContainer;
            return container?.Host;
        }

        public static EditorToolHost GetEditorHost(this ToolCallContext ctx) => ctx.IterationContext.GetEditorHost();

        /// <summary>True when the conversation's editor host originates from the panel.</summary>
        public static bool IsPanelSession(this IterationContext ctx) =>
            ctx.GetEditorHost()?.Origin == EditorToolOrigin.Panel;
    }
}
