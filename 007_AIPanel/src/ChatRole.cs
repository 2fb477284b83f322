/*
 * Three chat roles, user, agent and system, each pinned to a number.
 */
namespace AIPanel
{
    public enum ChatRole
    {
        User = 0,
        Agent = 1,
        System = 2,
    }
}
