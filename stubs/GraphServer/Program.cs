// Stand-in for Microsoft Graph and the Microsoft sign-in service, for tests on this machine only
// (started by stubs/graph-standin.sh). It serves the Graph calls GraphOutlookEndpoint and
// MicrosoftAuthentication make, for one mailbox loaded from a data file and kept in memory, and
// what MSAL asks for in an interactive sign-in: instance discovery, authorize (this server posts
// the result to the loopback redirect_uri, as a browser would) and the token grants. Tokens are
// JWT-shaped but unsigned; Graph checks only that a bearer token is present.
// Usage: GraphServer <mailbox.json> <cert.pem> <key.pem>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args.Length < 3) { Console.Error.WriteLine("usage: GraphServer <mailbox.json> <cert.pem> <key.pem>"); return 2; }
var mailbox = new Mailbox();
mailbox.Load(args[0]);
var codes = new ConcurrentDictionary<string, Grant>();
var gate = new SemaphoreSlim(1);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = X509Certificate2.CreateFromPemFile(args[1], args[2]);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();
const string Graph = "https://graph.microsoft.com/v1.0/", Login = "https://login.microsoftonline.com/";
string[] known = ["$select", "$expand", "$filter", "$top", "$skip"];

// One log line per request (what a client asked for), errors as Graph's error object, the bearer
// check, and one mailbox request at a time.
app.Use(async (ctx, next) =>
{
    var request = ctx.Request;
    bool graph = request.Path.StartsWithSegments("/v1.0"), locked = graph || request.Path.StartsWithSegments("/_standin");
    if (locked) await gate.WaitAsync();
    try
    {
        if (graph && (request.Headers.Authorization.ToString() is not { Length: > 7 } auth || !auth.StartsWith("Bearer ", StringComparison.Ordinal)))
            throw new GraphError(401, "InvalidAuthenticationToken", "Access token is empty.");
        if (graph && request.Query.Keys.FirstOrDefault(x => x.StartsWith('$') && !known.Contains(x)) is { } option)
            throw new GraphError(400, "BadRequest", option + " is not served by the stand-in.");
        await next();
    }
    catch (Exception e) when (e is GraphError or JsonException or InvalidOperationException or FormatException)
    {
        var error = e as GraphError ?? new GraphError(400, "BadRequest", e.Message);
        ctx.Response.StatusCode = error.Status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(Text(new JsonObject { ["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message } }));
    }
    finally { if (locked) gate.Release(); }
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {request.Method} {request.Host}{request.Path}{request.QueryString} -> {ctx.Response.StatusCode}");
});

// ---- Graph ----
app.MapGet("/v1.0/me", (HttpRequest r) => Json(View(mailbox.User, r.Query), "users/$entity"));
app.MapGet("/v1.0/me/contactFolders", (HttpRequest r) => Page(r, mailbox.Children(mailbox.RootId)));
app.MapGet("/v1.0/me/contactFolders/{id}", (HttpRequest r, string id) => Json(View(mailbox.Folder(id), r.Query), "users('me')/contactFolders/$entity"));
app.MapGet("/v1.0/me/contactFolders/{id}/childFolders", (HttpRequest r, string id) => Page(r, mailbox.Children(mailbox.Folder(id)["id"]!.ToString())));
app.MapGet("/v1.0/me/contactFolders/{id}/contacts", (HttpRequest r, string id) =>
{
    mailbox.Folder(id);
    var contacts = mailbox.Contacts.Values.Where(x => (string?)x["parentFolderId"] == id);
    if (r.Query["$filter"].ToString() is { Length: > 0 } filter)
    {
        // The one filter the endpoint sends: contacts carrying an extended property value.
        var m = Regex.Match(filter, @"^singleValueExtendedProperties/Any\((\w+):\s*\1/id eq '((?:[^']|'')*)' and \1/value eq '((?:[^']|'')*)'\)$", RegexOptions.IgnoreCase);
        if (!m.Success) throw new GraphError(400, "ErrorInvalidUrlQueryFilter", "$filter not served by the stand-in: " + filter);
        string property = m.Groups[2].Value.Replace("''", "'"), value = m.Groups[3].Value.Replace("''", "'");
        contacts = contacts.Where(c => Extended(c).Any(p => string.Equals((string?)p!["id"], property, StringComparison.OrdinalIgnoreCase) && (string?)p!["value"] == value));
    }
    return Page(r, contacts);
});
app.MapPost("/v1.0/me/contactFolders/{id}/contacts", async (HttpRequest r, string id) =>
{
    var body = await Body(r);
    mailbox.Folder(id);
    return Json(View(mailbox.Add(body, id, null), r.Query), "users('me')/contactFolders('" + id + "')/contacts/$entity", 201);
});
app.MapGet("/v1.0/me/contacts/{id}", (HttpRequest r, string id) => Json(View(mailbox.Contact(id), r.Query), "users('me')/contacts/$entity"));
app.MapMethods("/v1.0/me/contacts/{id}", ["PATCH"], async (HttpRequest r, string id) =>
{
    var body = await Body(r);
    var contact = mailbox.Contact(id);
    var ifMatch = r.Headers.IfMatch.ToString();
    if (ifMatch.Length > 0 && ifMatch != "*" && ifMatch != (string?)contact["@odata.etag"])
        throw new GraphError(412, "ErrorIrresolvableConflict", "The change key does not match the item's current change key.");
    Mailbox.Apply(contact, body);
    return Json(View(contact, r.Query), "users('me')/contacts/$entity");
});
app.MapPost("/v1.0/me/translateExchangeIds", async (HttpRequest r) =>
{
    var body = await Body(r);
    if (body["inputIds"] is not JsonArray ids || ids.Count is 0 or > 1000) throw new GraphError(400, "ErrorInvalidRequest", "inputIds must hold 1 to 1000 ids.");
    if ((string?)body["sourceIdType"] != "entryId" || (string?)body["targetIdType"] is not ("restImmutableEntryId" or "restId"))
        throw new GraphError(400, "ErrorInvalidRequest", "The stand-in translates entryId to restImmutableEntryId or restId only.");
    var results = ids.Select(x => (string?)x ?? "").Select(source => (JsonNode)(UrlTokenHex(source) is { } hex && mailbox.Classic.TryGetValue(hex, out var target) && mailbox.Contacts.ContainsKey(target)
        ? new JsonObject { ["sourceId"] = source, ["targetId"] = target }
        : new JsonObject { ["sourceId"] = source, ["errorDetails"] = new JsonObject { ["code"] = "ErrorItemNotFound", ["message"] = "Not found in this mailbox." } }));
    return Json(new JsonObject { ["value"] = new JsonArray(results.ToArray()) }, "Collection(microsoft.graph.convertIdResult)");
});

// ---- Sign-in ----
app.MapGet("/common/discovery/instance", (HttpRequest r) => Json(new JsonObject
{
    ["tenant_discovery_endpoint"] = Login + (Regex.Match(r.Query["authorization_endpoint"].ToString(), @"^https://[^/]+/([^/]+)/").Groups[1].Value is { Length: > 0 } t ? t : "common") + "/v2.0/.well-known/openid-configuration",
    ["api-version"] = "1.1",
    ["metadata"] = new JsonArray(new JsonObject { ["preferred_network"] = "login.microsoftonline.com", ["preferred_cache"] = "login.windows.net", ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net") })
}));
app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Json(new JsonObject
{
    ["issuer"] = Login + (tenant is "common" or "organizations" ? "{tenantid}" : tenant) + "/v2.0", ["authorization_endpoint"] = Login + tenant + "/oauth2/v2.0/authorize",
    ["token_endpoint"] = Login + tenant + "/oauth2/v2.0/token", ["response_modes_supported"] = new JsonArray("form_post"), ["response_types_supported"] = new JsonArray("code")
}));
app.MapGet("/{tenant}/oauth2/v2.0/authorize", async (HttpRequest r, string tenant) =>
{
    var q = r.Query;
    var redirect = q["redirect_uri"].ToString();
    // Only the application's own loopback listener is ever called.
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !uri.IsLoopback) return Results.Text("AADSTS50011: loopback redirect only\n", "text/plain", null, 400);
    Dictionary<string, string?> fields = new() { ["state"] = q["state"] };
    string? problem = q["response_type"] != "code" ? "unsupported_response_type" : q["client_id"].ToString().Length == 0 ? "invalid_request" : TenantProblem(tenant);
    if (problem is not null) { fields["error"] = problem.Split(':')[0]; fields["error_description"] = problem; }
    else
    {
        var code = UrlToken(RandomNumberGenerator.GetBytes(32));
        codes[code] = new(q["client_id"].ToString(), redirect, q["code_challenge"].ToString(), q["nonce"].ToString());
        fields["code"] = code;
        fields["client_info"] = ClientInfo();
    }
    // form_post: a browser would post this form to the redirect address; this server does it.
    using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
    using var answer = await http.PostAsync(redirect, new FormUrlEncodedContent(fields));
    return Results.Text($"Posted the sign-in {(problem is null ? "result" : "error")} to {redirect}: HTTP {(int)answer.StatusCode}\n", "text/plain");
});
app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest r, string tenant) =>
{
    var form = await r.ReadFormAsync();
    string clientId = form["client_id"].ToString(), nonce = "", tid = mailbox.Tenant;
    if (TenantProblem(tenant) is { } problem) return TokenError("invalid_request", problem);
    switch (form["grant_type"].ToString())
    {
        case "authorization_code":
            if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != clientId || grant.RedirectUri != form["redirect_uri"])
                return TokenError("invalid_grant", "AADSTS70008: the code is unknown, used, or for another client or redirect address.");
            var verifier = form["code_verifier"].ToString();
            if (grant.Challenge.Length > 0 && grant.Challenge != UrlToken(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))))
                return TokenError("invalid_grant", "AADSTS501481: the code_verifier does not match the code_challenge.");
            nonce = grant.Nonce;
            break;
        case "refresh_token":
            // Refresh tokens carry their client, so they survive a restart of this server.
            JsonNode? refresh = null;
            try { refresh = JsonNode.Parse(FromUrlToken(form["refresh_token"].ToString())); } catch (Exception e) when (e is FormatException or JsonException) { }
            if ((string?)refresh?["cid"] != clientId || (string?)refresh?["tid"] != tid)
                return TokenError("invalid_grant", "AADSTS9002313: the refresh token is malformed or for another client.");
            break;
        default: return TokenError("unsupported_grant_type", "AADSTS70003: the grant type is not served by the stand-in.");
    }
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string oid = (string)mailbox.User["id"]!, upn = (string)mailbox.User["userPrincipalName"]!;
    var scopes = string.Join(' ', form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(x => x is not ("openid" or "profile" or "offline_access")));
    var id = new JsonObject { ["aud"] = clientId, ["iss"] = Login + tid + "/v2.0", ["iat"] = now, ["exp"] = now + 3600, ["name"] = (string?)mailbox.User["displayName"] ?? upn, ["oid"] = oid, ["preferred_username"] = upn, ["sub"] = UrlToken(SHA256.HashData(Encoding.UTF8.GetBytes(oid + clientId))), ["tid"] = tid, ["ver"] = "2.0" };
    if (nonce.Length > 0) id["nonce"] = nonce;
    var access = new JsonObject { ["aud"] = "https://graph.microsoft.com", ["iat"] = now, ["exp"] = now + 3600, ["appid"] = clientId, ["oid"] = oid, ["scp"] = scopes, ["tid"] = tid, ["uti"] = UrlToken(RandomNumberGenerator.GetBytes(16)) };
    return Json(new JsonObject
    {
        ["token_type"] = "Bearer", ["scope"] = scopes, ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = Jwt(access), ["id_token"] = Jwt(id), ["client_info"] = ClientInfo(),
        ["refresh_token"] = UrlToken(Encoding.UTF8.GetBytes(new JsonObject { ["cid"] = clientId, ["tid"] = tid, ["n"] = UrlToken(RandomNumberGenerator.GetBytes(16)) }.ToJsonString()))
    });
});

// Test hook: back to the data file's mailbox.
app.MapPost("/_standin/reset", () => { mailbox.Load(args[0]); codes.Clear(); return Results.NoContent(); });
app.MapFallback((HttpRequest r) => { throw new GraphError(501, "NotServed", $"{r.Method} {r.Path} is not served by the stand-in."); });
app.Run();
return 0;

// A GUID tenant must be the mailbox's; the multi-tenant names accept its work account.
string? TenantProblem(string tenant) => tenant is "organizations" or "common" || string.Equals(tenant, mailbox.Tenant, StringComparison.OrdinalIgnoreCase) ? null
    : "invalid_tenant: AADSTS90002: tenant '" + tenant + "' is not this stand-in's tenant.";
string ClientInfo() => UrlToken(Encoding.UTF8.GetBytes(new JsonObject { ["uid"] = (string?)mailbox.User["id"], ["utid"] = mailbox.Tenant }.ToJsonString()));
IResult Page(HttpRequest r, IEnumerable<JsonObject> items)
{
    int top = int.TryParse(r.Query["$top"], out var t) && t > 0 ? t : mailbox.PageSize, skip = int.TryParse(r.Query["$skip"], out var s) && s > 0 ? s : 0;
    var all = items.ToList();
    var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(x => (JsonNode)View(x, r.Query)).ToArray()) };
    // As Graph does: the same query with a $skip past this page.
    var rest = (r.QueryString.Value ?? "").TrimStart('?').Split('&').Where(x => x.Length > 0 && !Regex.IsMatch(x, @"^(\$|%24)skip=", RegexOptions.IgnoreCase));
    if (skip + top < all.Count) page["@odata.nextLink"] = "https://graph.microsoft.com" + r.Path.ToUriComponent() + "?" + string.Join("&", rest.Append("$skip=" + (skip + top)));
    return Json(page, "Collection");
}

static JsonObject View(JsonObject item, IQueryCollection q)
{
    var select = q["$select"].ToString() is { Length: > 0 } s ? s.Split(',', StringSplitOptions.TrimEntries) : null;
    var result = new JsonObject();
    foreach (var (key, value) in item)
        if (key != "singleValueExtendedProperties" && (select is null || key is "id" or "@odata.etag" || select.Contains(key, StringComparer.OrdinalIgnoreCase)))
            result[key] = value?.DeepClone();
    if (q["$expand"].ToString() is { Length: > 0 } expand)
    {
        // singleValueExtendedProperties($filter=id eq '...' or id eq '...'), nothing else.
        var m = Regex.Match(expand, @"^singleValueExtendedProperties\(\$filter=(id eq '(?:[^']|'')*'(?: or id eq '(?:[^']|'')*')*)\)$", RegexOptions.IgnoreCase);
        if (!m.Success) throw new GraphError(400, "BadRequest", "$expand not served by the stand-in: " + expand);
        var ids = Regex.Matches(m.Groups[1].Value, @"id eq '((?:[^']|'')*)'").Select(x => x.Groups[1].Value.Replace("''", "'")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var found = Extended(item).Where(p => ids.Contains((string?)p!["id"] ?? "")).Select(p => p!.DeepClone()).ToArray();
        if (found.Length > 0) result["singleValueExtendedProperties"] = new JsonArray(found);
    }
    return result;
}
static IEnumerable<JsonNode?> Extended(JsonObject item) => item["singleValueExtendedProperties"] as JsonArray ?? [];
// Plain characters in the output (quotes in etags, '&' in links), as Graph writes them.
static string Text(JsonNode node) => node.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
static IResult Json(JsonObject body, string? context = null, int status = 200)
{
    if (context is not null) body.Insert(0, "@odata.context", Graph + "$metadata#" + context);
    return Results.Text(Text(body), "application/json; odata.metadata=minimal", Encoding.UTF8, status);
}
static async Task<JsonObject> Body(HttpRequest r) => (await JsonNode.ParseAsync(r.Body))?.AsObject() ?? throw new GraphError(400, "BadRequest", "Empty body.");
static IResult TokenError(string error, string description) => Results.Text(Text(new JsonObject { ["error"] = error, ["error_description"] = description }), "application/json", Encoding.UTF8, 400);
static string Jwt(JsonObject claims) => UrlToken("{\"typ\":\"JWT\",\"alg\":\"none\"}"u8.ToArray()) + "." + UrlToken(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".";
static string UrlToken(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static byte[] FromUrlToken(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4));
// entryId as the endpoint sends it: URL-safe base64 without padding, then the number of '='
// removed as one digit. Gives the id as upper-case hex, or null.
static string? UrlTokenHex(string s)
{
    if (s.Length < 2 || s[^1] is < '0' or > '2') return null;
    try { return Convert.ToHexString(FromUrlToken(s[..^1])); } catch (FormatException) { return null; }
}

sealed record Grant(string ClientId, string RedirectUri, string Challenge, string Nonce);
sealed class GraphError(int status, string code, string message) : Exception(message) { public int Status => status; public string Code => code; }

/// <summary>One mailbox: its user, folder tree and contacts, loaded from the data file.</summary>
sealed class Mailbox
{
    static readonly string[] ServerOwned = ["id", "parentFolderId", "changeKey", "@odata.etag", "@odata.context", "createdDateTime", "lastModifiedDateTime"];
    public string Tenant = "", RootId = "";
    public int PageSize = 10;
    public JsonObject User = [];
    public readonly List<JsonObject> Folders = [];
    public readonly Dictionary<string, JsonObject> Contacts = new(StringComparer.Ordinal);
    // Classic (MAPI) entry id as hex -> contact id, for translateExchangeIds.
    public readonly Dictionary<string, string> Classic = new(StringComparer.OrdinalIgnoreCase);
    int counter;

    public void Load(string path)
    {
        var data = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Folders.Clear(); Contacts.Clear(); Classic.Clear(); counter = 0;
        Tenant = (string)data["tenantId"]!;
        User = data["user"]!.DeepClone().AsObject();
        PageSize = (int?)data["pageSize"] ?? 10;
        RootId = NewId();
        foreach (var folder in data["folders"]!.AsArray()) AddFolder(folder!.AsObject(), RootId);
    }
    void AddFolder(JsonObject folder, string parent)
    {
        var id = (string?)folder["id"] ?? NewId();
        Folders.Add(new JsonObject { ["id"] = id, ["displayName"] = (string?)folder["displayName"], ["parentFolderId"] = parent });
        foreach (var node in folder["contacts"] as JsonArray ?? [])
        {
            var contact = node!.DeepClone().AsObject();
            var classic = (string?)contact["classicEntryId"];
            contact.Remove("classicEntryId");
            var added = Add(contact, id, (string?)contact["id"]);
            if (classic is not null) Classic[classic] = (string)added["id"]!;
        }
        foreach (var child in folder["childFolders"] as JsonArray ?? []) AddFolder(child!.AsObject(), id);
    }
    // Ids come from a counter, so the data file's folders and contacts get the same ids on every load.
    string NewId() => "AAMkAGI2" + Convert.ToBase64String(SHA256.HashData(BitConverter.GetBytes(++counter))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public IEnumerable<JsonObject> Children(string parent) => Folders.Where(x => (string?)x["parentFolderId"] == parent);
    public JsonObject Folder(string id) => Folders.FirstOrDefault(x => (string?)x["id"] == id) ?? throw Missing;
    public JsonObject Contact(string id) => Contacts.GetValueOrDefault(id) ?? throw Missing;
    static GraphError Missing => new(404, "ErrorItemNotFound", "The specified object was not found in the store.");
    public JsonObject Add(JsonObject body, string folderId, string? id)
    {
        var contact = new JsonObject { ["id"] = id ?? NewId(), ["createdDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["parentFolderId"] = folderId };
        // Graph fills a missing display name from the name parts.
        if (body["displayName"] is null) contact["displayName"] = string.Join(" ", new[] { "givenName", "surname" }.Select(x => (string?)body[x]).Where(x => !string.IsNullOrEmpty(x)));
        Apply(contact, body);
        return Contacts[(string)contact["id"]!] = contact;
    }
    /// <summary>Writes the sent properties over the stored ones (extended properties by id) and
    /// gives the contact a new change key and etag.</summary>
    public static void Apply(JsonObject contact, JsonObject body)
    {
        foreach (var (key, value) in body)
            if (key == "singleValueExtendedProperties")
            {
                if (contact[key] is not JsonArray stored) contact[key] = stored = [];
                foreach (var property in value as JsonArray ?? throw new GraphError(400, "BadRequest", key + " must be an array."))
                {
                    var id = (string?)property?["id"] ?? throw new GraphError(400, "BadRequest", "An extended property needs an id.");
                    if (stored.FirstOrDefault(x => string.Equals((string?)x!["id"], id, StringComparison.OrdinalIgnoreCase)) is { } old) old["value"] = property!["value"]?.DeepClone();
                    else stored.Add(property!.DeepClone());
                }
            }
            else if (!ServerOwned.Contains(key)) contact[key] = value?.DeepClone();
        var changeKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        contact["changeKey"] = changeKey;
        contact["@odata.etag"] = "W/\"" + changeKey + "\"";
        contact["lastModifiedDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }
}
