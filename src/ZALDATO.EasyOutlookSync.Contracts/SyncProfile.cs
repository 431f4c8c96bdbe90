using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ZALDATO.EasyOutlookSync.Contracts;

public sealed class SyncProfile
{
    /// <summary>
    /// Enums as names, PascalCase members; unknown members are refused, so a typo never falls back
    /// to a default silently.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    public string Id { get; init; } = "";
    public DomusProduct Product { get; init; }
    public string SourceInstanceId { get; init; } = "";
    public string StateDirectory { get; set; } = "state";
    public string LogDirectory { get; set; } = "logs";
    public int TimeoutSeconds { get; init; } = 3_600;
    public int TaskIntervalMinutes { get; init; } = 60;
    public bool AdoptLegacyIds { get; init; }
    public bool EditContactTitle { get; init; }
    public bool UseTrialEdition { get; init; }
    public ConflictPolicy InitialConflictPolicy { get; init; } = ConflictPolicy.Report;
    public ConflictPolicy ConflictPolicy { get; init; } = ConflictPolicy.Report;
    public DatabaseOptions Database { get; init; } = new();
    public OutlookOptions Outlook { get; init; } = new();
    public EntityOptions Contacts { get; init; } = new();
    public EntityOptions Appointments { get; init; } = new();
    public string? AppointmentUser { get; init; }
    public ContactFilter ContactFilter { get; init; } = new();

    /// <summary>Only DOMUS 1000 has appointments.</summary>
    [JsonIgnore]
    public bool SupportsAppointments => Product == DomusProduct.Domus1000;

    /// <summary>
    /// Appointments run only where the product has them and only through classic Outlook.
    /// </summary>
    public IEnumerable<EntityKind> EnabledKinds()
    {
        if (Contacts.Enabled) yield return EntityKind.Contact;
        if (Appointments.Enabled && SupportsAppointments && Outlook.Provider == OutlookProvider.Classic) yield return EntityKind.Appointment;
    }

    public EntityOptions Options(EntityKind kind) => kind == EntityKind.Contact ? Contacts : Appointments;

    /// <summary>
    /// With all flags false an incomplete profile can still be saved; the flags demand the
    /// connection, the target folders and the confirmed Microsoft account for a run.
    /// </summary>
    public void Validate(DomusProduct product, bool requireConnection, bool requireFolders, bool requireAccount)
    {
        if (Product != product) throw new ProfileException("Das ausgewählte Profil gehört zum anderen DOMUS-System.");
        // The id names log and state files, so it stays a plain file-name part.
        if (!Regex.IsMatch(Id, "^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant)) throw new ProfileException("Die Profilkennung darf nur Buchstaben, Ziffern, '-' und '_' enthalten (höchstens 64 Zeichen).");
        if (string.IsNullOrWhiteSpace(SourceInstanceId)) throw new ProfileException("Bitte die Datenquelle benennen.");
        if (TimeoutSeconds is < 1 or > 86_400 || TaskIntervalMinutes is < 1 or > 1_440) throw new ProfileException("Zeitlimit oder Aufgabenintervall liegt außerhalb des erlaubten Bereichs.");
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(Database.TimeZoneId, out _)) throw new ProfileException("Die Zeitzone der Datenbank ist auf diesem Rechner unbekannt.");
        if (requireConnection && string.IsNullOrWhiteSpace(Database.CredentialFile) && string.IsNullOrWhiteSpace(Database.ConnectionStringEnvironmentVariable))
            throw new ProfileException("Bitte die Datenbankverbindung eintragen.");
        // The trial edition selects its own contacts and ignores the filter.
        if (!UseTrialEdition) ContactFilter.Validate();
        if (Outlook.Provider == OutlookProvider.Microsoft365) Outlook.Graph.Validate(requireAccount);
        if (!requireFolders) return;
        var kinds = EnabledKinds().ToArray();
        if (kinds.Length == 0) throw new ProfileException("Bitte Kontakte oder Termine für den Abgleich aktivieren.");
        if (kinds.Contains(EntityKind.Contact) && (Outlook.Provider == OutlookProvider.Microsoft365 ? Outlook.Graph.ContactsFolderId : Outlook.ContactsFolderEntryId).Length == 0)
            throw new ProfileException("Bitte einen Outlook-Kontaktordner auswählen.");
        if (kinds.Contains(EntityKind.Appointment) && Outlook.CalendarFolderEntryId.Length == 0)
            throw new ProfileException("Bitte einen Outlook-Kalenderordner auswählen.");
    }
}

public sealed class DatabaseOptions
{
    public string ConnectionStringEnvironmentVariable { get; init; } = "";
    public string CredentialFile { get; init; } = "";
    public string ExpectedVersion { get; init; } = "";
    // The Windows id, as the desktop lists the zones; .NET finds it on other systems too.
    public string TimeZoneId { get; init; } = "W. Europe Standard Time";
    public string SqlSchema { get; init; } = "dbo";
    public int CommandTimeoutSeconds { get; init; } = 30;
    public Dictionary<string, int> ErpCommunicationTypes { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Set at run time from the protected credential file; never stored in the profile.</summary>
    [JsonIgnore]
    public Func<string>? ConnectionStringResolver { get; set; }

    public string GetConnectionString()
    {
        var value = ConnectionStringResolver?.Invoke() ?? (ConnectionStringEnvironmentVariable.Length == 0 ? null : Environment.GetEnvironmentVariable(ConnectionStringEnvironmentVariable));
        return string.IsNullOrWhiteSpace(value) ? throw new ProfileException("Die Datenbankverbindung fehlt. Bitte die Verbindung speichern oder die Umgebungsvariable setzen.") : value;
    }
}
