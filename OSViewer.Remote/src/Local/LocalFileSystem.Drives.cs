namespace OSViewer.Remote.Local;

public sealed partial class LocalFileSystem
{
    /// <summary>
    /// A drive worth listing: ready, and a disk rather than an empty slot or a RAM/system mount.
    /// </summary>
    private static bool IsUsable(DriveInfo drive)
    {
        try
        {
            return drive.IsReady
                && drive.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network or DriveType.CDRom;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
