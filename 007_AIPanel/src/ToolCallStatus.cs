/*
 * Three tool call states: running, success and failed, with Running as zero.
 */
namespace AIPanel
{
    public enum ToolCallStatus
    {
        Running = 0,
        Success = 1,
        Failed = 2,
    }
}
