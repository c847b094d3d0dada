/*
 * File-system kinds, including BitLocker and Raw; Unknown is the zero default.
 */
namespace BribeRio.Recovery.Core;

public enum FsType { Unknown, Fat12, Fat16, Fat32, ExFat, Ntfs, BitLocker, Raw }
