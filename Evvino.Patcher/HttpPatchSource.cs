/*
 * Reads patch objects over HTTP from one channel's address, sending the download token as a bearer
 * credential when there is one. A refused answer throws, so no error page is read as an object.
 */
using System.Net.Http.Headers;

namespace Evvino.Patcher;

/// <summary>The patch server's copy of one channel, as PatchUpdater reads it.</summary>
public sealed class HttpPatchSource : IPatchSource
{
    private readonly HttpClient _http;
    private readonly Uri _channel;
    private readonly string? _token;

    /// <param name="channelUri">The channel's address, ending in '/', such as AccountClient.ChannelUri gives.</param>
    /// <param name="token">The download token, or null for a public channel.</param>
    public HttpPatchSource(HttpClient http, Uri channelUri, string? token)
    {
        _http = http;
        _channel = channelUri;
        _token = token;
    }

    public async Task<byte[]> GetAsync(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_channel, path));
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }
}
