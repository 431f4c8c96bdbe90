/*
 * Defines the enums and option classes a sync profile is built from. GraphOptions and
 * ContactFilter check their own settings in Validate and throw a ProfileException with a German
 * user message at the first rule broken. ContactFilter.Matches then decides for each SyncItem
 * whether a contact passes the role flags, building-number range and keyword range, while
 * non-contact items always pass.
 */
namespace ZALDATO.EasyOutlookSync.Contracts;

public enum EntityKind { Contact, Appointment }
public enum OutlookProvider { Classic, Microsoft365 }
public enum DomusProduct { DomusErp, Domus1000 }
public enum SyncDirection { Bidirectional, FromHvToOutlook, ExistingHvOnly }
public enum ConflictPolicy { Report, SourceWins, TargetWins }
public enum WriteSide { Source, Target }

public sealed class OutlookOptions
{
    public OutlookProvider Provider { get; init; }
    public GraphOptions Graph { get; init; } = new();
    public string ProfileName { get; init; } = "";
    public string ContactsFolderEntryId { get; init; } = "";
    public string ContactsFolderPath { get; init; } = "";
    public string CalendarFolderEntryId { get; init; } = "";
    public string CalendarFolderPath { get; init; } = "";
    public string ContactsStoreId { get; init; } = "";
    public string CalendarStoreId { get; init; } = "";
}

public sealed class GraphOptions
{
    public string ClientId { get; init; } = "";
    public string TenantId { get; init; } = "organizations";
    public string AccountId { get; init; } = "";
    public string UserId { get; init; } = "";
    public string UserName { get; init; } = "";
    public string ContactsFolderId { get; init; } = "";
    public string ContactsFolderPath { get; init; } = "";

    /// <summary>
    /// ClientId must parse as a non-empty GUID, and TenantId may be a GUID or one of the three
    /// well-known names. With requireAccount, AccountId and UserId must be non-blank and TenantId
    /// must be a real GUID, so "organizations" is accepted only when no account is required.
    /// </summary>
    public void Validate(bool requireAccount)
    {
        if (!Guid.TryParse(ClientId, out var clientId) || clientId == Guid.Empty)
        {
            throw new ProfileException("Bitte die Application (Client) ID der Entra-App eintragen. Die Anleitung beschreibt die Registrierung als Desktopanwendung.");
        }
        if (!Guid.TryParse(TenantId, out _) && TenantId is not ("organizations" or "common" or "consumers"))
        {
            throw new ProfileException("Bitte eine gültige Tenant-ID oder organizations, common beziehungsweise consumers eintragen.");
        }
        if (requireAccount && (string.IsNullOrWhiteSpace(AccountId) || string.IsNullOrWhiteSpace(UserId) || !Guid.TryParse(TenantId, out _)))
        {
            throw new ProfileException("Bitte zuerst mit Microsoft anmelden. Das Profil muss eindeutig an das bestätigte Microsoft-Konto und seinen Mandanten gebunden sein.");
        }
        // Length caps are 512 characters for the account and user IDs and 2048 for the folder ID.
        if (AccountId.Length > 512 || UserId.Length > 512 || ContactsFolderId.Length > 2048)
        {
            throw new ProfileException("Ungültige Microsoft-365-Kennung.");
        }
    }
}

public sealed class EntityOptions
{
    public bool Enabled { get; init; } = true;
    public SyncDirection Direction { get; init; } = SyncDirection.FromHvToOutlook;
}

public sealed class ContactFilter
{
    public bool IncludeContactPersons { get; init; }
    /// <summary>
    /// Null leaves this role unfiltered. True or false requires the item's flag to equal it, as
    /// MatchesFlag does.
    /// </summary>
    public bool? Tenant { get; init; }
    public bool? Owner { get; init; }
    public bool? Creditor { get; init; }
    public bool? Debtor { get; init; }
    public bool? Vacancy { get; init; }
    public long? FromBuilding { get; init; }
    public long? ToBuilding { get; init; }
    public string? FromKeyword { get; init; }
    public string? ToKeyword { get; init; }

    public void Validate()
    {
        // The bounds are compared only when both are set. Keywords use the same case-insensitive
        // ordinal comparison as Matches.
        if (FromBuilding is not null && ToBuilding is not null && FromBuilding > ToBuilding)
        {
            throw new ProfileException("Die erste Objektnummer darf nicht größer als die letzte sein.");
        }
        if (FromKeyword is not null && ToKeyword is not null && StringComparer.OrdinalIgnoreCase.Compare(FromKeyword, ToKeyword) > 0)
        {
            throw new ProfileException("Der erste Suchbegriff darf nicht hinter dem letzten liegen.");
        }
    }

    public bool Matches(SyncItem item)
    {
        if (item.Kind is not EntityKind.Contact)
        {
            return true;
        }

        // Unless IncludeContactPersons is set, only items whose PersonId is empty or "0" pass.
        if (!IncludeContactPersons)
        {
            var personId = item.Value("PersonId");
            if (personId is not ("" or "0"))
            {
                return false;
            }
        }

        if (!MatchesFlag(Tenant, item.Flag("IsTenant")) || !MatchesFlag(Owner, item.Flag("IsOwner")) || !MatchesFlag(Creditor, item.Flag("IsCreditor")) || !MatchesFlag(Debtor, item.Flag("IsDebtor")) || !MatchesFlag(Vacancy, item.Flag("IsVacancy")))
        {
            return false;
        }
        // BuildingNumbers is a comma-separated list, non-numeric entries are skipped, and the item
        // passes if any number lies in the inclusive range. For example, "3,x,12" with bounds 10
        // to 20 passes through 12, and an empty list fails whenever a bound is set.
        if ((FromBuilding is not null || ToBuilding is not null) && !item.Value("BuildingNumbers").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.TryParse(x, out var v) ? (long?)v : null).Any(x => x is not null && (FromBuilding is null || x >= FromBuilding) && (ToBuilding is null || x <= ToBuilding)))
        {
            return false;
        }
        // Both keyword bounds are inclusive, so "Meier" passes with From "m" and To "n".
        var keyword = item.Value("Keyword");
        return (FromKeyword is null || StringComparer.OrdinalIgnoreCase.Compare(keyword, FromKeyword) >= 0)
            && (ToKeyword is null || StringComparer.OrdinalIgnoreCase.Compare(keyword, ToKeyword) <= 0);
    }

    private static bool MatchesFlag(bool? requested, bool actual) => requested is null || requested == actual;
}
