/*
 * Prospects ranging Good to Overwritten; Unknown is the zero default value.
 */
namespace BribeRio.Recovery.Core;

public enum Prospect     { Unknown, Good, PartlyOverwritten, Overwritten }
