/*
 * Runs trainer feature changes that undo themselves after a set time. ApplyTimed saves a feature's
 * state through Trainer.GetState and applies the new setting, then starts a one-shot timer. When
 * the timer fires, OnExpire restores the saved state. A shared dictionary keyed by feature name
 * holds one pending revert per feature. Every read and write of it goes through one lock, because
 * caller threads and timer callbacks both use it. Cancel and CancelAll restore state early.
 * PendingJson reports, for each pending feature, the seconds left and the state it will return to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using HarmonyLib;

public static class TrainerTimer
{
    /// <summary>
    /// Holds the state a feature will return to, its timer and its expiry time. OnExpire compares
    /// instances by reference, so replacing the entry is what makes an older timer's callback
    /// stale.
    /// </summary>
    class PendingRevert
    {
        public string featureName;
        public bool prevOn;
        public float prevValue;
        public bool hadValue;
        public Timer timer;
        public DateTime expiresAtUtc;
    }

    /// <summary>
    /// Holds at most one entry per feature name and is guarded by gate.
    /// </summary>
    static Dictionary<string, PendingRevert> pending = new Dictionary<string, PendingRevert>();
    static object gate = new object();

    public static string ApplyTimed(string feature, bool on, float value, bool hasValue, float seconds)
    {
        // A zero or negative duration makes the change permanent. Any pending revert is dropped
        // without restoring its saved state, so the new setting stays.
        if (seconds <= 0)
        {
            lock (gate)
            {
                if (pending.ContainsKey(feature))
                {
                    var p = pending[feature];
                    p.timer.Dispose();
                    pending.Remove(feature);
                }
            }
            if (hasValue && Trainer.HasValue(feature))
            {
                Trainer.SetValue(feature, value);
            }
            Trainer.SetFeature(feature, on);
            return string.Format("ตั้ง {0} แบบถาวร (ไม่จำกัดเวลา)", feature);
        }

        float capped = seconds;
        string limitNote = "";
        if (seconds > 3600f) { capped = 3600f; limitNote = " (จำกัดสูงสุด 3600 วิ)"; }

        lock (gate)
        {
            PendingRevert pr;
            // When a timed change is applied again before it expires, the state saved the first
            // time is kept. For example, off, then on for 60 s, then on for 30 s still reverts to
            // off.
            if (pending.ContainsKey(feature))
            {
                pr = pending[feature];
                pr.timer.Dispose();
                // A new entry with the same saved state, so a callback of the old timer that is
                // already waiting for the lock does not find it and revert the new setting.
                pr = new PendingRevert { featureName = pr.featureName, prevOn = pr.prevOn, prevValue = pr.prevValue, hadValue = pr.hadValue };
                pending[feature] = pr;
            }
            else
            {
                bool prev; float prevVal;
                // GetState failing means the feature is unknown. Nothing is changed and no entry
                // is stored.
                if (!Trainer.GetState(feature, out prev, out prevVal))
                    return string.Format("ไม่รู้จักฟีเจอร์ {0}", feature);
                pr = new PendingRevert();
                pr.featureName = feature;
                pr.prevOn = prev;
                pr.prevValue = prevVal;
                pr.hadValue = Trainer.HasValue(feature);
                pending[feature] = pr;
            }

            if (hasValue && Trainer.HasValue(feature))
            {
                Trainer.SetValue(feature, value);
            }
            Trainer.SetFeature(feature, on);

            // Fractions of a millisecond are truncated, so 0.0004 s gives 0 and the timer fires at
            // once.
            int dueMs = (int)(capped * 1000f);
            // A callback that fires right away blocks on gate until this block exits, so timer and
            // expiresAtUtc are already set when it checks the entry.
            pr.timer = new Timer(OnExpire, pr, dueMs, Timeout.Infinite);
            pr.expiresAtUtc = DateTime.UtcNow.AddSeconds(capped);

            string prevDesc = pr.hadValue
                ? string.Format("on={0}, value={1}", pr.prevOn, pr.prevValue.ToString("0.##", CultureInfo.InvariantCulture))
                : string.Format("on={0}", pr.prevOn);

            return string.Format("ตั้ง {0} เป็น on={1}{2} เป็นเวลา {3} วินาที{4} แล้วจะคืนเป็น {5}",
                feature, on, hasValue ? string.Format(", value={0}", value.ToString("0.##", CultureInfo.InvariantCulture)) : "",
                capped.ToString("0.##", CultureInfo.InvariantCulture),
                limitNote, prevDesc);
        }
    }

    static void OnExpire(object state)
    {
        try
        {
            PendingRevert ent = (PendingRevert)state;
            string feature = ent.featureName;
            lock (gate)
            {
                // The entry is missing when Cancel or CancelAll already reverted this feature, and
                // another entry stands when the timed change was restarted or applied again; in
                // both cases returning here keeps this stale timer from reverting anything.
                if (!pending.ContainsKey(feature) || pending[feature] != ent) return;
                pending.Remove(feature);
            }
            // The revert runs after the lock is released, so Trainer calls here are not serialized
            // with ApplyTimed or Cancel.
            if (ent.hadValue)
                Trainer.SetValue(ent.featureName, ent.prevValue);
            Trainer.SetFeature(ent.featureName, ent.prevOn);
            ent.timer.Dispose();
            string prevDesc = ent.hadValue
                ? string.Format("on={0}, value={1}", ent.prevOn, ent.prevValue.ToString("0.##", CultureInfo.InvariantCulture))
                : string.Format("on={0}", ent.prevOn);
            UnityEngine.Debug.Log(string.Format("[TrainerTimer] คืนค่า {0} เป็น {1}", ent.featureName, prevDesc));
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(string.Format("[TrainerTimer] OnExpire error: {0}", ex.ToString()));
        }
    }

    public static string Cancel(string feature)
    {
        lock (gate)
        {
            if (!pending.ContainsKey(feature))
                return string.Format("ไม่มีตัวจับเวลาค้างอยู่สำหรับ {0}", feature);
            PendingRevert ent = pending[feature];
            // Unlike OnExpire, this restores the state while still holding the lock.
            ent.timer.Dispose();
            pending.Remove(feature);
            if (ent.hadValue)
                Trainer.SetValue(ent.featureName, ent.prevValue);
            Trainer.SetFeature(ent.featureName, ent.prevOn);
            string prevDesc = ent.hadValue
                ? string.Format("on={0}, value={1}", ent.prevOn, ent.prevValue.ToString("0.##", CultureInfo.InvariantCulture))
                : string.Format("on={0}", ent.prevOn);
            return string.Format("ยกเลิก {0} และคืนค่าเป็น {1}", feature, prevDesc);
        }
    }

    public static void CancelAll()
    {
        lock (gate)
        {
            foreach (var kv in pending)
            {
                PendingRevert ent = kv.Value;
                ent.timer.Dispose();
                if (ent.hadValue) Trainer.SetValue(ent.featureName, ent.prevValue);
                Trainer.SetFeature(ent.featureName, ent.prevOn);
            }
            // Entries are cleared after the loop because removing from a Dictionary during foreach
            // throws.
            pending.Clear();
        }
    }

    public static string PendingJson()
    {
        lock (gate)
        {
            if (pending.Count == 0)
                return "{\"pending\":[]}";
            var parts = new List<string>();
            DateTime now = DateTime.UtcNow;
            foreach (var kv in pending)
            {
                PendingRevert e = kv.Value;
                double sec = (e.expiresAtUtc - now).TotalSeconds;
                // An entry whose timer has passed but whose callback has not yet removed it
                // reports 0 rather than a negative number.
                if (sec < 0) sec = 0;
                string variant = e.hadValue
                    ? string.Format("\"on\":{0},\"value\":{1}", e.prevOn ? "true" : "false", e.prevValue.ToString("0.##", CultureInfo.InvariantCulture))
                    : string.Format("\"on\":{0}", e.prevOn ? "true" : "false");
                string item = string.Format("{{\"feature\":\"{0}\",\"seconds_left\":{1},\"revert_to\":{{{2}}}}}",
                    e.featureName, sec.ToString("0.##", CultureInfo.InvariantCulture), variant);
                parts.Add(item);
            }
            return string.Format("{{\"pending\":[{0}]}}", string.Join(",", parts.ToArray()));
        }
    }
}
