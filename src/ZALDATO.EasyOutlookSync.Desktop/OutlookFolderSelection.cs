namespace ZALDATO.EasyOutlookSync.Desktop;

public static class OutlookFolderSelection
{
    /// <summary>
    /// The saved folder of this kind, or null. Classic Outlook repeats entry ids across stores,
    /// so there the store id must match too; Microsoft 365 folder ids are unique in the mailbox.
    /// </summary>
    public static OutlookFolderInfo? Find(IReadOnlyList<OutlookFolderInfo> folders, string kind, string entryId, string storeId, bool classic) =>
        entryId.Length == 0 ? null : folders.FirstOrDefault(x => x.Kind == kind && x.EntryId == entryId && x.StoreId.Length > 0 && (!classic || x.StoreId == storeId));

    public static string DisplayName(OutlookFolderInfo folder) => folder.Path.Length > 0 ? folder.Path : folder.Name;
}
