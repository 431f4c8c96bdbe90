/*
 * Signs a user in through MSAL with the system browser and supplies Graph access tokens for the
 * account stored in the profile options. SignInAsync runs the interactive flow and confirms the
 * account through /me, returning identifiers for the profile. GetTokenAsync only acquires silently
 * and checks that tenant and account still match, so automatic runs never show a dialog. The MSAL
 * token cache lives in a per-client-ID file encrypted with Windows DPAPI for the current user.
 * BeforeAccess takes a file lock and loads the cache, and AfterAccess writes it back by atomic
 * replace and releases the lock, so the two callbacks work as a pair. MSAL errors become
 * ProfileException.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Identity.Client;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Outlook.Graph;

public sealed record MicrosoftAccount(string AccountId, string TenantId, string UserId, string UserName);

public sealed class MicrosoftAuthentication
{
    private static readonly string[] Scopes = ["User.Read", "Contacts.ReadWrite"];
    /// <summary>
    /// Extra DPAPI entropy that must be identical for Protect and Unprotect; changing it makes
    /// existing cache files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalriRo.EasyOutlookSync.Microsoft.Msal.v1");
    private readonly GraphOptions options;
    private readonly string cachePath;
    private readonly IPublicClientApplication app;
    /// <summary>
    /// Held from BeforeAccess until AfterAccess, or until BeforeAccess fails.
    /// </summary>
    private State.ProfileLock? cacheLock;

    public MicrosoftAuthentication(GraphOptions options, string? directory = null)
    {
        options.Validate(false); this.options = options;
        string root = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "JalriRo", "EasyOutlookSync", "Microsoft365");
        // The client ID is parsed as a GUID and written as 32 hex digits without hyphens, so each
        // client ID gets its own cache file. A non-GUID value throws here.
        cachePath = Path.Combine(root, Guid.Parse(options.ClientId).ToString("N") + ".msal");
        app = PublicClientApplicationBuilder.Create(options.ClientId).WithAuthority("https://login.microsoftonline.com/" + options.TenantId, true).WithRedirectUri("http://localhost").Build();
        app.UserTokenCache.SetBeforeAccess(BeforeAccess); app.UserTokenCache.SetAfterAccess(AfterAccess);
    }
    public async Task<MicrosoftAccount> SignInAsync(CancellationToken token)
    {
        try
        {
            // Uses the external browser rather than an embedded view and always shows account
            // selection.
            AuthenticationResult result = await app.AcquireTokenInteractive(Scopes).WithUseEmbeddedWebView(false).WithPrompt(Prompt.SelectAccount).ExecuteAsync(token).ConfigureAwait(false);
            using HttpClient http = new();
            using HttpRequestMessage request = new(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=id,userPrincipalName");
            request.Headers.Authorization = new("Bearer", result.AccessToken);
            using HttpResponseMessage response = await http.SendAsync(request, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new ProfileException("Das Microsoft-Konto konnte nicht bestätigt werden. Bitte die Graph-Berechtigung User.Read und die Mandantenrichtlinien prüfen.");
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            string userId = document.RootElement.GetProperty("id").GetString() ?? "";
            // Requires a non-empty Graph user id and a GUID tenant before anything is returned.
            if (string.IsNullOrEmpty(userId) || !Guid.TryParse(result.TenantId, out _)) throw new ProfileException("Die Microsoft-Kontokennung ist unvollständig.");
            // AccountId is the HomeAccountId identifier, the same value GetTokenAsync later looks
            // up. The user name falls back to MSAL's username when userPrincipalName is missing or
            // null.
            return new(result.Account.HomeAccountId.Identifier, result.TenantId, userId, document.RootElement.TryGetProperty("userPrincipalName", out JsonElement upn) ? upn.GetString() ?? result.Account.Username : result.Account.Username);
        }
        catch (MsalException ex) { throw AuthenticationError(ex); }
    }
    public async Task<string> GetTokenAsync(CancellationToken token)
    {
        options.Validate(true);
        try
        {
            IAccount account = (await app.GetAccountsAsync().ConfigureAwait(false)).SingleOrDefault(x => x.HomeAccountId.Identifier == options.AccountId) ?? throw new ProfileException("Für dieses Profil fehlt die Microsoft-Anmeldung. Bitte „Mit Microsoft anmelden“ verwenden.");
            AuthenticationResult silent = await app.AcquireTokenSilent(Scopes, account).ExecuteAsync(token).ConfigureAwait(false);
            // Tenant is compared ignoring case and account exactly. A mismatch means the cache
            // produced a token for a different identity than the profile.
            if (!string.Equals(silent.TenantId, options.TenantId, StringComparison.OrdinalIgnoreCase) || silent.Account.HomeAccountId.Identifier != options.AccountId) throw new ProfileException("Das Microsoft-Konto oder der Mandant weicht vom gespeicherten Profil ab.");
            return silent.AccessToken;
        }
        catch (MsalUiRequiredException) { throw new ProfileException("Microsoft verlangt eine erneute Anmeldung. Bitte „Mit Microsoft anmelden“ verwenden; der automatische Abgleich öffnet keinen Anmeldedialog."); }
        catch (MsalException ex) { throw AuthenticationError(ex); }
    }
    public async Task SignOutAsync()
    {
        // Removes only cache accounts matching the profile's AccountId; other accounts in the same
        // client-ID cache stay.
        foreach (IAccount account in (await app.GetAccountsAsync().ConfigureAwait(false)).Where(x => x.HomeAccountId.Identifier == options.AccountId)) await app.RemoveAsync(account).ConfigureAwait(false);
    }
    private void BeforeAccess(TokenCacheNotificationArgs args)
    {
        // The lock is taken before reading; when no file exists it stays held and MSAL starts with
        // an empty cache until AfterAccess.
        cacheLock = State.ProfileLock.Acquire(cachePath + ".lock");
        try
        {
            if (!File.Exists(cachePath)) return;
            byte[] encrypted = File.ReadAllBytes(cachePath);
            byte[] data = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            // The decrypted cache bytes are zeroed once MSAL has taken them, even if
            // deserialization throws.
            try { args.TokenCache.DeserializeMsalV3(data); } finally { CryptographicOperations.ZeroMemory(data); }
        }
        catch (CryptographicException)
        {
            // On failure the lock is released here, since the exception leaves the callback with
            // the field still set.
            cacheLock.Dispose();
            cacheLock = null;
            throw new ProfileException("Der geschützte Microsoft-Anmeldespeicher kann unter diesem Windows-Benutzer nicht gelesen werden.");
        }
        catch { cacheLock.Dispose(); cacheLock = null; throw; }
    }
    private void AfterAccess(TokenCacheNotificationArgs args)
    {
        try
        {
            // An unchanged cache skips the write, but the outer finally still releases the lock.
            if (!args.HasStateChanged) return;
            byte[] data = args.TokenCache.SerializeMsalV3();
            try
            {
                byte[] encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
                // A unique temporary name in the same directory lets CreateNew never clash. The
                // Move then replaces the cache as a rename, so readers see either the old or the
                // new file.
                string temporary = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        stream.Write(encrypted);
                        // Flush(true) forces the data to disk before the rename makes it the live
                        // cache.
                        stream.Flush(true);
                    }
                    File.Move(temporary, cachePath, overwrite: true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
        finally
        {
            // The null-conditional covers a lock that BeforeAccess already released.
            cacheLock?.Dispose();
            cacheLock = null;
        }
    }
    /// <summary>
    /// Includes MSAL's error code in the message so the cause can be told apart.
    /// </summary>
    private static ProfileException AuthenticationError(MsalException ex) => new("Die Microsoft-Anmeldung ist fehlgeschlagen (" + ex.ErrorCode + "). Bitte Client-ID, Mandant, Desktop-Umleitungsadresse http://localhost und die Freigabe der Graph-Berechtigungen prüfen.");
}
