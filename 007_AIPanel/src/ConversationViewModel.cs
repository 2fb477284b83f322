/*
 * Drives one chat session of the AI panel. It sends the user's text and attachments to an
 * AgentSession, mirrors the agent's streamed events into Messages, and persists the session in two
 * layers: the wire history goes to the shared session store, and a display overlay goes out
 * through CaptureState. The agent loop runs on a worker thread, so its events and its prompt cards
 * are marshalled onto the WPF dispatcher; IsResponding, _turnCts and _reply describe the turn in
 * flight. EnsureSession creates the AgentSession lazily, from the stored state under SessionId
 * when there is one. A restored session builds its transcript only on the first EnsureHydrated.
 * Edit and Fork cut the wire so that it matches the shortened transcript.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Keysight.OpenTap.Wpf;
using OpenTap.Ai.Sessions;

namespace AIPanel
{
    /// <summary>
    /// One chat session of the panel. It owns the <see cref="AgentSession"/> (whose context carries the
    /// panel's <see cref="EditorToolHost"/>), turns its events into the transcript, and runs the guides
    /// as prompt cards in the chat column.
    /// </summary>
    public class ConversationViewModel : INotifyPropertyChanged, IGuideHost
    {
        /// <summary>
        /// Sent as the user's message when a turn goes on without new input: after a restart, after
        /// a truncated reply and after signing in again.
        /// </summary>
        private const string ContinueText = "Continue.";

        /// <summary>Where a session without a chosen workspace works.</summary>
        public static readonly string DefaultWorkspacePath = Environment.CurrentDirectory;

        private static readonly OpenTap.TraceSource Log = OpenTap.Log.CreateSource("AI Panel");
        /// <summary>
        /// Created on first use and shared by every conversation in the process, so all sessions
        /// read and write one store.
        /// </summary>
        private static readonly Lazy<ISessionStore> Store = new Lazy<ISessionStore>(FileSessionStore.CreateDefault);
        /// <summary>
        /// The folder handed to attachments when they are recorded in the transcript; it sits
        /// beside the panel's saved state.
        /// </summary>
        private static readonly string PreviewDirectory = Path.Combine(PanelStateStore.Directory, "Previews");

        private readonly ITapDockContext _context;
        private readonly EditorToolHost _toolHost;
        /// <summary>
        /// The saved state this view model was built from, or null for a new session. Its overlay
        /// and model key serve until the session is hydrated or a model is chosen.
        /// </summary>
        private readonly ConversationState _restored;
        /// <summary>
        /// Lets only one prompt card be on screen at a time.
        /// </summary>
        private readonly SemaphoreSlim _promptGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created by EnsureSession and set back to null by DeletePersistedSession.
        /// </summary>
        private AgentSession _session;
        private bool _hydrated;
        /// <summary>
        /// Set by PrepareForRestart; CancelPendingRestart uses it to resume a turn that paused for
        /// a restart that did not happen.
        /// </summary>
        private bool _restartPending;
        /// <summary>
        /// Non-null only while RunTurnAsync runs a turn. Cancel and DeletePersistedSession cancel
        /// the turn through it.
        /// </summary>
        private CancellationTokenSource _turnCts;
        /// <summary>
        /// Non-null while RunGuideAsync runs a guide; IsCancellable reads it.
        /// </summary>
        private CancellationTokenSource _guideCts;
        /// <summary>
        /// Completed by the card's buttons; it is non-null only while PromptAsync shows a card.
        /// </summary>
        private TaskCompletionSource<IReadOnlyList<string>> _promptAnswer;
        /// <summary>
        /// The agent message of the latest turn, which OnAgentEvent writes into. It stays set after
        /// the turn ends.
        /// </summary>
        private ChatMessage _reply;
        /// <summary>
        /// Token totals of the current turn, replaced at the start of each turn.
        /// </summary>
        private TokenUsageAccumulator _usage = new TokenUsageAccumulator();
        /// <summary>
        /// The answer chosen on the last tool approval card, handed to the next card.
        /// </summary>
        private string _lastApprovalAnswer;
        private string _title;
        private string _inputText = string.Empty;
        private bool _isPinned;
        private bool _isActive;
        private bool _isDraft;
        private bool _isResponding;
        private bool _hasUnreadCompletion;
        private bool _isDeleteModeActive;
        private ModelInfo _selectedModel;
        private double _contextFraction;
        private object _focusRequest;

        /// <summary>
        /// The given title wins over the saved one, but the saved workspace wins over the given
        /// path. A blank path falls back to DefaultWorkspacePath.
        /// </summary>
        public ConversationViewModel(string title, ITapDockContext context, ConversationState state, string workspacePath = null)
        {
            _context = context;
            _restored = state;
            _title = title ?? state?.Title ?? "New Session";
            SessionId = state?.SessionId ?? FileSessionStore.NewId();
            WorkspacePath = state?.WorkspacePath ?? (string.IsNullOrWhiteSpace(workspacePath) ? DefaultWorkspacePath : workspacePath);
            _isPinned = state?.IsPinned ?? false;
            _hasUnreadCompletion = state?.HasUnreadCompletion ?? false;
            SessionListTimestamp = state?.LastActivity ?? DateTimeOffset.Now;
            // A restored session reads its transcript only when it is first shown.
            _hydrated = state == null;
            // Without a dock context there is no tool host, and EnsureSession then adds no editor
            // items to the session.
            if (context != null)
                _toolHost = new EditorToolHost(context, EditorToolOrigin.Panel, AskUserAsync, SetChatTitle);

            SendCommand = new RelayCommand(() => _ = SendAsync());
            CancelCommand = new RelayCommand(Cancel);
            RemoveAttachmentCommand = new RelayCommand<Attachment>(attachment => PendingAttachments.Remove(attachment));
            DropFilesCommand = new RelayCommand<string[]>(AddFiles);
            SubmitAnswersCommand = new RelayCommand(SubmitAnswers);
            // A button on the card answers every pending question with its own label: two
            // questions and "Deny" give ["Deny", "Deny"].
            PromptActionCommand = new RelayCommand<string>(label => _promptAnswer?.TrySetResult(PendingQuestions.Select(_ => label).ToList()));
            TogglePinCommand = new RelayCommand(() => IsPinned = !IsPinned);
            DeleteCommand = new RelayCommand(() => DeleteRequested?.Invoke());
            EditCommand = new RelayCommand<ChatMessage>(Edit);
            ForkCommand = new RelayCommand<ChatMessage>(Fork);
            AddProviderCommand = new RelayCommand(() => _ = RunSetupAsync(true));
            AddMcpServerCommand = new RelayCommand<string>(kind => _ = AddMcpServerAsync(kind));
            PasteImageHandler = PasteFromClipboard;
            // Fills Models and SelectedModel from the settings, restoring the saved model key when
            // that model is still offered.
            RefreshModels();
        }

        // ------------------------------------------------------------------ events

        /// <summary>The first message was sent, so a draft becomes a session worth keeping.</summary>
        public event Action ConversationStarted;
        /// <summary>Title, pin or model changed.</summary>
        public event Action StateChanged;
        public event Action<ConversationViewModel> RestartRequested;
        public event Action TurnCompleted;
        public event Action LastMessageChanged;
        public event Action DeleteRequested;
        public event Action<ConversationViewModel> ForkCreated;
        public event PropertyChangedEventHandler PropertyChanged;

        // ------------------------------------------------------------ properties

        public string SessionId { get; }
        public string WorkspacePath { get; }
        public ObservableCollection<ChatMessage> Messages { get; } = new ObservableCollection<ChatMessage>();
        public ObservableCollection<Attachment> PendingAttachments { get; } = new ObservableCollection<Attachment>();
        /// <summary>The questions of the prompt card on screen, empty when the agent asks nothing.</summary>
        public ObservableCollection<UserQuestionViewModel> PendingQuestions { get; } = new ObservableCollection<UserQuestionViewModel>();
        /// <summary>
        /// This is computed, so PromptAsync raises it by hand whenever PendingQuestions changes.
        /// </summary>
        public bool HasPendingQuestions => PendingQuestions.Count > 0;
        /// <summary>
        /// RefreshModels replaces the whole list, and the previous list stays when listing fails.
        /// </summary>
        public IReadOnlyList<ModelInfo> Models { get; private set; } = Array.Empty<ModelInfo>();
        /// <summary>
        /// The time of the last added message, or the saved last activity; LastActivityText shows
        /// its age.
        /// </summary>
        public DateTimeOffset SessionListTimestamp { get; private set; }

        public string Title
        {
            get => _title;
            private set => Set(ref _title, value);
        }

        public string InputText
        {
            get => _inputText;
            // Null is stored as empty, so SendAsync can trim the text without a null check.
            set => Set(ref _inputText, value ?? string.Empty);
        }

        public bool IsPinned
        {
            get => _isPinned;
            // Set returns false for an unchanged value, so only a real change updates the sidebar
            // and raises StateChanged.
            set { if (Set(ref _isPinned, value)) { OnPropertyChanged(nameof(ShowInCollapsedSidebar)); StateChanged?.Invoke(); } }
        }

        public bool IsActive
        {
            get => _isActive;
            set { if (Set(ref _isActive, value)) OnPropertyChanged(nameof(ShowInCollapsedSidebar)); }
        }

        public bool IsDraft
        {
            get => _isDraft;
            set => Set(ref _isDraft, value);
        }

        public bool IsResponding
        {
            get => _isResponding;
            // Changing this also changes IsCancellable and ShowInCollapsedSidebar, which are
            // computed from it.
            private set { if (Set(ref _isResponding, value)) { OnPropertyChanged(nameof(IsCancellable)); OnPropertyChanged(nameof(ShowInCollapsedSidebar)); } }
        }

        /// <summary>A turn or a guide is running, which the cancel button stops.</summary>
        public bool IsCancellable => IsResponding || _guideCts != null;

        public bool HasUnreadCompletion
        {
            get => _hasUnreadCompletion;
            private set { if (Set(ref _hasUnreadCompletion, value)) OnPropertyChanged(nameof(ShowInCollapsedSidebar)); }
        }

        /// <summary>The narrow sidebar lists only the sessions that want attention.</summary>
        public bool ShowInCollapsedSidebar => IsPinned || IsActive || IsResponding || HasUnreadCompletion;

        /// <summary>While Shift is held the session list offers delete buttons.</summary>
        public bool IsDeleteModeActive => _isDeleteModeActive;

        public string LastActivityText
        {
            get
            {
                // Values are truncated to whole units: 59 seconds gives "now", 90 minutes gives
                // "1h" and 47 hours gives "1d". A timestamp in the future also gives "now".
                var age = DateTimeOffset.Now - SessionListTimestamp;
                if (age.TotalMinutes < 1) return "now";
                if (age.TotalHours < 1) return (int)age.TotalMinutes + "m";
                if (age.TotalDays < 1) return (int)age.TotalHours + "h";
                return (int)age.TotalDays + "d";
            }
        }

        public ModelInfo SelectedModel
        {
            get => _selectedModel;
            set
            {
                // The same model does nothing. A null value is stored, but it is neither passed to
                // the session nor reported through StateChanged.
                if (!Set(ref _selectedModel, value) || value == null)
                    return;
                // A live session uses the new model from its next request on. Without a session,
                // EnsureSession reads SelectedModel when it creates one.
                if (_session != null)
                    _session.Model = value;
                StateChanged?.Invoke();
            }
        }

        /// <summary>How full the model's context window was at the last request.</summary>
        public double ContextFraction
        {
            get => _contextFraction;
            // ContextNote is derived from the fraction, so it is re-raised with it.
            private set { if (Set(ref _contextFraction, value)) OnPropertyChanged(nameof(ContextNote)); }
        }

        public string ContextNote => ContextUsagePolicy.Note(ContextFraction);

        /// <summary>Token counts of the whole conversation; replies saved before running totals count as partial.</summary>
        public TokenUsageTotals UsageTotals => Messages
            .Select(message => message.UsageTotals ?? (message.InputTokens > 0 || message.OutputTokens > 0
                ? TokenUsageTotals.FromLegacy(message.InputTokens, message.OutputTokens, message.CachedInputTokens)
                : null))
            .Where(totals => totals != null)
            .Aggregate(new TokenUsageTotals(), (sum, totals) => sum.Add(totals));

        /// <summary>A new value moves the keyboard focus to the input box.</summary>
        public object FocusRequest
        {
            get => _focusRequest;
            private set => Set(ref _focusRequest, value);
        }

        /// <summary>
        /// Returns true when the clipboard held files or an image, even if some files then failed
        /// to attach, and false when it held neither.
        /// </summary>
        public Func<bool> PasteImageHandler { get; }

        public RelayCommand SendCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand<Attachment> RemoveAttachmentCommand { get; }
        public RelayCommand<string[]> DropFilesCommand { get; }
        public RelayCommand SubmitAnswersCommand { get; }
        public RelayCommand<string> PromptActionCommand { get; }
        public RelayCommand TogglePinCommand { get; }
        public RelayCommand DeleteCommand { get; }
        public RelayCommand<ChatMessage> EditCommand { get; }
        public RelayCommand<ChatMessage> ForkCommand { get; }
        public RelayCommand AddProviderCommand { get; }
        public RelayCommand<string> AddMcpServerCommand { get; }

        // ----------------------------------------------------- panel's requests

        public void EnsureHydrated()
        {
            // Runs once. The flag is set before loading, so a failed load is not retried.
            // _restored is non-null past this point, because only a restored state leaves the flag
            // false.
            if (_hydrated)
                return;
            _hydrated = true;
            // Without a saved session the wire is null, and SessionTranscript.Build receives null
            // along with the saved overlay.
            var wire = Store.Value.Load(SessionId)?.Messages;
            foreach (var state in SessionTranscript.Build(wire, _restored.Overlay))
                Messages.Add(ToMessage(state));
            OnPropertyChanged(nameof(UsageTotals));
        }

        public void MarkVisited() => HasUnreadCompletion = false;

        public void MarkCompletionUnread()
        {
            // The session on screen is being read, so only a session in the background is marked
            // unread.
            if (!IsActive)
                HasUnreadCompletion = true;
        }

        /// <summary>
        /// A new object always differs from the last one, so Set raises the change even for
        /// repeated requests.
        /// </summary>
        public void RequestInputFocus() => FocusRequest = new object();

        /// <summary>
        /// Nothing stored changes; the notification only makes bindings work out the age against
        /// the current time again.
        /// </summary>
        public void RefreshRelativeTimes() => OnPropertyChanged(nameof(LastActivityText));

        public void SetDeleteModeActive(bool active)
        {
            // This bypasses Set, so the notification is raised even when the value is the same.
            _isDeleteModeActive = active;
            OnPropertyChanged(nameof(IsDeleteModeActive));
        }

        /// <summary>Reads the configured models again, keeping the chosen one while it is still offered.</summary>
        public void RefreshModels()
        {
            // The key to restore is the current model's, or the saved key before any choice has
            // been made; it is null when there is neither.
            var key = _selectedModel != null ? AiSettings.ModelKey(_selectedModel) : _restored?.ModelKey;
            var settings = ComponentSettings<AiSettings>.Current;
            try
            {
                // Lists every model of every configured provider. A failure keeps the previous
                // list and is logged only at debug level.
                Models = ComponentSettings<ModelProviders>.Current
                    .SelectMany(provider => provider.AvailableModels.Select(model => new ModelInfo(provider, model)))
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Debug("Could not list the models: {0}", ex.Message);
            }
            // Keys are compared without regard to case. With no match the settings' default model
            // is taken, and it is not looked up in Models.
            _selectedModel = Models.FirstOrDefault(model => string.Equals(AiSettings.ModelKey(model), key, StringComparison.OrdinalIgnoreCase))
                             ?? settings.Model;
            // The backing field is set directly, so StateChanged is not raised; the two
            // notifications below update the bindings.
            if (_session != null && _selectedModel != null)
                _session.Model = _selectedModel;
            OnPropertyChanged(nameof(Models));
            OnPropertyChanged(nameof(SelectedModel));
        }

        public ConversationState CaptureState(bool saveSession)
        {
            // With saveSession the wire is stored first, so the state returned here and the stored
            // session agree. An unhydrated session never built its transcript, so its saved
            // overlay is passed on unchanged.
            if (saveSession)
                SaveSession();
            return new ConversationState
            {
                SessionId = SessionId,
                Title = Title,
                WorkspacePath = WorkspacePath,
                ModelKey = _selectedModel != null ? AiSettings.ModelKey(_selectedModel) : _restored?.ModelKey,
                IsPinned = IsPinned,
                HasUnreadCompletion = HasUnreadCompletion,
                LastActivity = SessionListTimestamp,
                Overlay = _hydrated ? CaptureOverlay(Messages) : _restored?.Overlay ?? new List<MessageOverlayState>(),
            };
        }

        /// <summary>Saves the wire, so a shutdown loses nothing the model has seen.</summary>
        public void Checkpoint() => SaveSession();

        public void DeletePersistedSession()
        {
            // The session is cancelled and disposed before the store entry is deleted. The turn's
            // final SaveSession then finds no session and writes nothing, so the deleted entry is
            // not written back.
            _turnCts?.Cancel();
            _session?.Dispose();
            _session = null;
            Store.Value.Delete(SessionId);
        }

        /// <summary>The editor restarts: a running turn stops after its current tool calls and is resumed afterwards.</summary>
        public void PrepareForRestart()
        {
            _restartPending = true;
            // Only a running turn has an iteration to suspend; an idle session just records that a
            // restart is pending.
            if (IsResponding && _session?.CurrentIteration is { } iteration)
                iteration.SuspendAfterTools = true;
        }

        public void CancelPendingRestart()
        {
            if (!_restartPending)
                return;
            _restartPending = false;
            // A turn paused for the restart goes on now instead.
            if (!IsResponding && _session?.IsTurnSuspended == true)
                _ = ContinueAsync(ContinueText);
        }

        public Task ContinueAfterRestartAsync()
        {
            _restartPending = false;
            // Hydrating first puts the transcript on screen before the resumed turn adds its
            // reply.
            EnsureHydrated();
            return ContinueAsync(ContinueText);
        }

        public Task ContinueInterruptedAsync(string text)
        {
            EnsureHydrated();
            return ContinueAsync(text);
        }

        // ------------------------------------------------------------------ turns

        private async Task SendAsync()
        {
            string text = InputText.Trim();
            // The send is ignored while a turn runs, or when there is neither text nor an
            // attachment; attachments alone make a valid message.
            if (IsResponding || (text.Length == 0 && PendingAttachments.Count == 0))
                return;
            // Without a usable model the setup guide comes first; the typed text waits in the box.
            if (SelectedModel == null && !await RunSetupAsync(false))
                return;

            // Copied before the list is cleared. The box and the list are emptied only after setup
            // has succeeded, so a cancelled setup leaves them as they were.
            var attachments = PendingAttachments.ToList();
            InputText = string.Empty;
            PendingAttachments.Clear();
            var user = new ChatMessage(ChatRole.User, text);
            foreach (var attachment in attachments)
                user.AddAttachment(attachment.CreateTranscriptRecord(PreviewDirectory));
            AddMessage(user);
            ConversationStarted?.Invoke();

            // The model sees the editor's state and the attached files ahead of what the user typed.
            string prompt = string.Join("\n\n", new[] { new EditorContext(_context).Build() }
                .Concat(attachments.Select(attachment => attachment.BuildWrapped()))
                .Append(text)
                .Where(part => !string.IsNullOrEmpty(part)));
            // The joined prompt becomes one text block, with empty parts such as blank typed text
            // left out. Image attachments then follow it as image blocks.
            var content = new List<ContentBlock> { new ContentBlock.Text(prompt) };
            content.AddRange(attachments.Where(attachment => attachment.IsImage)
                .Select(image => new ContentBlock.Image(image.MediaType, image.Base64Data)));
            await RunTurnAsync((session, ct) => session.PromptAsync(Message.User(content), ct));
        }

        /// <summary>Resumes a paused turn, or asks the agent to go on with <paramref name="text"/>.</summary>
        private Task ContinueAsync(string text)
        {
            // Nothing happens while a turn runs, so a second resume cannot start a parallel turn.
            if (IsResponding)
                return Task.CompletedTask;
            // A turn paused for a restart is saved as paused, so the session is read before deciding.
            if (SelectedModel != null && EnsureSession().IsTurnSuspended)
                return RunTurnAsync((session, ct) => session.PromptAsync(Array.Empty<Message>(), ct));
            // The turn is not suspended, or there is no model: the text is shown and sent as a new
            // user prompt. Without a model, EnsureSession then throws inside RunTurnAsync, and the
            // error appears as a system message.
            AddMessage(new ChatMessage(ChatRole.User, text));
            return RunTurnAsync((session, ct) => session.PromptAsync(text, ct));
        }

        /// <summary>
        /// Runs one turn of the caller's prompt against the session, with a fresh reply message,
        /// usage accumulator and cancellation source. Once the session has started, it is saved and
        /// TurnCompleted is raised whatever the outcome.
        /// </summary>
        private async Task RunTurnAsync(Func<AgentSession, CancellationToken, Task<IterationContext>> prompt)
        {
            AgentSession session;
            try
            {
                session = EnsureSession();
            }
            catch (Exception ex)
            {
                // A failed session start appears as a system message; no reply is added and
                // nothing is saved.
                AddMessage(new ChatMessage(ChatRole.System, "The session could not start: " + ex.Message));
                return;
            }

            // Set before the loop starts, so this turn's events land in this reply.
            var reply = _reply = new ChatMessage(ChatRole.Agent) { WorkingDirectory = session.WorkingDirectory };
            AddMessage(reply);
            _usage = new TokenUsageAccumulator();
            var cts = _turnCts = new CancellationTokenSource();
            IsResponding = true;
            var watch = Stopwatch.StartNew();
            try
            {
                // The loop runs off the UI thread; its events come back through the dispatcher.
                IterationContext result = await Task.Run(() => prompt(session, cts.Token));
                // Events queued before the turn ended are applied before the stats.
                await InvokeOnUiAsync(() => { });
                // A null result leaves the reply without stats.
                if (result != null)
                {
                    reply.SetTurnStats(watch.Elapsed, result.InputTokens, result.OutputTokens, result.CacheReadTokens);
                    // A truncated result gets an action that resumes with ContinueText. A turn the
                    // user cancelled gets no such action.
                    if (result.Truncated && !cts.IsCancellationRequested)
                        reply.AddTruncation(() => _ = ContinueAsync(ContinueText));
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Cancellation from this turn's own source ends quietly. Every other exception,
                // including a cancellation from elsewhere, is logged and shown on the reply.
                Log.Debug(ex);
                bool signIn = AiProviderCatalog.NeedsSignIn(ex);
                reply.SetError(signIn ? "Sign-in required" : "The request failed", ex.Message, ex.ToString());
                // When sign-in is needed and the provider supports it, the reply offers a command
                // that signs in again and then continues.
                if (signIn && session.Model.Provider is ISignInModelProvider)
                    reply.SignInAgainCommand = new RelayCommand(() => _ = SignInAgainAsync(session.Model.Provider));
            }
            finally
            {
                // Cleared before IsResponding drops, so a turn started from a TurnCompleted
                // handler gets its own source.
                _turnCts = null;
                cts.Dispose();
                IsResponding = false;
                OnPropertyChanged(nameof(UsageTotals));
                SaveSession();
                TurnCompleted?.Invoke();
            }
        }

        /// <summary>
        /// The session is built once per view model: from the stored state when SessionId has one,
        /// otherwise as a new session in the workspace.
        /// </summary>
        private AgentSession EnsureSession()
        {
            if (_session != null)
                return _session;
            // Edit checks SelectedModel before calling this; in RunTurnAsync the throw becomes a
            // system message.
            var model = SelectedModel ?? throw new InvalidOperationException("No AI model is selected.");
            var state = Store.Value.Load(SessionId);
            var systemPrompt = ComponentSettings<AiSettings>.Current.DefaultSystemPrompt;
            var session = state != null
                ? AgentSession.FromState(state, model, systemPrompt)
                : new AgentSession(model, new SessionContext(WorkspacePath), systemPrompt, SessionId);
            if (_toolHost != null)
            {
                // The same items the editor's MCP server gives its sessions, so the panel's tools are offered.
                var items = session.SessionContext.Items;
                items[EditorToolHost.Key] = new EditorHostContainer { Host = _toolHost };
                items["OpenTap.Tools"] = _toolHost._toolsContext;
                if (_toolHost.Editor is { } editor)
                    items["Keysight.OpenTap.Wpf.EditorHost"] = editor;
            }
            // Tool approvals are asked on a prompt card, through ApproveToolAsync.
            session.ApproveToolAsync = ApproveToolAsync;
            // Events are posted to the UI thread without waiting, so the loop does not block on
            // the UI.
            session.OnEvent += agentEvent =>
            {
                // The request is read on the loop's thread, while it is still the current one.
                object request = session.CurrentIteration;
                OnUi(() => OnAgentEvent(agentEvent, request));
            };
            return _session = session;
        }

        private void OnAgentEvent(AgentEvent agentEvent, object request)
        {
            // Events arriving before any turn has created a reply are dropped.
            var reply = _reply;
            if (reply == null)
                return;
            switch (agentEvent)
            {
                case AgentEvent.AssistantText text:
                    reply.AppendText(text.Text);
                    break;
                // With the setting off, reasoning is not appended at all, so turning the setting
                // on later shows none of the reasoning from those turns.
                case AgentEvent.AssistantReasoning reasoning when ComponentSettings<AiPanelSettings>.Current.ShowReasoning:
                    reply.AppendReasoning(reasoning.Text);
                    break;
                // Tool events find their call by Id and create it on the first event of any kind.
                case AgentEvent.ToolCallBegin begin:
                    ToolCall(reply, begin.Id, begin.Name);
                    break;
                case AgentEvent.ToolCallEnd end:
                    ToolCall(reply, end.Id, end.Name).AppendArgsDelta(end.ArgumentsJson);
                    break;
                case AgentEvent.ToolOutputDelta delta:
                    // Deltas accumulate; the final ToolOutput replaces them with its text blocks
                    // joined by new lines.
                    ToolCall(reply, delta.Id, delta.Name).Output += delta.Text;
                    break;
                case AgentEvent.ToolOutput output:
                    var call = ToolCall(reply, output.Id, output.Name);
                    call.Output = string.Join(Environment.NewLine, output.Content.OfType<ContentBlock.Text>().Select(block => block.Value));
                    call.Status = output.IsError ? ToolCallStatus.Failed : ToolCallStatus.Success;
                    reply.AddQuestionAnswers(output.Id, output.Name, call.Output, output.IsError);
                    break;
                case AgentEvent.TokenUsage usage:
                    // The iteration captured when the event fired is passed, or the reply when
                    // there was none.
                    _usage.Update(request ?? reply, usage.InputTokens, usage.OutputTokens, usage.CacheReadTokens);
                    reply.SetUsageTotals(_usage.Total);
                    int window = _session?.Model?.ContextWindow ?? 0;
                    // For example, 30,000 input, 10,000 cache-read, 0 cache-creation and 2,000
                    // output tokens in a 200,000-token window give 0.21. A window of 0 leaves the
                    // fraction unchanged.
                    if (window > 0)
                        ContextFraction = (double)(usage.InputTokens + usage.CacheReadTokens + usage.CacheCreationTokens + usage.OutputTokens) / window;
                    OnPropertyChanged(nameof(UsageTotals));
                    break;
            }
        }

        private ToolCallViewModel ToolCall(ChatMessage reply, string id, string name)
        {
            var call = reply.ToolCalls.FirstOrDefault(candidate => candidate.Id == id);
            if (call == null)
            {
                // A new call gets the workspace as its working directory.
                call = new ToolCallViewModel(id, name) { WorkingDirectory = WorkspacePath };
                reply.AddToolCall(call);
            }
            return call;
        }

        private void Cancel()
        {
            // Stops a turn and a guide alike; either source may be null.
            _turnCts?.Cancel();
            _guideCts?.Cancel();
        }

        private void AddMessage(ChatMessage message)
        {
            Messages.Add(message);
            // Any added message, system notes included, counts as activity in the session list.
            SessionListTimestamp = DateTimeOffset.Now;
            OnPropertyChanged(nameof(LastActivityText));
            LastMessageChanged?.Invoke();
        }

        private void SaveSession()
        {
            // Without a session there is no wire to save. A failed save is logged as a warning and
            // not thrown.
            if (_session == null)
                return;
            try
            {
                Store.Value.Save(_session.GetSessionState(Title));
            }
            catch (Exception ex)
            {
                Log.Warning("Could not save the AI session '{0}': {1}", Title, ex.Message);
            }
        }

        /// <summary>Takes the conversation back to before a user message and puts its text in the box again.</summary>
        private void Edit(ChatMessage message)
        {
            // Only applies to a user message in the transcript, while idle and with a model
            // chosen.
            int index = Messages.IndexOf(message);
            if (IsResponding || index < 0 || message.Role != ChatRole.User || SelectedModel == null)
                return;
            var session = EnsureSession();
            // Finds the wire index that matches the message; a negative result abandons the edit
            // with nothing changed.
            int cut = SessionTranscript.FindWireCutIndex(session.Messages, Messages, index);
            if (cut < 0)
                return;
            // The wire is cut first and then the transcript from the edited message on. For [U0,
            // A1, U2, A3], editing U2 leaves [U0, A1].
            session.LoadHistory(session.Messages.Take(cut).ToList());
            while (Messages.Count > index)
                Messages.RemoveAt(Messages.Count - 1);
            InputText = message.Text;
            SaveSession();
            StateChanged?.Invoke();
        }

        /// <summary>A new session holding this conversation up to the end of the turn of <paramref name="message"/>.</summary>
        private void Fork(ChatMessage message)
        {
            int index = Messages.IndexOf(message);
            if (IsResponding || index < 0)
                return;
            // Saving first makes the stored wire include everything on screen before it is copied.
            SaveSession();
            var state = Store.Value.Load(SessionId);
            if (state == null)
                return;
            // The index of the first user message after the clicked one: for [U0, A1, A2, U3] and
            // index 0 it is 3. In the last turn it equals Messages.Count.
            int next = Messages.Skip(index + 1).TakeWhile(candidate => candidate.Role != ChatRole.User).Count() + index + 1;
            // With no later user message the cut is -1. A negative cut keeps the whole wire.
            int cut = next < Messages.Count ? SessionTranscript.FindWireCutIndex(state.Messages, Messages, next) : -1;
            string id = FileSessionStore.NewId();
            // The copy gets a new id and creation time, is not left suspended, and has no
            // compaction.
            Store.Value.Save(state with
            {
                Id = id,
                Created = DateTimeOffset.UtcNow,
                Messages = state.Messages.Take(cut < 0 ? state.Messages.Count : cut).ToList(),
                IsTurnSuspended = false,
                Compaction = null,
            });
            // The fork's overlay covers the same messages as its copied wire. It is built from a
            // state, so it hydrates when first shown.
            var fork = new ConversationViewModel(Title + " (fork)", _context, new ConversationState
            {
                SessionId = id,
                WorkspacePath = WorkspacePath,
                ModelKey = _selectedModel != null ? AiSettings.ModelKey(_selectedModel) : null,
                LastActivity = DateTimeOffset.Now,
                Overlay = CaptureOverlay(Messages.Take(next)),
            });
            ForkCreated?.Invoke(fork);
        }

        // ------------------------------------------------------------ attachments

        private void AddFiles(string[] paths)
        {
            // A null array adds nothing. Each file that fails to load becomes a system message,
            // and the remaining files are still tried.
            foreach (var path in paths ?? Array.Empty<string>())
            {
                if (Attachment.TryLoad(path, out var attachment, out var error))
                    PendingAttachments.Add(attachment);
                else
                    AddMessage(new ChatMessage(ChatRole.System, "Could not attach " + Path.GetFileName(path) + ": " + error));
            }
        }

        private bool PasteFromClipboard()
        {
            // Files on the clipboard win over an image.
            if (Clipboard.ContainsFileDropList())
            {
                AddFiles(Clipboard.GetFileDropList().Cast<string>().ToArray());
                return true;
            }
            if (!Clipboard.ContainsImage())
                return false;
            // A clipboard image is encoded as PNG in memory and attached under a fixed name.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Clipboard.GetImage()));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            PendingAttachments.Add(Attachment.FromImageBytes(stream.ToArray(), "image/png", "pasted-image.png"));
            return true;
        }

        // ----------------------------------------------------------------- guides

        public async Task<IReadOnlyList<string>> PromptAsync(IReadOnlyList<UserQuestionViewModel> prompts, CancellationToken cancellationToken)
        {
            // One card at a time: a second question waits until the first is answered.
            await _promptGate.WaitAsync(cancellationToken);
            try
            {
                // RunContinuationsAsynchronously keeps the waiting guide from running inline on
                // the UI thread that completes the answer.
                var answer = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Cancelling the token cancels the answer, so the caller gets a cancellation and
                // the card is still cleared below.
                using var registration = cancellationToken.Register(() => answer.TrySetCanceled(cancellationToken));
                // The gate is already held, so _promptAnswer and PendingQuestions belong to this
                // call alone.
                await InvokeOnUiAsync(() =>
                {
                    _promptAnswer = answer;
                    foreach (var prompt in prompts)
                        PendingQuestions.Add(prompt);
                    OnPropertyChanged(nameof(HasPendingQuestions));
                });
                try
                {
                    return await answer.Task;
                }
                finally
                {
                    // The card is cleared whether it was answered or cancelled, and the focus goes
                    // back to the input box.
                    await InvokeOnUiAsync(() =>
                    {
                        _promptAnswer = null;
                        PendingQuestions.Clear();
                        OnPropertyChanged(nameof(HasPendingQuestions));
                        RequestInputFocus();
                    });
                }
            }
            finally
            {
                // Released only after the card is cleared, so the next waiting card starts with an
                // empty list.
                _promptGate.Release();
            }
        }

        public Task InvokeOnUiAsync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Without a WPF application, or when already on its thread, the action runs at once.
            // Otherwise it is queued, and the task completes once it has run.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }

        private static void OnUi(Action action)
        {
            // Unlike InvokeOnUiAsync, this posts the action and returns without waiting.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        /// <summary>A question's answer is its selected choices when it has any, else what was typed or picked.</summary>
        private void SubmitAnswers() => _promptAnswer?.TrySetResult(PendingQuestions
            .Select(question => question.HasChoices ? string.Join("\n", question.Choices.Select(choice => choice.Answer)) : question.Answer)
            .ToList());

        private async Task<ToolApproval> ApproveToolAsync(ResolvedTool tool, ToolPermissionRequest permission, ToolCallContext context, CancellationToken ct)
        {
            // Each approval runs a guide on the prompt cards with the loop's token, starting from
            // the last remembered answer.
            var guide = new ToolApprovalGuide(tool, permission, context, _lastApprovalAnswer);
            guide.Bind(this, ct);
            var approval = await guide.RunAsync();
            // A guide that ended without a selection keeps the answer remembered before.
            _lastApprovalAnswer = guide.SelectedAnswer ?? _lastApprovalAnswer;
            return approval;
        }

        private Task<IReadOnlyList<string>> AskUserAsync(IReadOnlyList<AskUserQuestion> questions, CancellationToken ct)
        {
            // The tool host's question callback shows the agent's questions as one prompt card.
            var guide = new AskUserGuide(questions);
            guide.Bind(this, ct);
            return guide.RunAsync();
        }

        private string SetChatTitle(string title)
        {
            // Called by the tool host; the returned text is the tool's result, and a blank title
            // gets an error text.
            if (string.IsNullOrWhiteSpace(title))
                return "Error: provide a title.";
            Title = title.Trim();
            StateChanged?.Invoke();
            return "Chat title set to '" + Title + "'.";
        }

        /// <summary>
        /// Tracks the guide's cancellation source for the cancel button. A cancelled guide returns
        /// default, false for setup and null for an MCP summary, which callers treat as declined.
        /// </summary>
        private async Task<T> RunGuideAsync<T>(Guide guide, Func<Task<T>> run)
        {
            using var cts = new CancellationTokenSource();
            _guideCts = cts;
            OnPropertyChanged(nameof(IsCancellable));
            guide.Bind(this, cts.Token);
            try
            {
                return await run();
            }
            catch (OperationCanceledException)
            {
                return default;
            }
            finally
            {
                _guideCts = null;
                OnPropertyChanged(nameof(IsCancellable));
            }
        }

        private async Task<bool> RunSetupAsync(bool userInitiated)
        {
            var guide = new AiSetupGuide(userInitiated);
            if (!await RunGuideAsync(guide, guide.RunAsync))
                return false;
            // Clearing the choice makes RefreshModels fall back to the saved key or the settings'
            // default, and the guide's new model is then preferred when it is listed.
            _selectedModel = null;
            RefreshModels();
            _selectedModel = Models.FirstOrDefault(model => AiSettings.ModelKey(model) == guide.ModelKey) ?? _selectedModel;
            OnPropertyChanged(nameof(SelectedModel));
            AddMessage(new ChatMessage(ChatRole.System, "Using " + guide.ModelId + " from " + guide.ProviderName + "."));
            // True only when a model ended up selected, which is what lets SendAsync go on.
            return SelectedModel != null;
        }

        private async Task SignInAgainAsync(ModelProvider provider)
        {
            var guide = new AiSetupGuide();
            // After a successful sign-in the interrupted turn is resumed with ContinueText.
            if (await RunGuideAsync(guide, () => guide.SignInAgainAsync(provider)))
                await ContinueAsync(ContinueText);
        }

        private async Task AddMcpServerAsync(string kind)
        {
            var guide = new McpServerGuide();
            string summary = await RunGuideAsync(guide, () => guide.RunAsync(kind));
            // A null summary means the guide was cancelled, so no note is added.
            if (summary != null)
                AddMessage(new ChatMessage(ChatRole.System, summary));
        }

        // ------------------------------------------------------------- transcript

        private ChatMessage ToMessage(ChatMessageState state)
        {
            // Rebuilds a message for display from its saved state, replaying the parts in order so
            // text, reasoning and tool cards appear as they were.
            var message = new ChatMessage(state.Role, state.Text) { WorkingDirectory = WorkspacePath };
            foreach (var attachment in state.Attachments)
                message.AddAttachment(new MessageAttachment(attachment.FileName, attachment.IsImage, attachment.PreviewPath));
            // A questionAnswers part is attached to the tool part saved just before it, under the
            // name ask_user.
            string lastToolId = null;
            foreach (var part in state.Parts)
            {
                switch (part.Kind)
                {
                    case "text":
                        message.AppendText(part.Text);
                        break;
                    case "reasoning":
                        message.AppendReasoning(part.Text);
                        // A reasoning part saved as collapsed is collapsed again through the last
                        // part, where the append put it.
                        if (!part.IsExpanded && message.Parts[^1] is ReasoningPart reasoning)
                            reasoning.CollapseAutomatically();
                        break;
                    case "tool":
                        var call = new ToolCallViewModel(part.Id, part.Name) { WorkingDirectory = WorkspacePath };
                        call.AppendArgsDelta(part.Arguments);
                        call.Output = part.Output;
                        call.Status = part.Status;
                        call.IsExpanded = part.IsExpanded;
                        message.AddToolCall(call);
                        lastToolId = part.Id;
                        break;
                    case "questionAnswers":
                        message.AddQuestionAnswers(lastToolId, "ask_user", part.Text, false);
                        break;
                }
            }
            if (state.ToolCallsExpanded)
                message.RevealAllToolCalls();
            if (!string.IsNullOrEmpty(state.ErrorTitle))
                message.SetError(state.ErrorTitle, state.ErrorMessage, state.ErrorDetails);
            // Stats are restored when a duration or any token count was saved; a missing duration
            // stays null.
            if (state.DurationMs != null || state.InputTokens > 0 || state.OutputTokens > 0)
                message.SetTurnStats(state.DurationMs is { } ms ? TimeSpan.FromMilliseconds(ms) : null,
                    state.InputTokens, state.OutputTokens, state.CachedInputTokens);
            if (state.UsageTotals != null)
                message.SetUsageTotals(state.UsageTotals);
            return message;
        }

        /// <summary>
        /// Builds the display-only layer that is saved beside the wire: texts, errors, stats,
        /// attachments and the expanded state of each part. EnsureHydrated later hands it to
        /// SessionTranscript.Build together with the wire.
        /// </summary>
        private static List<MessageOverlayState> CaptureOverlay(IEnumerable<ChatMessage> messages) => messages
            .Select(message => new MessageOverlayState
            {
                Role = message.Role,
                Text = message.Text,
                ErrorTitle = message.ErrorTitle,
                ErrorMessage = message.ErrorMessage,
                ErrorDetails = message.ErrorDetails,
                DurationMs = (long?)message.Duration?.TotalMilliseconds,
                InputTokens = message.InputTokens,
                CachedInputTokens = message.CachedInputTokens,
                OutputTokens = message.OutputTokens,
                UsageTotals = message.UsageTotals,
                ToolCallsExpanded = message.AllToolCallsShown,
                Attachments = message.Attachments
                    .Select(attachment => new MessageAttachmentState { FileName = attachment.FileName, IsImage = attachment.IsImage, PreviewPath = attachment.PreviewPath })
                    .ToList(),
                Parts = message.Parts.SelectMany(PartStates).ToList(),
            })
            .ToList();

        /// <summary>One entry per part the wire rebuilds; a truncation marker is not rebuilt, so it has none.</summary>
        private static IEnumerable<PartOverlayState> PartStates(MessagePart part) => part switch
        {
            TextPart => new[] { new PartOverlayState { Kind = "text" } },
            ReasoningPart reasoning => new[] { new PartOverlayState { Kind = "reasoning", IsExpanded = reasoning.IsExpanded } },
            ToolCallPart block => block.ToolCalls.Select(call => new PartOverlayState { Kind = "tool", IsExpanded = call.IsExpanded }),
            QuestionAnswerPart => new[] { new PartOverlayState { Kind = "questionAnswers" } },
            _ => Array.Empty<PartOverlayState>(),
        };

        /// <summary>
        /// Returns whether the value changed, and raises PropertyChanged for the calling property
        /// only on a change. The setters use that result to raise their dependent properties.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
