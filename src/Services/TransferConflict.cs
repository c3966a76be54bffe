/*
 * Parses a conflict choice written as "files|folders", or the bare shorthand "merge", into one
 * file action and one folder action, and rejects any other combination.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using AIExplorer.Core;

namespace AIExplorer.Services;

internal sealed record TransferConflict(string Files, string Folders)
{
    public static bool IsCombined(string value) => value == "merge" || value.Contains('|');

    public static TransferConflict Parse(string value)
    {
        // Bare "merge" means keep conflicting files and merge folders.
        if (value == "merge")
            return new ("keep", "merge");
        var parts = value.Split('|');
        if (parts.Length != 2 || parts[0] is not "keep" and not "replace" and not "skip" ||
            parts[1] is not "keep" and not "merge" and not "skip")
            throw new ArgumentException("항목 처리 방식을 다시 선택해 주세요.");
    return new (parts[0], parts[1]);
    }
}
