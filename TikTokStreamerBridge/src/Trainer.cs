/*
 * Keeps named trainer switches, each an on flag and a number, in one dictionary that every reader
 * and writer reaches under the gate lock; an unknown name is logged and changes nothing. Install
 * patches ItemValue.GetDegradationPerUse with the Harmony postfix Post_DegradationPerUse. That
 * postfix reads the degradation state on every call and scales the game's result while the feature
 * is on, so new settings apply from the next use without repatching. StatusJson reports every
 * feature and whether that patch was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// ฟีเจอร์เทรนเนอร์ เปิด/ปิดได้และมีค่าตัวเลข — ตั้งจาก /trainer, TrainerTimer และภารกิจซอมบี้
/// degradation: ขณะเปิด ความสึกของไอเทมต่อการใช้หนึ่งครั้งคูณด้วยค่า (0 = ปืนไม่พัง)
/// </summary>
public static class Trainer
{
    class Feature
    {
        public bool on;
        public float value;
    }

    static readonly object gate = new object();
    /// <summary>
    /// Keys use the default case-sensitive comparer, so "Degradation" is unknown. A feature added
    /// here shows up in StatusJson and in every setter with no other change.
    /// </summary>
    static readonly Dictionary<string, Feature> features = new Dictionary<string, Feature>
    {
        { "degradation", new Feature { on = false, value = 1f } },
    };
    /// <summary>
    /// Set only after Harmony.Patch returns without an exception. It stays false when the method is
    /// missing or patching throws.
    /// </summary>
    static bool degradationBound = false;

    public static bool HasValue(string feature)
    {
        lock (gate) { return feature != null && features.ContainsKey(feature); }
    }

    // คืน false ถ้าไม่รู้จักฟีเจอร์นี้
    public static bool GetState(string feature, out bool on, out float value)
    {
        lock (gate)
        {
            Feature f;
            // The outs are filled before the lookup, so they hold false and 0 whenever false is
            // returned.
            on = false; value = 0f;
            if (feature == null || !features.TryGetValue(feature, out f)) return false;
            on = f.on; value = f.value;
            return true;
        }
    }

    public static void SetValue(string feature, float value)
    {
        lock (gate)
        {
            Feature f = Find(feature);
            if (f == null) return;
            f.value = value;
        }
        // Logged outside the lock and only for a known feature. The 0.## format rounds to two
        // places, so 0.333 shows as 0.33.
        Debug.Log("[Trainer] ตั้งค่า " + feature + " = " + value.ToString("0.##", CultureInfo.InvariantCulture));
    }

    public static void SetFeature(string feature, bool on)
    {
        lock (gate)
        {
            Feature f = Find(feature);
            if (f == null) return;
            f.on = on;
        }
        Debug.Log("[Trainer] " + feature + " " + (on ? "เปิด" : "ปิด"));
    }

    // เรียกภายใต้ gate — ฟีเจอร์ที่ไม่รู้จักแค่ log ไม่เปลี่ยนอะไร
    static Feature Find(string feature)
    {
        Feature f;
        if (feature != null && features.TryGetValue(feature, out f)) return f;
        Debug.LogWarning("[Trainer] ไม่รู้จักฟีเจอร์ " + feature);
        return null;
    }

    public static string StatusJson()
    {
        lock (gate)
        {
            List<string> parts = new List<string>();
            foreach (var kv in features)
            {
                // Keys are written without JSON escaping. With the defaults the result reads
                // {"status":"ok","features":{"degradation":{"on":false,"value":1}},"degradation_bound":false}.
                parts.Add("\"" + kv.Key + "\":{\"on\":" + (kv.Value.on ? "true" : "false") + ",\"value\":"
                          + kv.Value.value.ToString("0.##", CultureInfo.InvariantCulture) + "}");
            }
            return "{\"status\":\"ok\",\"features\":{" + string.Join(",", parts.ToArray()) + "},\"degradation_bound\":"
                   + (degradationBound ? "true" : "false") + "}";
        }
    }

    public static void Install(Harmony harmony)
    {
        // แพตช์ความสึกต่อการใช้: ItemValue.GetDegradationPerUse
        try
        {
            Type tIv = AccessTools.TypeByName("ItemValue");
            // A missing type makes mWear null too, so both cases give the one warning and leave
            // degradationBound false.
            MethodInfo mWear = tIv == null ? null : AccessTools.Method(tIv, "GetDegradationPerUse");
            if (mWear == null)
            {
                Debug.LogWarning("[Trainer] ไม่พบเมธอด ItemValue.GetDegradationPerUse");
                return;
            }
            // The postfix is found by its name, and Harmony fills its __result parameter by name,
            // so both names must stay as they are.
            harmony.Patch(mWear, postfix: new HarmonyMethod(AccessTools.Method(typeof(Trainer), "Post_DegradationPerUse")));
            degradationBound = true;
            Debug.Log("[Trainer] แพตช์ ItemValue.GetDegradationPerUse สำเร็จ");
        }
        catch (Exception e)
        {
            Debug.LogWarning("[Trainer] ไม่สามารถแพตช์ ItemValue.GetDegradationPerUse: " + e.Message);
        }
    }

    public static void Post_DegradationPerUse(ref float __result)
    {
        try
        {
            bool on; float value;
            // With the feature on and value 0.5, a wear of 1 becomes 0.5, and value 0 stops wear
            // entirely; while off, the game's value passes through. The empty catch keeps any
            // error from reaching the patched method's caller.
            if (GetState("degradation", out on, out value) && on) __result *= value;
        }
        catch { }
    }
}
