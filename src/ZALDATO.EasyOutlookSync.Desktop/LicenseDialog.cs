/*
 * Shows a dialog in which the current Windows user enters, checks, saves or clears a license key
 * kept by UserLicenseStore. Each button action runs through Execute, which turns any exception
 * into a Firebrick error message in the info text. ShowStatus puts back the system text color and
 * shows the store's or verifier's status description. While it is built, the dialog loads the
 * stored key and status. RunOfflineChecks drives the buttons by raising click events, uses the
 * Firebrick color as its failure signal, and throws when the dialog's behavior differs from what
 * it expects.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using ZALDATO.EasyOutlookSync.Hosting;

namespace ZALDATO.EasyOutlookSync.Desktop;

internal sealed class LicenseDialog : Window
{
    private readonly UserLicenseStore store;
    /// <summary>
    /// A PasswordBox keeps the key hidden on screen, and RunOfflineChecks requires it to be the
    /// only editable control inside input.
    /// </summary>
    private readonly System.Windows.Controls.PasswordBox key = new()
    {
        Name = "LicenseKey",
        MaxLength = 4096,
        Padding = new Thickness(5, 4, 5, 4)
    };
    private readonly System.Windows.Controls.TextBlock info = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 14)
    };
    /// <summary>
    /// actions and input are fields rather than locals because RunOfflineChecks searches their
    /// children.
    /// </summary>
    private readonly System.Windows.Controls.WrapPanel actions = new();
    private readonly System.Windows.Controls.Grid input = new();

    public LicenseDialog(string? directory = null)
    {
        store = new UserLicenseStore(directory);
        Title = "EasyOutlookSync · Lizenzschlüssel";
        Icon = ApplicationBranding.Icon;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 780;
        Height = 420;
        MinWidth = 680;
        MinHeight = 400;
        FontSize = 14;
        // A resource reference, unlike a fixed brush, follows changes to the Windows color scheme.
        SetResourceReference(BackgroundProperty, System.Windows.SystemColors.WindowBrushKey);
        var content = new System.Windows.Controls.StackPanel
        {
            Margin = new Thickness(24)
        };
        Content = new System.Windows.Controls.ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Kostenlos starten. Bei Bedarf erweitern.",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Bis zu 50 verwaltete Kontakte insgesamt sind kostenlos. Die Zählung gilt gemeinsam für alle Profile von DOMUS ERP und DOMUS 1000 in diesem Windows-Benutzerkonto. Ansprechpartner zählen als eigene Kontakte.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 14)
        });
        input.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        input.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var label = new System.Windows.Controls.Label
        {
            Content = "Lizenzschlüssel",
            Target = key,
            Margin = new Thickness(0, 0, 18, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // This lets screen readers announce the label text for the password box.
        AutomationProperties.SetLabeledBy(key, label);
        input.Children.Add(label);
        System.Windows.Controls.Grid.SetColumn(key, 1);
        input.Children.Add(key);
        content.Children.Add(input);
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Geben Sie Ihren bisherigen EasyOutlookSync-Lizenzschlüssel ein. Die Lizenz gilt für beide Programme. Ihre Eingabe wird geschützt für dieses Windows-Benutzerkonto gespeichert.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        });
        content.Children.Add(info);
        // "Prüfen" only checks the typed key with the verifier; nothing is stored.
        actions.Children.Add(ActionButton("Prüfen", () => ShowStatus(UserLicenseVerifier.Verify(key.Password))));
        actions.Children.Add(ActionButton("Lizenz speichern", () =>
        {
            // If Save throws, ShowStatus is skipped and the exception text stays in red.
            store.Save(key.Password);
            ShowStatus(store.Status());
        }));
        actions.Children.Add(ActionButton("Kostenlos nutzen", () =>
        {
            store.UseFreeEdition();
            // The box is cleared so that no previous key remains visible after switching to the
            // free edition.
            key.Clear();
            ShowStatus(store.Status());
        }));
        var close = CreateButton("Schließen");
        close.IsCancel = true;
        actions.Children.Add(close);
        content.Children.Add(actions);
        System.Windows.Input.FocusManager.SetFocusedElement(this, key);
        // The initial load goes through Execute, so a failing read shows an error in the dialog
        // instead of failing the constructor.
        Execute(() =>
        {
            key.Password = store.Read().Key;
            ShowStatus(store.Status());
        });
    }

    private static System.Windows.Controls.Button CreateButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(12, 6, 12, 6),
        Margin = new Thickness(0, 0, 10, 6)
    };

    private System.Windows.Controls.Button ActionButton(string text, Action action)
    {
        var button = CreateButton(text);
        button.Click += (_, _) => Execute(action);
        return button;
    }

    /// <summary>
    /// Execute catches every exception, so one button's failure never closes the dialog, and
    /// Firebrick marks the message as an error.
    /// </summary>
    private void Execute(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            info.Foreground = Brushes.Firebrick;
            info.Text = exception.Message;
        }
    }

    internal void RunOfflineChecks()
    {
        var editableControls = input.Children.OfType<System.Windows.Controls.Control>()
            .Where(control => control is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox)
            .ToArray();
        // Single throws when no button or several buttons carry that exact text, and raising
        // ClickEvent runs the handlers without any input from the user.
        void Click(string name) =>
            actions.Children.OfType<System.Windows.Controls.Button>().Single(button => Equals(button.Content, name))
                .RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // Any extra TextBox, or a key field that is not the PasswordBox, fails the check before
        // any button is clicked.
        if (editableControls.Length != 1 || editableControls[0] != key)
            throw new InvalidOperationException("Die Lizenzschlüsseleingabe enthält zusätzliche oder ungeschützte Eingabefelder.");
        key.Password = "invalid";
        Click("Prüfen");
        // The check passes only when verifying "invalid" reports an error in red whose text
        // contains "ungültig".
        if (info.Foreground != Brushes.Firebrick || !info.Text.Contains("ungültig", StringComparison.Ordinal))
            throw new InvalidOperationException("Die SeriousBit-Prüfung hat eine ungültige Eingabe nicht abgewiesen.");
        Click("Lizenz speichern");
        if (store.Read().Key.Length != 0 || info.Foreground != Brushes.Firebrick)
            throw new InvalidOperationException("Eine ungültige Lizenz wurde gespeichert.");
        Click("Kostenlos nutzen");
        // After "Kostenlos nutzen" the status must no longer be paid, the box must be empty, and
        // the description must begin with "Kostenlos".
        if (store.Status().Paid || key.Password.Length != 0 || !info.Text.StartsWith("Kostenlos", StringComparison.Ordinal))
            throw new InvalidOperationException("Die kostenlose Ausgabe wurde nicht wiederhergestellt.");
    }

    private void ShowStatus(UserLicenseStatus status)
    {
        // Setting a resource reference replaces the red foreground left by Execute, so a later
        // success no longer looks like an error.
        info.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, System.Windows.SystemColors.WindowTextBrushKey);
        info.Text = status.Description;
    }
}
