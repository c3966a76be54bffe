/*
 * Pairs a display title with a URL as an immutable record.
 */
using AIExplorer.Core;
using Microsoft.Win32;

namespace AIExplorer.Services;
public sealed record AiErrorLink(string Title, string Url);
