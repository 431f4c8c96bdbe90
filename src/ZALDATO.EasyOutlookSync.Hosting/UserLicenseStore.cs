/*
 * Verifies, stores and reads the per-user license key. UserLicenseVerifier turns a key into a
 * UserLicenseStatus: an empty key means the free edition, and rejected or expired keys raise
 * ProfileException. UserLicenseStore verifies a key before saving it and reports status by reading
 * the key back. ProtectedUserFile keeps the key as JSON encrypted with DPAPI for the current
 * Windows user and replaces the file through a temporary copy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeriousBit.Licensing;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Hosting;

public sealed record UserLicenseCredentials(string Key);

public sealed record UserLicenseStatus(bool Paid, DateTime? ExpiresOn)
{
    public const int FreeContactLimit = 50;

    /// <summary>
    /// A paid status shows its last valid day, or an unlimited note when no expiry is set. A free
    /// status shows the contact limit.
    /// </summary>
    public string Description => Paid ? $"Vollversion{(ExpiresOn is { } expiresOn ? $" · gültig bis einschließlich {expiresOn:dd.MM.yyyy}" : " · unbefristet")}"
                                    : $"Kostenlos · bis zu {FreeContactLimit} verwaltete Kontakte insgesamt";
}

public static class UserLicenseVerifier
{
    internal const string DeveloperName = "<DEVELOPER_NAME>";
    internal const string DeveloperSerial = "<DEVELOPER_SERIAL>";
    internal const string VerificationPublicKey = "<VERIFICATION_PUBLIC_KEY>";

    public static UserLicenseStatus Verify(string? key) => Verify(key, VerificationPublicKey, DateTime.Today);

    /// <summary>
    /// Null or whitespace keys are not an error; they yield the free status.
    /// </summary>
    internal static UserLicenseStatus Verify(string? key, string publicKey, DateTime today)
    {
        if (string.IsNullOrWhiteSpace(key)) return new(false, null);
        // Keys longer than 4096 characters or starting with "EOS1." are rejected with their own
        // message before the serials manager is created.
        if (key.Length > 4096 || key.Trim().StartsWith("EOS1.", StringComparison.Ordinal))
            throw new ProfileException("Bitte einen gültigen SeriousBit-Lizenzschlüssel der bisherigen EasyOutlookSync-Version eingeben. EOS1-Schlüssel werden nicht mehr verwendet.");
        try
        {
            using var manager = new SerialsManager(DeveloperName, DeveloperSerial) { PublicKey = publicKey };
            var trimmed = key.Trim();
            var swapped = new string(trimmed.Reverse().ToArray());
            // A key is accepted only if it validates and its character-reversed form does not.
            // Failure is routed through FormatException into the invalid-key message.
            if (!manager.IsValid(trimmed) || manager.IsValid(swapped)) throw new FormatException();
            DateTime? expires = manager.HasExpirationDate(trimmed) ? manager.GetExpirationDate(trimmed).Date : null;
            // Expiry compares dates only, so a key expiring on the 10th still validates on the
            // 10th and fails on the 11th.
            if (expires is { } limit && limit < today.Date)
                throw new ProfileException("Der Lizenzschlüssel ist abgelaufen. Bitte einen aktuellen Schlüssel hinterlegen oder die kostenlose Ausgabe wählen.");
            return new(true, expires);
        }
        catch (Exception exception) when (exception is SerialException or FormatException or CryptographicException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw new ProfileException("Der Lizenzschlüssel ist ungültig. Bitte den vollständigen SeriousBit-Schlüssel für EasyOutlookSync eingeben.");
        }
    }
}

public sealed class UserLicenseStore
{
    private readonly string directory;
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "JalriRo", "EasyOutlookSync", "Licensing");
    public UserLicenseStore(string? directory = null) => this.directory = Path.GetFullPath(directory ?? DefaultDirectory);
    /// <summary>
    /// A missing file reads as an empty key, which Status then reports as the free edition. A
    /// stored JSON null key throws.
    /// </summary>
    public UserLicenseCredentials Read() => (ProtectedUserFile.Read<UserLicenseCredentials>(Path.Combine(directory, "user.license")) ?? new(""))
    is { Key: not null } c ? c : throw new ProfileException("Die gespeicherten Lizenzdaten enthalten keinen Lizenzschlüssel. Bitte einen gültigen Schlüssel hinterlegen oder die kostenlose Ausgabe wählen.");
    public UserLicenseStatus Status() => UserLicenseVerifier.Verify(Read().Key);
    /// <summary>
    /// The trial flag short-circuits without touching the license file.
    /// </summary>
    public UserLicenseStatus Status(bool useTrialEdition) => useTrialEdition ? new(false, null) : Status();

    public void Save(string key)
    {
        // Verify throws for invalid or expired keys, so nothing is written. A whitespace key
        // passes as free and is stored trimmed as "".
        UserLicenseVerifier.Verify(key);
        ProtectedUserFile.Write(Path.Combine(directory, "user.license"), new UserLicenseCredentials(key.Trim()));
    }

    public void UseFreeEdition() => ProtectedUserFile.Write(Path.Combine(directory, "user.license"), new UserLicenseCredentials(""));
}

internal static class ProtectedUserFile
{
    /// <summary>
    /// Fixed extra entropy binds the DPAPI blob to this purpose in addition to the Windows user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalriRo.EasyOutlookSync.Licensing.v1");

    internal static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            // The decrypted plaintext is zeroed after deserializing. JSON "null" becomes a
            // JsonException, and decryption or JSON failures surface as ProfileException.
            var decoded = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<T>(decoded) ?? throw new JsonException(); }
            finally { CryptographicOperations.ZeroMemory(decoded); }
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        { throw new ProfileException("Die geschützten Lizenzdaten sind beschädigt oder gehören zu einem anderen Windows-Benutzer. Bitte eine geprüfte Sicherung verwenden."); }
    }

    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The plaintext JSON is zeroed once it has been encrypted, even when Protect throws.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        byte[] encoded;
        try { encoded = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // A unique temporary name written with CreateNew and WriteThrough, then moved over the
        // target, means readers see either the old file or the complete new one.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(encoded);
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
