namespace BribeRio.Recovery.Core.Scanning;

/// <summary>
/// Cooperative pause for a scan job. The engine checks it only at checkpoints between
/// blocks.
/// </summary>
public sealed class PauseGate
{
    /// <summary>
    /// A new gate starts open.
    /// </summary>
    private readonly ManualResetEventSlim _open = new(true);

    public bool IsPaused => !_open.IsSet;

    /// <summary>
    /// The scan stops at the next checkpoint, not at once.
    /// </summary>
    public void Pause() => _open.Reset();
    public void Resume() => _open.Set();

    /// <summary>Block until the gate is open or the job is cancelled.</summary>
    public void Wait(CancellationToken token) => _open.Wait(token);
}
