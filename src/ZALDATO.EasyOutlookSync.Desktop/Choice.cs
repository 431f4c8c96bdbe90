namespace ZALDATO.EasyOutlookSync.Desktop;

public sealed record Choice<T>(string Text, T Value)
{
    /// <summary>
    /// Lists and combo boxes show Text instead of the record dump.
    /// </summary>
    public override string ToString() => Text;
}

public sealed record FolderChoice(string Text, string EntryId, string StoreId, bool Available = true)
{
    public override string ToString() => Text;
}
