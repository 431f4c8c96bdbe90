/*
 * Process exit codes for the host: zero means success, and each nonzero value names one failure
 * kind.
 */
namespace ZALDATO.EasyOutlookSync.Hosting;

public static class ExitCodes
{
    public const int Success = 0;
    public const int SynchronizationFailed = 1;
    public const int InvalidConfiguration = 2;
    public const int AlreadyRunning = 3;
    public const int Cancelled = 4;
}
