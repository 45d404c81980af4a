/*
 * Abstraction that returns the free space, in bytes, for a given path.
 */
namespace IxbeRel.Launcher.Core;

public interface IDiskSpaceProbe
{
    long GetAvailableBytes(string path);
}
