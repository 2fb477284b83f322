namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// Removes what the run extracted. This build reads its payload from the Files folder in the working
/// directory, so nothing is extracted and there is nothing to remove.
/// </summary>
public class ResourceExtractor
{
    public void Cleanup()
    {
    }
}
