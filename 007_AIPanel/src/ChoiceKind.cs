/*
 * Four choice kinds: option, free text, cancel and done, numbered 0 to 3.
 */
namespace AIPanel
{
    public enum ChoiceKind
    {
        Option = 0,
        FreeText = 1,
        Cancel = 2,
        Done = 3,
    }
}
