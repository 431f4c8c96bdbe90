/*
 * A modal WPF dialog built entirely in code for choosing one Outlook folder of the asked kind. The
 * constructor fills the list with folders of that kind that have both an entry id and a store id,
 * sorted by path, and preselects the saved folder found through OutlookFolderSelection.Find.
 * "Auswählen" or a double-click set DialogResult to true, which closes the window, and the caller
 * then reads SelectedFolder. CheckOfflineSelection repeats the filter to confirm what the dialog
 * offers.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALDATO.EasyOutlookSync.Desktop;

/// <summary>
/// Lists the loaded folders of one kind (Contact or Appointment) for choosing one; the saved
/// folder starts selected. Areas that could not be read are named below the list.
/// </summary>
internal sealed class OutlookFolderBrowser : Window
{
    private readonly ListBox list = new();
    private readonly OutlookFolderInfo? saved;
    private readonly string kind;

    public OutlookFolderBrowser(IReadOnlyList<OutlookFolderInfo> folders, string kind, string savedId, string savedStore, bool classic)
    {
        this.kind = kind;
        Title = kind == "Contact" ? "Kontaktordner auswählen" : "Kalender auswählen";
        Icon = ApplicationBranding.Icon;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 820;
        Height = 640;
        // Same filter and order as the folder combo, which must find the chosen entry.
        foreach (var folder in folders.Where(x => x.Kind == kind && x.EntryId.Length > 0 && x.StoreId.Length > 0)
            .OrderBy(x => x.Path, StringComparer.CurrentCultureIgnoreCase))
            list.Items.Add(new ListBoxItem { Content = OutlookFolderSelection.DisplayName(folder), Tag = folder });
        // Selection matches Tags with Equals, so Find has to return one of the listed folders or
        // an equal value. When nothing is saved, nothing is selected, since every Tag is non-null.
        saved = OutlookFolderSelection.Find(folders, kind, savedId, savedStore, classic);
        list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(x => Equals(x.Tag, saved));
        if (list.SelectedItem is not null)
            list.Loaded += (_, _) => list.ScrollIntoView(list.SelectedItem);
        System.Windows.Automation.AutomationProperties.SetName(list, Title);

        // Warnings are collected from folders of every kind, not only the kind offered. The note
        // below names them only when the list is not empty, because an empty list takes
        // precedence.
        var unavailable = folders.Where(x => x.Warning.Length > 0).Select(x => OutlookFolderSelection.DisplayName(x) + ": " + x.Warning).ToArray();
        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 8, 0, 8),
            Text = list.Items.Count == 0 ? "Im gewählten Profil wurde kein passender Ordner gefunden." :
                unavailable.Length == 0 ? "Doppelklick oder „Auswählen“ übernimmt den Ordner." :
                "Nicht vollständig zugänglich:\n" + string.Join("\n", unavailable)
        };
        // The button starts disabled when no saved folder was preselected. IsDefault lets Enter
        // press it.
        var choose = new Button { Content = "Auswählen", IsDefault = true, Padding = new(14, 7, 14, 7), Margin = new(0, 0, 8, 0), IsEnabled = list.SelectedItem is not null };
        choose.Click += (_, _) => DialogResult = true;
        list.SelectionChanged += (_, _) => choose.IsEnabled = list.SelectedItem is not null;
        // A double-click with no selection, for example on empty space in the list, does nothing.
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not null)
                DialogResult = true;
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(choose);
        actions.Children.Add(new Button { Content = "Abbrechen", IsCancel = true, Padding = choose.Padding });
        DockPanel.SetDock(actions, Dock.Bottom);
        DockPanel.SetDock(note, Dock.Bottom);
        // Actions and note are docked to the bottom in that order, so the buttons sit lowest. The
        // list is added last and fills the remaining space.
        Content = new DockPanel { Margin = new(20), Children = { actions, note, list } };
    }

    /// <summary>
    /// This reflects the current selection even after Abbrechen, so the caller must check the
    /// dialog result first.
    /// </summary>
    public OutlookFolderInfo? SelectedFolder => (list.SelectedItem as ListBoxItem)?.Tag as OutlookFolderInfo;

    /// <summary>
    /// Preview check: only folders of the asked kind are offered, and the saved folder (matched
    /// with its store) starts selected.
    /// </summary>
    internal void CheckOfflineSelection(IReadOnlyList<OutlookFolderInfo> folders)
    {
        var offered = list.Items.Cast<ListBoxItem>().Select(x => (OutlookFolderInfo)x.Tag).ToArray();
        // The check fails when the count differs from the same filter, when a folder of another
        // kind is listed, when no saved folder was found, or when the selection is not the saved
        // folder.
        if (offered.Length != folders.Count(x => x.Kind == kind && x.EntryId.Length > 0 && x.StoreId.Length > 0) ||
            offered.Any(x => x.Kind != kind) || saved is null || SelectedFolder != saved)
            throw new InvalidOperationException("Die Ordnerauswahl zeigt falsche Ordner oder nicht den gespeicherten Ordner.");
    }
}
