using System;

namespace Controller.App;

/// <summary>Fortschritt, der Meldungen synchron auf dem meldenden Thread weiterreicht — anders als
/// Progress&lt;T&gt;, der über den beim Erzeugen eingefangenen Synchronisationskontext postet.</summary>
internal sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    public SyncProgress(Action<T> handler) => _handler = handler;
    public void Report(T value) => _handler(value);
}
