using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace AIPanel
{
    /// <summary>
    /// The model's reasoning, shown in a collapsible block. It is expanded while the model is still
    /// thinking so the reasoning stays visible, and collapses on its own through
    /// <see cref="CollapseAutomatically"/> — unless the user expands it themselves, which is then respected.
    /// </summary>
    public sealed class ReasoningPart : MessagePart, INotifyPropertyChanged
    {
        private readonly StringBuilder _builder = new StringBuilder();
        private string _text = string.Empty;
        /// <summary>
        /// Starts expanded so reasoning is visible while it streams.
        /// </summary>
        private bool _isExpanded = true;
        private bool _userExpanded;

        /// <summary>
        /// The project a relative link in this reasoning refers to, the panel's working directory at the
        /// time the answer was composed.
        /// </summary>
        public string WorkingDirectory { get; set; }

        public string Text
        {
            get => _text;
            private set
            {
                if (_text == value)
                    return;
                _text = value;
                OnPropertyChanged();
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                // A setter call records the user's choice: expanding pins the block open, and
                // collapsing clears the pin, so later automatic collapsing stays allowed.
                _userExpanded = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Collapses the block once the model has moved on, unless the user reopened it. Automatic
        /// collapsing never reopens a block the user closed.
        /// </summary>
        public void CollapseAutomatically()
        {
            // Returns when the user pinned the block open or it is already collapsed, so no
            // redundant notification fires.
            if (_userExpanded || !_isExpanded)
                return;

            // Writes the field directly so the automatic collapse is not recorded as a user
            // choice.
            _isExpanded = false;
            OnPropertyChanged(nameof(IsExpanded));
        }

        /// <summary>
        /// Appends a streamed reasoning fragment.
        /// </summary>
        public void Append(string delta)
        {
            // Null or empty fragments are skipped without raising a notification.
            if (string.IsNullOrEmpty(delta))
                return;
            _builder.Append(delta);
            Text = _builder.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
