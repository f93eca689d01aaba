using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using RagdollOnHit;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests
{
    public class EuphoriaLiteTests
    {
        static float Dist(Rigidbody a, Rigidbody b) => (a.position - b.position).magnitude;
        /// <summary>
        /// An NPC counts as locked while its puppet may not get up; the fall, last-stand, brace and
        /// hang tests read this.
        /// </summary>
        static bool Locked(PuppetMaster pm) => !Puppet(pm).canGetUp;

        /// <summary>
        /// The load has already run: the saved file holds the migrated keys, the load log reports
        /// the tuning, and RagdollApi.AutoKnockdown is off. Deinitializing Mods[1] turns it back
        /// on, and a hit on body 8 then leaves body 0 still. Re-initializing in finally keeps the
        /// shared mod loaded for later tests even when an assert fails.
        /// </summary>
        [Fact]
        public void LoadMigratesSettingsSubscribesAndUnloadUndoesIt()
        {
            string saved = File.ReadAllText(PrefsPath);
            Assert.Contains("CfgVersion = 63", saved);
            Assert.Contains("KneeChance = 0.7", saved);
            Assert.Contains("HangSeconds = 60.0", saved);
            Assert.Contains("[EuphoriaLite] DynamicRagdoll 1.0.86 loaded (balance ON).", LoadLog);
            Assert.Contains("[EuphoriaLite] Tuning: torso=0.25 head=0.15 steps=8", LoadLog);
            Assert.False(RagdollApi.AutoKnockdown);

            var pm = Scene();
            Mods[1].OnDeinitializeMelon();
            try
            {
                Assert.True(RagdollApi.AutoKnockdown);
                Hit(pm, 8, 1f);
                Assert.Equal(0f, Body(pm, 0).velocity.magnitude);
            }
            finally { Log(Mods[1].OnInitializeMelon); }
            Assert.False(RagdollApi.AutoKnockdown);
            Hit(pm, 8, 1f);
            Assert.True(Body(pm, 0).velocity.z > 0f);
        }

        /// <summary>
        /// In a live scene, the fall test frees a downed NPC by about 4 s, so an old NPC still
        /// locked 4 s after a scene load shows its timer went with the scene. The menu toggle
        /// writes three entries and saves. Enabled = false then appears on two lines, once in each
        /// category's own section, because the stub saves every category as a non-inline table.
        /// </summary>
        [Fact]
        public void SceneLoadClearsNpcStateAndTheMenuToggleSwitchesAllThree()
        {
            var old = Scene();
            Hit(old, 9, 3.5f);
            Assert.True(Locked(old));
            Scene(null);
            Tick(4f);
            Assert.True(Locked(old));   // its downed state went with the scene

            var page = Assert.Single(Page.Root.Elements.OfType<Page>(), p => p.ElementName == "DynamicRagdoll");
            var toggle = Assert.IsType<BoolElement>(page.Elements.Single(e => e.ElementName == "Euphoria"));
            Assert.Contains(page.Elements, e => e is FunctionElement && e.ElementName == "Version 1.2.2");
            try
            {
                toggle.Press(false);
                Assert.False(Pref<bool>("EuphoriaLite", "Enabled").Value || RagdollApi.EnabledEntry.Value || RagdollApi.EnvReactions);
                string saved = File.ReadAllText(PrefsPath);
                Assert.Contains("EnvReactions = false", saved);
                Assert.Equal(2, saved.Split('\n').Count(l => l == "Enabled = false"));
            }
            finally { toggle.Press(true); }
            Assert.True(Pref<bool>("EuphoriaLite", "Enabled").Value && RagdollApi.EnabledEntry.Value && RagdollApi.EnvReactions);
        }

        /// <summary>
        /// Balance is off, so the hit only clutches. At 0.1 s the left hand (body 12) is still at
        /// its start distance from the wound on body 8, to four decimals. By 0.5 s both hands are
        /// more than 0.2 closer, and the left arm's stun reads 0.15.
        /// </summary>
        [Fact]
        public void ClutchPullsBothHandsToTheWoundAfterTheDelay()
        {
            var pm = Scene();
            using (Set("BalanceEnabled", false))
            {
                float start = Dist(Body(pm, 12), Body(pm, 8));
                Hit(pm, 8, 2f);
                Tick(0.1f);
                Assert.Equal(start, Dist(Body(pm, 12), Body(pm, 8)), 4);
                Tick(0.4f);
                Assert.True(Dist(Body(pm, 12), Body(pm, 8)) < start - 0.2f);
                Assert.True(Dist(Body(pm, 15), Body(pm, 8)) < start - 0.2f);
                Assert.Equal(0.15f, Health(pm).stun_arm_lf, 2);
            }
        }

        /// <summary>
        /// With SharpClutchSeconds at 4, a clutch from a stab, an axe or a 3-damage blunt hit
        /// outlasts the 3.5 s tick and still holds 0.3. The gun wound and the 2-damage blunt hit
        /// are back to 1.
        /// </summary>
        [Fact]
        public void Clutch_HoldLengthHeadChanceSecondWoundAndHandSpeedCap()
        {
            Scene(null);
            using var _ = Set("BalanceEnabled", false);
            using var sharp = Set("SharpClutchSeconds", 4f);
            // The clutch holds the mapping for its delay, its length and 0.3 s.
            var gun = Spawn(); Hit(gun, 8, 2f);
            var stab = Spawn(); Hit(stab, 8, 2f, "Stabbing", null);
            var axe = Spawn(); Hit(axe, 8, 2f, "Axe", null);
            var chop = Spawn(); Hit(chop, 8, 3f, "Blunt", null);
            var blunt = Spawn(); Hit(blunt, 8, 2f, "Blunt", null);
            Tick(3.5f);
            Assert.Equal(new[] { 1f, 0.3f, 0.3f, 0.3f, 1f }, new[] { gun, stab, axe, chop, blunt }.Select(p => p.mappingWeight));

            // With HeadClutchChance 0, a head hit leaves the mapping at 1; the next one, under the
            // default chance, drops it to 0.3.
            var head = Spawn();
            using (Set("HeadClutchChance", 0f)) Hit(head, 9, 2f);
            Assert.Equal(1f, head.mappingWeight);
            Hit(head, 9, 2f);
            Assert.Equal(0.3f, head.mappingWeight);

            var two = Spawn();
            Hit(two, 8, 2f);
            Hit(two, 4, 2f);   // a second wound takes the right hand
            Tick(0.6f);
            Assert.True(Body(two, 15).position.y < Body(two, 12).position.y - 0.2f);
            // After 0.6 s the right hand (body 15) sits more than 0.2 below the left. A single
            // 0.02 s step must then bring a 30 m/s left hand under 10.
            Body(two, 12).velocity = new Vector3(30f, 0f, 0f);
            Tick(0.02f);
            Assert.True(Body(two, 12).velocity.magnitude < 10f);
        }

        /// <summary>
        /// A 1-damage blunt hit is a jab: there is no arm stun and both hands are flung upward. An
        /// identical left-hand velocity at 0.3 s and 0.4 s proves that no clutch pulls it.
        /// </summary>
        [Fact]
        public void LightBluntJabSnapsTheUpperBodyWithoutAClutch()
        {
            var pm = Scene();
            Hit(pm, 8, 1f, "Blunt", null);
            Assert.Equal((0f, 0f), (Health(pm).stun_arm_lf, Health(pm).stun_arm_rt));
            Assert.True(Body(pm, 12).velocity.y > 0.5f && Body(pm, 15).velocity.y > 0.5f);
            Tick(0.3f);
            var v = Body(pm, 12).velocity;
            Tick(0.1f);
            Assert.Equal(v, Body(pm, 12).velocity);   // no hand is pulled
        }

        /// <summary>
        /// Kick spawns a fresh NPC for each call and returns the speed that a 2-damage hit on body
        /// 8 gives body 0. Each kick is compared with the Eder22 kick to three decimals.
        /// </summary>
        [Fact]
        public void Classification_SharpAxeJabEnvAndGunCategoriesInOrder()
        {
            Scene(null);
            float Kick(string type, string gun, float damage = 2f)
            {
                var pm = Spawn();
                Hit(pm, 8, damage, type, gun);
                return Body(pm, 0).velocity.magnitude;
            }
            float eder = Kick("Piercing", "Eder22");
            var guns = new[] { ("Eder Pistol", 0.85f), ("MP5", 0.9f), ("M4A1", 1.15f), ("Mossberg 590", 1.2f), ("Desert Eagle", 1.25f), ("M1911", 1f), ("Blaster", 1f) };
            // Each gun must scale with its factor over 0.85; for example, the MP5 must give 0.9 /
            // 0.85 ≈ 1.059 times the Eder22 kick.
            foreach (var (gun, mult) in guns) Assert.Equal(mult / 0.85f, Kick("Piercing", gun) / eder, 3);
            // 0.75 × 0.85 = 0.6375. A stab must therefore give 0.4 / 0.6375 ≈ 0.627 times the
            // Eder22 kick, and blunt and axe hits 0.65 / 0.6375 ≈ 1.020 times.
            float gunVol = 0.75f * 0.85f;
            Assert.Equal(0.4f / gunVol, Kick("Stabbing", null) / eder, 3);
            Assert.Equal(0.65f / gunVol, Kick("Blunt", null) / eder, 3);
            Assert.Equal(0.65f / gunVol, Kick("Axe", null) / eder, 3);

            float ArmStun(string type, float damage)
            {
                var pm = Spawn();
                Hit(pm, 8, damage, type, null);
                return Health(pm).stun_arm_lf;
            }
            // Under the default PunchClutchMax, a 1-damage blunt hit stuns no arm, while a
            // 2-damage blunt hit or a 1-damage stab gives full stun. At PunchClutchMax 0, even the
            // 1-damage blunt hit stuns.
            Assert.Equal(new[] { 0f, 1f, 1f }, new[] { ArmStun("Blunt", 1f), ArmStun("Blunt", 2f), ArmStun("Stabbing", 1f) });
            using (Set("PunchClutchMax", 0f)) Assert.Equal(1f, ArmStun("Blunt", 1f));

            // Clutched bumps a fresh NPC on body 8 at the given speed and applies the
            // unchanged-velocity check to the left hand.
            bool Clutched(float speed)
            {
                var pm = Spawn();
                GameWorld.Bump(pm, 8, speed, "Barrel");
                Tick(0.4f);
                var v = Body(pm, 12).velocity;
                Tick(0.1f);
                return (v - Body(pm, 12).velocity).sqrMagnitude > 0f;
            }
            Assert.False(Clutched(2f));   // an env impact under PunchClutchMax damage is a jab
            Tick(1f);
            Assert.True(Clutched(4f));
        }

        /// <summary>
        /// A 2-damage hit on body 8 pushes body 0 forward and body 8 faster still. The mapping is
        /// at 0.3 after 1 s and back to 1 by 3 s, with no lock.
        /// </summary>
        [Fact]
        public void StaggerKicksTheHipsAwayAndEndsOnItsOwn()
        {
            var pm = Scene();
            Hit(pm, 8, 2f);
            Assert.True(Body(pm, 0).velocity.z > 0.03f);
            Assert.True(Body(pm, 8).velocity.z > Body(pm, 0).velocity.z);
            Assert.True(pm.GetComponent<Locomotion>().enabled);   // walk-through keeps the legs game-driven
            Tick(1f);
            Assert.Equal(0.3f, pm.mappingWeight);
            Tick(2f);
            Assert.Equal(1f, pm.mappingWeight);
            Assert.False(Locked(pm));
        }

        /// <summary>
        /// With WalkThrough off, the same hit disables Locomotion and Navigation and sets animator
        /// speed 0 and muscle weight 0.7. All of these are back after 4 s.
        /// </summary>
        [Fact]
        public void Stagger_FullTakeoverHoldsTheAIAndFreezesTheAnimator()
        {
            var pm = Scene();
            using (Set("WalkThrough", false))
            {
                Hit(pm, 8, 2f);
                Assert.False(pm.GetComponent<Locomotion>().enabled || pm.GetComponent<Navigation>().enabled);
                Assert.Equal((0f, 0.7f), (pm.targetAnimator.speed, pm.muscleWeight));
                Tick(4f);
                Assert.True(pm.GetComponent<Locomotion>().enabled);
                Assert.Equal((1f, 1f), (pm.targetAnimator.speed, pm.muscleWeight));
            }
        }

        /// <summary>
        /// Two 1.2-damage hits on body 0: 0.06 s apart they count as one volley and do not drop the
        /// NPC, 0.2 s apart they do, and after 1.5 s the first loss has drained.
        /// </summary>
        [Fact]
        public void BalanceMeter_VolleyWindowRecoveryAndLightHitsNeverDropByTheLegs()
        {
            Scene(null);
            bool Falls(float gap)
            {
                var pm = Spawn();
                Hit(pm, 0, 1.2f);
                Tick(gap);
                Hit(pm, 0, 1.2f);
                return Locked(pm);
            }
            Assert.False(Falls(0.06f));   // one volley: the second hit adds 30 %
            Assert.True(Falls(0.2f));
            Assert.False(Falls(1.5f));    // the loss drained

            // With the left leg stunned at 0.1, a 1-damage hit on body 2 keeps the NPC up, while a
            // 1.5-damage hit 2 s later drops it.
            var legs = Spawn();
            Health(legs).stun_leg_lf = 0.1f;
            Hit(legs, 2, 1f);
            Assert.False(Locked(legs));
            Tick(2f);
            Hit(legs, 2, 1.5f);
            Assert.True(Locked(legs));
        }

        /// <summary>
        /// A 3.5-damage head hit drops the NPC, unpins the puppet and stops Locomotion.
        /// </summary>
        [Fact]
        public void FallKnocksDownWithTheGetupLockedThenAllowsIt()
        {
            var pm = Scene();
            Hit(pm, 9, 3.5f);
            Assert.True(Locked(pm));
            Assert.Equal(BehaviourPuppet.State.Unpinned, Puppet(pm).state);
            Assert.False(pm.GetComponent<Locomotion>().enabled);
            Tick(1f);
            Assert.NotEqual(Vector3.zero, Body(pm, 3).velocity);   // writhe
            // A head placed at 0.2 and stopped must gain upward speed within a single step.
            var head = Body(pm, 9);
            head.position = new Vector3(head.position.x, 0.2f, head.position.z);
            head.velocity = Vector3.zero;
            Tick(0.02f);
            Assert.True(head.velocity.y > 0.3f);   // kept off the floor
            // The times add up: the NPC is still locked 1 + 0.02 + 1.8 = 2.82 s after the hit and
            // free by 4.02 s.
            Tick(1.8f);
            Assert.True(Locked(pm));
            Tick(1.2f);
            Assert.False(Locked(pm));
            Assert.Equal(BehaviourPuppet.State.Puppet, Puppet(pm).state);
            Assert.True(pm.GetComponent<Locomotion>().enabled);
        }

        /// <summary>
        /// The same 3.9-damage hit on body 8 becomes a 0.3-mapping stagger at KneeChance 1 and a
        /// locked fall at KneeChance 0.
        /// </summary>
        [Fact]
        public void GutShot_KneeChanceTurnsAFallIntoAStagger()
        {
            Scene(null);
            var knees = Spawn();
            using (Set("KneeChance", 1f)) Hit(knees, 8, 3.9f);
            Assert.False(Locked(knees));
            Tick(0.5f);
            Assert.Equal(0.3f, knees.mappingWeight);
            var falls = Spawn();
            using (Set("KneeChance", 0f)) Hit(falls, 8, 3.9f);
            Assert.True(Locked(falls));
        }

        /// <summary>
        /// At LastStandChance 1, a 6-hp NPC hit for 3.5 stays down 17.5 s and is free 1.2 s later.
        /// At chance 0, the same NPC staggers instead of falling.
        /// </summary>
        [Fact]
        public void LastStandRollsOnceAndExtendsTheFloorClutchUpToMaxRolls()
        {
            Scene(null);
            using var _ = Set("LastStandChance", 1f);
            var pm = Spawn("Guard", 6f);
            Hit(pm, 9, 3.5f);
            Assert.True(Locked(pm));
            Tick(17.5f);   // 3 x FallSeconds, then three rolls of 3 s
            Assert.True(Locked(pm));
            Tick(1.2f);
            Assert.False(Locked(pm));

            using (Set("LastStandChance", 0f))
            {
                var loser = Spawn("Guard", 6f);
                Hit(loser, 9, 3.5f);
                Assert.False(Locked(loser));   // keeps fighting
                Tick(0.5f);
                Assert.Equal(0.3f, loser.mappingWeight);
            }
        }

        /// <summary>
        /// With eight NPCs at chance 0.5, the test needs at least one to stay down and at least one
        /// to lose its roll. The losers then take a second head hit, still at 0.5, and stay up
        /// because their lost roll sticks. A third hit at chance 1 downs every one of them.
        /// </summary>
        [Fact]
        public void LastStandRoll_IsStickyPerNpcAndOneShortCircuitsTheRoll()
        {
            Scene(null);
            using var _ = Set("LastStandChance", 0.5f);
            var npcs = Enumerable.Range(0, 8).Select(i => Spawn("Guard", 8f)).ToList();
            foreach (var pm in npcs) Hit(pm, 9, 3.5f);
            var losers = npcs.Where(pm => !Locked(pm)).ToList();
            Assert.NotEmpty(losers);
            Assert.NotEqual(npcs.Count, losers.Count);
            // Each further hit tips the meter again: 55 % of it stays after a lost roll.
            Tick(0.2f);
            foreach (var pm in losers) Hit(pm, 9, 1.5f);
            Assert.DoesNotContain(losers, Locked);
            Tick(0.2f);
            using (Set("LastStandChance", 1f))
                foreach (var pm in losers) Hit(pm, 9, 1.5f);
            Assert.All(losers, pm => Assert.True(Locked(pm)));
        }

        /// <summary>
        /// What is left is hp minus the 3.5 damage. 8.5 hp leaves 5, which equals the absolute cap
        /// and counts. 10 hp leaves 6.5, which is 65 % and does not pass a 0.65 cap but does pass
        /// 0.66.
        /// </summary>
        [Fact]
        public void LowHp_AbsoluteCapIsInclusiveFractionCapIsStrict()
        {
            Scene(null);
            using var _ = Set("LastStandChance", 1f);
            bool LastStand(float hp, float abs, float frac)
            {
                using var a = Set("LastStandHpAbs", abs);
                using var f = Set("LastStandHp", frac);
                var pm = Spawn("Guard", hp);
                Hit(pm, 9, 3.5f);
                Tick(4f);
                return Locked(pm);
            }
            Assert.True(LastStand(8.5f, 5f, 0f));    // 5 hp left, at the cap
            Assert.False(LastStand(10f, 0f, 0.65f)); // 65 % left, at the cap
            Assert.True(LastStand(10f, 0f, 0.66f));
        }

        /// <summary>
        /// The stagger first changes muscle 8's weight. A 20-damage head hit must then lift body 8
        /// by more than 1 m/s, reset muscle 8 to 1, and set the puppet's weight to the DeathMuscle
        /// value.
        /// </summary>
        [Fact]
        public void DeathArchesGivesTheScalesBackAndSetsTheDeathMuscle()
        {
            var pm = Scene();
            using var _ = Set("RagdollOnHit", "DeathMuscle", 0.25f);
            Hit(pm, 8, 2f);
            Tick(0.3f);
            Assert.True(pm.muscles[8].props.muscleWeight != 1f);
            float vy = Body(pm, 8).velocity.y;
            Hit(pm, 9, 20f);
            Assert.True(Body(pm, 8).velocity.y > vy + 1f);
            Assert.Equal(1f, pm.muscles[8].props.muscleWeight);
            Assert.Equal(0.25f, pm.muscleWeight);
        }

        /// <summary>
        /// Builds a lone NPC falling at 2 m/s past a 0.4 × 1 × 0.2 ledge. The loop's ten 0.02 s
        /// steps span 0.2 s, longer than one 0.15 s probe period, and it stops early once
        /// Locomotion is disabled.
        /// </summary>
        static PuppetMaster Hanging(out Collider wall)
        {
            Scene(null);
            wall = GameWorld.Wall("Ledge", new Vector3(-0.78f, 1.45f, 3.25f), new Vector3(0.4f, 1f, 0.2f));
            var pm = Spawn();
            GameWorld.SetVelocity(pm, new Vector3(0f, -2f, 0f));
            // The hand probe runs every 0.15 s; the grab holds the AI.
            for (int i = 0; i < 10 && pm.GetComponent<Locomotion>().enabled; i++) Tick(0.02f);
            return pm;
        }

        [Fact]
        public void FallingHandTouchingAWallGrabsAndHangs()
        {
            var pm = Hanging(out var wall);
            Assert.False(pm.GetComponent<Locomotion>().enabled);
            Tick(1.2f);
            var hand = Body(pm, 12);
            Assert.True((wall.ClosestPoint(hand.position) - hand.position).magnitude < 0.2f);
            Assert.True(hand.position.y > 1f);   // the rest of him fell to the floor
            Assert.Equal(0f, Body(pm, 3).position.y, 2);
        }

        /// <summary>
        /// A 1-damage hit keeps the hang, while a 2-damage hit releases it. A later wall touch then
        /// leaves the NPC falling and locked. A flat shelf under the hand is refused: within one
        /// 0.16 s tick the log reports a rejection and Locomotion stays on.
        /// </summary>
        [Fact]
        public void Hang_RejectsFloorsAndAHarderHitDropsIt()
        {
            var pm = Hanging(out _);
            Hit(pm, 8, 1f);
            Assert.False(pm.GetComponent<Locomotion>().enabled);   // a light hit keeps the hang
            Hit(pm, 8, 2f);
            Assert.True(pm.GetComponent<Locomotion>().enabled);
            GameWorld.SetVelocity(pm, new Vector3(0f, -2f, 0f));
            Tick(0.4f);
            Assert.True(Locked(pm));   // touching the wall again within 20 s leaves the stagger to fall

            Scene(null);
            GameWorld.Wall("Shelf", new Vector3(-0.78f, 1.2f, 3f), new Vector3(0.4f, 0.2f, 0.4f));
            pm = Spawn();
            GameWorld.SetVelocity(pm, new Vector3(0f, -2f, 0f));
            Assert.Contains("Hang reject npc=", Tick(0.16f));
            Assert.True(pm.GetComponent<Locomotion>().enabled);
        }

        /// <summary>
        /// A zero-damage hit followed by a 3 m/s drop locks the NPC and leaves its left hand
        /// falling slower than the rest. The NPC is free by 2.7 s, and lifting body 0 to 0.6 logs
        /// the up check.
        /// </summary>
        [Fact]
        public void PassiveBraceOnAFallWithNoHitThenTheUpWatch()
        {
            var pm = Scene();
            Hit(pm, 8, 0f);
            GameWorld.SetVelocity(pm, new Vector3(0f, -3f, 0f));
            Tick(0.2f);
            Assert.True(Locked(pm));
            Assert.True(Body(pm, 12).velocity.y > -3f);   // arms flung out
            Tick(2.5f);
            Assert.False(Locked(pm));
            Body(pm, 0).position = new Vector3(0f, 0.6f, 3f);
            Assert.Contains("Up: npc=", Tick(0.2f));
        }

        /// <summary>
        /// With Enabled off, a hit moves nothing, but a 20-damage head hit still sets the death
        /// muscle and lifts body 8. With MeleeEnabled off, only the blunt hit is ignored.
        /// </summary>
        [Fact]
        public void DisabledSkipsReactionsButHandlesDeathAndMeleeSwitchSkipsMelee()
        {
            Scene(null);
            using var _ = Set("RagdollOnHit", "DeathMuscle", 0.25f);
            using (Set("Enabled", false))
            {
                var pm = Spawn();
                Hit(pm, 8, 2f);
                Assert.Equal(Vector3.zero, Body(pm, 0).velocity);
                Hit(pm, 9, 20f);
                Assert.Equal(0.25f, pm.muscleWeight);
                Assert.True(Body(pm, 8).velocity.y > 1f);
            }
            using (Set("MeleeEnabled", false))
            {
                var pm = Spawn();
                Hit(pm, 8, 2f, "Blunt", null);
                Assert.Equal(Vector3.zero, Body(pm, 0).velocity);
                Hit(pm, 8, 2f);
                Assert.NotEqual(Vector3.zero, Body(pm, 0).velocity);
            }
        }
    }
}
