/*
 * The installer's default disk probe: the free bytes, available to this user, of the drive or
 * mounted file system that holds a path.
 */
namespace IxbeRel.Launcher.Core;

public sealed class DriveDiskSpaceProbe : IDiskSpaceProbe
{
    public long GetAvailableBytes(string path) => new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
}
