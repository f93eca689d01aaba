/*
 * Decides how a hit NPC reacts. It classifies a melee attack from its free-text attack type by
 * lowercase substring matching. It decides whether a light hand-to-hand or environment hit is a
 * mere jab that must not cause a clutch, and it gates the low-HP last stand. UsesLastStand runs
 * the exclusion and body checks, then IsLowHp, then a chance roll cached per PuppetMaster instance
 * ID in LastStandRolls, so an NPC keeps one outcome across hits. The animator helpers capture,
 * restore and pick a speed, with DownedAnimSpeed preferring an entry in Thaws, and preference
 * values are read in try blocks with hard-coded fallbacks when a read throws.
 */
using System; using System.Collections; using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.PuppetMasta;
namespace EuphoriaLite
{
    // Dynamic, balance-driven ragdoll switching. Instead of switching to the ragdoll only on a
    // hard threshold (hp<=0), hits on living NPCs produce reactions, staggers and falls, and
    // low-HP NPCs may take a "last stand" instead of the vanilla ragdoll.
    // All thresholds/behaviors are runtime-tunable (MelonPreferences).
    public partial class EuphoriaLiteMod : MelonMod
    {
        // Muscle indices used with PuppetMaster.
        const int RootM=0, SpineM=7, AnkleL=3, AnkleR=6, ChestM=8, HeadM=9, JawM=16,
                  WristL=12, WristR=15, MuscleCount=17;

        static int _hangLogs, _hangRejectLogs;

        // ---------- live-tunable settings (MelonPreferences -> UserData/MelonPreferences.cfg) ----------
        internal static MelonPreferences_Entry<bool>  Enabled;
        internal static MelonPreferences_Entry<bool>  BalanceEnabled;
        internal static MelonPreferences_Entry<bool>  FlipDirection;
        internal static MelonPreferences_Entry<bool>  VarietyEnabled;
        internal static MelonPreferences_Entry<bool>  MeleeEnabled;
        internal static MelonPreferences_Entry<bool>  WalkThrough;
        internal static MelonPreferences_Entry<float> ClutchSeconds;
        internal static MelonPreferences_Entry<float> ClutchAcceleration;
        internal static MelonPreferences_Entry<float> ClutchDelay;
        internal static MelonPreferences_Entry<float> ArmLooseness;
        internal static MelonPreferences_Entry<float> HeadClutchChance;
        internal static MelonPreferences_Entry<float> FallThreshold;
        internal static MelonPreferences_Entry<float> BalanceRecovery;
        internal static MelonPreferences_Entry<float> LegGiveWay;
        internal static MelonPreferences_Entry<float> FallSeconds;
        internal static MelonPreferences_Entry<float> FallShove;
        internal static MelonPreferences_Entry<float> FallArmSplay;
        internal static MelonPreferences_Entry<float> FlailForce;
        internal static MelonPreferences_Entry<float> StaggerArmFling;
        internal static MelonPreferences_Entry<float> BraceForce;
        internal static MelonPreferences_Entry<float> LimbKick;
        internal static MelonPreferences_Entry<float> WritheForce;
        internal static MelonPreferences_Entry<float> HandSpeedCap;
        internal static MelonPreferences_Entry<float> GunForce;
        internal static MelonPreferences_Entry<float> MeleeForce;
        internal static MelonPreferences_Entry<float> SharpForce;
        internal static MelonPreferences_Entry<float> SharpClutchSeconds;
        internal static MelonPreferences_Entry<float> PunchClutchMax;
        internal static MelonPreferences_Entry<float> HeavyClutchDamage;
        internal static MelonPreferences_Entry<float> GunMultEder;
        internal static MelonPreferences_Entry<float> GunMultPistol;
        internal static MelonPreferences_Entry<float> GunMultSMG;
        internal static MelonPreferences_Entry<float> GunMultRifle;
        internal static MelonPreferences_Entry<float> GunMultShotgun;
        internal static MelonPreferences_Entry<float> GunMultHeavy;
        internal static MelonPreferences_Entry<float> UnSnapInterval;
        internal static MelonPreferences_Entry<float> UnSnapRatio;
        internal static MelonPreferences_Entry<float> CounterRatio;
        internal static MelonPreferences_Entry<float> CounterDelay;
        internal static MelonPreferences_Entry<float> PivotBlend;
        internal static MelonPreferences_Entry<float> WhiplashSeconds;
        internal static MelonPreferences_Entry<float> WhiplashStiffness;
        internal static MelonPreferences_Entry<float> HeadLookSeconds;
        internal static MelonPreferences_Entry<float> HeadLookForce;
        internal static MelonPreferences_Entry<bool>  HeadAvoid;
        internal static MelonPreferences_Entry<float> HangSeconds;
        internal static MelonPreferences_Entry<int>   LastStandMaxRolls;
        internal static MelonPreferences_Entry<float> StaggerSeconds;
        internal static MelonPreferences_Entry<float> MinStaggerSeconds;
        internal static MelonPreferences_Entry<float> UpperBodyStun;
        internal static MelonPreferences_Entry<float> RecoverStun;
        internal static MelonPreferences_Entry<float> HipsKick;
        internal static MelonPreferences_Entry<float> ChestKick;
        internal static MelonPreferences_Entry<float> HeadKick;
        internal static MelonPreferences_Entry<float> SnapSeconds;
        internal static MelonPreferences_Entry<float> StaggerWeight;
        internal static MelonPreferences_Entry<float> StaggerMapping;
        internal static MelonPreferences_Entry<float> UpperMapWeight;
        internal static MelonPreferences_Entry<float> TorsoLift;
        internal static MelonPreferences_Entry<float> ForwardBend;
        internal static MelonPreferences_Entry<float> ShoveForce;
        internal static MelonPreferences_Entry<float> ShoveSeconds;
        internal static MelonPreferences_Entry<float> TorsoStrength;
        internal static MelonPreferences_Entry<float> HeadStrength;
        internal static MelonPreferences_Entry<float> MuscleRecoverSeconds;
        internal static MelonPreferences_Entry<float> MuscleLoosenSeconds;
        internal static MelonPreferences_Entry<float> LegStrength;
        internal static MelonPreferences_Entry<float> LegMapping;
        internal static MelonPreferences_Entry<float> LegHitStrength;
        internal static MelonPreferences_Entry<float> HipAssist;
        internal static MelonPreferences_Entry<float> LimpSway;
        internal static MelonPreferences_Entry<float> OrientToFall;
        internal static MelonPreferences_Entry<float> KneeChance;
        internal static MelonPreferences_Entry<float> DeathArch;
        internal static MelonPreferences_Entry<float> LastStandHp;
        internal static MelonPreferences_Entry<float> LastStandHpAbs;
        internal static MelonPreferences_Entry<float> LastStandChance;
        internal static MelonPreferences_Entry<float> AnimFreezeSeconds;
        internal static MelonPreferences_Entry<float> AdvanceForce;
        internal static MelonPreferences_Entry<int>   MaxSteps;
        internal static MelonPreferences_Entry<int>   CfgVersion;
        internal static MelonPreferences_Entry<float> MaxStepLength;
        internal static MelonPreferences_Entry<float> SwingSeconds;
        internal static MelonPreferences_Entry<float> SwingForce;
        internal static MelonPreferences_Entry<float> LiftForce;
        internal static MelonPreferences_Entry<float> PlantForce;
        internal static MelonPreferences_Entry<float> SwingLegStrength;
        internal static MelonPreferences_Entry<float> BalanceMargin;
        internal static MelonPreferences_Entry<float> StepMargin;
        internal static MelonPreferences_Entry<float> FallDistance;
        internal static MelonPreferences_Entry<float> FallDrop;
        internal static MelonPreferences_Entry<float> AssistRampSeconds;
        // ---------------------------------------------------------------

        static int _scanFrame; static int _scanLogs;
        static bool _loggedClutch;
        static int _balanceLogs, _staggerLogs, _stepLogs, _endLogs, _styleLogs, _strideLogs, _rigLogs, _meshLogs, _clutchDbg,
                   _standLogs, _peakLogs, _floorLogs;
        static int _floorLastTick;
        static int _spamTick;
        static int _propLogs;
        static int _mapLogs;

        // ---------------------------------------------------------- melee classification
        static bool MeleeSharp(string attackType)
        {
            // A null or empty type is not sharp, so an untyped hit gets the blunt MeleeForce in
            // MeleeVol.
            if (string.IsNullOrEmpty(attackType)) return false;
            string a = attackType.ToLowerInvariant();
            // Matching is by substring on the lowercased text, so any type containing one of these
            // words, e.g. "QuickStab", counts as sharp.
            return a.Contains("stab") || a.Contains("slash") || a.Contains("cut")
                || a.Contains("claw") || a.Contains("bite") || a.Contains("whip") || a.Contains("chop");
        }

        static bool MeleeAxe(string attackType)
        {
            if (string.IsNullOrEmpty(attackType)) return false;
            // Example: "AxeSwing" lowercases to "axeswing" and returns true. Axe is not in the
            // sharp list, so MeleeSharp stays false for it.
            return attackType.ToLowerInvariant().Contains("axe");
        }

        static float MeleeVol(string attackType)
        {
            // Sharp attacks get SharpForce and everything else gets MeleeForce. If a preference
            // entry has not been created yet, reading Value throws and the neutral multiplier 1 is
            // used.
            try { return MeleeSharp(attackType) ? SharpForce.Value : MeleeForce.Value; }
            catch { return 1f; }
        }

        static bool IsMelee(string attackType)
        {
            // An untyped hit is never melee.
            if (string.IsNullOrEmpty(attackType)) return false;
            string a = attackType.ToLowerInvariant();
            // This list holds every sharp word plus blunt and hand-to-hand words. For example,
            // "punch" is melee but not sharp, which is what lets PunchJab treat it as a jab.
            return a.Contains("blunt") || a.Contains("stab") || a.Contains("slash") || a.Contains("punch")
                || a.Contains("melee") || a.Contains("claw") || a.Contains("bite") || a.Contains("cut")
                || a.Contains("axe") || a.Contains("blade") || a.Contains("bat") || a.Contains("whip") || a.Contains("chop");
        }

        static bool PunchJab(RagdollOnHit.NpcHitInfo info)
        {
            // Low-damage hand-to-hand hits count as a punch/jab and never cause a clutch.
            try {
                // A cap of zero or less turns jab detection off, so any hit may clutch.
                if (PunchClutchMax.Value <= 0f) return false;
                // Checked first, so a low-damage slash is never classed as a jab even if its type
                // also passes the environment-impact test.
                if (MeleeSharp(info.AttackType)) return false;  // slash/stab never counts as a punch
                // Environment impacts skip the melee test and are judged on damage alone. With a
                // cap of 10, a damage of 8 is a jab and 12 is not.
                if (RagdollOnHit.RagdollApi.IsEnvImpact(info.AttackType)) return info.Damage < PunchClutchMax.Value;
                // Ranged and other non-melee hits are never jabs, whatever their damage.
                if (!IsMelee(info.AttackType)) return false;
                // The comparison is strict, so damage equal to the cap is not a jab.
                return info.Damage < PunchClutchMax.Value;
            } catch { return false; }
        }

        // last-stand gate: a low-HP NPC rolls once (per NPC) with lastStandChance whether it
        // takes the last stand instead of the vanilla ragdoll.
        static bool UsesLastStand(PuppetMaster pm, SubBehaviourHealth h)
        {
            try
            {
                // The exclusion check has its own try, so a failure there is ignored and the
                // remaining checks still run.
                try { if (RagdollOnHit.RagdollApi.IsExcluded(pm)) return false; } catch {}
                // NPCs without a usable body, without health, or not low on hp never take the last
                // stand. These checks run before any roll, so no roll is stored for them.
                if (RagdollOnHit.RagdollApi.IsNullBody(pm)) return false;
                if (h == null) return false;
                if (!IsLowHp(h)) return false;
                float p;
                // Falls back to a one-in-four chance if the preference cannot be read.
                try { p = LastStandChance.Value; } catch { p = 0.25f; }
                // Chances at or past the ends decide without rolling or caching. Setting the
                // chance to 0 or 1 therefore takes effect at once, even for NPCs that already
                // rolled.
                if (p <= 0f) return false;
                if (p >= 1f) return true;
                int id = 0;
                // Without an ID the roll cannot be cached, so it is rerolled on every call for
                // that NPC.
                try { id = pm.GetInstanceID(); } catch { return UnityEngine.Random.value < p; }
                bool roll;
                // A stored result is reused. An NPC that lost its roll keeps refusing the last
                // stand on later hits, and one that won keeps taking it.
                if (LastStandRolls.TryGetValue(id, out roll)) return roll;
                // Once more than 256 NPCs are stored the whole cache is dropped, so earlier NPCs
                // roll again the next time they are checked.
                if (LastStandRolls.Count > 256) LastStandRolls.Clear();   // bounded
                bool take = UnityEngine.Random.value < p;
                LastStandRolls[id] = take;
                return take;
            }
            catch { return false; }
        }

        // Low-hp test. Two cfg caps, either enough:
        //   lastStandHp      = FRACTION of max hp (<=0 disables)
        //   lastStandHpAbs   = ABSOLUTE hp ceiling (<=0 disables)
        static bool IsLowHp(SubBehaviourHealth h)
        {
            try
            {
                if (h == null) return false;
                // Either cap alone is enough. With the absolute cap at 5, hp 3 passes even when
                // the fraction cap is disabled.
                float hp = RagdollOnHit.RagdollApi.CurHp(h);
                bool byAbs = false, byFrac = false;
                // Negative hp never passes the absolute test. If the entry cannot be read, the
                // check uses a fixed ceiling of 5.
                try { byAbs  = LastStandHpAbs.Value > 0f && hp >= 0f && hp <= LastStandHpAbs.Value; } catch { byAbs = (hp >= 0f && hp <= 5f); }
                // The fraction test is strict, so a fraction of 0.25 against a cap of 0.25 fails.
                // On a read failure this test is simply off.
                try { byFrac = LastStandHp.Value    > 0f && HpFraction(h) < LastStandHp.Value; } catch { byFrac = false; }
                return byAbs || byFrac;
            }
            catch { return false; }
        }

        // capture the animator's CURRENT .speed. Clamped >0.01 so a near-zero read falls back to 1.
        static float CaptureAnimSpeed(UnityEngine.Animator anim)
        {
            // Example: a read of 0.005 (or 0) returns 1, and 0.8 is returned as is. A frozen
            // animator is therefore recorded as running at normal speed.
            try { float v = anim.speed; return v > 0.01f ? v : 1f; } catch { return 1f; }
        }

        // SCALAR ONLY -- restore the stored .speed.
        static void RestoreAnimSpeed(UnityEngine.Animator anim, float stored)
        {
            // A stored value of 0.01 or less restores speed 1, so restoring never leaves the
            // animator frozen. A null animator is skipped.
            try { if (anim != null) anim.speed = stored > 0.01f ? stored : 1f; } catch { }
        }

        // Thaw target speed: the recorded thaw target, else the stagger base, else the current speed.
        static float DownedAnimSpeed(int id, float staggerBase, UnityEngine.Animator anim)
        {
            try
            {
                // First choice is a thaw recorded for this NPC ID whose target is above 0.01.
                AnimThaw thaw; if (Thaws.TryGetValue(id, out thaw) && thaw.To > 0.01f) return thaw.To;
                // Otherwise the speed saved at stagger is used if it is above 0.01. For example,
                // with no thaw and staggerBase 0.9, this returns 0.9.
                if (staggerBase > 0.01f) return staggerBase;
                // Last comes the live speed, which CaptureAnimSpeed turns into 1 when it is near
                // zero.
                return CaptureAnimSpeed(anim);
            }
            catch { return 1f; }
        }
    }
}
