/*
 * Five diff line kinds: header, context, added, removed and skipped lines.
 */
namespace AIPanel
{
    public enum DiffLineKind
    {
        Header = 0,
        Context = 1,
        Added = 2,
        Removed = 3,
        Skipped = 4,
    }
}
