/*
 * Export outcomes; Saved is the zero value, so default means Saved.
 */
namespace BribeRio.Recovery.Core.Export;

public enum ExportStatus { Saved, SavedWithProblems, Failed, Skipped }
