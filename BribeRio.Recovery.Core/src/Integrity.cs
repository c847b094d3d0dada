/*
 * Integrity results; NotChecked is zero, so unset values read as unchecked.
 */
namespace BribeRio.Recovery.Core;

public enum Integrity { NotChecked, Valid, Damaged, Unsupported }
