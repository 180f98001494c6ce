/*
 * Links this computer to a Family service and fetches the rules it sets for one child, sending
 * every call as a JSON POST through Send. Enroll swaps a one-time hex code and a computer name for
 * a session, and Restore can instead reload a session that Saved produced earlier. Poll needs an
 * unexpired Session, sends it as a device key and keeps the last policy it accepted. Enroll and
 * Forget clear Policy, so the next Poll starts again from revision 0.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace JALRETOR;

// Outbound-only Family client.
internal sealed class FamilyDeviceClient : IDisposable
{
    internal const string SecretName = "family-device";

    private readonly Uri endpoint;
    private readonly HttpClient http;
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    internal FamilyDeviceSession? Session { get; private set; }
    internal FamilyDevicePolicy? Policy { get; private set; }

    /// <summary>
    /// Also rejects addresses with user info or a fragment. The checked address becomes the
    /// HttpClient base, so a base ending in "/api/" turns "family/device/enroll" into
    /// ".../api/family/device/enroll".
    /// </summary>
    internal FamilyDeviceClient(Uri? address = null, HttpMessageHandler? handler = null)
    {
        // No query-string management tokens: those leak through logs, referers
        // and browser history. https is mandatory except for loopback tests.
        endpoint = address ?? new Uri("https://family-service.example/api/");
        if ((endpoint.Scheme != Uri.UriSchemeHttps && !endpoint.IsLoopback)
            || endpoint.UserInfo is { Length: > 0 } || endpoint.Query is { Length: > 0 } || endpoint.Fragment is { Length: > 0 })
        {
            throw new InvalidOperationException("Family kræver en sikker serveradresse.");
        }
        // Redirects are not followed, so a 3xx reply fails the success check in Send. A handler
        // passed in by the caller is used as given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(15) };
    }

    // A session stored from an earlier run. Incomplete or mismatched data is
    // ignored; the child simply enrols again on the same or another server.
    internal bool Restore(string? saved)
    {
        if (saved is null) return false;
        try
        {
            var restored = JsonSerializer.Deserialize<FamilyDeviceSession>(saved, json);
            // Only a session for this exact endpoint string, not yet expired, with a 64-hex-digit
            // token and 32-character ids, is taken. Any other data returns false and leaves
            // Session as it was.
            if (restored is null
                || restored.Endpoint != endpoint.AbsoluteUri
                || restored.ExpiresUtc <= DateTime.UtcNow
                || restored.Token?.Length != 64 || !restored.Token.All(Uri.IsHexDigit)
                || restored.Id?.Length != 32 || restored.ChildId?.Length != 32)
            {
                return false;
            }
            Session = restored;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// With no session this writes "null". Restore reads that back as null and returns false.
    /// </summary>
    internal string? Saved() => JsonSerializer.Serialize(Session, json);

    internal async Task Enroll(string code, string name)
    {
        if (code.Length != 64 || !code.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(name)
            || name.Length > 60 || name.Any(char.IsControl))
        {
            throw new InvalidOperationException("Indsæt hele engangskoden og et computernavn.");
        }
        // Enrolment sends no device key, because the code itself is the credential.
        var enrolled = await Send<Enrollment>(
            "family/device/enroll", new { code, name }, null);
        // Applies the same shape checks as Restore, so a session saved from this reply can be
        // restored later.
        if (enrolled.Token?.Length != 64 || !enrolled.Token.All(Uri.IsHexDigit)
            || enrolled.Id?.Length != 32 || enrolled.ChildId?.Length != 32
            || enrolled.ExpiresUtc <= DateTime.UtcNow)
        {
            throw new InvalidDataException("Ugyldigt tilknytningssvar.");
        }
        Session = new FamilyDeviceSession(endpoint.AbsoluteUri, enrolled.Id, enrolled.ChildId, enrolled.Token, enrolled.ExpiresUtc);
        // A new session drops any policy held from an earlier pairing.
        Policy = null;
    }

    internal async Task<FamilyDevicePolicy> Poll(CancellationToken cancellation = default)
    {
        var session = Session ?? throw new InvalidOperationException("Computeren er ikke tilknyttet.");
        if (session.ExpiresUtc <= DateTime.UtcNow)
        {
            throw new InvalidOperationException("Tilknytningen er udløbet. Opret en ny kode på hjemmesiden.");
        }
        // Sends the last accepted revision, or 0 when none is held.
        var policy = await Send<FamilyDevicePolicy>("family/device/policy", new { revision = Policy?.Revision ?? 0 }, session.Token, cancellation);
        // Example: with revision 5 held, a reply with revision 4 throws and Policy stays at 5. A
        // reply with revision 5 again is accepted. Minutes must lie between 0 and 1440, the
        // minutes in one day.
        if (policy.Id != session.Id
            || policy.ChildId != session.ChildId
            || policy.Revision < 1
            || policy.Revision < (Policy?.Revision ?? 0)
            || policy.DailyMinutes is < 0 or > 1440
            || policy.Name is not { Length: <= 40 }
            || policy.ApprovedApps is not { Length: <= 100 } || policy.ApprovedApps.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 128 || x.Any(char.IsControl))
            || policy.EnforcementStatus != "not-applied")
        {
            throw new InvalidDataException("Family gav et ugyldigt regelsvar.");
        }
        Policy = policy;
        return policy;
    }

    internal void Forget()
    {
        Session = null;
        Policy = null;
    }

    private async Task<T> Send<T>(string path, object body, string? token, CancellationToken cancellation = default)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(body, json);
        // The size is checked before anything is sent.
        if (data.Length > 4096) throw new InvalidDataException("For store Family-forbindelsesdata.");
        using var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        // The token goes in a header and never in the path.
        if (token is not null) request.Headers.Add("X-Storm-Device-Key", token);
        // The call returns once the headers arrive. The body is then read below under its own
        // 15-second limit.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new InvalidOperationException("Computerens adgang er fjernet eller udløbet. Tilknyt den igen via hjemmesiden.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(response.StatusCode == HttpStatusCode.TooManyRequests
                ? "Vent et minut før næste forbindelsesforsøg."
                : "Family kunne ikke forbindes. Kontrollér at koden er gyldig, og at serveren er klar.");
        }
        // The linked source means the caller's cancellation still stops the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // Bounded read: a rogue server can neither grow memory nor stall polling.
        using var responseData = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        while ((count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // Example: with 28672 bytes held, a read of 4096 brings the total to exactly 32768,
            // which is allowed. Any byte beyond that throws.
            if (responseData.Length + count > 32768) throw new InvalidDataException("For stort Family-svar.");
            responseData.Write(buffer, 0, count);
        }
        // A body of JSON "null" throws instead of returning null.
        return JsonSerializer.Deserialize<T>(responseData.ToArray(), json)
            ?? throw new InvalidDataException("Ugyldigt Family-svar.");
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// The checks in Enroll allow for null fields, which a reply with missing properties can leave.
    /// </summary>
    internal sealed record Enrollment(string Id, string ChildId, string Token, DateTime ExpiresUtc);
}
