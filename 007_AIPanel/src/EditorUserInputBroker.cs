/*
 * Installs itself as OpenTap's global user-input interface and turns each input request into a
 * pending entry tagged with a session, while the previous interface keeps showing its own dialog
 * on a separate TapThread. A request's session comes from the ambient value set by Enter, then
 * from a thread registered through RegisterThread or any of its parents, then from the only armed
 * session, then from the only active run. The panel sees entries through GetPending and WaitAsync,
 * takes one with TryClaim, which aborts the native dialog, and finishes with Complete or Release.
 * The blocked RequestUserInput caller returns once the request's HostState task is completed by
 * the panel or by the native dialog. All entry flags are guarded by _sync, and every change
 * replaces and completes the _changed signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OpenTap;
using OpenTap.Ai.Tools;

namespace AIPanel
{
    /// <summary>
    /// P174: a session-aware replacement for OpenTap's one-slot editor user input.
    /// </summary>
    internal sealed class EditorUserInputBroker : IUserInputInterface, IUserInterface
    {
        /// <summary>
        /// NativeCompleted means the native dialog returned normally. Claimed means the panel
        /// currently holds the request. Terminal means the request is settled and can no longer be
        /// claimed or completed.
        /// </summary>
        private sealed class PendingEntry
        {
            internal object Session;
            internal ToolUserInputRequest Request;
            internal IUserInputInterface NativeInterface;
            internal object DataObject;
            internal bool Modal;
            internal TapThread NativeThread;
            /// <summary>
            /// Completed when the native thread has ended, or immediately when there is no native
            /// interface. StartNativeInput replaces it on every start.
            /// </summary>
            internal TaskCompletionSource<bool> NativeClosed = NewSignal();
            internal bool NativeCompleted;
            internal bool Claimed;
            internal bool Terminal;
        }

        private sealed class SessionReference
        {
            internal object Session;
        }

        /// <summary>
        /// Interlocked.Exchange clears the action before running it, so disposing twice runs it
        /// once. A null action makes the scope a no-op.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private Action _dispose;
            internal Scope(Action dispose) { _dispose = dispose; }
            public void Dispose() { Interlocked.Exchange(ref _dispose, null)?.Invoke(); }
        }

        private static readonly object InstallSync = new object();
        private static EditorUserInputBroker _instance;
        /// <summary>
        /// AsyncLocal values follow the logical call flow across awaits, so a session set by Enter
        /// is seen by requests raised later in that flow.
        /// </summary>
        private static readonly AsyncLocal<object> AmbientSession = new AsyncLocal<object>();
        private static readonly AsyncLocal<CancellationToken> AmbientCancellation = new AsyncLocal<CancellationToken>();

        private IUserInputInterface _inner;
        private readonly object _sync = new object();
        private readonly List<PendingEntry> _pending = new List<PendingEntry>();
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a finished TapThread does not keep its
        /// session mapping alive.
        /// </summary>
        private readonly ConditionalWeakTable<TapThread, SessionReference> _threadSessions = new ConditionalWeakTable<TapThread, SessionReference>();
        /// <summary>
        /// Both dictionaries are per-session reference counts, so nested or overlapping arm and run
        /// scopes are undone one level at a time.
        /// </summary>
        private readonly Dictionary<object, int> _armedSessions = new Dictionary<object, int>();
        private readonly Dictionary<object, int> _activeRuns = new Dictionary<object, int>();
        private TaskCompletionSource<bool> _changed = NewSignal();

        private EditorUserInputBroker(IUserInputInterface inner) { _inner = inner; }

        /// <summary>
        /// Reuses an installed broker. Otherwise it wraps the current interface as _inner and
        /// installs itself, so after another interface has replaced the broker, the next call
        /// adopts that interface and restores the broker.
        /// </summary>
        internal static EditorUserInputBroker EnsureInstalled()
        {
            lock (InstallSync)
            {
                var current = UserInput.GetInterface();
                if (current is EditorUserInputBroker installed)
                    return _instance = installed;
                if (_instance == null)
                    _instance = new EditorUserInputBroker(current);
                _instance._inner = current;
                UserInput.SetInterface(_instance);
                return _instance;
            }
        }

        /// <summary>
        /// Saves the previous ambient values and restores them on dispose, so nested scopes unwind
        /// in order. Dispose must happen in the same async flow.
        /// </summary>
        internal IDisposable Enter(object session, CancellationToken ct = default)
        {
            var previous = AmbientSession.Value;
            var previousCancellation = AmbientCancellation.Value;
            AmbientSession.Value = session;
            AmbientCancellation.Value = ct;
            return new Scope(() =>
            {
                AmbientSession.Value = previous;
                AmbientCancellation.Value = previousCancellation;
            });
        }

        internal void RegisterThread(TapThread thread, object session)
        {
            if (thread == null || session == null)
                return;
            lock (_sync)
            {
                // ConditionalWeakTable.Add throws on an existing key, so any earlier mapping is
                // removed first to let a thread be re-registered.
                _threadSessions.Remove(thread);
                _threadSessions.Add(thread, new SessionReference { Session = session });
            }
        }

        internal IDisposable ActivateRun(object session)
        {
            if (session == null)
                return new Scope(null);
            lock (_sync)
            {
                _activeRuns.TryGetValue(session, out var count);
                _activeRuns[session] = count + 1;
            }
            return new Scope(() =>
            {
                lock (_sync)
                {
                    if (!_activeRuns.TryGetValue(session, out var count))
                        return;
                    if (count <= 1)
                        _activeRuns.Remove(session);
                    else
                        _activeRuns[session] = count - 1;
                }
            });
        }

        /// <summary>
        /// The session is a dictionary key, so it must not be null here, unlike in ActivateRun.
        /// </summary>
        internal IDisposable ArmNextRequest(object session)
        {
            lock (_sync)
            {
                _armedSessions.TryGetValue(session, out var existing);
                _armedSessions[session] = existing + 1;
            }
            return new Scope(() =>
            {
                lock (_sync)
                {
                    if (!_armedSessions.TryGetValue(session, out var current))
                        return;
                    if (current <= 1)
                        _armedSessions.Remove(session);
                    else
                        _armedSessions[session] = current - 1;
                }
            });
        }

        public void RequestUserInput(object dataObject, TimeSpan timeout, bool modal)
        {
            // The last two fallbacks only apply when exactly one session is armed or running. With
            // several, the session stays null and GetPending shows the entry to every session.
            var session = AmbientSession.Value ?? FindThreadSession(TapThread.Current) ?? FindArmedSession() ?? FindActiveRun();
            var cancellation = AmbientCancellation.Value;
            // This task is the request's only completion point. RequestUserInput blocks on it
            // until the panel or the native dialog settles it.
            var hostState = NewSignal();
            var request = new ToolUserInputRequest
            {
                Id = Guid.NewGuid().ToString("D"),
                DataObject = dataObject,
                TypeName = dataObject?.GetType().FullName,
                Title = TypeData.GetTypeData(dataObject)?.GetDisplayAttribute()?.Name ?? dataObject?.GetType().Name,
                Modal = modal,
                ExpiresAt = DateTime.MaxValue,
                HostState = hostState
            };
            // The native interface is captured now, so a later EnsureInstalled that changes _inner
            // does not affect this request.
            var entry = new PendingEntry { Session = session, Request = request, NativeInterface = _inner, DataObject = dataObject, Modal = modal };
            lock (_sync)
            {
                _pending.Add(entry);
                // StartNativeInput takes _sync again, which works because Monitor locks are
                // re-entrant on the same thread.
                StartNativeInput(entry);
                SignalChangedLocked();
            }

            try
            {
                var uiDispatcher = Application.Current?.Dispatcher;
                // Aborting the calling TapThread or cancelling the token passed to Enter ends the
                // wait with an OperationCanceledException.
                using (var enginePortion = CancellationTokenSource.CreateLinkedTokenSource(TapThread.Current?.AbortToken ?? CancellationToken.None, cancellation))
                {
                    // On the WPF UI thread a plain block would freeze the dispatcher, so a nested
                    // dispatcher frame keeps messages pumping while the caller waits.
                    if (uiDispatcher != null && uiDispatcher.CheckAccess())
                        WaitOnDispatcher(hostState.Task, TimeSpan.MaxValue, enginePortion.Token);
                    else
                    {
                        // WaitAny returns 1 for cancellation and 0 for a completed host task.
                        // GetResult then rethrows any exception the native thread stored in the
                        // task.
                        var completed = WaitHandle.WaitAny(new[] { ((IAsyncResult)hostState.Task).AsyncWaitHandle, enginePortion.Token.WaitHandle });
                        if (completed == 1)
                            enginePortion.Token.ThrowIfCancellationRequested();
                        hostState.Task.GetAwaiter().GetResult();
                    }
                }
            }
            finally
            {
                // Whether the wait succeeded, was cancelled or faulted, the native dialog is
                // aborted and the entry leaves the pending list.
                entry.NativeThread?.Abort();
                lock (_sync)
                {
                    _pending.Remove(entry);
                    SignalChangedLocked();
                }
            }
        }

        public void NotifyChanged(object obj, string property)
        {
            (_inner as IUserInterface)?.NotifyChanged(obj, property);
        }

        /// <summary>
        /// Entries with a null session are offered to every session. Claimed and terminal entries
        /// are hidden.
        /// </summary>
        internal IReadOnlyList<ToolUserInputRequest> GetPending(object session)
        {
            lock (_sync)
            {
                return _pending
                    .Where(entry => (entry.Session == null || entry.Session == session) && !entry.Claimed && !entry.Terminal)
                    .Select(entry => entry.Request)
                    .ToArray();
            }
        }

        /// <summary>
        /// Returns true as soon as a visible entry exists and false at the deadline. Cancelling ct
        /// makes the delay throw out of the await.
        /// </summary>
        internal async Task<bool> WaitAsync(object session, TimeSpan timeout, CancellationToken ct)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                Task changed;
                lock (_sync)
                {
                    if (_pending.Any(entry => (entry.Session == null || entry.Session == session) && !entry.Claimed && !entry.Terminal))
                        return true;
                    // The signal is read under the same lock as the check, so a change made right
                    // after the check still wakes this loop.
                    changed = _changed.Task;
                }

                TimeSpan remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                    return false;
                var timeoutTask = Task.Delay(remaining, ct);
                if (timeoutTask == await Task.WhenAny(changed, timeoutTask))
                {
                    await timeoutTask;
                    return false;
                }
            }
        }

        /// <summary>
        /// The id is matched ignoring case. After marking the entry claimed, the native dialog is
        /// aborted, and the method blocks until the native thread has exited, so the panel never
        /// handles a request while its native dialog is still open.
        /// </summary>
        internal bool TryClaim(object session, string id, out ToolUserInputRequest request)
        {
            PendingEntry entry;
            lock (_sync)
            {
                entry = _pending.FirstOrDefault(candidate => (candidate.Session == null || candidate.Session == session)
                    && string.Equals(candidate.Request.Id, id, StringComparison.OrdinalIgnoreCase)
                    && !candidate.Claimed && !candidate.Terminal);
                if (entry == null)
                {
                    request = null;
                    return false;
                }
                entry.Claimed = true;
                request = entry.Request;
                SignalChangedLocked();
            }
            entry.NativeThread?.Abort();
            entry.NativeClosed.Task.GetAwaiter().GetResult();
            return true;
        }

        /// <summary>
        /// Returns false if the request is unknown or already settled. HostState is completed only
        /// after the native thread closes, so the engine does not resume while the native dialog is
        /// still open.
        /// </summary>
        internal bool Complete(ToolUserInputRequest request)
        {
            PendingEntry entry;
            lock (_sync)
            {
                entry = _pending.FirstOrDefault(candidate => candidate.Request == request);
                if (entry == null || entry.Terminal)
                    return false;
                entry.Terminal = true;
                SignalChangedLocked();
            }
            entry.NativeThread?.Abort();
            _ = CompleteAfterNativeInputClosesAsync(entry);
            return true;
        }

        /// <summary>
        /// If the native dialog returned normally while the panel held the claim, its answer
        /// settles the request now. Otherwise the native dialog is started again.
        /// </summary>
        internal void Release(ToolUserInputRequest request)
        {
            PendingEntry entry;
            bool completeNow = false;
            bool restartNative = false;
            lock (_sync)
            {
                entry = _pending.FirstOrDefault(candidate => candidate.Request == request);
                if (entry != null)
                {
                    entry.Claimed = false;
                    if (entry.NativeCompleted && !entry.Terminal)
                    {
                        entry.Terminal = true;
                        completeNow = true;
                    }
                    else if (!entry.Terminal)
                        restartNative = true;
                }
                SignalChangedLocked();
            }
            if (completeNow)
                ((TaskCompletionSource<bool>)entry.Request.HostState).TrySetResult(true);
            else if (restartNative)
                StartNativeInput(entry);
        }

        /// <summary>
        /// Does nothing for claimed or settled entries. Each start gets a fresh NativeClosed, which
        /// TryClaim and Complete wait on.
        /// </summary>
        private void StartNativeInput(PendingEntry entry)
        {
            lock (_sync)
            {
                if (entry.Terminal || entry.Claimed)
                    return;
                entry.NativeThread = null;
                entry.NativeClosed = NewSignal();
                if (entry.NativeInterface == null)
                {
                    entry.NativeClosed.TrySetResult(true);
                    return;
                }
                try
                {
                    entry.NativeThread = TapThread.Start(() =>
                    {
                        try
                        {
                            // Blocks until the native interface returns. A normal return hands
                            // over to CompleteFromNativeInput, which decides whether the request
                            // is settled.
                            entry.NativeInterface.RequestUserInput(entry.DataObject, TimeSpan.MaxValue, entry.Modal);
                            CompleteFromNativeInput(entry);
                        }
                        catch (OperationCanceledException) when (entry.Terminal || TapThread.Current.AbortToken.IsCancellationRequested)
                        {
                            // The panel has already settled the logical request and is intentionally
                            // aborting the blocking native wait.
                        }
                        catch (Exception ex)
                        {
                            ((TaskCompletionSource<bool>)entry.Request.HostState).TrySetException(ex);
                        }
                        finally
                        {
                            // NativeClosed is always signalled here. When Complete has already
                            // settled the entry, HostState is also completed, which TrySetResult
                            // tolerates if it is already done.
                            entry.NativeClosed.TrySetResult(true);
                            if (entry.Terminal)
                                ((TaskCompletionSource<bool>)entry.Request.HostState).TrySetResult(true);
                        }
                    }, "AI Panel User Input");
                }
                catch (Exception ex)
                {
                    // If the thread cannot be started, the request is faulted, and
                    // RequestUserInput rethrows the exception.
                    entry.NativeClosed.TrySetResult(true);
                    ((TaskCompletionSource<bool>)entry.Request.HostState).TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// While the panel holds a claim, only NativeCompleted is recorded, and Release settles the
        /// request later.
        /// </summary>
        private void CompleteFromNativeInput(PendingEntry entry)
        {
            bool complete = false;
            lock (_sync)
            {
                entry.NativeCompleted = true;
                if (!entry.Claimed && !entry.Terminal)
                {
                    entry.Terminal = true;
                    complete = true;
                    SignalChangedLocked();
                }
            }
            if (complete)
                ((TaskCompletionSource<bool>)entry.Request.HostState).TrySetResult(true);
        }

        private static async Task CompleteAfterNativeInputClosesAsync(PendingEntry entry)
        {
            await entry.NativeClosed.Task;
            ((TaskCompletionSource<bool>)entry.Request.HostState).TrySetResult(true);
        }

        /// <summary>
        /// Must be called under _sync. The old signal is swapped out before it is completed, and
        /// its continuations run asynchronously, so waiters wake outside the lock and wait on the
        /// new signal.
        /// </summary>
        private void SignalChangedLocked()
        {
            var old = _changed;
            _changed = NewSignal();
            old.TrySetResult(true);
        }

        private static TaskCompletionSource<bool> NewSignal()
        {
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Walks up the parent chain, so threads started from a registered thread inherit its
        /// session.
        /// </summary>
        private object FindThreadSession(TapThread thread)
        {
            while (thread != null)
            {
                lock (_sync)
                {
                    if (_threadSessions.TryGetValue(thread, out var reference))
                        return reference.Session;
                }
                thread = thread.Parent;
            }
            return null;
        }

        private object FindArmedSession()
        {
            lock (_sync)
            {
                return _armedSessions.Count == 1 ? _armedSessions.Keys.First() : null;
            }
        }

        private object FindActiveRun()
        {
            lock (_sync)
            {
                return _activeRuns.Count == 1 ? _activeRuns.Keys.First() : null;
            }
        }

        /// <summary>
        /// The nested frame runs until the task completes, ct is cancelled or the timer fires.
        /// Afterwards cancellation is checked first, then timeout, then the task's own result or
        /// exception. A timeout of zero or less becomes 1 ms.
        /// </summary>
        private static void WaitOnDispatcher(Task task, TimeSpan timeout, CancellationToken ct)
        {
            var dispatcher = Application.Current.Dispatcher;
            var frame = new DispatcherFrame();
            DispatcherTimer timer = null;
            bool timedOut = false;
            if (timeout != TimeSpan.MaxValue)
            {
                timer = new DispatcherTimer(DispatcherPriority.Send, dispatcher)
                {
                    Interval = timeout <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : timeout
                };
                timer.Tick += (_, _) =>
                {
                    timedOut = true;
                    frame.Continue = false;
                };
                timer.Start();
            }
            // Both the completion and the cancellation paths set Continue through BeginInvoke, so
            // the frame is ended on the dispatcher's own thread.
            _ = task.ContinueWith(_ => dispatcher.BeginInvoke(new Action(() => frame.Continue = false)), TaskScheduler.Default);
            using (ct.Register(() => dispatcher.BeginInvoke(new Action(() => frame.Continue = false))))
                Dispatcher.PushFrame(frame);
            timer?.Stop();
            ct.ThrowIfCancellationRequested();
            if (timedOut && !task.IsCompleted)
                throw new TimeoutException("User input timed out.");
            task.GetAwaiter().GetResult();
        }
    }
}
