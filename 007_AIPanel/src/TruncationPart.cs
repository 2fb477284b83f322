namespace AIPanel
{
    /// <summary>Marks a reply cut short by the output limit; its command asks the agent to go on.</summary>
    public sealed class TruncationPart : MessagePart
    {
        public TruncationPart(Action continueAction)
        {
            ContinueCommand = new RelayCommand(continueAction);
        }

        public RelayCommand ContinueCommand { get; }
    }
}
