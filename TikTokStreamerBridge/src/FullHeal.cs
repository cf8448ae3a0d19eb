/*
 * Heals the primary player by queuing work onto the game's main thread and reporting the latest
 * result as JSON. Request only schedules DoHeal and returns at once, so its "queued" reply says
 * nothing about whether the heal worked. DoHeal removes buffs whose lowercased names start with
 * listed prefixes, fills health, stamina, food and water to their maximums, marks the stats
 * changed and announces the result in chat through the console "say" command. The count of removed
 * buffs is shared with StatusJson through a static field.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

public static class FullHeal
{
    /// <summary>
    /// Written by DoHeal and read by StatusJson; stays 0 until the first heal, and keeps its
    /// previous value when DoHeal returns early because the game, world or player is null.
    /// </summary>
    private static int lastHealRemoved = 0;

    /// <summary>
    /// Errors inside the heal itself are only logged, never returned here. The error reply escapes
    /// only double quotes in the exception message.
    /// </summary>
    public static string Request()
    {
        try {
            // DoHeal reads and changes player buffs and stats, so it is handed to the main thread
            // instead of running on the caller's thread.
            ThreadManager.AddSingleTaskMainThread("ZalvaNexFullHeal", new Action(DoHeal));
            return "{\"status\":\"ok\",\"queued\":true,\"message\":\"กำลังชุบชีวิตสตรีมเมอร์...\"}";
        }
        catch (Exception ex) {
            return "{\"status\":\"error\",\"message\":\"" + ex.Message.Replace("\"", "\\\"") + "\"}";
        }
    }

    private static void DoHeal()
    {
        try {
            if (GameManager.Instance == null) {
                Debug.Log("[FullHeal] GameManager.Instance เป็น null");
                return;
            }

            if (GameManager.Instance.World == null) {
                Debug.Log("[FullHeal] GameManager.Instance.World เป็น null");
                return;
            }

            EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
            if (player == null) {
                Debug.Log("[FullHeal] ไม่พบผู้เล่น");
                return;
            }

            // 1. Remove negative buffs
            int removedCount = 0;
            if (player.Buffs != null && player.Buffs.ActiveBuffs != null) {
                // Names are collected first and removed afterwards, so RemoveBuff does not change
                // ActiveBuffs while the foreach is still enumerating it.
                List<string> buffsToRemove = new List<string>();
                // Prefix list for negative conditions
                string[] negativePrefixes = new string[] {
                    "buffinjury", "buffburning", "buffisonfire", "buffinfection",
                    "buffdysentery", "buffleg", "buffshocked", "buffsprain", "buffbleed",
                    "buffconcussion", "buffdrown", "buffhypothermia", "buffhyperthermia",
                    "bufffood", "buffwater", "buffstun"
                };
                // Prefix list for buffs to keep (drug/god buffs)
                string[] exceptionPrefixes = new string[] { "buffdrug", "buffgod", "god" };

                foreach (BuffValue active in player.Buffs.ActiveBuffs) {
                    if (active == null || active.BuffName == null) continue;
                    // Lowercased once so the lowercase prefixes match any casing; for example
                    // "buffInjuryBleeding" becomes "buffinjurybleeding", matches "buffinjury" and
                    // is removed.
                    string name = active.BuffName.ToLower();

                    bool isNegative = false;
                    bool isException = false;

                    foreach (string prefix in negativePrefixes) {
                        if (name.StartsWith(prefix)) {
                            isNegative = true;
                            break;
                        }
                    }

                    foreach (string prefix in exceptionPrefixes) {
                        if (name.StartsWith(prefix)) {
                            isException = true;
                            break;
                        }
                    }

                    if (isNegative && !isException) {
                        buffsToRemove.Add(active.BuffName);
                    }
                }

                // Each removal has its own try, and removedCount counts only calls that did not
                // throw, so the reported number is successful removals.
                foreach (string buffName in buffsToRemove) {
                    try {
                        player.Buffs.RemoveBuff(buffName, -1, false);
                        removedCount++;
                    }
                    catch (Exception ex) {
                        Debug.Log("[FullHeal] ไม่สามารถถอนบัฟ " + buffName + ": " + ex.Message);
                    }
                }
            }
            // Stored even when zero, so StatusJson reports 0 after a heal that found nothing to
            // remove.
            lastHealRemoved = removedCount;

            // 2. Fill health, stamina, food, and water
            if (player.Stats != null) {
                try {
                    // Each stat is set to its own Max in a separate try, so one failure does not
                    // keep the others from filling.
                    if (player.Stats.Health != null) player.Stats.Health.Value = player.Stats.Health.Max;
                }
                catch (Exception ex) {
                    Debug.Log("[FullHeal] ไม่สามารถเติม Health: " + ex.Message);
                }

                try {
                    if (player.Stats.Stamina != null) player.Stats.Stamina.Value = player.Stats.Stamina.Max;
                }
                catch (Exception ex) {
                    Debug.Log("[FullHeal] ไม่สามารถเติม Stamina: " + ex.Message);
                }

                try {
                    if (player.Stats.Food != null) player.Stats.Food.Value = player.Stats.Food.Max;
                }
                catch (Exception ex) {
                    Debug.Log("[FullHeal] ไม่สามารถเติม Food: " + ex.Message);
                }

                try {
                    if (player.Stats.Water != null) player.Stats.Water.Value = player.Stats.Water.Max;
                }
                catch (Exception ex) {
                    Debug.Log("[FullHeal] ไม่สามารถเติม Water: " + ex.Message);
                }
            }

            // 3. Tell the game stats were modified
            player.bPlayerStatsChanged = true;

            // 4. Say in-game chat message
            try {
                string msg = "ชุบชีวิตสำเร็จ! เติมเลือดเต็มและล้างสถานะลบ " + removedCount + " รายการ";
                // The message is wrapped in quotes and run synchronously as a console "say"
                // command.
                SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync("say \"" + msg + "\"", null);
            }
            catch (Exception ex) {
                Debug.Log("[FullHeal] ไม่สามารถส่งข้อความแชท: " + ex.Message);
            }

            Debug.Log("[FullHeal] ชุบชีวิตสำเร็จ ล้างสถานะลบ " + removedCount + " รายการ");
        }
        catch (Exception ex) {
            Debug.Log("[FullHeal] เกิดข้อผิดพลาด: " + ex.Message);
        }
    }

    public static string StatusJson()
    {
        // "ready" is always true; only last_heal_removed changes between calls.
        return "{\"status\":\"ok\",\"last_heal_removed\":" + lastHealRemoved + ",\"ready\":true}";
    }
}
