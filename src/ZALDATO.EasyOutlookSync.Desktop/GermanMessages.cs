/*
 * Turns each JSON event line of the command-line program into one German log line. Event switches
 * on Code and pulls its values from the Details object, handing item events to Item. Property and
 * Text read properties case-insensitively and flatten any value to text, so an absent property or
 * an input that is not an object gives "" instead of an exception.
 */
using System.Text.Json;

namespace ZALDATO.EasyOutlookSync.Desktop;

/// <summary>
/// One German log line for each JSON line of the command-line program.
/// </summary>
public static class GermanMessages
{
    public static string Event(JsonElement value)
    {
        var details = Property(value, "Details");
        // Errors written before the run log exists carry the message at the top level.
        var message = Text(details, "Message") is { Length: > 0 } text ? text : Text(value, "Message");
        // Comparisons such as Ok == "false" also match JSON booleans, because Text returns the raw
        // text "false" for them. For "folders", anything but an array counts as 0 folders. An
        // unknown code gives "code: message", or the raw Details JSON when there is no message, or
        // only "code: " when Details is absent.
        return Text(value, "Code") switch
        {
            "error" => "Fehler: " + message,
            "info" => message,
            "done" => Text(details, "Ok") == "false" ? "Vorgang mit Fehlern beendet." : "Vorgang abgeschlossen.",
            "summary" => $"Ergebnis{(Text(details, "DryRun") == "true" ? " des Testlaufs" : "")}: {Text(details, "SourceRead")} DOMUS-Datensätze und {Text(details, "TargetRead")} Outlook-Einträge gelesen, {Text(details, "Created")} angelegt, {Text(details, "Updated")} aktualisiert, {Text(details, "Unchanged")} unverändert, {Text(details, "Skipped")} übersprungen, {Text(details, "Conflicts")} Konflikte, {Text(details, "Failed")} Fehler.",
            "folders" => $"{(details.ValueKind == JsonValueKind.Array ? details.GetArrayLength() : 0)} Outlook-Ordner und Bereiche gelesen.",
            "probe" => "Verbindung geprüft: " + Text(details, "Source") + (Text(details, "Mailbox") is { Length: > 0 } mailbox ? " · " + mailbox : ""),
            "database-verified" => "Datenbank geprüft. Version: " + Text(details, "Version"),
            "item" => Item(details),
            "microsoft365-migration" => $"Übernahme nach Microsoft 365{(Text(details, "Preview") == "true" ? " (Prüfung)" : "")}: {Text(details, "Contacts")} Kontaktzuordnungen{(Text(details, "Completed") == "true" ? " übernommen." : ".")}",
            var code => code + ": " + (message.Length > 0 ? message : details.ValueKind == JsonValueKind.Undefined ? "" : details.GetRawText())
        };
    }

    /// <summary>
    /// A sync event. Its own Message is German except for the write side of created/updated and
    /// the pending-reconciliation text.
    /// </summary>
    private static string Item(JsonElement item)
    {
        var kind = Text(item, "Kind") switch { "Contact" => "Kontakt", "Appointment" => "Termin", _ => "Eintrag" };
        // For example Kind "Contact", SourceId "2-1" and TargetId "AB" give "Kontakt 2-1 (Outlook
        // AB)". An empty id is simply left out.
        var subject = kind + (Text(item, "SourceId") is { Length: > 0 } source ? " " + source : "") +
            (Text(item, "TargetId") is { Length: > 0 } target ? " (Outlook " + target + ")" : "");
        // For created and updated events the Message field names the written side. "Source" means
        // DOMUS, and every other value is taken as Outlook.
        var side = Text(item, "Message") == "Source" ? "in DOMUS" : "in Outlook";
        var message = Text(item, "Message");
        // For "Ambiguous operation abc; …", splitting on spaces and semicolons gives "Ambiguous",
        // "operation", "abc", so index 2 is the id. The prefix guarantees that index exists.
        // Without the prefix, the event falls through to "subject: message".
        return Text(item, "Code") switch
        {
            "created" => $"{subject}: {side} angelegt.",
            "updated" => $"{subject}: {side} aktualisiert.",
            "would-create" => $"{subject}: würde {side} angelegt (Testlauf).",
            "would-update" => $"{subject}: würde {side} aktualisiert (Testlauf).",
            "trial-selection" => message,
            // The engine's text names the operation id, which --resolve-pending and
            // --discard-pending need.
            "pending-reconciliation" when message.StartsWith("Ambiguous operation ", StringComparison.Ordinal) => $"{subject}: Offener Vorgang {message.Split(' ', ';')[2]} ist nicht eindeutig abgeschlossen und wird nicht automatisch wiederholt. Mit --resolve-pending und geprüfter Datensatzkennung zuordnen oder mit --discard-pending verwerfen, wenn nachweislich nichts angelegt wurde.",
            _ => $"{subject}: {message}"
        };
    }

    /// <summary>
    /// Property names are matched case-insensitively: records write "Message", anonymous
    /// details "message".
    /// </summary>
    private static JsonElement Property(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object ? value.EnumerateObject().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value : default;

    /// <summary>
    /// A string is returned as is, null or absent as "", and anything else as raw JSON, so the
    /// number 5 becomes "5" and an object keeps its braces. With duplicate names differing in case,
    /// the first one found wins.
    /// </summary>
    private static string Text(JsonElement value, string name) => Property(value, name) switch
    {
        { ValueKind: JsonValueKind.String } text => text.GetString()!,
        { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null } => "",
        var other => other.GetRawText()
    };
}
