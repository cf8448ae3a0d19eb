using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using HarmonyLib;
using ModEvents;
using UnityEngine;

/// <summary>
/// ภารกิจซอมบี้ 7 Days — ฆ่าซอมบี้ให้ถึงเป้า แล้วจบวิน
/// จบวิน = ล้างซอมบี้จนหมด รีเซ็ตเป้า แล้วเริ่มวินใหม่ต่อเนื่องไม่มีสิ้นสุด
///
/// นับ progress จากเหตุการณ์ ModEvents.EntityKilled จับเฉพาะ EntityType.Zombie
/// ที่ฆ่าโดย EntityPlayer
///
/// การจับ event ใช้ ModEvents.EntityKilled.RegisterHandler เพียงเท่านั้น
/// และแพตช์ ItemActionRanged.HasInfiniteAmmo ให้กระสุนไม่หมดขณะภารกิจ active
/// </summary>
public static class ZombieMission
{
    static object gate = new object();
    static bool missionActive = false;
    // progress นับเฉพาะ zombie ที่ฆ่าโดย EntityPlayer เท่านั้น (ตัวเดียวกับการนับเป้า)
    static int progress = 0;
    static int goal = 1000;
    static int wins = 0;

    // เป้าหมายจำนวนวิน (0 = ไม่จำกัด)
    static int winTarget = 0;

    // ค่าเป้าหมายฐาน เพื่อใช้รีเซ็ตเมื่อจบวิน
    static int baseGoal = 1000;
    // ขั้นต่ำของเป้าหมาย เมื่อปรับเป้าด้วย AddGoal
    static int goalMin = 100;

    // safety cap สำหรับ goal
    static int goalCap = 2000;

    // ความจุซอมบี้พร้อมกันสูงสุด
    static int zombieCap = 50;
    // จำนวนซอมบี้ต่อครั้ง
    static int spawnCount = 50;
    // ระยะเสก (วินาที)
    static int spawnIntervalSec = 20;
    // เวลานับถอยหลังหลังครบเป้า (วินาที)
    static int countdownSec = 10;

    // countdown state
    static bool countdownActive = false;
    static long countdownEndsAtTicks = 0; // DateTime.Ticks
    static System.Threading.Timer spawnTimer = null;
    static System.Threading.Timer countdownTimer = null;

    // นับการเสกที่โดนข้ามเพราะซอมบี้เต็ม
    static int lastSpawnSkipped = 0;

    // ความเร็วซอมบี้ (% ของ normal)
    static int zombieSpeedPct = 250;
    // ระยะเก็บกวาด (0 = ปิด)
    static int recycleDistance = 45;
    // timer ย้ำให้ซอมบี้ไล่ผู้เล่น
    static System.Threading.Timer reaggroTimer = null;
    static int reaggroIntervalMs = 3000;
    static int lastReaggroCount = 0;

    // เพิร์คที่ไม่ปลดล็อกเมื่อภารกิจเปิดปลดล็อกทักษะเอง
    static readonly string[] missionExcludedPerks = { "perkHealingFactor" };
    static int lastRecycled = 0;
    static bool skillsTurnedOnByMission = false;
    static bool degradationTurnedOnByMission = false;

    /// <summary>
    /// เริ่มภารกิจ — ตั้งเป้าหมาย, ล้าง progress, เริ่ม spawn timer, ปิดนับถอยหลัง
    /// </summary>
    public static string Start(int newGoal)
    {
        lock (gate)
        {
            // A non-positive goal falls back to 1000, then goalCap applies: with the default cap
            // of 2000 it stays 1000, with a cap of 500 it becomes 500.
            if (newGoal <= 0) newGoal = 1000;
            if (newGoal > goalCap) newGoal = goalCap;
            goal = newGoal;
            // Start sets baseGoal, Configure lowers it under a smaller goalCap, and CompleteWin
            // resets goal to it.
            baseGoal = newGoal;
            progress = 0;
            missionActive = true;

            // รีเซ็ต countdown state
            countdownActive = false;
            countdownEndsAtTicks = 0;

            // รีเซ็ตนับข้าม spawn
            lastSpawnSkipped = 0;


            // ยกเลิก timers เดิม
            if (countdownTimer != null) { countdownTimer.Dispose(); countdownTimer = null; }
            // The previous spawn timer is disposed and then replaced, so calling Start again
            // restarts timers instead of stacking them.
            if (spawnTimer != null) { spawnTimer.Dispose(); }

            // เริ่ม spawn timer ทุก spawnIntervalSec วินาที
            int intervalMs = spawnIntervalSec * 1000;
            // The first spawn comes one full interval after Start, not immediately.
            spawnTimer = new System.Threading.Timer(OnSpawnTick, null, intervalMs, intervalMs);

            // เริ่ม re-aggro timer ให้ซอมบี้ไล่ผู้เล่น
            if (reaggroTimer != null) { reaggroTimer.Dispose(); }
            reaggroTimer = new System.Threading.Timer(OnReaggroTick, null, reaggroIntervalMs, reaggroIntervalMs);

            // Setup records which features it switched on itself, so Teardown can reverse only
            // those.
            SetupMissionCharacter();

            UnityEngine.Debug.Log(string.Format("[ZombieMission] เริ่มภารกิจ เป้า={0} wins={1}", goal, wins));
            return StatusJson();
        }
    }

    /// <summary>
    /// หยุดภารกิจ — ยกเลิก timers ทั้งหมด และคืนค่าตัวละคร
    /// </summary>
    public static string Stop()
    {
        lock (gate)
        {
            missionActive = false;

            // ยกเลิก countdown
            countdownActive = false;
            countdownEndsAtTicks = 0;

            // ยกเลิก timers
            if (spawnTimer != null) { spawnTimer.Dispose(); spawnTimer = null; }
            if (countdownTimer != null) { countdownTimer.Dispose(); countdownTimer = null; }
            if (reaggroTimer != null) { reaggroTimer.Dispose(); reaggroTimer = null; }

            // Reverses only what SetupMissionCharacter turned on; features the player had on stay
            // on.
            TeardownMissionCharacter();

            UnityEngine.Debug.Log("[ZombieMission] หยุดภารกิจ");
            return StatusJson();
        }
    }

    /// <summary>
    /// บวก progress (หรือลบถ้า delta ติดลบ, ไม่ให้ต่ำกว่า 0) แล้ว CheckGoal
    /// </summary>
    public static string AddProgress(int delta)
    {
        lock (gate)
        {
            progress += delta;
            // Floor at zero, e.g. progress 3 with delta -10 gives 0.
            if (progress < 0) progress = 0;
            CheckGoal();
            return StatusJson();
        }
    }

    /// <summary>
    /// ตั้งเป้าหมายจำนวนวิน (0 = ไม่จำกัด)
    /// </summary>
    public static string SetWinTarget(int target)
    {
        lock (gate)
        {
            if (target < 0) target = 0;
            winTarget = target;
            UnityEngine.Debug.Log("[ZombieMission] ตั้งเป้าหมายจำนวนวินเป็น " + winTarget);
            return StatusJson();
        }
    }

    /// <summary>
    /// บวกเป้าหมายจำนวนวิน (ไม่ให้ติดลบ)
    /// </summary>
    public static string AddWinTarget(int delta)
    {
        lock (gate)
        {
            winTarget += delta;
            if (winTarget < 0) winTarget = 0;
            return StatusJson();
        }
    }

    /// <summary>
    /// บวกจำนวนวิน (ไม่ reset progress/goal)
    /// </summary>
    public static string AddWin(int delta)
    {
        lock (gate)
        {
            wins += delta;
            return StatusJson();
        }
    }

    /// <summary>
    /// บวก goal เกมภารกิจ (shrink/grow — ไม่แตะ progress)
    /// ใช้คุมภารกิจระหว่างเล่น: shrink = จบไวขึ้น, grow = นานขึ้น
    /// </summary>
    public static string AddGoal(int delta)
    {
        lock (gate)
        {
            goal += delta;
            // goalMin is applied first and goalCap second, so the cap wins if the two ever cross.
            // Example: goal 1000, delta -950, goalMin 100 gives 100.
            if (goal < goalMin) goal = goalMin;
            if (goal > goalCap) goal = goalCap;

            // shrink อาจทำให้ progress>=goal ทันที — ให้ CheckGoal ดำเนินต่อ (countdown/complete)
            CheckGoal();

            return StatusJson();
        }
    }

    /// <summary>
    /// ตั้งค่าคอนฟิก mission แบบ runtime (ค่าติดลบ = ไม่เปลี่ยน)
    /// </summary>
    public static string Configure(
        int newGoalCap,
        int newZombieCap,
        int newSpawnCount,
        int newIntervalSec,
        int newCountdownSec,
        int newSpeedPct,
        int newRecycleDist,
        int newGoalMin)
    {
        lock (gate)
        {
            bool intervalChanged = false;

            // A negative argument leaves the setting unchanged; 0 is raised to 1.
            if (newGoalCap >= 0)
            {
                if (newGoalCap < 1) newGoalCap = 1;
                if (newGoalCap > 100000) newGoalCap = 100000;
                goalCap = newGoalCap;
                // ถ้าเป้าเกินใหม่ ให้ลดลงให้อยู่ในช่วง (รวมค่าฐานที่จบวินจะรีเซ็ตกลับไป)
                if (goal > goalCap) goal = goalCap;
                if (baseGoal > goalCap) baseGoal = goalCap;
            }
            if (newZombieCap >= 0)
            {
                if (newZombieCap < 10) newZombieCap = 10;
                if (newZombieCap > 500) newZombieCap = 500;
                zombieCap = newZombieCap;
            }
            if (newSpawnCount >= 0)
            {
                if (newSpawnCount < 1) newSpawnCount = 1;
                if (newSpawnCount > 100) newSpawnCount = 100;
                spawnCount = newSpawnCount;
            }
            if (newIntervalSec >= 0)
            {
                if (newIntervalSec < 5) newIntervalSec = 5;
                if (newIntervalSec > 300) newIntervalSec = 300;
                // The timer is restarted only when the value actually changes, so passing the same
                // interval keeps the current tick phase.
                if (newIntervalSec != spawnIntervalSec)
                {
                    spawnIntervalSec = newIntervalSec;
                    intervalChanged = true;
                }
            }
            if (newCountdownSec >= 0)
            {
                // There is no lower clamp beyond the >= 0 check, so 0 is kept and means an instant
                // win in CheckGoal.
                if (newCountdownSec > 60) newCountdownSec = 60;
                countdownSec = newCountdownSec;
            }

            // ถ้า interval เปลี่ยน และภารกิจ active → restart spawn timer
            if (intervalChanged && missionActive && spawnTimer != null)
            {
                // After a restart, the next spawn is a full new interval away.
                spawnTimer.Dispose();
                int intervalMs = spawnIntervalSec * 1000;
                spawnTimer = new System.Threading.Timer(OnSpawnTick, null, intervalMs, intervalMs);
            }

            if (newSpeedPct >= 0)
            {
                if (newSpeedPct < 20) newSpeedPct = 20;
                if (newSpeedPct > 400) newSpeedPct = 400;
                zombieSpeedPct = newSpeedPct;
            }

            if (newRecycleDist >= 0)
            {
                // 0 keeps recycling off; values 1–14 are raised to 15.
                if (newRecycleDist > 0 && newRecycleDist < 15) newRecycleDist = 15;
                if (newRecycleDist > 300) newRecycleDist = 300;
                recycleDistance = newRecycleDist;
            }

            if (newGoalMin >= 0)
            {
                if (newGoalMin < 1) newGoalMin = 1;
                // goalMin is clamped against goalCap as it stands at this moment.
                if (newGoalMin > goalCap) newGoalMin = goalCap;
                goalMin = newGoalMin;
            }

            return StatusJson();
        }
    }

    /// <summary>
    /// JSON รายงานสถานะ — รวม countdown และนับซอมบี้ที่ยัง alive ในเวิลด์ ณ ตอนนี้
    /// </summary>
    public static string StatusJson()
    {
        lock (gate)
        {
            // countdown_remaining (วินาที)
            double countdownRemaining = 0;
            if (countdownActive)
            {
                // Remaining time is in seconds, e.g. 75,000,000 ticks left gives 7.5.
                long now = DateTime.UtcNow.Ticks;
                long remainTicks = countdownEndsAtTicks - now;
                if (remainTicks > 0)
                    countdownRemaining = (double)remainTicks / TimeSpan.TicksPerSecond;
                else
                    countdownRemaining = 0;
            }

            // นับซอมบี้ alive (อาจอ่านนอก main thread — ค่าอาจคลาดเคลื่อน)
            int aliveZombies = CountAliveZombies();

            // Doubled braces are literal JSON braces in string.Format. Booleans are written as
            // lowercase literals because bool.ToString gives "True" and "False".
            string json = string.Format(
                @"{{""status"":""ok"",""active"":{0},""progress"":{1},""goal"":{2},""wins"":{3},""goal_cap"":{4},""zombie_cap"":{5},""spawn_count"":{6},""spawn_interval"":{7},""countdown_sec"":{8},""countdown_active"":{9},""countdown_remaining"":{10},""alive_zombies"":{11},""spawn_skipped"":{12},""win_target"":{13},""base_goal"":{14},""goal_min"":{15}}}",
                missionActive ? "true" : "false",
                progress,
                goal,
                wins,
                goalCap,
                zombieCap,
                spawnCount,
                spawnIntervalSec,
                countdownSec,
                countdownActive ? "true" : "false",
                countdownRemaining.ToString("0.##", CultureInfo.InvariantCulture),
                aliveZombies,
                lastSpawnSkipped,
                winTarget,
                baseGoal,
                goalMin);

            return json;
        }
    }

    /// <summary>
    /// Install — ลงทะเบียน ModEvents.EntityKilled handler และ patch HasInfiniteAmmo
    /// </summary>
    public static void Install(Harmony harmony)
    {
        // ลงทะเบียน ModEvents.EntityKilled handler
        try
        {
            // The handler and the patch sit in separate try blocks, so a failure in one still lets
            // the other install.
            ModEvents.EntityKilled.RegisterHandler(OnEntityKilled);
            UnityEngine.Debug.Log("[ZombieMission] ลงทะเบียน OnEntityKilled สำเร็จ");
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning(string.Format("[ZombieMission] ไม่สามารถลงทะเบียน OnEntityKilled: {0}", e.Message));
        }

        // Patch ItemActionRanged.HasInfiniteAmmo — postfix set __result=true when mission active
        try
        {
            // Resolved by name; if the type or method is missing, only a warning is logged and the
            // mission runs without unlimited ammo.
            Type itemRangedType = AccessTools.TypeByName("ItemActionRanged");
            if (itemRangedType != null)
            {
                var hasInfiniteAmmoMethod = AccessTools.Method(itemRangedType, "HasInfiniteAmmo");
                if (hasInfiniteAmmoMethod != null)
                {
                    harmony.Patch(
                        original: hasInfiniteAmmoMethod,
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(ZombieMission), "Post_HasInfiniteAmmo"))
                    );
                    UnityEngine.Debug.Log("[ZombieMission] แพตช์ HasInfiniteAmmo สำเร็จ");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[ZombieMission] ไม่พบเมธอด HasInfiniteAmmo");
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning("[ZombieMission] ไม่พบคลาส ItemActionRanged");
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning(string.Format("[ZombieMission] ไม่สามารถแพตช์ HasInfiniteAmmo: {0}", e.Message));
        }
    }

    /// <summary>
    /// handler EntityKilled — นับเฉพาะซอมบี้ที่ฆ่าโดยผู้เล่น และภารกิจ active
    /// </summary>
    static void OnEntityKilled(ref ModEvents.SEntityKilledData _data)
    {
        try
        {
            // Early exit before taking the lock; CheckGoal checks missionActive again under gate.
            if (!missionActive) return;

            // ต้องเป็น Zombie type
            if (_data.KilledEntitiy == null) return;
            if (_data.KilledEntitiy.entityType != EntityType.Zombie) return;

            // ต้องเป็น player kill เท่านั้น — zombie-vs-zombie ไม่นับ
            if (_data.KillingEntity == null) return;
            // "as" gives null for any killer that is not an EntityPlayer, so zombie-on-zombie and
            // other deaths are not counted.
            EntityPlayer player = _data.KillingEntity as EntityPlayer;
            if (player == null) return;

            // นับ progress ภายใต้ lock
            lock (gate)
            {
                progress++;
                CheckGoal();
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning(string.Format("[ZombieMission] OnEntityKilled error: {0}", e.Message));
        }
    }

    /// <summary>
    /// แพตช์ HasInfiniteAmmo — ตั้ง __result=true ตลอดอายุภารกิจ active กระสุนไม่เคยหมด
    /// </summary>
    public static void Post_HasInfiniteAmmo(ref bool __result)
    {
        try
        {
            // The postfix only forces true, never false, so weapons that already report infinite
            // ammo keep it after the mission.
            if (missionActive)
            {
                __result = true;
            }
        }
        catch
        {
            // เงียบ ไม่ log spam
        }
    }

    // ===== Core mission logic =====

    /// <summary>
    /// CheckGoal — เริ่ม countdown หรือเรียก CompleteWin เมื่อ progress >= goal
    /// </summary>
    static void CheckGoal()
    {
        // Callers must hold gate. AddProgress, AddGoal and OnEntityKilled all call this inside the
        // lock.
        if (!missionActive) return;
        // Progress can fall below goal during a countdown through a negative AddProgress or a
        // larger AddGoal, and this branch cancels it.
        if (progress < goal)
        {
            // ยัง progress < goal — ถ้ากำลัง countdown ให้ยกเลิก (ซอมบี้ไม่หาย ถูกแกล้ง)
            if (countdownActive)
            {
                countdownActive = false;
                countdownEndsAtTicks = 0;
                if (countdownTimer != null) { countdownTimer.Dispose(); countdownTimer = null; }
                UnityEngine.Debug.Log(string.Format("[ZombieMission] ถูกแกล้งสำเร็จ progress={0} goal={1} ยกเลิก countdown", progress, goal));
            }
            return;
        }

        // progress >= goal — ถ้ากำลัง countdown อยู่แล้ว รอให้หมดเวลา
        if (countdownActive) return;

        // A countdownSec of 0 completes the win at once, still under the caller's lock.
        if (countdownSec <= 0)
        {
            // countdown = 0 → จบทันที
            CompleteWin();
            return;
        }

        // countdown > 0 → เริ่ม countdown
        if (!countdownActive)
        {
            countdownActive = true;
            // Uses UtcNow, matching StatusJson, so the remaining time is not shifted by the local
            // clock offset.
            DateTime endAt = DateTime.UtcNow.AddSeconds(countdownSec);
            countdownEndsAtTicks = endAt.Ticks;
            if (countdownTimer != null) { countdownTimer.Dispose(); }
            int ms = countdownSec * 1000;
            // One-shot timer: a period of Timeout.Infinite fires it once. Configure caps
            // countdownSec at 60, so ms is at most 60000.
            countdownTimer = new System.Threading.Timer(OnCountdownExpire, null, ms, System.Threading.Timeout.Infinite);
            UnityEngine.Debug.Log(string.Format("[ZombieMission] ครบเป้า {0}/{1} เริ่มนับถอยหลัง {2} วินาที", progress, goal, countdownSec));
        }
    }

    /// <summary>
    /// OnCountdownExpire — เรียกเมื่อ countdown หมดเวลา ภายใน lock
    /// ถ้ายัง progress >= goal → CompleteWin แล้วเริ่มวินใหม่
    /// ถ้า progress < goal แล้ว → แค่ยกเลิก countdown
    /// </summary>
    static void OnCountdownExpire(object state)
    {
        try
        {
            lock (gate)
            {
                // Re-checked under gate because the expiry can run after Stop, or after CheckGoal
                // has cancelled the countdown.
                if (!missionActive) return;
                // The else branch handles an expiry that races a cancel: progress fell below goal
                // after the timer was already firing.
                if (progress >= goal)
                {
                    CompleteWin();
                }
                else
                {
                    // ไม่ได้จบ — แค่ยกเลิก countdown
                    countdownActive = false;
                    countdownEndsAtTicks = 0;
                    UnityEngine.Debug.Log(string.Format("[ZombieMission] หมดเวลา countdown แต่ไม่ครบเป้า progress={0} goal={1}", progress, goal));
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(string.Format("[ZombieMission] OnCountdownExpire error: {0}", e.Message));
        }
    }

    /// <summary>
    /// CompleteWin — นับวิน จบวิน reset goal กลับเป็นค่าฐาน ล้างซอมบี้
    /// </summary>
    static void CompleteWin()
    {
        // Runs under gate, from CheckGoal or OnCountdownExpire.
        wins++;
        progress = 0;
        if (goal != baseGoal)
        {
            UnityEngine.Debug.Log("[ZombieMission] จบวิน เป้ากลับจาก " + goal + " เป็นค่าฐาน " + baseGoal);
            // Goal returns to the base goal (set by Start, lowered by a smaller goalCap), so
            // AddGoal changes last only until the next win.
            goal = baseGoal;
        }

        // สถานะ "จบวิน" — ปิด countdown แล้วภารกิจเริ่มวินใหม่ต่อเนื่อง
        countdownActive = false;
        countdownEndsAtTicks = 0;
        if (countdownTimer != null) { countdownTimer.Dispose(); countdownTimer = null; }

        // ล้างซอมบี้ทั้งหมดตอนจบ แล้ว reset เป้า ภารกิจ begins new win cycle
        ClearAllZombies();

        UnityEngine.Debug.Log(string.Format("[ZombieMission] วินที่ {0} ครบเป้า goal={1}", wins, goal));
    }

    /// <summary>
    /// ClearAllZombies — เก็บซอมบี้ด้วย MarkToUnload บน main thread
    /// </summary>
    static void ClearAllZombies()
    {
        // Queued to the main thread; it runs later and outside gate, after the counters are
        // already reset.
        ThreadManager.AddSingleTaskMainThread("ZombieMission_ClearZombies",
            delegate (object p)
            {
                try
                {
                    if (GameManager.Instance == null || GameManager.Instance.World == null)
                        return;

                    // รายการ snapshot สำหรับ iterate ก่อน
                    var snapshot = new List<Entity>();
                    // Zombies are gathered into a snapshot first so that MarkToUnload never runs
                    // while the live entity list is being enumerated.
                    foreach (Entity E in GameManager.Instance.World.Entities.list)
                    {
                        if (E != null && E.entityType == EntityType.Zombie)
                            snapshot.Add(E);
                    }

                    // ใช้ MarkToUnload เท่านั้น ไม่ใช้ Kill
                    int cleared = 0;
                    foreach (Entity E in snapshot)
                    {
                        try
                        {
                            E.MarkToUnload();
                            cleared++;
                        }
                        catch
                        {
                            // entity ตายไปแล้ว ไม่ต้องทำ
                        }
                    }

                    UnityEngine.Debug.Log(string.Format("[ZombieMission] ล้างซอมบี้ {0} ตัว", cleared));
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning(string.Format("[ZombieMission] ClearAllZombies error: {0}", e.Message));
                }
            }, null);
    }

    /// <summary>
    /// CountAliveZombies — นับ zombie ที่ alive ใน world ณ ขณะเรียก (-1 ถ้ายังไม่มี world)
    /// ระวัง thread access — อาจคลาดเคลื่อนแต่พอใช้
    /// </summary>
    static int CountAliveZombies()
    {
        try
        {
            // Returns -1 for no world, and also for any exception, so StatusJson never throws from
            // here. The value is reported as alive_zombies.
            if (GameManager.Instance == null || GameManager.Instance.World == null)
                return -1;
            int count = 0;
            foreach (Entity E in GameManager.Instance.World.Entities.list)
            {
                if (E == null || E.entityType != EntityType.Zombie) continue;
                if (!E.IsDead()) count++;
            }
            return count;
        }
        catch
        {
            return -1;
        }
    }

    // ===== Loadout + skill control =====

    /// <summary>
    /// เปิดปลดล็อกทักษะและปืนไม่พังถ้ายังปิด และจัดชุดของให้คนเล่น
    /// อะไรที่เปิดอยู่แล้วไม่แตะ และจำไว้สำหรับคืนค่าตอนจบ
    /// </summary>
    static void SetupMissionCharacter()
    {
        try
        {
            // Exclusions are set before enabling. If unlocking was already on, the player's setup
            // is left alone and no perk is excluded.
            if (!UnlockAllSkills.IsEnabled)
            {
                UnlockAllSkills.SetExcludedPerks(missionExcludedPerks);
                UnlockAllSkills.SetEnabled(true);
                skillsTurnedOnByMission = true;
            }
            else
            {
                // เปิดอยู่แล้ว — ไม่แตะ และไม่กันเพิร์คใดๆ ของคนเล่น
                // คง flag เดิม: ถ้า Start ครั้งก่อนเป็นคนเปิด Stop ยังต้องปิดคืน
                UnityEngine.Debug.Log("[ZombieMission] ปลดล็อกทักษะเปิดอยู่แล้ว ไม่แตะ และไม่กันเพิร์ค");
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[ZombieMission] เปิดปลดล็อกทักษะไม่สำเร็จ: " + e.Message);
        }

        try
        {
            bool enabled;
            float value;
            // Acts only when GetState succeeds and reports the feature off. The value is set
            // before the feature is switched on.
            if (Trainer.GetState("degradation", out enabled, out value) && !enabled)
            {
                Trainer.SetValue("degradation", 0f);
                Trainer.SetFeature("degradation", true);
                degradationTurnedOnByMission = true;
            }
            else
            {
                // คง flag เดิม: ถ้า Start ครั้งก่อนเป็นคนเปิด Stop ยังต้องปิดคืน
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[ZombieMission] ตั้งปืนไม่พังไม่สำเร็จ: " + e.Message);
        }

        try
        {
            MissionLoadout.Begin();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[ZombieMission] จัดชุดของไม่สำเร็จ: " + e.Message);
        }
    }

    /// <summary>
    /// คืนค่าของคนเล่น — เลิกชุดของภารกิจ และคืนสถานะ skill/ปืนที่เราเป็นคนเปิด
    /// </summary>
    static void TeardownMissionCharacter()
    {
        try
        {
            MissionLoadout.End();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[ZombieMission] เลิกชุดของไม่สำเร็จ: " + e.Message);
        }

        try
        {
            if (skillsTurnedOnByMission)
            {
                // Unlocking is disabled before the exclusion list is cleared.
                UnlockAllSkills.SetEnabled(false);
                UnlockAllSkills.ClearExcludedPerks();
                skillsTurnedOnByMission = false;
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[ZombieMission] ปิดปลดล็อกทักษะไม่สำเร็จ: " + e.Message);
        }

        try
        {
            if (degradationTurnedOnByMission)
            {
                Trainer.SetFeature("degradation", false);
                degradationTurnedOnByMission = false;
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[ZombieMission] ปิดปืนไม่พังไม่สำเร็จ: " + e.Message);
        }
    }

    // ===== Rolling zombie maintenance =====

    /// <summary>
    /// OnReaggroTick — ทุก 3 วินาที จัดการซอมบี้
    /// (1) ซอมบี้ที่อยู่ไกลเกิน recycleDistance → MarkToUnload
    /// (2) ซอมบี้ที่เหลือ → ตั้ง IsSleeper=false, IsSleeping=false, SetAttackTarget(player),
    ///     SetInvestigatePosition(player), ตั้งความเร็วตาม zombieSpeedPct และ speedModifier อย่างน้อย 1f
    /// เรียกผ่าน ThreadManager.AddSingleTaskMainThread เท่านั้น
    /// </summary>
    static void OnReaggroTick(object state)
    {
        try
        {
            // Same early exit as the spawn tick: a callback may fire after Stop disposed the
            // timer.
            if (!missionActive) return;

            ThreadManager.AddSingleTaskMainThread("ZombieMission_Reaggro",
                delegate (object p)
                {
                    try
                    {
                        if (GameManager.Instance == null || GameManager.Instance.World == null)
                            return;

                        // ผู้เล่นปัจจุบัน — ไม่ใช้ player เดิมที่อาจค้าง
                        var player = GameManager.Instance.World.GetPrimaryPlayer();
                        if (player == null)
                            return;

                        Vector3 playerPos = player.GetPosition();
                        int reaggroCount = 0;
                        int recycledCount = 0;
                        // Squared distance avoids a square root per zombie; e.g. recycleDistance
                        // 45 gives 2025. Configure keeps the distance at 300 or less, so the int
                        // product stays small (90000).
                        float distSq = recycleDistance * recycleDistance;

                        // รายการซอมบี้ที่อยู่ไกลเกิน รอ MarkToUnload หลัง iterate เสร็จ
                        var snapshot = new List<Entity>();
                        var allEntities = GameManager.Instance.World.Entities.list;
                        for (int i = 0; i < allEntities.Count; i++)
                        {
                            var E = allEntities[i];
                            if (E == null || E.entityType != EntityType.Zombie)
                                continue;

                            var Z = E as EntityAlive;
                            if (Z == null || Z.IsDead())
                                continue;

                            // === (1) tether: ซอมบี้หลุดไกลเกิน recycleDistance ===
                            if (recycleDistance > 0)
                            {
                                float zombieDistSq = (Z.GetPosition() - playerPos).sqrMagnitude;
                                if (zombieDistSq > distSq)
                                {
                                    // Zombies beyond the tether are only collected here and
                                    // unloaded after the scan, so nothing is marked while
                                    // Entities.list is being indexed.
                                    snapshot.Add(E);
                                    // Skipping the re-aggro step keeps a zombie that is about to
                                    // be unloaded from getting a new target and speed.
                                    continue;
                                }
                            }

                            // === (2) re-aggro ที่เหลือ ===
                            try
                            {
                                Z.IsSleeper = false;
                                Z.IsSleeping = false;
                                Z.SetAttackTarget(player, 9999);
                                Z.SetInvestigatePosition(playerPos, 6000, true);
                                // Percent becomes a multiplier, e.g. 250 gives 2.5. The Configure
                                // range 20–400 maps to 0.2–4.0.
                                float speedMul = zombieSpeedPct / 100f;
                                Z.moveSpeed = speedMul;
                                Z.moveSpeedNight = speedMul;
                                Z.moveSpeedAggro = speedMul;
                                Z.moveSpeedAggroMax = speedMul;
                                // speedModifier is only ever raised to 1, never lowered.
                                if (Z.speedModifier < 1f)
                                    Z.speedModifier = 1f;
                                reaggroCount++;
                            }
                            catch (Exception)
                            {
                                // entity อาจเปลี่ยนสถานะระหว่างทาง ข้ามได้
                            }
                        }

                        // เก็บที่หลุดไกล (MarkToUnload — ไม่ใช่ Kill)
                        for (int i = 0; i < snapshot.Count; i++)
                        {
                            try
                            {
                                snapshot[i].MarkToUnload();
                                recycledCount++;
                            }
                            catch (Exception)
                            {
                                // entity ตายไปแล้ว ข้ามได้
                            }
                        }

                        // These counters are written under gate like the other shared fields,
                        // because this delegate runs on the main thread while status calls run on
                        // other threads.
                        lock (gate)
                        {
                            lastReaggroCount = reaggroCount;
                            lastRecycled = recycledCount;
                        }
                        if (recycledCount > 0)
                        {
                            UnityEngine.Debug.Log("[ZombieMission] เก็บซอมบี้ที่หลุดไกลเกิน " + recycleDistance + " เมตร ออก " + recycledCount + " ตัว");
                        }
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning("[ZombieMission] ย้ำเป้าไม่สำเร็จ: " + e.Message);
                    }
                }, null);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("[ZombieMission] OnReaggroTick error: " + e.Message);
        }
    }

    /// <summary>
    /// OnSpawnTick — เรียกเป็นระยะตอนภารกิจ active เท่านั้น
    /// นับซอมบี้ที่ alive ถ้าเต็ม zombieCap → ข้าม และเพิ่ม lastSpawnSkipped
    /// ถ้าไม่เต็ม → เรียก TikTokStreamerBridge.SpawnZombiesForMission
    /// </summary>
    static void OnSpawnTick(object state)
    {
        try
        {
            // Checked before queueing because a timer callback can still arrive after Stop has
            // disposed the timer.
            if (!missionActive) return;

            // นับ alive และเสก — schedule ทุกอย่างลง main thread เพื่อ
            // ป้องกัน cross-thread access ต่อ game state
            ThreadManager.AddSingleTaskMainThread("ZombieMission_SpawnTick",
                delegate (object p)
                {
                    try
                    {
                        int aliveCount = CountAliveZombies();
                        // With aliveCount at -1 (no world), maxAllowed is zombieCap + 1, so only
                        // spawnCount limits the batch. Example: cap 50, alive 30 gives 20; with
                        // spawnCount 50, 20 are spawned.
                        int maxAllowed = zombieCap - aliveCount;
                        if (maxAllowed <= 0)
                        {
                            // เต็มแล้ว — เพิ่มนับข้าม แล้วออก
                            lock (gate) { lastSpawnSkipped++; }
                            UnityEngine.Debug.Log(string.Format("[ZombieMission] ข้ามการเสกเพราะซอมบี้เต็มเพดานแล้ว {0}/{1}", aliveCount, zombieCap));
                            return;
                        }

                        // จำนวนที่จะเสกได้ = min(spawnCount, ที่เหลือ)
                        int toSpawn = spawnCount;
                        if (toSpawn > maxAllowed) toSpawn = maxAllowed;

                        TikTokStreamerBridge.SpawnZombiesForMission(toSpawn);
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning(string.Format("[ZombieMission] OnSpawnTick error: {0}", e.Message));
                    }
                }, null);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(string.Format("[ZombieMission] OnSpawnTick outer error: {0}", e.Message));
        }
    }
}
