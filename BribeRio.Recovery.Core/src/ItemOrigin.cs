/*
 * Two item origins; FileSystem is zero, so it is the default.
 */
namespace BribeRio.Recovery.Core;

public enum ItemOrigin { FileSystem, DeepScan }
