using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIPanel
{
    /// <summary>
    /// A run of tool calls between two pieces of text. When the message collapses its calls, only the
    /// newest block stays visible with its last call, and carries the "previous calls" toggle.
    /// </summary>
    public sealed class ToolCallPart : MessagePart, INotifyPropertyChanged
    {
        private bool _isVisible = true;
        private bool _showsOnlyLastCall;
        private int _hiddenCount;
        private Action _toggle;

        public ToolCallPart(ToolCallViewModel first)
        {
            Add(first);
        }

        public ObservableCollection<ToolCallViewModel> ToolCalls { get; } = new ObservableCollection<ToolCallViewModel>();

        /// <summary>The calls on screen: all of them, or only the last one while collapsed.</summary>
        public IEnumerable<ToolCallViewModel> VisibleCalls => _showsOnlyLastCall ? ToolCalls.Skip(ToolCalls.Count - 1) : ToolCalls;

        public bool IsVisible => _isVisible;

        public bool ShowsOnlyLastCall => _showsOnlyLastCall;

        public bool HasToggle => _toggle != null;

        public string ToggleText => _showsOnlyLastCall
            ? "Show " + _hiddenCount + " previous " + (_hiddenCount == 1 ? "call" : "calls")
            : "Collapse previous calls";

        public RelayCommand ToggleCommand => new RelayCommand(() => _toggle?.Invoke());

        public void Add(ToolCallViewModel toolCall)
        {
            ToolCalls.Add(toolCall);
            OnPropertyChanged(nameof(VisibleCalls));
        }

        public void SetCallVisibility(bool isVisible, bool showsOnlyLastCall, int hiddenCount, Action toggle)
        {
            _isVisible = isVisible;
            _showsOnlyLastCall = showsOnlyLastCall;
            _hiddenCount = hiddenCount;
            _toggle = toggle;
            OnPropertyChanged(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
