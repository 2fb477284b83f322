/*
 * Groups the chats that belong to one working directory and keeps a short list of them for
 * display. Sessions is a live filtered view over the owner's shared chat collection, keeping chats
 * whose WorkspacePath matches Path and that are not pinned. Each change to that view, and each
 * toggle of IsShowingAllSessions, rebuilds VisibleSessions from it, capped at
 * CollapsedSessionCount unless show-all is on. Commands either act locally or forward to the
 * owning ChatPanelViewModel, which is also told whenever expansion changes.
 */
using OpenTap;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace AIPanel
{
    /// <summary>
    /// A working directory ("project root") holding its chat sessions. Wraps the
    /// workspace-filtered session list and exposes expand/collapse plus a "Show more..." toggle
    /// (past five sessions).
    /// </summary>
    public class WorkspaceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// VisibleSessions shows this many sessions while collapsed; HasMoreSessions turns true at
        /// the sixth.
        /// </summary>
        private const int CollapsedSessionCount = 5;

        private static readonly OpenTap.TraceSource Log = OpenTap.Log.CreateSource("AI Workspace");

        private readonly ChatPanelViewModel _owner;
        private bool _isShowingAllSessions;
        private bool _isExpanded = true;

        internal WorkspaceViewModel(string path, ObservableCollection<ConversationViewModel> chats, ChatPanelViewModel owner, bool isExpanded = true)
        {
            Path = path;
            _owner = owner;
            _isExpanded = isExpanded;
            // Pinned chats are left out of every workspace's list, even when their path matches.
            Sessions = ChatPanelViewModel.CreateLiveFilteredView(chats,
                item => item is ConversationViewModel chat && ChatPanelViewModel.PathsEqual(chat.WorkspacePath, Path) && !chat.IsPinned,
                "IsPinned");

            NewSessionCommand = new RelayCommand(() => _owner.NewChatInWorkspace(Path), null);
            OpenWorkspaceCommand = new RelayCommand(OpenWorkspace, null);
            CopyWorkspacePathCommand = new RelayCommand(CopyWorkspacePath, null);
            DeleteWorkspaceCommand = new RelayCommand(() => _owner.RemoveWorkspace(this), null);
            ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded, null);
            ToggleShowMoreCommand = new RelayCommand(() => IsShowingAllSessions = !IsShowingAllSessions, null);

            ((INotifyCollectionChanged)Sessions).CollectionChanged += (sender, e) =>
            {
                // When removals bring the count down to five or fewer, "Show less" no longer has a
                // purpose, so show-all is reset. Writing the field skips the setter's own refresh,
                // which runs once just below, so IsShowingAllSessions is raised by hand here.
                if (!HasMoreSessions) _isShowingAllSessions = false;
                RefreshVisibleSessions();
                OnPropertyChanged(nameof(HasSessions));
                OnPropertyChanged(nameof(HasMoreSessions));
                OnPropertyChanged(nameof(IsShowingAllSessions));
                OnPropertyChanged(nameof(ShowMoreText));
            };

            // The handler above only runs on later changes, so VisibleSessions is filled once here
            // for the chats already present.
            RefreshVisibleSessions();
        }

        public string Path { get; }

        public string Name => FolderName(Path);

        internal static string FolderName(string path)
        {
            // Trailing separators are trimmed first so that a path like "C:\proj\" yields "proj"
            // rather than an empty name.
            string name = System.IO.Path.GetFileName((path ?? string.Empty).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            // When no name remains, for example for an empty or null path, the path itself is
            // returned, so null stays null.
            return string.IsNullOrEmpty(name) ? path : name;
        }

        public ICollectionView Sessions { get; }

        /// <summary>
        /// Both checks enumerate the filtered view on each read rather than caching a count.
        /// </summary>
        public bool HasSessions => Sessions.Cast<object>().Any();

        public bool HasMoreSessions => Sessions.Cast<object>().Skip(CollapsedSessionCount).Any();

        public string ShowMoreText => IsShowingAllSessions ? "Show less" : "Show more...";

        public bool IsDefault => ChatPanelViewModel.PathsEqual(Path, ConversationViewModel.DefaultWorkspacePath);

        public bool IsShowingAllSessions
        {
            get { return _isShowingAllSessions; }
            set
            {
                if (_isShowingAllSessions == value) return;
                _isShowingAllSessions = value;
                OnPropertyChanged(nameof(IsShowingAllSessions));
                OnPropertyChanged(nameof(ShowMoreText));
                RefreshVisibleSessions();
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                // The owner is notified after this object's own change event has been raised.
                _owner.WorkspaceExpansionChanged();
            }
        }

        public RelayCommand NewSessionCommand { get; }
        public RelayCommand OpenWorkspaceCommand { get; }
        public RelayCommand CopyWorkspacePathCommand { get; }
        public RelayCommand DeleteWorkspaceCommand { get; }
        public RelayCommand ToggleExpandCommand { get; }
        public RelayCommand ToggleShowMoreCommand { get; }

        public RelayCommand<ConversationViewModel> SelectChatCommand => _owner.SelectChatCommand;
        public RelayCommand<ConversationViewModel> DeleteChatCommand => _owner.DeleteChatCommand;

        public ObservableCollection<ConversationViewModel> VisibleSessions { get; } = new ObservableCollection<ConversationViewModel>();

        private void RefreshVisibleSessions()
        {
            var sessions = Sessions.Cast<ConversationViewModel>();
            // For example, with eight sessions and show-all off, only the first five in the view's
            // order are passed on.
            if (!IsShowingAllSessions) sessions = sessions.Take(CollapsedSessionCount);
            ChatPanelViewModel.SyncSessions(VisibleSessions, sessions);
        }

        private void OpenWorkspace()
        {
            try
            {
                // Shell execution hands the directory path to the system's default handler.
                Process.Start(new ProcessStartInfo(Path) { UseShellExecute = true });
            }
            catch
            {
                // A failed launch is logged as a warning and not rethrown, so the command never
                // throws.
                Log.Warning("Failed to open workspace in " + Path + " ");
            }
        }

        private void CopyWorkspacePath()
        {
            try
            {
                // A null Path copies an empty string, and clipboard failures are swallowed.
                Clipboard.SetText(Path ?? string.Empty);
            }
            catch
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
