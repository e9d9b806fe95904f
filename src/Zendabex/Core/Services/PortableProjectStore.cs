using System;
using System.IO;

namespace Zendabex.Core.Services;

public static class PortableProjectStore
{
    /// <summary>
    /// Resolves a package entry name under the root; a rooted name or one that leads outside the
    /// root throws InvalidDataException.
    /// </summary>
    public static string CombineSafePath(string root, string entryName)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var relative = (entryName ?? string.Empty).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
        if (relative.Length == 0 || Path.IsPathRooted(relative))
            throw new InvalidDataException("Package entry has an unsafe name: " + entryName);
        var path = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Package entry has an unsafe name: " + entryName);
        return path;
    }
}
