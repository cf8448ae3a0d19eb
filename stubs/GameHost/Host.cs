// Stand-in for the game's start (not the game): makes a world with a local player and a few
// zombies, loads the mod assembly, calls InitMod on each IModApi in it, raises the start events,
// then runs the main loop until stopped.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

public static class GameHost
{
    public static World CreateWorld()
    {
        var world = new World();
        GameManager.Instance = new GameManager { World = world };
        world.SpawnEntityInWorld(new EntityPlayerLocal { EntityName = "Streamer" });
        Console.WriteLine("Local player: id " + world.GetPrimaryPlayer().entityId);
        foreach (string name in new[] { "zombieJoeFeral", "zombieNurseFeral", "zombieBurntFeral" })
        {
            Entity zombie = EntityFactory.CreateEntity(EntityClass.FromString(name), new UnityEngine.Vector3(10f, 0f, world.Entities.list.Count * 3f));
            world.SpawnEntityInWorld(zombie);
            Console.WriteLine("Zombie " + name + ": id " + zombie.entityId);
        }
        return world;
    }

    public static void LoadMods(string assemblyPath)
    {
        Assembly mod = Assembly.LoadFrom(assemblyPath);
        foreach (Type t in mod.GetTypes())
        {
            if (!typeof(IModApi).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface) continue;
            ((IModApi)Activator.CreateInstance(t)).InitMod(new Mod { Name = mod.GetName().Name });
        }
    }

    public static void StartGame()
    {
        var started = new ModEvents.SGameStartDoneData();
        ModEvents.GameStartDone.Event.Invoke(ref started);
        var spawned = new ModEvents.SPlayerSpawnedInWorldData { Player = GameManager.Instance.World.GetPrimaryPlayer() };
        ModEvents.PlayerSpawnedInWorld.Event.Invoke(ref spawned);
    }

    /// <summary>One frame: the time it took, then the queued main-thread tasks.</summary>
    public static void RunMainLoop(Func<bool> running)
    {
        var clock = Stopwatch.StartNew();
        while (running())
        {
            Thread.Sleep(16);
            UnityEngine.Time.unscaledDeltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            ThreadManager.UpdateMainThreadTasks();
        }
    }

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: mono GameHost.exe <mod assembly>");
            return 2;
        }
        CreateWorld();
        LoadMods(args[0]);
        StartGame();
        RunMainLoop(() => true);
        return 0;
    }
}
