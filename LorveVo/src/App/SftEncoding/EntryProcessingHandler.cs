/*
 * Delegate type taking a CharTableC sender, an archive context and a string.
 */
namespace App.SftEncoding {
	internal delegate void EntryProcessingHandler(CharTableC sender, ArchiveContext e, string data);
}
