/*
 * Implements every listener callback as an empty virtual method, so a subclass overrides only the
 * events it needs, or the class serves where no listener is wanted.
 */
namespace BribeRio.Recovery.Core.Scanning;

public class NullScanListener : IScanListener
{
    public virtual void OnVolumes(IReadOnlyList<VolumeInfo> volumes)
    {
    }

    public virtual void OnPhase(ScanPhase phase, string detail)
    {
    }

    public virtual void OnProgress(ScanProgressInfo progress)
    {
    }

    public virtual void OnItemsFound(IReadOnlyList<RecoveredItem> items)
    {
    }

    public virtual void OnItemsUpdated(IReadOnlyList<RecoveredItem> items)
    {
    }

    public virtual void OnMetadataRegions(IReadOnlyList<Extent> regions)
    {
    }

    public virtual void OnRegionScanned(long offset, long length)
    {
    }

    public virtual void OnReadError(long offset, long length)
    {
    }
}
