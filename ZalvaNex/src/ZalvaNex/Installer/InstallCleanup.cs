/*
 * Static file-system helpers that the installer run calls around payload extraction. They remove
 * leftover local state before a fresh install, extract one zip entry with retries that move a
 * locked target aside, and sweep up those moved-aside copies. They also delete team-only files
 * under packages that match regex patterns, and check that key files exist and are not empty. The
 * purge and sweep methods add readable lines to a log list the caller supplies and keep going past
 * per-file errors. The counting methods return how many files they actually deleted.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ZalvaNex.Installer
{
    /// <summary>
    /// งานล้าง/ตรวจไฟล์ระหว่างติดตั้ง (logic only — ไม่มี UI)
    /// </summary>
    public static class InstallCleanup
    {
        /// <summary>ไฟล์สถานะภายในเครื่องของรุ่นก่อนที่ลบทิ้งเมื่อติดตั้งใหม่</summary>
        public static readonly string[] FreshInstallPurge = new[]
        {
            "control_panel/panel_auth.json",
            "control_panel/.runtime_token",
            "control_panel/trainer_hotkey.json",
            "control_panel/license_cache.json",
            "control_panel/license_key.txt",
            ".install_manifest.json",
        };

        /// <summary>รูปแบบ (regex, path แบบ forward-slash) ของไฟล์ภายในทีมใต้ packages ที่ต้องไม่ค้างในเครื่องผู้ใช้</summary>
        public static readonly string[] InternalTeamPatterns = new[]
        {
            @"^packages/_requests(?:/|$)",
            @"^packages/_tools(?:/|$)",
            @"^packages/[^/]+/actions_v2\.draft\.(?:json|md)$",
            @"^packages/[^/]+/tiers_draft\.json$",
            @"^packages/(?:[^/]+/)*LANE_STATE[^/]*\.md$",
            @"^packages/[^/]+/tests(?:/|$)",
            @"^packages/[^/]+/tools(?:/|$)",
            @"^packages/[^/]+/ui_contract_gaps\.json$",
            @"^packages/[^/]+/mods/(?:[^/]+/)*[^/]+\.(?:cs|csproj)$",
        };

        /// <summary>ลบไฟล์ใน FreshInstallPurge ที่มีอยู่ คืนจำนวนไฟล์ที่ลบได้</summary>
        public static int PurgeStaleState(string installDir, List<string> log)
        {
            // Counts only successful deletions, so a file that could not be removed is logged but
            // not counted.
            int purged = 0;
            foreach (var rel in FreshInstallPurge)
            {
                // The relative entries use forward slashes, which Path.Combine and the Windows
                // file APIs accept as separators.
                var path = Path.Combine(installDir, rel);
                try
                {
                    // Files that are already absent are skipped silently, so a clean folder
                    // returns 0 with nothing logged.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        log.Add("ลบไฟล์สถานะเก่า: " + rel);
                        purged++;
                    }
                }
                catch (Exception ex)
                {
                    // A failed delete is logged and the loop moves on to the next entry, so one
                    // locked file does not stop the purge.
                    log.Add("⚠\uFE0F ไม่สามารถลบ " + rel + ": " + ex.Message);
                }
            }
            return purged;
        }

        /// <summary>
        /// แตกไฟล์ทับปลายทางโดยลองซ้ำได้ attempts รอบ — ถ้าไฟล์เดิมถูกล็อก
        /// จะย้ายไฟล์เดิมออกเป็น .old-&lt;ticks&gt; แล้วลองใหม่ทันที ไม่เช่นนั้นรอ 400ms
        /// </summary>
        public static bool TryExtractWithRetry(ZipArchiveEntry entry, string destPath, int attempts, out string error)
        {
            // The out parameter is assigned up front so it has a value on every path, including
            // when attempts is 0 and the loop never runs.
            error = "";
            Exception? lastError = null;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    // Overwriting replaces an existing target in place; when the target is locked
                    // this throws, which the handlers below deal with.
                    entry.ExtractToFile(destPath, overwrite: true);
                    error = "";
                    return true;
                }
                catch (IOException ex)
                {
                    lastError = ex;
                    // If the locked file was moved aside, the next attempt starts at once without
                    // the 400 ms wait. If there was nothing to move or the move failed, control
                    // falls through to the sleep.
                    if (TryRenameAside(destPath)) continue;
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastError = ex;
                    if (TryRenameAside(destPath)) continue;
                }
                catch (Exception ex)
                {
                    // Other errors get no rename; the method just waits and tries again until
                    // attempts run out.
                    lastError = ex;
                }
                // With 3 attempts and no successful rename, a failing entry costs about 1.2 s of
                // waiting before it is reported.
                Thread.Sleep(400);
            }

            var fileName = Path.GetFileName(destPath);
            // lastError stays null only when the loop never ran (attempts of 0 or less), in which
            // case the fallback text is used.
            var reason = lastError?.Message ?? "ไม่ทราบสาเหตุ";
            error = $"ไม่สามารถแตกไฟล์ {fileName} หลังจากพยายาม {attempts} ครั้ง: {reason}";
            return false;
        }

        private static bool TryRenameAside(string destPath)
        {
            // Returns false when there is no existing file to move, so the caller waits and
            // retries instead of retrying at once.
            if (!File.Exists(destPath)) return false;
            try
            {
                // The tick count makes each moved-aside name distinct, and the ".old-" infix is
                // what SweepRenamedLeftovers searches for later.
                var aside = destPath + ".old-" + DateTime.Now.Ticks.ToString();
                // If the move fails, for example because the file is held open or the new name
                // already exists, the catch below reports false.
                File.Move(destPath, aside);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>กวาดไฟล์ *.old-* ที่ค้างจากการย้ายไฟล์ล็อกออกในการติดตั้งก่อนหน้า</summary>
        public static void SweepRenamedLeftovers(string installDir, List<string> log)
        {
            try
            {
                // Searches the whole install tree recursively. Any file name containing ".old-"
                // followed by more characters is deleted, not only names made by TryRenameAside.
                foreach (var file in Directory.GetFiles(installDir, "*.old-*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                        // The path is logged relative to the install folder, and only after the
                        // delete succeeded.
                        var rel = Path.GetRelativePath(installDir, file);
                        log.Add("ลบไฟล์สำรองเก่า: " + rel);
                    }
                    catch { /* ข้ามไฟล์ที่ยังลบไม่ได้ */ }
                }
            }
            catch { /* อ่านโฟลเดอร์ไม่ได้ — ไม่มีอะไรให้กวาด */ }
        }

        /// <summary>ตรวจว่า path (สัมพัทธ์กับโฟลเดอร์ติดตั้ง) ตรงกับ InternalTeamPatterns หรือไม่</summary>
        public static bool IsInternalTeamFile(string relativePath)
        {
            // Normalises separators and strips leading slashes so the anchored patterns match. For
            // example, "\packages\_tools\a.py" becomes "packages/_tools/a.py".
            var normalized = relativePath.Replace("\\", "/").TrimStart('/');
            foreach (var pattern in InternalTeamPatterns)
            {
                // Patterns are case-insensitive. For example, "packages/foo/tests/a.py" matches
                // the tests rule, but "packages/foo/tests.json" does not, because "tests" must be
                // followed by "/" or end the path.
                if (Regex.IsMatch(normalized, pattern, RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>ลบไฟล์ภายในทีมที่ค้างใต้ packages แล้วลบโฟลเดอร์ _requests/_tools ที่ว่าง คืนจำนวนไฟล์ที่ลบได้</summary>
        public static int PurgeInternalTeamFiles(string installDir, List<string> log)
        {
            var packagesDir = Path.Combine(installDir, "packages");
            // No packages folder means nothing to purge; this returns 0 without logging.
            if (!Directory.Exists(packagesDir)) return 0;

            int purged = 0;
            string[] files;
            try
            {
                // The full recursive file list is taken before any deletion, so deleting files
                // does not disturb the enumeration.
                files = Directory.GetFiles(packagesDir, "*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                log.Add("⚠\uFE0F อ่านโฟลเดอร์ packages ไม่ได้: " + ex.Message);
                return 0;
            }

            foreach (var file in files)
            {
                // The path is taken relative to the install folder rather than to packages, so it
                // starts with "packages/" as the patterns require.
                var rel = Path.GetRelativePath(installDir, file).Replace("\\", "/");
                if (!IsInternalTeamFile(rel)) continue;
                try
                {
                    File.Delete(file);
                    log.Add("ลบไฟล์ภายในทีมที่ค้างจากรุ่นก่อน: " + rel);
                    purged++;
                }
                catch (Exception ex)
                {
                    log.Add("⚠\uFE0F ไม่สามารถลบ " + rel + ": " + ex.Message);
                }
            }

            // Only these two top-level folders are removed, and only when fully empty. Other
            // emptied folders are left in place.
            foreach (var name in new[] { "_requests", "_tools" })
            {
                var dir = Path.Combine(packagesDir, name);
                try
                {
                    // GetFileSystemEntries counts subfolders too, so a folder holding only empty
                    // subfolders is kept.
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    {
                        Directory.Delete(dir);
                        log.Add("ลบโฟลเดอร์ว่าง: packages/" + name);
                    }
                }
                catch { /* ปล่อยโฟลเดอร์ไว้ */ }
            }
            return purged;
        }

        /// <summary>ตรวจไฟล์สำคัญว่ามีอยู่และไม่ใช่ไฟล์ 0-byte; missing คือรายการที่ไม่ผ่าน</summary>
        public static bool VerifyCriticalFiles(string installDir, out List<string> missing)
        {
            // Every file that is absent, empty or unreadable ends up in this list in the order
            // checked.
            missing = new List<string>();
            foreach (var rel in new[]
                     {
                         "ZalvaNexShell.exe",
                         "control_panel/server.py",
                         "01_live_listener/run_live_studio.py",
                         "runtime/python/python.exe",
                         "runtime/python/Lib/site-packages/edge_tts/__init__.py",
                     })
            {
                var path = Path.Combine(installDir, rel);
                try
                {
                    if (!File.Exists(path))
                    {
                        missing.Add(rel);
                        continue;
                    }
                    // A zero-length file counts as missing, which catches entries that were
                    // created but never filled.
                    if (new FileInfo(path).Length == 0)
                        missing.Add(rel);
                }
                catch
                {
                    // Any error while checking, such as an access failure, is treated as a failed
                    // file rather than thrown.
                    missing.Add(rel);
                }
            }
            // Returns true only when all five paths exist and have content.
            return missing.Count == 0;
        }
    }
}
