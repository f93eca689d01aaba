using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using RagdollOnHit;
using UnityEngine;

namespace EuphoriaLite
{
    public partial class EuphoriaLiteMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            MelonPreferences_Category cfg = MelonPreferences.CreateCategory("EuphoriaLite");
            Enabled = cfg.CreateEntry("Enabled", true, "Euphoria layer on/off (clutch, stagger, falls)");
            ClutchSeconds = cfg.CreateEntry("ClutchSeconds", 2.5f, "How long the hands are pulled to the wound");
            ClutchAcceleration = cfg.CreateEntry("ClutchAcceleration", 60f, "Pull strength on the hands (m/s^2)");
            ArmLooseness = cfg.CreateEntry("ArmLooseness", 0.15f, "Arm stun level while clutching (0 = limp, 1 = normal)");
            ClutchDelay = cfg.CreateEntry("ClutchDelay", 0.15f, "RAGE CTaskNMShot: reach-for-wound delay 100-200ms (s)");
            HeadClutchChance = cfg.CreateEntry("HeadClutchChance", 1f, "Hands reach to head wounds (0-1, 1 = always clutch)");

            BalanceEnabled = cfg.CreateEntry("BalanceEnabled", true, "Legs try to hold the NPC up (off = every medium hit knocks him down)");
            VarietyEnabled = cfg.CreateEntry("VarietyEnabled", true, "No two hits play out the same (kick strength, spin, clutch side)");
            FlipDirection = cfg.CreateEntry("FlipDirection", false, "Set true if NPCs are pushed TOWARD you when shot");
            WalkThrough = cfg.CreateEntry("WalkThrough", true, "Shot NPCs keep walking at you: legs stay game-driven, only the upper body reacts (off = full takeover)");
            FallThreshold = cfg.CreateEntry("FallThreshold", 1.6f, "Balance loss at which he falls outright (0 = every hit)");
            GunForce = cfg.CreateEntry("GunForce", 0.75f, "Global gun volume: Eder22-level. All kicks, shoves and loss scale off this");
            GunMultEder = cfg.CreateEntry("GunMult_Eder", 0.85f, "Eder22 family: weak plinker, stays clearly below shotgun");
            GunMultPistol = cfg.CreateEntry("GunMult_Pistol", 1.0f, "9mm-class pistols (1911 + generic pistol/revolver names): baseline");
            GunMultSMG = cfg.CreateEntry("GunMult_SMG", 0.9f, "SMGs: small rounds, rate of fire does the work");
            GunMultRifle = cfg.CreateEntry("GunMult_Rifle", 1.15f, "Rifles: full-power rounds hit harder per shot");
            GunMultShotgun = cfg.CreateEntry("GunMult_Shotgun", 1.2f, "Shotguns: heavy per-pellet, multi-pellet stacking does the rest");
            GunMultHeavy = cfg.CreateEntry("GunMult_Heavy", 1.25f, "Hand cannons (desert/eagle, modded big iron)");
            UnSnapInterval = cfg.CreateEntry("UnSnapInterval", 0.12f, "Reverse snap delay after the kick in seconds (ERO unSnapInterval, 0 = next tick)");
            UnSnapRatio = cfg.CreateEntry("UnSnapRatio", 1.0f, "Reverse snap strength vs the kick (ERO unSnapRatio, 0 = off)");
            CounterRatio = cfg.CreateEntry("CounterRatio", 0.5f, "Pelvis counter-push vs the kick (ERO counterImpulseMag, 0 = off)");
            CounterDelay = cfg.CreateEntry("CounterDelay", 0.033f, "Pelvis counter-push delay after the kick in seconds (ERO counterImpulseDelay)");
            PivotBlend = cfg.CreateEntry("PivotBlend", 0.35f, "Feet planted: blend part kicks toward one push, translation over shear (ERO rbPivot, 0 = per-part)");
            WhiplashSeconds = cfg.CreateEntry("WhiplashSeconds", 0.25f, "Brief rigidity on impact before going loose (ERO whiplash start phase, 0 = off)");
            WhiplashStiffness = cfg.CreateEntry("WhiplashStiffness", 1.3f, "Muscle multiplier during the whiplash window (1 = normal)");
            HeadLookSeconds = cfg.CreateEntry("HeadLookSeconds", 0.5f, "Glance at the wound after a hit (ERO shotHeadLook, 0 = off)");
            HeadLookForce = cfg.CreateEntry("HeadLookForce", 6f, "Head turn torque toward the wound");
            HeadAvoid = cfg.CreateEntry("HeadAvoid", true, "Keep the head off the ground on the way down (ERO hkHeadAvoid)");
            HangSeconds = cfg.CreateEntry("HangSeconds", 60f, "Hang on a grabbed ledge in seconds, then let go (0 = off)");
            MeleeEnabled = cfg.CreateEntry("MeleeEnabled", true, "Melee hits run the same reactions as gunshots (off = skipped, old behavior)");
            MeleeForce = cfg.CreateEntry("MeleeForce", 0.65f, "Blunt-melee volume (fists included: Marrow labels those Blunt, indistinguishable)");
            PunchClutchMax = cfg.CreateEntry("PunchClutchMax", 1.5f, "Blunt hits below this damage skip the clutch (jabs snap, don't grab). 0 = always clutch");
            HeavyClutchDamage = cfg.CreateEntry("HeavyClutchDamage", 3f, "Melee hits at/above this damage clutch as long as stabs (machete chops, axe). 0 = off");
            SharpForce = cfg.CreateEntry("SharpForce", 0.4f, "Stab/slash volume: low launch, the wound does the work via SharpClutchSeconds");
            SharpClutchSeconds = cfg.CreateEntry("SharpClutchSeconds", 1.6f, "How long stabs are clutched (a cut stays; ~2x the gunshot clutch)");
            BalanceRecovery = cfg.CreateEntry("BalanceRecovery", 1.0f, "Balance loss that drains per second");
            LegGiveWay = cfg.CreateEntry("LegGiveWay", 0.5f, "He falls if a leg's stun level is below this (leg shot)");
            FallSeconds = cfg.CreateEntry("FallSeconds", 3f, "How long he stays down once he falls");
            FallShove = cfg.CreateEntry("FallShove", 3f, "Push on the hit body part when he falls outright");
            FallArmSplay = cfg.CreateEntry("FallArmSplay", 3f, "How hard the arms fling out wide as he falls (m/s, 0 = off)");
            StaggerArmFling = cfg.CreateEntry("StaggerArmFling", 0.6f, "Startle throw of the arms on every stagger hit (m/s, 0 = off)");
            FlailForce = cfg.CreateEntry("FlailForce", 0f, "RAGE armsWindmillAdaptive: slow tightrope sway once clutch lets go (m/s^2, 0 = off)");
            BraceForce = cfg.CreateEntry("BraceForce", 45f, "Arms stiffen and reach for the ground while falling (m/s^2, 0 = off)");
            LimbKick = cfg.CreateEntry("LimbKick", 2.6f, "Extra yank on the exact limb that was shot (m/s, 0 = off)");
            WritheForce = cfg.CreateEntry("WritheForce", 1.5f, "RAGE bodyWrithe: small fast writhe, mostly back/legs not arms (m/s, 0 = off)");
            HandSpeedCap = cfg.CreateEntry("HandSpeedCap", 8f, "Hands can never exceed this speed (m/s): makes joint-stretching impossible");
            StaggerSeconds = cfg.CreateEntry("StaggerSeconds", 2.6f, "RAGE onFire staggerTime direction: longest a stagger lasts (s)");
            MinStaggerSeconds = cfg.CreateEntry("MinStaggerSeconds", 1.5f, "Staggers always play out at least this long (visible reaction)");
            AnimFreezeSeconds = cfg.CreateEntry("AnimFreezeSeconds", 0.3f, "How long the animator stays frozen on impact before running again under physics (0 = never freeze)");
            AdvanceForce = cfg.CreateEntry("AdvanceForce", 6f, "Stagger drive toward you: shot NPCs keep coming instead of stopping (0 = old statue)");
            StaggerWeight = cfg.CreateEntry("StaggerWeight", 0.7f, "RAGE skeleton 100->35: whole-body strength in a stagger (low = floppy)");
            StaggerMapping = cfg.CreateEntry("StaggerMapping", 0.3f, "Whole-body animation glue in a stagger (low = physics owns the pose)");
            UpperMapWeight = cfg.CreateEntry("UpperMapWeight", 0.1f, "How glued torso/head/arms are to the frozen pose in a stagger (low = they whip and clutch)");
            TorsoLift = cfg.CreateEntry("TorsoLift", 18f, "Upward force on the chest during a stagger, stops it folding (m/s^2, 0 = off)");
            ForwardBend = cfg.CreateEntry("ForwardBend", 8f, "RAGE staggerFall.alwaysBendForwards: crouch forward at the hip while staggering");
            ShoveForce = cfg.CreateEntry("ShoveForce", 12f, "Sustained push along the shot during a stagger, carries him back (m/s^2, 0 = off)");
            ShoveSeconds = cfg.CreateEntry("ShoveSeconds", 0.45f, "How long the sustained push lasts");
            SnapSeconds = cfg.CreateEntry("SnapSeconds", 0.22f, "Upper-body snap on impact before the struggle starts (0 = off)");
            UpperBodyStun = cfg.CreateEntry("UpperBodyStun", 0.1f, "How limp the ARMS go in a stagger (0 = limp, 1 = stiff)");
            TorsoStrength = cfg.CreateEntry("TorsoStrength", 0.25f, "RAGE skeleton: spine/chest strength in a stagger (0 = limp, 1 = normal)");
            HeadStrength = cfg.CreateEntry("HeadStrength", 0.15f, "RAGE skeleton: head/neck strength in a stagger (neck 100->35-40)");
            LegStrength = cfg.CreateEntry("LegStrength", 0.6f, "RAGE lowerBodyStiffness 13->14: stance-leg strength (holds him up)");
            LegHitStrength = cfg.CreateEntry("LegHitStrength", 0.3f, "Shot-leg strength in a stagger (limps instead of ragdolling)");
            LegMapping = cfg.CreateEntry("LegMapping", 0.15f, "How glued legs are to the walk animation in a stagger (low = physics owns them)");
            MuscleRecoverSeconds = cfg.CreateEntry("MuscleRecoverSeconds", 1.6f, "How long spine/head take to stiffen back up afterwards");
            MuscleLoosenSeconds = cfg.CreateEntry("MuscleLoosenSeconds", 0.5f, "How fast spine/head go limp after a hit (higher = softer, less collapse)");
            HipAssist = cfg.CreateEntry("HipAssist", 30f, "RAGE removed hipLeanAcc/resistAcc cheats: small hip servo back over feet (m/s^2, 0 = off)");
            LimpSway = cfg.CreateEntry("LimpSway", 15f, "Side-to-side sway on leg hits, forces weight shifts and limping steps (m/s^2, 0 = off)");
            OrientToFall = cfg.CreateEntry("OrientToFall", 6f, "RAGE highFall.orientateBodyToFallDirection: chest steers toward travel dir");
            KneeChance = cfg.CreateEntry("KneeChance", 0.7f, "Gut shots (torso/hips) that would fall become a long stagger instead (0 = guts always trip, 1 = guts never trip)");
            LastStandHp = cfg.CreateEntry("LastStandHp", 0.15f, "Fallback fraction gate when absolute HP is unreadable (0 = off)");
            LastStandHpAbs = cfg.CreateEntry("LastStandHpAbs", 5f, "Absolute HP at/below which last stand triggers even above the fraction gate (0 = off)");
            LastStandChance = cfg.CreateEntry("LastStandChance", 0.25f, "Chance a near-dead NPC enters last stand at 5hp (0 = never, 1 = always). Roll is per-NPC; losers keep fighting");
            DeathArch = cfg.CreateEntry("DeathArch", 2f, "RAGE smartFall: brief rigid arch on death before going limp (m/s, 0 = off)");
            RecoverStun = cfg.CreateEntry("RecoverStun", 0.7f, "Where upper-body stiffness restarts from afterwards (higher = recovers faster)");
            HipsKick = cfg.CreateEntry("HipsKick", 1.4f, "Instant speed given to the hips along the push (m/s)");
            ChestKick = cfg.CreateEntry("ChestKick", 2.4f, "Instant speed given to the chest along the push (m/s)");
            HeadKick = cfg.CreateEntry("HeadKick", 2f, "Instant speed given to the head along the push (m/s)");
            MaxSteps = cfg.CreateEntry("MaxSteps", 8, "Most catch-steps before he gives up and falls");
            LastStandMaxRolls = cfg.CreateEntry("LastStandMaxRolls", 3, "How many times a last stand extends before he gets up anyway (0 = forever)");
            MaxStepLength = cfg.CreateEntry("MaxStepLength", 0.6f, "Longest single catch-step (m)");
            SwingSeconds = cfg.CreateEntry("SwingSeconds", 0.2f, "How long a foot swing takes");
            SwingForce = cfg.CreateEntry("SwingForce", 100f, "Force swinging the stepping foot (m/s^2)");
            LiftForce = cfg.CreateEntry("LiftForce", 55f, "Force lifting the stepping foot so steps stomp, not slide (m/s^2)");
            PlantForce = cfg.CreateEntry("PlantForce", 70f, "Force stomping the foot down to grip (m/s^2)");
            SwingLegStrength = cfg.CreateEntry("SwingLegStrength", 0.45f, "Muscle strength of the stepping leg while it swings (lower = freer)");
            BalanceMargin = cfg.CreateEntry("BalanceMargin", 0.12f, "Centre of mass this close to his feet counts as balanced (m)");
            StepMargin = cfg.CreateEntry("StepMargin", 0.05f, "Centre of mass this far out triggers a catch-step (lower = steps constantly)");
            FallDistance = cfg.CreateEntry("FallDistance", 0.9f, "Centre of mass this far outside his feet = he can't recover (m)");
            FallDrop = cfg.CreateEntry("FallDrop", 0.55f, "Hips dropping this much = he's falling (m)");
            AssistRampSeconds = cfg.CreateEntry("AssistRampSeconds", 1.0f, "Hip servo ramps up over this long (early = flies with the shot, late = caught)");
            CfgVersion = cfg.CreateEntry("CfgVersion", 62, "Do not edit: resets tuning when the mod updates");
            if (CfgVersion.Value < 49)
            {
                Enabled.Value = true;
                ClutchSeconds.Value = 0.8f;
                ClutchAcceleration.Value = 60f;
                ArmLooseness.Value = 0.15f;
                ClutchDelay.Value = 0.15f;
                HeadClutchChance.Value = 0.25f;
                BalanceEnabled.Value = true;
                VarietyEnabled.Value = true;
                FlipDirection.Value = false;
                FallThreshold.Value = 1.6f;
                BalanceRecovery.Value = 1.0f;
                LegGiveWay.Value = 0.5f;
                GunForce.Value = 0.65f;
                LastStandHp.Value = 0.15f;
                LastStandHpAbs.Value = 5f;
                FallSeconds.Value = 3f;
                FallShove.Value = 3f;
                FallArmSplay.Value = 3f;
                StaggerArmFling.Value = 0.6f;
                FlailForce.Value = 0f;
                BraceForce.Value = 45f;
                LimbKick.Value = 2.6f;
                WritheForce.Value = 1.5f;
                StaggerSeconds.Value = 2.6f;
                MinStaggerSeconds.Value = 1.5f;
                UpperBodyStun.Value = 0.1f;
                SnapSeconds.Value = 0.22f;
                StaggerWeight.Value = 0.7f;
                StaggerMapping.Value = 0.3f;
                UpperMapWeight.Value = 0.1f;
                TorsoLift.Value = 18f;
                ForwardBend.Value = 8f;
                ShoveForce.Value = 10f;
                ShoveSeconds.Value = 0.55f;
                TorsoStrength.Value = 0.25f;
                HeadStrength.Value = 0.15f;
                LegStrength.Value = 0.6f;
                LegHitStrength.Value = 0.3f;
                MuscleRecoverSeconds.Value = 1.6f;
                MuscleLoosenSeconds.Value = 0.5f;
                HipAssist.Value = 30f;
                RecoverStun.Value = 0.7f;
                OrientToFall.Value = 6f;
                KneeChance.Value = 0.28f;
                DeathArch.Value = 2f;
                HipsKick.Value = 1.8f;
                ChestKick.Value = 3.6f;
                HeadKick.Value = 2f;
                MaxSteps.Value = 8;
                MaxStepLength.Value = 0.6f;
                SwingSeconds.Value = 0.2f;
                SwingForce.Value = 100f;
                LiftForce.Value = 55f;
                PlantForce.Value = 70f;
                SwingLegStrength.Value = 0.45f;
                BalanceMargin.Value = 0.12f;
                StepMargin.Value = 0.05f;
                FallDistance.Value = 0.9f;
                FallDrop.Value = 0.55f;
                AssistRampSeconds.Value = 1.0f;
                CfgVersion.Value = 49;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 50)
            {
                PunchClutchMax.Value = 1.5f;
                ShoveSeconds.Value = 0.45f;
                ChestKick.Value = 3.0f;
                CfgVersion.Value = 50;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 51)
            {
                LastStandHpAbs.Value = 5f;
                LastStandChance.Value = 0.25f;
                CfgVersion.Value = 51;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 52)
            {
                try { if (System.Math.Abs(GunForce.Value - 0.65f) < 0.01f) GunForce.Value = 0.75f; } catch { }
                CfgVersion.Value = 52;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 53)
            {
                try { if (System.Math.Abs(HipsKick.Value - 1.8f) < 0.01f) HipsKick.Value = 1.4f; } catch { }
                try { if (System.Math.Abs(ChestKick.Value - 3.0f) < 0.01f) ChestKick.Value = 2.4f; } catch { }
                CfgVersion.Value = 53;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 54)
            {
                try { if (System.Math.Abs(ClutchSeconds.Value - 0.8f) < 0.01f) ClutchSeconds.Value = 2.5f; } catch { }
                CfgVersion.Value = 54;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 55)
            {
                try { if (System.Math.Abs(UnSnapRatio.Value - 0.6f) < 0.01f) UnSnapRatio.Value = 0.75f; } catch { }
                CfgVersion.Value = 55;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 56)
            {
                try { if (System.Math.Abs(UnSnapRatio.Value - 0.75f) < 0.01f) UnSnapRatio.Value = 0.9f; } catch { }
                CfgVersion.Value = 56;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 57)
            {
                try { if (System.Math.Abs(UnSnapRatio.Value - 0.9f) < 0.01f) UnSnapRatio.Value = 1f; } catch { }
                CfgVersion.Value = 57;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 58)
            {
                try { if (System.Math.Abs(HangSeconds.Value - 5f) < 0.01f) HangSeconds.Value = 6f; } catch { }
                try { if (System.Math.Abs(HangSeconds.Value - 8f) < 0.01f) HangSeconds.Value = 6f; } catch { }
                CfgVersion.Value = 58;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 59)
            {
                try { if (System.Math.Abs(HangSeconds.Value - 5f) < 0.01f) HangSeconds.Value = 6f; } catch { }
                CfgVersion.Value = 59;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 60)
            {
                try { if (System.Math.Abs(HangSeconds.Value - 6f) < 0.01f) HangSeconds.Value = 10f; } catch { }
                CfgVersion.Value = 60;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 61)
            {
                try { if (System.Math.Abs(KneeChance.Value - 0.28f) < 0.01f) KneeChance.Value = 0.7f; } catch { }
                CfgVersion.Value = 61;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 62)
            {
                try { if (System.Math.Abs(HeadClutchChance.Value - 0.25f) < 0.01f) HeadClutchChance.Value = 1f; } catch { }
                CfgVersion.Value = 62;
                MelonPreferences.Save();
            }
            if (CfgVersion.Value < 63)
            {
                try { if (System.Math.Abs(HangSeconds.Value - 10f) < 0.01f) HangSeconds.Value = 60f; } catch { }
                CfgVersion.Value = 63;
                MelonPreferences.Save();
            }
            RagdollApi.AutoKnockdown = !BalanceEnabled.Value;
            RagdollApi.OnNpcHit += OnHit;
            try { RagdollApi.OnEnvHandTouch += OnHandTouch; } catch { }
            string ver = "1.0.86";
            try
            {
                MelonInfoAttribute info = (MelonInfoAttribute)System.Attribute.GetCustomAttribute(typeof(EuphoriaLiteMod).Assembly, typeof(MelonInfoAttribute));
                if (info != null && !string.IsNullOrEmpty(info.Version)) ver = info.Version;
            }
            catch { }
            LoggerInstance.Msg("DynamicRagdoll " + ver + " loaded (balance " + (BalanceEnabled.Value ? "ON" : "off") + ").");
            LoggerInstance.Msg("Tuning: torso=" + TorsoStrength.Value.ToString("F2")
                + " head=" + HeadStrength.Value.ToString("F2")
                + " steps=" + MaxSteps.Value
                + " margin=" + BalanceMargin.Value.ToString("F2")
                + " fallDrop=" + FallDrop.Value.ToString("F2")
                + " hipAssist=" + HipAssist.Value.ToString("F0"));
        }

        public override void OnDeinitializeMelon()
        {
            RagdollApi.OnNpcHit -= OnHit;
            try { RagdollApi.OnEnvHandTouch -= OnHandTouch; } catch { }
            RagdollApi.AutoKnockdown = true;
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Everything keyed by an NPC gameObject must die with the scene.
            KnownNpcs.Clear();
            Balances.Clear();
            Staggers.Clear();
            UnSnaps.Clear();
            Counters.Clear();
            Hangs.Clear();
            Clutches.Clear();
            DownedMap.Clear();
            ScaleMap.Clear();
            Thaws.Clear();
            Finished.Clear();
            LastStandRolls.Clear();
            WatchUp.Clear();
            GrabbedAt.Clear();
            try { MenuPage.EnsureBuilt(); }
            catch { }
        }
    }
}
