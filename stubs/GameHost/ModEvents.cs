// Stand-in for the game's mod events, which the TikTokStreamerBridge mod registers handlers with.
using System.Collections.Generic;

namespace ModEvents
{
    public delegate void ModEventHandler<TData>(ref TData _data);

    /// <summary>Handlers run in the order registered, on the thread that raises the event.</summary>
    public sealed class ModEvent<TData>
    {
        readonly List<ModEventHandler<TData>> handlers = new List<ModEventHandler<TData>>();
        public void RegisterHandler(ModEventHandler<TData> _handler) { lock (handlers) handlers.Add(_handler); }
        public void Invoke(ref TData _data)
        {
            ModEventHandler<TData>[] now;
            lock (handlers) now = handlers.ToArray();
            foreach (var h in now) h(ref _data);
        }
    }

    public struct SGameStartDoneData { }
    public struct SPlayerSpawnedInWorldData { public EntityPlayer Player; }
    public struct SEntityKilledData { public Entity KilledEntitiy; public Entity KillingEntity; }

    public static class GameStartDone
    {
        public static readonly ModEvent<SGameStartDoneData> Event = new ModEvent<SGameStartDoneData>();
        public static void RegisterHandler(ModEventHandler<SGameStartDoneData> _handler) { Event.RegisterHandler(_handler); }
    }

    public static class PlayerSpawnedInWorld
    {
        public static readonly ModEvent<SPlayerSpawnedInWorldData> Event = new ModEvent<SPlayerSpawnedInWorldData>();
        public static void RegisterHandler(ModEventHandler<SPlayerSpawnedInWorldData> _handler) { Event.RegisterHandler(_handler); }
    }

    public static class EntityKilled
    {
        public static readonly ModEvent<SEntityKilledData> Event = new ModEvent<SEntityKilledData>();
        public static void RegisterHandler(ModEventHandler<SEntityKilledData> _handler) { Event.RegisterHandler(_handler); }
    }
}
