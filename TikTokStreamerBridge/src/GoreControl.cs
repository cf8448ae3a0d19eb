/*
 * Lets a caller switch three gore features in a running game through Harmony patches: forcing the
 * game's gore censor on, tinting blood particles a chosen color, and blocking blood overlays on
 * the screen. Install must run first. It finds game methods by name, patches them, and records in
 * the bound flags which patches took. The public setters only flip static flags, and the patch
 * bodies read those flags on every call. The particle and screen patches also log distinct ids,
 * names and effect names into capped lists, which StatusJson reports with the flags so a caller
 * can feed ids to AddBloodIds and names to SetBloodScreenNames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

public static class GoreControl
{
    /// <summary>
    /// Read by Post_SpawnParticle on every spawn, so changing it affects only particles spawned
    /// afterwards.
    /// </summary>
    private static bool bloodpinkOn = false;
    /// <summary>
    /// While true, both censor postfixes force the game's answer to true.
    /// </summary>
    private static bool gorecensorOn = false;
    /// <summary>
    /// Read by Pre_SetScreenEffect on each overlay request.
    /// </summary>
    private static bool bloodscreenOn = false;
    /// <summary>
    /// True only after Install has applied the SetScreenEffect prefix; StatusJson reports it as
    /// bloodscreen.bound.
    /// </summary>
    private static bool bloodscreenBound = false;
    /// <summary>
    /// Exact, case-sensitive names hidden while the blocker is on. SetBloodScreenNames replaces the
    /// whole array, and the clear task in SetBloodScreen also loops over it.
    /// </summary>
    private static string[] bloodScreenNames = new string[] { "Infected", "Dying", "Dead" };
    /// <summary>
    /// SetBloodScreenNames refuses these names, so they can never enter the exact-match hiding
    /// list.
    /// </summary>
    private static readonly string[] protectedScreenNames = new string[] { "FadeToBlack", "Blur", "Distortion", "Trippy", "Greyscale" };
    /// <summary>
    /// Holds at most 40 distinct effect names in first-seen order and is guarded by screenGate.
    /// </summary>
    private static readonly List<string> seenScreenEffects = new List<string>();
    /// <summary>
    /// Holds at most 60 distinct "id:name" keys and is guarded by screenGate.
    /// </summary>
    private static readonly List<string> seenParticles = new List<string>();
    /// <summary>
    /// Single lock shared by both observation lists, covering writers in the patches and readers in
    /// the CSV builders.
    /// </summary>
    private static readonly object screenGate = new object();
    /// <summary>
    /// SetColor always sets this together with bloodColorHex, so the applied tint and the reported
    /// hex stay in step.
    /// </summary>
    private static Color bloodColor = new Color(1f, 0.41f, 0.71f, 1f); // #FF69B4
    private static string bloodColorHex = "FF69B4";
    /// <summary>
    /// Set only by the censor and particle patches and read only for the final warning in Install.
    /// </summary>
    private static bool bound = false;
    private static bool censorBound = false;
    private static bool pinkBound = false;
    /// <summary>
    /// Stays null until BuildBloodIds or AddBloodIds runs. It holds the ids resolved from candidate
    /// names plus any ids a caller adds.
    /// </summary>
    private static HashSet<int> bloodIds = null;
    /// <summary>
    /// Set at the start of BuildBloodIds, so the lookup is tried once even if it fails or returns
    /// early.
    /// </summary>
    private static bool idsReady = false;
    /// <summary>
    /// Counts tint failures so Post_SpawnParticle can cap its warnings.
    /// </summary>
    private static int colorErrorCount = 0;

    // ==== ตัวปิดคราบเลือดบนจอ ====

    // ตั้งรายการชื่อเอฟเฟกต์ที่จะถูกซ่อน (แยกด้วยจุลภาค)
    public static string SetBloodScreenNames(string csv)
    {
        // Example: " Dead, Blur,Dead,,Custom" splits without the empty entry and trims each part.
        // Blur is refused, and the second Dead is dropped as a duplicate, giving ["Dead","Custom"]
        // with 1 refused. A null or blank input empties the list.
        try
        {
            if (csv == null) csv = "";
            string[] parts = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> list = new List<string>();
            List<string> refused = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string s = parts[i].Trim();
                // A part made only of spaces survives RemoveEmptyEntries but becomes empty after
                // Trim, so it is skipped here.
                if (s.Length == 0) continue;
                bool protectedOne = false;
                for (int j = 0; j < protectedScreenNames.Length; j++) { if (s == protectedScreenNames[j]) { protectedOne = true; break; } }
                if (protectedOne) { refused.Add(s); continue; }
                if (!list.Contains(s)) list.Add(s);
            }
            // The new array replaces the old one in a single reference assignment instead of being
            // edited in place.
            bloodScreenNames = list.ToArray();
            string msg = "ตั้งรายการเอฟเฟกต์ที่จะซ่อนเป็น " + list.Count + " ตัว";
            if (refused.Count > 0) msg = msg + " (ปฏิเสธ " + refused.Count + " ตัวที่เป็นของขวัญแกล้ง)";
            Debug.Log("[GoreControl] " + msg);
            return msg;
        }
        catch (Exception e) { Debug.LogWarning("[GoreControl] ตั้งรายการเอฟเฟกต์ไม่สำเร็จ: " + e.Message); return "ตั้งรายการไม่สำเร็จ"; }
    }

    /// <summary>
    /// Joins the list with commas and no escaping; StatusJson escapes the result before putting it
    /// in quotes. An empty list gives "".
    /// </summary>
    public static string GetBloodScreenNamesCsv()
    {
        string s = "";
        for (int i = 0; i < bloodScreenNames.Length; i++)
        {
            if (s.Length > 0) s += ",";
            s += bloodScreenNames[i];
        }
        return s;
    }

    /// <summary>
    /// Runs from the spawn prefix before the game's spawn. Any exception is swallowed so logging
    /// cannot stop the spawn.
    /// </summary>
    private static void RememberParticle(ParticleEffect pe)
    {
        try
        {
            if (pe == null) return;
            lock (screenGate)
            {
                if (seenParticles.Count >= 60) return;
                string nm = pe.debugName ?? "?";
                // The key joins id and name, so one id seen with two different debug names takes
                // two slots toward the cap of 60.
                string key = pe.ParticleId.ToString() + ":" + nm;
                if (!seenParticles.Contains(key))
                {
                    seenParticles.Add(key);
                    Debug.Log("[GoreControl] เกมสร้างอนุภาค id=" + pe.ParticleId + " ชื่อ=" + nm);
                }
            }
        }
        catch (Exception) { }
    }

    private static string SeenParticlesCsv()
    {
        try
        {
            lock (screenGate)
            {
                string s = "";
                for (int i = 0; i < seenParticles.Count; i++)
                {
                    string nm = seenParticles[i];
                    if (nm == null) continue;
                    // Removes quotes and backslashes because the result goes inside a JSON string.
                    // Commas become spaces because they separate entries; for example, "12:blood"
                    // passes through unchanged.
                    nm = nm.Replace("\"", "").Replace("\\", "").Replace(",", " ");
                    if (s.Length > 0) s += ",";
                    s += nm;
                }
                return s;
            }
        }
        catch (Exception) { return ""; }
    }

    // ไอดีอนุภาคเลือดที่เจอใหม่ ๆ เพิ่มเข้าไป (คั่นด้วย , ตรวจจาก particles_seen)
    public static string AddBloodIds(string csv)
    {
        try
        {
            // Building first matters because BuildBloodIds replaces bloodIds with a new set, which
            // would discard ids added here if it ran later.
            if (!idsReady) BuildBloodIds();
            if (bloodIds == null) bloodIds = new HashSet<int>();
            // A null csv throws here and ends in the catch with the failure message.
            string[] parts = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int added = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                int id;
                // Entries that are not integers are skipped without a count. A particles_seen key
                // like "12:blood" fails to parse, so only its id part should be passed. Example:
                // with 12 already present, "12, x,40" adds only 40, so added is 1.
                if (int.TryParse(parts[i].Trim(), out id))
                {
                    if (bloodIds.Add(id)) added++;
                }
            }
            Debug.Log("[GoreControl] เพิ่มไอดีอนุภาคเลือด " + added + " ตัว รวมเป็น " + bloodIds.Count);
            return "เพิ่มไอดีอนุภาคเลือด " + added + " ตัว";
        }
        catch (Exception e) { Debug.LogWarning("[GoreControl] เพิ่มไอดีอนุภาคไม่สำเร็จ: " + e.Message); return "เพิ่มไอดีไม่สำเร็จ"; }
    }

    private static string BloodIdsCsv()
    {
        try
        {
            // Ids come out in the set's enumeration order, which need not match the order they
            // were added.
            if (bloodIds == null) return "";
            string s = "";
            foreach (int id in bloodIds) { if (s.Length > 0) s += ","; s += id.ToString(); }
            return s;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Called for every SetScreenEffect request before the on/off check, so names are collected
    /// even while the blocker is off. Null and empty names are ignored.
    /// </summary>
    private static void RememberScreenEffect(string name)
    {
        if (name == null || name.Length == 0) return;
        lock (screenGate)
        {
            if (seenScreenEffects.Count >= 40) return;
            if (!seenScreenEffects.Contains(name))
            {
                seenScreenEffects.Add(name);
                Debug.Log("[GoreControl] เกมสั่งวาดเอฟเฟกต์บนจอชื่อ: " + name);
            }
        }
    }

    public static bool IsPinkOn { get { return bloodpinkOn; } }
    public static bool IsCensorOn { get { return gorecensorOn; } }

    /// <summary>
    /// Only particles spawned after this call are tinted or left alone; already spawned systems
    /// keep their current start color.
    /// </summary>
    public static string SetPink(bool on)
    {
        bloodpinkOn = on;
        string msg = on ? "เปิดเลือดสีชมพู" : "ปิดเลือดสีชมพู คืนสีปกติ";
        Debug.Log("[GoreControl] " + msg);
        return msg;
    }

    /// <summary>
    /// Takes effect the next time the game calls either patched censor method.
    /// </summary>
    public static string SetCensor(bool on)
    {
        gorecensorOn = on;
        string msg = on ? "เปิดเซ็นเซอร์เลือดของเกม (German mode)" : "ปิดเซ็นเซอร์เลือด";
        Debug.Log("[GoreControl] " + msg);
        return msg;
    }

    // ตั้งสีแบบ hex string เช่น "FF0000" หรือ "#FF0000"
    public static string SetColor(string hex)
    {
        // Example: " #ff69b4" trims to "#ff69b4", loses the '#' and parses as r=255, g=105, b=180.
        // That gives Color(1, 0.41, 0.71) and the hex "FF69B4". Alpha is always 1.
        if (hex == null) return "รูปแบบสีผิด: ต้องเป็น hex 6 หลัก เช่น FF69B4";
        string h = hex.Trim();
        if (h.Length > 0 && h[0] == '#') h = h.Substring(1);
        if (h.Length != 6) return "รูปแบบสีผิด: ต้องเป็น hex 6 หลัก เช่น FF69B4";
        try
        {
            // Convert.ToInt32 with base 16 throws on non-hex text such as "GG". All three channels
            // are parsed before any field is assigned, so a bad value leaves the old color in
            // place.
            int r = Convert.ToInt32(h.Substring(0, 2), 16);
            int g = Convert.ToInt32(h.Substring(2, 2), 16);
            int b = Convert.ToInt32(h.Substring(4, 2), 16);
            bloodColor = new Color(r / 255f, g / 255f, b / 255f, 1f);
            bloodColorHex = h.ToUpper();
            string msg = "เปลี่ยนสีเลือดเป็น #" + bloodColorHex;
            Debug.Log("[GoreControl] " + msg);
            return msg;
        }
        catch
        {
            return "รูปแบบสีผิด: hex ไม่ถูกต้อง ใช้ตัวเลข 0-9 และ A-F เท่านั้น";
        }
    }

    /// <summary>
    /// First checks for an exact, case-sensitive match in the list. Then it hides any name
    /// containing "blood" or "gore" in any case, whether listed or not; for example, "BloodSplat"
    /// is hidden even with an empty list.
    /// </summary>
    private static bool IsBloodScreenEffect(string name)
    {
        if (name == null) return false;
        for (int i = 0; i < bloodScreenNames.Length; i++)
        {
            if (name == bloodScreenNames[i]) return true;
        }
        string low = name.ToLower();
        if (low.IndexOf("blood") >= 0) return true;
        if (low.IndexOf("gore") >= 0) return true;
        return false;
    }

    public static bool IsBloodScreenOn { get { return bloodscreenOn; } }

    /// <summary>
    /// The prefix only blocks new requests. So turning the blocker on also queues work on the main
    /// thread to disable listed overlays already showing. Turning it off re-enables nothing;
    /// overlays return only when the game requests them again.
    /// </summary>
    public static string SetBloodScreen(bool on)
    {
        bloodscreenOn = on;
        Debug.Log("[GoreControl] คราบเลือดบนจอ " + (on ? "ปิดแล้ว" : "กลับมาแสดงตามปกติ"));
        if (on)
        {
            // ลบตัวที่ค้างถ้าเกมสั่งให้แสดงไว้ก่อน (ทำบนระบบหลัก)
            try
            {
                // The delegate reads bloodScreenNames when it runs, not when it is queued. It
                // disables only exact listed names, not the substring matches.
                ThreadManager.AddSingleTaskMainThread("GoreControl_ClearScreen", delegate(object p)
                {
                    try
                    {
                        ScreenEffects se = ScreenEffects.Instance;
                        if (se != null)
                        {
                            for (int i = 0; i < bloodScreenNames.Length; i++)
                            {
                                se.DisableScreenEffect(bloodScreenNames[i]);
                            }
                        }
                    }
                    catch (Exception e) { Debug.LogWarning("[GoreControl] ลบคราบเลือดที่ค้างบนจอไม่สำเร็จ: " + e.Message); }
                }, null);
            }
            catch (Exception) { }
        }
        string msg = on ? "ปิดคราบเลือดบนจอแล้ว" : "คราบเลือดบนจอกลับมาแสดงตามปกติ";
        return msg;
    }

    // Prefix ของ SetScreenEffect: คืน false เพื่อข้ามการวาดเอฟเฟกต์เลือดบนจอ
    public static bool Pre_SetScreenEffect(string _name)
    {
        try
        {
            RememberScreenEffect(_name);
            if (!bloodscreenOn) return true;
            if (IsBloodScreenEffect(_name))
            {
                return false;
            }
        }
        catch (Exception) { }
        return true;
    }

    /// <summary>
    /// Uses the same cleanup as the particle list, because its output also goes inside a JSON
    /// string.
    /// </summary>
    private static string SeenScreenEffectsCsv()
    {
        try
        {
            lock (screenGate)
            {
                string s = "";
                for (int i = 0; i < seenScreenEffects.Count; i++)
                {
                    string nm = seenScreenEffects[i];
                    if (nm == null) continue;
                    nm = nm.Replace("\"", "").Replace("\\", "").Replace(",", " ");
                    if (s.Length > 0) s += ",";
                    s += nm;
                }
                return s;
            }
        }
        catch (Exception) { return ""; }
    }

    public static string StatusJson()
    {
        // The JSON is built by hand, so every value placed inside quotes must not contain quotes
        // or backslashes; the hiding list holds names the user typed, so it is escaped.
        string json = "{\"status\":\"ok\"";
        // bloodColorHex is safe to quote unescaped because SetColor only stores six hex digits.
        // The seen lists and blood_ids come from builders whose output has no quotes or
        // backslashes. Output starts like
        // {"status":"ok","pink":{"on":true,"color":"FF69B4","bound":true}...
        json += ",\"pink\":{\"on\":" + (bloodpinkOn ? "true" : "false") + ",\"color\":\"" + bloodColorHex + "\",\"bound\":" + (pinkBound ? "true" : "false") + "}";
        json += ",\"bloodscreen\":{\"on\":" + (bloodscreenOn ? "true" : "false") + ",\"bound\":" + (bloodscreenBound ? "true" : "false") + ",\"hiding\":\"" + GetBloodScreenNamesCsv().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"seen\":\"" + SeenScreenEffectsCsv() + "\"}";
        json += ",\"censor\":{\"on\":" + (gorecensorOn ? "true" : "false") + ",\"bound\":" + (censorBound ? "true" : "false") + "}";
        json += ",\"blood_ids\":\"" + BloodIdsCsv() + "\"";
        json += ",\"particles_seen\":\"" + SeenParticlesCsv() + "\"";
        json += ",\"note\":\"เซ็นเซอร์มีผลกับซอมบี้ที่เกิดใหม่เท่านั้น\"}";
        return json;
    }

    // เรียกตอนติดตั้ง Harmony
    public static void Install(Harmony harmony)
    {
        // ติดตั้งก่อน: ตัวปิดคราบเลือดบนจอ (ต้องได้แม้ try อื่นจะล้ม)
        try
        {
            Type tSe = AccessTools.TypeByName("ScreenEffects");
            if (tSe == null)
            {
                Debug.LogWarning("[GoreControl] ไม่พบคลาส ScreenEffects ข้ามการปิดคราบเลือดบนจอ");
            }
            else
            {
                MethodInfo mSetEffect = AccessTools.Method(tSe, "SetScreenEffect");
                if (mSetEffect == null)
                {
                    Debug.LogWarning("[GoreControl] ไม่พบเมธอด SetScreenEffect ข้ามการปิดคราบเลือดบนจอ");
                }
                else
                {
                    // Patched first and on its own, so the screen blocker is installed even if the
                    // later censor or particle patches fail.
                    harmony.Patch(mSetEffect, prefix: new HarmonyMethod(AccessTools.Method(typeof(GoreControl), "Pre_SetScreenEffect")));
                    bloodscreenBound = true;
                    Debug.Log("[GoreControl] ติดตั้งตัวปิดคราบเลือดบนจอแล้ว");
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GoreControl] ติดตั้งตัวปิดคราบเลือดบนจอไม่สำเร็จ: " + e.Message);
        }

        // (1) แพตช์เซ็นเซอร์หลัก: GameManager.IsGoreCensored()
        try
        {
            Type tGm = AccessTools.TypeByName("GameManager");
            if (tGm == null)
            {
                Debug.LogWarning("[GoreControl] ไม่พบคลาส GameManager");
            }
            else
            {
                MethodInfo mGore = AccessTools.Method(tGm, "IsGoreCensored");
                if (mGore == null)
                {
                    Debug.LogWarning("[GoreControl] ไม่พบเมธอด GameManager.IsGoreCensored");
                }
                else
                {
                    // Both censor patches set censorBound, so either one alone is enough for the
                    // feature to report as bound.
                    harmony.Patch(mGore, postfix: new HarmonyMethod(AccessTools.Method(typeof(GoreControl), "Post_IsGoreCensored")));
                    censorBound = true;
                    bound = true;
                    Debug.Log("[GoreControl] แพตช์ GameManager.IsGoreCensored สำเร็จ");
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GoreControl] ไม่สามารถแพตช์ GameManager.IsGoreCensored: " + e.Message);
        }

        // (2) แพตช์เซ็นเซอร์หลัก: AvatarZombieController.isCensoredContent()
        try
        {
            Type tZc = AccessTools.TypeByName("AvatarZombieController");
            if (tZc == null)
            {
                Debug.LogWarning("[GoreControl] ไม่พบคลาส AvatarZombieController (อาจไม่มีในเวอร์ชันนี้)");
            }
            else
            {
                MethodInfo mIcc = AccessTools.Method(tZc, "isCensoredContent");
                if (mIcc == null)
                {
                    Debug.LogWarning("[GoreControl] ไม่พบเมธอด AvatarZombieController.isCensoredContent");
                }
                else
                {
                    harmony.Patch(mIcc, postfix: new HarmonyMethod(AccessTools.Method(typeof(GoreControl), "Post_IsCensoredContent")));
                    censorBound = true;
                    bound = true;
                    Debug.Log("[GoreControl] แพตช์ AvatarZombieController.isCensoredContent สำเร็จ");
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GoreControl] ไม่สามารถแพตช์ AvatarZombieController.isCensoredContent: " + e.Message);
        }

        // (3) แพตช์อนุภาค: ParticleEffect.SpawnParticleEffect
        try
        {
            Type tPe = AccessTools.TypeByName("ParticleEffect");
            if (tPe == null)
            {
                Debug.LogWarning("[GoreControl] ไม่พบคลาส ParticleEffect");
            }
            else
            {
                MethodInfo mSpawn = AccessTools.Method(tPe, "SpawnParticleEffect");
                if (mSpawn == null)
                {
                    Debug.LogWarning("[GoreControl] ไม่พบเมธอด ParticleEffect.SpawnParticleEffect");
                }
                else
                {
                    // The prefix records every spawn, and the postfix tints blood spawns. Both are
                    // applied in one call, so pinkBound covers the pair.
                    harmony.Patch(mSpawn,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(GoreControl), "Pre_SpawnParticle")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(GoreControl), "Post_SpawnParticle")));
                    pinkBound = true;
                    bound = true;
                    Debug.Log("[GoreControl] แพตช์ ParticleEffect.SpawnParticleEffect สำเร็จ (Prefix + Postfix)");
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GoreControl] ไม่สามารถแพตช์ ParticleEffect.SpawnParticleEffect: " + e.Message);
        }

        // A run where only the screen blocker was installed still logs this warning, because that
        // patch does not set bound.
        if (!bound)
        {
            Debug.LogWarning("[GoreControl] ไม่มีแพตช์ใดติดตั้งสำเร็จ ฟีเจอร์นี้จะไม่ทำงาน");
        }
    }

    /// <summary>
    /// Harmony postfix. It can only turn the result to true and never forces false, so while the
    /// censor is off the game's own value stands.
    /// </summary>
    public static void Post_IsGoreCensored(ref bool __result)
    {
        try { if (gorecensorOn) __result = true; }
        catch { }
    }

    public static void Post_IsCensoredContent(ref bool __result)
    {
        try { if (gorecensorOn) __result = true; }
        catch { }
    }

    /// <summary>
    /// The parameter name _pe must match the spawn method's parameter so Harmony can pass the
    /// effect in.
    /// </summary>
    public static void Pre_SpawnParticle(ParticleEffect _pe)
    {
        RememberParticle(_pe);
    }

    // Postfix ของ SpawnParticleEffect: ย้อมอนุภาคเลือดที่เพิ่งเกิดเป็น bloodColor ขณะเปิดเลือดชมพู
    public static void Post_SpawnParticle(ParticleEffect _pe, Transform __result)
    {
        try
        {
            if (!bloodpinkOn || __result == null || !IsBloodParticle(_pe)) return;
            ParticleSystem[] systems = __result.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                // MainModule is a handle: setting startColor on this copy changes the system itself.
                ParticleSystem.MainModule main = systems[i].main;
                main.startColor = bloodColor;
            }
        }
        catch (Exception e)
        {
            // Only the first 3 failures are logged, so a fault on every spawn does not flood the
            // log; the game's spawn is never interrupted.
            colorErrorCount++;
            if (colorErrorCount <= 3) Debug.LogWarning("[GoreControl] ย้อมสีเลือดไม่สำเร็จ: " + e.Message);
        }
    }

    /// <summary>
    /// Builds the id set lazily on first use, then checks the id and then the debug name for
    /// "blood", "gore" or "gib" in any case. A null pe throws and ends as false.
    /// </summary>
    private static bool IsBloodParticle(ParticleEffect pe)
    {
        try
        {
            if (!idsReady) BuildBloodIds();
            if (bloodIds != null && bloodIds.Contains(pe.ParticleId)) return true;
            if (pe.debugName != null)
            {
                string dn = pe.debugName.ToLower();
                if (dn.Contains("blood") || dn.Contains("gore") || dn.Contains("gib")) return true;
            }
            return false;
        }
        catch { return false; }
    }
    /// <summary>
    /// Resolves candidate names to ids through the static ParticleEffect methods
    /// IsAvailable(string) and ToId(string), called by reflection with a null target. Only names
    /// reported available add an id. If the type or a method is missing, it returns early and
    /// leaves an empty set, and the name check in IsBloodParticle still applies.
    /// </summary>
    private static void BuildBloodIds()
    {
        idsReady = true;
        try
        {
            // A new set replaces any earlier one. Because idsReady stops a second run, this
            // happens only once.
            bloodIds = new HashSet<int>();
            string[] candidates = new string[] {
                "blood_death","blood_impact","bloodsplat","blood_pool","blood",
                "gib_bloodcap","bloodspray","blood_spray"
            };
            List<string> found = new List<string>();
            Type peType = AccessTools.TypeByName("ParticleEffect");
            if (peType == null) { Debug.LogWarning("[GoreControl] ไม่พบคลาส ParticleEffect ขณะสร้างรายการเลือด"); return; }
            MethodInfo miAvail = AccessTools.Method(peType, "IsAvailable", new Type[] { typeof(string) });
            MethodInfo miToId = AccessTools.Method(peType, "ToId", new Type[] { typeof(string) });
            if (miAvail == null || miToId == null) { Debug.LogWarning("[GoreControl] ไม่พบเมธอด IsAvailable หรือ ToId"); return; }
            for (int i = 0; i < candidates.Length; i++)
            {
                string nm = candidates[i];
                bool ok = (bool)miAvail.Invoke(null, new object[] { nm });
                if (ok)
                {
                    int id = (int)miToId.Invoke(null, new object[] { nm });
                    bloodIds.Add(id);
                    found.Add(nm);
                }
            }
            if (found.Count > 0)
            {
                string list = string.Join(", ", found.ToArray());
                Debug.Log("[GoreControl] เจอ particle เลือด " + found.Count + " ตัว: " + list);
            }
            else
            {
                Debug.LogWarning("[GoreControl] ไม่เจอ particle เลือดใดๆ ในรายการผู้สมัคร");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[GoreControl] ข้อผิดพลาดขณะสร้างรายการไอดีเลือด: " + e.Message);
        }
    }
}
