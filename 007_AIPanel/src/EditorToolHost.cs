/*
 * Lets AI tools act on the open editor. It exposes the current test plan, runs all or selected
 * steps, and saves and loads plans. User-input requests raised during tool work or runs go through
 * a shared EditorUserInputBroker, keyed by this host. Plan access and edits are marshalled to the
 * WPF dispatcher thread, and change events from the tool context become editor refresh
 * notifications. When the dock context supplies an IEditorHost or an ITestPlanToolsHost, saving,
 * loading and starting are delegated to them; otherwise direct TestPlan calls are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Keysight.OpenTap.Wpf;
using OpenTap;
using OpenTap.Ai.Mcp;
using OpenTap.Ai.Tools;

namespace AIPanel
{
    public sealed class EditorToolHost : ITestPlanToolsHost, IUserInputToolContext
    {
        public const string Key = "Keysight.AI.EditorToolHost";

        private readonly ITapDockContext _context;
        private readonly IEditorHost _editor;
        private readonly ITestPlanToolsHost _planHost;
        private readonly EditorUserInputBroker _inputBroker;
        private readonly Func<IReadOnlyList<AskUserQuestion>, CancellationToken, Task<IReadOnlyList<string>>> _askUser;
        private readonly Func<string, string> _setChatTitle;

        public OpenTapToolContext _toolsContext;

        public EditorToolHost(ITapDockContext context, EditorToolOrigin origin,
            Func<IReadOnlyList<AskUserQuestion>, CancellationToken, Task<IReadOnlyList<string>>> askUser,
            Func<string, string> setChatTitle = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            // Both services are optional; they stay null when the context is not a map or lacks
            // them, and a null service selects the fallback paths in Start, SaveTestPlan and
            // LoadTestPlan.
            if (context is ITapDockContextMap map)
            {
                map.TryGet(out _editor);
                map.TryGet(out _planHost);
            }

            Origin = origin;
            _askUser = askUser;
            _setChatTitle = setChatTitle;
            _inputBroker = EditorUserInputBroker.EnsureInstalled();
            _toolsContext = new OpenTapToolContext(this);
            // Tool-driven changes should look like the user's own actions: flush the editor's
            // cached values so the properties panels refresh, and bring the Test Plan panel
            // forward so the new or changed steps are visible.
            _toolsContext.TestPlanChanged += (_, args) => Invoke(() =>
            {
                OpenTap.UserInput.NotifyChanged(args.TestPlan, nameof(TestPlan.ChildTestSteps));
                FocusTestPlanPanel();
            });
            // Finds the changed step anywhere in the tree by Id; a step no longer in the plan gets
            // no notification, and a null member name becomes an empty string.
            _toolsContext.TestStepChanged += (_, args) => Invoke(() =>
            {
                ITestStep step = Enumerate(_context.Plan.ChildTestSteps).FirstOrDefault(item => item.Id == args.StepId);
                if (step != null)
                {
                    OpenTap.UserInput.NotifyChanged(step, args.MemberName ?? string.Empty);
                }
                FocusTestPlanPanel();
            });
            // Settings changes only refresh the editor's cached values; no panel is brought
            // forward.
            _toolsContext.SettingsChanged += (_, args) => Invoke(() =>
                OpenTap.UserInput.NotifyChanged(args.Settings, string.Empty));
        }

        public EditorToolOrigin Origin { get; }

        internal IEditorHost Editor => _editor;

        internal Task<IReadOnlyList<string>> AskUserAsync(IReadOnlyList<AskUserQuestion> questions, CancellationToken ct)
        {
            // Do not marshal the delegate here: it waits for the user's answer and
            // handles its own UI transition.
            return _askUser(questions, ct);
        }

        internal string SetChatTitle(string title)
        {
            // The title callback runs on the UI thread, and its return value is passed straight
            // back to the caller.
            return Invoke(() => _setChatTitle(title));
        }

        internal IDisposable EnterToolOperation(CancellationToken ct)
        {
            return _inputBroker.Enter(this, ct);
        }

        internal IDisposable ArmUserInputRequest()
        {
            return _inputBroker.ArmNextRequest(this);
        }

        // The working plan is read dynamically from the dock context rather than captured at
        // construction, since the context's plan can be swapped.
        public TestPlan TestPlan => Invoke(() => _context.Plan);

        public IUserInputToolContext UserInput => this;

        public TapThread Start(IReadOnlyCollection<Guid> stepIds)
        {
            return Invoke(() =>
            {
                // The run registration is taken outside the using blocks because it must outlive
                // this call. ReleaseRunWhenCompletedAsync releases it once the thread finishes, or
                // the catch below releases it right away if starting throws.
                IDisposable activeRun = _inputBroker.ActivateRun(this);
                try
                {
                    // These two scopes cover only the synchronous start and are disposed when this
                    // lambda returns; the fallback thread below enters the broker again for its
                    // own lifetime.
                    using (_inputBroker.Enter(this, CancellationToken.None))
                    using (_inputBroker.ArmNextRequest(this))
                    {
                        TapThread thread;
                        if (stepIds == null || stepIds.Count == 0)
                        {
                            // No ids means the whole plan; a null or empty set is passed unchanged
                            // to the plan host.
                            thread = _planHost != null ? _planHost.Start(stepIds) : _context.Run();
                        }
                        else
                        {
                            TestPlan plan = _context.Plan;
                            HashSet<ITestStep> selected = Enumerate(plan.ChildTestSteps)
                                .Where(step => stepIds.Contains(step.Id))
                                .ToHashSet();
                            // Any id that does not match a step in the current plan makes the
                            // counts differ, e.g. ids {A, B} with only A present gives 1 against 2
                            // and fails; duplicate ids are rejected the same way.
                            if (selected.Count != stepIds.Count)
                            {
                                throw new OpenTapToolHostException(OpenTapToolHostError.InvalidOperation,
                                    "One or more selected test steps are no longer in the active plan.");
                            }

                            if (_planHost != null)
                            {
                                thread = _planHost.Start(stepIds);
                            }
                            else
                            {
                                // Without a plan host, runs only the matching steps on a new
                                // TapThread with the current result settings.
                                thread = TapThread.Start(() =>
                                {
                                    using var _ = _inputBroker.Enter(this, CancellationToken.None);
                                    plan.Execute(ComponentSettings<ResultSettings>.Current, null, selected);
                                }, "AI Selected Test Plan");
                            }
                        }

                        _inputBroker.RegisterThread(thread, this);
                        // Not awaited: it polls in the background and releases the run
                        // registration later.
                        ReleaseRunWhenCompletedAsync(thread, activeRun);
                        return thread;
                    }
                }
                catch
                {
                    activeRun.Dispose();
                    throw;
                }
            });
        }

        public T ReadPending<T>(Func<IReadOnlyList<ToolUserInputRequest>, T> read) =>
            read(_inputBroker.GetPending(this));

        public Task<bool> WaitForPendingAsync(TimeSpan timeout, CancellationToken ct)
        {
            return _inputBroker.WaitAsync(this, timeout, ct);
        }

        public T Respond<T>(string requestId, Func<IToolUserInputResponse, T> respond)
        {
            // Claiming keeps two responders from answering the same request at once; an unknown or
            // already-claimed id is an error.
            if (!_inputBroker.TryClaim(this, requestId, out ToolUserInputRequest claimed))
            {
                throw new OpenTapToolHostException(
                    OpenTapToolHostError.InvalidOperation,
                    $"pending user input '{requestId}' was not found or is already being answered.");
            }

            try
            {
                var response = new EditorUserInputResponse(_inputBroker, claimed);
                T result = respond(response);
                // The callback must call Complete on the response; returning without doing so
                // counts as a failure.
                if (!response.Completed)
                {
                    throw new InvalidOperationException("The user-input response was not completed.");
                }

                return result;
            }
            catch
            {
                // On any failure the claim is released, so the request stays pending and can be
                // answered again.
                _inputBroker.Release(claimed);
                throw;
            }
        }

        private sealed class EditorUserInputResponse : IToolUserInputResponse
        {
            private readonly EditorUserInputBroker _broker;

            internal EditorUserInputResponse(EditorUserInputBroker broker, ToolUserInputRequest request)
            {
                _broker = broker;
                Request = request;
            }

            public ToolUserInputRequest Request { get; }

            internal bool Completed { get; private set; }

            public void Complete()
            {
                // The broker returns false when the request expired meanwhile, so Completed stays
                // false and Respond releases the claim.
                if (!_broker.Complete(Request))
                {
                    throw new OpenTapToolHostException(
                        OpenTapToolHostError.InvalidOperation,
                        "The user-input request expired before the response completed.");
                }
                Completed = true;
            }
        }

        public string SaveTestPlan(string requestedPath)
        {
            return Invoke(() =>
            {
                TestPlan plan = _context.Plan;
                if (plan == null)
                {
                    return "Error: no test plan is open.";
                }

                // Saving goes through the editor when one is available.
                if (_editor != null)
                {
                    // The editor decides the final path, so the success message re-reads the
                    // plan's path after saving.
                    if (!_editor.SaveTestPlan(requestedPath))
                    {
                        return "Error: the test plan was not saved; the user cancelled or the editor reported a problem (see the log).";
                    }
                    return $"Saved test plan to '{_context.Plan.Path}'.";
                }

                // No editor service: plain TestPlan.Save semantics.
                bool saveAs = !string.IsNullOrWhiteSpace(requestedPath);
                // A blank path means saving in place to the plan's current file; any other path
                // must be absolute, e.g. "plan.TapPlan" is rejected while a fully qualified path
                // is used for save-as.
                if (saveAs && !Path.IsPathFullyQualified(requestedPath))
                {
                    return "Error: path must be an absolute file path.";
                }

                return SaveThroughPlan(plan, saveAs ? Path.GetFullPath(requestedPath) : plan.Path, saveAs);
            });
        }

        public async Task<string> LoadTestPlan(string path, CancellationToken ct)
        {
            if (_editor != null)
            {
                // Cancellation is checked only before handing off; the editor's load runs
                // synchronously on the UI thread.
                ct.ThrowIfCancellationRequested();
                bool loaded = Invoke(() => _editor.LoadTestPlan(path));
                return loaded
                    ? $"Loaded test plan '{TestPlan.Name}' from '{TestPlan.Path}'."
                    : "Error: the test plan was not loaded; the user cancelled or the editor reported a problem (see the log).";
            }

            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the load thread.
            var completion = new TaskCompletionSource<TestPlan>(TaskCreationOptions.RunContinuationsAsynchronously);
            using CancellationTokenRegistration registration = ct.Register(() => completion.TrySetCanceled(ct));
            // If ct fires first, the await throws and the plan loaded later is discarded, because
            // TrySetResult then has no effect.
            TapThread.Start(() =>
            {
                try
                {
                    completion.TrySetResult(TestPlan.Load(path));
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            }, "Load test plan");
            TestPlan plan = await completion.Task;

            // Swap the visible plan on the UI thread.
            Invoke(() => _context.Plan = plan);
            return $"Loaded test plan '{plan.Name}' from '{plan.Path}'.";
        }

        private static string SaveThroughPlan(TestPlan plan, string targetPath, bool saveAs)
        {
            string problem = CheckTarget(targetPath, saveAs);
            if (problem != null)
            {
                return problem;
            }

            try
            {
                plan.Save(targetPath);
            }
            catch (Exception ex)
            {
                return $"Error: could not save the test plan: {ex.Message}";
            }

            return $"Saved test plan to '{targetPath}'.";
        }

        private static string CheckTarget(string targetPath, bool saveAs)
        {
            // Both save-in-place and save-as need an absolute path; save-in-place also needs the
            // file to still exist, while save-as only needs its directory to exist.
            if (string.IsNullOrWhiteSpace(targetPath) || !Path.IsPathFullyQualified(targetPath))
            {
                return "Error: the test plan is untitled; provide an absolute path.";
            }
            if (!saveAs && !File.Exists(targetPath))
            {
                return "Error: the associated test-plan file no longer exists; provide an absolute path to save it.";
            }

            string directory = Path.GetDirectoryName(targetPath);
            return !string.IsNullOrEmpty(directory) && Directory.Exists(directory) ? null : $"Error: directory '{directory}' does not exist.";
        }

        private static async Task ReleaseRunWhenCompletedAsync(TapThread thread, IDisposable activeRun)
        {
            try
            {
                // Polls every 100 ms until the thread and all its child threads finish; a null
                // thread releases the run at once.
                while (thread != null && thread.Status != TapThreadStatus.HierarchyCompleted)
                {
                    await Task.Delay(100);
                }
            }
            finally
            {
                activeRun.Dispose();
            }
        }

        /// <summary>
        /// If the Test Plan panel is already open, bring it to the front so tool-driven changes
        /// (the test plan, running steps) are visible rather than changed in background tabs.
        /// Deliberately does not open a closed panel.
        /// </summary>
        internal static void FocusTestPlanPanel()
        {
            try
            {
                // The looked-up panel type is cached; a failed lookup leaves it null, so the
                // lookup is tried again on the next call.
                if (_testPlanPanelType == null)
                {
                    _testPlanPanelType = TypeData.GetTypeData("Keysight.OpenTap.Gui.TestPlanPlugin");
                }

                if (_testPlanPanelType == null)
                {
                    return;
                }

                if (TapPanel.GetStatus(_testPlanPanelType)?.IsVisible != true)
                {
                    return;
                }

                TapPanel.Focus(_testPlanPanelType);
            }
            catch (Exception)
            {
                // Focusing is best-effort; the tool already succeeded.
            }
        }

        private static ITypeData _testPlanPanelType;

        private static IEnumerable<ITestStep> Enumerate(TestStepList steps)
        {
            // Walks depth-first with each parent before its children, so lookups by Id search the
            // whole tree.
            foreach (ITestStep step in steps)
            {
                yield return step;
                foreach (ITestStep child in Enumerate(step.ChildTestSteps))
                {
                    yield return child;
                }
            }
        }

        // GUI marshalling helpers.
        private static T Invoke<T>(Func<T> action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // Runs inline when no WPF application exists or when already on the UI thread, which
            // avoids the UI thread waiting on itself; callers on other threads block until the
            // dispatcher has run the action.
            return dispatcher == null || dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
        }

        private static void Invoke(Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
