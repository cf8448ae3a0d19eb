/*
 * Turns on free and instant crafting by applying Harmony patches to the game's crafting code, all
 * gated by one static flag. Install applies the patches once, each in its own try block, so a game
 * type or method that cannot be found only logs a warning and the remaining patches still go in.
 * The prefixes and postfixes read `enabled` each time they are called, so SetEnabled changes
 * behaviour immediately without adding or removing any patch. FreeCraftingBound and
 * InstantCraftingBound record which patches succeeded, and StatusJson reports them with the flag.
 * Install also passes its Harmony instance to four other feature installers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class CreativeBuildMode
{
    /// <summary>
    /// Read by every patch method on every call; it starts false, so installed patches do nothing
    /// until SetEnabled(true).
    /// </summary>
    private static bool enabled = false;

    public static bool IsEnabled { get { return enabled; } }

    /// <summary>
    /// Only flips the flag and logs. It may run before or after Install, and takes effect on the
    /// next call of any patched game method.
    /// </summary>
    public static void SetEnabled(bool on)
    {
        enabled = on;
        string status = enabled ? "เปิด" : "ปิด";
        Debug.Log("[CreativeBuild] โหมดสร้างสรรค์ถูก" + status + "แล้ว");
    }

    /// <summary>
    /// Built by string concatenation; every value is a boolean literal, so nothing needs escaping.
    /// Example: enabled, only calcMaxCraftable patched gives
    /// {"status":"ok","creative_build":true,"free_crafting_bound":true,"instant_crafting_bound":false}.
    /// </summary>
    public static string StatusJson()
    {
        string json = "{\"status\":\"ok\",\"creative_build\":";
        json += enabled ? "true" : "false";
        json += ",\"free_crafting_bound\":";
        json += FreeCraftingBound ? "true" : "false";
        json += ",\"instant_crafting_bound\":";
        json += InstantCraftingBound ? "true" : "false";
        json += "}";
        return json;
    }

    /* Patching infrastructure */
    public static bool FreeCraftingBound = false;
    /// <summary>
    /// Both flags are set to true only in Install and never reset: FreeCraftingBound when either
    /// the calcMaxCraftable or the RemoveItems patch succeeds, this one only when the
    /// GetOneItemCraftTime patch succeeds. The ContainsIngredients, hasItems,
    /// CraftingRequirementsValid and Update patches set neither.
    /// </summary>
    public static bool InstantCraftingBound = false;

    /// <summary>
    /// Cached in Install only if XUiC_RecipeStack.Update is found; any of the three stays null when
    /// its field is missing, and Pre_RecipeStackUpdate skips null ones.
    /// </summary>
    private static FieldInfo fieldCraftingTimeLeft = null;
    private static FieldInfo fieldTotalCraftTimeLeft = null;
    private static FieldInfo fieldOneItemCraftTime = null;

    /// <summary>
    /// The outer catch only sees failures outside the inner blocks, such as constructing Harmony,
    /// because each patch and each installer call has its own catch.
    /// </summary>
    public static void Install()
    {
        try {
            // This single instance is shared with the four feature installers called at the end.
            Harmony harmony = new Harmony("com.zalvanex.creativebuild");

            // Patch Recipe.ContainsIngredients for free crafting
            try {
                Type recipeType = AccessTools.TypeByName("Recipe");
                if (recipeType != null) {
                    // The overload is picked by its ItemValue[] parameter; if the game's signature
                    // differs, the lookup yields null and only the warning is logged.
                    var containsMethod = AccessTools.Method(recipeType, "ContainsIngredients", new Type[] { typeof(ItemValue[]) });
                    if (containsMethod != null) {
                        // The patch method is resolved by its name string, so this string must
                        // match the method name below exactly.
                        var post = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Post_ContainsIngredients"));
                        harmony.Patch(containsMethod, null, post, null, null);
                        Debug.Log("[CreativeBuild] แพตช์ Recipe.ContainsIngredients สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด Recipe.ContainsIngredients");
                    }
                } else {
                    Debug.LogWarning("[CreativeBuild] ไม่พบคลาส Recipe");
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ Recipe.ContainsIngredients: " + ex.Message);
            }

            // Patch XUiC_RecipeCraftCount.calcMaxCraftable
            try {
                Type recipeCraftCountType = AccessTools.TypeByName("XUiC_RecipeCraftCount");
                if (recipeCraftCountType != null) {
                    // Looked up by name alone, with no parameter list, unlike the
                    // overload-specific lookups elsewhere in Install.
                    var calcMaxMethod = AccessTools.Method(recipeCraftCountType, "calcMaxCraftable");
                    if (calcMaxMethod != null) {
                        var post = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Post_CalcMaxCraftable"));
                        harmony.Patch(calcMaxMethod, null, post, null, null);
                        FreeCraftingBound = true;
                        Debug.Log("[CreativeBuild] แพตช์ XUiC_RecipeCraftCount.calcMaxCraftable สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด XUiC_RecipeCraftCount.calcMaxCraftable");
                    }
                } else {
                    Debug.LogWarning("[CreativeBuild] ไม่พบคลาส XUiC_RecipeCraftCount");
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ XUiC_RecipeCraftCount.calcMaxCraftable: " + ex.Message);
            }

            // Patch XUiM_PlayerInventory.RemoveItems
            try {
                Type playerInventoryType = AccessTools.TypeByName("XUiM_PlayerInventory");
                if (playerInventoryType != null) {
                    // Matches only the three-parameter overload (IList<ItemStack>, int,
                    // IList<ItemStack>); another signature is not patched.
                    var removeItemsMethod = AccessTools.Method(playerInventoryType, "RemoveItems", new Type[] { typeof(System.Collections.Generic.IList<ItemStack>), typeof(int), typeof(System.Collections.Generic.IList<ItemStack>) });
                    if (removeItemsMethod != null) {
                        var pre = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Pre_RemoveItems"));
                        // Registered as a prefix, not a postfix, so it can stop the original
                        // method from running at all.
                        harmony.Patch(removeItemsMethod, pre, null, null, null);
                        FreeCraftingBound = true;
                        Debug.Log("[CreativeBuild] แพตช์ XUiM_PlayerInventory.RemoveItems สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด XUiM_PlayerInventory.RemoveItems");
                    }
                } else {
                    Debug.LogWarning("[CreativeBuild] ไม่พบคลาส XUiM_PlayerInventory");
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ XUiM_PlayerInventory.RemoveItems: " + ex.Message);
            }

            // Patch XUiC_RecipeStack.GetOneItemCraftTime
            try {
                Type recipeStackType = AccessTools.TypeByName("XUiC_RecipeStack");
                if (recipeStackType != null) {
                    var getOneItemCraftTimeMethod = AccessTools.Method(recipeStackType, "GetOneItemCraftTime");
                    if (getOneItemCraftTimeMethod != null) {
                        var post = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Post_GetOneItemCraftTime"));
                        harmony.Patch(getOneItemCraftTimeMethod, null, post, null, null);
                        // This is the only place InstantCraftingBound becomes true; the Update
                        // patch below does not set it.
                        InstantCraftingBound = true;
                        Debug.Log("[CreativeBuild] แพตช์ XUiC_RecipeStack.GetOneItemCraftTime สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด XUiC_RecipeStack.GetOneItemCraftTime");
                    }
                } else {
                    Debug.LogWarning("[CreativeBuild] ไม่พบคลาส XUiC_RecipeStack");
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ XUiC_RecipeStack.GetOneItemCraftTime: " + ex.Message);
            }

            // Patch ItemActionEntryCraft.hasItems
            try {
                Type itemActionEntryCraftType = AccessTools.TypeByName("ItemActionEntryCraft");
                if (itemActionEntryCraftType != null) {
                    var hasItemsMethod = AccessTools.Method(itemActionEntryCraftType, "hasItems");
                    if (hasItemsMethod != null) {
                        var post = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Post_HasItems"));
                        harmony.Patch(hasItemsMethod, null, post, null, null);
                        Debug.Log("[CreativeBuild] แพตช์ ItemActionEntryCraft.hasItems สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด ItemActionEntryCraft.hasItems");
                    }
                } else {
                    Debug.LogWarning("[CreativeBuild] ไม่พบคลาส ItemActionEntryCraft");
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ ItemActionEntryCraft.hasItems: " + ex.Message);
            }

            // Patch XUiC_CraftingWindowGroup.CraftingRequirementsValid
            try {
                Type windowGroupType = AccessTools.TypeByName("XUiC_CraftingWindowGroup");
                if (windowGroupType != null) {
                    var reqValidMethod = AccessTools.Method(windowGroupType, "CraftingRequirementsValid");
                    if (reqValidMethod != null) {
                        var post = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Post_CraftingRequirementsValid"));
                        harmony.Patch(reqValidMethod, null, post, null, null);
                        Debug.Log("[CreativeBuild] แพตช์ XUiC_CraftingWindowGroup.CraftingRequirementsValid สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด XUiC_CraftingWindowGroup.CraftingRequirementsValid");
                    }
                } else {
                    Debug.LogWarning("[CreativeBuild] ไม่พบคลาส XUiC_CraftingWindowGroup");
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ XUiC_CraftingWindowGroup.CraftingRequirementsValid: " + ex.Message);
            }

            // Patch XUiC_RecipeStack.Update to zero out crafting timers
            try {
                // The type is looked up again on its own; unlike the other blocks there is no else
                // branch, so a missing type logs nothing.
                Type recipeStackType = AccessTools.TypeByName("XUiC_RecipeStack");
                if (recipeStackType != null) {
                    // Only the Update(float) overload is patched.
                    var updateMethod = AccessTools.Method(recipeStackType, "Update", new Type[] { typeof(float) });
                    if (updateMethod != null) {
                        // Private fields are resolved by name and only once the Update method is
                        // found, so the prefix never uses field handles for a type that was not
                        // patched.
                        fieldCraftingTimeLeft = AccessTools.Field(recipeStackType, "craftingTimeLeft");
                        fieldTotalCraftTimeLeft = AccessTools.Field(recipeStackType, "totalCraftTimeLeft");
                        fieldOneItemCraftTime = AccessTools.Field(recipeStackType, "oneItemCraftTime");

                        var pre = new HarmonyMethod(AccessTools.Method(typeof(CreativeBuildMode), "Pre_RecipeStackUpdate"));
                        harmony.Patch(updateMethod, pre, null, null, null);
                        Debug.Log("[CreativeBuild] แพตช์ XUiC_RecipeStack.Update สำเร็จ");
                    } else {
                        Debug.LogWarning("[CreativeBuild] ไม่พบเมธอด XUiC_RecipeStack.Update");
                    }
                }
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ล้มเหลวในการแพตช์ XUiC_RecipeStack.Update: " + ex.Message);
            }

            // Skills Unlock mod
            try {
                // These installers run even if every crafting patch failed, and each has its own
                // catch so one failure does not skip the rest.
                UnlockAllSkills.Install(harmony);
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ติดตั้งปลดล็อคสกิลไม่สำเร็จ: " + ex.Message);
            }

            // Trainer mod
            try {
                Trainer.Install(harmony);
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ติดตั้งเทรนเนอร์ไม่สำเร็จ: " + ex.Message);
            }

            // Zombie Task mod
            try {
                ZombieMission.Install(harmony);
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ติดตั้งภารกิจฆ่าซอมบี้ไม่สำเร็จ: " + ex.Message);
            }

            // Gore Control mod
            try {
                GoreControl.Install(harmony);
            } catch (Exception ex) {
                Debug.LogWarning("[CreativeBuild] ติดตั้งตัวคุมเลือดไม่สำเร็จ: " + ex.Message);
            }

            Debug.Log("[CreativeBuild] ติดตั้งม็อดเสร็จสิ้น");
        }
        catch (Exception ex) {
            Debug.LogWarning("[CreativeBuild] เกิดข้อผิดพลาดในระหว่างการติดตั้ง: " + ex.Message);
        }
    }

    /* Postfixes & Prefixes */
    public static void Post_ContainsIngredients(ref bool __result)
    {
        // As a postfix this runs after the original and overrides its answer only while enabled;
        // when disabled the original result passes through unchanged.
        if (enabled) {
            __result = true;
        }
    }

    public static void Post_CalcMaxCraftable(ref int __result)
    {
        // Raises, never lowers, the count: an original 3 becomes 1000, while 1500 stays 1500.
        if (enabled && __result < 1000) {
            __result = 1000;
        }
    }

    /// <summary>
    /// A Harmony prefix returning false skips the original RemoveItems entirely, so ingredients are
    /// kept; returning true lets the original run as normal.
    /// </summary>
    public static bool Pre_RemoveItems()
    {
        if (enabled) {
            // Block removing items from the player's inventory in creative build mode
            return false;
        }
        return true;
    }

    public static void Pre_RecipeStackUpdate(object __instance)
    {
        // __instance is untyped, so the timers are written through the cached FieldInfo handles
        // rather than directly.
        if (!enabled || __instance == null) return;
        // Failures are swallowed so a bad write never breaks the UI update; if one SetValue
        // throws, the fields after it are left untouched for that call.
        try {
            // Zero out craft times on every frame tick to finish instantly
            if (fieldOneItemCraftTime != null) fieldOneItemCraftTime.SetValue(__instance, 0f);
            if (fieldCraftingTimeLeft != null) fieldCraftingTimeLeft.SetValue(__instance, 0f);
            if (fieldTotalCraftTimeLeft != null) fieldTotalCraftTimeLeft.SetValue(__instance, 0f);
        }
        catch (Exception) {
        }
    }

    public static void Post_GetOneItemCraftTime(ref float __result)
    {
        if (enabled) {
            // Works together with the Update prefix: this zeroes the reported time per item, while
            // the prefix zeroes the running timers on each tick.
            __result = 0f;
        }
    }

    public static void Post_HasItems(ref bool __result)
    {
        if (enabled) {
            // Forces the craft entry to report that the needed items are present while enabled.
            __result = true;
        }
    }

    public static void Post_CraftingRequirementsValid(ref bool __result)
    {
        if (enabled) {
            // Overrides the window's requirement check the same way, only while enabled.
            __result = true;
        }
    }
}
