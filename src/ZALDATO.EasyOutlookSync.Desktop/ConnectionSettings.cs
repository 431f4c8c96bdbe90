using System.Data.Common;

namespace ZALDATO.EasyOutlookSync.Desktop;

/// <summary>
/// The database connection as the form edits it: SQL Server for DOMUS ERP, an Access file through
/// OleDb for DOMUS 1000.
/// </summary>
public sealed class ConnectionSettings
{
    public string Server = "";
    public string Database = "";
    public string User = "";
    public string Password = "";
    public bool WindowsAuthentication = true;
    public bool TrustServerCertificate;
    public string Provider = "";
    public string Workgroup = "";

    /// <summary>
    /// An empty text gives the defaults of a new profile.
    /// </summary>
    public static ConnectionSettings Parse(string text, DomusProduct product)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new();
        DbConnectionStringBuilder builder;
        try { builder = new() { ConnectionString = text }; }
        catch (ArgumentException) { throw new ProfileException("Die gespeicherte Datenbankverbindung ist nicht lesbar. Bitte die Verbindung neu eingeben."); }
        string Value(string key) => builder.TryGetValue(key, out var value) ? Convert.ToString(value) ?? "" : "";
        bool Flag(string key) => Value(key).Trim().ToLowerInvariant() is "true" or "yes" or "sspi";
        return product == DomusProduct.DomusErp
            ? new() { Server = Value("Data Source"), Database = Value("Initial Catalog"), User = Value("User ID"), Password = Value("Password"), WindowsAuthentication = Flag("Integrated Security"), TrustServerCertificate = Flag("TrustServerCertificate") }
            : new() { Provider = Value("Provider"), Database = Value("Data Source"), Workgroup = Value("Jet OLEDB:System Database"), User = Value("User ID"), Password = Value("Password") };
    }

    /// <summary>
    /// The builder quotes values with ';', '"' or other special characters, so Parse reads them
    /// back exactly. Empty values are left out; an incomplete connection is refused unless
    /// allowIncomplete (saving a profile that is still being set up).
    /// </summary>
    public string Build(DomusProduct product, bool allowIncomplete)
    {
        var erp = product == DomusProduct.DomusErp;
        var integrated = erp && WindowsAuthentication;
        if (!allowIncomplete && (Database.Length == 0 || (erp ? Server.Length == 0 : Provider.Length == 0)))
            throw new ProfileException(erp ? "Bitte Server und Datenbank der SQL-Server-Verbindung eintragen." : "Bitte OleDb-Provider und Datenbankdatei eintragen.");
        if (!allowIncomplete && erp && !integrated && User.Length == 0)
            throw new ProfileException("Bitte einen SQL-Server-Benutzer eintragen oder die Windows-Anmeldung verwenden.");
        var builder = new DbConnectionStringBuilder();
        void Add(string key, string value)
        {
            if (value.Length > 0)
                builder[key] = value;
        }
        if (erp)
        {
            Add("Data Source", Server);
            Add("Initial Catalog", Database);
        }
        else
        {
            Add("Provider", Provider);
            Add("Data Source", Database);
            Add("Jet OLEDB:System Database", Workgroup);
        }
        // Windows authentication sends no user or password.
        if (!integrated)
        {
            Add("User ID", User);
            Add("Password", Password);
        }
        if (erp)
        {
            Add("Integrated Security", integrated ? "True" : "False");
            Add("TrustServerCertificate", TrustServerCertificate ? "True" : "False");
        }
        return builder.ConnectionString;
    }
}
