/*
 * Column alignment values none, left, center and right, with None as zero.
 */
namespace AIPanel
{
    public enum MdColumnAlignment
    {
        None = 0,
        Left = 1,
        Center = 2,
        Right = 3,
    }
}
