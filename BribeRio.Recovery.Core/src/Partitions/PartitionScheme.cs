/*
 * Partition schemes Mbr and Gpt; None is the zero, default value.
 */
namespace BribeRio.Recovery.Core.Partitions;

public enum PartitionScheme { None, Mbr, Gpt }
