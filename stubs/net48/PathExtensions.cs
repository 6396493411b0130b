/*
 * Stand-in for Path.IsPathFullyQualified, which net48 lacks: a rooted path that no current drive
 * or folder completes, that is "/x" on Unix, and "C:\x" or "\\server\share" on Windows.
 */
namespace System.IO;

internal static class PathExtensions
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/'
                ? path.StartsWith('/')
                : path.Length >= 3 && path[1] == Path.VolumeSeparatorChar && path[2] is '\\' or '/'
                  || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }
}
