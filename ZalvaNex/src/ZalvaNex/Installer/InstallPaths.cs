namespace ZalvaNex.Installer;

/// <summary>
/// Single SOURCE OF TRUTH for the persistence/UI data chosen under the installed
/// ZalvaNex tree; consumed by ResolvePreserveFiles. Pure
/// (no IO writes) and platform-agnostic.
/// </summary>
public static class InstallPaths
{
    /// <summary>Relative POSIX-style paths preserved ALWAYS (literal, forward-slash).</summary>
    public static readonly string[] PreserveExact = new[]
    {
        "01_live_listener/config.json",
        "control_panel/analytics_history.json",
    };

    /// <summary>Globs applied under the install root. Currently only a single-star
    /// wildcard is recognized.</summary>
    public static readonly string[] PreserveGlobs = new[]
    {
        "02_game_interactive/data/hud_positions_*.json",
    };

    /// <summary>Empty overlay dirs for UI completeness; payload content dominates.</summary>
    public static readonly string[] OverlayDirs = new[]
    {
        "02_game_interactive/presets",
        "control_panel/static/audio",
    };

    /// <summary>Files the payload ships whose user-visible content
    /// must be DURABLE across update — a backup copy must always exist
    /// regardless of whether the install dir had a pre-existing version.
    /// Glob semantics: a single star naming one directory level.</summary>
    public static readonly string[] BackupBeforeOverwriteGlobs = new[]
    {
        "02_game_interactive/presets/*/default_master.json",
    };

    /// <summary>
    /// For each pattern in <c>BackupBeforeOverwriteGlobs</c>, return the install
    /// paths currently present (glob resolved against disk — per-preset ids are
    /// arbitrary, so a static list is not enough). One star (<c>*</c>) is
    /// supported as a whole directory segment.
    /// </summary>
    public static List<string> ResolveBackupBeforeOverwrite(string installDir)
    {
        var results = new List<string>();
        try
        {
            foreach (var pattern in BackupBeforeOverwriteGlobs)
            {
                // Paths are converted to the platform separator before the star and segment
                // positions are looked up.
                var p = pattern.Replace('/', Path.DirectorySeparatorChar);
                var i = p.IndexOf('*');
                if (i < 0)
                {
                    var full = Path.Combine(installDir, p);
                    if (File.Exists(full)) results.Add(Path.GetRelativePath(installDir, full));
                    continue;
                }
                // The star must sit between two separators; a star in the first or last segment is
                // skipped silently.
                var sepBefore = p.LastIndexOf(Path.DirectorySeparatorChar, i);
                var sepAfter = p.IndexOf(Path.DirectorySeparatorChar, i);
                if (sepBefore < 0 || sepAfter < 0) continue;
                var parentRel = p.Substring(0, sepBefore);
                var fileName = p.Substring(sepAfter + 1);
                var parent = Path.Combine(installDir, parentRel);
                if (!Directory.Exists(parent)) continue;
                // Only one directory level is scanned, and only subfolders that exist now; preset
                // ids are not known ahead of time.
                foreach (var sub in Directory.GetDirectories(parent))
                {
                    var candidate = Path.Combine(sub, fileName);
                    if (File.Exists(candidate)) results.Add(Path.GetRelativePath(installDir, candidate));
                }
            }
        }
        catch (Exception) { /* unreadable tree => nothing durable to back up */ }
        return results;
    }

    /// <summary>
    /// Resolve the runtime preserve set: every literal <c>PreserveExact</c> entry
    /// that currently exists under <c>installDir</c> (relative path reported) +
    /// every single-star glob in <c>PreserveGlobs</c> expanded against the install
    /// tree (only files directly inside the directory named in the glob's parent;
    /// only one star is supported per glob).
    /// </summary>
    public static List<string> ResolvePreserveFiles(string installDir)
    {
        var results = new List<string>();

        foreach (var rel in PreserveExact)
        {
            var p = rel.Replace('/', Path.DirectorySeparatorChar);
            // Paths are returned with platform separators and only when the file exists now, so
            // missing files are not backed up.
            if (File.Exists(Path.Combine(installDir, p)))
                results.Add(p);
        }

        foreach (var glob in PreserveGlobs)
        {
            var g = glob.Replace('/', Path.DirectorySeparatorChar);
            var lastSlash = g.LastIndexOf(Path.DirectorySeparatorChar);
            string parentRel = lastSlash >= 0 ? g.Substring(0, lastSlash) : "";
            string pattern = lastSlash >= 0 ? g.Substring(lastSlash + 1) : g;
            // A glob with no slash is matched against the install root itself.
            var parentDir = string.IsNullOrEmpty(parentRel) ? installDir : Path.Combine(installDir, parentRel);
            if (!Directory.Exists(parentDir)) continue;
            // Non-recursive, using Directory.GetFiles pattern matching; e.g. hud_positions_*.json
            // matches hud_positions_main.json.
            foreach (var full in Directory.GetFiles(parentDir, pattern))
            {
                var rel = Path.GetRelativePath(installDir, full);
                results.Add(rel);
            }
        }
        return results;
    }
}
