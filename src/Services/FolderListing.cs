/*
 * Carries one listed folder's path, its entries, and the errors met while listing it.
 */
using AIExplorer.Core;

namespace AIExplorer.Services;

public sealed record FolderListing(string Path, List<FileEntry> Items, List<string> Errors);
