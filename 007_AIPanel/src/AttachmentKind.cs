/*
 * Two attachment kinds, text and image, with explicit numeric values.
 */
namespace AIPanel
{
    public enum AttachmentKind
    {
        Text = 0,
        Image = 1,
    }
}
