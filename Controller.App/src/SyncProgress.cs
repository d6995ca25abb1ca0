namespace Controller.App;

using System;

/// <summary>
/// Like <see cref="Progress{T}"/>, but the handler is invoked synchronously on the reporting thread instead of
/// being posted to the captured SynchronizationContext. The command line blocks the UI thread on its tasks, so a
/// queued post would never run.
/// </summary>
internal sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> handler;

    public SyncProgress(Action<T> handler) => this.handler = handler;

    public void Report(T value) => handler(value);
}
