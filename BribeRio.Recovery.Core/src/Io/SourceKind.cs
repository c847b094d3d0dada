/*
 * Kinds of byte source; ImageFile is zero, so it is the default.
 */
namespace BribeRio.Recovery.Core.Io;

public enum SourceKind { ImageFile, PhysicalDisk, Volume, Memory }
