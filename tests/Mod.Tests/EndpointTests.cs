using System;
using System.Collections.Generic;
using Xunit;

namespace Mod.Tests
{
    /// <summary>One test a job, over HTTP to the bridge.</summary>
    [Collection("bridge")]
    public class EndpointTests
    {
        /// <summary>
        /// The shared fixture that xUnit passes in for the "bridge" collection; every test class
        /// here gets the same instance.
        /// </summary>
        readonly Bridge bridge;
        public EndpointTests(Bridge bridge) { this.bridge = bridge; }

        [Fact]
        public void RootAnswersReadyAndDiagCountsRequests()
        {
            // This is an exact string match, so changing the field order or the version text
            // breaks it.
            Assert.Equal("{\"status\":\"ready\",\"game\":\"7 Days to Die\",\"bridge\":\"TikTokStreamerBridge v1.0\"}", bridge.Get("/"));
            string diag = bridge.Get("/diag");
            // The diag counters change with every request, so only the prefix and a field name are
            // checked.
            Assert.StartsWith("{\"status\":\"ok\",\"req_started\":", diag);
            Assert.Contains("\"pending_buff_timers\":", diag);

            // a page of another site is refused; one served from this machine is not
            using (var web = new System.Net.WebClient())
            {
                // With an Origin header naming another site, the bridge answers 403, which
                // WebClient raises as a WebException carrying the response.
                web.Headers["Origin"] = "https://example.com";
                var refused = Assert.Throws<System.Net.WebException>(() => web.DownloadString("http://127.0.0.1:8081/?cmd=notify%20fromsite"));
                Assert.Equal(System.Net.HttpStatusCode.Forbidden, ((System.Net.HttpWebResponse)refused.Response).StatusCode);
                // An origin on localhost is let through, even from another port.
                web.Headers["Origin"] = "http://localhost:3000";
                Assert.StartsWith("{\"status\":\"ready\"", web.DownloadString("http://127.0.0.1:8081/"));
            }
            // The flush lets any notify that the refused request had queued reach the log first,
            // so its absence means the command never ran.
            Bridge.Flush();
            Assert.DoesNotContain("fromsite", bridge.Log);
        }

        [Fact]
        public void CreativeBuildMakesCraftingFreeAndInstant()
        {
            // Each craft of the recipe needs 2 wood, and the backpack holds 3.
            var wood = new ItemStack(ItemClass.GetItem("resourceWood", false), 2);
            var recipe = new Recipe { ingredients = { wood } };
            var inventory = new XUiM_PlayerInventory { backpack = { new ItemStack(wood.itemValue, 3) } };
            try
            {
                Assert.Contains("\"creative_build\":true,\"free_crafting_bound\":true,\"instant_crafting_bound\":true", bridge.Get("/creativebuild?state=on"));
                // With creative build on, max craftable is 1000 even though there are only 3 wood;
                // with it off, 3 / 2 = 1.
                Assert.Equal(1000, new XUiC_RecipeCraftCount { recipe = recipe, inventory = inventory }.calcMaxCraftable());
                // Removing the ingredients takes nothing while creative build is on, so all 3 wood
                // remain.
                inventory.RemoveItems(recipe.ingredients, 1, null);
                Assert.Equal(3, inventory.CountOf(wood.itemValue.type));
                // Under creative build the item time reads 0, so a single 0.02-second update
                // finishes all 3 outputs of the stack.
                var job = new XUiC_RecipeStack(10f, 3);
                Assert.Equal(0f, job.GetOneItemCraftTime());
                job.Update(0.02f);
                Assert.Equal(3, job.outputCount);
                // Requirement checks pass with no ingredients at all, with 99 wood asked against 3
                // held, and in the crafting window.
                Assert.True(recipe.ContainsIngredients(new ItemValue[0]));
                Assert.True(new ItemActionEntryCraft { recipe = new Recipe { ingredients = { new ItemStack(wood.itemValue, 99) } }, inventory = inventory }.hasItems());
                Assert.True(new XUiC_CraftingWindowGroup().CraftingRequirementsValid(recipe));
            }
            finally { bridge.Get("/creativebuild?state=off"); }

            // With creative build off again, 3 wood / 2 per craft is 1 craftable in integer
            // division.
            Assert.Equal(1, new XUiC_RecipeCraftCount { recipe = recipe, inventory = inventory }.calcMaxCraftable());
            inventory.RemoveItems(recipe.ingredients, 1, null);
            // A normal removal takes 2, which leaves 3 - 2 = 1.
            Assert.Equal(1, inventory.CountOf(wood.itemValue.type));
            var slow = new XUiC_RecipeStack(10f, 3);
            // Without creative build, 0.02 seconds is not enough to finish even one item.
            slow.Update(0.02f);
            Assert.Equal(0, slow.outputCount);
        }

        [Fact]
        public void UnlockSkillsGivesMaxLevelToTheLocalPlayerOnly()
        {
            // A perk at level 1 whose class allows up to 5.
            var perk = new ProgressionValue { Name = "perkMiner", Level = 1, ProgressionClass = new ProgressionClass { MaxLevel = 5 } };
            var zombie = new EntityEnemy();
            try
            {
                Assert.Contains("\"unlock_skills\":true,\"bound\":true", bridge.Get("/unlockskills?state=on"));
                // While unlock is on, the local player's perk reads as its class maximum, 5,
                // through each of these getters.
                Assert.Equal(5, perk.CalculatedLevel(Bridge.Player));
                Assert.Equal(5, perk.CalculatedMaxLevel(Bridge.Player));
                Assert.Equal(5f, perk.GetCalculatedLevel(Bridge.Player));
                // This returns 5, the maximum of the perk passed in, and not the class's own 3.
                Assert.Equal(5, new ProgressionClass { MaxLevel = 3 }.GetCalculatedMaxLevel(Bridge.Player, perk));
                // A zombie owning the same perk still sees level 1, so only the local player is
                // raised.
                Assert.Equal(1, perk.CalculatedLevel(zombie));
            }
            finally { bridge.Get("/unlockskills?state=off"); }
            // With unlock off, the player's level is back to the stored 1.
            Assert.Equal(1, perk.CalculatedLevel(Bridge.Player));
        }

        [Fact]
        public void FullHealFillsStatsAndRemovesNegativeBuffsOnly()
        {
            var player = Bridge.Player;
            // Low health, no water, a negative buff (bleeding) and a drug buff that must survive
            // the heal.
            player.Stats.Health.Value = 10f;
            player.Stats.Water.Value = 0f;
            player.Buffs.AddBuff("buffInjuryBleeding");
            player.Buffs.AddBuff("buffDrugRecog");

            // The endpoint only queues the heal, so Flush waits for the main loop to run it.
            Assert.Contains("\"queued\":true", bridge.Get("/fullheal"));
            Bridge.Flush();

            Assert.Equal(100, player.Health);
            Assert.Equal(100f, player.Stats.Water.Value);
            Assert.False(player.Buffs.HasBuff("buffInjuryBleeding"));
            Assert.True(player.Buffs.HasBuff("buffDrugRecog"));
            // The heal must also set the player's stats-changed flag.
            Assert.True(player.bPlayerStatsChanged);
            // The chat line the heal sends must carry a removed count of 1, for the bleeding buff
            // alone.
            Assert.Contains("Chat (from 'Server'): ชุบชีวิตสำเร็จ! เติมเลือดเต็มและล้างสถานะลบ 1 รายการ", bridge.Log);
            // Reports the count from the last heal.
            Assert.Equal("{\"status\":\"ok\",\"last_heal_removed\":1,\"ready\":true}", bridge.Get("/fullheal?status=1"));
            // Removes the drug buff by hand; there is no finally, so a failed assert leaves it on
            // the player.
            player.Buffs.RemoveBuff("buffDrugRecog", -1, false);
        }

        [Fact]
        public void TrainerSetsTimesAndCancelsDegradation()
        {
            var gun = ItemClass.GetItem("gunMGT1AK47", false);
            try
            {
                // With degradation value 0, a use adds nothing to UseTimes.
                Assert.Contains("\"degradation\":{\"on\":true,\"value\":0}", bridge.Get("/trainer?feature=degradation&state=on&value=0"));
                gun.Use();
                Assert.Equal(0f, gun.UseTimes);

                // A timed change for 0.3 seconds replies with the new value and the state it will
                // revert to: on, with value 0.
                string timed = bridge.Get("/trainer?feature=degradation&state=on&value=0.5&duration=0.3");
                Assert.Contains("\"degradation\":{\"on\":true,\"value\":0.5}", timed);
                Assert.Contains("\"feature\":\"degradation\"", timed);
                Assert.Contains("\"revert_to\":{\"on\":true,\"value\":0}", timed);
                // Polls /trainer until the revert has run, value 0 is back and nothing is pending.
                Bridge.WaitFor(() => bridge.Get("/trainer").Contains("\"value\":0}},\"degradation_bound\":true,\"pending\":[]"));

                // A 60-second timed change shows its seconds_left in the pending list.
                Assert.Contains("\"seconds_left\":", bridge.Get("/trainer?feature=degradation&state=on&value=0.7&duration=60"));
                // Cancelling restores the saved state (value 0) at once and empties pending,
                // rather than keeping 0.7.
                Assert.Contains("\"degradation\":{\"on\":true,\"value\":0}},\"degradation_bound\":true,\"pending\":[]}", bridge.Get("/trainer?feature=degradation&cancel=1"));
            }
            finally { bridge.Get("/trainer?feature=degradation&state=off&value=1"); }
            // With degradation off, one use counts as 1.
            gun.Use();
            Assert.Equal(1f, gun.UseTimes);
        }

        [Fact]
        public void MissionCountsPlayerKillsCountsDownAndWins()
        {
            try
            {
                // The unknown name zombieNobody is dropped, and the known names keep their given
                // order.
                Assert.Contains("\"status\":\"ok\",\"mission_zombies\":\"zombieBoe,zombieMoe\"", bridge.Get("/mission?action=zombies&names=zombieBoe,zombieNobody,zombieMoe"));
                // A 2-second countdown lets the win come well inside WaitFor's 5-second limit.
                bridge.Get("/mission?action=config&countdown=2");
                Assert.Contains("\"active\":true,\"progress\":0,\"goal\":2,", bridge.Get("/mission?action=start&goal=2"));
                // The spawned zombies must be of the classes set on the mission list.
                var zombies = bridge.SpawnZombies(2);
                Assert.All(zombies, z => Assert.Contains(z.entityClass, new[] { EntityClass.FromString("zombieBoe"), EntityClass.FromString("zombieMoe") }));

                // Kills go through the console command; Cmd flushes, so both have counted when
                // /mission is read.
                foreach (var z in zombies) bridge.Cmd("kill " + z.entityId);
                string counting = bridge.Get("/mission");
                Assert.Contains("\"progress\":2,\"goal\":2,", counting);
                Assert.Contains("\"countdown_active\":true", counting);
                // The win count before this win, since earlier runs may have added some.
                int wins = ZombieWins(counting);

                // Two kills meet the goal of 2, which starts the countdown; when it ends, wins
                // rises by one.
                Bridge.WaitFor(() => ZombieWins(bridge.Get("/mission")) == wins + 1);
                Bridge.Flush();
                // After a win, progress resets to 0 and the world holds no zombies.
                Assert.Contains("\"progress\":0,", bridge.Get("/mission"));
                Assert.DoesNotContain(Bridge.World.Entities.list, e => e.entityType == EntityType.Zombie);

                // the loadout that Start began, then a new gun in slot 1
                Assert.Contains("\"slots\":[{\"slot\":1,\"item\":\"gunMGT1AK47\",\"target\":1,\"have\":1},{\"slot\":2,\"item\":\"medicalBandage\",\"target\":20,\"have\":20},{\"slot\":3,\"item\":\"drugAntibiotics\",\"target\":20,\"have\":20},{\"slot\":4,\"item\":\"medicalFirstAidKit\",\"target\":20,\"have\":20}]", bridge.Get("/mission?action=loadoutstatus"));
                // Slot 1 in the status JSON is inventory index 0, where the random gun goes and
                // which the player is then made to hold.
                Assert.Contains("\"active\":true", bridge.Get("/mission?action=randomgun"));
                Bridge.Flush();
                Assert.StartsWith("gun", Bridge.Player.inventory.GetItem(0).itemValue.ItemClass.GetItemName());
                Assert.Equal(0, Bridge.Player.inventory.holdingItemIdx);
                Assert.Contains("\"active\":true,\"refills\":", bridge.Get("/mission?action=loadout"));
            }
            finally
            {
                // Puts back the mission's settings: stopped, a 10-second countdown and the mission
                // zombie list.
                bridge.Get("/mission?action=stop");
                bridge.Get("/mission?action=config&countdown=10");
                TikTokStreamerBridge.SetMissionZombies("zombieJoeFeral,zombieNurseFeral");
            }
            Assert.Contains("\"status\":\"ok\",\"active\":false", bridge.Get("/mission?action=status"));
        }

        static int ZombieWins(string json)
        {
            int at = json.IndexOf("\"wins\":") + 7;
            return int.Parse(json.Substring(at, json.IndexOf(',', at) - at));
        }

        [Fact]
        public void PlayersBuffsAndGameStateReportTheWorld()
        {
            // A known buff, so /activebuffs has at least one name to list.
            Bridge.Player.Buffs.AddBuff("buffShowMe");
            try
            {
                // The player id changes from run to run, so the expected JSON is built from the
                // live entityId.
                Assert.Equal("{\"status\":\"ok\",\"players\":[{\"id\":" + Bridge.Player.entityId + ",\"name\":\"Streamer\",\"is_local\":true,\"level\":1,\"health\":100,\"max_health\":100}]}", bridge.Get("/players"));
                Assert.Contains("\"buffShowMe\"", bridge.Get("/activebuffs"));
                Assert.EndsWith("\"is_god\":false}", bridge.Get("/activebuffs"));
                string state = bridge.Get("/gamestate");
                // The entity count must match the world list as it stands, which other tests'
                // spawns change.
                Assert.Contains("\"entities\":" + Bridge.World.Entities.list.Count + ",", state);
                Assert.Contains("\"players\":1,", state);
                // Requires fps to read something other than -1 while the main loop runs.
                Assert.DoesNotContain("\"fps\":-1", state);
            }
            finally { Bridge.Player.Buffs.RemoveBuff("buffShowMe", -1, false); }
        }

        [Fact]
        public void ChatCommandsBuffSpawnNotifyAndGoToTheConsole()
        {
            // Cmd flushes before returning, so the buff is on by the time it is checked.
            Assert.Equal("{\"status\":\"executed\",\"command\":\"buff buffDrunk 1\"}", bridge.Cmd("buff buffDrunk 1"));
            Assert.True(Bridge.Player.Buffs.HasBuff("buffDrunk"));
            // The buff given with 1 must run out within WaitFor's 5 seconds.
            Bridge.WaitFor(() => !Bridge.Player.Buffs.HasBuff("buffDrunk"));

            int before = Bridge.World.Entities.list.Count;
            bridge.Cmd("spawn 2");
            // "spawn 2" adds exactly two entities.
            Assert.Equal(before + 2, Bridge.World.Entities.list.Count);

            bridge.Cmd("notify คลื่นซอมบี้กำลังมา");
            // A notify reaches the console as a tooltip line.
            Assert.Contains("[Tooltip] คลื่นซอมบี้กำลังมา", bridge.Log);
            bridge.Cmd("say hello chat");
            Assert.Contains("Chat (from 'Server'): hello chat", bridge.Log);
            bridge.Cmd("jump");
            // An unknown command is logged and does nothing else.
            Assert.Contains("Unknown command: jump", bridge.Log);

            // gifts that land in one frame all act, and so do their buffs running out in one frame
            var frame = new System.Threading.ManualResetEventSlim();
            // Queues a main-thread task that blocks until frame is set (or 5 seconds pass), so
            // everything queued meanwhile runs in one frame.
            Action holdFrame = () => { frame.Reset(); ThreadManager.AddSingleTaskMainThread("hold", new Action(() => frame.Wait(5000))); };
            holdFrame();
            // Both gifts arrive while the loop is blocked, so they are handled in the same frame.
            bridge.Get("/?cmd=buff%20buffDrunk%201");
            bridge.Get("/?cmd=buff%20buffShowMe%201");
            frame.Set();
            Bridge.Flush();
            Assert.True(Bridge.Player.Buffs.HasBuff("buffDrunk") && Bridge.Player.Buffs.HasBuff("buffShowMe"));
            holdFrame();
            // Holding the loop for 1.5 seconds lets both 1-second buffs expire during one frame,
            // and both must still be removed.
            System.Threading.Thread.Sleep(1500);
            frame.Set();
            Bridge.WaitFor(() => !Bridge.Player.Buffs.HasBuff("buffDrunk") && !Bridge.Player.Buffs.HasBuff("buffShowMe"));
        }

        [Fact]
        public void ItemsAreKeptOnDeathAfterInitMod()
        {
            // InitMod sets DropOnDeath to 0.
            Assert.Equal(0, GamePrefs.GetInt(EnumGamePrefs.DropOnDeath));
        }
    }
}
