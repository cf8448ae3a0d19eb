/*
 * Runs the installer against a throwaway temp folder and checks the resulting files, manifest, log
 * and Warnings. Each test seeds files with Write, then drives InstallEngine through Install in the
 * same order the window does. InstallCleanup's path patterns and critical-file check are tested
 * directly, as is InstallManifest's handling of a corrupt file. One test replaces payload.zip with
 * a crafted archive and restores the original in finally.
 */
using System.IO.Compression;
using Xunit;
using ZalvaNex.Installer;

namespace ZalvaNex.Tests;

// InstallEngine.SelectedLanguage is static, and one test swaps payload.zip: run one at a time.
[Collection("installer")]
public class InstallEngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder. The folder is
    /// created only by the first Write or by the install.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zalvanex_test_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The Exists check is needed because InternalTeamPatternsMatchOnlyTeamFiles never creates
        // the folder, and Directory.Delete would throw on a missing path.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Lets tests use forward-slash paths on any OS, so "control_panel/server.py" becomes
    /// control_panel\server.py on Windows.
    /// </summary>
    private string At(string rel) => Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar));

    private void Write(string rel, string content)
    {
        // CreateDirectory makes every missing parent and does nothing if they exist. The ! holds
        // because At always returns a path under _dir.
        Directory.CreateDirectory(Path.GetDirectoryName(At(rel))!);
        File.WriteAllText(At(rel), content);
    }

    // The window's own sequence: mode from DetectMode, language, then Run with progress.
    private InstallEngine Install(string language = "th")
    {
        // Set before Run so the language.json written during the install holds this value, which
        // FreshInstallExtractsPayloadAndPurgesStaleState checks with "en".
        InstallEngine.SelectedLanguage = language;
        var engine = new InstallEngine("1.2.3", "2026-12-14");
        var seen = new List<int>();
        // The mode is detected from the folder's current state, so two Install calls on one folder
        // run Fresh and then Update. SyncProgress reports inline, so seen is complete when Run
        // returns.
        engine.Run(_dir, InstallEngine.DetectMode(_dir), new SyncProgress(p => seen.Add(p.percent)));
        // Last throws on an empty list, so this also fails if Run reported nothing.
        Assert.Equal(100, seen.Last());
        return engine;
    }

    /// <summary>
    /// Forwards each report synchronously on the caller's thread.
    /// </summary>
    private sealed class SyncProgress(Action<(int percent, string message)> report) : IProgress<(int percent, string message)>
    {
        public void Report((int percent, string message) value) => report(value);
    }

    [Fact]
    public void FreshInstallExtractsPayloadAndPurgesStaleState()
    {
        // Leftover files without a manifest still count as Fresh, and the install must remove
        // them.
        Write("control_panel/license_cache.json", "{}");
        Write("packages/_tools/x.py", "print()");
        Assert.Equal(InstallMode.Fresh, InstallEngine.DetectMode(_dir));

        var engine = Install("en");

        Assert.True(File.Exists(At("ZalvaNexShell.exe")));
        Assert.True(File.Exists(At("02_game_interactive/presets/default/default_master.json")));
        // Compared as an exact string, so the spacing of the written JSON matters.
        Assert.Equal("{\"language\": \"en\"}", File.ReadAllText(At("control_panel/language.json")));
        Assert.Equal("1.2.3", InstallManifest.Load(_dir)!.Version);
        // The log is checked for Thai text even though "en" was selected.
        Assert.Contains("ติดตั้งเสร็จสมบูรณ์!", File.ReadAllText(At("install_log.txt")));
        Assert.False(File.Exists(At("control_panel/license_cache.json")));
        Assert.False(Directory.Exists(At("packages/_tools")));
        Assert.DoesNotContain(engine.Warnings, w => w.Contains("ไฟล์สำคัญหายไป"));
        // The manifest written by the install makes the next detection Update.
        Assert.Equal(InstallMode.Update, InstallEngine.DetectMode(_dir));
    }

    [Fact]
    public void UpdateKeepsUserDataAndBacksUpPresets()
    {
        Install();
        Write("01_live_listener/config.json", "user config");
        Write("control_panel/analytics_history.json", "user history");
        Write("02_game_interactive/data/hud_positions_main.json", "user hud");
        // Overwrites a file the payload ships, so the update must replace it.
        Write("02_game_interactive/presets/default/default_master.json", "user layout");
        Assert.Equal(InstallMode.Update, InstallEngine.DetectMode(_dir));

        Install();

        Assert.Equal("user config", File.ReadAllText(At("01_live_listener/config.json")));
        Assert.Equal("user history", File.ReadAllText(At("control_panel/analytics_history.json")));
        Assert.Equal("user hud", File.ReadAllText(At("02_game_interactive/data/hud_positions_main.json")));
        // The user's edited preset survives beside the new one with a ".before-update" suffix,
        // while the other user files come through unchanged.
        Assert.Equal("user layout", File.ReadAllText(At("02_game_interactive/presets/default/default_master.json.before-update")));
        Assert.NotEqual("user layout", File.ReadAllText(At("02_game_interactive/presets/default/default_master.json")));
    }

    [Fact]
    public void InternalTeamPatternsMatchOnlyTeamFiles()
    {
        // Matching ignores case and accepts either separator or a leading slash. The bare folder
        // "packages/_tools" matches too.
        foreach (var team in new[]
                 {
                     "packages/_requests/a.json", "packages/_tools", @"packages\_tools\x.py", "/Packages/_Tools/x",
                     "packages/p/actions_v2.draft.md", "packages/p/tiers_draft.json", "packages/a/b/LANE_STATE_1.md",
                     "packages/p/tests/t.py", "packages/p/tools/t.py", "packages/p/ui_contract_gaps.json",
                     "packages/p/mods/src/Mod.cs", "packages/p/mods/Mod.csproj",
                 })
            Assert.True(InstallCleanup.IsInternalTeamFile(team), team);
        // Negatives: a prefix like _toolsx, _tools outside packages, tests directly under
        // packages, a draft one level deeper than tiers_draft, and a built Mod.dll.
        foreach (var user in new[]
                 {
                     "packages/p/actions_v2.json", "packages/p/mods/Mod.dll", "packages/tests/x.py",
                     "packages/_toolsx/a", "control_panel/_tools/x.py", "packages/p/q/tiers_draft.json",
                 })
            Assert.False(InstallCleanup.IsInternalTeamFile(user), user);
    }

    [Fact]
    public void MissingOrEmptyCriticalFilesAreReported()
    {
        Install();
        // All files present gives true and an empty list.
        Assert.True(InstallCleanup.VerifyCriticalFiles(_dir, out var none));
        Assert.Empty(none);

        File.Delete(At("control_panel/server.py"));
        // A zero-length file is reported just like a deleted one.
        File.WriteAllText(At("runtime/python/python.exe"), "");

        Assert.False(InstallCleanup.VerifyCriticalFiles(_dir, out var missing));
        Assert.Equal(new[] { "control_panel/server.py", "runtime/python/python.exe" }, missing);
    }

    [Fact]
    public void UnreadableManifestCountsAsFreshInstall()
    {
        // Load returns null instead of throwing on bad JSON, and DetectMode then treats the folder
        // as Fresh.
        Write("install_manifest.json", "{ not json");
        Assert.Null(InstallManifest.Load(_dir));
        Assert.Equal(InstallMode.Fresh, InstallEngine.DetectMode(_dir));
    }

    [Fact]
    public void ZipEntriesOutsideTheFolderAreSkipped()
    {
        // Install reads the payload beside the test binaries. The real one is moved aside so the
        // crafted archive takes its place.
        var payload = Path.Combine(AppContext.BaseDirectory, "payload.zip");
        var saved = payload + ".saved";
        File.Move(payload, saved);
        try
        {
            using (var zip = ZipFile.Open(payload, ZipArchiveMode.Create))
            {
                // The "_evil" entry points at a sibling folder whose path begins with _dir's path,
                // so the skip check must compare whole folder names.
                foreach (var name in new[] { "ok.txt", "../outside.txt", "../" + Path.GetFileName(_dir) + "_evil/x.txt" })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("x");
            }

            var engine = Install();

            Assert.True(File.Exists(At("ok.txt")));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_dir)!, "outside.txt")));
            Assert.False(Directory.Exists(_dir + "_evil"));
            // One warning per skipped entry, while ok.txt extracts normally.
            Assert.Equal(2, engine.Warnings.Count(w => w.StartsWith("ข้ามไฟล์ที่อาจเป็นอันตราย")));
        }
        finally
        {
            // The crafted file is deleted first because File.Move without overwrite throws if the
            // target exists.
            File.Delete(payload);
            File.Move(saved, payload);
        }
    }
}
