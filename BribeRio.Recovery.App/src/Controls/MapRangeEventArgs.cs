namespace BribeRio.Recovery.App.Controls;

/// <summary>A byte range of the source under the pointer on a disk map: [Start, End).</summary>
public sealed class MapRangeEventArgs(long start, long end) : EventArgs
{
    public long Start { get; } = start;
    public long End { get; } = end;
}
