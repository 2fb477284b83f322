/*
 * States a session can report: idle, working, awaiting approval, or failed.
 */
namespace OpenTap.Ai.Cli;

internal enum SessionActivity
{
    Idle,
    Working,
    NeedsApproval,
    Error
}
