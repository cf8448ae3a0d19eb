/*
 * Checks the mod's gore controls: recolouring blood particles, hiding blood screen effects and
 * forcing the game's gore censorship. Particles are spawned straight through ParticleEffect, and
 * their start colour is read back after the mod's hook has had its turn. Settings go through the
 * /gore endpoint or straight to GoreControl, and each test restores the defaults in finally
 * because the state is shared process-wide.
 */
using System;
using UnityEngine;
using Xunit;

namespace Mod.Tests
{
    [Collection("bridge")]
    public class GoreTests
    {
        readonly Bridge bridge;
        public GoreTests(Bridge bridge) { this.bridge = bridge; }

        /// <summary>
        /// Spawns a named effect with the given own colour and returns the first particle system's
        /// start colour as it ends up, recoloured or not.
        /// </summary>
        static Color Spawned(string name, Color own)
        {
            Transform t = ParticleEffect.SpawnParticleEffect(new ParticleEffect(name, own), 1);
            return t.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor;
        }

        /// <summary>
        /// Compares r, g and b within 0.01 and ignores alpha; the failure message shows the colour
        /// that was found.
        /// </summary>
        static void AssertColor(float r, float g, float b, Color c)
        {
            Assert.True(Math.Abs(c.r - r) < 0.01f && Math.Abs(c.g - g) < 0.01f && Math.Abs(c.b - b) < 0.01f, c.ToString());
        }

        [Fact]
        public void PinkRecoloursBloodParticlesOnly()
        {
            var red = new Color(0.6f, 0f, 0f, 1f);
            var yellow = new Color(1f, 1f, 0f, 1f);
            try
            {
                // Pink mode with colour 00FF00 means recoloured particles come out green.
                Assert.Contains("\"pink\":{\"on\":true,\"color\":\"00FF00\",\"bound\":true}", bridge.Get("/gore?pink=on&color=00FF00"));
                // Blood and gib effects turn green, while a muzzle flash keeps its yellow.
                AssertColor(0f, 1f, 0f, Spawned("blood_impact", red));
                AssertColor(0f, 1f, 0f, Spawned("zombie_gib_small", red));
                AssertColor(1f, 1f, 0f, Spawned("muzzle_flash", yellow));

                // an id learned through blood_ids counts as blood from then on
                AssertColor(1f, 1f, 0f, Spawned("sparks_red", yellow));
                // Before this, sparks_red is not blood; once its id is sent through blood_ids, it
                // is recoloured too.
                bridge.Get("/gore?blood_ids=" + ParticleEffect.ToId("sparks_red"));
                AssertColor(0f, 1f, 0f, Spawned("sparks_red", yellow));
                Assert.Contains("muzzle_flash", bridge.Get("/gore"));

                bridge.Get("/gore?pink=off");
                // With pink off, blood keeps its own red.
                AssertColor(0.6f, 0f, 0f, Spawned("blood_impact", red));
            }
            finally { bridge.Get("/gore?pink=off&color=FF69B4"); }
        }

        [Fact]
        public void BloodScreenHidesBloodEffectsButNotProtectedOnes()
        {
            var screen = ScreenEffects.Instance;
            // An effect already active before the blood screen hiding is turned on.
            screen.SetScreenEffect("Infected");
            try
            {
                Assert.Contains("\"bloodscreen\":{\"on\":true,\"bound\":true", bridge.Get("/gore?screen=on"));
                // The removal of active effects runs on the main thread, hence the flush.
                Bridge.Flush();
                Assert.DoesNotContain("Infected", screen.ActiveEffects);
                // While hiding is on, Dying and BloodSplatter never become active, but FadeToBlack
                // is left alone.
                screen.SetScreenEffect("Dying");
                screen.SetScreenEffect("BloodSplatter");
                screen.SetScreenEffect("FadeToBlack");
                Assert.Equal(new[] { "FadeToBlack" }, screen.ActiveEffects);
            }
            finally
            {
                bridge.Get("/gore?screen=off");
                // Removes the one effect the test left active.
                screen.DisableScreenEffect("FadeToBlack");
            }
            // With hiding off, Dying can show again.
            screen.SetScreenEffect("Dying");
            Assert.Contains("Dying", screen.ActiveEffects);
            screen.DisableScreenEffect("Dying");
        }

        [Fact]
        public void CensorForcesTheGamesGoreCensorship()
        {
            try
            {
                Assert.Contains("\"censor\":{\"on\":true,\"bound\":true}", bridge.Get("/gore?censor=on"));
                // Both the game manager and the zombie avatar report gore as censored while censor
                // is on.
                Assert.True(GameManager.Instance.IsGoreCensored());
                Assert.True(new AvatarZombieController().isCensoredContent());
            }
            finally { bridge.Get("/gore?censor=off"); }
            // Turning censor off gives back the game's own setting, which is false here.
            Assert.False(GameManager.Instance.IsGoreCensored());
        }

        [Fact]
        public void SetColorAcceptsSixHexDigitsWithOrWithoutHash()
        {
            try
            {
                // Surrounding spaces and a leading # are stripped, and the digits come back in
                // upper case.
                Assert.Equal("เปลี่ยนสีเลือดเป็น #00FF7F", GoreControl.SetColor(" #00ff7f "));
                Assert.Equal("เปลี่ยนสีเลือดเป็น #112233", GoreControl.SetColor("112233"));
                // Three digits, null and non-hex digits are each refused with an error message.
                Assert.StartsWith("รูปแบบสีผิด: ต้องเป็น hex 6 หลัก", GoreControl.SetColor("#FFF"));
                Assert.StartsWith("รูปแบบสีผิด: ต้องเป็น hex 6 หลัก", GoreControl.SetColor(null));
                Assert.StartsWith("รูปแบบสีผิด: hex ไม่ถูกต้อง", GoreControl.SetColor("GG0000"));
                // The status keeps the last valid colour, 112233, since the rejected calls change
                // nothing.
                Assert.Contains("\"color\":\"112233\"", GoreControl.StatusJson());
            }
            finally { GoreControl.SetColor("FF69B4"); }
        }

        [Fact]
        public void BloodScreenNamesRefuseProtectedEffects()
        {
            try
            {
                // From five names, the protected FadeToBlack and Blur are refused and the repeated
                // Dying is kept once, which leaves 2 set and 2 refused.
                Assert.Equal("ตั้งรายการเอฟเฟกต์ที่จะซ่อนเป็น 2 ตัว (ปฏิเสธ 2 ตัวที่เป็นของขวัญแกล้ง)", GoreControl.SetBloodScreenNames("Dying, FadeToBlack,Custom,Blur,Dying"));
                Assert.Equal("Dying,Custom", GoreControl.GetBloodScreenNamesCsv());
            }
            finally { bridge.Get("/gore?screen_names=Infected,Dying,Dead"); }
            // Setting the names through the endpoint replaces the list, in the order given.
            Assert.Equal("Infected,Dying,Dead", GoreControl.GetBloodScreenNamesCsv());
        }
    }
}
