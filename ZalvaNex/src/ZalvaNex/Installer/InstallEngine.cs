/*
 * Runs one install or update from a payload zip into a target folder. It reports percent and
 * message pairs through an optional IProgress and collects non-fatal problems in Warnings. Run
 * works in a fixed order: a fresh install clears old state first, and an update copies preserved
 * user files to a temporary backup. It then extracts the payload over the folder, purges leftover
 * team files, restores the backups over the new files, writes language.json and the manifest, and
 * checks key files. Every Report call is also added to an in-memory log, which is written to
 * install_log.txt whether Run succeeds or throws.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace ZalvaNex.Installer
{
    /// <summary>
    /// ตรรกะการติดตั้ง/อัพเดท ZalvaNex Studio (logic only — ไม่มี UI)
    /// </summary>
    public class InstallEngine
    {
        /// <summary>
        /// Written into the manifest and also logged at the start of each run.
        /// </summary>
        private readonly string _version;
        /// <summary>
        /// Stored in the manifest only; Run does not otherwise use it.
        /// </summary>
        private readonly string _buildDate;
        /// <summary>
        /// Cleared at the start of every Run. After Run returns or throws, it holds the problems
        /// from that run only.
        /// </summary>
        public List<string> Warnings { get; } = new();
        /// <summary>
        /// Holds progress lines, header lines and the failure reason for the current run; it
        /// becomes the body of install_log.txt.
        /// </summary>
        private readonly List<string> _log = new();
        /// <summary>
        /// Writes the run log, followed by a separate warnings section when there are any. It tries
        /// the install folder first and the temp folder second, and stops at the first folder where
        /// the write succeeds.
        /// </summary>
        private void WriteInstallLog(string installDir)
        {
            var content = string.Join(Environment.NewLine, _log);
            if (Warnings.Count > 0)
            {
                content += Environment.NewLine + Environment.NewLine + "=== คำเตือน ===" + Environment.NewLine;
                content += string.Join(Environment.NewLine, Warnings);
            }
            // log ในโฟลเดอร์ติดตั้ง (ถ้าทำได้) ไม่เช่นนั้นใน %TEMP% — log ต้องเขียนได้แม้ติดตั้งไม่สำเร็จ
            foreach (var dir in new[] { installDir, Path.GetTempPath() })
            {
                try
                {
                    // Skips an empty directory so the temp folder is tried instead.
                    if (string.IsNullOrEmpty(dir)) continue;
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "install_log.txt"),
                        content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                    // After one successful write the loop ends, so the log is never duplicated in
                    // both places.
                    break;
                }
                catch { /* พยายามที่โฟลเดอร์ถัดไป */ }
            }
        }

        public InstallEngine(string version, string buildDate)
        {
            _version = version;
            _buildDate = buildDate;
        }

        /// <summary>ตรวจว่าเป็นการติดตั้งใหม่หรืออัพเดท จากการมีอยู่ของ install_manifest.json</summary>
        public static InstallMode DetectMode(string installDir)
        {
            var manifest = InstallManifest.Load(installDir);
            // Any readable manifest means Update; a missing or undeserialisable file means Fresh.
            return manifest is not null ? InstallMode.Update : InstallMode.Fresh;
        }

        /// <summary>
        /// เปิด stream ของ payload.zip:
        /// 1) มองหา embedded resource ชื่อ "payload.zip"
        /// 2) ถ้าไม่พบ ลอง File.OpenRead(payload.zip ข้างตัวติดตั้ง)
        /// 3) ถ้าไม่พบอีก throw FileNotFoundException
        /// </summary>
        public Stream OpenPayload()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name must be exactly "payload.zip"; an embedded payload takes
            // precedence over a file next to the executable.
            var embeddedStream = assembly.GetManifestResourceStream("payload.zip");
            if (embeddedStream is not null)
                return embeddedStream;

            // AppContext.BaseDirectory is the folder the running application was loaded from.
            var sideBySide = Path.Combine(AppContext.BaseDirectory, "payload.zip");
            if (File.Exists(sideBySide))
                return File.OpenRead(sideBySide);

            // Run does not catch this separately, so a missing payload goes to the outer catch,
            // gets logged and is rethrown.
            throw new FileNotFoundException("ไม่พบไฟล์ payload สำหรับติดตั้ง (payload.zip)");
        }

        /// <summary>ขั้นตอนหลักของการติดตั้ง/อัพเดท (ไม่แตะ UI โดยตรง — ใช้ progress callback)</summary>
        public void Run(string installDir, InstallMode mode,
            IProgress<(int percent, string message)>? progress = null)
        {
            // Clearing both lists lets the same engine instance be run again without mixing
            // results from earlier runs.
            Warnings.Clear(); _log.Clear();
            _log.Add($"=== เริ่มติดตั้ง {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
            _log.Add("เวอร์ชัน: " + _version);
            _log.Add("ปลายทาง: " + installDir);
            _log.Add($"โหมด: {mode}");
            try
            {
                Report(0, "กำลังเตรียมการติดตั้ง...", progress);
                // The target folder must exist before the purge, backup and extraction steps touch
                // it.
                Directory.CreateDirectory(installDir);

                // รายการไฟล์ที่เขียนทับไม่สำเร็จ (locked) — จะรายงานสรุปท้ายสุดแบบเดียว
                // ไม่ปน Warnings ที่แสดงทีละไฟล์ระหว่างทำงาน
                var failedLocked = new List<string>();

                // ติดตั้งใหม่: ล้างไฟล์สถานะภายในเครื่องของรุ่นก่อนที่ค้างอยู่
                // (panel_auth/token/hotkey/license_*) เพื่อให้เริ่มสะอาด — เฉพาะรายการ
                // FreshInstallPurge เท่านั้น ไม่แตะไฟล์ผู้ใช้ที่เก็บไว้ระหว่าง update
                // (PreserveExact/PreserveGlobs)
                if (mode == InstallMode.Fresh)
                {
                    Report(8, "กำลังล้างข้อมูลเก่า...", progress);
                    var purgeLog = new List<string>();
                    var purged = InstallCleanup.PurgeStaleState(installDir, purgeLog);
                    // กวาดไฟล์สำรองเก่าที่ค้างจาก `.old-` rename ก่อนหน้า
                    InstallCleanup.SweepRenamedLeftovers(installDir, purgeLog);
                    // All purge and sweep log lines, including successful deletions, are passed on
                    // as Warnings.
                    foreach (var w in purgeLog) Warnings.Add(w);
                    if (purged > 0) Report(9, $"ล้างข้อมูลเก่าแล้ว {purged} รายการ", progress);
                }

                // 1) สำรองข้อมูลผู้ใช้ (เฉพาะ update)
                string? backupDir = null;
                var preservedFiles = new List<string>();
                if (mode == InstallMode.Update)
                {
                    Report(10, "กำลังสำรองข้อมูลผู้ใช้...", progress);
                    // A per-second timestamp names the temp backup folder, for example
                    // zalvanex_backup_20240101_093015.
                    var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    backupDir = Path.Combine(Path.GetTempPath(), "zalvanex_backup_" + stamp);
                    Directory.CreateDirectory(backupDir);
                    // รายการสำรองขยาย glob ผ่าน InstallPaths.ResolvePreserveFiles
                    preservedFiles = InstallPaths.ResolvePreserveFiles(installDir);
                    foreach (var rel in preservedFiles)
                    {
                        var src = Path.Combine(installDir, rel);
                        var dst = Path.Combine(backupDir, rel);
                        var dstDir = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
                        // A failed copy is warned about but stays in preservedFiles, so the
                        // restore step will also fail on it and warn a second time.
                        try { File.Copy(src, dst, overwrite: true); }
                        catch (Exception ex) { Warnings.Add($"ไม่สามารถสำรองไฟล์ {rel}: {ex.Message}"); }
                    }
                    // presets/<id>/default_master.json ถูก ship ทับตอน update — สำรอง
                    // เป็น .before-update เสมอ ให้ผู้ใช้/dev/support กู้ layout เดิมได้ในภายหลัง
                    // (ไม่แตะ catalog — installer ไม่ parse JSON, ไปส่งผ่าน InstallPaths SSOT)
                    foreach (var rel in InstallPaths.ResolveBackupBeforeOverwrite(installDir))
                    {
                        var src = Path.Combine(installDir, rel);
                        // The copy sits next to the original as "<name>.before-update" and is
                        // overwritten on each update; this code never deletes it.
                        var dst = src + ".before-update";
                        try { File.Copy(src, dst, overwrite: true); }
                        catch (Exception ex) { Warnings.Add($"ไม่สามารถสำรองพรีเซ็ต {rel}: {ex.Message}"); }
                    }
                }

                // 2) แตกไฟล์โปรแกรมลงไดเรกทอรีปลายทาง (overwrite เสมอ)
                Report(35, "กำลังแตกไฟล์โปรแกรม...", progress);
                // Both usings dispose the zip and the payload stream even when extraction throws.
                using (var payload = OpenPayload())
                using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    // The total includes directory entries, which are counted as done, so progress
                    // stays proportional to the whole archive.
                    int total = zip.Entries.Count;
                    int done = 0;
                    foreach (var entry in zip.Entries)
                    {
                        // ข้าม directory entries (ชื่อลงท้ายด้วย / จะว่าง หลังตัด directory ออก)
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            done++;
                            continue;
                        }

                        var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        var destPath = Path.Combine(installDir, relative);
                        // Ends with a separator, so a sibling folder such as "<dir>_x" does not pass as
                        // inside the install folder.
                        var fullInstall = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar)
                                          + Path.DirectorySeparatorChar;
                        // For example, an entry named "../x.dll" resolves outside the install
                        // folder and is skipped with a warning, but still counts towards progress.
                        if (!Path.GetFullPath(destPath).StartsWith(fullInstall,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            Warnings.Add($"ข้ามไฟล์ที่อาจเป็นอันตราย: {entry.FullName}");
                            done++;
                            continue;
                        }

                        // Parent folders are created per file, because the archive may hold no
                        // separate directory entries.
                        var destDir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(destDir))
                            Directory.CreateDirectory(destDir);

                        // retry-with-rename-fallback ผ่าน InstallCleanup — ไม่สำเร็จหลัง 3 รอบ
                        // รายงานเป็น Warning และเก็บรายการไฟล์ locked ไว้แสดงสรุปท้ายสุด
                        // แทน MessageBox ทีละไฟล์
                        if (!InstallCleanup.TryExtractWithRetry(entry, destPath, attempts: 3, out var err))
                        {
                            Warnings.Add(err);
                            // The path is stored with platform separators, because it was
                            // converted earlier for Path.Combine.
                            failedLocked.Add(relative);
                        }

                        done++;
                        // อัพเดท progress คิดเป็น ~35%..80% ตามจำนวนไฟล์ที่แตกแล้ว
                        if (total > 0 && done % Math.Max(1, total / 20) == 0)
                        {
                            int pct = 35 + (int)((double)done / total * 45);
                            Report(pct, "กำลังแตกไฟล์โปรแกรม...", progress);
                        }
                    }
                }

                // 2.5) ล้างไฟล์ภายในทีมที่ค้างจากรุ่นก่อน (การแตกไฟล์เขียนทับทีละไฟล์
                //      => ไฟล์ที่ไม่อยู่ใน payload ใหม่จะค้างอยู่)
                Report(83, "กำลังล้างไฟล์ภายในทีมที่ค้างจากรุ่นก่อน...", progress);
                var teamPurgeLog = new List<string>();
                // Runs in both modes, after extraction, so team files that were just extracted
                // from the payload are deleted too.
                var teamPurged = InstallCleanup.PurgeInternalTeamFiles(installDir, teamPurgeLog);
                foreach (var w in teamPurgeLog) Warnings.Add(w);
                if (teamPurged > 0) Report(84, $"ล้างไฟล์ภายในทีมที่ค้าง {teamPurged} ไฟล์", progress);

                // 3) คืนข้อมูลผู้ใช้ที่สำรองไว้
                if (mode == InstallMode.Update && backupDir is not null)
                {
                    Report(85, "กำลังคืนค่าข้อมูลผู้ใช้...", progress);
                    foreach (var rel in preservedFiles)
                    {
                        var src = Path.Combine(backupDir, rel);
                        var dst = Path.Combine(installDir, rel);
                        try
                        {
                            var dstDir = Path.GetDirectoryName(dst);
                            if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
                            // Restoring after extraction lets user copies overwrite any same-named
                            // files that the payload just wrote.
                            File.Copy(src, dst, overwrite: true);
                        }
                        catch (Exception ex) { Warnings.Add($"ไม่สามารถคืนค่าไฟล์ {rel}: {ex.Message}"); }
                    }

                    // The temp backup is removed even if some restores failed; if deletion fails,
                    // the folder is left in place.
                    try { Directory.Delete(backupDir, recursive: true); } catch { /* เก็บ backup ไว้บ้างก็ได้ */ }
                }

                // 4) บันทึกไฟล์ภาษา (control_panel/language.json) จากค่าที่ผู้ใช้เลือกในขั้น Confirm
                Report(93, "กำลังบันทึกภาษาที่เลือก...", progress);
                try
                {
                    var langDir = Path.Combine(installDir, "control_panel");
                    Directory.CreateDirectory(langDir);
                    // Any value other than "en", including null or other codes, is saved as "th".
                    var code = SelectedLanguage == "en" ? "en" : "th";
                    // Writes a one-key JSON object such as {"language": "en"}, with no byte-order
                    // mark.
                    File.WriteAllText(
                        Path.Combine(langDir, "language.json"),
                        $"{{\"language\": \"{code}\"}}",
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
                catch (Exception ex)
                {
                    Warnings.Add("บันทึกภาษาไม่สำเร็จ จะใช้ภาษาไทยเป็นค่าเริ่มต้น: " + ex.Message);
                }

                // 5) บันทึก install_manifest.json
                Report(95, "กำลังบันทึกข้อมูลเวอร์ชัน...", progress);
                // Written only after extraction and restore, so a run that throws before this
                // point leaves the earlier manifest in place, if there is one.
                var manifest = new InstallManifest
                {
                    Version = _version,
                    BuildDate = _buildDate,
                    InstallPath = installDir,
                };
                // If the save fails, Run throws and the catch below still writes the log.
                manifest.Save(installDir);

                // ตรวจว่าไฟล์สำคัญหาย หรือไฟล์ 0-byte
                if (!InstallCleanup.VerifyCriticalFiles(installDir, out var missing))
                {
                    foreach (var m in missing)
                        Warnings.Add($"ไฟล์สำคัญหายไป: {m}");
                }

                // รายงานสรุป locked files ครั้งเดียว — ไม่ MessageBox ทีละไฟล์
                if (failedLocked.Count > 0)
                {
                    // A single summary warning is added on top of the per-file errors already
                    // recorded in Warnings.
                    Warnings.Add($"มีไฟล์ที่เขียนทับไม่สำเร็จ {failedLocked.Count} ไฟล์ — กรุณาปิดโปรแกรม" +
                                 $" ZalvaNex ให้สนิทแล้วติดตั้งใหม่อีกครั้ง");
                }

                var doneMsg = mode == InstallMode.Fresh ? "ติดตั้งเสร็จสมบูรณ์!" : "อัพเดทเสร็จสมบูรณ์!";
                Report(100, doneMsg, progress);

                // The locked-file count and paths go only into the log, not into Warnings.
                _log.Add($"ไฟล์ที่เขียนทับไม่สำเร็จ: {failedLocked.Count}");
                foreach (var f in failedLocked) _log.Add("   " + f);
                // The log is written after the 100% report, so the final progress line is included
                // in it.
                WriteInstallLog(installDir);
            }
            catch (Exception ex)
            {
                // log ต้องเขียนได้แม้ติดตั้งไม่สำเร็จ — บันทึกข้อผิดพลาดแล้วส่งต่อให้หน้าจอแสดง
                _log.Add("ติดตั้งไม่สำเร็จ: " + ex.Message);
                WriteInstallLog(installDir);
                // The bare throw keeps the original exception and stack trace for the caller after
                // the log has been written.
                throw;
            }
        }

        /// <summary>
        /// Resolves to the per-user local application data folder plus ZalvaNexStudio, which needs
        /// no administrator rights to write.
        /// </summary>
        public static string DefaultInstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalvaNexStudio");

        /// <summary>ภาษาของ UI ที่ผู้ใช้เลือกในหน้า Confirm: "th" (ค่าเริ่มต้น) หรือ "en"</summary>
        public static string SelectedLanguage { get; set; } = "th";

        private void Report(int percent, string message, IProgress<(int, string)>? progress)
        {
            // The ",3" alignment right-pads the percent to three characters, so 8 is logged as "[
            // 8%]".
            _log.Add($"[{percent,3}%] {message}");
            // With no progress object, progress is only logged.
            progress?.Report((percent, message));
        }
    }
}
