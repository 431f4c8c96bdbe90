/*
 * Launches the shared desktop application for Domus1000, passing arguments through and returning
 * its exit code.
 */
global using ZALDATO.EasyOutlookSync.Contracts;

namespace ZALDATO.EasyOutlookSync.Domus1000.Desktop;

internal static class Program
{
  /// <summary>
  /// Runs the main thread in a single-threaded COM apartment.
  /// </summary>
  [STAThread]
  private static int Main(string[] args) => ZALDATO.EasyOutlookSync.Desktop.DesktopApplication.Run(DomusProduct.Domus1000, args);
}
