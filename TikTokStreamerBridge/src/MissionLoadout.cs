/*
 * Keeps four fixed hotbar slots stocked while a mission runs and clears injury buffs when the
 * player uses a first-aid kit. Begin resets the counters, queues one fill and starts a timer whose
 * callback OnTopUp queues another fill every interval until End clears the active flag and
 * disposes the timer. Each fill runs as a main-thread task that reads the primary player's
 * inventory, replaces any slot that is empty, holds the wrong item or is below target, and records
 * the counts that StatusJson reports. RandomGun swaps the gun in slot 1 and rewrites that slot's
 * item name so later fills keep the new gun. The fields shared between the timer thread, callers
 * and main-thread tasks are guarded by gate.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;

// All loadout/inventory modification goes through the main-thread task queue
// for thread safety.
public static class MissionLoadout
{
    // Top-up the resupply slots every 5s while mission is active
    static object gate = new object();
    /// <summary>
    /// Set by Begin and cleared by End, always under gate; OnTopUp queues a fill only while it is
    /// true.
    /// </summary>
    static bool active = false;
    /// <summary>
    /// Fires OnTopUp on a thread-pool thread; Begin disposes any earlier timer before creating a
    /// new one, so repeated Begin calls leave only one running.
    /// </summary>
    static Timer topUpTimer = null;
    static int topUpIntervalMs = 5000;
    /// <summary>
    /// Counts fill passes that refilled at least one slot, not items added; reset to 0 by Begin and
    /// reported by End and StatusJson.
    /// </summary>
    static int refillCount = 0;
    /// <summary>
    /// -1 means no baseline yet, so the first fill after Begin can never be read as a kit being
    /// used.
    /// </summary>
    static int lastFirstAidCount = -1;
    /// <summary>
    /// Incremented only when a cure removes at least one buff; reset by Begin.
    /// </summary>
    static int cureCount = 0;
    /// <summary>
    /// Removes every listed injury buff the player currently has; called from the fill task when
    /// the first-aid-kit count has dropped since the last pass.
    /// </summary>
    private static void CureAllInjuries(EntityPlayerLocal player)
    {
        try
        {
            if (player == null || player.Buffs == null) return;

            int cleared = 0;
            for (int i = 0; i < injuryBuffs.Length; i++)
            {
                // Each buff is removed in its own try, so one failing name does not stop the rest
                // of the list.
                try
                {
                    if (player.Buffs.HasBuff(injuryBuffs[i]))
                    {
                        player.Buffs.RemoveBuff(injuryBuffs[i], -1, true);
                        cleared++;
                    }
                }
                catch (Exception) { /* skip */ }
            }
            if (cleared > 0)
            {
                cureCount++;
                Debug.Log("[MissionLoadout] ใช้ชุดปฐมพยาบาล ล้างสถานะบาดเจ็บ " + cleared + " อย่าง");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MissionLoadout] ล้างสถานะไม่สำเร็จ: " + ex.Message);
        }
    }
    // Known injury buff names (from 7DtD alive buff list). Buffs already on
    // the player are cleared when the kit is used.
    static string[] injuryBuffs = {
        "buffInjuryBleeding", "buffInjuryBleedingOne", "buffInjuryBleedingTwo",
        "buffInjuryBleedingBarbedWire", "buffInjuryAbrasion",
        "buffInjuryConcussion", "buffInjuryConcussionBlur", "buffInjuryConcussionGetsWorse",
        "buffInjurySlow", "buffInjuryUnconscious",
        "buffLegBroken", "buffLegSprained", "buffArmBroken", "buffArmSprained",
        "buffArmGetsWorse", "buffLegGetsWorse", "buffBrokenLimbStatus",
        "buffInfectionMain", "buffInfectionCatch", "buffInfectionGetsWorse"
    };
    // Last known item counts per slot, so the UI can show progress
    static Dictionary<int, int> lastSlotCounts = new Dictionary<int, int>();
    /// <summary>
    /// Consecutive failed fill passes; limits warnings to the first few and returns to 0 after a
    /// pass that completes.
    /// </summary>
    static int applyErrorCount = 0;
    /// <summary>
    /// One hotbar slot to keep filled: zero-based index, item name, stack size to restore and
    /// quality passed to MakeItem.
    /// </summary>
    private class LoadoutSlot
    {
        public int slotIndex;
        public string itemName;
        public int targetCount;
        public int quality;
        public LoadoutSlot(int slot, string item, int count, int qual)
        {
            slotIndex = slot;
            itemName = item;
            targetCount = count;
            quality = qual;
        }
    }
    /// <summary>
    /// Indexes are zero-based while log and JSON text shows index + 1. Quality 1 leaves the item's
    /// default quality, because MakeItem only sets quality above 1.
    /// </summary>
    static LoadoutSlot[] loadoutSlots = {
        new LoadoutSlot(0, "gunMGT1AK47", 1, 6),      // Slot 1: AK-47
        new LoadoutSlot(1, "medicalBandage", 20, 1),  // Slot 2: ผ้าพันแผล
        new LoadoutSlot(2, "drugAntibiotics", 20, 1), // Slot 3: ยาฆ่าเชื้อ
        new LoadoutSlot(3, "medicalFirstAidKit", 20, 1) // Slot 4: ชุดปฐมพยาบาล
    };
    // All guns available
    static string[] allGuns = {
        "gunHandgunT0PipePistol", "gunHandgunT1Pistol", "gunHandgunT2Magnum44",
        "gunHandgunT3DesertVulture", "gunHandgunT3SMG5",
        "gunMGT0PipeMachineGun", "gunMGT1AK47", "gunMGT2TacticalAR", "gunMGT3M60",
        "gunRifleT0PipeRifle", "gunRifleT1HuntingRifle", "gunRifleT2LeverActionRifle",
        "gunRifleT3SniperRifle",
        "gunShotgunT0PipeShotgun", "gunShotgunT1DoubleBarrel", "gunShotgunT2PumpShotgun",
        "gunShotgunT3AutoShotgun"
    };
    // ========== PUBLIC APIs ==========
    public static string Begin()
    {
        try
        {
            lock (gate)
            {
                // Resets all per-mission counters, so a second Begin starts the refill count and
                // first-aid baseline over.
                active = true;
                refillCount = 0;
                cureCount = 0;
                lastFirstAidCount = -1;
                applyErrorCount = 0;
                lastSlotCounts.Clear();
                // ช่อง 1 กลับเป็น AK-47 ทุกครั้งที่เริ่ม (RandomGun เปลี่ยนปืนที่ top-up เติมไว้)
                loadoutSlots[0].itemName = "gunMGT1AK47";
                // First apply immediately
                ApplyLoadout();
                // Then start timer for recurring top-up
                // Set holding item to slot 0 (AK-47)
                ThreadManager.AddSingleTaskMainThread("MissionLoadout_SetHolding", (object _p) =>
                {
                    try
                    {
                        var player = GameManager.Instance.World.GetPrimaryPlayer();
                        if (player != null && player.inventory != null)
                        {
                            player.inventory.SetHoldingItemIdx(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[MissionLoadout] ไม่สามารถสั่งให้ถือช่อง 1: {ex.Message}");
                    }
                }, null);
                // Disposing first stops the previous timer's callbacks, so only the new one fires.
                if (topUpTimer != null)
                {
                    topUpTimer.Dispose();
                }
                // The first timed top-up comes one interval after the immediate fill, e.g. at 5000
                // ms and then every 5000 ms.
                topUpTimer = new Timer(OnTopUp, null, topUpIntervalMs, topUpIntervalMs);
                Debug.Log("[MissionLoadout] เริ่มจัดชุดภารกิจ");
                return "จัดชุดภารกิจให้แล้ว: AK-47 + ของรักษา 3 ชนิด";
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MissionLoadout] Begin error: {ex.Message}");
            return "เกิดข้อผิดพลาดในการเริ่มจัดชุด";
        }
    }
    public static string End()
    {
        try
        {
            lock (gate)
            {
                // Clearing the flag under gate makes any timer callback already running return
                // before queueing a fill; items already given stay in the inventory.
                active = false;
                if (topUpTimer != null)
                {
                    topUpTimer.Dispose();
                    topUpTimer = null;
                }
                Debug.Log($"[MissionLoadout] หยุดจัดชุด เติมไปแล้ว {refillCount} ครั้ง");
                return $"หยุดจัดชุดแล้ว (เติมไป {refillCount} ครั้ง) ของยังคงอยู่กับผู้เล่น";
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MissionLoadout] End error: {ex.Message}");
            return "เกิดข้อผิดพลาดในการหยุดจัดชุด";
        }
    }
    /// <summary>
    /// Reads the current slot-1 gun on the main thread, waits up to 500 ms, picks a different gun
    /// from allGuns, then queues a task that puts it in slot 1 at quality 6, selects it and points
    /// slot 0 of the loadout at it.
    /// </summary>
    public static string RandomGun()
    {
        try
        {
            // Stays null if the read task fails, finds no player or has not run when the wait
            // ends; no gun name equals null, so the first draw is then accepted.
            string currentGun = null;
            // First, find current gun synchronously (wait for task completion)
            ThreadManager.AddSingleTaskMainThread("MissionLoadout_ReadCurrentGun", (object _p) =>
            {
                try
                {
                    var player = GameManager.Instance.World.GetPrimaryPlayer();
                    if (player != null && player.inventory != null)
                    {
                        var stack = player.inventory.GetItem(0);
                        if (stack != null && !stack.IsEmpty())
                        {
                            var it = stack.itemValue.ItemClass;
                            if (it != null)
                            {
                                currentGun = it.GetItemName();
                            }
                        }
                    }
                }
                catch { }
            }, null);
            // Wait for the task to complete (with timeout)
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            // Queued after the read task so the wait ends once the queue reaches this point; the
            // read itself is not checked.
            ThreadManager.AddSingleTaskMainThread("MissionLoadout_ReadCurrentGun_Signal", (object _p) =>
            {
                try
                {
                    waitHandle.Set();
                }
                catch (ObjectDisposedException) { }
            }, null);
            // Returns after 500 ms even if unsignalled; the handle is then disposed, and a late
            // Set throws ObjectDisposedException, which the task catches.
            waitHandle.WaitOne(500);
            waitHandle.Dispose();
            // Random pick, different from current if possible
            System.Random rnd = new System.Random();
            string finalGun = null;
            // Up to five draws to avoid the current gun; with 17 guns the chance all five match it
            // is (1/17)^5.
            for (int tries = 0; tries < 5; tries++)
            {
                string candidate = allGuns[rnd.Next(allGuns.Length)];
                if (candidate != currentGun)
                {
                    finalGun = candidate;
                    break;
                }
            }
            if (finalGun == null)
            {
                finalGun = allGuns[rnd.Next(allGuns.Length)]; // accept possible duplicate if can't find different
            }
            // The swap is only queued, so the returned message names the chosen gun before it is
            // actually in the inventory.
            ThreadManager.AddSingleTaskMainThread("MissionLoadout_ApplyRandomGun", (object _p) =>
            {
                try
                {
                    var player = GameManager.Instance.World.GetPrimaryPlayer();
                    if (player != null && player.inventory != null)
                    {
                        var item = MakeItem(finalGun, 6);
                        if (item != null)
                        {
                            // The new stack replaces whatever is in slot 1; if MakeItem finds no
                            // such gun the slot and loadout are left as they were.
                            var stack = new ItemStack(item, 1);
                            player.inventory.SetItem(0, stack);
                            player.inventory.SetHoldingItemIdx(0);
                            // top-up เติมปืนใหม่นี้ในช่อง 1 แทน AK-47 (ไม่งั้นรอบถัดไปเปลี่ยนกลับ)
                            lock (gate) { loadoutSlots[0].itemName = finalGun; }
                            Debug.Log($"[MissionLoadout] สุ่มปืนใหม่: {finalGun}");
                        }
                        else
                        {
                            Debug.LogWarning($"[MissionLoadout] ไม่พบปืน {finalGun} ในระบบ");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[MissionLoadout] RandomGun apply error: {ex.Message}");
                }
            }, null);
            // Return message with Thai gun name if available
            string gunName = finalGun;
            // Order matters because names are matched by substring. "AK47", "M60" and
            // "SniperRifle" must be tested before the generic "Shotgun" and "Rifle" checks, and
            // "SMG" before "Handgun" (gunHandgunT3SMG5).
            if (finalGun.Contains("AK47")) gunName = "AK-47";
            else if (finalGun.Contains("M60")) gunName = "M60";
            else if (finalGun.Contains("SniperRifle")) gunName = "ปืนซุ่มยิง";
            else if (finalGun.Contains("Shotgun")) gunName = "ปืนลูกซอง";
            else if (finalGun.Contains("SMG")) gunName = "ปืนกลมือ";
            else if (finalGun.Contains("Pistol") || finalGun.Contains("Handgun")) gunName = "ปืนพก";
            else if (finalGun.Contains("Rifle")) gunName = "ปืนไรเฟิล";
            else if (finalGun.Contains("TacticalAR")) gunName = "ปืนจู่โจม";
            // A gun that matches none of the checks, such as gunMGT0PipeMachineGun, keeps its
            // internal name, so the message shows that name twice.
            return $"สุ่มปืนใหม่: {gunName} ({finalGun})";
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MissionLoadout] RandomGun error: {ex.Message}");
            return "เกิดข้อผิดพลาดในการสุ่มปืน";
        }
    }
    /// <summary>
    /// Builds the status JSON by hand under gate, e.g. before the first fill completes each slot
    /// reads {"slot":1,"item":"gunMGT1AK47","target":1,"have":-1}. Item names are inserted as they
    /// are; every name in the tables is plain letters and digits.
    /// </summary>
    public static string StatusJson()
    {
        try
        {
            lock (gate)
            {
                string activeStr = active ? "true" : "false";
                // Build slot_counts array JSON
                string slotsJson = "";
                for (int i = 0; i < loadoutSlots.Length; i++)
                {
                    var slot = loadoutSlots[i];
                    // A slot with no entry yet, before the first completed fill after Begin,
                    // reports -1.
                    int haveCount = -1; // -1 = unknown
                    if (lastSlotCounts.ContainsKey(slot.slotIndex))
                    {
                        haveCount = lastSlotCounts[slot.slotIndex];
                    }
                    string slotObj = $"{{\"slot\":{slot.slotIndex + 1},\"item\":\"{slot.itemName}\",\"target\":{slot.targetCount},\"have\":{haveCount}}}";
                    if (i > 0) slotsJson += ",";
                    slotsJson += slotObj;
                }
                string json = $"{{\"status\":\"ok\",\"active\":{activeStr},\"refills\":{refillCount},\"slots\":[{slotsJson}]}}";
                return json;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MissionLoadout] StatusJson error: {ex.Message}");
            return "{\"status\":\"error\"}";
        }
    }
    // ========== INTERNAL ==========
    static void ApplyLoadout()
    {
        // Queues one fill pass on the main-thread task queue; the pass first checks for a used
        // kit, then refills slots, then publishes the counts.
        ThreadManager.AddSingleTaskMainThread("MissionLoadout_Apply", (object _p) =>
        {
            try
            {
                var player = GameManager.Instance.World.GetPrimaryPlayer();
                if (player == null || player.inventory == null)
                {
                    // While the player or inventory is missing, only the first three skipped
                    // passes log a warning.
                    if (applyErrorCount < maxErrorsBeforeWarn)
                    {
                        applyErrorCount++;
                        Debug.LogWarning("[MissionLoadout] ยังหาผู้เล่นหรือกระเป๋าไม่เจอ ข้ามรอบนี้");
                    }
                    return;
                }
                // Track new counts and whether any refill happened
                Dictionary<int, int> newCounts = new Dictionary<int, int>();
                bool didRefill = false;
                // Detect first-aid-kit USE (count dropped since last loop) -> cure
                try
                {
                    var kitStack = player.inventory.GetItem(3); // slot 4 = first aid kit
                    int kitNow = 0;
                    if (kitStack != null && !kitStack.IsEmpty())
                        kitNow = kitStack.count;
                    // Example: the baseline is 20 and the slot now holds 19, so a kit was used and
                    // injuries are cleared before the slot is filled back to 20.
                    if (lastFirstAidCount >= 0 && kitNow < lastFirstAidCount)
                    {
                        // Used a kit (count went down) -> clear injuries now
                        CureAllInjuries(player);
                    }
                    // Baseline for now; once the refill below has run it becomes the refilled
                    // count, so a kit used right after a refill is seen on the next tick.
                    lastFirstAidCount = kitNow;
                }
                catch (Exception) { }
                // Each slot is handled in its own try, so a failure on one slot leaves the others
                // to be filled.
                foreach (var slot in loadoutSlots)
                {
                    try
                    {
                        var stack = player.inventory.GetItem(slot.slotIndex);
                        bool needFill = false;
                        int currentCount = 0;
                        if (stack == null || stack.IsEmpty())
                        {
                            needFill = true;
                            currentCount = 0;
                        }
                        else
                        {
                            // Check if item matches
                            var itemClass = stack.itemValue.ItemClass;
                            // A different item in the slot counts as needing a fill, so it is
                            // replaced by a new stack of the loadout item; its count stays 0 here.
                            if (itemClass == null || itemClass.GetItemName() != slot.itemName)
                            {
                                needFill = true;
                            }
                            else
                            {
                                currentCount = stack.count;
                                // Example: 14 bandages against a target of 20 triggers a fill that
                                // sets the whole stack to 20 rather than adding 6.
                                if (currentCount < slot.targetCount)
                                {
                                    needFill = true;
                                }
                            }
                        }
                        if (needFill)
                        {
                            var item = MakeItem(slot.itemName, slot.quality);
                            if (item != null)
                            {
                                var newStack = new ItemStack(item, slot.targetCount);
                                player.inventory.SetItem(slot.slotIndex, newStack);
                                newCounts[slot.slotIndex] = slot.targetCount;
                                didRefill = true;
                            }
                            else
                            {
                                // If the item cannot be made, the count seen in the slot is
                                // recorded and the slot is left alone.
                                newCounts[slot.slotIndex] = currentCount;
                            }
                        }
                        else
                        {
                            newCounts[slot.slotIndex] = currentCount;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[MissionLoadout] ไม่สามารถจัดช่อง {slot.slotIndex + 1}: {ex.Message}");
                        // -1 marks a slot whose check threw; StatusJson shows it as unknown.
                        newCounts[slot.slotIndex] = -1; // unknown
                    }
                }
                // The kit count after this tick's refill is the next tick's baseline.
                int kitAfter;
                // Only a known count from the first-aid slot replaces the baseline; a -1 leaves
                // the value read before refilling.
                if (newCounts.TryGetValue(3, out kitAfter) && kitAfter >= 0) lastFirstAidCount = kitAfter;
                // Update state
                lock (gate)
                {
                    // Update the counts we checked
                    lastSlotCounts = newCounts;
                    if (didRefill)
                    {
                        refillCount++;
                    }
                }
                applyErrorCount = 0; // reset on successful apply
            }
            catch (Exception ex)
            {
                // The count keeps rising across failing passes, but only failures up to
                // maxErrorsBeforeWarn are logged.
                applyErrorCount++;
                if (applyErrorCount <= maxErrorsBeforeWarn)
                {
                    Debug.LogWarning($"[MissionLoadout] ApplyLoadout error: {ex.Message}");
                }
            }
        }, null);
    }
    /// <summary>
    /// Timer callback on a pool thread: reads the active flag under gate, then queues a fill
    /// outside the lock, since queueing does not touch the shared state.
    /// </summary>
    static void OnTopUp(object state)
    {
        try
        {
            lock (gate)
            {
                if (!active) return;
            }
            ApplyLoadout();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[MissionLoadout] OnTopUp error: {ex.Message}");
        }
    }
    /// <summary>
    /// Looks up an item by name and sets its quality when above 1; returns null, after a warning,
    /// when the name is unknown or the lookup throws.
    /// </summary>
    private static ItemValue MakeItem(string name, int quality)
    {
        try
        {
            var val = ItemClass.GetItem(name, false);
            // A returned value with type 0 is treated the same as no item found.
            if (val == null || val.type == 0)
            {
                Debug.LogWarning($"[MissionLoadout] ไม่พบของ {name} ในระบบ");
                return null;
            }
            if (quality > 1)
            {
                val.Quality = (ushort)quality;
            }
            return val;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[MissionLoadout] MakeItem error สำหรับ {name}: {ex.Message}");
            return null;
        }
    }
    /// <summary>
    /// Limit on warnings from failing fill passes; a completed pass resets the error count and
    /// allows warnings again.
    /// </summary>
    const int maxErrorsBeforeWarn = 3;
}
