#if NETFRAMEWORK
// .NET Framework 4.8 has neither Path.GetRelativePath nor Application.SetHighDpiMode; these
// extension blocks supply them so the shared code builds unchanged.

/// <summary>DPI modes named by ApplicationConfiguration.</summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

internal static class NetFrameworkCompat
{
    extension(Application)
    {
        /// <summary>
        /// On .NET Framework the DPI mode comes from the app manifest, not from code, so nothing
        /// changes here and false says so.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(Path)
    {
        /// <summary>Relative path from the folder relativeTo to path, "." when they are the same.</summary>
        public static string GetRelativePath(string relativeTo, string path)
        {
            var comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var fullFrom = Path.GetFullPath(relativeTo);
            var fullTo = Path.GetFullPath(path);
            // Different roots (another drive) have nothing in common: the full path is the answer.
            if (!string.Equals(Path.GetPathRoot(fullFrom), Path.GetPathRoot(fullTo), comparison))
                return fullTo;
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var from = fullFrom.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var to = fullTo.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            int common = 0;
            while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], comparison))
                common++;
            var parts = Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)).ToArray();
            return parts.Length == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}
#endif
