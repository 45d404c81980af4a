/*
 * Opens release payloads and launcher metadata over HTTP(S) with one shared HttpClient. The body
 * is streamed once the response headers arrive; a non-success status raises HttpRequestException,
 * which the installer counts as a failed attempt and retries.
 */
namespace IxbeRel.Launcher.Core;

public sealed class HttpReleasePayloadSource : IReleasePayloadSource, IDisposable
{
    private readonly HttpClient _client = new();

    public async Task<Stream> OpenReadAsync(Uri uri, CancellationToken cancellationToken)
    {
        var response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        try
        {
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public void Dispose() => _client.Dispose();
}
