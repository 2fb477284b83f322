/*
 * Keeps the AI chat panel's conversations and workspace folders, tracks the active and draft
 * session, and writes the whole panel state through PanelStateStore after almost every change. The
 * constructor wires collection handlers, restores saved state, then starts the relative-time
 * timer, Shift-driven delete mode, shutdown checkpoints and editor-restart hooks. A coordinated
 * restart goes BeginCoordinatedRestart, then TryRestartAtSafeBoundary, which waits until no chat
 * is responding, then ConfirmRestartAsync, which saves the sessions to continue and completes
 * _restartReady so a deferred editor restart may proceed. CancelCoordinatedRestart undoes all of
 * this. On the next start RestoreState resumes queued sessions and asks once about interrupted
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Keysight.OpenTap.Wpf;
using Microsoft.Win32;
using WpfApplication = System.Windows.Application;

namespace AIPanel
{
    public class ChatPanelViewModel : INotifyPropertyChanged
    {
        internal const int SessionPreviewLimit = 5;

        private readonly ITapDockContext _context;

        /// <summary>
        /// While true, SaveState returns success without writing, so bulk restore or removal never
        /// persists a half-built list; the caller saves once afterwards.
        /// </summary>
        private bool _restoring;
        /// <summary>
        /// True from the first restart request until cancellation; later requests only add sessions
        /// to the continue set.
        /// </summary>
        private bool _restartPending;
        /// <summary>
        /// Chat made active just before the restart state is saved, so it is the selected session
        /// when the panel comes back.
        /// </summary>
        private ConversationViewModel _restartRequester;
        /// <summary>
        /// Stops shutdown handlers from being attached more than once.
        /// </summary>
        private bool _shutdownHooked;
        /// <summary>
        /// True while a ConfirmRestartAsync call is waiting, so repeated turn completions do not
        /// start a second confirmation.
        /// </summary>
        private bool _restartScheduled;
        // Set once the editor host announces that it is restarting.
        private bool _editorRestarting;
        /// <summary>
        /// Task handed to the editor host's Defer: completed with true after a successful save, or
        /// with false on cancellation. Continuations run asynchronously, so TrySetResult does not
        /// run the host's code inline.
        /// </summary>
        private TaskCompletionSource<bool> _restartReady;
        private DispatcherTimer _relativeTimeTimer;
        /// <summary>
        /// Instance returned by GetShared for any caller that has a context.
        /// </summary>
        private static ChatPanelViewModel _shared;
        // Sessions to continue once the restarted process comes back.
        private readonly HashSet<string> _continueAfterRestart = new HashSet<string>(StringComparer.Ordinal);
        // Interrupted sessions whose continue prompt has not been answered yet.
        private readonly HashSet<string> _unresolvedInterrupted = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Mirrors whether Shift is held; pushed to every chat, including chats added later through
        /// AddChat.
        /// </summary>
        private bool _isDeleteModeActive;

        public ChatPanelViewModel() : this(null)
        {
        }

        /// <summary>
        /// Without a context each call builds a fresh, unshared instance. With a context the first
        /// call's instance is cached and returned to every later caller, whatever context they
        /// pass.
        /// </summary>
        internal static ChatPanelViewModel GetShared(ITapDockContext context) => context is null
            ? new ChatPanelViewModel()
            : _shared ??= new ChatPanelViewModel(context);

        /// <summary>
        /// Handlers are wired before RestoreState, so each restored chat updates the pinned list
        /// and workspace order as it is inserted. The per-insert saves are suppressed by
        /// _restoring.
        /// </summary>
        public ChatPanelViewModel(ITapDockContext context)
        {
            _context = context;
            // Every add, remove or move in Chats refreshes HasChats, the pinned list and workspace
            // order, and persists state.
            Chats.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasChats));
                UpdatePinnedSessions();
                RepositionWorkspaces();
                SaveState();
            };
            Workspaces.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMultipleWorkspaces));
            // Shows only chats whose ShowInCollapsedSidebar is true, and re-filters live when that
            // property changes.
            CollapsedSessions = CreateLiveFilteredView(Chats,
                item => item is ConversationViewModel chat && chat.ShowInCollapsedSidebar,
                nameof(ConversationViewModel.ShowInCollapsedSidebar));

            DeleteChatCommand = new RelayCommand<ConversationViewModel>(DeleteChat);
            SelectChatCommand = new RelayCommand<ConversationViewModel>(SelectChat);
            AddWorkspaceCommand = new RelayCommand(AddWorkspace);
            // With no active chat the path is null, and StartDraft falls back to the default
            // workspace.
            NewSessionInActiveWorkspaceCommand = new RelayCommand(() => NewChatInWorkspace(ActiveChat?.WorkspacePath));
            RestoreState();
            StartRelativeTimeTimer();
            StartShiftTracking();
            HookShutdown();
            HookEditorRestart();
        }

        /// <summary>
        /// Without an application dispatcher no timer is created, and relative times are not
        /// refreshed. Otherwise every chat re-renders its relative timestamps once a minute at
        /// background priority.
        /// </summary>
        private void StartRelativeTimeTimer()
        {
            var dispatcher = WpfApplication.Current?.Dispatcher;
            if (dispatcher is null) return;
            _relativeTimeTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            _relativeTimeTimer.Tick += (_, _) =>
            {
                foreach (var chat in Chats)
                    chat.RefreshRelativeTimes();
            };
            _relativeTimeTimer.Start();
        }

        // Refresh every conversation's bound models.
        internal static void RefreshShared() => _shared?.RefreshModels();

        /// <summary>
        /// Iterating a snapshot avoids an enumeration error if Chats changes while a chat
        /// refreshes.
        /// </summary>
        private void RefreshModels()
        {
            foreach (var chat in Chats.ToList())
                chat.RefreshModels();
        }

        /// <summary>
        /// PostProcessInput sees every processed input event, so Shift presses and releases
        /// anywhere in the application update delete mode. Activation re-reads the modifier state,
        /// because Shift may have changed while the window was inactive.
        /// </summary>
        private void StartShiftTracking()
        {
            InputManager.Current.PostProcessInput += OnInputProcessed;
            var app = WpfApplication.Current;
            if (app != null)
            {
                app.Activated += OnApplicationActivated;
                app.Deactivated += OnApplicationDeactivated;
            }
            UpdateDeleteModeFromShift();
        }

        private void OnInputProcessed(object sender, ProcessInputEventArgs e)
        {
            // Key events carry the physical key; when Alt is down, the virtual key is SystemKey.
            if (e.StagingItem.Input is not KeyEventArgs key)
                return;
            // With Alt held, Shift arrives as Key.System with SystemKey set to LeftShift or
            // RightShift; reading SystemKey still catches it.
            var eventKey = key.Key == Key.System ? key.SystemKey : key.Key;
            if (eventKey is Key.LeftShift or Key.RightShift)
                UpdateDeleteModeFromShift();
        }

        private void OnApplicationActivated(object sender, EventArgs e) =>
            UpdateDeleteModeFromShift();

        private void OnApplicationDeactivated(object sender, EventArgs e)
        {
            // Releasing Shift outside the window may never produce a key-up the app observes.
            SetDeleteModeActive(false);
        }

        private void UpdateDeleteModeFromShift() =>
            SetDeleteModeActive(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));

        /// <summary>
        /// Returns early when nothing changed, so repeated key events do not re-push the same state
        /// to every chat.
        /// </summary>
        private void SetDeleteModeActive(bool active)
        {
            if (_isDeleteModeActive == active)
                return;
            _isDeleteModeActive = active;
            foreach (var chat in Chats)
                chat.SetDeleteModeActive(active);
        }

        public bool HasPinnedSessions => PinnedSessions.Count > 0;

        public ICollectionView CollapsedSessions { get; }

        public bool HasChats => Chats.Count > 0;

        /// <summary>
        /// Setting the same instance does nothing. Otherwise the new chat is flagged active and
        /// marked visited, hydrated, announced, and the selection is persisted.
        /// </summary>
        public ConversationViewModel ActiveChat
        {
            get => _activeChat;
            set
            {
                if (ReferenceEquals(_activeChat, value))
                    return;
                SetActiveChatField(value);
                value?.EnsureHydrated();
                OnPropertyChanged(nameof(ActiveChat));
                OnPropertyChanged(nameof(HasActiveChat));
                SaveState();
            }
        }

        /// <summary>
        /// Moves the IsActive flag without notifications or saving. DeleteChat uses it to clear the
        /// selection, so the later setter call from NewChat still sees a real change.
        /// </summary>
        private void SetActiveChatField(ConversationViewModel value)
        {
            if (_activeChat != null)
                _activeChat.IsActive = false;
            _activeChat = value;
            if (value != null)
            {
                value.IsActive = true;
                value.MarkVisited();
            }
        }

        public bool HasActiveChat => ActiveChat != null;

        public RelayCommand<ConversationViewModel> DeleteChatCommand { get; }

        public RelayCommand<ConversationViewModel> SelectChatCommand { get; }
        public RelayCommand AddWorkspaceCommand { get; }
        public RelayCommand NewSessionInActiveWorkspaceCommand { get; }

        public bool HasMultipleWorkspaces => Workspaces.Count > 1;

        private void NewChat() => StartDraft(null);
        internal void NewChatInWorkspace(string workspacePath) => StartDraft(workspacePath);

        /// <summary>
        /// Reuses the current draft when it is still a draft in the same workspace. Otherwise it
        /// removes any old draft and adds a fresh one. For example, a draft in "C:\ws\" is reused
        /// for StartDraft("C:\ws"), because PathsEqual ignores trailing separators. A blank path
        /// means the default workspace.
        /// </summary>
        private void StartDraft(string workspacePath)
        {
            var path = string.IsNullOrWhiteSpace(workspacePath)
                ? ConversationViewModel.DefaultWorkspacePath
                : workspacePath;
            AddWorkspaceIfMissing(path);
            if (_draftChat is null || !_draftChat.IsDraft || !PathsEqual(_draftChat.WorkspacePath, path))
                {
                // Replace a stale draft (e.g. from an earlier workspace) rather than leaving it idle in the list.
                if (_draftChat is not null && _draftChat.IsDraft)
                    Chats.Remove(_draftChat);
                var draft = new ConversationViewModel("New Session", _context, null, workspacePath)
                {
                    IsDraft = true
                };
                // The draft becomes a saved conversation only when it is first used; until then
                // SaveState leaves it out.
                draft.ConversationStarted += () => CommitDraft(draft);
                AddChat(draft);
                _draftChat = draft;
            }
            ActiveChat = _draftChat;
            _draftChat.RequestInputFocus();
        }

        /// <summary>
        /// Cancelling the folder dialog changes nothing. Choosing a folder that is already listed
        /// reuses that workspace, and a draft is then opened in it.
        /// </summary>
        private void AddWorkspace()
        {
            var dialog = new OpenFolderDialog { Title = "Add workspace folder" };
            if (dialog.ShowDialog() != true)
                return;
            var workspace = AddWorkspaceIfMissing(dialog.FolderName);
            SaveState();
            NewChatInWorkspace(workspace.Path);
        }

        /// <summary>
        /// isExpanded only applies to a newly created workspace; an existing one keeps its current
        /// expansion.
        /// </summary>
        private WorkspaceViewModel AddWorkspaceIfMissing(string path, bool isExpanded = true)
        {
            var existing = Workspaces.FirstOrDefault(w => PathsEqual(w.Path, path));
            if (existing != null)
                return existing;
            var workspace = new WorkspaceViewModel(path, Chats, this, isExpanded);
            Workspaces.Add(workspace);
            return workspace;
        }

        internal void WorkspaceExpansionChanged() => SaveState();
        /// <summary>
        /// Comparison ignores case and trailing separators, and null or blank paths all equal the
        /// empty string. For example, "C:\Repo\" equals "c:\repo", but "C:/Repo" does not equal
        /// "C:\Repo", because only trailing separators are trimmed.
        /// </summary>
        internal static bool PathsEqual(string a, string b) => string.Equals(
            NormalizeWorkspacePath(a), NormalizeWorkspacePath(b), StringComparison.OrdinalIgnoreCase);

        private static string NormalizeWorkspacePath(string path) => string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

        // Promote a draft to a real conversation once it is actually used.
        private void CommitDraft(ConversationViewModel chat)
        {
            if (!chat.IsDraft)
                return;
            if (ReferenceEquals(_draftChat, chat))
                _draftChat = null;
            chat.IsDraft = false;
            SaveState();
        }

        private void SelectChat(ConversationViewModel chat)
        {
            if (chat is null)
                return;
            ActiveChat = chat;
        }

        /// <summary>
        /// Chats still responding cannot be deleted. Selection moves to the chat now at the deleted
        /// index, clamped to the end: deleting index 2 of three leaves two chats, so Min(2, 1)
        /// selects index 1. If the list becomes empty, the selection is cleared and a new draft is
        /// started.
        /// </summary>
        private void DeleteChat(ConversationViewModel chat)
        {
            if (chat is null || chat.IsResponding)
                return;
            var index = Chats.IndexOf(chat);
            Chats.Remove(chat);
            if (ReferenceEquals(_draftChat, chat))
                _draftChat = null;
            // Remove the session's persisted history.
            chat.DeletePersistedSession();
            if (Chats.Count == 0)
            {
                SetActiveChatField(null);
                NewChat();
            }
            else
            {
                ActiveChat = Chats[Math.Min(index, Chats.Count - 1)];
            }
            SaveState();
        }

        /// <summary>
        /// Confirmation is asked only when the workspace holds saved sessions; drafts are removed
        /// silently. Even after confirmation, removal is refused while any of its sessions can be
        /// cancelled, so a running session is never torn down here.
        /// </summary>
        internal void RemoveWorkspace(WorkspaceViewModel workspace)
        {
            if (workspace is null || !Workspaces.Contains(workspace))
                return;
            var workspaceChats = Chats.Where(chat => PathsEqual(chat.WorkspacePath, workspace.Path)).ToList();
            var realChatCount = workspaceChats.Count(chat => !chat.IsDraft);
            if (realChatCount > 0)
            {
                var noun = realChatCount == 1 ? "session" : "sessions";
                if (QuickDialog.Show(
                    "Delete workspace",
                    $"Deleting workspace \"{workspace.Name}\" will permanently delete {realChatCount} {noun} and their chat history.\n\nThe workspace folder and its files will not be deleted.\n\nAre you sure?",
                    "Delete workspace",
                    null,
                    "Cancel",
                    true) != QuickDialog.DialogOption.Option1)
                {
                    return;
                }
            }
            if (workspaceChats.Any(chat => chat.IsCancellable))
            {
                QuickDialog.Show(
                    "Delete workspace",
                    "Stop the running sessions in this workspace before deleting it.",
                    "OK",
                    null,
                    null,
                    true);
                return;
            }
            var index = Workspaces.IndexOf(workspace);
            var deletingActiveChat = workspaceChats.Contains(ActiveChat);
            // Saving is suppressed during the loop, and the outer value is kept so a call made
            // during a restore stays suppressed. The finally block restores the flag and saves
            // once, even if removal throws.
            var wasRestoring = _restoring;
            _restoring = true;
            try
            {
                foreach (var chat in workspaceChats)
                {
                    Chats.Remove(chat);
                    if (ReferenceEquals(_draftChat, chat))
                        _draftChat = null;
                    // Drops the session from the in-memory continue set and from the persisted
                    // continue and interrupted lists, so a later restart never tries to resume a
                    // deleted session.
                    _continueAfterRestart.Remove(chat.SessionId);
                    ClearPendingSession(chat.SessionId);
                    chat.DeletePersistedSession();
                }
                Workspaces.Remove(workspace);
                // Selects the workspace now at the removed one's index, clamped to the end, and
                // its first chat. If that workspace has no chat, a new draft is opened there. With
                // no workspaces left, nothing is selected.
                if (deletingActiveChat)
                {
                    ActiveChat = null;
                    if (Workspaces.Count > 0)
                    {
                        var next = Workspaces[Math.Min(index, Workspaces.Count - 1)];
                        var nextChat = Chats.FirstOrDefault(chat => PathsEqual(chat.WorkspacePath, next.Path));
                        if (nextChat != null)
                            ActiveChat = nextChat;
                        else
                            NewChatInWorkspace(next.Path);
                    }
                }
            }
            finally
            {
                _restoring = wasRestoring;
                SaveState();
            }
        }

        /// <summary>
        /// Subscribes the panel to the chat's events, then inserts it newest first. Equal
        /// timestamps go after existing ones: with timestamps [10, 8, 5], a new chat at 8 skips 10
        /// and 8 and lands at index 2.
        /// </summary>
        private ConversationViewModel AddChat(ConversationViewModel chat)
        {
            chat.StateChanged += () =>
            {
                UpdatePinnedSessions();
                RepositionWorkspaces();
                SaveState();
            };
            // A chat asking for a restart starts the coordinated restart flow for all sessions.
            chat.RestartRequested += RequestCoordinatedRestart;
            // Each finished turn is marked unread and saved, then gives a pending restart the
            // chance to proceed now that one fewer chat may be responding.
            chat.TurnCompleted += () =>
            {
                chat.MarkCompletionUnread();
                SaveState();
                TryRestartAtSafeBoundary();
            };
            // New activity can change the timestamp, so the chat and its workspace are re-sorted.
            chat.LastMessageChanged += () => RepositionChat(chat);
            chat.DeleteRequested += () => DeleteChat(chat);
            chat.ForkCreated += AddFork;
            chat.SetDeleteModeActive(_isDeleteModeActive);
            // Keep the list ordered newest first.
            int insertAt = 0;
            while (insertAt < Chats.Count && Chats[insertAt].SessionListTimestamp >= chat.SessionListTimestamp)
                insertAt++;
            Chats.Insert(insertAt, chat);
            return chat;
        }

        private void AddFork(ConversationViewModel fork)
        {
            AddChat(fork);
            ActiveChat = fork;
            SaveState();
        }

        /// <summary>
        /// Rebuilds PinnedSessions in the same order as Chats and refreshes HasPinnedSessions.
        /// </summary>
        private void UpdatePinnedSessions()
        {
            SyncSessions(PinnedSessions, Chats.Where(chat => chat.IsPinned));
            OnPropertyChanged(nameof(HasPinnedSessions));
        }

        // A live-filtered view instead of filtering twice and comparing collection contents.
        internal static ICollectionView CreateLiveFilteredView(
            ObservableCollection<ConversationViewModel> source, Predicate<object> filter, string liveProperty)
        {
            var view = new ListCollectionView(source) { Filter = filter };
            if (view is ICollectionViewLiveShaping { CanChangeLiveFiltering: true } live)
            {
                live.LiveFilteringProperties.Add(liveProperty);
                live.IsLiveFiltering = true;
            }
            return view;
        }

        /// <summary>
        /// Edits the target in place, so bound lists see individual changes instead of a reset.
        /// Absent items are removed back to front, so indices stay valid. Each desired item is then
        /// inserted or moved to its index. Example: target [A,B,C], desired [C,A]: B is removed to
        /// give [A,C], then C moves to 0, giving [C,A].
        /// </summary>
        internal static void SyncSessions(ObservableCollection<ConversationViewModel> target,
            IEnumerable<ConversationViewModel> sessions)
        {
            var desired = sessions.ToList();
            for (var i = target.Count - 1; i >= 0; i--)
            {
                if (!desired.Contains(target[i]))
                    target.RemoveAt(i);
            }
            for (var i = 0; i < desired.Count; i++)
            {
                var session = desired[i];
                var current = target.IndexOf(session);
                if (current < 0)
                    target.Insert(i, session);
                else if (current != i)
                    target.Move(current, i);
            }
        }

        /// <summary>
        /// The new index counts the other chats that are strictly newer, so a chat that just became
        /// newest goes to 0. It lands ahead of chats with an equal timestamp.
        /// </summary>
        private void RepositionChat(ConversationViewModel chat)
        {
            var currentIndex = Chats.IndexOf(chat);
            if (currentIndex < 0)
                return;
            var newIndex = Chats.Count(other => !ReferenceEquals(other, chat)
                && other.SessionListTimestamp > chat.SessionListTimestamp);
            if (newIndex != currentIndex)
                Chats.Move(currentIndex, newIndex);
            UpdatePinnedSessions();
            RepositionWorkspaces();
        }

        /// <summary>
        /// Orders workspaces by their newest chat. Empty workspaces rank at MinValue and sink to
        /// the end. The sort is stable, so ties keep their current order, and already-placed items
        /// are not moved.
        /// </summary>
        private void RepositionWorkspaces()
        {
            var ranked = Workspaces.OrderByDescending(LastActivity).ToList();
            for (var i = 0; i < ranked.Count; i++)
            {
                var current = Workspaces.IndexOf(ranked[i]);
                if (current != i)
                    Workspaces.Move(current, i);
            }
        }

        private DateTimeOffset LastActivity(WorkspaceViewModel workspace) => Chats
            .Where(chat => PathsEqual(chat.WorkspacePath, workspace.Path))
            .Select(chat => chat.SessionListTimestamp)
            .DefaultIfEmpty(DateTimeOffset.MinValue)
            .Max();

        /// <summary>
        /// Order matters: chats are added first, then the default workspace, the saved workspace
        /// list, and any workspace only implied by a chat's path. The saved collapsed list decides
        /// each workspace's expansion, and the selection is chosen only after the workspaces are in
        /// place.
        /// </summary>
        private void RestoreState()
        {
            _restoring = true;
            var state = PanelStateStore.Load();
            // Group sessions into workspace folders before selecting one.

            foreach (var conversation in state.Conversations)
                AddChat(new ConversationViewModel(conversation.Title, _context, conversation));
            var collapsed = state.CollapsedWorkspaces ?? new List<string>();
            AddWorkspaceIfMissing(ConversationViewModel.DefaultWorkspacePath,
                !collapsed.Any(path => PathsEqual(path, ConversationViewModel.DefaultWorkspacePath)));
            foreach (var path in state.Workspaces)
                AddWorkspaceIfMissing(path, !collapsed.Any(collapsedPath => PathsEqual(collapsedPath, path)));
            foreach (var chat in Chats)
                AddWorkspaceIfMissing(chat.WorkspacePath,
                    !collapsed.Any(path => PathsEqual(path, chat.WorkspacePath)));
            RepositionWorkspaces();

            // Prefer the session remembered from the previous run.
            ActiveChat = string.IsNullOrWhiteSpace(state.ActiveSessionId)
                ? null
                : Chats.FirstOrDefault(chat => chat.SessionId == state.ActiveSessionId);
            if (ActiveChat is null)
                NewChat();

            // The setter's save is still suppressed here, because _restoring is cleared only on
            // the next line.
            IsSessionsOpen = state.SessionsOpen;
            _restoring = false;
            // Ask about sessions interrupted in the previous process; sessions queued to continue are not prompted for.
            var recoveredInterruptions = (state.InterruptedSessionIds ?? new List<string>())
                .Except(state.ContinueSessionIds ?? new List<string>(), StringComparer.Ordinal)
                .ToList();
            _unresolvedInterrupted.UnionWith(recoveredInterruptions);
            // The first real save after restore. It keeps the persisted continue list, because no
            // list is passed, and records the unresolved interruptions.
            SaveState();
            if (recoveredInterruptions.Count > 0)
                _ = PromptForInterruptedSessionsAsync(recoveredInterruptions);

            // A single legacy ContinueSessionId is merged into the list. Duplicates are removed,
            // and ids with no matching chat are dropped.
            var continueIds = state.ContinueSessionIds ?? new List<string>();
            if (!string.IsNullOrWhiteSpace(state.ContinueSessionId))
                continueIds.Add(state.ContinueSessionId);
            var restartSessionIds = continueIds
                .Distinct(StringComparer.Ordinal)
                .Select(id => Chats.FirstOrDefault(chat => chat.SessionId == id))
                .Where(chat => chat != null)
                .ToList();
            if (restartSessionIds.Count > 0)
            {
                // The first resumed session becomes the selected one.
                ActiveChat = restartSessionIds[0];
                // Send after construction so state restoration never waits on a model request.
                foreach (var chat in restartSessionIds)
                    _ = ContinueAfterRestartAsync(chat);
            }
        }

        /// <summary>
        /// Yielding returns control before the model request starts. The finally block clears the
        /// session's pending entries even when continuing fails.
        /// </summary>
        private async Task ContinueAfterRestartAsync(ConversationViewModel chat)
        {
            await Task.Yield();
            try { await chat.ContinueAfterRestartAsync(); }
            finally { ClearPendingSession(chat.SessionId); }
        }

        // One answer covers all sessions interrupted by a single shutdown.
        private async Task PromptForInterruptedSessionsAsync(IReadOnlyCollection<string> ids)
        {
            await Task.Yield();
            var chats = Chats.Where(chat => ids.Contains(chat.SessionId)).ToList();
            if (chats.Count == 0)
                return;
            var names = string.Join("\n", chats.Select(chat =>
                "• " + (string.IsNullOrWhiteSpace(chat.Title) ? "Untitled chat" : chat.Title)));
            var answer = QuickDialog.Show(
                "Interrupted AI sessions",
                "The following AI sessions were interrupted before they completed:\n\n" + names +
                "\n\nContinue them now?",
                "Continue sessions",
                null,
                "Keep paused",
                true);
            if (answer == QuickDialog.DialogOption.Option1)
            {
                foreach (var chat in chats)
                {
                    ActiveChat = chat;
                    await chat.ContinueInterruptedAsync("Continue.");
                    ClearPendingSession(chat.SessionId);
                }
            }
            else
            {
                foreach (var chat in chats)
                    ClearPendingSession(chat.SessionId);
            }
        }

        // Drop a resolved session from the persisted continue and interrupted lists.
        private void ClearPendingSession(string sessionId)
        {
            _unresolvedInterrupted.Remove(sessionId);
            var state = PanelStateStore.Load();
            state.ContinueSessionId = string.Empty;
            state.ContinueSessionIds?.RemoveAll(id => id == sessionId);
            state.InterruptedSessionIds?.RemoveAll(id => id == sessionId);
            PanelStateStore.Save(state);
        }

        /// <summary>
        /// Both application exit and main-window closing trigger a checkpoint, so both can run at
        /// shutdown. The window hook is attached only if a main window exists when the panel is
        /// built.
        /// </summary>
        private void HookShutdown()
        {
            var app = WpfApplication.Current;
            if (_shutdownHooked || app is null)
                return;
            _shutdownHooked = true;
            app.Exit += (_, _) => CheckpointForShutdown();
            if (app.MainWindow != null)
                app.MainWindow.Closing += (_, _) => CheckpointForShutdown();
        }

        /// <summary>
        /// Each chat checkpoints its own progress before the panel state is saved.
        /// </summary>
        private void CheckpointForShutdown()
        {
            foreach (var chat in Chats)
                chat.Checkpoint();
            SaveState();
        }

        /// <summary>
        /// Without a context map or a registered editor host, the editor can restart without
        /// waiting for the panel.
        /// </summary>
        private void HookEditorRestart()
        {
            if (_context is not ITapDockContextMap map ||
                !map.TryGet<IEditorHost>(out var host) ||
                host is null)
                return;
            host.Restarting += OnEditorRestarting;
            host.RestartCancelled += (_, _) => CancelCoordinatedRestart();
        }

        /// <summary>
        /// BeginCoordinatedRestart either creates _restartReady or leaves the one from an earlier
        /// pending request, so Defer always receives a task that is completed when the save
        /// succeeds or the restart is cancelled.
        /// </summary>
        private void OnEditorRestarting(object sender, EditorRestartingEventArgs e)
        {
            _editorRestarting = true;
            BeginCoordinatedRestart(null);
            // Hold the restart until the panel state has been saved.
            e.Defer(_restartReady.Task);
        }

        private void RequestCoordinatedRestart(ConversationViewModel requester)
        {
            BeginCoordinatedRestart(requester);
        }

        /// <summary>
        /// The requester is recorded and queued on every call. Responding chats are prepared and
        /// queued only on the first call of a restart, because later calls return once
        /// _restartPending is set.
        /// </summary>
        private void BeginCoordinatedRestart(ConversationViewModel requester)
        {
            if (requester is not null)
            {
                _restartRequester = requester;
                requester.PrepareForRestart();
                _continueAfterRestart.Add(requester.SessionId);
            }
            if (_restartPending)
                return;
            _restartPending = true;
            _restartReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Every session still responding continues after the restart.
            foreach (var chat in Chats.Where(chat => chat.IsResponding))
            {
                chat.PrepareForRestart();
                _continueAfterRestart.Add(chat.SessionId);
            }
            TryRestartAtSafeBoundary();
        }

        /// <summary>
        /// Called from every TurnCompleted. It proceeds only when a restart is pending, no
        /// confirmation is already waiting, and no chat is still responding.
        /// </summary>
        private void TryRestartAtSafeBoundary()
        {
            if (!_restartPending || _restartScheduled || Chats.Any(chat => chat.IsResponding))
                return;
            _restartScheduled = true;
            _ = ConfirmRestartAsync();
        }

        /// <summary>
        /// If a chat started responding during the delay, this hands back to
        /// TryRestartAtSafeBoundary, and the next turn completion retries. A failed save cancels
        /// the restart. After signalling ready, it waits for the editor to announce the restart; if
        /// the same restart is still pending without that announcement, it is cancelled.
        /// </summary>
        private async Task ConfirmRestartAsync()
        {
            // Let completion handlers record the final answer before persisting.
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            _restartScheduled = false;
            if (!_restartPending || Chats.Any(chat => chat.IsResponding))
            {
                TryRestartAtSafeBoundary();
                return;
            }
            if (_restartRequester is not null)
                ActiveChat = _restartRequester;
            if (!SaveState(_continueAfterRestart))
            {
                CancelCoordinatedRestart();
                return;
            }
            var readyTask = _restartReady;
            readyTask.TrySetResult(true);
            await Task.Delay(RestartAnnouncementTimeout);
            if (_restartPending && ReferenceEquals(readyTask, _restartReady) && !_editorRestarting)
                CancelCoordinatedRestart();
        }

        /// <summary>
        /// Resolves any deferred editor restart with false, clears every restart flag and the
        /// requester, tells each chat, and persists an empty continue list.
        /// </summary>
        private void CancelCoordinatedRestart()
        {
            if (!_restartPending)
                return;
            _restartPending = false;
            _restartScheduled = false;
            _editorRestarting = false;
            _restartReady?.TrySetResult(false);
            _restartRequester = null;
            _continueAfterRestart.Clear();
            foreach (var chat in Chats)
                chat.CancelPendingRestart();
            SaveState(Array.Empty<string>());
        }

        // Passing null keeps the continue list that is already persisted.
        private bool SaveState(IEnumerable<string> continueSessionIds = null)
        {
            if (_restoring)
                return true;
            try
            {
                var existingState = PanelStateStore.Load();
                var state = new PanelState
                {
                    ActiveSessionId = ActiveChat != null && Chats.Contains(ActiveChat) && !ActiveChat.IsDraft
                        ? ActiveChat.SessionId
                        : string.Empty,
                    ContinueSessionId = string.Empty,
                    ContinueSessionIds = continueSessionIds != null ? continueSessionIds.Distinct(StringComparer.Ordinal).ToList() : (existingState.ContinueSessionIds ?? new List<string>()),
                    InterruptedSessionIds = _unresolvedInterrupted
                        .Concat(Chats.Where(chat => chat.IsResponding).Select(chat => chat.SessionId))
                        .Distinct(StringComparer.Ordinal)
                        .ToList(),
                    Conversations = Chats.Where(chat => !chat.IsDraft).Select(chat => chat.CaptureState(true)).ToList(),
                    Workspaces = Workspaces.Select(w => w.Path).ToList(),
                    CollapsedWorkspaces = Workspaces.Where(w => !w.IsExpanded).Select(w => w.Path).ToList(),
                    SessionsOpen = IsSessionsOpen
                };
                PanelStateStore.Save(state);
                return true;
            }
            catch
            {
                // Any persistence failure (disk, serialization, locking) cancels the restart in the caller.
                return false;
            }
        }

        /// <summary>
        /// Changing this persists state, so the panel reopens the sessions list as it was left.
        /// </summary>
        public bool IsSessionsOpen
        {
            get => _isSessionsOpen;
            set
            {
                if (_isSessionsOpen == value)
                    return;
                _isSessionsOpen = value;
                OnPropertyChanged(nameof(IsSessionsOpen));
                SaveState();
            }
        }

        /// <summary>
        /// Only notifies the view; this value is not persisted.
        /// </summary>
        public bool AutoScroll
        {
            get => _autoScroll;
            set
            {
                if (_autoScroll == value) return;
                _autoScroll = value;
                OnPropertyChanged(nameof(AutoScroll));
            }
        }
        private bool _autoScroll = true;
        private ConversationViewModel _activeChat;
        private ConversationViewModel _draftChat;
        private bool _isSessionsOpen;

        public ObservableCollection<ConversationViewModel> Chats { get; } =
            new ObservableCollection<ConversationViewModel>();

        public ObservableCollection<ConversationViewModel> PinnedSessions { get; } =
            new ObservableCollection<ConversationViewModel>();
        public ObservableCollection<ConversationViewModel> RecentSessions { get; } =
            new ObservableCollection<ConversationViewModel>();

        public ObservableCollection<WorkspaceViewModel> Workspaces { get; } =
            new ObservableCollection<WorkspaceViewModel>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// How long ConfirmRestartAsync waits, after signalling ready, for the editor host to
        /// announce the restart before it cancels.
        /// </summary>
        private static readonly TimeSpan RestartAnnouncementTimeout = TimeSpan.FromSeconds(30);
    }
}
