namespace AIPanel
{
    /// <summary>
    /// P174: one quick reply.
    /// </summary>
    public sealed class Choice
    {
        internal Choice(string label, object value, ChoiceKind kind)
        {
            Label = label;
            Value = value;
            Kind = kind;
        }

        /// <summary>
        /// This is the text shown on the chip. It can differ from Value, which is what gets
        /// submitted.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// The native value submitted on selection (the caller's own string/key/typed object).
        /// </summary>
        public object Value { get; }

        /// <summary>How selecting this choice is delivered. Internal: payload mechanics, not caller API.</summary>
        internal ChoiceKind Kind { get; }

        /// <summary>What a rendering without controls has to type to reproduce the choice.</summary>
        public override string ToString()
        {
            // The label is what gets typed back, so two choices with the same label cannot be told
            // apart in a text-only rendering.
            return Label;
        }
    }
}
