/*
 * Rewrites a contact's notes text so that it ends in one generated block between bracketed start
 * and end markers. Update first cuts out any earlier block together with the line break before it.
 * It then builds lines from the name parts of the second to fourth persons, from four mailing name
 * slots, and from a fixed set of labelled keys, and appends these as a new block. When no line
 * results, the text comes back with no block, so empty data removes an earlier block.
 */
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Outlook.Com;

public static class ManagedNotes
{
    private const string Start = "[EasyOutlookSync]";
    private const string End = "[/EasyOutlookSync]";

    public static string Update(
        string existing,
        IReadOnlyDictionary<string, string> data)
    {
        var startIndex = existing.IndexOf(Start, StringComparison.Ordinal);
        if (startIndex >= 0)
        {
            // The end marker is searched only after the start marker, so an end marker earlier in
            // the text is not matched; without an end the method throws rather than guess where
            // the block stops.
            var endIndex = existing.IndexOf(End, startIndex + Start.Length, StringComparison.Ordinal);
            if (endIndex < 0)
                throw new WriteRejectedException("Der verwaltete Notizblock des Kontakts ist unvollständig.");
            // Dropping the line break before the start marker keeps repeated updates from piling
            // up blank lines, because the append below always adds one before the marker.
            if (startIndex >= Environment.NewLine.Length &&
                existing.AsSpan(startIndex - Environment.NewLine.Length, Environment.NewLine.Length)
                    .SequenceEqual(Environment.NewLine))
            {
                startIndex -= Environment.NewLine.Length;
            }

            // Only the first block is removed: "Note\r\n[EasyOutlookSync]…[/EasyOutlookSync]"
            // becomes "Note" on Windows.
            existing = existing.Remove(startIndex, endIndex + End.Length - startIndex);
        }

        List<string> lines = [];
        // The loop starts at Second, so unsuffixed name keys are not written here; missing or
        // empty parts are skipped, so only "Dr." and "Meier" give "Dr. Meier".
        foreach (var suffix in new[] { "Second", "Third", "Fourth" })
        {
            var parts = new[]
            {
                data.GetValueOrDefault("AddressSalutation" + suffix),
                data.GetValueOrDefault("Title" + suffix),
                data.GetValueOrDefault("FirstName" + suffix),
                data.GetValueOrDefault("LastName" + suffix)
            }.Where(static x => !string.IsNullOrEmpty(x));
            var line = string.Join(" ", parts);
            if (line.Length > 0)
                lines.Add(line);
        }

        // The empty suffix makes this loop also cover the unsuffixed mailing name keys.
        foreach (var suffix in new[] { "", "Second", "Third", "Fourth" })
        {
            var parts = new[]
            {
                data.GetValueOrDefault("MailingAddressSalutation" + suffix),
                data.GetValueOrDefault("MailingTitle" + suffix),
                data.GetValueOrDefault("MailingFirstName" + suffix),
                data.GetValueOrDefault("MailingLastName" + suffix)
            }.Where(static x => !string.IsNullOrEmpty(x));
            var line = string.Join(" ", parts);
            if (line.Length > 0)
                lines.Add("Postanschrift: " + line);
        }

        var labels = new Dictionary<string, string>
        {
            ["Salutation"] = "Anrede",
            ["SalutationSecond"] = "Anrede 2",
            ["SalutationThird"] = "Anrede 3",
            ["SalutationFourth"] = "Anrede 4",
            ["District"] = "Ortsteil",
            ["MailingSalutation"] = "Postanschrift – Briefanrede",
            ["MailingSalutationSecond"] = "Postanschrift – Briefanrede 2",
            ["MailingSalutationThird"] = "Postanschrift – Briefanrede 3",
            ["MailingSalutationFourth"] = "Postanschrift – Briefanrede 4",
            ["AddressSalutation"] = "Anschriftanrede",
            ["MailingAddressSalutation"] = "Postanschrift – Anschriftanrede",
            ["ErpAdditionalAddresses"] = "Weitere DOMUS-Anschriften",
            ["MailingDistrict"] = "Postanschrift – Ortsteil",
            ["PersonInfo"] = "Ansprechpartner – Information",
            ["AlternateAddressFirst"] = "Abweichende Adresse 1",
            ["AlternateAddressSecond"] = "Abweichende Adresse 2",
            ["AlternateAddressThird"] = "Abweichende Adresse 3",
            ["AlternateAddressFourth"] = "Abweichende Adresse 4",
            ["BuildingNumbers"] = "Objektnummern",
            ["ErpAdditionalCommunications"] = "Weitere DOMUS-Kommunikationen"
        };
        foreach (var (key, label) in labels)
        {
            // Keys that are absent or hold an empty value add no line.
            if (data.TryGetValue(key, out var value) && value.Length > 0)
                lines.Add(label + ": " + value);
        }

        // Returning the text unchanged here is what deletes an earlier block when the data yields
        // nothing.
        if (lines.Count == 0)
            return existing;
        // If the remaining text is empty, the result begins with a line break before the start
        // marker.
        return existing + Environment.NewLine + Start + Environment.NewLine + string.Join(Environment.NewLine, lines) +
               Environment.NewLine + End;
    }
}
