/*
 * Hooks the NPC damage entry point so that every hit on a living puppet is reported through
 * RagdollApi.Raise, and then either sets the death muscle weight or knocks the puppet down. Timed
 * holds live in a Hold per PuppetMaster instance ID. These holds cover the mapping weight, the
 * muscle weight (knockdown and limp) and the disabling of Locomotion, Navigation and
 * LiteLocomotion. The Hold methods start or extend a hold and keep the values to give back. Each
 * fixed step UpdateHolds ends the expired holds, writes the held weights again and drops empty
 * entries. A scene load clears the holds, the NPC cache and the diagnostic counter.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(RagdollOnHit.Main), "RagdollOnHit", "1.0.0", "RagdollOnHit")]

namespace RagdollOnHit
{
    // The RagdollOnHit mod: every hit on a living NPC goes out to RagdollApi.OnNpcHit, hard hits
    // knock the NPC down, and the holds RagdollApi's force API asks for run here until they expire.
    public class Main : MelonMod
    {
        // A hit with damage from MediumDamage is Medium, from HeavyDamage Heavy; below is Light.
        const float MediumDamage = 1.5f;
        /// <summary>
        /// Worked tiers: damage 0 or below is Zero, 1.49 is Light, 1.5 or 3.9 is Medium, and 4 or
        /// more is Heavy.
        /// </summary>
        const float HeavyDamage = 4f;
        const float KnockDownSeconds = 3f;
        const float KnockDownMuscleWeight = 0f;   // limp while knocked down
        const float DefaultMappingWeight = 0.3f;  // HoldMapping without a weight
        /// <summary>
        /// Caps Diag at this many log lines until the next scene load resets _diagLogs.
        /// </summary>
        const int MaxDiagLogs = 12;

        static int _diagLogs;  // per level, like the probe's log caps

        // What one puppet is held at, and what each hold gives back when it ends.
        sealed class Hold
        {
            public PuppetMaster Pm;
            /// <summary>
            /// A flag is true while that hold is active. Loco, Nav and Lite only become true when
            /// the puppet has that component, because Switch reports whether it did.
            /// </summary>
            public bool Map, Limp, Down, Loco, Nav, Lite;
            /// <summary>
            /// Deadlines in Time.time seconds. UpdateHolds ends each hold on the first step at or
            /// past its deadline.
            /// </summary>
            public float MapUntil, LimpUntil, DownUntil, LocoUntil, NavUntil, LiteUntil;
            /// <summary>
            /// MapWeight and LimpWeight are written again every step while held. MapRestore and
            /// MuscleRestore are the values given back when the hold ends, and knockdown and limp
            /// share MuscleRestore.
            /// </summary>
            public float MapWeight, MapRestore, LimpWeight, MuscleRestore;
        }

        /// <summary>
        /// Keyed by GetInstanceID, so each puppet has one Hold however many holds are put on it.
        /// </summary>
        static readonly Dictionary<int, Hold> Holds = new Dictionary<int, Hold>();

        public override void OnInitializeMelon()
        {
            // The entries are created before the hook is patched. DamagePostfix still treats a
            // null EnabledEntry as enabled.
            var cat = MelonPreferences.CreateCategory("RagdollOnHit");
            RagdollApi.EnabledEntry = cat.CreateEntry("Enabled", true, "Hits on NPCs are reported and ragdoll them");
            RagdollApi.DeathMuscleEntry = cat.CreateEntry("DeathMuscle", 0f, "Muscle weight on death (0 = pure ragdoll, 1 = puppet pinned)");
            try
            {
                // If patching throws, the failure is only logged and the mod keeps loading with no
                // hit reports.
                new HarmonyLib.Harmony("RagdollOnHit.Damage").Patch(
                    AccessTools.Method(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage)),
                    prefix: new HarmonyMethod(typeof(Main), nameof(DamagePrefix)),
                    postfix: new HarmonyMethod(typeof(Main), nameof(DamagePostfix)));
            }
            catch (Exception e) { MelonLogger.Warning("damage hook failed: " + e.Message); }
            EnvImpactProbe.TryInstall();
            LoggerInstance.Msg("RagdollOnHit loaded (enabled=" + RagdollApi.EnabledEntry.Value + ").");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Puppets of the old scene are gone, so holds keyed by their instance IDs would never
            // be released.
            EnvImpactProbe.Clear();
            RagdollApi.ClearNpcCache();
            Holds.Clear();
            _diagLogs = 0;
        }

        public override void OnFixedUpdate()
        {
            EnvImpactProbe.OnFixedUpdate();
            // Deadlines are compared against Time.time, which the host advances after this call.
            UpdateHolds(Time.time);
        }

        // ------------------------------------------------------------ damage hook
        static void DamagePrefix(SubBehaviourHealth __instance, out bool __state)
        {
            __state = false;
            // Records liveness before TakeDamage runs, since the hit itself may kill. An exception
            // leaves __state false, so the postfix skips the hit.
            try { var pm = __instance.GetComponent<PuppetMaster>(); __state = pm != null && pm.isAlive; } catch { }
        }

        // __state: the NPC was alive before this hit.
        static void DamagePostfix(SubBehaviourHealth __instance, int muscleIndex, Attack attack, bool __state)
        {
            // Hits on an NPC that was already dead are never reported, but the killing hit is.
            if (!__state || attack == null) return;
            try
            {
                if (RagdollApi.EnabledEntry != null && !RagdollApi.EnabledEntry.Value) return;
                var pm = __instance.GetComponent<PuppetMaster>();
                if (RagdollApi.IsExcluded(pm)) return;
                float damage = attack.damage;
                // IsDead is read after TakeDamage, so with __state true it is set only when this
                // hit killed the NPC. A Tier example: damage 2 is not ≤0 and not <1.5 but is <4,
                // so it is Medium.
                var info = new NpcHitInfo
                {
                    Puppet = pm,
                    Behaviour = FindPuppet(pm),
                    Health = __instance,
                    MuscleIndex = muscleIndex,
                    Region = RagdollApi.RegionOf(muscleIndex),
                    Body = pm.muscles[muscleIndex].transform.GetComponent<Rigidbody>(),
                    HitPoint = attack.hitPoint,
                    HasHitPoint = attack.hitPoint.sqrMagnitude > 0f,
                    AttackType = attack.attackType,
                    Gun = attack.weaponName,
                    Direction = attack.direction.normalized,
                    Damage = damage,
                    Tier = damage <= 0f ? HitTier.Zero : damage < MediumDamage ? HitTier.Light
                         : damage < HeavyDamage ? HitTier.Medium : HitTier.Heavy,
                    IsDead = !pm.isAlive
                };
                // Listeners run before the death weight or the knockdown below is applied.
                RagdollApi.Raise(info);
                // Death is not a hold, so nothing gives this weight back; UpdateHolds later drops
                // the dead puppet's holds.
                if (info.IsDead)
                    pm.muscleWeight = RagdollApi.DeathMuscle;
                // Heavy hits go down either way: the balance meter of a reaction mod skips them.
                else if (info.Tier == HitTier.Heavy || (RagdollApi.AutoKnockdown && info.Tier == HitTier.Medium))
                    KnockDown(pm, __instance, KnockDownSeconds);
            }
            catch (Exception e) { MelonLogger.Warning("hit report failed: " + e.Message); }
        }

        /// <summary>
        /// Returns the first behaviour that casts to BehaviourPuppet, or null if there is none.
        /// </summary>
        internal static BehaviourPuppet FindPuppet(PuppetMaster pm)
        {
            if (pm == null || pm.behaviours == null) return null;
            foreach (var b in pm.behaviours)
            {
                var puppet = b != null ? b.TryCast<BehaviourPuppet>() : null;
                if (puppet != null) return puppet;
            }
            return null;
        }

        internal static SubBehaviourHealth FindHealth(PuppetMaster pm) => pm != null ? pm.GetComponent<SubBehaviourHealth>() : null;

        // ------------------------------------------------------------ holds
        static Hold HoldOf(PuppetMaster pm)
        {
            int id = pm.GetInstanceID();
            if (!Holds.TryGetValue(id, out var h)) Holds[id] = h = new Hold { Pm = pm };
            return h;
        }

        // Starts a muscle-weight hold; the first of knockdown and limp keeps the weight to give back.
        static void TakeMuscle(Hold h)
        {
            // For example, with a muscle weight of 1, a knockdown stores 1 and sets 0. A limp
            // started during that knockdown sees Down and keeps the stored 1 instead of the
            // current 0.
            if (!h.Down && !h.Limp) h.MuscleRestore = h.Pm.muscleWeight;
        }

        internal static void KnockDown(PuppetMaster pm, SubBehaviourHealth health, float seconds)
        {
            var h = HoldOf(pm);
            TakeMuscle(h);
            // An active knockdown only lengthens. If it runs until t=10 and a 1 s knockdown
            // arrives at t=8, the deadline stays 10, while a fresh one starts at now+seconds.
            h.DownUntil = h.Down ? Mathf.Max(h.DownUntil, Time.time + seconds) : Time.time + seconds;
            h.Down = true;
            SetDown(pm, true);
        }

        static void SetDown(PuppetMaster pm, bool down)
        {
            var puppet = FindPuppet(pm);
            // Releasing puts the puppet back to State.Puppet, but the muscle weight comes back
            // only through End.
            if (puppet != null) puppet.state = down ? BehaviourPuppet.State.Unpinned : BehaviourPuppet.State.Puppet;
            if (down) pm.muscleWeight = KnockDownMuscleWeight;
        }

        internal static void HoldMapping(PuppetMaster pm, float seconds) => HoldMapping(pm, seconds, DefaultMappingWeight);

        internal static void HoldMapping(PuppetMaster pm, float seconds, float weight)
        {
            var h = HoldOf(pm);
            // Only the first mapping hold keeps the weight to give back. Resetting MapUntil lets
            // the Max below take the new deadline, and later calls only extend the deadline and
            // overwrite the weight.
            if (!h.Map) { h.MapRestore = pm.mappingWeight; h.MapUntil = 0f; }
            h.Map = true;
            h.MapUntil = Mathf.Max(h.MapUntil, Time.time + seconds);
            h.MapWeight = weight;
            pm.mappingWeight = weight;
        }

        internal static void HoldLimp(PuppetMaster pm, SubBehaviourHealth health, float weight, float seconds)
        {
            var h = HoldOf(pm);
            TakeMuscle(h);
            h.LimpUntil = h.Limp ? Mathf.Max(h.LimpUntil, Time.time + seconds) : Time.time + seconds;
            h.Limp = true;
            h.LimpWeight = weight;
            // An active knockdown keeps the weight at zero, and UpdateHolds applies LimpWeight
            // once the knockdown has ended.
            if (!h.Down) pm.muscleWeight = weight;
        }

        internal static void HoldLoco(PuppetMaster pm, float seconds)
        {
            var h = HoldOf(pm);
            h.LocoUntil = h.Loco ? Mathf.Max(h.LocoUntil, Time.time + seconds) : Time.time + seconds;
            // The deadline is stored either way, but with no Locomotion component Loco stays false
            // and no hold is active.
            h.Loco = Switch(pm.GetComponent<Locomotion>(), false);
        }

        internal static void HoldNav(PuppetMaster pm, float seconds)
        {
            var h = HoldOf(pm);
            h.NavUntil = h.Nav ? Mathf.Max(h.NavUntil, Time.time + seconds) : Time.time + seconds;
            h.Nav = Switch(pm.GetComponent<Navigation>(), false);
        }

        internal static void HoldLiteLoco(PuppetMaster pm, float seconds)
        {
            var h = HoldOf(pm);
            h.LiteUntil = h.Lite ? Mathf.Max(h.LiteUntil, Time.time + seconds) : Time.time + seconds;
            h.Lite = Switch(pm.GetComponent<LiteLocomotion>(), false);
        }

        // Turns an AI part on or off; true when the part is there.
        static bool Switch(Behaviour part, bool on)
        {
            if (part == null) return false;
            part.enabled = on;
            return true;
        }

        // Every hold on the puppet ends now and gives back what it changed.
        internal static void ReleaseAI(PuppetMaster pm)
        {
            // Ends every hold now, whatever its deadline, and forgets the puppet.
            if (!Holds.TryGetValue(pm.GetInstanceID(), out var h)) return;
            End(h, true, true, true, true, true, true);
            Holds.Remove(pm.GetInstanceID());
        }

        static void End(Hold h, bool map, bool limp, bool down, bool loco, bool nav, bool lite)
        {
            var pm = h.Pm;
            // Captured before the flags clear, so the muscle weight comes back only when the last
            // of knockdown and limp ends. A limp ending while a knockdown holds leaves the weight
            // at zero.
            bool muscleHeld = h.Down || h.Limp;
            if (map && h.Map) { h.Map = false; pm.mappingWeight = h.MapRestore; }
            if (down && h.Down) { h.Down = false; SetDown(pm, false); }
            if (limp && h.Limp) h.Limp = false;
            if (muscleHeld && !h.Down && !h.Limp) pm.muscleWeight = h.MuscleRestore;
            if (loco && h.Loco) h.Loco = !Switch(pm.GetComponent<Locomotion>(), true);
            if (nav && h.Nav) h.Nav = !Switch(pm.GetComponent<Navigation>(), true);
            if (lite && h.Lite) h.Lite = !Switch(pm.GetComponent<LiteLocomotion>(), true);
        }

        /// <summary>
        /// Keys are collected here and removed after the loop, because Holds can't change while it
        /// is enumerated. The list is reused across steps.
        /// </summary>
        static readonly List<int> Ended = new List<int>();

        static void UpdateHolds(float now)
        {
            Ended.Clear();
            foreach (var kv in Holds)
            {
                var h = kv.Value;
                // A dead puppet keeps what death gave it: its holds are dropped, nothing given back.
                if (h.Pm == null || !h.Pm.isAlive) { Ended.Add(kv.Key); continue; }
                var puppet = FindPuppet(h.Pm);
                // A knockdown outlasts its deadline while the BehaviourPuppet has canGetUp off. A
                // puppet without one doesn't wait.
                bool getUp = puppet == null || puppet.canGetUp;
                // At now=5 with MapUntil 4 and DownUntil 6, the mapping hold ends and the
                // knockdown stays.
                End(h, now >= h.MapUntil, now >= h.LimpUntil, now >= h.DownUntil && getUp,
                    now >= h.LocoUntil, now >= h.NavUntil, now >= h.LiteUntil);
                // Held values are written again each step, so a change made to them elsewhere
                // lasts at most one step.
                if (h.Map) h.Pm.mappingWeight = h.MapWeight;
                if (h.Down) SetDown(h.Pm, true);
                else if (h.Limp) h.Pm.muscleWeight = h.LimpWeight;
                // A puppet left with no active hold loses its entry.
                if (!(h.Map || h.Limp || h.Down || h.Loco || h.Nav || h.Lite)) Ended.Add(kv.Key);
            }
            foreach (int key in Ended) Holds.Remove(key);
        }

        internal static void Diag(PuppetMaster pm)
        {
            if (_diagLogs >= MaxDiagLogs) return;
            _diagLogs++;
            float now = Time.time;
            Holds.TryGetValue(pm.GetInstanceID(), out var h);
            // Left shows the seconds remaining, 0.0 once the deadline is past but the hold has not
            // ended (a knockdown waiting on canGetUp), or "-" when inactive.
            string Left(bool on, float until) => on ? Mathf.Max(0f, until - now).ToString("F1") + "s" : "-";
            var puppet = FindPuppet(pm);
            MelonLogger.Msg($"[diag] npc={pm.name}#{pm.GetInstanceID():X8} alive={pm.isAlive} state={(puppet != null ? puppet.state.ToString() : "?")} " +
                $"canGetUp={(puppet != null ? puppet.canGetUp.ToString() : "?")} muscle={pm.muscleWeight:F2} map={pm.mappingWeight:F2} " +
                (h == null ? "holds=none" : $"holds: map={Left(h.Map, h.MapUntil)} limp={Left(h.Limp, h.LimpUntil)} down={Left(h.Down, h.DownUntil)} " +
                $"loco={Left(h.Loco, h.LocoUntil)} nav={Left(h.Nav, h.NavUntil)} lite={Left(h.Lite, h.LiteUntil)}"));
        }
    }
}
