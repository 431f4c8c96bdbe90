/*
 * Starts the shared desktop application for DomusErp, forwarding command-line arguments.
 */
using System;
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Desktop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Run's return value becomes the process exit code.
        return DesktopApplication.Run(DomusProduct.DomusErp, args);
    }
}
