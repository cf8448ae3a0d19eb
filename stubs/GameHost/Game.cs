// Stand-in for the game that loads the TikTokStreamerBridge mod (not rebuilt here): the world, its entities and
// the managers, with only the members the mod calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
}

public enum EntityType { Player, Zombie }

public class Entity
{
    public int entityId;
    public EntityType entityType;
    public Vector3 position;
    public Vector3 GetPosition() { return position; }
    public virtual bool IsDead() { return false; }
    /// <summary>Takes the entity out of the world.</summary>
    public void MarkToUnload() { GameManager.Instance.World.RemoveEntity(this); }
}

public class DataItem<T>
{
    public T Value;
}

public class Stat
{
    public float Value, Max;
    public Stat(float max) { Max = max; Value = max; }
}

public class Stats
{
    public Stat Health = new Stat(100f), Stamina = new Stat(100f), Food = new Stat(100f), Water = new Stat(100f);
}

public class BuffValue
{
    public string BuffName;
}

public class EntityBuffs
{
    public List<BuffValue> ActiveBuffs = new List<BuffValue>();
    public bool HasBuff(string _name) { return ActiveBuffs.Exists(b => b.BuffName == _name); }
    public void AddBuff(string _name) { if (!HasBuff(_name)) ActiveBuffs.Add(new BuffValue { BuffName = _name }); }
    public void RemoveBuff(string _name, int _instigatorId, bool _netSync) { ActiveBuffs.RemoveAll(b => b.BuffName == _name); }
}

public class EntityAlive : Entity
{
    public EntityBuffs Buffs = new EntityBuffs();
    public Stats Stats = new Stats();
    public bool IsSleeper, IsSleeping;
    public float moveSpeed = 1f, moveSpeedNight = 1f, moveSpeedAggro = 1f, moveSpeedAggroMax = 1f, speedModifier = 1f;
    public EntityAlive attackTarget;
    public Vector3 investigatePosition;
    public int Health { get { return (int)Stats.Health.Value; } }
    public int GetMaxHealth() { return (int)Stats.Health.Max; }
    public override bool IsDead() { return Stats.Health.Value <= 0f; }
    public void SetAttackTarget(EntityAlive _target, int _ticks) { attackTarget = _target; }
    public void SetInvestigatePosition(Vector3 _pos, int _ticks, bool _isAlert) { investigatePosition = _pos; }
}

public class Progression
{
    public int Level = 1;
}

public class EntityPlayer : EntityAlive
{
    public string EntityName;
    public Progression Progression = new Progression();
    public Inventory inventory = new Inventory();
    public DataItem<bool> IsGodMode = new DataItem<bool>();
    public EntityPlayer() { entityType = EntityType.Player; }
}

public class EntityPlayerLocal : EntityPlayer
{
    public bool bPlayerStatsChanged;
}

/// <summary>A zombie.</summary>
public class EntityEnemy : EntityAlive
{
    public int entityClass;
    public EntityEnemy() { entityType = EntityType.Zombie; }
}

/// <summary>The kinds of entity the world knows; 0 is none.</summary>
public static class EntityClass
{
    static readonly string[] names = {
        "", "zombieArleneFeral", "zombieJoeFeral", "zombieMarleneFeral", "zombieNurseFeral", "zombiePartyGirlFeral",
        "zombieSteveFeral", "zombieTomClarkFeral", "zombieSkateboarderFeral", "zombieBusinessManFeral",
        "zombieRancherFeral", "zombieBurntFeral", "zombieSpiderFeral", "zombieBoe", "zombieMoe",
    };
    public static int FromString(string _name) { int i = Array.IndexOf(names, _name); return i < 0 ? 0 : i; }
}

public static class EntityFactory
{
    /// <summary>Every entity class of this world is a zombie.</summary>
    public static Entity CreateEntity(int _entityClass, Vector3 _pos) { return new EntityEnemy { entityClass = _entityClass, position = _pos }; }
}

public class EntityList<T>
{
    public List<T> list = new List<T>();
}

public class World
{
    public EntityList<EntityPlayer> Players = new EntityList<EntityPlayer>();
    public EntityList<Entity> Entities = new EntityList<Entity>();
    int nextEntityId = 1;

    public EntityPlayerLocal GetPrimaryPlayer() { return Players.list.Find(p => p is EntityPlayerLocal) as EntityPlayerLocal; }
    public Entity GetEntity(int _id) { return Entities.list.Find(e => e.entityId == _id); }

    public void SpawnEntityInWorld(Entity _entity)
    {
        _entity.entityId = nextEntityId++;
        Entities.list.Add(_entity);
        if (_entity is EntityPlayer) Players.list.Add((EntityPlayer)_entity);
    }

    public void RemoveEntity(Entity _entity)
    {
        Entities.list.Remove(_entity);
        if (_entity is EntityPlayer) Players.list.Remove((EntityPlayer)_entity);
    }
}

public class GameManager
{
    public static GameManager Instance;
    public World World;
    /// <summary>The player's own gore setting.</summary>
    public bool goreCensored;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsGoreCensored() { return goreCensored; }

    /// <summary>
    /// Prints the text to the console and ignores both flags and the duration, where the game shows
    /// the tooltip on the player's screen.
    /// </summary>
    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _a, bool _b, float _duration)
    {
        Console.WriteLine("[Tooltip] " + _text);
    }
}

public enum EnumGamePrefs { DropOnDeath }

public static class GamePrefs
{
    /// <summary>DropOnDeath 1: a dead player drops everything.</summary>
    static readonly Dictionary<EnumGamePrefs, int> values = new Dictionary<EnumGamePrefs, int> { { EnumGamePrefs.DropOnDeath, 1 } };
    public static void Set(EnumGamePrefs _pref, int _value) { lock (values) values[_pref] = _value; }
    public static int GetInt(EnumGamePrefs _pref) { lock (values) return values[_pref]; }
}

public static class ThreadManager
{
    public delegate void MainThreadTaskFunctionDelegate(object _parameter);

    static readonly Queue<KeyValuePair<string, Action>> tasks = new Queue<KeyValuePair<string, Action>>();
    static readonly HashSet<string> waiting = new HashSet<string>();

    public static void AddSingleTaskMainThread(string _name, MainThreadTaskFunctionDelegate _func, object _parameter)
    {
        AddSingleTaskMainThread(_name, () => _func(_parameter));
    }

    /// <summary>A single task per name: while one of that name waits to run, another is dropped.</summary>
    public static void AddSingleTaskMainThread(string _name, Action _func)
    {
        lock (tasks) if (waiting.Add(_name)) tasks.Enqueue(new KeyValuePair<string, Action>(_name, _func));
    }

    /// <summary>Runs the queued tasks in the order queued; called by the host's main loop.</summary>
    public static void UpdateMainThreadTasks()
    {
        while (true)
        {
            KeyValuePair<string, Action> task;
            lock (tasks)
            {
                if (tasks.Count == 0) return;
                task = tasks.Dequeue();
                waiting.Remove(task.Key);
            }
            try { task.Value(); }
            catch (Exception e) { Debug.LogError("Main thread task failed: " + e); }
        }
    }
}

public class SingletonMonoBehaviour<T> where T : new()
{
    public static readonly T Instance = new T();
}

/// <summary>The game console: say, kill, and nothing else.</summary>
public class SdtdConsole
{
    public void ExecuteSync(string _command, object _senderInfo)
    {
        string[] parts = _command.Trim().Split(new[] { ' ' }, 2);
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        int id;
        if (parts[0] == "say")
        {
            Console.WriteLine("Chat (from 'Server'): " + rest.Trim('"'));
        }
        else if (parts[0] == "kill" && int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
        {
            World world = GameManager.Instance.World;
            EntityAlive victim = world.GetEntity(id) as EntityAlive;
            if (victim == null || victim.IsDead()) { Console.WriteLine("No living entity with id " + id); return; }
            victim.Stats.Health.Value = 0f;
            var data = new ModEvents.SEntityKilledData { KilledEntitiy = victim, KillingEntity = world.GetPrimaryPlayer() };
            ModEvents.EntityKilled.Event.Invoke(ref data);
            Console.WriteLine("Killed entity " + id);
        }
        else
        {
            Console.WriteLine("Unknown command: " + _command);
        }
    }
}

/// <summary>Screen effects currently shown on the local player's screen.</summary>
public class ScreenEffects
{
    public static ScreenEffects Instance = new ScreenEffects();
    public readonly List<string> ActiveEffects = new List<string>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetScreenEffect(string _name)
    {
        lock (ActiveEffects) if (!ActiveEffects.Contains(_name)) ActiveEffects.Add(_name);
    }

    public void DisableScreenEffect(string _name)
    {
        lock (ActiveEffects) ActiveEffects.Remove(_name);
    }
}

/// <summary>A particle effect by name; the world knows the names in its table.</summary>
public class ParticleEffect
{
    static readonly string[] available = { "blood_impact", "blood_death", "muzzle_flash", "sparks" };
    public string debugName;
    public int ParticleId;
    public Color color;

    public ParticleEffect(string _name, Color _color) { debugName = _name; ParticleId = ToId(_name); color = _color; }

    public static bool IsAvailable(string _name) { return Array.IndexOf(available, _name) >= 0; }

    /// <summary>A stable id for a name (the same on every run).</summary>
    public static int ToId(string _name)
    {
        int id = 17;
        foreach (char c in _name) id = unchecked(id * 31 + c);
        return id;
    }

    /// <summary>Spawns the effect: one particle system in the effect's own colour.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static Transform SpawnParticleEffect(ParticleEffect _pe, int _entityThatCausedIt)
    {
        var spawned = new Transform();
        spawned.components.Add(new ParticleSystem(_pe.color));
        return spawned;
    }
}
