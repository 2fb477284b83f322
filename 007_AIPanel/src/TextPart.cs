using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace AIPanel
{
    /// <summary>
    /// Plain assistant text rendered as Markdown.
    /// </summary>
    public sealed class TextPart : MessagePart, INotifyPropertyChanged
    {
        private readonly StringBuilder _builder = new StringBuilder();
        private string _text = string.Empty;

        /// <summary>
        /// The project a relative link in this text refers to, the panel's working directory at the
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

        /// <summary>
        /// Appends a streamed text fragment.
        /// </summary>
        public void Append(string delta)
        {
            // Null or empty fragments are ignored, so they raise no change notification.
            if (string.IsNullOrEmpty(delta))
                return;
            _builder.Append(delta);
            // The whole text is rebuilt from the builder on every fragment, so the binding always
            // sees the full text so far.
            Text = _builder.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
