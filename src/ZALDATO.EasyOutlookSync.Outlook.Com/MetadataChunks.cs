/*
 * Splits a string into pieces of at most 200 characters without separating a surrogate pair, and
 * throws when more than 1000 pieces result; an empty string gives an empty list.
 */
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Outlook.Com;

public static class MetadataChunks
{
    public static IReadOnlyList<string> Split(string value)
    {
        List<string> chunks = [];
        var offset = 0;
        while (offset < value.Length)
        {
            var length = Math.Min(200, value.Length - offset);
            // With 201 characters where the 200th is a high surrogate, the first piece gets 199
            // and the pair moves to the second.
            if (offset + length < value.Length && char.IsHighSurrogate(value[offset + length - 1]))
                length--;

            chunks.Add(value.Substring(offset, length));
            offset += length;
        }

        if (chunks.Count > 1000)
            throw new WriteRejectedException("Die Outlook-Zuordnungsdaten überschreiten die Größenbegrenzung.");

        return chunks;
    }
}
