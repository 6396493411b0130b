/*
 * Checks manifest paths by their text alone, then resolves a checked path under a root folder. It
 * also confirms that the result still starts with that folder, so IsSafe passes before Under
 * builds any local path.
 */
using System;
using System.IO;
using System.Linq;

namespace Evvino.Patcher;

/// <summary>
/// Keeps every path from the manifest inside its folder: no name gets out through
/// "..", a leading slash, a backslash or a drive letter.
/// </summary>
public static class PatchPaths
{
    /// <summary>
    /// Paths longer than 260 characters fail IsSafe. By the split rule, "a//b" fails on its empty
    /// part, "data/../x" on "..", and "dir/" on the empty part after the slash.
    /// </summary>
    private const int MAX_LENGTH = 260;

    /// <summary>True when <paramref name="path"/> names a file, one level of folder at a time.</summary>
    public static bool IsSafe(string path) =>
        !string.IsNullOrWhiteSpace(path) && path.Length <= MAX_LENGTH &&
        !path.StartsWith('/') && !path.Contains('\\', StringComparison.Ordinal) &&
        // No drive letters and no alternate data streams.
        !path.Contains(':', StringComparison.Ordinal) &&
        // Every part must be a real name: none empty, "." or "..".
        path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");

    /// <summary>The full local path of <paramref name="path"/> inside <paramref name="root"/>, or an error if it would leave it.</summary>
    public static string Under(string root, string path)
    {
        if (!IsSafe(path)) throw new InvalidDataException($"Unsafe path: {path}");

        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is trimmed and then added back, so the prefix ends in exactly one. With
        // root /games/app the prefix is /games/app/, so /games/app2/x does not match.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unsafe path: {path}");
        return full;
    }
}
