/*
 * Walks each Outlook store in a session depth-first and flattens its folder tree into one list of
 * OutlookFolderInfo entries, each naming its parent by entry ID. Read loops over the stores and
 * hands each root folder to Visit, which adds a folder's entry before recursing into its children,
 * so a parent comes before its subfolders. COM failures become placeholder entries or warnings
 * rather than stopping the walk, and every call shares the visited set and the result list.
 */
using System.Runtime.InteropServices;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Outlook.Com;

internal sealed class OutlookFolderEnumerator
{
    private CancellationToken cancellation;

    private readonly List<OutlookFolderInfo> result = [];

    /// <summary>
    /// Keys are store ID plus entry ID, so a folder reached twice, as in a cycle, is listed only
    /// once.
    /// </summary>
    private readonly HashSet<string> visited =
        new(StringComparer.OrdinalIgnoreCase);

    private const string Unavailable =
        "Dieser Bereich ist nicht zugänglich; die übrigen Ordner wurden weiter eingelesen.";

    public OutlookFolderEnumerator(CancellationToken token) => cancellation = token;

    internal IReadOnlyList<OutlookFolderInfo> Read(dynamic session)
    {
        cancellation.ThrowIfCancellationRequested();
        var stores = session.Stores;
        try
        {
            // COM collections are 1-based, so the loop runs from 1 through Count inclusive.
            for (int storeIndex = 1, storeCount = (int)stores.Count; storeIndex <= storeCount; storeIndex++)
            {
                cancellation.ThrowIfCancellationRequested();
                dynamic? store = null;
                dynamic? root = null;
                // Fallback label kept if DisplayName cannot be read, e.g. "Outlook-Datenspeicher
                // 2" for the second store.
                var storeName = "Outlook-Datenspeicher " + storeIndex;
                var storeId = "";
                try
                {
                    store = stores.Item(storeIndex);
                    storeName = (string)store.DisplayName;
                    storeId = (string)store.StoreID;
                    root = store.GetRootFolder();
                    Visit(root, storeId, "", storeName, 0);
                }
                catch (COMException)
                {
                    // A single placeholder entry stands for the whole store; its name is
                    // DisplayName if that read succeeded, otherwise the fallback label.
                    result.Add(new OutlookFolderInfo(
                        storeName, "", storeId, "Unavailable", "",
                        storeName, Unavailable));
                }
                finally
                {
                    Release(root);
                    Release(store);
                }
            }
        }
        finally
        {
            Release(stores);
        }
        return result;
    }

    private void Visit(
        dynamic folder, string storeId, string parentId, string fallbackPath, int depth)
    {
        cancellation.ThrowIfCancellationRequested();
        // ProfileException is not a COMException, so none of the handlers catch it and it aborts
        // the whole Read once depth passes 256 or 10,000 keyed folders are recorded.
        if (depth > 256 || visited.Count >= 10_000)
        {
            throw new ProfileException(
                "Die Outlook-Ordnerstruktur ist zu groß oder zyklisch. Bitte das gewählte Profil prüfen.");
        }
        var name = fallbackPath;
        var path = fallbackPath;
        var entryId = "";
        var kind = "Other";
        var warning = "";
        // Properties are read in order, so a failure keeps the values already read and leaves the
        // rest at their defaults. A folder whose EntryID fails is never deduplicated, and its
        // children get an empty parent ID.
        try
        {
            name = (string)folder.Name;
            path = (string)folder.FolderPath;
            entryId = (string)folder.EntryID;
            kind = (int)folder.DefaultItemType switch
            {
                0 => "Mail",
                1 => "Appointment",
                2 => "Contact",
                3 => "Task",
                5 => "Note",
                _ => "Other"
            };
        }
        catch (COMException)
        {
            warning = Unavailable;
        }
        if (entryId.Length > 0 && !visited.Add(storeId + "|" + entryId)) return;
        // The position is taken before recursion because children are appended after this entry,
        // and a later failure must update this same entry.
        var position = result.Count;
        result.Add(new OutlookFolderInfo(
            path, entryId, storeId, kind, parentId, name, warning));
        dynamic? children = null;
        try
        {
            children = folder.Folders;
            for (int childIndex = 1, childCount = (int)children.Count; childIndex <= childCount; childIndex++)
            {
                cancellation.ThrowIfCancellationRequested();
                dynamic? child = null;
                try
                {
                    child = children.Item(childIndex);
                    // The fallback path names the child by index: parent path P and index 3 give
                    // "P\Ordner 3".
                    Visit(child, storeId, entryId, path + "\\Ordner " + childIndex, depth + 1);
                }
                catch (COMException)
                {
                    result.Add(new OutlookFolderInfo(
                        path + "\\Nicht zugänglich (" + childIndex + ")", "", storeId,
                        "Unavailable", entryId, "Nicht zugänglicher Ordner",
                        Unavailable));
                }
                finally
                {
                    Release(child);
                }
            }
        }
        catch (COMException)
        {
            // A failure while reading the child list keeps this folder and any children already
            // added. Because the entry is replaced through a with expression, only its warning
            // changes.
            result[position] = result[position] with { Warning = Unavailable };
        }
        finally
        {
            Release(children);
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops the runtime wrapper's whole reference count. Null and non-COM
    /// values are ignored.
    /// </summary>
    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.FinalReleaseComObject(value);
    }
}
