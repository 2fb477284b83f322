/*
 * The three states a progress display distinguishes.
 */
namespace Keysight.SmartInstaller.Models;

public enum ProgressState
{
    Indeterminate,
    Success,
    Failed
}
