/*
 * Builds and runs the main settings window for one product. The constructor assembles six tab
 * pages in code from small layout helpers and registers every input control in the fields
 * dictionary under a string key; all later reads and writes go through that key. Fill copies a
 * SyncProfile into the controls with the loading flag set, and ReadProfile and CurrentConnection
 * read the controls back. SaveProfile writes the profile and, when protection is on, a separate
 * credential file. ExecuteAsync saves first, passes the saved profile path and a command name to
 * CliRunner, and folds the returned events back into the form, the log and the folder lists, while
 * a non-null cancellation source marks the window as busy. RunOfflineChecks and RunManualCapture
 * fill the same form with sample values to check save and load round trips and to write
 * screenshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Hosting;
using Microsoft.Win32;

namespace ZALDATO.EasyOutlookSync.Desktop;

public sealed partial class MainForm : Window
{
    /// <summary>
    /// One row of the log grid. Time is already formatted text, produced by AppendLog with the
    /// current culture, so the grid shows it without any conversion or binding format.
    /// </summary>
    private sealed record LogEntry(string Time, string Message);

    /// <summary>
    /// Fixed at construction. It decides which rows exist (server and schema rows or provider and
    /// workgroup rows, calendar rows), the per-product data folder, the titles, and the product
    /// check in LoadProfile.
    /// </summary>
    private readonly DomusProduct product;
    /// <summary>
    /// Set for preview windows. It skips the last-profile pointer, the registry profile lookup,
    /// message boxes, save prompts and the scheduled-task upgrade, and shows a fixed license text
    /// instead of reading the stored license.
    /// </summary>
    private readonly bool testMode;
    /// <summary>
    /// Maps each row key to its control. Get, Txt, Check, SetText and Select all index into it, so
    /// a key that does not exist for this product throws KeyNotFoundException unless the caller
    /// uses TryGetValue or ContainsKey first.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> fields = new(StringComparer.Ordinal);
    /// <summary>
    /// These six sub-grids are assigned in BuildOutlook. UpdateOutlookProvider and
    /// UpdateFolderDetails switch their Visibility, so neither method may run before BuildOutlook
    /// has created them.
    /// </summary>
    private Grid classicSettings;
    private Grid microsoftSettings;
    private Grid microsoftMigrationSettings;
    private Grid classicFolderNames;
    private Grid classicFolderDetails;
    private Grid microsoftFolderDetails;
    /// <summary>
    /// Shown in the ProfileFile row. UpdateCaption sets it to the full profile path, or to a
    /// not-saved text while profilePath is null.
    /// </summary>
    private readonly TextBlock profileLabel = new() { TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid log = new();
    /// <summary>
    /// The grid is bound to this collection in BuildLog. AppendLog only adds to and trims the
    /// collection, and the grid follows through collection change notifications.
    /// </summary>
    private readonly ObservableCollection<LogEntry> logEntries = new();
    /// <summary>
    /// Collects every button that starts a command, including the folder browse buttons. SetBusy
    /// disables them together while a command runs, so a second command cannot be started from the
    /// window.
    /// </summary>
    private readonly List<Button> operationButtons = [];
    /// <summary>
    /// Holds the new, open, save and save-as buttons. SetBusy disables them during a run, because
    /// switching or saving the profile then would change the file the running command reads.
    /// </summary>
    private readonly List<Button> toolbarButtons = [];
    /// <summary>
    /// Base for the default profile, state and log folders, and for relative paths until the
    /// profile has been saved once.
    /// </summary>
    private readonly string dataRoot;
    /// <summary>
    /// Non-null while ExecuteAsync or UpgradeScheduledTasksAsync is running. The Cancel button
    /// signals it, and NewProfile, OpenProfileDialog, BrowseFoldersAsync, ExecuteAsync and
    /// OnClosing return early or refuse while it is set.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Full path of the profile as last loaded or saved, and null for a new profile. Resolve and
    /// SaveProfile use its folder as the base for relative paths.
    /// </summary>
    private string? profilePath;
    /// <summary>
    /// Connection text as last loaded or saved. SaveProfile compares the current text against it to
    /// decide whether the credential file must be written again.
    /// </summary>
    private string storedConnection = "";
    /// <summary>
    /// Credential file reference as it stands in the profile file, relative to the profile's
    /// folder. It is empty when the connection was not protected.
    /// </summary>
    private string storedCredentialFile = "";
    /// <summary>
    /// True once a list-folders run returned a folder list. BrowseFoldersAsync loads the list on
    /// demand while this is false, and only a loaded list can mark a saved folder as not found.
    /// </summary>
    private bool foldersLoaded;
    /// <summary>
    /// Re-entrancy flag. It is set while folder combos are rebuilt or a choice is applied, so the
    /// SelectionChanged and id TextChanged handlers ignore changes made by code.
    /// </summary>
    private bool applyingFolder;
    /// <summary>
    /// Set while Fill and the path write-back in SaveProfile assign controls. MarkDirty and the
    /// handlers that clear cached folder paths or the folder list ignore changes made under it.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Unsaved-changes flag. It drives the asterisk in the title and the save prompts in
    /// ConfirmReplaceProfile and OnClosing.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Parsed connection of the loaded profile. CurrentConnection overwrites only the properties
    /// that have a control for this product, so any other parsed property keeps its value into
    /// Build.
    /// </summary>
    private ConnectionSettings connection = new();
    private Dictionary<string, int> erpCommunicationTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Account data from the profile. Only the client and tenant ids are edited in the form;
    /// ReadProfile writes the account, user id and user name back from this object unchanged.
    /// </summary>
    private GraphOptions microsoftAccount = new();
    /// <summary>
    /// Online contact folder id. The GraphFolderId box only mirrors it, and it changes only through
    /// ApplyFolder, Fill and PrepareMicrosoftDemo.
    /// </summary>
    private string graphFolderId = "";
    /// <summary>
    /// Display paths for the saved folders. They are saved with the profile, so names show before
    /// any folder list is loaded, and they are cleared when an id is edited by hand.
    /// </summary>
    private string classicContactFolderPath = "";
    private string classicCalendarFolderPath = "";
    private string graphContactFolderPath = "";
    /// <summary>
    /// Folder list from the last successful list-folders run, empty until then. Entries without an
    /// entry id or store id are kept for counting but never offered as choices.
    /// </summary>
    private IReadOnlyList<OutlookFolderInfo> availableFolders = [];
    /// <summary>
    /// Looked up in the resources on each access. FindResource throws when the key is missing, so
    /// the markup resources must define Accent and SecondaryText.
    /// </summary>
    private Brush Accent => (Brush)FindResource("Accent");
    private Brush SecondaryText => (Brush)FindResource("SecondaryText");

    /// <summary>
    /// previewFontSize overrides the markup font size. RunOfflineChecks uses it to build large-font
    /// preview windows.
    /// </summary>
    public MainForm(DomusProduct product, bool testMode = false, double? previewFontSize = null)
    {
        this.product = product;
        this.testMode = testMode;
        // Per-user local application data, one folder per product, holding profiles, state, logs
        // and the last-profile pointer.
        dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalriRo",
            "EasyOutlookSync",
            product.ToString());

        // Must run before any named markup element such as heading, tabs, runActions, cancelButton
        // or status is used below.
        InitializeComponent();
        if (previewFontSize is { } fontSize)
            FontSize = fontSize;
        // The automation name is fixed to the plain title, while Title later gains an asterisk
        // when the form has unsaved changes.
        AutomationProperties.SetName(this, WindowTitle);
        Icon = ApplicationBranding.Icon;
        heading.Text = ProductTitle;

        // Save runs through Guard so its ProfileException shows through ShowError. The other
        // toolbar actions handle their own errors or confirmations.
        toolbarButtons.Add(ActionButton("Neues Profil", (_, _) => NewProfile()));
        toolbarButtons.Add(ActionButton("Öffnen …", (_, _) => OpenProfileDialog()));
        toolbarButtons.Add(ActionButton("Speichern", (_, _) => Guard(() => SaveProfile())));
        toolbarButtons.Add(ActionButton("Speichern unter …", (_, _) => SaveAsDialog()));
        foreach (var button in toolbarButtons)
            profileActions.Children.Add(button);

        // Page order is fixed: Profil 0, Datenbank 1, Outlook 2, Synchronisation 3,
        // Aufgabenplanung 4, Protokoll last. SelectedIndex values and the capture page names
        // elsewhere depend on it.
        BuildGeneral();
        BuildDatabase();
        BuildOutlook();
        BuildSynchronization();
        BuildSchedule();
        BuildLog();

        // The async lambda becomes an async void handler. ExecuteAsync reports failures through
        // its own catch blocks, so nothing escapes to the dispatcher from the run itself.
        var preview = ActionButton("Testlauf", async (_, _) => await ExecuteAsync("once", true));
        preview.Background = Accent;
        preview.Foreground = Brushes.White;
        var execute = ActionButton("Synchronisieren", async (_, _) => await ExecuteAsync("once"));
        operationButtons.Add(preview);
        operationButtons.Add(execute);
        // Both run buttons go before the Cancel button declared in the markup.
        runActions.Children.Insert(0, preview);
        runActions.Children.Insert(1, execute);
        // The button only signals the token. ExecuteAsync and UpgradeScheduledTasksAsync clear the
        // field in their finally blocks.
        cancelButton.Click += (_, _) => cancellation?.Cancel();

        // OnClosing refuses to close while busy and offers to save unsaved changes.
        Closing += OnClosing;
        // dirty is still false here, so the first NewProfile asks nothing.
        NewProfile();
    }

    private string ProductTitle => product == DomusProduct.DomusErp ? "DOMUS ERP" : "DOMUS 1000";
    private string WindowTitle => "JalriRo - EasyOutlookSync für " + ProductTitle;
    /// <summary>
    /// Only the Domus1000 product value has calendar rows. Every calendar key, including
    /// ChooseCalendar, exists only when this is true.
    /// </summary>
    private bool SupportsAppointments => product == DomusProduct.Domus1000;
    /// <summary>
    /// False whenever no provider is selected.
    /// </summary>
    private bool IsMicrosoft365 => Get<ComboBox>("OutlookProvider").SelectedItem is Choice<OutlookProvider> provider && provider.Value == OutlookProvider.Microsoft365;

    /// <summary>
    /// Adds a tab whose content is a vertically scrolling two-column form and returns that form.
    /// Tabs appear in call order, which fixes the page indexes used by SelectedIndex elsewhere.
    /// </summary>
    private Grid Page(string name)
    {
        var form = FormGrid();
        form.Margin = new Thickness(20, 12, 20, 20);
        tabs.Items.Add(new TabItem
        {
            Header = name,
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = form
            }
        });
        return form;
    }

    /// <summary>
    /// The label column has a fixed width of 270 and the control column takes the rest. Every page
    /// and nested group uses this layout, so labels line up across groups.
    /// </summary>
    private static Grid FormGrid()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(270) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Appends an auto-height row and returns its index. The index is the row count before adding,
    /// so the first call on an empty grid returns 0.
    /// </summary>
    private static int AddRow(Grid form)
    {
        var row = form.RowDefinitions.Count;
        form.RowDefinitions.Add(new() { Height = GridLength.Auto });
        return row;
    }

    /// <summary>
    /// A span of 2 lets sections, notes and nested groups stretch across both the label and the
    /// control column.
    /// </summary>
    private static void Place(Grid form, FrameworkElement child, int row, int column = 0, int span = 1)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        Grid.SetColumnSpan(child, span);
        form.Children.Add(child);
    }

    /// <summary>
    /// The heading is marked as level 2 for assistive tools and always takes a full-width row of
    /// its own.
    /// </summary>
    private void Section(Grid form, string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = Accent,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 14, 0, 7)
        };
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        Place(form, label, AddRow(form), 0, 2);
    }

    /// <summary>
    /// Adds a label and control row and hooks the control's change events to MarkDirty. The label's
    /// Target points at the control for assistive tools. Control types not listed below, such as
    /// the TextBlock status rows, get no dirty tracking.
    /// </summary>
    private void Row(Grid form, string label, string key, FrameworkElement control, int height = 38)
    {
        // The key is also the element name and the fields key. fields.Add throws on a duplicate
        // key, so each key may be used once.
        control.Name = key;
        AutomationProperties.SetName(control, label);
        control.Margin = new(0, 5, 0, 5);
        // Margins take 10 of the row height; example: 38 gives a minimum control height of 26.
        control.MinHeight = height - 12;
        fields.Add(key, control);
        var row = AddRow(form);
        Place(form, new Label
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
            Target = control,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new(0),
            Margin = new(0, 5, 18, 5)
        }, row);
        Place(form, control, row, 1);

        // Any edit marks the form dirty. Changes made by Fill and SaveProfile are ignored inside
        // MarkDirty because loading is set while they run.
        if (control is TextBox text)
            text.TextChanged += (_, _) => MarkDirty();
        if (control is PasswordBox password)
            password.PasswordChanged += (_, _) => MarkDirty();
        if (control is ComboBox combo)
        {
            combo.SelectionChanged += (_, _) => MarkDirty();
            // Typing into an editable combo raises no SelectionChanged, so the Text property is
            // observed as well.
            if (combo.IsEditable)
                ObserveComboText(combo, (_, _) => MarkDirty());
        }
        if (control is CheckBox check)
            OnCheckChanged(check, (_, _) => MarkDirty());
    }

    /// <summary>
    /// CheckBox raises separate Checked and Unchecked events; hooking both gives one handler for
    /// every change between true and false. Indeterminate is not hooked.
    /// </summary>
    private static void OnCheckChanged(CheckBox check, RoutedEventHandler handler)
    {
        check.Checked += handler;
        check.Unchecked += handler;
    }

    private void ObserveComboText(ComboBox combo, EventHandler handler)
    {
        // AddValueChanged keeps a strong reference to the combo and handler, so it is removed when
        // the window closes.
        var descriptor = DependencyPropertyDescriptor.FromProperty(ComboBox.TextProperty, typeof(ComboBox));
        descriptor.AddValueChanged(combo, handler);
        Closed += (_, _) => descriptor.RemoveValueChanged(combo, handler);
    }

    private void Note(Grid form, string text)
    {
        var note = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = SecondaryText, Margin = new(0, 7, 0, 9) };
        Place(form, note, AddRow(form), 0, 2);
    }

    /// <summary>
    /// The buttons go into a wrapping panel in the control column, so they move to a new line at
    /// narrow widths instead of being cut off.
    /// </summary>
    private static void Actions(Grid form, params Button[] buttons)
    {
        var panel = new WrapPanel { Margin = new(0, 5, 0, 3) };
        foreach (var button in buttons)
            panel.Children.Add(button);
        Place(form, panel, AddRow(form), 1);
    }

    private static Button ActionButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The button saves and runs the command through ExecuteAsync. It is registered in
    /// operationButtons so SetBusy disables it during runs.
    /// </summary>
    private Button Operation(string text, string command)
    {
        var button = ActionButton(text, async (_, _) => await ExecuteAsync(command));
        operationButtons.Add(button);
        return button;
    }

    private void BuildGeneral()
    {
        var form = Page("Profil");
        Section(form, "Lizenz");
        TextBlock licenseStatus = new() { TextWrapping = TextWrapping.Wrap };
        // The status TextBlock is registered through Row so that RefreshLicenseStatus can find it
        // by key. A TextBlock gets no dirty tracking.
        Row(form, "Lizenzstatus", "LicenseStatus", licenseStatus);
        if (testMode)
            licenseStatus.Text = "Kostenlos · bis zu 50 verwaltete Kontakte insgesamt";
        else
            RefreshLicenseStatus();
        var trialEdition = new CheckBox { Content = "nur Testversion (50 Kontakte) nutzen" };
        Row(form, "Auswahl", "UseTrialEdition", trialEdition);
        Note(form, "Die Testversion wählt automatisch bis zu 50 Kontakte insgesamt aus und ignoriert die Kontaktfilter. Bereits gewählte Kontakte bleiben nach Möglichkeit erhalten. Ein gespeicherter Lizenzschlüssel wird dabei nicht gelöscht.");
        // This handler runs in addition to the MarkDirty handler added by Row. It enables or
        // disables the filters and swaps the status text on every change.
        OnCheckChanged(trialEdition, (_, _) =>
        {
            UpdateTrialControls();
            RefreshLicenseStatus();
        });
        Actions(form, ActionButton("Lizenzschlüssel …", (_, _) =>
        {
            new LicenseDialog(testMode ? Path.Combine(Path.GetTempPath(), "EasyOutlookSync.LicensePreview") : null)
            {
                Owner = this
            }.ShowDialog();
            // Refreshed after the modal dialog closes, whatever was done in it.
            RefreshLicenseStatus();
        }));

        Section(form, "Profil und Ablage");
        Row(form, "Profilkennung", "Id", new TextBox());
        Row(form, "Datenquelle", "SourceInstanceId", new TextBox());
        Row(form, "Profildatei", "ProfileFile", profileLabel);
        Note(form, "Die Datenquellenkennung identifiziert diese DOMUS-Datenbank. Für eine andere Datenbank oder andere Zielordner ein eigenes Profil verwenden.");
        Row(form, "Statusverzeichnis", "StateDirectory", new TextBox());
        Row(form, "Protokollverzeichnis", "LogDirectory", new TextBox());

        Section(form, "Zeit und Fehlerbehandlung");
        var timeZone = new ComboBox();
        // Each item shows the display name and carries the system id as its value; Select and
        // Selected work on that id.
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
            timeZone.Items.Add(new Choice<string>(zone.DisplayName, zone.Id));
        Row(form, "Zeitzone der Datenbank", "TimeZone", timeZone, 42);
        // The maximum here must match the one passed to NumberValue and Math.Clamp for the same
        // key: 86400 seconds is one day and 3600 seconds one hour.
        Row(form, "Maximale Laufzeit in Sekunden", "Timeout", NumberInput(86_400));
        Row(form, "Datenbank-Befehlszeitlimit", "CommandTimeout", NumberInput(3_600));
        Actions(form, Operation("Profil prüfen", "validate"));
    }

    private void RefreshLicenseStatus()
    {
        // TryGetValue is used because this first runs from BuildGeneral before the trial checkbox
        // row exists. The trial text takes precedence over testMode and the stored license.
        if (fields.TryGetValue("UseTrialEdition", out var trialCheck) &&
            ((CheckBox)trialCheck).IsChecked == true)
        {
            Get<TextBlock>("LicenseStatus").Text = "Testversion · feste Auswahl mit maximal 50 Kontakten insgesamt";
            return;
        }
        if (testMode)
        {
            Get<TextBlock>("LicenseStatus").Text = "Kostenlos · bis zu 50 verwaltete Kontakte insgesamt";
            return;
        }
        try
        {
            // A ProfileException while reading the stored license is shown as the status text;
            // other exceptions are not caught here.
            Get<TextBlock>("LicenseStatus").Text = new UserLicenseStore().Status().Description;
        }
        catch (ProfileException exception)
        {
            Get<TextBlock>("LicenseStatus").Text = exception.Message;
        }
    }

    private void UpdateTrialControls()
    {
        // Uses the checkbox state as it is now, so it must run after Fill has set UseTrialEdition.
        var trial = Check("UseTrialEdition");
        // Filters are only disabled, not cleared, so their values come back when the trial is
        // switched off.
        foreach (var key in new[] { "ContactPersons", "Tenant", "Owner", "Creditor", "Debtor", "Vacancy", "BuildingFrom", "BuildingTo", "KeywordFrom", "KeywordTo" })
        {
            // TryGetValue skips any key not yet registered, so the method does nothing for rows
            // that do not exist yet.
            if (fields.TryGetValue(key, out var field))
                field.IsEnabled = !trial;
        }
    }

    private void BuildDatabase()
    {
        var form = Page("Datenbank");
        Section(form, product == DomusProduct.DomusErp ? "SQL-Server-Verbindung" : "DOMUS-1000-Datenbank");
        // The SQL Server product gets server, schema and authentication rows and the other product
        // gets provider and workgroup rows, so each of these keys exists for one product only.
        if (product == DomusProduct.DomusErp)
        {
            Row(form, "Server / Instanz", "Server", new TextBox());
            Row(form, "Datenbank", "Database", new TextBox());
            Row(form, "Windows-Anmeldung verwenden", "WindowsAuthentication", new CheckBox());
            Row(form, "Serverzertifikat vertrauen", "TrustServerCertificate", new CheckBox());
            Row(form, "SQL-Schema", "SqlSchema", new TextBox());
            // Windows authentication locks the user and password fields through
            // UpdateAuthentication.
            OnCheckChanged(Get<CheckBox>("WindowsAuthentication"), (_, _) => UpdateAuthentication());
        }
        else
        {
            // Editable so that any installed provider name can be typed. Text search is off so
            // typing does not jump to a listed name.
            var provider = new ComboBox { IsEditable = true, IsTextSearchEnabled = false };
            AddChoices(provider, "Microsoft.Jet.OLEDB.4.0", "Microsoft.ACE.OLEDB.12.0", "Microsoft.ACE.OLEDB.16.0");
            Row(form, "OleDb-Provider", "Provider", provider);
            Row(form, "Datenbankdatei", "Database", new TextBox());
            Row(form, "Arbeitsgruppendatei (optional)", "Workgroup", new TextBox());
            Actions(form,
                ActionButton("Datenbank auswählen …", (_, _) => ChooseFile("Database", "Access-Datenbank|*.mdb;*.accdb|Alle Dateien|*.*")),
                ActionButton("Arbeitsgruppe auswählen …", (_, _) => ChooseFile("Workgroup", "Arbeitsgruppendatei|*.mdw|Alle Dateien|*.*")));
            Note(form, "Dieses Programm läuft als " + (Environment.Is64BitProcess ? "64-Bit" : "32-Bit") + "-Prozess. Verwenden Sie einen OleDb-Provider derselben Architektur.");
        }
        Row(form, "Benutzer", "DatabaseUser", new TextBox());
        Row(form, "Kennwort", "DatabasePassword", new PasswordBox());

        Section(form, "Verbindung speichern und prüfen");
        // Checked by default for the row, but Fill then sets it from the profile.
        Row(form, "Geschützt für diesen Windows-Benutzer", "ProtectConnection", new CheckBox { IsChecked = true });
        Row(form, "Umgebungsvariable (alternativ)", "ConnectionVariable", new TextBox());
        // Switching protection decides whether the connection comes from the fields or from the
        // environment variable, so the enabled state is recomputed.
        OnCheckChanged(Get<CheckBox>("ProtectConnection"), (_, _) => UpdateAuthentication());
        // Filled from a successful database probe in ExecuteAsync and then saved right away.
        Row(form, "Erwartete Datenbankversion", "ExpectedVersion", new TextBox());
        Note(form, "Die Verbindungsdatei enthält keine lesbaren Zugangsdaten. Die Aufgabenplanung verwendet denselben Windows-Benutzer. Die Datenbankprüfung liest die Version und benötigt keine Änderung an Fachdaten.");
        Actions(form, Operation("Datenbank prüfen", "probe-database"));
    }

    private void BuildOutlook()
    {
        var form = Page("Outlook");
        var provider = new ComboBox();
        AddChoices(provider,
            new Choice<OutlookProvider>("Klassisches Outlook (Windows)", OutlookProvider.Classic),
            new Choice<OutlookProvider>("Microsoft 365 (direkt)", OutlookProvider.Microsoft365));
        // Its SelectionChanged handler is hooked only at the end of BuildOutlook.
        Row(form, "Verbindung", "OutlookProvider", provider);

        // classicSettings and microsoftSettings stack as two rows of the same page;
        // UpdateOutlookProvider shows only one of them at a time.
        classicSettings = OutlookGroup(form);
        Section(classicSettings, "Klassisches Outlook");
        Row(classicSettings, "Outlook-Profil", "OutlookProfile", new ComboBox { IsEditable = true, IsTextSearchEnabled = false });
        Actions(classicSettings, ActionButton("Profile suchen", (_, _) => Guard(FindOutlookProfiles)));
        Note(classicSettings, "Das gewählte Profil muss im klassischen Outlook verfügbar sein. Ein bereits geöffnetes anderes Profil zuerst schließen.");

        microsoftSettings = OutlookGroup(form);
        Section(microsoftSettings, "Microsoft-Anmeldung");
        Row(microsoftSettings, "Application (Client) ID", "GraphClientId", new TextBox());
        Row(microsoftSettings, "Mandant (Tenant-ID)", "GraphTenantId", new TextBox());
        // Read-only: the account name is filled from the profile after a login run, not typed.
        Row(microsoftSettings, "Microsoft-Konto", "GraphUserName", new TextBox { IsReadOnly = true });
        Note(microsoftSettings, "Client-ID und Tenant-ID stammen aus Ihrer Entra-App-Registrierung. „organizations“ gilt für mehrmandantenfähige Apps. Die Einrichtung ist im Handbuch unter Microsoft 365 beschrieben. Ein Client-Secret ist nicht erforderlich.");
        // Both run through ExecuteAsync, which refills the form from the saved profile when either
        // succeeds.
        Actions(microsoftSettings,
            Operation("Mit Microsoft anmelden", "microsoft-login"),
            Operation("Microsoft abmelden", "microsoft-logout"));
        Note(microsoftSettings, "Kontakte werden direkt im gewählten Onlinepostfach abgeglichen. Lokales Outlook ist dafür nicht erforderlich. DOMUS-1000-Termine bleiben dem klassischen Outlook-Weg vorbehalten.");

        // Loading folders and browsing are both registered as operations, so they are disabled
        // during any run.
        List<Button> folderActions = [Operation("Ordner laden", "list-folders")];
        var contactBrowse = ActionButton("Kontaktordner auswählen …", async (_, _) => await BrowseFoldersAsync("Contact"));
        operationButtons.Add(contactBrowse);
        folderActions.Add(contactBrowse);
        if (SupportsAppointments)
        {
            var calendarBrowse = ActionButton("Kalender auswählen …", async (_, _) => await BrowseFoldersAsync("Appointment"));
            operationButtons.Add(calendarBrowse);
            folderActions.Add(calendarBrowse);
            // Registered outside Row so SetBusy and UpdateOutlookProvider can reach the button by
            // key.
            fields.Add("ChooseCalendar", calendarBrowse);
        }
        Actions(form, folderActions.ToArray());
        var contacts = new ComboBox();
        // The row is registered before the handler is added, so the placeholder entries Fill
        // builds never reach ApplyFolder as a user choice.
        Row(form, "Kontaktordner", "ContactFolder", contacts, 42);
        // A real pick copies the folder's ids and path into the profile values through
        // ApplyFolder.
        contacts.SelectionChanged += (_, _) => ApplyFolder("Contact", contacts);

        if (SupportsAppointments)
        {
            var calendar = new ComboBox();
            Row(form, "Kalender", "CalendarFolder", calendar, 42);
            calendar.SelectionChanged += (_, _) => ApplyFolder("Calendar", calendar);
        }
        Note(form, "„Ordner auswählen“ zeigt alle erreichbaren Ordner des gewählten Profils. Die Listen enthalten die passenden Kontaktordner und Kalender.");
        Actions(form, Operation("Outlook prüfen", "probe-outlook"));

        Section(form, "Gespeicherte Ordnerkennungen");
        // Filled only by UpdateSavedFolderNames, from the cached path and the saved ids.
        Row(form, "Kontaktordner", "StoredContactFolderName", new TextBlock { TextWrapping = TextWrapping.Wrap });
        // This group holds only the calendar name and is hidden under Microsoft 365, where
        // appointments are not synchronised.
        classicFolderNames = OutlookGroup(form);
        if (SupportsAppointments)
            Row(classicFolderNames, "Kalender", "StoredCalendarFolderName", new TextBlock { TextWrapping = TextWrapping.Wrap });
        // Not part of the profile; it only toggles the groups with technical ids below and is not
        // reset by Fill.
        Row(form, "Details", "ShowFolderIdentifiers", new CheckBox { Content = "Technische Kennungen anzeigen" });
        classicFolderDetails = OutlookGroup(form);
        Row(classicFolderDetails, "Kontaktordner-Kennung", "ContactEntryId", new TextBox());
        Row(classicFolderDetails, "Kontaktspeicher-Kennung", "ContactStoreId", new TextBox());
        if (SupportsAppointments)
        {
            Row(classicFolderDetails, "Kalender-Kennung", "CalendarEntryId", new TextBox());
            Row(classicFolderDetails, "Kalenderspeicher-Kennung", "CalendarStoreId", new TextBox());
        }
        microsoftFolderDetails = OutlookGroup(form);
        // Read-only mirror of graphFolderId, updated by UpdateSavedFolderNames.
        Row(microsoftFolderDetails, "Microsoft-Kontaktordner-Kennung", "GraphFolderId", new TextBox { IsReadOnly = true });
        OnCheckChanged(Get<CheckBox>("ShowFolderIdentifiers"), (_, _) => UpdateFolderDetails());

        microsoftMigrationSettings = OutlookGroup(form);
        Section(microsoftMigrationSettings, "Bestehende Zuordnungen");
        Note(microsoftMigrationSettings, "Beim Wechsel vom klassischen Outlook das ursprüngliche Profil und seinen Status beibehalten. Die Übernahme prüft eindeutige Kontaktkennungen und legt keine Kontakte an. Lokale PST-Kontakte müssen bereits mit ihren Zuordnungsfeldern im gewählten Onlineordner vorliegen.");
        // Runs the migration command with preview set, so it only checks the existing assignments
        // before the real transfer.
        var previewMigration = ActionButton("Übernahme prüfen", async (_, _) => await ExecuteAsync("migrate-to-microsoft365", true));
        operationButtons.Add(previewMigration);
        Actions(microsoftMigrationSettings, previewMigration, Operation("Zuordnungen übernehmen", "migrate-to-microsoft365"));

        foreach (var prefix in SupportsAppointments ? new[] { "Contact", "Calendar" } : ["Contact"])
        {
            foreach (var part in new[] { "EntryId", "StoreId" })
            {
                // Editing an id by hand makes the cached display path stale, so it is cleared.
                // Loading and folder selection set the ids themselves and are skipped.
                Get<TextBox>(prefix + part).TextChanged += (_, _) =>
                {
                    if (loading || applyingFolder)
                        return;
                    if (prefix == "Contact")
                        classicContactFolderPath = "";
                    else
                        classicCalendarFolderPath = "";
                    RefreshFolderChoices();
                };
            }
        }

        // A folder list belongs to one Outlook profile, so typing another profile name drops it.
        // ComboBox has no TextChanged event, hence the descriptor.
        ObserveComboText(Get<ComboBox>("OutlookProfile"), (_, _) =>
        {
            if (!loading)
                ClearAvailableFolders();
        });
        // Hooked last, because UpdateOutlookProvider touches the group grids and folder rows
        // created above.
        provider.SelectionChanged += (_, _) => UpdateOutlookProvider();
    }

    /// <summary>
    /// Nested grid in a full-width row of the parent, so a whole group can be shown or hidden with
    /// one Visibility change.
    /// </summary>
    private static Grid OutlookGroup(Grid parent)
    {
        var group = FormGrid();
        Place(parent, group, AddRow(parent), 0, 2);
        return group;
    }

    /// <summary>
    /// Items are added as given. A combo read through Selected or Select must hold only
    /// Choice&lt;T&gt; items, because both methods cast its items.
    /// </summary>
    private static void AddChoices<T>(ComboBox combo, params T[] choices)
    {
        foreach (var choice in choices)
            combo.Items.Add(choice);
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a hidden group takes no space in the form.
    /// </summary>
    private static Visibility ShowWhen(bool show) => show ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateOutlookProvider()
    {
        // IsMicrosoft365 is read from the combo on every use, so all visibilities follow the
        // current selection.
        classicSettings.Visibility = ShowWhen(!IsMicrosoft365);
        microsoftSettings.Visibility = ShowWhen(IsMicrosoft365);
        microsoftMigrationSettings.Visibility = ShowWhen(IsMicrosoft365);
        classicFolderNames.Visibility = ShowWhen(!IsMicrosoft365);
        UpdateFolderDetails();
        // AppointmentsEnabled is created later, in BuildSynchronization; the key check keeps this
        // from failing before that. Appointments are switched off under Microsoft 365 only on a
        // user change; a loaded profile keeps its stored value.
        if (SupportsAppointments && fields.ContainsKey("AppointmentsEnabled"))
        {
            foreach (var field in new[] { "AppointmentsDirection", "AppointmentUser", "CalendarFolder", "ChooseCalendar" })
                fields[field].IsEnabled = !IsMicrosoft365;
            if (IsMicrosoft365 && !loading)
                Get<CheckBox>("AppointmentsEnabled").IsChecked = false;
        }
        // On a user change the loaded list belongs to the other provider, so it is dropped. During
        // Fill the list is cleared directly instead.
        if (!loading)
            ClearAvailableFolders();
    }

    /// <summary>
    /// Both id groups stay hidden while the details box is unchecked.
    /// </summary>
    private void UpdateFolderDetails()
    {
        var show = Check("ShowFolderIdentifiers");
        classicFolderDetails.Visibility = ShowWhen(show && !IsMicrosoft365);
        microsoftFolderDetails.Visibility = ShowWhen(show && IsMicrosoft365);
    }

    /// <summary>
    /// RefreshFolderChoices then offers only placeholder entries for the saved ids, because the
    /// list is empty.
    /// </summary>
    private void ClearAvailableFolders()
    {
        availableFolders = [];
        foldersLoaded = false;
        RefreshFolderChoices();
    }

    /// <summary>
    /// Each call creates a new combo, because a WPF element can have only one parent; contacts and
    /// appointments each get their own.
    /// </summary>
    private static ComboBox Direction()
    {
        var direction = new ComboBox();
        AddChoices(direction,
            new Choice<SyncDirection>("Nur DOMUS → Outlook", SyncDirection.FromHvToOutlook),
            new Choice<SyncDirection>("Beidseitig", SyncDirection.Bidirectional),
            new Choice<SyncDirection>("Beidseitig, nur bestehende DOMUS-Datensätze", SyncDirection.ExistingHvOnly));
        return direction;
    }

    private static ComboBox Policy()
    {
        var policy = new ComboBox();
        AddChoices(policy,
            new Choice<ConflictPolicy>("Konflikte melden", ConflictPolicy.Report),
            new Choice<ConflictPolicy>("DOMUS-Werte übernehmen", ConflictPolicy.SourceWins),
            new Choice<ConflictPolicy>("Outlook-Werte übernehmen", ConflictPolicy.TargetWins));
        return policy;
    }

    /// <summary>
    /// null means no filter on that flag and is saved as null through Selected&lt;bool?&gt;. Select
    /// matches null through EqualityComparer, so a stored null selects "Alle".
    /// </summary>
    private static ComboBox FilterChoice()
    {
        var filter = new ComboBox();
        AddChoices(filter,
            new Choice<bool?>("Alle", null),
            new Choice<bool?>("Ja", true),
            new Choice<bool?>("Nein", false));
        return filter;
    }

    private void BuildSynchronization()
    {
        var form = Page("Synchronisation");
        Section(form, "Umfang und Richtung");
        Row(form, "Kontakte synchronisieren", "ContactsEnabled", new CheckBox());
        Row(form, "Richtung für Kontakte", "ContactsDirection", Direction(), 42);
        if (SupportsAppointments)
        {
            // Created after BuildOutlook has run, which is why UpdateOutlookProvider checks for
            // this key.
            Row(form, "Termine synchronisieren", "AppointmentsEnabled", new CheckBox());
            Row(form, "Richtung für Termine", "AppointmentsDirection", Direction(), 42);
            Row(form, "Terminbenutzer (leer = alle)", "AppointmentUser", new TextBox());
        }
        // Two separate combos: one for the first synchronisation and one for changes made on both
        // sides since then.
        Row(form, "Konflikte beim ersten Abgleich", "InitialConflict", Policy(), 42);
        Row(form, "Gleichzeitige Änderungen", "Conflict", Policy(), 42);
        Row(form, "Vorhandene Altkennungen übernehmen", "AdoptLegacy", new CheckBox());
        Row(form, "Outlook-Titelfeld abgleichen", "EditTitle", new CheckBox());

        Section(form, "Kontaktauswahl");
        Row(form, "Ansprechpartner einschließen", "ContactPersons", new CheckBox());
        // These keys must match the ones Fill, ReadProfile and UpdateTrialControls use; each row
        // gets its own new combo.
        foreach (var (key, label) in new[]
        {
            ("Tenant", "Mieter"), ("Owner", "Eigentümer"), ("Creditor", "Kreditoren"),
            ("Debtor", "Debitoren"), ("Vacancy", "Leerstand")
        })
            Row(form, label, key, FilterChoice());
        Row(form, "Objektnummer von (optional)", "BuildingFrom", new TextBox());
        Row(form, "Objektnummer bis (optional)", "BuildingTo", new TextBox());
        Row(form, "Suchbegriff von (optional)", "KeywordFrom", new TextBox());
        Row(form, "Suchbegriff bis (optional)", "KeywordTo", new TextBox());
        if (product == DomusProduct.Domus1000)
            Note(form, "Das vorhandene DOMUS-1000-Datenmodell verwendet ein gemeinsames Mieter-/Eigentümerkennzeichen.");
    }

    private void BuildSchedule()
    {
        var form = Page("Aufgabenplanung");
        Section(form, "Regelmäßige Ausführung");
        Note(form, "Die Aufgabe führt im angemeldeten Windows-Benutzerkonto einen Synchronisationslauf ohne Konsolenfenster aus.");
        Note(form, "Nach einem Update im bisherigen Programmordner stellt EasyOutlookSync bestehende Aufgaben dieses Programms beim Start automatisch um.");
        // 1440 minutes is one day, the largest interval NumberValue accepts for this key.
        Row(form, "Intervall in Minuten", "TaskMinutes", NumberInput(1_440));
        Note(form, "Speichern Sie zuerst ein geprüftes Profil. Bei einer bereits bestehenden gleichnamigen Aufgabe wird deren Definition durch die angezeigte Konfiguration ersetzt.");
        // ConfigureTask runs through Guard, so a failed save, an incomplete connection or a failed
        // registration shows through ShowError.
        Actions(form,
            ActionButton("Aufgabe einrichten …", (_, _) => Guard(ConfigureTask)),
            ActionButton("Windows-Aufgabenplanung öffnen", (_, _) => Guard(() => Process.Start(new ProcessStartInfo("taskschd.msc") { UseShellExecute = true }))));
    }

    private void BuildLog()
    {
        var page = new DockPanel { Margin = new(12) };
        var commands = new WrapPanel { Margin = new(0, 8, 0, 0) };
        // Clears only the displayed entries; files in the log folder are not touched.
        commands.Children.Add(ActionButton("Anzeige leeren", (_, _) => logEntries.Clear()));
        commands.Children.Add(ActionButton("Protokollordner öffnen", (_, _) => Guard(() =>
        {
            // A relative log folder resolves against the profile's folder, or dataRoot before the
            // first save, and is created if needed so the folder can be opened.
            var directory = Resolve(Txt("LogDirectory"));
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
        })));
        // DockPanel fills its last child, so the commands are docked at the bottom first and the
        // grid added after them takes the remaining space.
        DockPanel.SetDock(commands, Dock.Bottom);
        page.Children.Add(commands);

        // Exactly two fixed columns. CheckLayout requires that count and a first column near 92
        // wide.
        log.AutoGenerateColumns = false;
        log.IsReadOnly = true;
        log.CanUserAddRows = false;
        log.HeadersVisibility = DataGridHeadersVisibility.Column;
        log.SelectionUnit = DataGridSelectionUnit.FullRow;
        log.Background = Brushes.White;
        log.ItemsSource = logEntries;
        log.Columns.Add(new DataGridTextColumn { Header = "Zeit", Binding = new Binding(nameof(LogEntry.Time)), Width = new(92) });
        var messageStyle = new Style(typeof(TextBlock));
        messageStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        log.Columns.Add(new DataGridTextColumn
        {
            Header = "Meldung",
            Binding = new Binding(nameof(LogEntry.Message)),
            ElementStyle = messageStyle,
            Width = new(1, DataGridLengthUnitType.Star)
        });
        AutomationProperties.SetName(log, "Synchronisationsprotokoll");
        page.Children.Add(log);
        // Added after every Page call, so this tab is always the last index; ExecuteAsync relies
        // on that to show the log after a failure.
        tabs.Items.Add(new TabItem { Header = "Protokoll", Content = page });
    }

    /// <summary>
    /// A missing key throws KeyNotFoundException, and a control of another type throws
    /// InvalidCastException.
    /// </summary>
    private T Get<T>(string key) where T : FrameworkElement => (T)fields[key];

    /// <summary>
    /// Editable combos yield their typed text, not only a chosen item; every value is trimmed.
    /// </summary>
    private string Txt(string key) => (fields[key] is ComboBox combo ? combo.Text : Get<TextBox>(key).Text).Trim();
    /// <summary>
    /// An indeterminate checkbox, with IsChecked null, counts as false.
    /// </summary>
    private bool Check(string key) => Get<CheckBox>(key).IsChecked == true;

    /// <summary>
    /// Editable combos take the text directly. Any control other than a ComboBox or TextBox throws
    /// on the cast.
    /// </summary>
    private void SetText(string key, string value)
    {
        if (fields[key] is ComboBox combo)
            combo.Text = value;
        else
            Get<TextBox>(key).Text = value;
    }

    /// <summary>
    /// A plain text box; the range in the tooltip is enforced only when NumberValue reads the value
    /// on save.
    /// </summary>
    private static TextBox NumberInput(int maximum)
    {
        var input = new TextBox();
        input.ToolTip = $"Ganze Zahl von 1 bis {maximum} eingeben.";
        return input;
    }

    private int NumberValue(string key, int maximum)
    {
        // NumberStyles.Integer with the current culture matches SetNumber, so a value written by
        // the form parses back. Accepted range is 1 to maximum inclusive; anything else throws
        // with the field's label.
        if (int.TryParse(Txt(key), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) &&
            value is >= 1 && value <= maximum)
            return value;
        // The label comes from the automation name Row set, so the message names the field as the
        // form shows it.
        var label = AutomationProperties.GetName(Get<TextBox>(key));
        throw new ProfileException($"Bitte für „{label}“ eine ganze Zahl von 1 bis {maximum} eingeben.");
    }

    /// <summary>
    /// The current culture matches NumberValue, so the written text parses back to the same number.
    /// </summary>
    private void SetNumber(string key, int value) => SetText(key, value.ToString(CultureInfo.CurrentCulture));

    /// <summary>
    /// Requires a Choice&lt;T&gt; to be selected in the combo.
    /// </summary>
    private T Selected<T>(string key) => ((Choice<T>)Get<ComboBox>(key).SelectedItem!).Value;

    /// <summary>
    /// Sets SelectedItem to the first item with an equal value, or to null when none matches.
    /// Example: Select("TimeZone", "Unknown") leaves SelectedIndex at -1 and throws a
    /// ProfileException naming "TimeZone".
    /// </summary>
    private void Select<T>(string key, T value)
    {
        var combo = Get<ComboBox>(key);
        combo.SelectedItem = combo.Items.Cast<Choice<T>>().FirstOrDefault(x => EqualityComparer<T>.Default.Equals(x.Value, value));
        if (combo.SelectedIndex < 0)
            throw new ProfileException("Eine gespeicherte Auswahleinstellung ist nicht verfügbar: " + key);
    }

    private void MarkDirty()
    {
        // Changes made by code during Fill and the path write-back are not user edits.
        if (loading)
            return;
        dirty = true;
        UpdateCaption();
    }

    /// <summary>
    /// Example: a form with unsaved changes shows the window title followed by " *", and a
    /// never-saved profile shows the not-saved text as its file.
    /// </summary>
    private void UpdateCaption()
    {
        Title = WindowTitle + (dirty ? " *" : "");
        profileLabel.Text = profilePath ?? "Noch nicht gespeichert";
    }

    /// <summary>
    /// Relative paths resolve against the profile's folder, or against dataRoot before the first
    /// save.
    /// </summary>
    private string Resolve(string path) => Path.GetFullPath(path, profilePath is null ? dataRoot : Path.GetDirectoryName(profilePath)!);

    public void NewProfile()
    {
        // Nothing is replaced while an operation runs, or when the user cancels the save prompt.
        if (cancellation is not null || !ConfirmReplaceProfile())
            return;

        // Example: product DomusErp gives an id like "domuserp-3f2a9c1b" and the variable name
        // "EASYOUTLOOKSYNC_DOMUSERP_3F2A9C1B".
        var id = product.ToString().ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N")[..8];
        // A new profile has no path, so Resolve and SaveProfile fall back to dataRoot until it is
        // saved.
        profilePath = null;
        storedCredentialFile = "";
        storedConnection = "";
        // A fresh ConnectionSettings drops the previous profile's server, user and password before
        // Fill reads it.
        connection = new();
        // Only the id, product, source id, folders and variable name are set. Every other value
        // keeps the SyncProfile defaults, which Fill must be able to select, including the default
        // time zone id.
        var blank = new SyncProfile
        {
            Id = id,
            Product = product,
            SourceInstanceId = id,
            StateDirectory = Path.Combine(dataRoot, "state"),
            LogDirectory = Path.Combine(dataRoot, "logs"),
            Database = new()
            {
                ConnectionStringEnvironmentVariable = "EASYOUTLOOKSYNC_" + id.Replace('-', '_').ToUpperInvariant()
            }
        };
        Fill(blank);
        // Fill runs with loading set, so the form is clean right after it. Setting dirty
        // explicitly also clears a flag left from the previous profile.
        dirty = false;
        UpdateCaption();
        // Set after Fill, because Fill does not touch the status line.
        status.Text = "Neues Profil. Datenbank und Outlook-Ziel einrichten.";
    }

    public void TryOpenLastProfile()
    {
        if (testMode)
            return;
        // The pointer file holds one path, written by SaveProfile. A missing pointer or a missing
        // profile opens nothing, and load errors go to ShowError through Guard.
        Guard(() =>
        {
            var pointer = Path.Combine(dataRoot, "letztes-profil.txt");
            if (!File.Exists(pointer))
                return;
            var path = File.ReadAllText(pointer).Trim();
            if (File.Exists(path))
                LoadProfile(path);
        });
    }

    public void LoadProfile(string path)
    {
        // The product check and the connection parsing come before any field is assigned, so a
        // wrong-product profile or an unreadable connection leaves the form as it was.
        var profile = ProfileFiles.Load(path);
        // Checked before anything else is assigned, so the form keeps the current profile.
        if (profile.Product != product)
            throw new ProfileException("Das ausgewählte Profil gehört zum anderen DOMUS-System.");
        var connectionText = ProfileFiles.ReadConnection(profile, path);
        var parsed = ConnectionSettings.Parse(connectionText, product);
        // Stored as a full path, so later relative-path resolution does not depend on the
        // process's current directory.
        profilePath = Path.GetFullPath(path);
        storedCredentialFile = profile.Database.CredentialFile;
        storedConnection = connectionText;
        connection = parsed;
        Fill(profile);
        dirty = false;
        UpdateCaption();
        status.Text = "Profil geladen.";
    }

    private void Fill(SyncProfile profile)
    {
        // While loading is set, MarkDirty and the handlers that clear cached folder paths or the
        // folder list do nothing. The finally block resets it even when a Select throws.
        loading = true;
        try
        {
            // No control edits these values, so a private copy is kept for ReadProfile to write
            // back unchanged.
            erpCommunicationTypes = new Dictionary<string, int>(profile.Database.ErpCommunicationTypes, StringComparer.Ordinal);
            SetText("Id", profile.Id);
            SetText("SourceInstanceId", profile.SourceInstanceId);
            // Setting the box raises its own handlers here; MarkDirty ignores the change, and
            // UpdateTrialControls and RefreshLicenseStatus run again at the end anyway.
            Get<CheckBox>("UseTrialEdition").IsChecked = profile.UseTrialEdition;
            SetText("StateDirectory", profile.StateDirectory);
            SetText("LogDirectory", profile.LogDirectory);
            // Select throws a ProfileException when the stored value is not in the list, for
            // example a time zone id unknown on this machine.
            Select("TimeZone", profile.Database.TimeZoneId);
            // Values are clamped into the ranges NumberValue accepts, so a loaded profile can be
            // saved again. Example: 0 becomes 1 and 100000 becomes 86400.
            SetNumber("Timeout", Math.Clamp(profile.TimeoutSeconds, 1, 86_400));
            SetNumber("CommandTimeout", Math.Clamp(profile.Database.CommandTimeoutSeconds, 1, 3_600));

            // The connection rows come from the parsed connection, not from the profile.
            SetText("Database", connection.Database);
            SetText("DatabaseUser", connection.User);
            Get<PasswordBox>("DatabasePassword").Password = connection.Password;
            if (product == DomusProduct.DomusErp)
            {
                SetText("Server", connection.Server);
                SetText("SqlSchema", profile.Database.SqlSchema);
                Get<CheckBox>("WindowsAuthentication").IsChecked = connection.WindowsAuthentication;
                Get<CheckBox>("TrustServerCertificate").IsChecked = connection.TrustServerCertificate;
            }
            else
            {
                SetText("Provider", connection.Provider);
                SetText("Workgroup", connection.Workgroup);
            }
            // New, never saved profiles start protected; saved ones are protected exactly when
            // they name a credential file.
            Get<CheckBox>("ProtectConnection").IsChecked = !string.IsNullOrEmpty(profile.Database.CredentialFile) || profilePath is null;
            SetText("ConnectionVariable", profile.Database.ConnectionStringEnvironmentVariable);
            SetText("ExpectedVersion", profile.Database.ExpectedVersion);

            // ReadProfile later builds a new GraphOptions from these values plus the client and
            // tenant ids from the form.
            microsoftAccount = profile.Outlook.Graph;
            graphFolderId = microsoftAccount.ContactsFolderId;
            classicContactFolderPath = profile.Outlook.ContactsFolderPath;
            classicCalendarFolderPath = SupportsAppointments ? profile.Outlook.CalendarFolderPath : "";
            graphContactFolderPath = microsoftAccount.ContactsFolderPath;
            // The folder list belonged to the previous profile, so it is dropped before the
            // provider and folder ids are set.
            availableFolders = [];
            foldersLoaded = false;

            // Selecting the provider raises UpdateOutlookProvider, but with loading set it neither
            // turns appointments off nor clears folders. It is called again explicitly below,
            // after every row is filled.
            Select("OutlookProvider", profile.Outlook.Provider);
            SetText("GraphClientId", microsoftAccount.ClientId);
            SetText("GraphTenantId", microsoftAccount.TenantId);
            // ReadProfile takes the name from microsoftAccount and not from this box, so the
            // not-signed-in text is never saved.
            SetText("GraphUserName", microsoftAccount.UserName.Length == 0 ? "Nicht angemeldet" : microsoftAccount.UserName);
            SetText("OutlookProfile", profile.Outlook.ProfileName);
            SetText("ContactEntryId", profile.Outlook.ContactsFolderEntryId);
            SetText("ContactStoreId", profile.Outlook.ContactsStoreId);
            if (SupportsAppointments)
            {
                SetText("CalendarEntryId", profile.Outlook.CalendarFolderEntryId);
                SetText("CalendarStoreId", profile.Outlook.CalendarStoreId);
            }
            // Runs after the entry and store ids are set, because it matches saved ids against the
            // (now empty) list and builds placeholder entries for them.
            RefreshFolderChoices();

            Get<CheckBox>("ContactsEnabled").IsChecked = profile.Contacts.Enabled;
            Select("ContactsDirection", profile.Contacts.Direction);
            if (SupportsAppointments)
            {
                Get<CheckBox>("AppointmentsEnabled").IsChecked = profile.Appointments.Enabled;
                Select("AppointmentsDirection", profile.Appointments.Direction);
                // A null AppointmentUser shows as an empty box; Filter turns the empty box back
                // into null on save.
                SetText("AppointmentUser", profile.AppointmentUser ?? "");
            }
            Select("InitialConflict", profile.InitialConflictPolicy);
            Select("Conflict", profile.ConflictPolicy);
            Get<CheckBox>("AdoptLegacy").IsChecked = profile.AdoptLegacyIds;
            Get<CheckBox>("EditTitle").IsChecked = profile.EditContactTitle;
            Get<CheckBox>("ContactPersons").IsChecked = profile.ContactFilter.IncludeContactPersons;
            foreach (var (key, filter) in new[]
            {
                ("Tenant", profile.ContactFilter.Tenant), ("Owner", profile.ContactFilter.Owner),
                ("Creditor", profile.ContactFilter.Creditor), ("Debtor", profile.ContactFilter.Debtor),
                ("Vacancy", profile.ContactFilter.Vacancy)
            })
                Select(key, filter);
            // Invariant culture, matching Number in ReadProfile, which parses with the invariant
            // culture and digits only.
            SetText("BuildingFrom", profile.ContactFilter.FromBuilding?.ToString(CultureInfo.InvariantCulture) ?? "");
            SetText("BuildingTo", profile.ContactFilter.ToBuilding?.ToString(CultureInfo.InvariantCulture) ?? "");
            SetText("KeywordFrom", profile.ContactFilter.FromKeyword ?? "");
            SetText("KeywordTo", profile.ContactFilter.ToKeyword ?? "");
            // Clamped like the other number fields, so a loaded interval always passes NumberValue
            // on the next save.
            SetNumber("TaskMinutes", Math.Clamp(profile.TaskIntervalMinutes, 1, 1_440));
            // These are called explicitly because a checkbox or provider that keeps its value
            // raises no change event. The controls' enabled state and visibility would then stay
            // as left by the previous profile.
            UpdateAuthentication();
            UpdateOutlookProvider();
            UpdateTrialControls();
            RefreshLicenseStatus();
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Builds a new profile from the form. Apart from the number fields and building numbers
    /// nothing is validated here, and Selected throws if a combo has no selection. credentialFile
    /// is written as given.
    /// </summary>
    private SyncProfile ReadProfile(string credentialFile)
    {
        // Reads an optional building number. Example: an empty box gives null, "120" gives 120,
        // and "12a" throws a ProfileException unless the trial edition is on, where it gives null.
        long? Number(string key)
        {
            var value = Txt(key);
            if (value.Length == 0)
                return null;
            // NumberStyles.None accepts digits only: "-5", " 12" after trimming aside, "1.000" or
            // "+3" are rejected. In the trial edition an unreadable number is dropped as null
            // instead of blocking the save, because the filters are ignored there.
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                if (Check("UseTrialEdition"))
                    return null;
                throw new ProfileException("Objektnummern müssen positive ganze Zahlen sein.");
            }
            return number;
        }

        // Where appointments are not supported, the calendar ids and path are blank, appointments
        // are off with direction FromHvToOutlook, and AppointmentUser is null. SqlSchema is fixed
        // to "dbo" for the non-SQL-Server product.
        return new SyncProfile
        {
            Id = Txt("Id"),
            Product = product,
            SourceInstanceId = Txt("SourceInstanceId"),
            StateDirectory = Txt("StateDirectory"),
            LogDirectory = Txt("LogDirectory"),
            TimeoutSeconds = NumberValue("Timeout", 86_400),
            TaskIntervalMinutes = NumberValue("TaskMinutes", 1_440),
            AdoptLegacyIds = Check("AdoptLegacy"),
            EditContactTitle = Check("EditTitle"),
            UseTrialEdition = Check("UseTrialEdition"),
            InitialConflictPolicy = Selected<ConflictPolicy>("InitialConflict"),
            ConflictPolicy = Selected<ConflictPolicy>("Conflict"),
            Database = new()
            {
                ConnectionStringEnvironmentVariable = Txt("ConnectionVariable"),
                CredentialFile = credentialFile,
                ExpectedVersion = Txt("ExpectedVersion"),
                TimeZoneId = Selected<string>("TimeZone"),
                SqlSchema = product == DomusProduct.DomusErp ? Txt("SqlSchema") : "dbo",
                CommandTimeoutSeconds = NumberValue("CommandTimeout", 3_600),
                ErpCommunicationTypes = new Dictionary<string, int>(erpCommunicationTypes, StringComparer.Ordinal)
            },
            Outlook = new()
            {
                Provider = Selected<OutlookProvider>("OutlookProvider"),
                Graph = new()
                {
                    ClientId = Txt("GraphClientId"),
                    TenantId = Txt("GraphTenantId"),
                    AccountId = microsoftAccount.AccountId,
                    UserId = microsoftAccount.UserId,
                    UserName = microsoftAccount.UserName,
                    ContactsFolderId = graphFolderId,
                    ContactsFolderPath = graphContactFolderPath
                },
                ProfileName = Txt("OutlookProfile"),
                ContactsFolderEntryId = Txt("ContactEntryId"),
                ContactsFolderPath = classicContactFolderPath,
                ContactsStoreId = Txt("ContactStoreId"),
                CalendarFolderEntryId = SupportsAppointments ? Txt("CalendarEntryId") : "",
                CalendarFolderPath = SupportsAppointments ? classicCalendarFolderPath : "",
                CalendarStoreId = SupportsAppointments ? Txt("CalendarStoreId") : ""
            },
            Contacts = new() { Enabled = Check("ContactsEnabled"), Direction = Selected<SyncDirection>("ContactsDirection") },
            Appointments = new() { Enabled = SupportsAppointments && Check("AppointmentsEnabled"), Direction = SupportsAppointments ? Selected<SyncDirection>("AppointmentsDirection") : SyncDirection.FromHvToOutlook },
            AppointmentUser = SupportsAppointments ? Filter("AppointmentUser") : null,
            ContactFilter = new()
            {
                IncludeContactPersons = Check("ContactPersons"),
                Tenant = Selected<bool?>("Tenant"),
                Owner = Selected<bool?>("Owner"),
                Creditor = Selected<bool?>("Creditor"),
                Debtor = Selected<bool?>("Debtor"),
                Vacancy = Selected<bool?>("Vacancy"),
                FromBuilding = Number("BuildingFrom"),
                ToBuilding = Number("BuildingTo"),
                FromKeyword = Filter("KeywordFrom"),
                ToKeyword = Filter("KeywordTo")
            }
        };
    }

    /// <summary>
    /// Copies the connection rows into the shared connection object and builds the text. With
    /// allowIncomplete a half-filled form still gives text for saving; runs call it without the
    /// flag so a missing value throws. The object keeps the form values afterwards.
    /// </summary>
    private string? CurrentConnection(bool allowIncomplete = false)
    {
        connection.Database = Txt("Database");
        connection.User = Txt("DatabaseUser");
        connection.Password = Get<PasswordBox>("DatabasePassword").Password;
        if (product == DomusProduct.DomusErp)
        {
            connection.Server = Txt("Server");
            connection.WindowsAuthentication = Check("WindowsAuthentication");
            connection.TrustServerCertificate = Check("TrustServerCertificate");
        }
        else
        {
            connection.Provider = Txt("Provider");
            connection.Workgroup = Txt("Workgroup");
        }
        return connection.Build(product, allowIncomplete: allowIncomplete);
    }

    public void SaveProfile(string? targetPath = null)
    {
        // Example: an unsaved profile with id abc-12345678 and no target goes to
        // <dataRoot>\profiles\abc-12345678.json.
        var target = Path.GetFullPath(targetPath ?? profilePath ?? Path.Combine(dataRoot, "profiles", Txt("Id") + ".json"));
        var credentialFile = "";
        string? rawConnection = null;
        if (Check("ProtectConnection"))
        {
            // Built with allowIncomplete, so a half-filled connection can still be saved. Example
            // of the reuse branch below: a profile at C:\A\p.json with stored file p-1.connection,
            // saved as C:\B\q.json, resolves the file to C:\A\p-1.connection and stores
            // ..\A\p-1.connection.
            rawConnection = CurrentConnection(true)!;
            // A new credential file is written only when the connection text changed, no file was
            // stored yet, or the profile was never saved. Otherwise the stored file is reused. Its
            // path is stored relative to the profile, so it is rebased from the old profile's
            // folder onto the target's folder. After "Speichern unter" into another folder, the
            // profile still points at the existing file.
            if (rawConnection == storedConnection && storedCredentialFile.Length > 0 && profilePath is not null)
                credentialFile = Path.GetRelativePath(Path.GetDirectoryName(target)!, Path.GetFullPath(storedCredentialFile, Path.GetDirectoryName(profilePath)!));
            else
                credentialFile = Path.GetFileName(Path.Combine(Path.GetDirectoryName(target)!, Txt("Id") + "-" + Guid.NewGuid().ToString("N")[..8] + ".connection"));
        }

        // ReadProfile can throw, for example on an out-of-range interval, before any file is
        // written, so a bad form leaves the files on disk untouched.
        var profile = ReadProfile(credentialFile);
        profile.Validate(product, false, false, false);
        if (string.IsNullOrWhiteSpace(profile.StateDirectory) || string.IsNullOrWhiteSpace(profile.LogDirectory))
            throw new ProfileException("Bitte Status- und Protokollverzeichnis eintragen.");
        // Relative directories resolve against the folder of the profile as last loaded or saved,
        // or against dataRoot for an unsaved profile. This must run before profilePath becomes the
        // target, so a relative path keeps its old meaning across "Speichern unter".
        var baseDirectory = profilePath is null ? dataRoot : Path.GetDirectoryName(profilePath)!;
        profile.StateDirectory = Path.GetFullPath(profile.StateDirectory, baseDirectory);
        profile.LogDirectory = Path.GetFullPath(profile.LogDirectory, baseDirectory);
        // The vault file is written before the profile. If writing it throws, the profile on disk
        // keeps its previous credential reference. An unchanged connection is never rewritten.
        if (rawConnection is not null && (rawConnection != storedConnection || storedCredentialFile.Length == 0))
            CredentialVault.Write(Path.Combine(Path.GetDirectoryName(target)!, credentialFile), rawConnection);

        // If Save throws, profilePath and the stored connection values stay as they were, so the
        // next save still compares against the last successful one.
        ProfileFiles.Save(target, profile);
        profilePath = target;
        // The stored reference becomes the one just written; an unprotected save stores an empty
        // reference, so turning protection back on writes a new file.
        storedCredentialFile = credentialFile;
        if (rawConnection is not null)
            storedConnection = rawConnection;
        // The absolute paths are written back with loading set, so this write-back does not run
        // MarkDirty and count as a user edit.
        loading = true;
        try
        {
            SetText("StateDirectory", profile.StateDirectory);
            SetText("LogDirectory", profile.LogDirectory);
        }
        finally
        {
            loading = false;
        }
        // Cleared only after the files were written and the paths written back.
        dirty = false;
        UpdateCaption();
        status.Text = "Profil gespeichert.";
        // The last-profile pointer is not written in testMode, so preview runs leave the user's
        // pointer alone.
        if (!testMode)
        {
            Directory.CreateDirectory(dataRoot);
            File.WriteAllText(Path.Combine(dataRoot, "letztes-profil.txt"), target);
        }
    }

    private async Task ExecuteAsync(string command, bool preview = false)
    {
        // A second command while one runs is ignored without a message.
        if (cancellation is not null)
            return;
        // Path of the probe copy, if one is made; the finally block deletes it.
        string? temporaryProfile = null;
        try
        {
            // For runs and probes the complete connection is built first; an incomplete one throws
            // a ProfileException here. SaveProfile alone builds it with allowIncomplete and would
            // let such a profile through.
            if (Check("ProtectConnection") && command is "once" or "probe" or "probe-database")
                CurrentConnection();
            // Every command saves first, because the command runs against the profile file on disk
            // and not the form. A failed save ends in the catch before anything is marked busy.
            SaveProfile();
            // This local shadows the field, so the temporary probe file can be substituted while
            // this.profilePath still names the real profile.
            var profilePath = this.profilePath!;
            if (command == "probe-database")
            {
                // The probe runs on a copy with ExpectedVersion blanked, so the stored expected
                // version does not take part in the probe. The copy sits in the profile's folder,
                // so relative paths resolve as they do for the real profile. It is removed in the
                // finally block.
                var node = System.Text.Json.JsonSerializer.SerializeToNode(
                    ProfileFiles.Load(profilePath), SyncProfile.Json)!;
                node["Database"]!["ExpectedVersion"] = "";
                temporaryProfile = Path.Combine(Path.GetDirectoryName(profilePath)!,
                    ".probe-" + Guid.NewGuid().ToString("N") + ".local.json");
                File.WriteAllText(temporaryProfile, node.ToJsonString(SyncProfile.Json));
                profilePath = temporaryProfile;
            }
            SetBusy(true);
            // A non-null cancellation is the busy marker checked by NewProfile, OpenProfileDialog,
            // BrowseFoldersAsync and OnClosing. It is cleared in finally on every path.
            cancellation = new();
            status.Text = preview ? "Testlauf läuft …" : "Vorgang läuft …";
            // Dispatcher.InvokeAsync queues each log line onto the UI thread, so the callback may
            // be raised from any thread.
            var result = await CliRunner.RunAsync(product, profilePath, command, preview,
                value => Dispatcher.InvokeAsync(() => AppendLog(GermanMessages.Event(value))), cancellation.Token);
            if (command == "list-folders" && result.ExitCode == ExitCodes.Success)
            {
                // FillFolders may resolve display paths for the saved folder ids. Saving again
                // keeps those names in the profile.
                FillFolders(result.Events);
                SaveProfile();
            }
            // On success the form is refilled from the profile file on disk, so the account values
            // Fill reads from Outlook.Graph match the file after the command.
            if (command is "microsoft-login" or "microsoft-logout" && result.ExitCode == ExitCodes.Success)
                Fill(ProfileFiles.Load(this.profilePath!));
            if (command == "probe-database" && result.ExitCode == ExitCodes.Success)
            {
                // Only the last "database-verified" event counts. Its Details.Version becomes the
                // expected version and is saved right away.
                var success = result.Events.LastOrDefault(x => x.TryGetProperty("Code", out var code) && code.GetString() == "database-verified");
                if (success.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // GetProperty throws when Details or Version is missing; that ends in the
                    // catch below and shows the error.
                    SetText("ExpectedVersion", success.GetProperty("Details").GetProperty("Version").GetString() ?? "");
                    SaveProfile();
                }
            }
            status.Text = result.ExitCode == ExitCodes.Success
                ? (preview ? "Testlauf erfolgreich. Es wurden keine Fachdaten geändert." : "Vorgang erfolgreich abgeschlossen.")
                : "Vorgang beendet. Bitte die Meldungen im Protokoll prüfen.";
            if (command == "list-folders" && result.ExitCode == ExitCodes.Success)
            {
                // Entries with a warning are areas that could not be fully read; only entries with
                // an entry id count as loaded folders.
                var unavailable = availableFolders.Count(x => x.Warning.Length > 0);
                // Example: 40 folders with an entry id and 2 entries with a warning give "40
                // Outlook-Ordner geladen." plus the note about 2 areas.
                status.Text = $"{availableFolders.Count(x => x.EntryId.Length > 0)} Outlook-Ordner geladen." +
                    (unavailable > 0 ? $" {unavailable} Bereiche waren nicht vollständig zugänglich; die übrigen Ordner stehen zur Auswahl." : "");
            }
            // On failure the last tab, the log, is selected so the messages are visible.
            if (result.ExitCode != ExitCodes.Success)
                tabs.SelectedIndex = tabs.Items.Count - 1;
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the token ends here; the same text is added to the log.
            status.Text = "Abgebrochen. Offene Schreibvorgänge bleiben zur Prüfung gespeichert.";
            AppendLog(status.Text);
        }
        catch (Exception exception)
        {
            // Any other failure, including a failed save before the run, is reported through
            // ShowError.
            ShowError(exception);
        }
        finally
        {
            // Disposed and cleared on every path, which ends the busy state for NewProfile,
            // OpenProfileDialog, BrowseFoldersAsync and OnClosing.
            cancellation?.Dispose();
            cancellation = null;
            SetBusy(false);
            if (temporaryProfile is not null && File.Exists(temporaryProfile))
                File.Delete(temporaryProfile);
        }
    }

    private void FillFolders(IReadOnlyList<System.Text.Json.JsonElement> events)
    {
        // Only the last "folders" event counts; without one the current list and flags stay as
        // they were.
        var result = events.LastOrDefault(x => x.TryGetProperty("Code", out var code) && code.GetString() == "folders");
        if (result.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        // A null result becomes an empty list, and foldersLoaded is still set, so saved folders
        // then show as not found.
        availableFolders = System.Text.Json.JsonSerializer.Deserialize<List<OutlookFolderInfo>>(result.GetProperty("Details")) ?? [];
        foldersLoaded = true;
        // For Microsoft 365 the saved contact folder is looked up by graphFolderId with the
        // account's user id as store; for classic Outlook by the id fields in the form.
        var savedContact = OutlookFolderSelection.Find(availableFolders, "Contact",
            IsMicrosoft365 ? graphFolderId : Txt("ContactEntryId"),
            IsMicrosoft365 ? microsoftAccount.UserId : Txt("ContactStoreId"),
            !IsMicrosoft365);
        if (savedContact is not null)
        {
            if (IsMicrosoft365)
                graphContactFolderPath = OutlookFolderSelection.DisplayName(savedContact);
            else
                classicContactFolderPath = OutlookFolderSelection.DisplayName(savedContact);
        }
        // Calendars exist only on the classic path, so the calendar path is refreshed only there.
        if (SupportsAppointments && !IsMicrosoft365)
        {
            var savedCalendar = OutlookFolderSelection.Find(availableFolders, "Appointment",
                Txt("CalendarEntryId"), Txt("CalendarStoreId"), true);
            if (savedCalendar is not null)
                classicCalendarFolderPath = OutlookFolderSelection.DisplayName(savedCalendar);
        }
        RefreshFolderChoices();
    }

    private void ApplyFolder(string prefix, ComboBox combo)
    {
        // Placeholder entries (Available false) and changes made while folder choices are rebuilt
        // are ignored, so neither overwrites the saved ids.
        if (applyingFolder || combo.SelectedItem is not FolderChoice choice || !choice.Available)
            return;

        applyingFolder = true;
        try
        {
            // For Microsoft 365 only the online folder id changes; the classic entry and store ids
            // stay as they were for a later migration. The calendar always uses the classic
            // fields.
            if (prefix == "Contact" && IsMicrosoft365)
            {
                graphFolderId = choice.EntryId;
                graphContactFolderPath = choice.Text;
            }
            else
            {
                // SetText raises the id TextChanged handlers, but applyingFolder makes them
                // return, so the path set next is not cleared again.
                SetText(prefix + "EntryId", choice.EntryId);
                SetText(prefix + "StoreId", choice.StoreId);
                if (prefix == "Contact")
                    classicContactFolderPath = choice.Text;
                else
                    classicCalendarFolderPath = choice.Text;
            }
            // Updates the names and the mirrored online id before the form is marked dirty.
            UpdateSavedFolderNames();
            MarkDirty();
        }
        finally
        {
            applyingFolder = false;
        }
    }

    private void RefreshFolderChoices()
    {
        // Clearing and refilling the combos raises SelectionChanged. The flag stops ApplyFolder
        // and the id TextChanged handlers from treating that as a user choice.
        applyingFolder = true;
        try
        {
            foreach (var prefix in SupportsAppointments ? new[] { "Contact", "Calendar" } : ["Contact"])
            {
                var combo = Get<ComboBox>(prefix + "Folder");
                var kind = prefix == "Contact" ? "Contact" : "Appointment";
                // Under Microsoft 365 the contact combo works with the online id, while the
                // calendar combo always uses the classic id fields.
                var savedId = prefix == "Contact" && IsMicrosoft365 ? graphFolderId : Txt(prefix + "EntryId");
                var savedStore = prefix == "Contact" && IsMicrosoft365 ? microsoftAccount.UserId : Txt(prefix + "StoreId");
                combo.Items.Clear();
                // Only folders of the wanted kind that have both ids, sorted by path ignoring case
                // in the current culture.
                foreach (var folder in availableFolders
                    .Where(x => x.Kind == kind && x.EntryId.Length > 0 && x.StoreId.Length > 0)
                    .OrderBy(x => x.Path, StringComparer.CurrentCultureIgnoreCase))
                    combo.Items.Add(new FolderChoice(OutlookFolderSelection.DisplayName(folder), folder.EntryId, folder.StoreId, true));

                // The match is one of the items just added, so it is selected by its entry and
                // store id pair.
                var match = OutlookFolderSelection.Find(availableFolders, kind, savedId, savedStore, !IsMicrosoft365);
                if (match is not null)
                    combo.SelectedItem = combo.Items.Cast<FolderChoice>().Single(x => x.EntryId == match.EntryId && x.StoreId == match.StoreId);
                else if (savedId.Length > 0)
                {
                    var storedPath = prefix == "Calendar" ? classicCalendarFolderPath
                        : IsMicrosoft365 ? graphContactFolderPath : classicContactFolderPath;
                    combo.Items.Insert(0, new FolderChoice(StoredFolderText(storedPath, savedId, false) +
                        (foldersLoaded ? " · nicht in der Ordnerliste" : ""), savedId, savedStore, false));
                    combo.SelectedIndex = 0;
                }
            }
            // Runs inside the flag as well, so the GraphFolderId write does not count as an edit.
            UpdateSavedFolderNames();
        }
        finally
        {
            applyingFolder = false;
        }
    }

    /// <summary>
    /// Examples: an empty id gives "Kein Ordner ausgewählt."; an id with no known path gives the
    /// hint to load folders; otherwise the path, with the suffix when missing is true.
    /// </summary>
    private static string StoredFolderText(string path, string id, bool missing)
    {
        if (id.Length == 0)
            return "Kein Ordner ausgewählt.";
        if (path.Length == 0)
            return "Name noch nicht geladen · „Ordner laden“ wählen";
        return path + (missing ? " · im gewählten Profil nicht gefunden" : "");
    }

    /// <summary>
    /// A folder is reported missing only after a list was loaded and the saved pair is not in it,
    /// so an unloaded list never says "nicht gefunden". The calendar is never marked missing under
    /// Microsoft 365.
    /// </summary>
    private void UpdateSavedFolderNames()
    {
        var savedId = IsMicrosoft365 ? graphFolderId : Txt("ContactEntryId");
        var savedStore = IsMicrosoft365 ? microsoftAccount.UserId : Txt("ContactStoreId");
        Get<TextBlock>("StoredContactFolderName").Text = StoredFolderText(
            IsMicrosoft365 ? graphContactFolderPath : classicContactFolderPath,
            savedId,
            foldersLoaded && OutlookFolderSelection.Find(availableFolders, "Contact", savedId, savedStore, !IsMicrosoft365) is null);
        SetText("GraphFolderId", graphFolderId);
        if (SupportsAppointments)
        {
            Get<TextBlock>("StoredCalendarFolderName").Text = StoredFolderText(
                classicCalendarFolderPath,
                Txt("CalendarEntryId"),
                foldersLoaded && !IsMicrosoft365 && OutlookFolderSelection.Find(
                    availableFolders, "Appointment", Txt("CalendarEntryId"), Txt("CalendarStoreId"), true) is null);
        }
    }

    private async Task BrowseFoldersAsync(string kind)
    {
        if (cancellation is not null)
            return;
        // The folder list is loaded on demand. If loading fails or is cancelled, foldersLoaded
        // stays false and no dialog opens.
        if (!foldersLoaded)
            await ExecuteAsync("list-folders");
        if (!foldersLoaded)
            return;

        var prefix = kind == "Contact" ? "Contact" : "Calendar";
        var savedId = kind == "Contact" && IsMicrosoft365 ? graphFolderId : Txt(prefix + "EntryId");
        var savedStore = kind == "Contact" && IsMicrosoft365 ? microsoftAccount.UserId : Txt(prefix + "StoreId");
        // The browser gets the whole list, the kind and the saved pair, so it can preselect the
        // current folder.
        var browser = new OutlookFolderBrowser(availableFolders, kind, savedId, savedStore, !IsMicrosoft365) { Owner = this };
        if (browser.ShowDialog() != true || browser.SelectedFolder is not { } selected)
            return;

        var combo = Get<ComboBox>(prefix + "Folder");
        // Selecting through the combo lets ApplyFolder store the choice the same way as a pick
        // from the list. The chosen folder must match exactly one available entry.
        combo.SelectedItem = combo.Items.Cast<FolderChoice>().Single(x => x.Available &&
            x.EntryId == selected.EntryId && x.StoreId == selected.StoreId);
    }

    private void FindOutlookProfiles()
    {
        if (testMode)
            return;
        // Only the subkey names under this current-user key are read; each name is one profile. A
        // missing key leaves the list empty.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles");
        var combo = Get<ComboBox>("OutlookProfile");
        // Read before Clear, because clearing Items resets the text.
        var current = combo.Text;
        combo.Items.Clear();
        if (key != null)
            AddChoices(combo, key.GetSubKeyNames());
        // Clearing Items resets the text, so the user's typed profile name is put back.
        combo.Text = current;
        status.Text = combo.Items.Count == 0
            ? "Keine Outlook-Profile gefunden. Profilnamen direkt eintragen."
            : $"{combo.Items.Count} Outlook-Profile gefunden.";
    }

    private void ConfigureTask()
    {
        // With protection on, the complete connection is built first, so an incomplete one throws
        // before anything is saved, as for runs.
        if (Check("ProtectConnection"))
            CurrentConnection();
        // Saving and reloading from disk means the task definition is built from the stored
        // profile with absolute paths, not from unsaved form state.
        SaveProfile();
        var profile = ProfileFiles.Load(profilePath!);
        // Read from the form after the save; it is the same value that was just written into the
        // profile.
        var interval = NumberValue("TaskMinutes", 1_440);
        var definition = ScheduledSyncTask.Definition(profile, profilePath!, interval);
        var taskName = ScheduledSyncTask.Name(profile);
        var preview = new Window
        {
            Title = "Aufgabe einrichten",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 720,
            Height = 440,
            MinWidth = 460,
            MinHeight = 320,
            ShowInTaskbar = false,
            FontFamily = FontFamily,
            FontSize = FontSize,
            Icon = Icon
        };
        // Read-only summary of what will be registered, so it can be reviewed before confirming.
        var editor = new TextBox
        {
            Text = $"Aufgabe: {taskName}\n\nIntervall: {interval} Minuten\nBenutzer: {Environment.UserDomainName}\\{Environment.UserName}\nAusführung: Nur bei angemeldetem Benutzer\n\nProfil: {profilePath}\nProgramm: {ScheduledSyncTask.Executable(profile.Product)}\n\nEine gleichnamige Aufgabe wird aktualisiert.",
            IsReadOnly = true,
            BorderThickness = new(0),
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Setting DialogResult to true closes the modal window and makes ShowDialog return true;
        // the IsCancel button closes it with false.
        var create = ActionButton("Aufgabe speichern", (_, _) => preview.DialogResult = true);
        create.IsDefault = true;
        create.Padding = new(14, 7, 14, 7);
        create.Margin = new(0, 0, 8, 0);
        actions.Children.Add(create);
        actions.Children.Add(new Button { Content = "Abbrechen", IsCancel = true, Padding = create.Padding });
        preview.Content = new DockPanel
        {
            Margin = new(20),
            Children = { actions, editor }
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        // Nothing is registered unless the dialog is confirmed with "Aufgabe speichern".
        if (preview.ShowDialog() != true)
            return;

        // An existing task with the same name is replaced by this definition.
        ScheduledSyncTask.Register(taskName, definition);
        status.Text = "Aufgabe in der Windows-Aufgabenplanung gespeichert.";
        AppendLog(status.Text);
    }

    public async Task UpgradeScheduledTasksAsync()
    {
        if (testMode || cancellation is not null)
            return;

        var previousStatus = status.Text;
        // The check gives up after 30 seconds. Assigning this source to cancellation blocks other
        // operations and closing, and lets the Cancel button stop it. The using statement disposes
        // it, so finally only clears the field.
        using var upgradeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        SetBusy(true);
        cancellation = upgradeCancellation;
        status.Text = "Bestehende EasyOutlookSync-Aufgaben werden geprüft …";
        try
        {
            // Runs on a pool thread; the await resumes on the UI thread, so AppendLog and the
            // status line are updated there.
            var upgrade = await Task.Run(() => ScheduledTaskUpgrade.Apply(
                product, AppContext.BaseDirectory, upgradeCancellation.Token));
            foreach (var taskName in upgrade.UpdatedTasks)
                AppendLog("Aufgabe automatisch auf den neuen Programmnamen aktualisiert: " + taskName);
            foreach (var issue in upgrade.Issues)
                AppendLog((issue.TaskName.Length > 0 ? issue.TaskName + ": " : "") + issue.Message);
            // Issues take precedence in the status text; with no updates and no issues the
            // previous status comes back. Example: 2 updated tasks and no issues give "2
            // bestehende Aufgaben automatisch aktualisiert."
            status.Text = upgrade.Issues.Count > 0
                ? "Aufgabenaktualisierung abgeschlossen. Bitte die Hinweise im Protokoll prüfen."
                : upgrade.UpdatedTasks.Count > 0
                    ? $"{upgrade.UpdatedTasks.Count} bestehende Aufgaben automatisch aktualisiert."
                    : previousStatus;
        }
        catch (Exception)
        {
            // Any failure, including the 30-second timeout, ends here; the previous status is not
            // restored.
            status.Text = "Bestehende Aufgaben konnten nicht vollständig geprüft werden. Die Prüfung wird beim nächsten Programmstart wiederholt.";
            AppendLog(status.Text);
        }
        finally
        {
            // The using statement disposes the source, so finally only clears the field.
            cancellation = null;
            SetBusy(false);
        }
    }

    private void UpdateAuthentication()
    {
        // A protected connection is edited in the fields; otherwise it comes from the environment
        // variable and the fields are locked. Windows authentication also locks user and password.
        var protect = Check("ProtectConnection");
        Get<TextBox>("ConnectionVariable").IsEnabled = !protect;
        // Each product has only some of these keys, hence TryGetValue.
        foreach (var key in new[] { "Database", "Server", "Provider", "Workgroup", "WindowsAuthentication", "TrustServerCertificate", "SqlSchema" })
        {
            if (fields.TryGetValue(key, out var field))
                field.IsEnabled = protect;
        }
        // Example: on the SQL Server product with protection on and Windows authentication
        // checked, user and password are disabled. On the other product integrated is always
        // false.
        var integrated = product == DomusProduct.DomusErp && Check("WindowsAuthentication");
        Get<TextBox>("DatabaseUser").IsEnabled = protect && !integrated;
        Get<PasswordBox>("DatabasePassword").IsEnabled = protect && !integrated;
    }

    private void ChooseFile(string key, string filter)
    {
        // CheckFileExists makes the dialog refuse names of missing files; cancelling keeps the
        // field's text.
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true, FileName = Txt(key) };
        if (dialog.ShowDialog(this) == true)
            SetText(key, dialog.FileName);
    }

    private void OpenProfileDialog()
    {
        if (cancellation is not null || !ConfirmReplaceProfile())
            return;
        var dialog = new OpenFileDialog
        {
            Filter = "Synchronisationsprofile|*.json|Alle Dateien|*.*",
            InitialDirectory = Path.Combine(dataRoot, "profiles")
        };
        // Load errors, such as a profile of the other product, go to ShowError and leave the form
        // as it was.
        if (dialog.ShowDialog(this) == true)
            Guard(() => LoadProfile(dialog.FileName));
    }

    private void SaveAsDialog()
    {
        // Proposes <Id>.json. After saving, profilePath points at the new file and later saves go
        // there.
        var dialog = new SaveFileDialog { Filter = "Synchronisationsprofil|*.json", FileName = Txt("Id") + ".json", DefaultExt = ".json" };
        if (dialog.ShowDialog(this) == true)
            Guard(() => SaveProfile(dialog.FileName));
    }

    /// <summary>Settings must never disappear without explicit guidance or confirmation.</summary>
    private bool ConfirmReplaceProfile()
    {
        // Nothing is asked in testMode or without changes. A failed save on "Ja" keeps the current
        // profile open.
        if (!dirty || testMode)
            return true;

        var choice = MessageBox.Show(this,
            "Die Änderungen am aktuellen Profil zuerst speichern?",
            "Profil wechseln",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        if (choice == MessageBoxResult.Cancel)
            return false;
        if (choice == MessageBoxResult.Yes)
        {
            try
            {
                SaveProfile();
            }
            catch (Exception exception)
            {
                ShowError(exception);
                return false;
            }
        }
        // "Nein" also ends here, so the unsaved changes are dropped.
        return true;
    }

    /// <summary>
    /// Runs a synchronous UI action and sends any exception to ShowError instead of letting it
    /// reach the dispatcher.
    /// </summary>
    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private void ShowError(Exception ex)
    {
        // Only ProfileException messages are shown verbatim; other exceptions show just their type
        // name.
        var message = ex is ProfileException ? ex.Message : "Der Vorgang konnte nicht ausgeführt werden (" + ex.GetType().Name + ").";
        status.Text = message;
        AppendLog(message);
        // In testMode only the status line and the log show the message, so previews never block
        // on a dialog.
        if (!testMode)
            MessageBox.Show(this, message, "Einstellungen prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void AppendLog(string text)
    {
        // "T" is the long time pattern of the current culture.
        var entry = new LogEntry(DateTime.Now.ToString("T", CultureInfo.CurrentCulture), text);
        logEntries.Add(entry);
        // The display keeps at most 2000 entries, dropping the oldest first.
        while (logEntries.Count > 2_000)
            logEntries.RemoveAt(0);
        // ScrollIntoView only when the log is visible, so lines added while another tab is open do
        // not scroll it.
        if (log.IsVisible)
            log.ScrollIntoView(entry);
    }

    private void SetBusy(bool busy)
    {
        foreach (var button in operationButtons)
            button.IsEnabled = !busy;
        foreach (var button in toolbarButtons)
            button.IsEnabled = !busy;
        // Tabs are compared by header text, so renaming the log tab needs this string changed too.
        foreach (TabItem page in tabs.Items)
        {
            // The log page stays usable while busy so run output can be followed.
            if (!Equals(page.Header, "Protokoll"))
                page.IsEnabled = !busy;
        }
        // The calendar button is in operationButtons and would be re-enabled above, so it is set
        // again to stay off under Microsoft 365.
        if (SupportsAppointments)
            Get<Button>("ChooseCalendar").IsEnabled = !busy && !IsMicrosoft365;
        cancelButton.IsEnabled = busy;
        // Collapsed while idle, so the progress bar takes no space.
        progressBar.Visibility = ShowWhen(busy);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing is refused while an operation runs; a failed save on "Ja" also keeps the window
        // open.
        if (cancellation is not null)
        {
            e.Cancel = true;
            status.Text = "Den laufenden Vorgang zuerst abbrechen oder beenden lassen.";
            return;
        }
        // In testMode a window with changes closes without a prompt.
        if (!dirty || testMode)
            return;

        var choice = MessageBox.Show(this, "Die Änderungen am Profil speichern?", "Profil schließen", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (choice == MessageBoxResult.Cancel)
            e.Cancel = true;
        else if (choice == MessageBoxResult.Yes)
        {
            // A failed save keeps the window open and shows the error.
            try { SaveProfile(); } catch (Exception exception) { ShowError(exception); e.Cancel = true; }
        }
    }

    /// <summary>
    /// Runs a fixed sequence of save and load round trips, folder and trial checks, a task
    /// definition check and layout captures, writing files into directory. Each failed check throws
    /// InvalidOperationException, so reaching the return means every check passed.
    /// </summary>
    internal object RunOfflineChecks(string directory)
    {
        Directory.CreateDirectory(directory);
        // The checks save, reload and compare a profile. First an incomplete connection must
        // round-trip unchanged and still be refused by CurrentConnection without allowIncomplete.
        var path = Path.Combine(directory, product + ".local.json");
        // Relative names are made absolute by SaveProfile, and after reloading the box must show
        // the same absolute value.
        SetText("StateDirectory", "status");
        SetText("LogDirectory", "protokolle");
        SaveProfile(path);
        var savedState = Txt("StateDirectory");
        LoadProfile(path);
        if (CurrentConnection(true) != storedConnection || Txt("StateDirectory") != savedState)
            throw new InvalidOperationException("Das unvollständige Profil wurde nicht wiederhergestellt.");
        try { CurrentConnection(); throw new InvalidOperationException("Eine unvollständige Verbindung wurde für den Betrieb akzeptiert."); }
        catch (ProfileException) { }

        // Fills a complete connection, so the next save writes a protected connection that
        // CurrentConnection accepts without allowIncomplete.
        SetText("Database", product == DomusProduct.DomusErp ? "Testdatenbank" : @"C:\Test\Domus1000.mdb");
        if (product == DomusProduct.DomusErp)
        {
            SetText("Server", @"TESTSERVER");
            Get<CheckBox>("WindowsAuthentication").IsChecked = false;
        }
        else
        {
            SetText("Provider", "Microsoft.ACE.OLEDB.16.0");
        }
        // ';', '"' and "Ü" in user and password check that the connection text is escaped and read
        // back exactly.
        SetText("DatabaseUser", "Test;Benutzer");
        // 17 is chosen so the interval can be recognised again after reload and in the task
        // definition as PT17M.
        SetNumber("TaskMinutes", 17);
        SetText("OutlookProfile", "Testprofil");
        SetText("ExpectedVersion", "Testversion");
        SetText("ContactEntryId", "Kontakt-Testkennung");
        SetText("ContactStoreId", "Test-Kontaktspeicher");
        if (SupportsAppointments)
        {
            SetText("CalendarEntryId", "Kalender-Testkennung");
            SetText("CalendarStoreId", "Test-Kalenderspeicher");
        }
        Get<PasswordBox>("DatabasePassword").Password = "NurTest;\"Ü";
        SaveProfile(path);
        // The connection text just saved; the reloaded form, the profile file and the resolved
        // profile must all give this same text.
        var protectedConnection = storedConnection;
        LoadProfile(path);
        if (CurrentConnection() != protectedConnection || ProfileFiles.ReadConnection(ProfileFiles.Load(path), path) != protectedConnection)
            throw new InvalidOperationException("Verbindung wurde nicht vollständig wiederhergestellt.");
        var reloaded = ReadProfile(storedCredentialFile);
        // Validated with all three flags true, unlike the save path, which passes false.
        reloaded.Validate(product, true, true, true);
        ProfileFiles.ResolvePaths(reloaded, path);
        if (reloaded.Database.GetConnectionString() != protectedConnection || reloaded.TaskIntervalMinutes != 17)
            throw new InvalidOperationException("Geschützte Verbindung oder Aufgabenintervall wurde nicht vollständig geladen.");
        // The password must appear only in the protected connection file, never in the profile
        // JSON.
        if (File.ReadAllText(path).Contains("NurTest", StringComparison.Ordinal))
            throw new InvalidOperationException("Kennwort ist im Profil enthalten.");
        // Both checks reload the original profile at their end, so the checks below work on it
        // again.
        CheckFolderNames(path);
        CheckTrialEdition(path);

        if (!ReferenceEquals(Icon, ApplicationBranding.Icon) ||
            !File.Exists(CliRunner.Executable(product)) ||
            !Path.GetFileName(CliRunner.Executable(product)).StartsWith("JalriRo.EasyOutlookSync.", StringComparison.Ordinal))
            throw new InvalidOperationException("Programmsymbol oder Programmname wurde nicht übernommen.");
        // Each calendar key must exist exactly when the product supports appointments.
        if (fields.ContainsKey("CalendarFolder") != SupportsAppointments ||
            fields.ContainsKey("AppointmentsEnabled") != SupportsAppointments ||
            fields.ContainsKey("AppointmentUser") != SupportsAppointments)
            throw new InvalidOperationException("Die Kalenderoptionen passen nicht zum DOMUS-Produkt.");
        if (!SupportsAppointments && (reloaded.EnabledKinds().Contains(EntityKind.Appointment) ||
            File.ReadAllText(path).Contains("Calendar", StringComparison.Ordinal) ||
            File.ReadAllText(path).Contains("Appointments", StringComparison.Ordinal)))
            throw new InvalidOperationException("Das ERP-Profil enthält eine Kalenderkonfiguration.");
        // The task definition must call the scheduled executable with "--profile <full path>
        // --once", start in its folder, use InteractiveToken and carry the interval as "PT17M",
        // the ISO 8601 form of 17 minutes.
        var task = System.Xml.Linq.XDocument.Parse(ScheduledSyncTask.Definition(reloaded, path, 17));
        System.Xml.Linq.XNamespace taskNamespace = task.Root!.Name.Namespace;
        var exec = task.Descendants(taskNamespace + "Exec").Single();
        // The expected command is the scheduled executable beside this program in
        // AppContext.BaseDirectory.
        var executable = Path.Combine(AppContext.BaseDirectory, $"JalriRo.EasyOutlookSync.{product}.Scheduled.exe");
        if ((string?)exec.Element(taskNamespace + "Command") != executable ||
            (string?)exec.Element(taskNamespace + "Arguments") != "--profile \"" + Path.GetFullPath(path) + "\" --once" ||
            (string?)exec.Element(taskNamespace + "WorkingDirectory") != Path.GetDirectoryName(executable) ||
            task.Descendants(taskNamespace + "LogonType").Single().Value != "InteractiveToken" ||
            task.Descendants(taskNamespace + "Interval").Single().Value != "PT17M")
            throw new InvalidOperationException("Die Aufgabenvorschau ist ungültig.");

        // The Microsoft 365 profile must keep the classic contact ids next to the online folder
        // and must not enable appointments.
        PrepareMicrosoftDemo();
        var microsoftPath = Path.Combine(directory, product + ".Microsoft365.local.json");
        SaveProfile(microsoftPath);
        LoadProfile(microsoftPath);
        var microsoftSaved = ProfileFiles.Load(microsoftPath);
        microsoftSaved.Validate(product, true, true, true);
        if (microsoftSaved.Outlook.Provider != OutlookProvider.Microsoft365 ||
            microsoftSaved.Outlook.Graph.AccountId != "DEMO-KONTO" ||
            microsoftSaved.Outlook.Graph.ContactsFolderId != "DEMO-ONLINE-KONTAKTE" ||
            microsoftSaved.Outlook.ContactsFolderEntryId != "Kontakt-Testkennung" ||
            microsoftSaved.Outlook.Graph.ContactsFolderPath != "Microsoft 365 / Kontakte / DOMUS Beispiel" ||
            Get<TextBlock>("StoredContactFolderName").Text != microsoftSaved.Outlook.Graph.ContactsFolderPath ||
            microsoftSaved.EnabledKinds().Contains(EntityKind.Appointment))
            throw new InvalidOperationException("Microsoft-Profil, gespeicherte klassische Zuordnungen oder Kontaktumfang wurden nicht erhalten.");
        // The trial round trip is repeated for the Microsoft 365 profile before the first profile
        // is reloaded.
        CheckTrialEdition(microsoftPath);
        LoadProfile(path);

        (string Name, int Width, int Height, double FontSize)[] layouts =
            [("Standard", 1_160, 830, FontSize), ("Kompakt", 1_000, 720, FontSize), ("Grosse-Schrift", 1_000, 720, 20)];
        // Each layout opens a license dialog and a preview window of that size and font size, then
        // checks and captures them. Standard writes into directory itself and the other layouts
        // into subfolders.
        foreach (var layout in layouts)
        {
            var large = layout.Name == "Grosse-Schrift";
            var license = new LicenseDialog(Path.Combine(directory, "Lizenz-" + layout.Name))
            {
                Width = large ? 920 : 780,
                Height = large ? 560 : 420,
                FontSize = layout.FontSize
            };
            ShowPreview(license, this, () =>
            {
                license.RunOfflineChecks();
                CapturePreview(license, Path.Combine(directory, product + "-Lizenz-" + layout.Name + ".png"));
            });
            // testMode lets ShowPreview close this window without a save prompt after the edits
            // below.
            var window = new MainForm(product, true, layout.FontSize)
            {
                Width = layout.Width,
                Height = layout.Height
            };
            window.LoadProfile(path);
            ShowPreview(window, this, () =>
            {
                window.status.Text = "Prüfung der Oberfläche: Ein längerer Hinweis muss vollständig lesbar bleiben. Einstellungen und Prüfergebnisse stehen im jeweiligen Profil und im Protokoll zur Verfügung.";
                var folders = FolderTestData();
                var browser = new OutlookFolderBrowser(folders, "Contact", "Kontakt-Testkennung", "Test-Kontaktspeicher", true)
                {
                    Width = large ? 920 : 820,
                    Height = large ? 720 : 640,
                    FontSize = layout.FontSize
                };
                ShowPreview(browser, window, () =>
                {
                    browser.CheckOfflineSelection(folders);
                    CapturePreview(browser, Path.Combine(directory, product + "-Ordnerauswahl-" + layout.Name + ".png"));
                });
                var imageDirectory = layout.Name == "Standard" ? directory : Path.Combine(directory, layout.Name);
                Directory.CreateDirectory(imageDirectory);
                // One image per tab, named after its header.
                foreach (TabItem tab in window.tabs.Items)
                {
                    window.tabs.SelectedItem = tab;
                    CapturePreview(window, Path.Combine(imageDirectory, product + "-" + tab.Header + ".png"));
                }
                window.Get<CheckBox>("UseTrialEdition").IsChecked = true;
                window.tabs.SelectedIndex = 0;
                CapturePreview(window, Path.Combine(imageDirectory, product + "-Testversion.png"));
                window.tabs.SelectedIndex = 3;
                CapturePreview(window, Path.Combine(imageDirectory, product + "-Testversion-Filter.png"));
                window.Get<CheckBox>("UseTrialEdition").IsChecked = false;
                window.PrepareMicrosoftDemo();
                window.tabs.SelectedIndex = 2;
                CapturePreview(window, Path.Combine(imageDirectory, product + "-Microsoft365.png"));
            });
        }

        // Cleared so the checks' edits do not trigger a save prompt when this window closes.
        dirty = false;
        // Most flags are fixed true; the method only gets here after every check above has passed.
        return new
        {
            Product = product.ToString(),
            Architecture = Environment.Is64BitProcess ? "x64" : "x86",
            Culture = System.Globalization.CultureInfo.CurrentUICulture.Name,
            DoubleBufferedGrid = true,
            NamedClassicField = true,
            FolderIdentifiersHiddenByDefault = true,
            ProgrammaticOutlookFields = true,
            Pages = tabs.Items.Count,
            AppointmentLogicPresent = SupportsAppointments,
            ConnectionProtected = true,
            ConnectionExcludedFromProfile = true,
            ScheduledTaskPreview = true,
            Layouts = layouts.Length,
            LicenseLayouts = layouts.Length,
            FolderBrowserLayouts = layouts.Length,
            ScheduledTaskUsesInteractiveToken = true,
            ScheduledTaskIntervalRoundTrip = true,
            EscapingRoundTrip = true,
            FolderNamesRoundTrip = true,
            IntervalRoundTrip = true,
            NormalClose = true,
            OfflineSmoke = true,
            Icon = true,
            TaskUsesExecutableDirectly = true,
            ProductOptionsAccurate = true,
            TrialEditionRoundTrip = true,
            MicrosoftLayouts = layouts.Length,
            UnsavedChanges = false
        };
    }

    private void CheckTrialEdition(string originalPath)
    {
        // An invalid extended filter must remain saveable while the free edition selects its own subset.
        SetText("BuildingFrom", "9000");
        // From above To is an invalid range on purpose; it must save in the trial and be refused
        // by Validate once the trial is off.
        SetText("BuildingTo", "1");
        Get<CheckBox>("UseTrialEdition").IsChecked = true;
        // Example: ...\DomusErp.local.json gives ...\DomusErp.local.trial.json in the same folder.
        var path = Path.Combine(Path.GetDirectoryName(originalPath)!,
            Path.GetFileNameWithoutExtension(originalPath) + ".trial.json");
        SaveProfile(path);
        LoadProfile(path);
        var saved = ProfileFiles.Load(path);
        saved.Validate(product, true, true, true);
        if (!saved.UseTrialEdition || saved.ContactFilter.FromBuilding != 9_000 ||
            saved.ContactFilter.ToBuilding != 1 ||
            Get<CheckBox>("UseTrialEdition").Content as string != "nur Testversion (50 Kontakte) nutzen" ||
            Get<CheckBox>("ContactPersons").IsEnabled ||
            Get<TextBox>("BuildingFrom").IsEnabled ||
            Get<ComboBox>("Tenant").IsEnabled)
            throw new InvalidOperationException("Die Testversion wurde nicht gespeichert oder die Filter wurden nicht umgangen.");

        Get<CheckBox>("UseTrialEdition").IsChecked = false;
        if (!Get<CheckBox>("ContactPersons").IsEnabled || !Get<TextBox>("BuildingFrom").IsEnabled || !Get<ComboBox>("Tenant").IsEnabled)
            throw new InvalidOperationException("Die Kontaktfilter wurden nach dem Abschalten der Testauswahl nicht wieder aktiviert.");
        try
        {
            ReadProfile(storedCredentialFile).Validate(product, true, true, true);
            throw new InvalidOperationException("Ungültige Filter wurden außerhalb der Testversion akzeptiert.");
        }
        catch (ProfileException) { }
        // Reloads the original profile so the later checks run on it and not on the trial copy.
        LoadProfile(originalPath);
    }

    /// <summary>
    /// The same entry id "Kontakt-Testkennung" exists in two stores, so a correct lookup has to
    /// match the store id too. The last entry has no entry id and carries a warning.
    /// </summary>
    private static IReadOnlyList<OutlookFolderInfo> FolderTestData() => new[]
    {
        new OutlookFolderInfo(@"\\Testpostfach", "Postfachwurzel", "Test-Kontaktspeicher", "Mail", "", "Testpostfach", ""),
        new OutlookFolderInfo(@"\\Testpostfach\Kontakte", "Kontakt-Testkennung", "Test-Kontaktspeicher", "Contact", "Postfachwurzel", "Kontakte", ""),
        new OutlookFolderInfo(@"\\Testpostfach\Posteingang", "Posteingang", "Test-Kontaktspeicher", "Mail", "Postfachwurzel", "Posteingang", ""),
        new OutlookFolderInfo(@"\\Testpostfach\Posteingang\DOMUS-Kontakte", "Unterkontakte", "Test-Kontaktspeicher", "Contact", "Posteingang", "DOMUS-Kontakte", ""),
        new OutlookFolderInfo(@"\\Kalenderpostfach", "Kalenderwurzel", "Test-Kalenderspeicher", "Mail", "", "Kalenderpostfach", ""),
        new OutlookFolderInfo(@"\\Kalenderpostfach\Kalender", "Kalender-Testkennung", "Test-Kalenderspeicher", "Appointment", "Kalenderwurzel", "Kalender", ""),
        new OutlookFolderInfo(@"\\Archiv", "Archivwurzel", "Archivspeicher", "Mail", "", "Archiv", ""),
        new OutlookFolderInfo(@"\\Archiv\Kontakte", "Kontakt-Testkennung", "Archivspeicher", "Contact", "Archivwurzel", "Kontakte", ""),
        new OutlookFolderInfo(@"\\Nicht erreichbar", "", "Offline-Speicher", "Unavailable", "", "Nicht erreichbar", "Der Bereich ist nicht zugänglich.")
    };

    private void CheckFolderNames(string path)
    {
        // Wraps the folders as a single "folders" event, the same shape FillFolders reads from a
        // list-folders run.
        void FillTestFolders(IEnumerable<OutlookFolderInfo> folders) => FillFolders(new[]
        {
            System.Text.Json.JsonSerializer.SerializeToElement(new { Code = "folders", Details = folders })
        });

        FillTestFolders(FolderTestData());
        // The Archiv folder has the same entry id, so only a match on the store id as well gives
        // Test-Kontaktspeicher.
        if (Get<ComboBox>("ContactFolder").SelectedItem is not FolderChoice chosen ||
            chosen.StoreId != "Test-Kontaktspeicher" ||
            Get<TextBlock>("StoredContactFolderName").Text != @"\\Testpostfach\Kontakte")
            throw new InvalidOperationException("Der Ordnername wurde nicht anhand von Ordner- und Speicherkennung aufgelöst.");
        SaveProfile(path);
        LoadProfile(path);
        var saved = ProfileFiles.Load(path);
        if (saved.Outlook.ContactsFolderPath != @"\\Testpostfach\Kontakte" ||
            Get<TextBlock>("StoredContactFolderName").Text != saved.Outlook.ContactsFolderPath ||
            (SupportsAppointments && (saved.Outlook.CalendarFolderPath != @"\\Kalenderpostfach\Kalender" ||
            Get<TextBlock>("StoredCalendarFolderName").Text != saved.Outlook.CalendarFolderPath)))
            throw new InvalidOperationException("Gespeicherte Ordnernamen wurden beim erneuten Öffnen verloren.");

        // With the saved folder gone from the list, the ids must stay unchanged and the name must
        // report it as not found instead of taking another folder.
        FillTestFolders(FolderTestData().Where(x => x.EntryId != "Kontakt-Testkennung" || x.StoreId != "Test-Kontaktspeicher"));
        if (Txt("ContactEntryId") != "Kontakt-Testkennung" ||
            Txt("ContactStoreId") != "Test-Kontaktspeicher" ||
            !Get<TextBlock>("StoredContactFolderName").Text.Contains("nicht gefunden", StringComparison.Ordinal))
            throw new InvalidOperationException("Eine fehlende Ordnerkennung wurde stillschweigend ersetzt oder nicht verständlich angezeigt.");
        // Restores the full list and saves, so the profile on disk again holds the resolved folder
        // names.
        FillTestFolders(FolderTestData());
        SaveProfile(path);
        LoadProfile(path);
    }

    internal void RunManualCapture(string directory)
    {
        // Only allowed in testMode, because the example values here overwrite the form.
        if (!testMode)
            throw new InvalidOperationException("Handbuchbilder benötigen den isolierten Vorschaumodus.");
        Directory.CreateDirectory(directory);
        var prefix = product == DomusProduct.DomusErp ? "domus-erp" : "domus-1000";
        SetText("Id", "beispielverwaltung-outlook");
        SetText("SourceInstanceId", "Beispielverwaltung");
        // Only the label is set; profilePath stays unchanged, so nothing is written to the shown
        // path.
        profileLabel.Text = @"C:\Beispielverwaltung\Profile\verwaltung.json";
        SetText("StateDirectory", @"C:\Beispielverwaltung\Status");
        SetText("LogDirectory", @"C:\Beispielverwaltung\Protokolle");
        SetText("Database", product == DomusProduct.DomusErp ? "Beispielverwaltung" : @"C:\DOMUS\Beispielverwaltung.mdb");
        if (product == DomusProduct.DomusErp)
        {
            SetText("Server", @"SQL-BEISPIEL\DOMUS");
            Get<CheckBox>("WindowsAuthentication").IsChecked = true;
        }
        else
        {
            SetText("Provider", "Microsoft.ACE.OLEDB.16.0");
        }
        SetText("DatabaseUser", "Beispielbenutzer");
        // Cleared so no password is shown in the screenshots.
        Get<PasswordBox>("DatabasePassword").Clear();
        SetText("ExpectedVersion", product == DomusProduct.DomusErp ? "118" : "Beispielversion");
        SetText("OutlookProfile", "Beispielpostfach");
        SetText("ContactEntryId", "BEISPIEL-KONTAKTORDNER");
        SetText("ContactStoreId", "BEISPIEL-POSTFACH");
        // Filled directly instead of through a folder load, so no connection to Outlook is needed.
        var contactFolder = Get<ComboBox>("ContactFolder");
        contactFolder.Items.Clear();
        contactFolder.Items.Add(new FolderChoice(@"Beispielpostfach / Kontakte / DOMUS", "BEISPIEL-KONTAKTORDNER", "BEISPIEL-POSTFACH", true));
        contactFolder.SelectedIndex = 0;
        if (SupportsAppointments)
        {
            SetText("CalendarEntryId", "BEISPIEL-KALENDER");
            SetText("CalendarStoreId", "BEISPIEL-POSTFACH");
            var calendarFolder = Get<ComboBox>("CalendarFolder");
            calendarFolder.Items.Clear();
            calendarFolder.Items.Add(new FolderChoice(@"Beispielpostfach / Kalender / DOMUS", "BEISPIEL-KALENDER", "BEISPIEL-POSTFACH", true));
            calendarFolder.SelectedIndex = 0;
            Get<CheckBox>("AppointmentsEnabled").IsChecked = true;
        }
        Select("ContactsDirection", SyncDirection.FromHvToOutlook);
        if (SupportsAppointments)
            Select("AppointmentsDirection", SyncDirection.FromHvToOutlook);
        // Fixed sample entries added to the collection directly, bypassing the current time used
        // by AppendLog.
        logEntries.Add(new LogEntry("09:00:00", "Beispielansicht für das Benutzerhandbuch. Es wurden keine Verbindungen gestartet."));
        logEntries.Add(new LogEntry("09:00:01", "Kostenlose Ausgabe: bis zu 50 verwaltete Kontakte insgesamt."));
        logEntries.Add(new LogEntry("09:00:02", "Nach der Einrichtung zuerst einen Testlauf ausführen und die Meldungen prüfen."));
        status.Text = "Beispieldaten für das Benutzerhandbuch · keine Verbindung zu DOMUS oder Outlook";
        // Called explicitly so the enabled state matches the sample values for both products.
        UpdateAuthentication();

        // Names follow the fixed tab order, one per page.
        var pages = new[] { "profil", "datenbank", "outlook", "synchronisation", "aufgabenplanung", "protokoll" };
        // pages has six names in tab order, so the loop expects exactly six tabs.
        for (var i = 0; i < tabs.Items.Count; i++)
        {
            tabs.SelectedIndex = i;
            CapturePreview(this, Path.Combine(directory, prefix + "-" + pages[i] + ".png"));
        }
        PrepareMicrosoftDemo();
        tabs.SelectedIndex = 2;
        CapturePreview(this, Path.Combine(directory, prefix + "-microsoft365.png"));
        if (product == DomusProduct.DomusErp)
        {
            var licenseCaptureDialog = new LicenseDialog(Path.Combine(directory, "lizenz-demo"));
            ShowPreview(licenseCaptureDialog, this, () =>
                CapturePreview(licenseCaptureDialog, Path.Combine(directory, "benutzerlizenz.png")));
        }
        // Cleared so closing after the captures does not prompt for the sample values.
        dirty = false;
    }

    private void PrepareMicrosoftDemo()
    {
        // Replaces the account with sample values; they only fill the form and the profile written
        // from it.
        microsoftAccount = new GraphOptions
        {
            AccountId = "DEMO-KONTO",
            UserId = "DEMO-BENUTZER",
            UserName = "beispiel@example.invalid"
        };
        graphFolderId = "DEMO-ONLINE-KONTAKTE";
        SetText("GraphClientId", "11111111-1111-4111-8111-111111111111");
        SetText("GraphTenantId", "22222222-2222-4222-8222-222222222222");
        SetText("GraphUserName", microsoftAccount.UserName);
        // Selecting the provider clears the folder list while not loading, so the example folder
        // is added to the combo directly afterwards.
        Select("OutlookProvider", OutlookProvider.Microsoft365);
        var contactFolder = Get<ComboBox>("ContactFolder");
        contactFolder.Items.Clear();
        contactFolder.Items.Add(new FolderChoice(@"Microsoft 365 / Kontakte / DOMUS Beispiel", graphFolderId, microsoftAccount.UserId, true));
        contactFolder.SelectedIndex = 0;
    }

    /// <summary>
    /// Shows the window without activating it or adding a taskbar button, runs check after layout,
    /// and closes the window even when check throws.
    /// </summary>
    private static void ShowPreview(Window window, Window owner, Action check)
    {
        window.Owner = owner;
        window.ShowActivated = false;
        window.ShowInTaskbar = false;
        window.Show();
        try
        {
            UpdatePreviewLayout(window);
            check();
        }
        finally { window.Close(); }
    }

    private static void UpdatePreviewLayout(Window window)
    {
        window.UpdateLayout();
        // The second pass runs at ContextIdle, after pending layout and render work, so sizes are
        // final before checking or capturing.
        window.Dispatcher.Invoke(() => window.UpdateLayout(), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Lays the window out, checks that no text or button is cut off, then writes it as a PNG at
    /// the screen's resolution.
    /// </summary>
    private static void CapturePreview(Window window, string path)
    {
        UpdatePreviewLayout(window);
        CheckLayout(window);
        // Pixel size is the layout size times the DPI scale. Example: a window 1160 wide at scale
        // 1.5 gives a bitmap 1740 pixels wide.
        var dpi = VisualTreeHelper.GetDpi(window);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static void CheckLayout(DependencyObject visual)
    {
        if (visual is UIElement element && !element.IsVisible)
            return;
        // Two-pixel tolerance throughout. The first column must stay near 92, and both columns
        // plus room for two scrollbars must fill the grid's width.
        if (visual is DataGrid grid && (grid.Columns.Count != 2 ||
                Math.Abs(grid.Columns[0].ActualWidth - 92) > 2 ||
                grid.Columns[0].ActualWidth + grid.Columns[1].ActualWidth + 2 * SystemParameters.VerticalScrollBarWidth < grid.ActualWidth))
            throw new InvalidOperationException("Die Spalten im Synchronisationsprotokoll sind zu schmal.");
        // Example: a button label measuring 120 wide with paddings of 14 on both sides needs an
        // actual width of at least 146, less the 2-pixel tolerance.
        if (visual is Button { Content: string buttonText } button)
        {
            var buttonLabel = FormatPreviewText(button, buttonText, button.FontFamily,
                button.FontStyle, button.FontWeight, button.FontStretch, button.FontSize);
            if (button.ActualWidth + 2 < buttonLabel.Width + button.Padding.Left + button.Padding.Right ||
                button.ActualHeight + 2 < buttonLabel.Height + button.Padding.Top + button.Padding.Bottom)
                throw new InvalidOperationException("Eine Schaltfläche ist abgeschnitten: " + buttonText);
        }

        // Wrapped, untrimmed text must fit its measured height at the actual width, or the text is
        // cut off.
        if (visual is TextBlock { TextWrapping: not TextWrapping.NoWrap, TextTrimming: TextTrimming.None } block &&
            block.Text.Length > 0)
        {
            var interior = block.ActualWidth - block.Padding.Left - block.Padding.Right;
            if (interior > 0)
            {
                var formatted = FormatPreviewText(block, block.Text, block.FontFamily,
                    block.FontStyle, block.FontWeight, block.FontStretch, block.FontSize);
                formatted.MaxTextWidth = interior;
                if (block.ActualHeight + 2 < formatted.Height + block.Padding.Top + block.Padding.Bottom)
                    throw new InvalidOperationException("Ein Hinweis ist abgeschnitten: " + block.Text);
            }
        }

        // Recurses through the whole visual tree; collapsed or hidden elements are skipped at the
        // top with their children.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            CheckLayout(VisualTreeHelper.GetChild(visual, i));
    }

    /// <summary>
    /// Measures text with the element's font, flow direction and DPI. The brush is required by the
    /// constructor and does not change the measured size.
    /// </summary>
    private static FormattedText FormatPreviewText(FrameworkElement element, string text,
        FontFamily family, FontStyle style, FontWeight weight, FontStretch stretch, double size)
        => new(text, System.Globalization.CultureInfo.CurrentUICulture, element.FlowDirection,
            new Typeface(family, style, weight, stretch), size, Brushes.Black,
            VisualTreeHelper.GetDpi(element).PixelsPerDip);

    /// <summary>
    /// An empty field is stored as null, meaning no filter.
    /// </summary>
    private string? Filter(string key) => Txt(key).Length != 0 ? Txt(key) : null;
}
