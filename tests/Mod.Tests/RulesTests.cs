/*
 * Tests the rules under each feature by calling the mod's static classes directly instead of going
 * over HTTP. Kills are raised through the stub's EntityKilled event on the test thread, so the
 * mod's kill handler runs without the main loop. Mission state, the trainer's timers and skill
 * unlocking are all process-wide, so every test undoes its changes in finally, and Defaults
 * restores the mission configuration.
 */
using System;
using Xunit;

namespace Mod.Tests
{
    /// <summary>The rules the jobs rest on, grouped by the part that holds them.</summary>
    [Collection("bridge")]
    public class RulesTests
    {
        readonly Bridge bridge;
        public RulesTests(Bridge bridge) { this.bridge = bridge; }

        /// <summary>
        /// Restores goal_cap 2000, zombie_cap 50, spawn_count 50, spawn_interval 20, countdown 10
        /// and goal_min 100; the sixth and seventh arguments set values these tests never read.
        /// </summary>
        static void Defaults() { ZombieMission.Configure(2000, 50, 50, 20, 10, 250, 45, 100); }

        static void Kill(Entity victim, Entity killer)
        {
            // Invoke runs the registered handlers synchronously, so the mission has counted the
            // kill before this returns.
            var data = new ModEvents.SEntityKilledData { KilledEntitiy = victim, KillingEntity = killer };
            ModEvents.EntityKilled.Event.Invoke(ref data);
        }

        [Fact]
        public void MissionGoalStaysBetweenMinAndCapAndProgressNeverGoesNegative()
        {
            try
            {
                // Start caps the goal at goal_cap 2000, and Start(0) gives 1000.
                Assert.Contains("\"goal\":2000,", ZombieMission.Start(5000));
                Assert.Contains("\"goal\":1000,", ZombieMission.Start(0));
                // AddGoal clamps the goal to the range goal_min 100 through goal_cap 2000.
                Assert.Contains("\"goal\":100,", ZombieMission.AddGoal(-5000));
                Assert.Contains("\"goal\":2000,", ZombieMission.AddGoal(99999));
                // Progress and the win target stop at 0 rather than going negative.
                Assert.Contains("\"progress\":0,", ZombieMission.AddProgress(-10));
                Assert.Contains("\"win_target\":0,", ZombieMission.SetWinTarget(-3));
                Assert.Contains("\"win_target\":0,", ZombieMission.AddWinTarget(-1));
            }
            finally { ZombieMission.Stop(); }
        }

        [Fact]
        public void MissionCountdownStartsAtGoalCancelsWhenGoalGrowsAndZeroCountdownWinsAtOnce()
        {
            try
            {
                ZombieMission.Start(100);
                // Reaching the goal of 100 starts the countdown.
                Assert.Contains("\"countdown_active\":true", ZombieMission.AddProgress(100));
                // Raising the goal to 150 puts progress below it again and cancels the countdown.
                Assert.Contains("\"countdown_active\":false", ZombieMission.AddGoal(50));
                // Passing -1 keeps a setting as it is (the next test shows a countdown of 60
                // carried over), so only the countdown becomes 0.
                ZombieMission.Configure(-1, -1, -1, -1, 0, -1, -1, -1);
                // With a zero countdown, reaching 150 wins at once, so progress resets to 0 and
                // the goal returns to 100.
                string won = ZombieMission.AddProgress(50);
                Assert.Contains("\"progress\":0,\"goal\":100,", won);
                Assert.Contains("\"countdown_active\":false", won);
            }
            finally { ZombieMission.Stop(); Defaults(); }
        }

        [Fact]
        public void MissionConfigureClampsEverySetting()
        {
            try
            {
                // The low limits: goal_cap 0 becomes 1, zombie_cap 1 becomes 10, spawn_count 0
                // becomes 1, spawn_interval 1 becomes 5, and a countdown of 99 comes down to 60.
                Assert.Contains("\"goal_cap\":1,\"zombie_cap\":10,\"spawn_count\":1,\"spawn_interval\":5,\"countdown_sec\":60,", ZombieMission.Configure(0, 1, 0, 1, 99, 1, 5, 0));
                // goal_min 0 is raised to 1.
                Assert.EndsWith("\"goal_min\":1}", ZombieMission.StatusJson());
                // The high limits: 100000, 500, 100 and 300. The countdown passed as -1 keeps 60,
                // and a goal_min of 999 stays as given.
                string high = ZombieMission.Configure(200000, 999, 999, 999, -1, 999, 999, 999);
                Assert.Contains("\"goal_cap\":100000,\"zombie_cap\":500,\"spawn_count\":100,\"spawn_interval\":300,\"countdown_sec\":60,", high);
                Assert.EndsWith("\"goal_min\":999}", high);
            }
            finally { Defaults(); }
        }

        [Fact]
        public void MissionCountsOnlyZombiesKilledByAPlayer()
        {
            var zombies = bridge.SpawnZombies(2);
            try
            {
                ZombieMission.Start(1000);
                // A zombie killing a zombie, a zombie killing the player and a kill with no killer
                // all leave progress at 0.
                Kill(zombies[0], zombies[1]);
                Kill(Bridge.Player, zombies[1]);
                Kill(zombies[0], null);
                Assert.Contains("\"progress\":0,", ZombieMission.StatusJson());
                Kill(zombies[0], Bridge.Player);
                Assert.Contains("\"progress\":1,", ZombieMission.StatusJson());
                // The mission gives ranged weapons infinite ammo while it runs.
                Assert.True(new ItemActionRanged().HasInfiniteAmmo());
            }
            finally { ZombieMission.Stop(); foreach (var z in zombies) z.MarkToUnload(); }
            // Once the mission is stopped, a player's kill no longer counts, and ammo is finite
            // again.
            Kill(zombies[1], Bridge.Player);
            Assert.Contains("\"progress\":1,", ZombieMission.StatusJson());
            Assert.False(new ItemActionRanged().HasInfiniteAmmo());
        }

        [Fact]
        public void MissionStopTurnsOffOnlyWhatTheMissionTurnedOn()
        {
            // perkHealingFactor at level 1 with a class maximum of 5.
            var healing = new ProgressionValue { Name = "perkHealingFactor", Level = 1, ProgressionClass = new ProgressionClass { MaxLevel = 5 } };
            try
            {
                ZombieMission.Start(1000);
                // Start turns on skill unlocking and sets degradation on with value 0, yet the
                // healing perk stays at 1 while the mission's own unlock is in force.
                Assert.True(UnlockAllSkills.IsEnabled);
                Assert.Equal(1, healing.CalculatedLevel(Bridge.Player));
                Assert.Contains("\"degradation\":{\"on\":true,\"value\":0}", Trainer.StatusJson());
                // Stop turns off both of the things Start turned on.
                ZombieMission.Stop();
                Assert.False(UnlockAllSkills.IsEnabled);
                Assert.Contains("\"degradation\":{\"on\":false,", Trainer.StatusJson());

                // When unlocking was already on before Start, the healing perk reads 5, and Stop
                // leaves unlocking on.
                UnlockAllSkills.SetEnabled(true);
                ZombieMission.Start(1000);
                Assert.Equal(5, healing.CalculatedLevel(Bridge.Player));
                ZombieMission.Stop();
                Assert.True(UnlockAllSkills.IsEnabled);

                // a second Start while running leaves Stop still turning off what the first turned on
                UnlockAllSkills.SetEnabled(false);
                ZombieMission.Start(1000);
                // The second Start must not record unlocking as already on, so Stop still turns
                // off both unlocking and degradation.
                ZombieMission.Start(1000);
                ZombieMission.Stop();
                Assert.False(UnlockAllSkills.IsEnabled);
                Assert.Contains("\"degradation\":{\"on\":false,", Trainer.StatusJson());
            }
            finally { ZombieMission.Stop(); UnlockAllSkills.SetEnabled(false); Trainer.SetValue("degradation", 1f); }
        }

        [Fact]
        public void TrainerTimerRefusesUnknownFeaturesAndKeepsTheFirstSavedState()
        {
            try
            {
                // An unknown feature is refused by name; SetFeature ignores it, and GetState
                // reports false.
                Assert.Equal("ไม่รู้จักฟีเจอร์ speedhack", TrainerTimer.ApplyTimed("speedhack", true, 2f, true, 5f));
                Trainer.SetFeature("speedhack", true);
                bool on; float value;
                Assert.False(Trainer.GetState("speedhack", out on, out value));
                Assert.Equal("{\"pending\":[]}", TrainerTimer.PendingJson());

                TrainerTimer.ApplyTimed("degradation", true, 0.5f, true, 60f);
                // 7200 seconds is capped at 3600, and the revert target stays the state from
                // before the first timed call (off, value 1), not that call's 0.5.
                string capped = TrainerTimer.ApplyTimed("degradation", true, 0.2f, true, 7200f);
                Assert.Contains("(จำกัดสูงสุด 3600 วิ)", capped);
                Assert.EndsWith("แล้วจะคืนเป็น on=False, value=1", capped);
                // The timer may already have ticked, so seconds_left reads 3600 or a little under
                // it.
                Assert.Matches("\"seconds_left\":(3600|3599\\.\\d+),", TrainerTimer.PendingJson());

                // a permanent setting drops the pending revert without restoring
                TrainerTimer.ApplyTimed("degradation", true, 0.3f, true, 0f);
                // A zero duration leaves no pending entry.
                Assert.Equal("{\"pending\":[]}", TrainerTimer.PendingJson());
                Assert.True(Trainer.GetState("degradation", out on, out value));
                Assert.True(on);
                // The 0.3 stays, with no revert back to value 1.
                Assert.Equal(0.3f, value);
            }
            finally { TrainerTimer.CancelAll(); Trainer.SetFeature("degradation", false); Trainer.SetValue("degradation", 1f); }
        }

        [Fact]
        public void UnlockSkillsSkipsExcludedPerksAndFallsBackToLevelTen()
        {
            var excluded = new ProgressionValue { Name = "perkHealingFactor", Level = 2, ProgressionClass = new ProgressionClass { MaxLevel = 5 } };
            var classless = new ProgressionValue { Name = "perkMiner", Level = 2 };
            var zombie = new EntityEnemy();
            try
            {
                // An excluded perk keeps its own level and its stored Level while unlocking is on.
                UnlockAllSkills.SetExcludedPerks(new[] { "perkHealingFactor" });
                UnlockAllSkills.SetEnabled(true);
                Assert.Equal(2, excluded.CalculatedLevel(Bridge.Player));
                Assert.Equal(2, excluded.Level);
                // A perk with no class falls back to level 10.
                Assert.Equal(10, classless.CalculatedLevel(Bridge.Player));
                // Level has no entity, so it is raised whoever owns the perk
                Assert.Equal(10, classless.Level);
                // A zombie still reads the stored level, now 2.
                Assert.Equal(2, classless.CalculatedLevel(zombie));
                // For an excluded perk, the class's own maximum of 3 applies.
                Assert.Equal(3, new ProgressionClass { MaxLevel = 3 }.GetCalculatedMaxLevel(Bridge.Player, excluded));
            }
            finally { UnlockAllSkills.SetEnabled(false); UnlockAllSkills.ClearExcludedPerks(); }
        }

        [Fact]
        public void LoadoutCuresInjuriesWhenAKitIsUsedAndReplacesWrongItems()
        {
            var inventory = Bridge.Player.inventory;
            try
            {
                // Begin queues the fill, so after the flush inventory index 3 holds 20.
                MissionLoadout.Begin();
                Bridge.Flush();
                Assert.Equal(20, inventory.GetItem(3).count);
                // Two injuries plus a buff that is not an injury, then a kit used (20 down to 19)
                // and wood placed in index 1 instead of the loadout item.
                Bridge.Player.Buffs.AddBuff("buffInjuryBleeding");
                Bridge.Player.Buffs.AddBuff("buffLegBroken");
                Bridge.Player.Buffs.AddBuff("buffShowMe");
                inventory.GetItem(3).count = 19;
                inventory.SetItem(1, new ItemStack(ItemClass.GetItem("resourceWood", false), 50));

                // Waits up to 8 seconds for the top-up to bring the count back to 20.
                Bridge.WaitFor(() => inventory.GetItem(3).count == 20, 8000);
                Bridge.Flush();
                // Seeing a kit used cures the injuries but not the other buff, and the wrong item
                // is replaced by 20 bandages.
                Assert.False(Bridge.Player.Buffs.HasBuff("buffInjuryBleeding"));
                Assert.False(Bridge.Player.Buffs.HasBuff("buffLegBroken"));
                Assert.True(Bridge.Player.Buffs.HasBuff("buffShowMe"));
                Assert.Equal("medicalBandage", inventory.GetItem(1).itemValue.ItemClass.GetItemName());
                Assert.Equal(20, inventory.GetItem(1).count);

                // a kit used right after a refill cures too, and a random gun outlasts the top-up
                string gun = MissionLoadout.RandomGun().Split('(', ')')[1];
                Bridge.Flush();
                Bridge.Player.Buffs.AddBuff("buffInjuryBleeding");
                inventory.GetItem(3).count = 19;
                Bridge.WaitFor(() => inventory.GetItem(3).count == 20, 8000);
                Bridge.Flush();
                // A kit used right after a refill still cures, and the top-up leaves the random
                // gun in index 0.
                Assert.False(Bridge.Player.Buffs.HasBuff("buffInjuryBleeding"));
                Assert.Equal(gun, inventory.GetItem(0).itemValue.ItemClass.GetItemName());
            }
            finally { MissionLoadout.End(); Bridge.Player.Buffs.RemoveBuff("buffShowMe", -1, false); }
        }
    }
}
