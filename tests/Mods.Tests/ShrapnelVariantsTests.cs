/*
 * Checks a plugin that gives each shrapnel piece a kind (metal, glass or wood) according to its
 * source, and rolls how many pieces a hurt adds. Hurt sets up one source beside a limb and runs a
 * frame. Kinds opens the shrapnel minigame and reads each piece's sprite. The last test feeds a
 * method without the patched IL shapes to the plugin's transpilers and expects its listing back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Mods.Tests
{
    [Collection("Game")]
    public class ShrapnelVariantsTests
    {
        private const string Guid = "local.casualtiesunknown.randomshrapnelpieces";

        private static MinigameBase Minigames => MinigameBase.main;

        /// <summary>A limb far from the world's own objects.</summary>
        private static Limb NewLimb()
        {
            Limb limb = new GameObject("Limb").AddComponent<Limb>();
            // Placed far away so the world's own objects do not hurt this limb or receive the
            // blasts.
            limb.transform.position = new Vector3(1000f, 0f);
            return limb;
        }

        /// <summary>What a player would see of a piece: the part's metal or glass sprite, or the game's own.</summary>
        private static string Kind(Image piece) =>
            piece.sprite.name.Contains("Metal") ? "metal" : piece.sprite.name.Contains("Glass") ? "glass" : "wood";

        /// <summary>The kinds of the pieces that the shrapnel minigame shows for the limb, sorted.</summary>
        private static string[] Kinds(Limb limb)
        {
            // Starts the minigame, runs a frame so its pieces spawn, reads their kinds, then ends
            // it.
            Minigames.StartMinigame(Minigames.shrapnelMinigame, limb);
            Engine.Frame();
            string[] kinds = Minigames.spawnedMiniGame.GetComponentsInChildren<Image>().Select(Kind).OrderBy(k => k).ToArray();
            Minigames.EndMinigame();
            return kinds;
        }

        /// <summary>The game hurts the limb once from the given source, at the limb's place.</summary>
        private static void Hurt(string source, Limb limb, float chance)
        {
            // The source object is named after the case and placed at the limb.
            var thing = new GameObject(source);
            thing.transform.position = limb.transform.position;
            // Explosion parameters centred on the limb. A chance of 0 is used to show that no
            // shrapnel is added.
            var explosion = new ExplosionParams { position = limb.transform.position, shrapnelChance = chance };
            switch (source)
            {
                case "ground glass":
                    Collision2D.Touch(thing.AddComponent<GroundGlass>().gameObject, limb.gameObject);
                    break;
                case "turret shot":
                    // A turret aimed at the limb, for a shot.
                    thing.AddComponent<TurretScript>().target = limb;
                    break;
                case "turret":
                    TurretScript turret = thing.AddComponent<TurretScript>();
                    // A turret with no health, carrying an explosion.
                    turret.health = 0f;
                    turret.explosion = explosion;
                    break;
                case "mine":
                    thing.AddComponent<MineScript>().explosion = explosion;
                    break;
                case "explosion":
                    WorldGeneration.CreateExplosion(explosion);
                    break;
                case "syringe":
                    // Breaks the needle during the syringe minigame.
                    Minigames.StartMinigame(Minigames.syringeMinigame, limb);
                    Engine.Frame();
                    ((SyringeMinigame)Minigames.currentMinigame).needleBroken = true;
                    Engine.Frame();
                    Minigames.EndMinigame();
                    break;
                default:
                    // A broken light bulb or lit dynamite, held in the limb's hand or (dynamite) on the ground.
                    Item item = thing.AddComponent<Item>();
                    item.id = source == "light bulb" ? "lightbulb" : "dynamite";
                    // Condition 0 and a spent fuse on a lit item set up the broken bulb or the
                    // exploding dynamite.
                    item.condition = 0f;
                    CustomItemBehaviour behaviour = thing.AddComponent<CustomItemBehaviour>();
                    behaviour.lit = true;
                    behaviour.fuse = 0f;
                    behaviour.explosionParams = explosion;
                    // Only the "dynamite" case stays on the ground. "light bulb" and "dynamite in
                    // hand" go in the limb's hand.
                    if (source != "dynamite") thing.transform.SetParent(limb.transform);
                    break;
            }
            // After one frame the source is destroyed, so each call hurts the limb once.
            Engine.Frame();
            Object.Destroy(thing);
        }

        // Each source hurts the limb twice: the pieces add up, and each kind shown is one of the source's.
        [Theory]
        [InlineData("ground glass", 6, 10, "glass")]
        [InlineData("turret shot", 8, 10, "metal")]
        [InlineData("light bulb", 4, 8, "glass")]
        [InlineData("dynamite in hand", 8, 10, "glass metal wood")]
        [InlineData("syringe", 2, 2, "metal")]
        [InlineData("mine", 8, 10, "metal wood")]
        [InlineData("dynamite", 8, 10, "wood")]
        [InlineData("turret", 8, 10, "metal wood")]
        [InlineData("explosion", 8, 10, "glass metal wood")]
        [InlineData("dynamite in hand", 0, 0, "", 0f)]
        [InlineData("mine", 0, 0, "", 0f)]
        public void EachSourceAddsARolledCountOfItsKinds(string source, int min, int max, string kinds, float chance = 1f)
        {
            Limb limb = NewLimb();
            using (var log = new LogCapture())
            {
                Hurt(source, limb, chance);
                Hurt(source, limb, chance);
                // Neither hurt may log an exception.
                Assert.DoesNotContain("Exception", log.Text);
            }
            Assert.InRange(limb.shrapnel, min, max);
            string[] shown = Kinds(limb);
            // One piece is shown per shrapnel.
            Assert.Equal(limb.shrapnel, shown.Length);
            // Every shown kind must be among the kinds listed for the source.
            Assert.All(shown, k => Assert.Contains(k, kinds.Split(' ')));
            Object.Destroy(limb.gameObject);
        }

        [Fact]
        public void MinigameShowsAPiecePerShrapnelInItsKindAndForgetsPulledOnes()
        {
            Limb limb = NewLimb();
            Hurt("ground glass", limb, 1f);
            int glass = limb.shrapnel;
            // Glass first, then metal, so the two kinds can be counted apart.
            Hurt("turret shot", limb, 1f);
            int count = limb.shrapnel;

            Minigames.StartMinigame(Minigames.shrapnelMinigame, limb);
            Engine.Frame();
            Image[] pieces = Minigames.spawnedMiniGame.GetComponentsInChildren<Image>();
            // Seven to ten pieces from the game's three, scattered in the box of those three (widened by 15 and 10).
            Assert.Equal(count, pieces.Length);
            // Pieces stay within x -35..35 and y -15..20.
            Assert.All(pieces, p => Assert.InRange(p.rectTransform.anchoredPosition.x, -35f, 35f));
            Assert.All(pieces, p => Assert.InRange(p.rectTransform.anchoredPosition.y, -15f, 20f));
            Assert.Equal(glass, pieces.Count(p => Kind(p) == "glass"));
            Assert.Equal(count - glass, pieces.Count(p => Kind(p) == "metal"));

            // Moving a glass piece to y 50, outside that box, counts as pulling it out.
            pieces.First(p => Kind(p) == "glass").rectTransform.anchoredPosition = new Vector2(0f, 50f);
            Engine.Frame();
            Assert.Equal(count - 1, limb.shrapnel);
            Minigames.EndMinigame();
            // The remaining kinds come back sorted, with one glass fewer and every metal piece
            // kept.
            Assert.Equal(Enumerable.Repeat("glass", glass - 1).Concat(Enumerable.Repeat("metal", count - glass)), Kinds(limb));
            Object.Destroy(limb.gameObject);
        }

        [Fact]
        public void LimbWithNoRememberedKindsGetsOnePerPiece()
        {
            Limb limb = NewLimb();
            // Shrapnel is set directly, so the limb has no remembered kinds.
            limb.shrapnel = 2;
            using (var log = new LogCapture())
            {
                Assert.Equal(2, Kinds(limb).Length);
                Assert.DoesNotContain("Exception", log.Text);
            }
            Object.Destroy(limb.gameObject);
        }

        /// <summary>No literal-5 store, no Math.Max stored into shrapnel, and no store after hasShrapnel.</summary>
        private static int Unshaped(Limb limb)
        {
            // Stores 4, puts Math.Max into a local, and reads hasShrapnel: close to the patched
            // shapes without matching any of them.
            limb.shrapnel = 4;
            int least = Math.Max(limb.shrapnel, 1);
            return limb.hasShrapnel ? least : 0;
        }

        [Fact]
        public void TranspilersLeaveAMethodWithoutTheirShapeUnchanged()
        {
            // The plugin's transpiler class, reached by reflection.
            Type transpilers = Game.Plugin(Guid).GetType("ShrapnelVariants.ShrapnelTranspilers");
            MethodInfo unshaped = typeof(ShrapnelVariantsTests).GetMethod(nameof(Unshaped), BindingFlags.NonPublic | BindingFlags.Static);
            string Listing(IEnumerable<CodeInstruction> codes) => string.Join("\n", codes);
            // The baseline listing of the method's unpatched instructions.
            string original = Listing(PatchProcessor.GetOriginalInstructions(unshaped));
            foreach ((string name, object[] extra) in new[]
            {
                ("ReplaceFixedAssignment", new object[] { "AddBullet" }),
                ("ReplaceSequentialAssignments", new object[] { "AddLightbulb", "AddExplosion" }),
                ("ReplaceSyringeAssignment", new object[0]),
                ("ReplaceExplosionBlock", new object[0]),
            })
            {
                // Each transpiler gets a fresh instruction list as its first argument, followed by
                // its method-name arguments.
                object[] args = extra.Prepend(PatchProcessor.GetOriginalInstructions(unshaped)).ToArray();
                // The returned listing must equal the baseline.
                Assert.Equal(original, Listing((IEnumerable<CodeInstruction>)transpilers.GetMethod(name).Invoke(null, args)));
            }
        }
    }
}
