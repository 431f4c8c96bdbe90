/*
 * Runs queued delegates one at a time on a single background thread, which is set to a
 * single-threaded apartment on Windows, so all Outlook COM calls share that thread.
 */
using System.Collections.Concurrent;

namespace ZALDATO.EasyOutlookSync.Outlook.Com;

internal sealed class StaWorker : IDisposable
{
    private readonly Thread thread;
    private readonly BlockingCollection<Action> queue = new();

    public StaWorker()
    {
        thread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                    action();
            })
        { IsBackground = true, Name = "EasyOutlookSync Outlook STA" };
        // Apartments exist only on Windows; elsewhere Outlook is not registered and the endpoint
        // stops at its own message.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken token = default)
    {
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The token is checked again when the delegate runs, so work cancelled while it waited is
        // skipped. Exceptions go to the returned task instead of ending the thread.
        queue.Add(() =>
        {
            if (token.IsCancellationRequested)
            {
                _ = completion.TrySetCanceled(token);
                return;
            }
            try
            {
                _ = completion.TrySetResult(action());
            }
            catch (Exception exception)
            {
                _ = completion.TrySetException(exception);
            }
        }, token);
        return completion.Task;
    }

    public void Dispose()
    {
        // The consuming loop ends only once the queue is marked complete and empty, so Join
        // returns after the delegates already queued have run.
        queue.CompleteAdding();
        thread.Join();
        queue.Dispose();
    }
}
