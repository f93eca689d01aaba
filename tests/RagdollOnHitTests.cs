/*
 * Tests RagdollOnHit through RagdollApi and the simulated world. Areas covered: load-time
 * migration, gun-hit events, knockdown and getup timing, windowed prop impacts, velocity-spike
 * logs, hand touches, Hold timers, health and stun accessors, and the name and region tables. Each
 * test starts from Scene or Spawn, drives the world with Hit, Bump, SetVelocity and Tick, then
 * checks puppet fields, recorded events or captured console text. Preferences are changed through
 * Set scopes, and static switches are reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using RagdollOnHit;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests
{
    public class RagdollOnHitTests
    {
        [Fact]
        public void LoadCreatesSettingsMigratesOldEnvDefaultsAndPatchesTheBroadcaster()
        {
            Assert.NotNull(MelonLoader.MelonPreferences.GetCategory("RagdollOnHit"));
            Assert.Contains("[env] patched MuscleCollisionBroadcaster.OnCollisionEnter", LoadLog);
            Assert.Contains("[env] probe installed (collPatches=2)", LoadLog);
            string saved = File.ReadAllText(PrefsPath);
            Assert.Contains("EnvMaxLogs = 200", saved);
            Assert.Contains("EnvMinDeltaV = 2.5", saved);
            Assert.Contains("EnvMinRel = 1.5", saved);
            Assert.Equal(200, Pref<int>("RagdollOnHit_Env", "EnvMaxLogs").Value);
        }

        [Fact]
        public void GunHitRaisesOneNpcHitInfoToEverySubscriber()
        {
            var pm = Scene();
            // Added before Hits subscribes; the one recorded hit and the logged error show that a
            // throwing subscriber is reported while the others still receive the hit.
            Action<NpcHitInfo> thrower = _ => throw new InvalidOperationException("boom");
            RagdollApi.OnNpcHit += thrower;
            try
            {
                using var hits = new Hits();
                string log = Hit(pm, 8, 2f, "Piercing", "Eder22");
                var info = Assert.Single(hits);
                Assert.Contains("RagdollApi subscriber threw", log);
                Assert.Same(pm, info.Puppet);
                Assert.Same(Puppet(pm), info.Behaviour);
                Assert.Same(Health(pm), info.Health);
                Assert.Same(Body(pm, 8), info.Body);
                // Muscle 8 is in the Torso row of the RegionOf table, and 2 damage lands in the
                // Medium tier.
                Assert.Equal((8, MuscleRegion.Torso, HitTier.Medium, 2f, "Piercing", "Eder22"),
                    (info.MuscleIndex, info.Region, info.Tier, info.Damage, info.AttackType, info.Gun));
                Assert.True(info.HasHitPoint);
                // The NPC stands at z = 3, so the hit point lies on it and the unit direction
                // points along +z.
                Assert.Equal(3f, info.HitPoint.z, 3);
                Assert.Equal(1f, info.Direction.magnitude, 3);
                Assert.True(info.Direction.z > 0.99f);
                Assert.False(info.IsDead);

                // 20 damage is more than the spawn's 10 hp, so this hit kills and is recorded as
                // Heavy.
                Hit(pm, 9, 20f);
                Assert.True(hits[1].IsDead);
                Assert.Equal(HitTier.Heavy, hits[1].Tier);
                Hit(pm, 9, 1f);
                Assert.Equal(2, hits.Count);   // a dead NPC raises nothing

                Hit(Spawn("Turret_Rig"), 8, 2f);
                Assert.Equal(2, hits.Count);
            }
            finally { RagdollApi.OnNpcHit -= thrower; }
        }

        [Fact]
        public void AutoKnockdownDownsOnMediumHitsAndGetsUpAfter()
        {
            var pm = Scene();
            // AutoKnockdown is static, so the finally below turns it off again before the
            // preference scopes close.
            RagdollApi.AutoKnockdown = true;
            using (Set("BalanceEnabled", false))
            using (Set("RagdollOnHit", "DeathMuscle", 0.25f))
            {
                try
                {
                    Hit(pm, 8, 2f);
                    Assert.Equal(BehaviourPuppet.State.Unpinned, Puppet(pm).state);
                    Assert.Equal(0f, pm.muscleWeight);
                    // Still down at 2.8 s and standing by 3.2 s, so the getup happens between
                    // these two ticks.
                    Tick(2.8f);
                    Assert.Equal(BehaviourPuppet.State.Unpinned, Puppet(pm).state);
                    Tick(0.4f);
                    Assert.Equal(BehaviourPuppet.State.Puppet, Puppet(pm).state);
                    Assert.Equal(1f, pm.muscleWeight);

                    // The killing hit leaves muscleWeight equal to the DeathMuscle setting.
                    Hit(pm, 9, 20f);
                    Assert.Equal(0.25f, pm.muscleWeight);
                }
                finally { RagdollApi.AutoKnockdown = false; }
            }
        }

        [Fact]
        public void Knockdown_LightHitsNeverHeavyHitsAlways()
        {
            var pm = Scene();
            using (Set("Enabled", false))
            {
                // Damage 1, 2 and 4 on the same torso muscle: only the 4 hit unpins the puppet.
                Hit(pm, 8, 1f);
                Assert.Equal(BehaviourPuppet.State.Puppet, Puppet(pm).state);
                Hit(pm, 8, 2f);   // AutoKnockdown is off while EuphoriaLite's balance is on
                Assert.Equal(BehaviourPuppet.State.Puppet, Puppet(pm).state);
                Hit(pm, 8, 4f);
                Assert.Equal(BehaviourPuppet.State.Unpinned, Puppet(pm).state);
            }
        }

        [Fact]
        public void PropImpactsCollectForAWindowAndFireOneEnvHit()
        {
            var pm = Scene();
            using var hits = new Hits();
            // The env lines may print during the bumps or during later ticks, so the captured logs
            // are joined.
            string log = Log(() =>
            {
                GameWorld.Bump(pm, 8, 4f, "Barrel_Prop");
                GameWorld.Bump(pm, 9, 3.9f, "Barrel_Prop");   // similar speed, the head outweighs the chest
            });
            // At 0.08 s the window is still open and nothing is raised; by 0.18 s it has closed
            // and exactly one hit comes out.
            log += Tick(0.08f);
            Assert.Empty(hits);
            log += Tick(0.1f);
            var info = Assert.Single(hits);
            Assert.Equal((9, MuscleRegion.Head, "impact:prop", "Env", HitTier.Medium), (info.MuscleIndex, info.Region, info.AttackType, info.Gun, info.Tier));
            // 1.95 is half the head bump's 3.9 m/s; the chest's 4 m/s bump was not chosen.
            Assert.Equal(1.95f, info.Damage, 3);
            Assert.True(info.ForceClutch);
            Assert.True(info.Direction.z > 0.99f);
            Assert.Contains("[env-hit 1/200] npc=Guard#", log);
            Assert.Contains("[env-react 1]", log);
        }

        [Fact]
        public void EnvImpactWindow_HarderHitWinsAndOnlyLiveUnexcludedPropHitsReact()
        {
            Scene(null);
            using var hits = new Hits();
            // Fires spawns a fresh NPC unless one is given, so no cooldown carries over, then
            // counts hits raised within 0.2 s of the action.
            int Fires(Action<PuppetMaster> act, PuppetMaster pm = null)
            {
                pm ??= Spawn();
                int before = hits.Count;
                act(pm);
                Tick(0.2f);
                return hits.Count - before;
            }

            var a = Spawn();
            // Muscle 3 at 4 m/s beats the head at 3 m/s, so a clear speed gap outweighs the head
            // preference seen in the previous test.
            Assert.Equal(1, Fires(pm => { GameWorld.Bump(pm, 9, 3f, "Crate"); GameWorld.Bump(pm, 3, 4f, "Crate"); }, a));
            Assert.Equal(3, hits.Last().MuscleIndex);
            Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 4f, "Crate"), a));   // cooldown
            Tick(0.5f);
            Assert.Equal(1, Fires(pm => GameWorld.Bump(pm, 8, 4f, "Crate"), a));

            // Each of these raises nothing: a wall, a bone name, a rig name, a 1 m/s bump, a dead
            // NPC, an excluded NPC, and EnvForce set to 0.
            Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 4f, "Concrete Wall")));
            Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 4f, "Spine_M")));
            Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 4f, "RigManager")));
            Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 1f, "Crate")));
            Assert.Equal(0, Fires(pm => { pm.isAlive = false; GameWorld.Bump(pm, 8, 4f, "Crate"); }));
            Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 4f, "Crate"), Spawn("Omni Crablet")));
            using (Set("RagdollOnHit_Env", "EnvForce", 0f))
                Assert.Equal(0, Fires(pm => GameWorld.Bump(pm, 8, 4f, "Crate")));
        }

        [Fact]
        public void VelocitySpikesAreLoggedWithNearbyNamesCooldownAndCap()
        {
            Scene(null);
            // The pillar stands 0.8 m to the side of the NPC's spot, so it appears in the near
            // list.
            GameWorld.Wall("Pillar", new Vector3(0.8f, 1f, 3f), new Vector3(0.2f, 2f, 0.2f));
            var pm = Spawn();
            // One step first, so the next velocity change is measured from a settled reading.
            Tick(0.02f);
            GameWorld.SetVelocity(pm, new Vector3(0f, 0f, 5f));
            string log = Tick(0.02f);
            Assert.Contains("[env-spike 1/200] npc=Guard#", log);
            Assert.Contains("dV=5.0m/s", log);
            Assert.Contains("near=[Pillar", log);
            // Reversing to −5 m/s is a larger change of 10 m/s, yet nothing is logged while this
            // NPC cools down.
            GameWorld.SetVelocity(pm, new Vector3(0f, 0f, -5f));
            Assert.DoesNotContain("[env-spike", Tick(0.02f));   // per-NPC cooldown
            // With the cap at 1 and one spike already logged, a fresh spike after the cooldown
            // still prints nothing.
            using (Set("RagdollOnHit_Env", "EnvMaxLogs", 1))
            {
                Tick(1f);
                GameWorld.SetVelocity(pm, new Vector3(0f, 0f, 5f));
                Assert.DoesNotContain("[env-spike", Tick(0.02f));
            }
        }

        [Fact]
        public void HandContactsAndFallingHandsNearWallsRaiseHandTouches()
        {
            Scene(null);
            // The ledge's near face is at z = 3.25 − 0.1 = 3.15, facing −z toward the NPC; the
            // fall check below reads these back.
            GameWorld.Wall("Ledge", new Vector3(0.78f, 1.45f, 3.25f), new Vector3(0.4f, 1f, 0.2f));
            var pm = Spawn();
            var touches = new List<EnvHandTouch>();
            Action<EnvHandTouch> add = touches.Add;
            RagdollApi.OnEnvHandTouch += add;
            try
            {
                // Muscle 12 is in the ArmL row; bumping the ledge there gives one touch at that
                // hand body's position.
                Log(() => GameWorld.Bump(pm, 12, 2f, "Ledge"));
                var touch = Assert.Single(touches);
                Assert.Equal(12, touch.MuscleIndex);
                Assert.True(touch.HasPoint);
                Assert.Equal(Body(pm, 12).position.x, touch.Point.x, 3);

                // Falling at 2 m/s with no bump, muscle 15 (an ArmR index) reaches the ledge and
                // reports the face point and its normal.
                GameWorld.SetVelocity(pm, new Vector3(0f, -2f, 0f));
                Tick(0.2f);
                touch = touches.Find(t => t.MuscleIndex == 15);
                Assert.NotNull(touch);
                Assert.Equal(3.15f, touch.Point.z, 2);
                Assert.Equal(-1f, touch.Normal.z, 3);
                Assert.DoesNotContain(touches, t => t.MuscleIndex == 12 && t != touches[0]);
            }
            finally { RagdollApi.OnEnvHandTouch -= add; }
        }

        [Fact]
        public void ForceApiHoldsActOnThePuppetAndEnd()
        {
            var pm = Scene();
            var h = Health(pm);
            // Each hold lasts 1 s; HoldLimp takes 0.4 as the muscle weight and 1 as the duration.
            RagdollApi.HoldMapping(pm, 1f, 0.2f);
            RagdollApi.HoldLimp(pm, h, 0.4f, 1f);
            RagdollApi.HoldLoco(pm, 1f);
            RagdollApi.HoldNav(pm, 1f);
            RagdollApi.HoldLiteLoco(pm, 1f);
            // Writing 0.9 during the hold is overridden, and after 0.5 s the held 0.2 is back.
            pm.mappingWeight = 0.9f;
            Tick(0.5f);
            Assert.Equal((0.2f, 0.4f), (pm.mappingWeight, pm.muscleWeight));
            Assert.False(pm.GetComponent<Locomotion>().enabled || pm.GetComponent<Navigation>().enabled || pm.GetComponent<LiteLocomotion>().enabled);
            Assert.Contains("[diag] npc=Guard#", Log(() => RagdollApi.Diag(pm)));
            // By 1.1 s every hold has ended: mappingWeight is 1, not the 0.9 written during the
            // hold, and the three components are enabled again.
            Tick(0.6f);
            Assert.Equal((1f, 1f), (pm.mappingWeight, pm.muscleWeight));
            Assert.True(pm.GetComponent<Locomotion>().enabled && pm.GetComponent<Navigation>().enabled && pm.GetComponent<LiteLocomotion>().enabled);

            // A 1 s knockdown: down with no muscle weight at 0.5 s, standing with full weight at
            // 1.1 s.
            RagdollApi.KnockDown(pm, h, 1f);
            Tick(0.5f);
            Assert.Equal((BehaviourPuppet.State.Unpinned, 0f), (Puppet(pm).state, pm.muscleWeight));
            Tick(0.6f);
            Assert.Equal((BehaviourPuppet.State.Puppet, 1f), (Puppet(pm).state, pm.muscleWeight));
        }

        [Fact]
        public void Holds_LengthenNeverShortenWaitForTheGetupAndReleaseAIGivesBack()
        {
            var pm = Scene();
            RagdollApi.HoldMapping(pm, 2f);
            // The shorter second call does not cut the first hold, so the mapping is still held at
            // 1 s.
            RagdollApi.HoldMapping(pm, 0.5f);
            Tick(1f);
            Assert.Equal(0.3f, pm.mappingWeight);   // the default weight, still held

            // With getup disabled the puppet stays down past the 0.5 s knockdown, then gets up
            // within one step of re-enabling.
            RagdollApi.SetGetupDisabled(pm, true);
            RagdollApi.KnockDown(pm, Health(pm), 0.5f);
            Tick(1f);
            Assert.Equal(BehaviourPuppet.State.Unpinned, Puppet(pm).state);
            RagdollApi.SetGetupDisabled(pm, false);
            Tick(0.02f);
            Assert.Equal(BehaviourPuppet.State.Puppet, Puppet(pm).state);

            pm = Spawn();
            pm.mappingWeight = 0.8f;
            RagdollApi.HoldMapping(pm, 5f, 0.1f);
            RagdollApi.HoldLimp(pm, Health(pm), 0.5f, 5f);
            RagdollApi.KnockDown(pm, Health(pm), 5f);
            RagdollApi.HoldLoco(pm, 5f);
            // With no Tick, ReleaseAI ends the holds and the knockdown at once, restoring the 0.8
            // set before the hold, full muscle weight, the puppet state and locomotion.
            RagdollApi.ReleaseAI(pm);
            Assert.Equal((0.8f, 1f, BehaviourPuppet.State.Puppet, true),
                (pm.mappingWeight, pm.muscleWeight, Puppet(pm).state, pm.GetComponent<Locomotion>().enabled));
        }

        [Fact]
        public void HealthAndStunReadAndWriteTheGameFields()
        {
            var pm = Scene();
            var h = Health(pm);
            h.cur_hp = 3f;
            h.maxHitPoints = 12f;
            // 3 of 12 hp gives a fraction of 0.25.
            Assert.Equal((3f, 0.25f), (RagdollApi.CurHp(h), RagdollApi.HpFraction(h)));
            h.stun_arm_lf = 0.6f;
            Assert.Equal(0.6f, RagdollApi.GetLimbStun(h, MuscleRegion.LeftHand));
            RagdollApi.SetLimbStun(h, MuscleRegion.LegR, 0.4f);
            RagdollApi.SetLimbStun(h, MuscleRegion.LegR, 0.9f);   // only ever lowers
            Assert.Equal(0.4f, h.stun_leg_rt);
            // SetLimbStunLevel clamps into 0..1 (1.7 becomes 1, −0.2 becomes 0), and Gut shares
            // Torso's value, so it writes stun_spine.
            RagdollApi.SetLimbStunLevel(h, MuscleRegion.Gut, 1.7f);
            RagdollApi.SetLimbStunLevel(h, MuscleRegion.ArmLeft, -0.2f);
            Assert.Equal((1f, 0f, 0.4f), (h.stun_spine, h.stun_arm_lf, h.stun_leg_rt));
            Assert.True(RagdollApi.SetGetupDisabled(pm, true));
            Assert.False(Puppet(pm).canGetUp);
            Assert.True(RagdollApi.SetGetupDisabled(pm, false));
            Assert.True(Puppet(pm).canGetUp);
        }

        [Fact]
        public void HealthAndGetup_FallBackWhenUnreadable()
        {
            var pm = Scene();
            var h = Health(pm);
            // Null health reads as -1 hp, with full fraction and full stun.
            Assert.Equal((-1f, 1f, 1f), (RagdollApi.CurHp(null), RagdollApi.HpFraction(null), RagdollApi.GetLimbStun(null, MuscleRegion.Head)));
            // 15 hp gives a fraction of 1, and a zero max also gives 1 instead of dividing.
            h.cur_hp = 15f;
            Assert.Equal(1f, RagdollApi.HpFraction(h));
            h.maxHitPoints = 0f;
            Assert.Equal(1f, RagdollApi.HpFraction(h));
            Assert.False(RagdollApi.SetGetupDisabled(null, true));
            // With no behaviours there is no puppet to lock, so the call returns false and logs a
            // diagnostic.
            pm.behaviours = new BehaviourBase[0];
            string log = Log(() => Assert.False(RagdollApi.SetGetupDisabled(pm, true)));
            Assert.Contains("Getup lock FAILED diag", log);
        }

        [Fact]
        public void BodyGateRegionsAndEnvImpactNames()
        {
            Scene(null);
            var omni = Spawn("Omni_T pose Rig UK");
            // When the name gate skips an NPC, it logs the token that matched.
            Assert.Contains("NPC gate: skipping 'Omni_T pose Rig UK' (matched 'omni')", Log(() => Assert.True(RagdollApi.IsExcluded(omni))));
            var guard = Spawn();
            Assert.False(RagdollApi.IsExcluded(guard));
            Assert.True(RagdollApi.IsNullBody(Spawn("NullBody Agent 3")));
            Assert.False(RagdollApi.IsNullBody(guard));
            Assert.Equal(MuscleRegion.ArmR, RagdollApi.RegionOf(15));
            // Both the mixed-case and the upper-case names count, while null and 'Piercing' do
            // not.
            Assert.True(RagdollApi.IsEnvImpact("EnvImpact_Low") && RagdollApi.IsEnvImpact("IMPACT"));
            Assert.False(RagdollApi.IsEnvImpact(null) || RagdollApi.IsEnvImpact("Piercing"));
        }

        [Fact]
        public void ExclusionGate_NormalisesNamesWalksSixLevelsAndCaches()
        {
            Scene(null);
            // Under hangs the NPC beneath a chain of new parents, and only the top one gets the
            // name to match.
            PuppetMaster Under(string name, int depth)
            {
                var pm = Spawn();
                var t = pm.transform;
                for (int i = 1; i <= depth; i++) t = t.parent = new GameObject(i == depth ? name : "Level" + i).transform;
                return pm;
            }
            // A name five parents up is caught and one six up is not, so the walk covers the NPC's
            // own object and five ancestors.
            Assert.True(RagdollApi.IsExcluded(Under("Mage_Boss", 5)));
            Assert.False(RagdollApi.IsExcluded(Under("Mage_Boss", 6)));
            Assert.True(RagdollApi.IsExcluded(Spawn("NULL-rat (2)")));
            Assert.True(RagdollApi.IsExcluded(Spawn("Firewall Guard")));   // tokens match inside words
            Assert.False(RagdollApi.IsExcluded(Spawn("Cultíst")));         // non-ASCII letters drop out

            var guard = Spawn();
            Assert.False(RagdollApi.IsExcluded(guard));
            // The rename is not seen until a scene load clears the cached verdict.
            guard.gameObject.name = "Turret";
            Assert.False(RagdollApi.IsExcluded(guard));   // cached per NPC
            foreach (var mod in Mods) mod.OnSceneWasLoaded(2, "Again");
            Assert.True(RagdollApi.IsExcluded(guard));
        }

        [Fact]
        public void RegionOf_MapsEveryIndexAndTheAliasesShareValues()
        {
            // Regions for muscles 0 to 16; index 16 maps to Head as well as 9.
            var expected = new[] { "Hips", "LegL", "LegL", "LegL", "LegR", "LegR", "LegR", "Torso", "Torso", "Head",
                "ArmL", "ArmL", "ArmL", "ArmR", "ArmR", "ArmR", "Head" };
            for (int i = 0; i < 17; i++) Assert.Equal(Enum.Parse<MuscleRegion>(expected[i]), RagdollApi.RegionOf(i));
            Assert.Equal(MuscleRegion.Unknown, RagdollApi.RegionOf(-1));
            Assert.Equal(MuscleRegion.Unknown, RagdollApi.RegionOf(17));
            Assert.True(MuscleRegion.LeftHand == MuscleRegion.ArmL && MuscleRegion.RightArm == MuscleRegion.ArmR
                && MuscleRegion.LeftLeg == MuscleRegion.LegL && MuscleRegion.LegRight == MuscleRegion.LegR
                && MuscleRegion.Pelvis == MuscleRegion.Hips && MuscleRegion.Gut == MuscleRegion.Torso && MuscleRegion.Chest == MuscleRegion.Torso);
            Assert.DoesNotContain(MuscleRegion.Foot, Enumerable.Range(-1, 19).Select(RagdollApi.RegionOf));
        }
    }
}
