/*
 * Defines the mod's public surface: a payload class for NPC hits, one for hand touches, and a
 * static API class that raises both events and exposes preference-backed settings. The API class
 * also forwards force calls to Main and gates puppets by name. Raise and RaiseHandTouch are
 * internal, so only this assembly fires the events, and each subscriber runs in isolation. The
 * exclusion gate walks a puppet's transform and up to five ancestors, matching normalized names
 * against fixed tokens, and memoizes the result per instance ID in a shared dictionary. Health and
 * stun values are read and written by field name through the Reflect helper, with fixed fallback
 * values whenever a read fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using MelonLoader;
using HarmonyLib;
using Il2CppSLZ.Marrow.Data;

namespace RagdollOnHit
{
    // Typed info for an NPC hit, passed to OnNpcHit subscribers.
    public sealed class NpcHitInfo
    {
        public PuppetMaster Puppet;
        public BehaviourPuppet Behaviour;
        public SubBehaviourHealth Health;
        /// <summary>
        /// Muscle index on the puppet; RegionOf below maps such an index to a MuscleRegion.
        /// </summary>
        public int MuscleIndex;
        public MuscleRegion Region;
        public Rigidbody Body;
        public Vector3 HitPoint;
        /// <summary>
        /// A Vector3 cannot be null, so this flag is what tells subscribers whether HitPoint holds
        /// a real point.
        /// </summary>
        public bool HasHitPoint;
        public string AttackType;
        public string Gun;
        public Vector3 Direction;
        public float Damage;
        public HitTier Tier;
        public bool IsDead;
        public bool ForceClutch;
    }

    // An object pressing against a hand muscle: which muscle, and the
    // touching surface point/normal.
    public sealed class EnvHandTouch
    {
        public PuppetMaster Puppet;
        public int MuscleIndex;
        public Vector3 Point;
        public Vector3 Normal;
        /// <summary>
        /// Same role as HasHitPoint: says whether Point and Normal were filled in.
        /// </summary>
        public bool HasPoint;
    }

    // API surface for RagdollOnHit. Reference this DLL and subscribe
    // to OnNpcHit to build project behaviours on top: stagger, sever, knockdown,
    // status effects, loot-on-death, and so on.
    public static class RagdollApi
    {
        /// <summary>
        /// Every subscriber receives the same NpcHitInfo instance in turn, so a handler that
        /// changes its fields changes what later handlers see.
        /// </summary>
        public static event Action<NpcHitInfo> OnNpcHit;

        internal static void Raise(NpcHitInfo info)
        {
            // The delegate is copied to a local so the null check and the loop use the same
            // invocation list even if a subscriber is removed meanwhile.
            var handlers = OnNpcHit;
            if (handlers == null) return;
            // Handlers are invoked one by one so a throwing subscriber is logged and the rest
            // still run; a plain multicast call would stop at the first exception.
            foreach (var handler in handlers.GetInvocationList())
            {
                try { ((Action<NpcHitInfo>)handler)(info); }
                catch (Exception ex) { MelonLogger.Error($"RagdollApi subscriber threw: {ex}"); }
            }
        }

        /// <summary>
        /// These entries start null; the getters below return fixed defaults until they are
        /// assigned.
        /// </summary>
        public static MelonPreferences_Entry<bool> EnabledEntry;
        public static MelonPreferences_Entry<bool> EnvEnabledEntry;   // env-impact reaction master, on by default
        public static MelonPreferences_Entry<float> EnvForceEntry;    // env-impact reaction strength
        public static MelonPreferences_Entry<float> DeathMuscleEntry; // 0 = pure ragdoll (default), 1 = puppet pinned

        /// <summary>
        /// A plain static flag, not a preference, so it starts as true on each load rather than
        /// being persisted.
        /// </summary>
        public static bool AutoKnockdown = true;

        // Death muscle multiplier; 0 (pure ragdoll) when the preference is
        // missing or unreadable.
        public static float DeathMuscle
        {
            // A null entry or any exception while reading Value yields 0, the pure-ragdoll
            // setting.
            get { try { return DeathMuscleEntry != null ? DeathMuscleEntry.Value : 0f; } catch { return 0f; } }
        }

        // TRUE for the env-impact family (EnvImpact_High/Mid/Low and any
        // future tier) — attackType strings come from the prefab, so match by
        // substring rather than enumerating.
        public static bool IsEnvImpact(string attackType)
        {
            try
            {
                if (string.IsNullOrEmpty(attackType)) return false;
                // Case-insensitive substring test: "EnvImpact_High" lowers to "envimpact_high" and
                // matches, while null or "" returns false before lowering.
                return attackType.ToLowerInvariant().Contains("impact");
            }
            catch { }
            return false;
        }

        public static bool EnvReactions
        {
            // Defaults to enabled both when the entry is null and when reading it throws.
            get { try { return EnvEnabledEntry != null ? EnvEnabledEntry.Value : true; } catch { } return true; }
        }
        public static float EnvForce
        {
            // Falls back to 0.4 under the same two conditions as EnvReactions.
            get { try { return EnvForceEntry != null ? EnvForceEntry.Value : 0.4f; } catch { } return 0.4f; }
        }

        // ===============================================================
        // Force API for downstream mods. Each call ignores a null puppet
        // and otherwise forwards to Main.
        // ===============================================================
        public static void HoldMapping(PuppetMaster pm, float seconds)
        {
            if (pm == null) return;
            Main.HoldMapping(pm, seconds);
        }

        public static void KnockDown(PuppetMaster pm, SubBehaviourHealth health, float seconds)
        {
            if (pm == null) return;
            Main.KnockDown(pm, health, seconds);
        }

        public static void HoldLimp(PuppetMaster pm, SubBehaviourHealth health, float weight, float seconds)
        {
            if (pm == null) return;
            Main.HoldLimp(pm, health, weight, seconds);
        }

        /// <summary>
        /// Overload of HoldMapping that also passes a weight to Main.
        /// </summary>
        public static void HoldMapping(PuppetMaster pm, float seconds, float weight)
        {
            if (pm == null) return;
            Main.HoldMapping(pm, seconds, weight);
        }

        public static void HoldLoco(PuppetMaster pm, float seconds)
        {
            if (pm == null) return;
            Main.HoldLoco(pm, seconds);
        }

        public static void HoldNav(PuppetMaster pm, float seconds)
        {
            if (pm == null) return;
            Main.HoldNav(pm, seconds);
        }

        public static void HoldLiteLoco(PuppetMaster pm, float seconds)
        {
            if (pm == null) return;
            Main.HoldLiteLoco(pm, seconds);
        }

        public static void ReleaseAI(PuppetMaster pm)
        {
            if (pm == null) return;
            Main.ReleaseAI(pm);
        }

        // One-shot state dump for on-device diagnosis.
        public static void Diag(PuppetMaster pm)
        {
            if (pm == null) return;
            Main.Diag(pm);
        }

        /// <summary>
        /// Ranges follow the muscle order noted per line. For example, 11 gives ArmL and 16 gives
        /// Head even though it comes after the arm ranges. A negative index or one above 16 gives
        /// Unknown.
        /// </summary>
        public static MuscleRegion RegionOf(int muscleIndex)
        {
            if (muscleIndex == 0) return MuscleRegion.Hips;    // Hips
            if (muscleIndex >= 1  && muscleIndex <= 3)  return MuscleRegion.LegL;  // LfThigh/Shin/Foot
            if (muscleIndex >= 4  && muscleIndex <= 6)  return MuscleRegion.LegR;  // RtThigh/Shin/Foot
            if (muscleIndex == 7  || muscleIndex == 8)  return MuscleRegion.Torso; // Abdomen/Chest
            if (muscleIndex == 9  || muscleIndex == 16) return MuscleRegion.Head;  // Head/HeadUpper
            if (muscleIndex >= 10 && muscleIndex <= 12) return MuscleRegion.ArmL;  // LfUpperArm/LfForeArm/LfHand
            if (muscleIndex >= 13 && muscleIndex <= 15) return MuscleRegion.ArmR;  // RtUpperArm/RtForeArm/RtHand
            return MuscleRegion.Unknown;
        }

        // Body exclusions: skip rigs that can't be driven as a full humanoid.
        // Walking the transform hierarchy catches the rig root regardless of
        // the prefab variant's type name.
        private static readonly string[] ExcludedTokens = {
            "omni", "turret", "crablet", "skeleton", "nullrat", "cultist", "mage", "steel", "fire", "projector"
        };

        // Per-puppet memo: body-exclusion is walked once per NPC, not on every hit.
        private static readonly Dictionary<int, bool> ExcludedCache = new Dictionary<int, bool>();

        internal static void ClearNpcCache()
        {
            // Drops every memoized result, so each puppet is walked again on its next hit.
            ExcludedCache.Clear();
        }

        // Normalize a game object name to lowercase letters and digits only,
        // so "Omni_T pose Rig UK" matches the "omni" token exactly as though
        // the source were "OmniTposeRigUK".
        private static string NormName(string s)
        {
            // Null or empty names become "", which CheckExcluded treats as a level with nothing to
            // match.
            if (string.IsNullOrEmpty(s)) return "";
            // Output can never be longer than the input, so a buffer of the input length is
            // enough.
            var buf = new char[s.Length];
            int n = 0;
            foreach (char ch in s)
            {
                if (ch >= 'a' && ch <= 'z') buf[n++] = ch;
                else if (ch >= 'A' && ch <= 'Z') buf[n++] = (char)(ch + 32);
                else if (ch >= '0' && ch <= '9') buf[n++] = ch;
            }
            return new string(buf, 0, n);
        }

        // MUST stay cheap — it is checked on every hit.
        public static bool IsExcluded(PuppetMaster pm)
        {
            int key;
            // If the instance ID cannot be read, the puppet counts as excluded and nothing is
            // cached.
            try { key = pm.GetInstanceID(); } catch { return true; }
            bool cached;
            if (ExcludedCache.TryGetValue(key, out cached))
                return cached;

            bool result = CheckExcluded(pm);
            // The whole cache is wiped only once it already holds more than 256 entries. It can
            // therefore reach 257 entries: 256 entries plus one insert gives 257, and the next new
            // puppet clears it down to 1.
            if (ExcludedCache.Count > 256) ExcludedCache.Clear(); // churn backstop
            ExcludedCache[key] = result;
            return result;
        }

        private static bool CheckExcluded(PuppetMaster pm)
        {
            try
            {
                Transform t = pm.transform;
                // Checks the puppet's own transform plus at most five ancestors (six levels in
                // total), stopping early at the root.
                for (int depth = 0; depth < 6 && t != null; depth++)
                {
                    string name = null;
                    // An unreadable name leaves this level as "", so it is skipped and the walk
                    // moves on to the parent.
                    try { name = t.name; } catch { }
                    string norm = NormName(name);
                    if (norm.Length > 0)
                    {
                        foreach (var token in ExcludedTokens)
                        {
                            if (norm.Contains(token))
                            {
                                // Only the first six matches across the whole run are logged;
                                // later matches still return true silently.
                                if (_excludeLogs < 6)
                                {
                                    _excludeLogs++;
                                    MelonLogger.Msg($"NPC gate: skipping '{name}' (matched '{token}')");
                                }
                                return true;
                            }
                        }
                    }

                    // A parent lookup that throws ends the walk with whatever has been found so
                    // far, which at this point is no match.
                    try { t = t.parent; }
                    catch { break; }
                }
            }
            catch { }
            // Any failure outside the per-level guards also ends as not excluded, unlike an
            // unreadable instance ID in IsExcluded.
            return false;
        }
        /// <summary>
        /// Caps the getup-failure dump in SetGetupDisabled at two log entries per run.
        /// </summary>
        private static int _lockDiagCount;

        /// <summary>
        /// Caps the exclusion log in CheckExcluded at six entries per run.
        /// </summary>
        private static int _excludeLogs;

        public static bool IsNullBody(PuppetMaster pm)
        {
            // NullBodyAgent* are invisible proxy agents.
            try
            {
                // Same six-level walk as CheckExcluded, but uncached, so every call pays for the
                // walk again.
                Transform t = pm.transform;
                for (int depth = 0; depth < 6 && t != null; depth++)
                {
                    try
                    {
                        // Normalization lets "NullBody_Agent" or "NullBodyAgent2" match as well.
                        if (NormName(t.name).Contains("nullbodyagent")) return true;
                    }
                    catch { }
                    try { t = t.parent; } catch { break; }
                }
            }
            catch { }
            return false;
        }

        // One-field-at-a-time stun access.
        internal static string StunFieldOf(MuscleRegion region)
        {
            // Hips, Torso, Head and Unknown all share the spine field; only the four limbs have
            // their own.
            switch (region)
            {
                case MuscleRegion.ArmL: return "stun_arm_lf";
                case MuscleRegion.ArmR: return "stun_arm_rt";
                case MuscleRegion.LegL: return "stun_leg_lf";
                case MuscleRegion.LegR: return "stun_leg_rt";
                default: return "stun_spine";
            }
        }

        // 1 when the stun field can't be read.
        public static float GetLimbStun(SubBehaviourHealth h, MuscleRegion region)
        {
            float v;
            // When Reflect.TryGet fails, 1 is returned.
            return Reflect.TryGet(h, StunFieldOf(region), out v) ? v : 1f;
        }

        public static void SetLimbStun(SubBehaviourHealth h, MuscleRegion region, float level)
        {
            if (h == null) return;
            string field = StunFieldOf(region);
            float cur;
            // Writes only when the current value was read and the new one is lower. With cur 0.6,
            // a level of 0.2 is written but 0.8 is ignored. If the read fails, nothing is written.
            if (Reflect.TryGet(h, field, out cur) && level < cur)
                Reflect.TrySet(h, field, level);  // only ever lower (sever semantics)
        }

        // READ cur_hp, the single health pool; -1 on unreadable.
        public static float CurHp(SubBehaviourHealth h)
        {
            try
            {
                float cur;
                if (h != null && Reflect.TryGet(h, "cur_hp", out cur))
                    return cur;
            }
            catch { }
            // -1 keeps an unreadable pool distinct from a real 0, which is a dead NPC.
            return -1f;
        }

        public static float HpFraction(SubBehaviourHealth h)
        {
            // cur/max health fraction; 1.0 when the pool is unreadable.
            try
            {
                if (h == null) return 1f;
                float cur = -1f;
                float max = 0f;
                float vCur;
                if (Reflect.TryGet(h, "cur_hp", out vCur))
                    cur = vCur;
                float vMax;
                if (Reflect.TryGet(h, "maxHitPoints", out vMax))
                    max = vMax;
                // Both reads must succeed and max must be positive. For example, cur 30 and max
                // 120 give 0.25, and cur 150 clamps to 1. An unreadable cur stays -1 and falls
                // through to 1.
                if (max > 0f && cur >= 0f)
                    return Mathf.Clamp01(cur / max);
            }
            catch { }
            return 1f;
        }

        // Returns true once a getup switch took the written value.
        public static bool SetGetupDisabled(PuppetMaster pm, bool disabled)
        {
            if (pm == null) return false;
            // The puppet's own getup switch first.
            try
            {
                bool puppetDisabled;
                // Each write counts only if reading the field back returns the written value, so a
                // setter that silently ignores the value is not treated as success.
                if (Reflect.TrySetBool(pm, "getupDisabled", disabled)
                    && Reflect.TryGet(pm, "getupDisabled", out puppetDisabled) && puppetDisabled == disabled)
                    return true;
                // Fallback: every behaviour of the puppet.
                try {
                    var behaviours = pm.behaviours;
                    if (behaviours != null)
                    {
                        // Behaviours are tried in list order, and the first field that takes the
                        // value ends the call. Each is tried with getupDisabled, getUpDisabled,
                        // canGetUp (inverted: disabled true writes false) and then _blockAiTick.
                        foreach (var behRaw in behaviours)
                        {
                            if (behRaw == null) continue;
                            // Cast to the RUNTIME type: a base-typed proxy
                            // misses properties declared on a subclass.
                            object host = null;
                            string resolved;
                            try { host = Reflect.ResolveRuntimeType(behRaw, out resolved); } catch { }
                            object beh = host ?? behRaw;
                            bool behaviourDisabled;
                            if (Reflect.TrySetBool(beh, "getupDisabled", disabled)
                                && Reflect.TryGet(beh, "getupDisabled", out behaviourDisabled)
                                && behaviourDisabled == disabled) return true;
                            if (Reflect.TrySetBool(beh, "getUpDisabled", disabled)
                                && Reflect.TryGet(beh, "getUpDisabled", out behaviourDisabled)
                                && behaviourDisabled == disabled) return true;
                            bool canGetUp;
                            if (Reflect.TrySetBool(beh, "canGetUp", !disabled)
                                && Reflect.TryGet(beh, "canGetUp", out canGetUp)
                                && canGetUp == !disabled) return true;
                            bool blockAiTick;
                            if (Reflect.TrySetBool(beh, "_blockAiTick", disabled)
                                && Reflect.TryGet(beh, "_blockAiTick", out blockAiTick)
                                && blockAiTick == disabled) return true;
                        }
                    }
                } catch { }
            }
            catch { }

            // Diag: which behaviours expose which getup fields, first 2 failures.
            try
            {
                // Reached only when every attempt above failed; it dumps each behaviour's runtime
                // type and getup-related field values, using "?" for unreadable ones.
                if (_lockDiagCount < 2)
                {
                    _lockDiagCount++;
                    var diag = new System.Collections.Generic.List<string>();
                    try
                    {
                        var behaviours = pm.behaviours;
                        if (behaviours != null)
                        {
                            foreach (var bRaw in behaviours)
                            {
                                if (bRaw == null) continue;
                                object runtime = null;
                                string typeName = "?";
                                try { runtime = Reflect.ResolveRuntimeType(bRaw, out typeName); } catch { }
                                object host = runtime ?? bRaw;
                                var props = new System.Collections.Generic.List<string>();
                                // getUpWhileResting is only read for this dump; none of the
                                // attempts above write it.
                                foreach (var member in new[] { "canGetUp", "getupDisabled", "getUpDisabled",
                                                           "_blockAiTick", "getUpWhileResting" })
                                {
                                    try {
                                        bool v;
                                        if (Reflect.TryGet(host, member, out v))
                                            props.Add(member + "=" + v);
                                        else props.Add(member + "=?");
                                    } catch { props.Add(member + "=?"); }
                                }
                                diag.Add("[" + typeName + "]: " + string.Join(",", props));
                            }
                        }
                    } catch { }
                    // Logged even when the list is empty, for example when the behaviours could
                    // not be read at all.
                    MelonLogger.Msg("Getup lock FAILED diag: " + string.Join(" ", diag));
                }
            } catch { }
            return false;
        }

        public static void SetLimbStunLevel(SubBehaviourHealth h, MuscleRegion region, float level)
        {
            if (h == null) return;
            // Unlike SetLimbStun, this writes in either direction, clamped to 0..1: 1.4 becomes 1
            // and -0.2 becomes 0.
            Reflect.TrySet(h, StunFieldOf(region), Mathf.Clamp01(level));
        }


        // Hand-muscle touch: an object pressing against a hand muscle.
        public static event Action<EnvHandTouch> OnEnvHandTouch;

        internal static void RaiseHandTouch(EnvHandTouch touch)
        {
            // Same isolation pattern as Raise: the delegate is copied to a local, and a failing
            // handler is logged without stopping the others.
            var handlers = OnEnvHandTouch;
            if (handlers == null) return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try { ((Action<EnvHandTouch>)handler)(touch); }
                catch (Exception ex) { MelonLogger.Error($"RagdollApi handtouch subscriber threw: {ex}"); }
            }
        }


    }
}
