namespace SessionsPro.Core.Usage;

/// <summary>One HTTP GET, injected so the usage providers are testable without a server.</summary>
public interface IHttpGetter
{
    /// <summary>The status code, body, content type and Retry-After header, as received.</summary>
    Task<(int Status, string Body, string? ContentType, string? RetryAfter)> GetAsync(
        Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken token);
}
