/*
 * Stores the installed version, build date and install path as JSON in install_manifest.json
 * inside the install folder. InstallEngine.DetectMode treats a successful Load as an existing
 * install, and Run saves a new record near the end of each install.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaNex.Installer
{
    /// <summary>
    /// ข้อมูลการติดตั้ง เก็บไว้ที่ &lt;InstallDir&gt;\install_manifest.json
    /// </summary>
    public class InstallManifest
    {
        /// <summary>
        /// The attributes fix the camelCase JSON names, so the file keys stay the same whatever the
        /// property names are.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("buildDate")]
        public string BuildDate { get; set; } = "";

        [JsonPropertyName("installPath")]
        public string InstallPath { get; set; } = "";

        /// <summary>อ่าน install_manifest.json ใน installDir ถ้าอ่าน/deserialize ไม่ได้ให้คืน null</summary>
        public static InstallManifest? Load(string installDir)
        {
            var path = Path.Combine(installDir, "install_manifest.json");
            // A missing file returns null, which DetectMode reads as a fresh install.
            if (!File.Exists(path)) return null;
            try
            {
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // A file containing the JSON literal null also gives null here.
                return JsonSerializer.Deserialize<InstallManifest>(json);
            }
            catch
            {
                // Unreadable or malformed JSON is treated the same as no manifest.
                return null;
            }
        }

        /// <summary>เขียนเป็น JSON indented</summary>
        public void Save(string installDir)
        {
            var path = Path.Combine(installDir, "install_manifest.json");
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(this, options);
            // Replaces any existing manifest; IO errors are not caught here, so they reach Run's
            // outer catch.
            File.WriteAllText(path, json, System.Text.Encoding.UTF8);
        }
    }
}
