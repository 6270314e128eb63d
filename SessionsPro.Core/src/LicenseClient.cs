using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SessionsPro.Core;

/// <summary>
/// HTTPS client for the licensing server (api/v1). Talks JSON over POST and maps
/// failures onto <see cref="Failure"/> with a <see cref="FailureKind"/> the UI can branch on.
/// </summary>
public sealed class LicenseClient
{
    public static readonly Uri DefaultServer = new("https://licensing.example/");

    /// <summary>Macs per Device Pack and the pack's displayed price.</summary>
    public const int DevicePackSize = 3;
    public const string DevicePackPrice = "$9.99";

    public enum FailureKind
    {
        InvalidKey,
        Revoked,
        DeviceLimit,
        DeviceDeactivated,
        InvalidToken,
        /// <summary>The server answered but with an error we don't model.</summary>
        Server,
        /// <summary>Network/transport failure.</summary>
        Offline,
    }

    /// <summary>
    /// Thrown for every failure of a call, including transport failures, so callers only need to
    /// catch this one type and branch on Kind.
    /// </summary>
    public sealed class Failure(FailureKind kind, string message,
        IReadOnlyList<Device>? devices = null, int? maxDevices = null)
        : Exception(message)
    {
        public FailureKind Kind { get; } = kind;
        /// <summary>Populated from the error body when it lists devices.</summary>
        public IReadOnlyList<Device> Devices { get; } = devices ?? [];
        public int? MaxDevices { get; } = maxDevices;

        /// <summary>True when the server revoked, deactivated or rejected the license's token.</summary>
        public bool InvalidatesLicense => Kind is FailureKind.Revoked or FailureKind.DeviceDeactivated
            or FailureKind.InvalidToken;
    }

    public sealed record Device(
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("activated_at")] long ActivatedAt,
        [property: JsonPropertyName("last_seen")] long LastSeen);

    public sealed record Activation(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("devices")] List<Device> Devices,
        [property: JsonPropertyName("max_devices")] int? MaxDevices = null);

    /// <summary>Where buying a Device Pack claimed by a license key leads, and how many
    /// activations are currently in use.</summary>
    public sealed record DevicePackCheckout(Uri Url, int? Devices, int? MaxDevices);

    private sealed record TokenResponse(
        [property: JsonPropertyName("token")] string Token);

    private sealed record EvaluationResponse(
        [property: JsonPropertyName("started_at")] long StartedAt);

    private sealed record DevicePackResponse(
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("devices")] int? Devices,
        [property: JsonPropertyName("max_devices")] int? MaxDevices);

    private sealed record ClaimResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("key")] string? Key);

    private sealed record ErrorBody(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("devices")] List<Device>? Devices,
        [property: JsonPropertyName("max_devices")] int? MaxDevices);

    private readonly HttpClient _http;
    public Uri Server { get; }

    public LicenseClient(Uri? server = null, HttpClient? http = null)
    {
        Server = server ?? DefaultServer;
        // The 20-second timeout applies only to the client created here. A caller-supplied
        // HttpClient keeps its own timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// The buy page for a checkout session started by <see cref="NewCheckoutRef"/>.
    /// </summary>
    public Uri BuyUrl(string reference) => new(Server, "buy?ref=" + Uri.EscapeDataString(reference));

    public Task<Activation> ActivateAsync(string key, string deviceId, string deviceName, string appVersion)
        => PostAsync<Activation>("api/v1/activate", new()
        {
            ["key"] = key,
            ["device_id"] = deviceId,
            ["device_name"] = deviceName,
            ["app_version"] = appVersion,
        });

    /// <summary>
    /// Server-hosted checkout page for one Device Pack bought against <paramref name="key"/>.
    /// </summary>
    public async Task<DevicePackCheckout> DevicePackCheckoutAsync(string key)
    {
        var response = await PostAsync<DevicePackResponse>("api/v1/device-pack/checkout", new()
        {
            ["key"] = key,
            ["source"] = "app",
        });
        if (!Uri.TryCreate(response.Url, UriKind.Absolute, out var checkoutUrl)
            || (checkoutUrl.Scheme != Uri.UriSchemeHttps
                && (checkoutUrl.Scheme != Uri.UriSchemeHttp || Server.Scheme != Uri.UriSchemeHttp)))
        {
            throw new Failure(FailureKind.Server, "The license server returned an invalid checkout link. Try again shortly.");
        }
        return new DevicePackCheckout(checkoutUrl, response.Devices, response.MaxDevices);
    }

    public Task DeactivateAsync(string key, string deviceId)
        => PostAsync<System.Text.Json.JsonElement>("api/v1/deactivate", new()
        {
            ["key"] = key,
            ["device_id"] = deviceId,
        });

    /// <summary>Re-verify a pinned install against the server.</summary>
    public async Task<string> ValidateAsync(string token)
    {
        var response = await PostAsync<TokenResponse>("api/v1/validate", new() { ["token"] = token });
        return response.Token;
    }

    /// <summary>
    /// The roaming seat's evaluation start, re-read from the server (see
    /// <see cref="EvaluationAsync"/>).
    /// </summary>
    public async Task<DateTimeOffset> EvaluationStartAsync(string deviceId)
        => (await EvaluationAsync(deviceId)).Started;

    /// <summary>
    /// The roaming seat's evaluation start as reported by the server, together with the
    /// response's <c>Date</c> header (null if absent), so the caller can read the server's
    /// clock rather than this Mac's.
    /// </summary>
    public async Task<(DateTimeOffset Started, DateTimeOffset? Performed)> EvaluationAsync(string deviceId)
    {
        var (response, performed) = await PostWithDateAsync<EvaluationResponse>("api/v1/evaluation",
            new() { ["device_id"] = deviceId });
        // started_at is read as Unix seconds. For example, 1700000000 becomes
        // 2023-11-14T22:13:20Z.
        return (DateTimeOffset.FromUnixTimeSeconds(response.StartedAt), performed);
    }

    /// <summary>The key for a paid checkout session started by <see cref="NewCheckoutRef"/>, or null while it's still awaiting payment.</summary>
    public async Task<string?> ClaimAsync(string reference)
    {
        var response = await PostAsync<ClaimResponse>("api/v1/checkout/claim", new() { ["ref"] = reference });
        // Any status other than "paid" yields null. So does a "paid" response that carries no key.
        return response.Status == "paid" ? response.Key : null;
    }

    /// <summary>A fresh unguessable checkout-session reference.</summary>
    public static string NewCheckoutRef()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private async Task<T> PostAsync<T>(string path, Dictionary<string, string> body)
        => (await PostWithDateAsync<T>(path, body)).Item1;

    /// <summary>
    /// Like <see cref="PostAsync{T}"/>, but also returns the response's <c>Date</c> header
    /// (null if the header is absent or malformed) — the server's own clock.
    /// </summary>
    private async Task<(T, DateTimeOffset?)> PostWithDateAsync<T>(string path, Dictionary<string, string> body)
    {
        HttpResponseMessage response;
        try
        {
            // The caught exception types are those of the send only. An HttpClient timeout
            // surfaces as TaskCanceledException, so the 20-second default timeout is reported as
            // Offline rather than as a server error.
            response = await _http.PostAsJsonAsync(new Uri(Server, path), body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new Failure(FailureKind.Offline, "Couldn’t reach the license server. Check your internet connection and try again.");
        }

        // The body is read as a string before the status is checked. That lets a single payload be
        // tried first as the success type and then as an ErrorBody.
        var raw = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
        {
            try
            {
                var ok = JsonSerializer.Deserialize<T>(raw);
                // A body that parses to null, such as the JSON literal null, is not a success. It
                // falls through to the error path just like a JSON parse failure.
                if (ok is not null) return (ok, response.Headers.Date);
            }
            catch (JsonException) { /* fall through to the generic server failure */ }
        }

        ErrorBody? err = null;
        // A 2xx response whose body did not fit T also lands here. With no "error" field it
        // becomes FailureKind.Server, and its message includes the 2xx status code.
        try { err = JsonSerializer.Deserialize<ErrorBody>(raw); }
        catch (JsonException) { /* server down / proxy page / empty body */ }

        var message = err?.Message ?? $"The license server returned an error ({(int)response.StatusCode}). Try again shortly.";
        // Any error code outside these five, including a missing one, maps to Server. New server
        // codes therefore never invalidate a license on their own.
        var kind = err?.Error switch
        {
            "invalid_key" => FailureKind.InvalidKey,
            "revoked" => FailureKind.Revoked,
            "device_limit" => FailureKind.DeviceLimit,
            "device_deactivated" => FailureKind.DeviceDeactivated,
            "invalid_token" => FailureKind.InvalidToken,
            _ => FailureKind.Server,
        };
        throw new Failure(kind, message, err?.Devices, err?.MaxDevices);
    }
}
