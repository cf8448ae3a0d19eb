/*
 * Makes the game report skill and perk progressions at their maximum level by attaching Harmony
 * postfixes to ProgressionValue and ProgressionClass methods, which Install finds by name through
 * reflection. When enabled, each postfix replaces the original result with the value from
 * ResolveMaxLevel. That value is the progression class's MaxLevel, or 10 when it cannot be read. A
 * progression is left alone when its Name is in the excluded list. For the postfixes that receive
 * an entity, it is also left alone when that entity is not the primary local player. Every postfix
 * swallows its own exceptions, so a failure leaves the game's original result in place.
 */
using System;
using System.Reflection;
using HarmonyLib;

public static class UnlockAllSkills
{
    /// <summary>
    /// Every postfix checks this first; while it is false, the original results pass through
    /// unchanged.
    /// </summary>
    private static bool enabled = false;
    private static string[] excludedPerks = new string[0];
    /// <summary>
    /// Read from the runtime type of the first ProgressionValue that IsExcluded sees while the
    /// excluded list is non-empty.
    /// </summary>
    private static PropertyInfo progValueNameProp = null;
    private static bool progValueNameLookedUp = false;
    /// <summary>
    /// Set only when the CalculatedLevel patch succeeds; StatusJson reports it as "bound".
    /// </summary>
    private static bool bound = false;

    private static FieldInfo maxLevelField = null;          // ProgressionClass.MaxLevel (int)
    private static PropertyInfo progressionClassProp = null; // ProgressionValue.ProgressionClass (object)

    public static bool IsEnabled { get { return enabled; } }

    public static void SetExcludedPerks(string[] names)
    {
        // Stores the caller's array itself, and GetExcludedPerks hands back that same instance.
        excludedPerks = names == null ? new string[0] : names;
        UnityEngine.Debug.Log("[UnlockSkills] กันไม่ให้ปลดล็อก " + excludedPerks.Length + " เพิร์ค");
    }

    public static void ClearExcludedPerks()
    {
        excludedPerks = new string[0];
        UnityEngine.Debug.Log("[UnlockSkills] เลิกกันเพิร์คแล้ว ปลดล็อกได้ครบตามเดิม");
    }

    public static string[] GetExcludedPerks()
    {
        return excludedPerks;
    }

    private static bool IsLocalPlayer(object entityAlive)
    {
        try
        {
            if (entityAlive == null) return false;
            // When the world or primary player is not available, or on any exception, the entity
            // counts as local and the override still applies. Only a null entity is rejected.
            if (GameManager.Instance == null || GameManager.Instance.World == null) return true;
            EntityPlayerLocal local = GameManager.Instance.World.GetPrimaryPlayer();
            if (local == null) return true;
            return object.ReferenceEquals(entityAlive, local);
        }
        catch (Exception) { return true; }
    }

    // เช็กว่าเพิร์คนี้อยู่ในรายการกัน
    private static bool IsExcluded(object progressionValue)
    {
        try
        {
            if (excludedPerks.Length == 0 || progressionValue == null) return false;
            if (!progValueNameLookedUp)
            {
                // The flag is set before the lookup, so a failed lookup is not retried and
                // exclusion stays off from then on.
                progValueNameLookedUp = true;
                progValueNameProp = AccessTools.Property(progressionValue.GetType(), "Name");
                if (progValueNameProp == null) UnityEngine.Debug.LogWarning("[UnlockSkills] หา property Name ของ ProgressionValue ไม่เจอ จะกันเพิร์คไม่ได้");
            }
            if (progValueNameProp == null) return false;
            object nameVal = progValueNameProp.GetValue(progressionValue, null);
            string name = nameVal as string;
            if (name == null) return false;
            for (int i = 0; i < excludedPerks.Length; i++)
            {
                // Names are matched exactly and case-sensitively.
                if (name == excludedPerks[i]) return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    public static void SetEnabled(bool on)
    {
        enabled = on;
        UnityEngine.Debug.Log("[UnlockSkills] สถานะการปลดล็อกทักษะ: " + (on ? "เปิด" : "ปิด"));
    }

    public static string StatusJson()
    {
        // excluded_perks is the number of excluded names, not the names themselves.
        return "{\"status\":\"ok\",\"unlock_skills\":" + (enabled ? "true" : "false") + ",\"bound\":" + (bound ? "true" : "false") + ",\"excluded_perks\":" + excludedPerks.Length + "}";
    }

    public static void Install(Harmony harmony)
    {
        try
        {
            // If this type is missing, no patch is applied and bound stays false.
            Type progValueType = AccessTools.TypeByName("ProgressionValue");
            if (progValueType == null)
            {
                UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบคลาส ProgressionValue ในแอสเซมบลี");
                return;
            }

            // ProgressionValue.ProgressionClass (object) และ ProgressionClass.MaxLevel (int)
            progressionClassProp = AccessTools.Property(progValueType, "ProgressionClass");
            Type progClassType = AccessTools.TypeByName("ProgressionClass");
            if (progClassType != null)
            {
                maxLevelField = AccessTools.Field(progClassType, "MaxLevel");
            }

            // Patching still goes ahead; without these members, ResolveMaxLevel returns 10 for
            // every progression.
            if (progressionClassProp == null || maxLevelField == null)
            {
                UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบ ProgressionClass property หรือ MaxLevel field - จะใช้ค่าสำรองแทน");
            }

            // แพตช์ CalculatedLevel
            try
            {
                // Each patch has its own try block, so a method that is missing or fails to patch
                // does not stop the later patches.
                MethodInfo calcLevelM = AccessTools.Method(progValueType, "CalculatedLevel", new Type[] { typeof(EntityAlive) });
                if (calcLevelM != null)
                {
                    harmony.Patch(calcLevelM, null, new HarmonyMethod(AccessTools.Method(typeof(UnlockAllSkills), "Post_CalculatedLevel")));
                    bound = true;
                    UnityEngine.Debug.Log("[UnlockSkills] แพตช์ CalculatedLevel สำเร็จ");
                }
                else { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบเมธอด CalculatedLevel(EntityAlive)"); }
            }
            catch (Exception ex1) { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่สามารถแพตช์ CalculatedLevel: " + ex1.Message); }

            // แพตช์ CalculatedMaxLevel แบบ Postfix
            try
            {
                MethodInfo calcMaxLvlM = AccessTools.Method(progValueType, "CalculatedMaxLevel", new Type[] { typeof(EntityAlive) });
                if (calcMaxLvlM != null)
                {
                    harmony.Patch(calcMaxLvlM, null, new HarmonyMethod(AccessTools.Method(typeof(UnlockAllSkills), "Post_CalculatedMaxLevel")));
                    UnityEngine.Debug.Log("[UnlockSkills] แพตช์ CalculatedMaxLevel สำเร็จ");
                }
                else { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบเมธอด CalculatedMaxLevel(EntityAlive)"); }
            }
            catch (Exception ex2) { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่สามารถแพตช์ CalculatedMaxLevel: " + ex2.Message); }

            // แพตช์ getter ของ Level แบบ Postfix
            try
            {
                MethodInfo getLvlM = AccessTools.PropertyGetter(progValueType, "Level");
                if (getLvlM != null)
                {
                    harmony.Patch(getLvlM, null, new HarmonyMethod(AccessTools.Method(typeof(UnlockAllSkills), "Post_GetLevel")));
                    UnityEngine.Debug.Log("[UnlockSkills] แพตช์ get_Level สำเร็จ");
                }
                else { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบ property Level"); }
            }
            catch (Exception ex2) { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่สามารถแพตช์ get_Level: " + ex2.Message); }

            // แพตช์ GetCalculatedLevel(EntityAlive)
            try
            {
                MethodInfo getCalcLvlM = AccessTools.Method(progValueType, "GetCalculatedLevel", new Type[] { typeof(EntityAlive) });
                if (getCalcLvlM != null)
                {
                    harmony.Patch(getCalcLvlM, null, new HarmonyMethod(AccessTools.Method(typeof(UnlockAllSkills), "Post_GetCalculatedLevel")));
                    UnityEngine.Debug.Log("[UnlockSkills] แพตช์ GetCalculatedLevel สำเร็จ");
                }
                else { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบเมธอด GetCalculatedLevel(EntityAlive)"); }
            }
            catch (Exception ex3) { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่สามารถแพตช์ GetCalculatedLevel: " + ex3.Message); }

            // แพตช์ ProgressionClass.GetCalculatedMaxLevel(EntityAlive, ProgressionValue)
            try
            {
                // When ProgressionClass was not found, this patch is skipped without a warning.
                if (progClassType != null)
                {
                    MethodInfo getClassMaxM = AccessTools.Method(progClassType, "GetCalculatedMaxLevel", new Type[] { typeof(EntityAlive), progValueType });
                    if (getClassMaxM != null)
                    {
                        harmony.Patch(getClassMaxM, null, new HarmonyMethod(AccessTools.Method(typeof(UnlockAllSkills), "Post_ClassGetCalculatedMaxLevel")));
                        UnityEngine.Debug.Log("[UnlockSkills] แพตช์ ProgressionClass.GetCalculatedMaxLevel สำเร็จ");
                    }
                    else { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่พบเมธอด ProgressionClass.GetCalculatedMaxLevel"); }
                }
            }
            catch (Exception ex4) { UnityEngine.Debug.LogWarning("[UnlockSkills] ไม่สามารถแพตช์ ProgressionClass.GetCalculatedMaxLevel: " + ex4.Message); }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[UnlockSkills] เกิดข้อผิดพลาดระหว่างการติดตั้ง: " + e.Message);
        }
    }

    // ใช้ MaxLevel ของ ProgressionClass ถ้าหาไม่ได้จะคืน 10
    private static int ResolveMaxLevel(object progressionValueInstance)
    {
        try
        {
            // A class whose MaxLevel is 5 gives 5. A MaxLevel of 0 or less, or a value that is not
            // an int, falls through to 10.
            if (progressionClassProp != null && maxLevelField != null && progressionValueInstance != null)
            {
                object classObj = progressionClassProp.GetValue(progressionValueInstance, null);
                if (classObj != null)
                {
                    object maxVal = maxLevelField.GetValue(classObj);
                    if (maxVal is int)
                    {
                        int real = (int)maxVal;
                        if (real > 0) return real;
                    }
                }
            }
        }
        catch { }
        return 10;
    }

    /// <summary>
    /// Harmony fills __instance with the ProgressionValue, __result with the original return value,
    /// and _ea by matching the original method's parameter name.
    /// </summary>
    public static void Post_CalculatedLevel(object __instance, EntityAlive _ea, ref int __result)
    {
        try
        {
            if (!enabled || __instance == null) return;
            if (IsExcluded(__instance)) return;
            if (!IsLocalPlayer(_ea)) return;
            __result = ResolveMaxLevel(__instance);
        }
        catch { }
    }

    public static void Post_CalculatedMaxLevel(object __instance, EntityAlive _ea, ref int __result)
    {
        try
        {
            if (!enabled || __instance == null) return;
            if (IsExcluded(__instance)) return;
            if (!IsLocalPlayer(_ea)) return;
            __result = ResolveMaxLevel(__instance);
        }
        catch { }
    }

    public static void Post_GetLevel(object __instance, ref int __result)
    {
        try
        {
            // This getter receives no entity, so the override applies to every ProgressionValue
            // instance, not only the local player's.
            if (!enabled || __instance == null) return;
            if (IsExcluded(__instance)) return;
            __result = ResolveMaxLevel(__instance);
        }
        catch { }
    }

    public static void Post_GetCalculatedLevel(object __instance, EntityAlive _ea, ref float __result)
    {
        try
        {
            if (!enabled || __instance == null) return;
            if (IsExcluded(__instance)) return;
            if (!IsLocalPlayer(_ea)) return;
            // The int max level is widened to the float result, for example 5 becomes 5.0.
            __result = ResolveMaxLevel(__instance);
        }
        catch { }
    }

    /// <summary>
    /// In this patch __instance would be the ProgressionClass, so Harmony's __1 convention supplies
    /// the argument at index 1, the ProgressionValue, which exclusion and MaxLevel lookup need.
    /// </summary>
    public static void Post_ClassGetCalculatedMaxLevel(object __1, EntityAlive _ea, ref int __result)
    {
        try
        {
            // __1 = ProgressionValue
            if (!enabled || __1 == null) return;
            if (IsExcluded(__1)) return;
            if (!IsLocalPlayer(_ea)) return;
            int ml = ResolveMaxLevel(__1);
            if (ml > 0) __result = ml;
        }
        catch { }
    }
}
