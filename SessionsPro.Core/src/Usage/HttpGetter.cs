namespace SessionsPro.Core.Usage;

/// <summary>The real <see cref="IHttpGetter"/>, over one shared HttpClient.</summary>
public sealed class HttpGetter : IHttpGetter
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public async Task<(int Status, string Body, string? ContentType, string? RetryAfter)> GetAsync(
        Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // Retry-After comes as seconds or as a date; the raw text is passed on for the caller to read.
        var retryAfter = response.Headers.TryGetValues("Retry-After", out var values) ? values.FirstOrDefault() : null;
        return ((int)response.StatusCode, body, response.Content.Headers.ContentType?.MediaType, retryAfter);
    }
}
