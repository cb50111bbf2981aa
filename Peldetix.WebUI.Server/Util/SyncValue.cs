namespace Peldetix.WebUI.Server.Util;

/// <summary>
/// A value that one side signals once and the other side awaits. The wait ends with the signaled
/// value, or with default when the timeout expires or the token is cancelled first.
/// </summary>
public class SyncValue<T>
{
    private readonly int _timeoutMs;
    private readonly TaskCompletionSource<T> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SyncValue(int timeoutMs)
    {
        _timeoutMs = timeoutMs;
    }

    public bool Signaled => _completion.Task.IsCompletedSuccessfully;

    public void Signal(T value)
    {
        _completion.TrySetResult(value);
    }

    public async Task<T> WaitAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _completion.Task.WaitAsync(TimeSpan.FromMilliseconds(_timeoutMs), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return default!;
        }
        catch (OperationCanceledException)
        {
            return default!;
        }
    }
}
