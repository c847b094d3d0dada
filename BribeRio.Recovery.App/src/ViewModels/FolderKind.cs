/*
 * Lists the kinds of entries a folder navigation can hold.
 */
namespace BribeRio.Recovery.App.ViewModels;

public enum FolderKind { All, Volume, Folder, Deep, DeepType, Unknown }
