using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Mod.Tests
{
    /// <summary>
    /// The game as the stand-in host starts it: a world, the mod loaded and InitMod called (the
    /// bridge listens on 8081), the start events, and the main loop running on its own thread.
    /// One for the whole run, since the mod's state and its port are process-wide.
    /// </summary>
    public sealed class Bridge : IDisposable
    {
        readonly StringBuilder log = new StringBuilder();
        volatile bool running = true;

        public Bridge()
        {
            Console.SetOut(TextWriter.Synchronized(new StringWriter(log)));
            GameHost.CreateWorld();
            GameHost.LoadMods(typeof(TikTokStreamerBridge).Assembly.Location);
            GameHost.StartGame();
            new Thread(() => GameHost.RunMainLoop(() => running)) { IsBackground = true }.Start();
        }

        public void Dispose() { running = false; }

        public static World World { get { return GameManager.Instance.World; } }
        public static EntityPlayerLocal Player { get { return World.GetPrimaryPlayer(); } }

        public string Log { get { lock (Console.Out) return log.ToString(); } }

        public string Get(string pathAndQuery)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.DownloadString("http://127.0.0.1:8081" + pathAndQuery);
        }

        public string Cmd(string command)
        {
            string json = Get("/?cmd=" + Uri.EscapeDataString(command));
            Flush();
            return json;
        }

        /// <summary>Waits until the main loop has run every task queued before this call.</summary>
        public static void Flush()
        {
            var done = new ManualResetEventSlim();
            ThreadManager.AddSingleTaskMainThread("test", new Action(done.Set));
            Assert.True(done.Wait(5000), "main loop did not run the queued tasks");
        }

        public static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Thread.Sleep(20);
            }
        }

        /// <summary>Spawns count zombies through the bridge's spawn command and returns them.</summary>
        public EntityEnemy[] SpawnZombies(int count)
        {
            int before = World.Entities.list.Count;
            Cmd("spawn " + count);
            return World.Entities.list.GetRange(before, count).ConvertAll(e => (EntityEnemy)e).ToArray();
        }
    }

    [CollectionDefinition("bridge")]
    public class BridgeCollection : ICollectionFixture<Bridge> { }
}
