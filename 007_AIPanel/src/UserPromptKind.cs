/*
 * Two user prompt kinds, question and permission, numbered 0 and 1.
 */
namespace AIPanel
{
    public enum UserPromptKind
    {
        Question = 0,
        Permission = 1,
    }
}
