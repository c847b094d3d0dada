/*
 * File categories; Image is the zero value and therefore the default.
 */
namespace BribeRio.Recovery.Core;

public enum FileCategory { Image, Document, Pdf, Spreadsheet, Presentation, Archive, Audio, Video, Text, Other }
