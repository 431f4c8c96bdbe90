/*
 * Sends authenticated JSON requests to Microsoft Graph v1.0 and reads paged collections from it.
 * SendAsync resolves a path against the v1.0 root and checks that the address stays on the Graph
 * host. On each attempt it gets a fresh bearer token, adds headers, an optional If-Match and a
 * JSON body, then maps failures to exception types that depend on whether the request writes.
 * AllAsync calls SendAsync page by page, following @odata.nextLink and collecting every entry of
 * each page's value array.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Outlook.Graph;

internal sealed class GraphTransport
{
    private static readonly Uri Root = new("https://graph.microsoft.com/v1.0/");
    private readonly HttpClient http;
    private readonly Func<CancellationToken, Task<string>> getToken;
    public GraphTransport(HttpClient http, Func<CancellationToken, Task<string>> getToken) { this.http = http; this.getToken = getToken; }
    public async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken token, string? etag = null)
    {
        Uri uri = new(Root, path.TrimStart('/'));
        // This check runs before any token is fetched, so a rejected address never receives the
        // Authorization header.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != Root.Host || uri.Port != 443 || uri.UserInfo.Length != 0 || !uri.AbsolutePath.StartsWith("/v1.0/", StringComparison.Ordinal)) throw new ProfileException("Microsoft Graph lieferte eine unzulässige Folgeadresse. Es wurden keine Anmeldedaten an einen anderen Server gesendet.");
        bool writing = method != HttpMethod.Get;
        // The loop repeats only through the retry branch. Each pass builds a new request message
        // and asks for the token again.
        for (int attempt = 0; ; attempt++)
        {
            using HttpRequestMessage request = new(method, uri);
            string accessToken;
            try { accessToken = await getToken(token).ConfigureAwait(false); }
            catch (ProfileException ex) when (writing) { throw new WriteRejectedException(ex.Message); }
            request.Headers.Authorization = new("Bearer", accessToken);
            request.Headers.TryAddWithoutValidation("Prefer", "IdType=\"ImmutableId\"");
            if (etag is not null)
            {
                if (!EntityTagHeaderValue.TryParse(etag, out EntityTagHeaderValue? tag)) throw new WriteRejectedException("Für den Microsoft-Kontakt fehlt eine gültige Versionskennung.");
                request.Headers.IfMatch.Add(tag);
            }
            if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.SendAsync(request, token).ConfigureAwait(false);
            // Only GET is retried, on 429, 502, 503 or 504, while attempt is 0–2, so there are at
            // most four sends. After that the status falls through to the error mapping.
            if (method == HttpMethod.Get && attempt < 3 && (response.StatusCode == HttpStatusCode.TooManyRequests || response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
            {
                // Retry-After as a delta wins, then as a date minus now. Otherwise the backoff is
                // 1 << attempt seconds, giving 1, 2 and 4 s.
                TimeSpan delay = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is DateTimeOffset date ? date - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(1 << attempt));
                if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
                // Waits longer than 60 s abort the whole operation instead of blocking.
                if (delay > TimeSpan.FromSeconds(60)) throw new ProfileException("Microsoft Graph fordert eine längere Pause. Bitte den Abgleich später wiederholen.");
                await Task.Delay(delay, token).ConfigureAwait(false);
                continue;
            }
            // 412 comes from the If-Match condition and is checked before the generic error
            // mapping, whatever the method.
            if (response.StatusCode == HttpStatusCode.PreconditionFailed) throw new ConcurrencyException("Der Microsoft-Kontakt wurde seit dem Einlesen geändert. Die Änderung wurde nicht überschrieben.");
            if (!response.IsSuccessStatusCode)
            {
                string message = response.StatusCode switch { HttpStatusCode.Unauthorized => "Microsoft verlangt eine erneute Anmeldung. Bitte mit Microsoft anmelden.", HttpStatusCode.Forbidden => "Microsoft hat den Zugriff verweigert. Bitte Contacts.ReadWrite und die Mandantenrichtlinien prüfen.", HttpStatusCode.NotFound => "Der gewählte Microsoft-Kontakt oder Kontaktordner fehlt. Bitte den richtigen Ordner prüfen.", HttpStatusCode.TooManyRequests => "Microsoft Graph begrenzt gerade die Zugriffe. Bitte den Abgleich später wiederholen.", _ => $"Microsoft Graph hat den Vorgang nicht bestätigt (HTTP {(int)response.StatusCode})." };
                // A 4xx other than 408 means the server refused the write, so it is reported as
                // rejected. 5xx and 408 become IOException because the write outcome is unknown.
                // Reads always raise ProfileException.
                if (writing && (int)response.StatusCode is >= 400 and < 500 && response.StatusCode != HttpStatusCode.RequestTimeout) throw new WriteRejectedException(message);
                throw writing ? new IOException(message + " Das Schreibergebnis bleibt zur Prüfung offen.") : new ProfileException(message);
            }
            string content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            // An empty body, as with 204, yields an empty object, and a JSON null literal yields
            // IOException.
            return string.IsNullOrWhiteSpace(content) ? [] : JsonNode.Parse(content)?.AsObject() ?? throw new IOException("Microsoft Graph lieferte keine lesbare Antwort.");
        }
    }
    public async Task<IReadOnlyList<JsonObject>> AllAsync(string path, CancellationToken token)
    {
        List<JsonObject> result = [];
        // Remembers exact page addresses so a nextLink pointing back to an earlier page stops the
        // loop.
        HashSet<string> visited = new(StringComparer.Ordinal);
        while (path.Length > 0)
        {
            if (!visited.Add(path)) throw new ProfileException("Microsoft Graph lieferte einen zyklischen Seitenverweis.");
            JsonObject page = await SendAsync(HttpMethod.Get, path, null, token).ConfigureAwait(false);
            if (page["value"] is not JsonArray values) throw new IOException("Die Microsoft-Kontaktliste ist unvollständig.");
            foreach (JsonNode? value in values) result.Add(value?.AsObject() ?? throw new IOException("Ungültiger Microsoft-Kontakt."));
            // A missing nextLink ends paging. An empty initial path returns an empty list without
            // any request.
            path = page["@odata.nextLink"]?.GetValue<string>() ?? "";
        }
        return result;
    }
}
