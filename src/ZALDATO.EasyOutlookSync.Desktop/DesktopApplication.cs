using System;
using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Desktop;

public static class DesktopApplication
{
    public static int Run(DomusProduct product, string[] args)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        // Without this override WPF bindings format numbers and dates as en-US whatever
        // CurrentCulture says; WPF allows this override only once per type, so Run can run only
        // once per process.
        System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(System.Windows.FrameworkElement),
            new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        var application = new System.Windows.Application();
        // The "or" pattern applies to preview alone, so ["--ui-test", "out"] matches and the
        // output is made absolute against the current directory; any other pair falls through to
        // the checks below.
        if (args is [var preview, var output] && preview is "--manual-images" or "--ui-test")
            return RunPreview(application, product, System.IO.Path.GetFullPath(output), preview == "--manual-images");

        try
        {
            var window = new MainForm(product);
            if (args is ["--profile", var profile])
            {
                window.LoadProfile(profile);
            }
            else
            {
                // For example ["--profile"] alone, or three arguments, lands here; the catch below
                // shows this text and returns 1.
                if (args.Length != 0)
                    throw new ProfileException("Aufruf: Programm starten oder --profile <Profildatei> angeben.");
                window.TryOpenLastProfile();
            }
            // The handler is declared as null first so the lambda can refer to itself and
            // unsubscribe, which limits the task upgrade to a single run.
            EventHandler? onContentRendered = null;
            onContentRendered = async (_, _) =>
            {
                window.ContentRendered -= onContentRendered;
                await window.UpgradeScheduledTasksAsync();
            };
            window.ContentRendered += onContentRendered;
            return application.Run(window);
        }
        catch (Exception exception)
        {
            // Only ProfileException texts are shown as they are; any other failure shows just its
            // exception type name.
            System.Windows.MessageBox.Show(exception is ProfileException ? exception.Message : $"Die Oberfläche konnte nicht gestartet werden ({exception.GetType().Name}).", "EasyOutlookSync", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return 1;
        }
    }

    private static int RunPreview(System.Windows.Application application, DomusProduct product, string directory, bool manualImages)
    {
        System.IO.Directory.CreateDirectory(directory);
        // The file name starts with the product, and its suffix depends on the mode, so output
        // from both modes and both products can share one directory.
        var errorFile = System.IO.Path.Combine(directory, product + (manualImages ? "-Bildfehler.txt" : "-Fehler.txt"));
        try
        {
            // The application keeps running until the queued callback calls Shutdown, and that
            // exit code becomes the return value of application.Run.
            application.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            var window = new MainForm(product, testMode: true)
            {
                ShowActivated = false,
                ShowInTaskbar = false
            };
            if (manualImages)
            {
                window.Width = 1200;
                window.Height = 1080;
            }
            // The callback is queued before Run starts the dispatcher, and ContextIdle lets it run
            // only after the window's layout and rendering work.
            _ = application.Dispatcher.InvokeAsync(() =>
            {
                var exitCode = 0;
                try
                {
                    window.UpdateLayout();
                    if (manualImages)
                        window.RunManualCapture(directory);
                    else
                    {
                        var result = window.RunOfflineChecks(directory);
                        System.IO.File.WriteAllText(System.IO.Path.Combine(directory, product + "-Pruefergebnis.json"), System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    }
                }
                catch (Exception exception)
                {
                    exitCode = 1;
                    System.IO.File.WriteAllText(errorFile, exception.ToString());
                }
                finally
                {
                    // Shutdown sits in finally, so the process ends even when a capture or check
                    // throws.
                    application.Shutdown(exitCode);
                }
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            return application.Run(window);
        }
        catch (Exception exception)
        {
            // This catches failures outside the dispatcher callback, such as the MainForm
            // constructor throwing.
            System.IO.File.WriteAllText(errorFile, exception.ToString());
            return 1;
        }
    }
}
