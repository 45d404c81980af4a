/*
 * Abstraction that opens a cancellable readable stream for a release payload URI.
 */
namespace IxbeRel.Launcher.Core;

public interface IReleasePayloadSource
{
    Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken);
}
