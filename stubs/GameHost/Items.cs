// Stand-in for the game's items, crafting, skills and the other types the TikTokStreamerBridge mod patches by
// name: the method and parameter names its patches bind to, doing the plain work. Patched methods
// are not inlined, so a patch reaches every caller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>The kinds of item the world knows; type 0 is none.</summary>
public class ItemClass
{
    static readonly string[] names = {
        "", "gunHandgunT0PipePistol", "gunHandgunT1Pistol", "gunHandgunT2Magnum44", "gunHandgunT3DesertVulture",
        "gunHandgunT3SMG5", "gunMGT0PipeMachineGun", "gunMGT1AK47", "gunMGT2TacticalAR", "gunMGT3M60",
        "gunRifleT0PipeRifle", "gunRifleT1HuntingRifle", "gunRifleT2LeverActionRifle", "gunRifleT3SniperRifle",
        "gunShotgunT0PipeShotgun", "gunShotgunT1DoubleBarrel", "gunShotgunT2PumpShotgun", "gunShotgunT3AutoShotgun",
        "medicalBandage", "drugAntibiotics", "medicalFirstAidKit", "resourceWood",
    };
    readonly string name;
    ItemClass(string _name) { name = _name; }
    public string GetItemName() { return name; }

    public static ItemClass ForType(int _type) { return _type > 0 && _type < names.Length ? new ItemClass(names[_type]) : null; }

    /// <summary>A new value of the named item, or of type 0 when the world does not know it.</summary>
    public static ItemValue GetItem(string _name, bool _caseInsensitive)
    {
        int type = Array.FindIndex(names, n => string.Equals(n, _name, _caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        return new ItemValue { type = type < 0 ? 0 : type };
    }
}

public class ItemValue
{
    public int type;
    public ushort Quality;
    /// <summary>Wear so far: each use adds the wear per use.</summary>
    public float UseTimes;
    public ItemClass ItemClass { get { return ItemClass.ForType(type); } }

    /// <summary>
    /// Every item wears exactly 1 per use here, whereas the game's method works the figure out for
    /// each item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDegradationPerUse() { return 1f; }

    public void Use() { UseTimes += GetDegradationPerUse(); }
}

public class ItemStack
{
    public ItemValue itemValue;
    public int count;
    public ItemStack(ItemValue _itemValue, int _count) { itemValue = _itemValue; count = _count; }
    public bool IsEmpty() { return count <= 0 || itemValue == null || itemValue.type == 0; }
}

public class Inventory
{
    readonly ItemStack[] slots = new ItemStack[10];
    public int holdingItemIdx;
    public Inventory() { for (int i = 0; i < slots.Length; i++) slots[i] = new ItemStack(new ItemValue(), 0); }
    public ItemStack GetItem(int _idx) { return slots[_idx]; }
    public void SetItem(int _idx, ItemStack _stack) { slots[_idx] = _stack; }
    public void SetHoldingItemIdx(int _idx) { holdingItemIdx = _idx; }
}

public class ItemActionRanged
{
    public bool infiniteAmmo;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasInfiniteAmmo() { return infiniteAmmo; }
}

// ---- crafting ----

public class Recipe
{
    public List<ItemStack> ingredients = new List<ItemStack>();
    public bool unlocked;

    /// <summary>True when every ingredient's item is among the given items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsIngredients(ItemValue[] _items)
    {
        return ingredients.TrueForAll(need => Array.Exists(_items, v => v != null && v.type == need.itemValue.type));
    }
}

public class XUiM_PlayerInventory
{
    public List<ItemStack> backpack = new List<ItemStack>();

    public int CountOf(int _type)
    {
        int n = 0;
        foreach (ItemStack s in backpack) if (s.itemValue.type == _type) n += s.count;
        return n;
    }

    /// <summary>Takes each stack's count times the multiplier out of the backpack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItems(IList<ItemStack> _itemStacks, int _multiplier, IList<ItemStack> _removedItems)
    {
        foreach (ItemStack need in _itemStacks)
        {
            int left = need.count * _multiplier;
            foreach (ItemStack s in backpack)
            {
                if (left == 0) break;
                if (s.itemValue.type != need.itemValue.type) continue;
                int take = Math.Min(left, s.count);
                s.count -= take;
                left -= take;
                if (_removedItems != null) _removedItems.Add(new ItemStack(s.itemValue, take));
            }
        }
        backpack.RemoveAll(s => s.count <= 0);
    }
}

public class XUiC_RecipeCraftCount
{
    public Recipe recipe;
    public XUiM_PlayerInventory inventory;

    /// <summary>How many times the recipe can be crafted from the backpack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int calcMaxCraftable()
    {
        int max = int.MaxValue;
        foreach (ItemStack need in recipe.ingredients) max = Math.Min(max, inventory.CountOf(need.itemValue.type) / need.count);
        return max == int.MaxValue ? 0 : max;
    }
}

public class ItemActionEntryCraft
{
    public Recipe recipe;
    public XUiM_PlayerInventory inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool hasItems() { return recipe.ingredients.TrueForAll(need => inventory.CountOf(need.itemValue.type) >= need.count); }
}

public class XUiC_CraftingWindowGroup
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CraftingRequirementsValid(Recipe _recipe) { return _recipe.unlocked; }
}

/// <summary>A crafting job in the queue: amountToCraft items, each taking oneItemCraftTime seconds.</summary>
public class XUiC_RecipeStack
{
    private float craftingTimeLeft, totalCraftTimeLeft, oneItemCraftTime;
    public int amountToCraft, outputCount;

    public XUiC_RecipeStack(float _oneItemCraftTime, int _amount)
    {
        oneItemCraftTime = _oneItemCraftTime;
        amountToCraft = _amount;
        craftingTimeLeft = _oneItemCraftTime;
        totalCraftTimeLeft = _oneItemCraftTime * _amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetOneItemCraftTime() { return oneItemCraftTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float _dt)
    {
        if (amountToCraft <= 0) return;
        craftingTimeLeft -= _dt;
        totalCraftTimeLeft -= _dt;
        while (amountToCraft > 0 && craftingTimeLeft <= 0f)
        {
            outputCount++;
            amountToCraft--;
            craftingTimeLeft += oneItemCraftTime;
        }
    }
}

// ---- skills ----

public class ProgressionClass
{
    public int MaxLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCalculatedMaxLevel(EntityAlive _ea, ProgressionValue _pv) { return MaxLevel; }
}

/// <summary>One skill or perk of one entity, at the level the entity bought.</summary>
public class ProgressionValue
{
    int level;
    public string Name { get; set; }
    public ProgressionClass ProgressionClass { get; set; }

    public int Level
    {
        [MethodImpl(MethodImplOptions.NoInlining)] get { return level; }
        set { level = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CalculatedLevel(EntityAlive _ea) { return level; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CalculatedMaxLevel(EntityAlive _ea) { return ProgressionClass.MaxLevel; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetCalculatedLevel(EntityAlive _ea) { return level; }
}

// ---- gore ----

public class AvatarZombieController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool isCensoredContent() { return GameManager.Instance.IsGoreCensored(); }
}
