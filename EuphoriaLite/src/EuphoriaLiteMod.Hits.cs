/*
 * Reacts to NPC hit, hand-touch and per-frame events to layer staggers, falls, ledge hangs and
 * death arches onto PuppetMaster ragdolls. OnHit filters each hit (rig gate, exclusion, death,
 * settings, active hang), then picks a jab reaction or a clutch and passes medium and light hits
 * to HandleBalance. HandleBalance keeps a decaying loss meter per NPC and chooses a stagger,
 * knee-crouch or a full knock-down that fills DownedMap. OnHandTouch runs geometric checks before
 * recording a Hang. OnLateUpdate re-applies weights every frame for the entries in DownedMap and
 * Staggers. Those dictionaries, keyed by PuppetMaster instance ID, are the state all methods
 * share.
 */
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using RagdollOnHit;
using UnityEngine;

namespace EuphoriaLite;

public partial class EuphoriaLiteMod : MelonMod
{
    // LateUpdate: downed bodies keep a touch of animation under a limp
    // ragdoll; staggering bodies keep the reduced stagger mapping weight.
    public override void OnLateUpdate()
    {
        // Skips both loops on frames where no NPC is downed or staggering.
        if (DownedMap.Count == 0 && Staggers.Count == 0) return;
        foreach (var kv in DownedMap)
        {
            var d = kv.Value;
            if (d.Pm == null) continue;
            // Zero muscle weight leaves the downed body limp, while mapping at 0.3 keeps 30% of
            // the animated pose blended in. Writing these every frame overrides anything that
            // restored them since the last frame.
            try { d.Pm.mappingWeight = 0.3f; d.Pm.muscleWeight = 0f; } catch { }
        }
        // STAGGER HOLD: re-assert the stagger mapping weight for the whole
        // stagger so the animation doesn't pull the body back upright.
        foreach (var kv in Staggers)
        {
            var s = kv.Value;
            if (s.Pm == null) continue;
            // Entries whose PuppetMaster reference is gone are skipped. A failure on one NPC is
            // swallowed so the rest still get their weight.
            try { s.Pm.mappingWeight = StaggerMapping.Value; } catch { }
        }
    }

    private static void OnHit(NpcHitInfo info)
    {
        // Hits without a puppet or on excluded puppets get no reaction at all, not even the death
        // arch.
        if (info.Puppet == null) return;
        if (RagdollOnHit.RagdollApi.IsExcluded(info.Puppet)) return;
        // Rig gate: only full humanoid rigs are handled.
        try
        {
            var muscles = info.Puppet.muscles;
            // A rig passes only when its muscle count equals MuscleCount exactly. A null array or
            // any other count returns early. If reading the muscles throws, the catch lets the hit
            // continue.
            if (muscles == null || muscles.Length != MuscleCount)
            {
                // Only the first three rejected rigs are logged, to keep the log from flooding.
                if (_rigLogs < 3)
                {
                    _rigLogs++;
                    string rigName = "?";
                    try { rigName = info.Puppet.name; } catch { }
                    MelonLogger.Msg($"Rig gate: skipping non-humanoid '{rigName}' ({(muscles == null ? -1 : muscles.Length)} muscles)");
                }
                return;
            }
        }
        catch { }
        try
        {
            int id = info.Puppet.GetInstanceID();
            if (!KnownNpcs.ContainsKey(id))
            {
                // When the watch list passes 64 entries it is emptied wholesale before the new NPC
                // is added, which bounds memory across scene changes.
                if (KnownNpcs.Count > 64) KnownNpcs.Clear();
                KnownNpcs[id] = new NpcWatch { Pm = info.Puppet, Hips = BodyOf(info.Puppet, RootM) };
            }
        }
        catch { }

        // Death is handled before the Enabled and melee checks, so the arch and death muscle
        // weight apply even when the mod's reactions are switched off.
        if (info.IsDead)
        {
            // Death arch: chest lifts back, the hit body follows the shot.
            try
            {
                if (DeathArch.Value > 0f && info.Body != null)
                {
                    var chest = BodyOf(info.Puppet, ChestM);
                    if (chest != null)
                        chest.AddForce((Vector3.up * 0.8f - info.Direction * 0.4f).normalized * DeathArch.Value, ForceMode.VelocityChange);
                    // The struck body moves along the shot at 60% of DeathArch. Example: with
                    // DeathArch 2 it gains 1.2 units of velocity.
                    info.Body.AddForce(info.Direction * DeathArch.Value * 0.6f, ForceMode.VelocityChange);
                }
            }
            catch { }
            // Per-muscle weights saved by scaling are restored first, so the death muscle weight
            // set below is not mixed with leftover scaled values.
            ReleaseAllNow(info.Puppet);
            try
            {
                if (info.Puppet != null && !RagdollOnHit.RagdollApi.IsExcluded(info.Puppet))
                    info.Puppet.muscleWeight = RagdollOnHit.RagdollApi.DeathMuscle;
            }
            catch { }
            return;
        }

        if (!Enabled.Value) return;
        if (IsMelee(info.AttackType) && !MeleeEnabled.Value) return;

        // A hanging NPC ignores light hits; anything harder drops the hang.
        try
        {
            int id = 0;
            try { id = info.Puppet != null ? info.Puppet.GetInstanceID() : 0; } catch { }
            // Only a hang whose Until time is still in the future counts. An instance ID of 0
            // means the lookup failed and skips the check.
            if (id != 0 && Hangs.TryGetValue(id, out var hg) && hg != null && Time.time < hg.Until)
            {
                // A light hit returns here, before any clutch or balance handling, so the NPC
                // keeps hanging untouched.
                if (info.Tier == HitTier.Light) return;
                Hangs.Remove(id);
                // The entry is removed first, then ReleaseHang gives the muscles their weights
                // back and lets the AI go.
                ReleaseHang(hg);
            }
        }
        catch { }

        if (Enabled.Value)
        {
            bool jab = false;
            // If PunchJab throws, jab stays false and the hit falls through to a normal clutch.
            try { jab = PunchJab(info); } catch { }
            if (!jab)
            {
                StartClutch(info, false);
            }
            else
            {
                // A jab replaces the clutch with an upper-body snap plus an arm fling whose
                // strength is at least 0.6, even if StaggerArmFling is set lower.
                try { SnapUpperBody(info.Puppet, info.Health); } catch { }
                try { FlingArms(info.Puppet, Mathf.Max(0.6f, StaggerArmFling.Value)); } catch { }
            }
        }

        if (BalanceEnabled.Value)
        {
            // Heavier tiers never reach the balance meter from here.
            if (info.Tier == HitTier.Medium || info.Tier == HitTier.Light) HandleBalance(info);
        }
    }

    internal static void ReleaseAllNow(PuppetMaster pm)
    {
        int key;
        // A PuppetMaster whose ID cannot be read returns with nothing restored.
        try { key = pm.GetInstanceID(); } catch { return; }
        // Only puppets whose weights were scaled, and so have a ScaleMap record, have anything to
        // restore.
        if (!ScaleMap.TryGetValue(key, out var sc)) return;
        try
        {
            for (int i = 0; i < MuscleCount; i++)
            {
                var m = MuscleOf(pm, i); if (m == null) continue;
                // NaN marks a slot with no saved original, and that muscle's weight is left as it
                // is.
                if (!float.IsNaN(sc.Original[i])) m.props.muscleWeight = sc.Original[i];
                if (!float.IsNaN(sc.OriginalMap[i])) m.props.mappingWeight = sc.OriginalMap[i];
            }
        }
        catch { }
        // The record is removed even when the restore loop threw part-way, so a later call does
        // not try again.
        ScaleMap.Remove(key);
    }

    private static int CarryRolls(int key)
    {
        // Returns the roll count of an existing downed record, so a second knock-down keeps
        // counting. No record gives 0.
        try { if (DownedMap.TryGetValue(key, out var c) && c != null) return c.Rolls; } catch { }
        return 0;
    }

    private static void ExtendClutch(Clutch c, float until)
    {
        try
        {
            if (c == null) return;
            // The clutch is upgraded first. Taking the max means a shorter window never cuts a
            // longer running one.
            UpgradeClutch(c);
            c.Until = Mathf.Max(c.Until, until);
        }
        catch { }
    }

    // --- BALANCE: compounding loss meter -> (stagger ... fall) -------------
    private static void HandleBalance(NpcHitInfo info)
    {
        var pm = info.Puppet;
        int key = pm.GetInstanceID();
        float now = Time.time;
        if (!Balances.TryGetValue(key, out var b))
        {
            // Past 256 tracked NPCs the whole meter table is reset, and every NPC's loss starts
            // again from zero.
            if (Balances.Count > 256) Balances.Clear();
            b = new BalanceState();
            Balances[key] = b;
        }

        // Hits arriving within ~0.12s of the PREVIOUS hit are the SAME volley:
        // each adds only 30% of its impulse, and from the third hit in the
        // window on the volley counts as a burst.
        float last = b.LastTime;
        float impulse = Impulse(info);
        bool burst = false;
        // The window is measured from the previous hit, not the first hit, so a steady stream
        // keeps extending it. Example: hits at 1.00, 1.05 and 1.10s give WindowCount 1, 2, 3. The
        // second and third add 30% impulse, and the third marks a burst.
        if (now - last < 0.12f)
        {
            b.WindowCount++;
            impulse *= 0.30f;
            if (b.WindowCount >= 3) burst = true;
        }
        else
        {
            b.WindowCount = 1;
        }
        b.LastWindowEnd = now;

        // Loss drains linearly for the time since the last hit, clamped at zero, before the new
        // impulse is added. Example: loss 2.0, recovery 1.0/s, 0.5s gap and impulse 0.6 gives 1.5
        // + 0.6 = 2.1.
        b.Loss = Mathf.Max(0f, b.Loss - BalanceRecovery.Value * (now - last)) + impulse;
        b.LastTime = now;

        // LEGS GIVE WAY: a stunned leg drops the target even before the
        // meter tips over.
        bool legs = false;
        if (info.Health != null)
        {
            float stunL = RagdollOnHit.RagdollApi.GetLimbStun(info.Health, MuscleRegion.LegL);
            float stunR = RagdollOnHit.RagdollApi.GetLimbStun(info.Health, MuscleRegion.LegR);
            // Stun values below half of LegGiveWay count as a collapsed leg. Example: LegGiveWay
            // 0.6 gives a 0.3 cutoff, so a leg stun of 0.25 drops the target.
            if (info.Region == MuscleRegion.LegL || info.Region == MuscleRegion.LegR)
                legs = stunL < LegGiveWay.Value * 0.5f || stunR < LegGiveWay.Value * 0.5f;
            else
            {
                float knee = 0.5f * LegGiveWay.Value;
                legs = Mathf.Min(stunL, stunR) < knee; // worst leg
            }
        }

        // Light hits can only tip the meter itself, never collapse a leg.
        if (info.Tier == HitTier.Light) legs = false;
        // A fall follows from either the meter reaching FallThreshold or a collapsed leg.
        bool fall = b.Loss >= FallThreshold.Value || legs;
        // The shared counter caps balance, knee, last-stand and downed logs at 15 lines in total.
        if (_balanceLogs < 15)
        {
            _balanceLogs++;
            MelonLogger.Msg($"Balance: region={info.Region} loss={b.Loss:F2}/{FallThreshold.Value:F2} legsGaveWay={legs} -> {(fall ? "FALL" : "STAGGER")}");
        }

        if (fall)
        {
            // GUT-SHOT -> KNEES: a torso hit may turn the fall into a long
            // kneeling stagger instead.
            if (info.Region == MuscleRegion.Torso && KneeChance.Value > 0f && UnityEngine.Random.value < KneeChance.Value)
            {
                // Leaving the meter at 55% of the threshold, not zero, means a few more hits soon
                // after finish the fall.
                b.Loss = FallThreshold.Value * 0.55f; // MORE susceptible after the knee-crouch (chained shots = real fall)
                if (_balanceLogs < 15) { _balanceLogs++; MelonLogger.Msg("Balance: gut-shot -> knees (long stagger instead of fall)"); }
                StartStagger(info, key, burst);
                // StartedAt is moved 0.4s earlier, so the knee stagger counts as already 0.4s old
                // when it begins.
                if (Staggers.TryGetValue(key, out var ks)) { ks.Steps = -2; ks.StartedAt -= 0.4f; } // Steps=-2 = knee-crouch stagger
                return;
            }
            // A real fall empties the meter. The low-HP branch below puts it back to 55% if the
            // NPC stays up.
            b.Loss = 0f;
            bool lastStand = false;
            bool lowHp = false;
            try { lowHp = IsLowHp(info.Health); } catch { }
            try { lastStand = UsesLastStand(pm, info.Health); } catch { }
            // Only low health without a last stand can turn the fall back into a stagger, and a
            // null body skips that and still falls.
            if (lowHp && !lastStand)
            {
                // Low health without a last stand: the NPC keeps fighting
                // (stagger) unless the body is a null body.
                bool nullBody = false;
                try
                {
                    nullBody = RagdollOnHit.RagdollApi.IsNullBody(pm);
                }
                catch { }
                if (!nullBody)
                {
                    b.Loss = FallThreshold.Value * 0.55f;
                    if (_balanceLogs < 15)
                    {
                        _balanceLogs++;
                        MelonLogger.Msg($"Balance: 5hp roll lost (chance={LastStandChance.Value:F2}) -> keeps fighting " +
                            $"(stagger, cur={RagdollOnHit.RagdollApi.CurHp(info.Health):F0}hp)");
                    }
                    StartStagger(info, key, burst);
                    return;
                }
            }
            // The out variable stays in scope after this if. It is null when no stagger was
            // running, and further down it decides where bodies and animator speed come from.
            if (Staggers.TryGetValue(key, out var fs)) { GiveBackStun(fs); Staggers.Remove(key); }
            float fallSec = FallSeconds.Value;
            // A last stand triples the fall time. Example: FallSeconds 4 gives a 12s floor clutch.
            try { if (lastStand) { fallSec *= 3f; if (_balanceLogs < 15) { _balanceLogs++; MelonLogger.Msg($"Balance: last stand (long floor clutch, cur={RagdollOnHit.RagdollApi.CurHp(info.Health):F0}hp)"); } } } catch { }
            // The knock-down and the three holds share the same duration, so the NPC neither
            // stands, walks nor paths before the down window ends.
            RagdollOnHit.RagdollApi.KnockDown(pm, info.Health, fallSec);
            // Hold locomotion and navigation for the whole down window.
            RagdollOnHit.RagdollApi.HoldLoco(pm, fallSec);
            RagdollOnHit.RagdollApi.HoldNav(pm, fallSec);
            RagdollOnHit.RagdollApi.HoldLiteLoco(pm, fallSec);
            if (info.Body != null && FallShove.Value > 0f)
            {
                // The shove scales by FallShove times the melee volume for melee, or GunForce for
                // anything else.
                info.Body.AddForce(info.Direction * FallShove.Value *
                    (IsMelee(info.AttackType) ? MeleeVol(info.AttackType) : GunForce.Value), ForceMode.VelocityChange);
            }
            FlingArms(pm, FallArmSplay.Value);
            // A stagger's cached bodies are reused, and otherwise they are looked up fresh. If
            // neither gives bodies, no downed record is made.
            var bodies = fs != null ? fs.Bodies : BodiesOf(pm);
            if (bodies != null)
            {
                // A cap of 64 downed records, cleared wholesale, bounds memory when NPCs are
                // destroyed without cleanup.
                if (DownedMap.Count > 64) DownedMap.Clear();
                bool getupLocked = false;
                // The result is only used for the log line, and a failed lock still creates the
                // downed record.
                try { getupLocked = RagdollOnHit.RagdollApi.SetGetupDisabled(pm, true); } catch { }
                // The first writhe comes 0.15–0.3s in and the first stir 2–3s in. Randomizing them
                // keeps several downed NPCs from moving in sync.
                var dn = new Downed { Pm = pm, Health = info.Health, Bodies = bodies, Until = now + fallSec,
                                      NextWrithe = now + UnityEngine.Random.Range(0.15f, 0.3f), Landed = false,
                                      LastStand = lastStand,
                                      Rolls = CarryRolls(key),  // carried over from an earlier down
                                      Region = info.Region,
                                      NextStir = now + UnityEngine.Random.Range(2f, 3f) };
                // Keep the target animator: it stays frozen while down and gets its
                // speed back when the getup is allowed.
                try
                {
                    var an = pm.targetAnimator;
                    // The frozen speed comes from the previous stagger's target speed when one was
                    // running, otherwise from 0.
                    if (an != null) { dn.Anim = an; dn.AnimSpeed = DownedAnimSpeed(key, fs != null ? fs.TargetSpeed : 0f, an); dn.HasAnim = true; }
                }
                catch { }
                DownedMap[key] = dn;
                // Clearing any pending thaw keeps an earlier recovery from restoring this NPC
                // mid-fall.
                Thaws.Remove(key);
                if (_balanceLogs < 15) { _balanceLogs++; MelonLogger.Msg($"Downed: getup lock {(getupLocked ? "HELD" : "FAILED")} for {fallSec:F0}s"); }
            }
            // A running clutch is only lengthened to cover the fall. Otherwise a new clutch is
            // started, but only for a real body hit with reactions enabled.
            if (Clutches.TryGetValue(key, out var active)) { ExtendClutch(active, now + fallSec); }
            else if (Enabled.Value && info.Body != null)
            {
                // No clutch running yet: start one for this real hit, then
                // widen it to the full fall window.
                try
                {
                    StartClutch(info, true);
                    // The clutch may end sooner than the fall, so its end time is raised to match.
                    if (Clutches.TryGetValue(key, out var c2)) c2.Until = Mathf.Max(c2.Until, now + fallSec);
                }
                catch { }
            }
            return;
        }

        // Reached only when the meter did not tip and no leg gave way.
        StartStagger(info, key, burst);
    }

    // GUN CATEGORIES: per-category force multipliers matched by gun name;
    // unknown guns get 1.0.
    private static float GunMult(string gun)
    {
        // Null or empty names get the neutral 1.0 multiplier.
        if (string.IsNullOrEmpty(gun)) return 1f;
        // Lowercasing makes the matches case-insensitive. The checks run in order and the first
        // match wins, so a name matching two categories takes the earlier one.
        string g = gun.ToLowerInvariant();
        try
        {
            if (g.Contains("eder")) return GunMultEder.Value;                                                              // eder = calibration base
            if (g.Contains("mp5") || g.Contains("mp7") || g.Contains("uzi") || g.Contains("scorpion") || g.Contains("mac-")) return GunMultSMG.Value;
            if (g.Contains("m4") || g.Contains("mk18") || g.Contains("m16") || g.Contains("akm") || g.Contains("scar"))      return GunMultRifle.Value;
            if (g.Contains("590") || g.Contains("shotgun"))                                                                   return GunMultShotgun.Value;
            if (g.Contains("desert") || g.Contains("eagle"))                                                                  return GunMultHeavy.Value;
            if (g.Contains("1911") || g.Contains("pistol") || g.Contains("revolver") || g.Contains("glock"))                 return GunMultPistol.Value;
        }
        catch { }
        return 1f;
    }

    // The force that actually pushed the NPC (gun stagger includes the gun
    // multiplier).
    private static float VolMul(Stagger s)
    {
        // Precedence is environment, then sharp, then melee, then gun. Only the gun case is
        // multiplied by the stagger's stored GunMul, and any exception gives 1.0.
        try { return s.Env ? RagdollOnHit.RagdollApi.EnvForce : s.Sharp ? SharpForce.Value : s.Melee ? MeleeForce.Value : GunForce.Value * s.GunMul; } catch { return 1f; }
    }

    // Health fraction for balance; no data -> 1.0 (never panic-fall an unknown).
    private static float HpFraction(SubBehaviourHealth h)
    {
        // Any failure in the health lookup reads as full health.
        try { return RagdollOnHit.RagdollApi.HpFraction(h); } catch { return 1f; }
    }

    // Balance-chain impulse: damage as given, times a body-region bias,
    // times an optional random swing, times the attack-type force.
    private static float Impulse(NpcHitInfo info)
    {
        // A non-positive damage value is replaced with 0.9, so zero-damage hits still move the
        // meter.
        float dmg = info.Damage > 0f ? info.Damage : 0.9f;
        // Example: damage 10 on the hips gives 10 × 1.30 = 13 before the swing and force factors.
        // The same hit on an arm gives 5.
        float bias =
            info.Region == MuscleRegion.Hips ? 1.30f :
            info.Region == MuscleRegion.ArmL || info.Region == MuscleRegion.ArmR ? 0.50f :
            info.Region == MuscleRegion.LegL || info.Region == MuscleRegion.LegR ? 1.10f :
            info.Region == MuscleRegion.Torso ? 0.85f : 1f;
        float v = dmg * bias;
        // With variety on, the swing is drawn from 0.85 to 1.2, so it is more often a boost than a
        // cut.
        if (VarietyEnabled.Value) v *= UnityEngine.Random.Range(0.85f, 1.2f);
        // Environment impacts use the environment force first, then melee volume, else GunForce,
        // as in the shove and VolMul.
        v *= RagdollOnHit.RagdollApi.IsEnvImpact(info.AttackType) ? RagdollOnHit.RagdollApi.EnvForce : IsMelee(info.AttackType) ? MeleeVol(info.AttackType) : GunForce.Value;
        return v;
    }

    /// <summary>Environment hand touch: a falling NPC whose hand meets a
    /// non-floor surface above the hips grabs it and hangs for HangSeconds.</summary>
    private static void OnHandTouch(RagdollOnHit.EnvHandTouch t)
    {
        if (t == null || !t.HasPoint) return;
        var pm = t.Puppet;
        if (pm == null) return;
        // HangSeconds = 0 turns hanging off.
        float hangSec = 0f;
        try { hangSec = HangSeconds.Value; } catch { }
        if (hangSec <= 0f) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg("Hang reject: HangSeconds is 0 (off)"); } return; }
        // Any positive HangSeconds below 1 is raised to a 1-second hang.
        hangSec = Mathf.Max(1f, hangSec);
        float now = Time.time;
        int key = 0;
        try { key = pm.GetInstanceID(); } catch { return; }
        try
        {
            // Dead, dying, excluded and non-humanoid puppets are refused. A failure while checking
            // also refuses.
            if (!pm.isAlive || pm.isKilling) return;
            if (RagdollOnHit.RagdollApi.IsExcluded(pm)) return;
            var muscles = pm.muscles;
            if (muscles == null || muscles.Length != MuscleCount) return;
        }
        catch { return; }
        // A downed NPC still inside its window cannot grab. An existing hang entry, even an
        // expired one, also blocks a new grab.
        try { if (DownedMap.TryGetValue(key, out var dwn) && dwn != null && now < dwn.Until) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: downed"); } return; } if (Hangs.TryGetValue(key, out var prior) && prior != null) return; } catch { }

        Rigidbody[] bodies = null; Rigidbody hips = null, hand = null;
        try
        {
            bodies = BodiesOf(pm);
            if (bodies == null) return;
            hips = bodies[RootM];
            // The right wrist is used only when the touch names it, and every other index maps to
            // the left wrist.
            hand = bodies[t.MuscleIndex == WristR ? WristR : WristL];
        }
        catch { }
        // Without both hips and hand bodies, none of the height checks below can run.
        if (hips == null || hand == null) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: no bodies"); } return; }

        // The surface is rejected when the vertical part of its unit normal is above 0.5, meaning
        // the normal is within 60° of straight up or down. Example: a wall normal (1,0,0) passes,
        // and a 45° slope at about 0.71 is refused.
        try { var normal = t.Normal; var normalLength = normal.magnitude; if (normalLength > 0.001f && Mathf.Abs(normal.y / normalLength) > 0.5f) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: floor normal (ny={normal.y/normalLength:F2})"); } return; } } catch { }
        bool falling = false;
        Stagger fs = null;
        float hipsVy = 0f;
        try { hipsVy = hips.velocity.y; } catch { }
        try { Staggers.TryGetValue(key, out fs); } catch { }
        // An NPC already bracing in a stagger counts as falling at a slower drop, 0.5 instead of
        // 1.0 downward.
        try { falling = fs != null && fs.Bracing ? (hipsVy < -0.5f) : (hipsVy < -1.0f); } catch { }
        if (!falling) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: not falling (vy={hipsVy:F1})"); } return; }

        try
        {
            float hipsY = hips.position.y, handY = hand.position.y;
            // A missing ankle reads as 999, so the other ankle sets the ground. With both missing,
            // the hand check below always rejects.
            float groundY = Mathf.Min(bodies[AnkleL] != null ? bodies[AnkleL].position.y : 999f,
                                      bodies[AnkleR] != null ? bodies[AnkleR].position.y : 999f);
            // Example: hips at 1.0 need the hand at 1.35 or higher.
            if (handY < hipsY + 0.35f) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: geometry (hipsY={hipsY:F2} handY={handY:F2})"); } return; } // hand must be above the hips
            if (handY < groundY + 0.8f) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: hand near ground (handY={handY:F2} feetY={groundY:F2})"); } return; } // a hand near the feet is on the ground, not on a ledge
            if (hipsY < groundY + 0.4f) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: body on ground (hipsY={hipsY:F2} feetY={groundY:F2})"); } return; } // body on the ground
            // The support probes run last because they cost physics overlap queries.
            if (FeetSupported(bodies)) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: feet supported"); } return; }
            if (TorsoSupported(bodies)) { if (_hangRejectLogs < 6) { _hangRejectLogs++; MelonLogger.Msg($"Hang reject npc={key:X8}: torso grounded"); } return; }
        }
        catch { return; }

        // Re-arm: the same NPC can't grab again within 20s.
        try { if (GrabbedAt.Count > 64) GrabbedAt.Clear(); float lastGrab = -100f; if (GrabbedAt.TryGetValue(key, out lastGrab) && (now - lastGrab) < 20f) return; } catch { }
        // GRAB: any running stagger ends the instant the hand latches.
        try { if (fs != null) { GiveBackStun(fs); Staggers.Remove(key); } } catch { }
        // The hang table is capped at 64 and cleared wholesale, and any NPCs hanging at that
        // moment lose their entry.
        if (Hangs.Count > 64) Hangs.Clear(); // scene-churn backstop
        bool left = !(t.MuscleIndex == WristR);
        // Aim 6cm OUT along the face normal so the hand sits at the grip,
        // never inside the surface.
        Vector3 grip = t.Point;
        // If the offset cannot be computed, the raw contact point is used.
        try { grip = t.Point + t.Normal.normalized * 0.06f; } catch { }
        // Until marks the hang's end. OnHit compares against it to decide whether hits still hit a
        // hanging NPC.
        Hangs[key] = new Hang { Pm = pm, Bodies = bodies, Hand = hand, Left = left, Point = grip, Until = now + hangSec };
        try { GrabbedAt[key] = now; } catch { }
        // Hold locomotion, navigation and mapping for the hang window.
        try { RagdollOnHit.RagdollApi.HoldLoco(pm, hangSec + 0.5f); RagdollOnHit.RagdollApi.HoldNav(pm, hangSec + 0.5f); RagdollOnHit.RagdollApi.HoldLiteLoco(pm, hangSec + 0.5f); RagdollOnHit.RagdollApi.HoldMapping(pm, hangSec + 0.6f, StaggerMapping.Value); }
        catch { }
        // Only the first six successful grabs are logged.
        if (_hangLogs < 6) { _hangLogs++; MelonLogger.Msg($"Hang: {(left ? "left" : "right")} hand grabbed a ledge for {hangSec:F0}s npc={key:X8}"); }
    }

    // Supported = a solid surface (not a puppet, not the player rig) lies
    // within 15cm below either foot body.
    private static bool FeetSupported(Rigidbody[] bodies)
    {
        try
        {
            // The left and right ankle bodies stand in for the feet.
            foreach (int fi in new[] { AnkleL, AnkleR })
            {
                var fb = bodies != null && fi >= 0 && fi < bodies.Length ? bodies[fi] : null;
                if (fb == null) continue;
                Collider[] cs = null;
                // A 15cm sphere around the ankle collects every nearby collider, including ones
                // beside or above the foot.
                try { cs = Physics.OverlapSphere(fb.position, 0.15f); } catch { continue; }
                if (cs == null) continue;
                foreach (var c in cs)
                {
                    if (c == null) continue;
                    try { if (c.isTrigger) continue; } catch { }
                    // Triggers, any puppet's colliders (the NPC's own included) and the player rig
                    // never count as support.
                    try { if (c.GetComponentInParent<PuppetMaster>() != null) continue; } catch { }
                    try { if (IsPlayerRig(c.gameObject)) continue; } catch { }
                    // Only a surface below the foot's center counts as support.
                    Vector3 closest = fb.position;
                    try { closest = c.ClosestPoint(fb.position); } catch { continue; }
                    // The closest point must lie more than 5cm below the foot's center, so a wall
                    // touching the side of the foot does not count.
                    if (closest.y < fb.position.y - 0.05f) return true;
                }
            }
        }
        catch { }
        return false;
    }
    // Torso support: a solid surface within 25cm below the hips or chest.
    private static bool TorsoSupported(Rigidbody[] bodies)
    {
        try
        {
            // Hips and chest are probed with a wider 25cm sphere than the feet, under the same
            // filter and 5cm rule.
            foreach (int fi in new[] { RootM, ChestM })
            {
                var fb = bodies != null && fi >= 0 && fi < bodies.Length ? bodies[fi] : null;
                if (fb == null) continue;
                Collider[] cs = null;
                try { cs = Physics.OverlapSphere(fb.position, 0.25f); } catch { continue; }
                if (cs == null) continue;
                foreach (var c in cs)
                {
                    if (c == null) continue;
                    try { if (c.isTrigger) continue; } catch { }
                    try { if (c.GetComponentInParent<PuppetMaster>() != null) continue; } catch { }
                    try { if (IsPlayerRig(c.gameObject)) continue; } catch { }
                    Vector3 closest = fb.position;
                    try { closest = c.ClosestPoint(fb.position); } catch { continue; }
                    if (closest.y < fb.position.y - 0.05f) return true;
                }
            }
        }
        catch { }
        return false;
    }

    private static bool IsPlayerRig(GameObject go)
    {
        try
        {
            var t = go != null ? go.transform : null;
            // The object and up to seven ancestors are checked, eight transforms in total. A rig
            // nested deeper is not recognized.
            for (int i = 0; i < 8 && t != null; i++)
            {
                string nm = null;
                try { nm = t.name; } catch { }
                // The name match ignores case and matches anywhere in the name.
                if (!string.IsNullOrEmpty(nm) && nm.ToLowerInvariant().Contains("rigmanager")) return true;
                try { t = t.parent; } catch { break; }
            }
        }
        catch { }
        return false;
    }

    // Release: every arm, torso and leg muscle gets its weights back at once,
    // then the AI holds are released.
    private static void ReleaseHang(Hang hg)
    {
        try
        {
            // The weights are restored in arm, torso and leg order, and the AI holds come last,
            // once the body has its muscles back.
            if (hg != null && hg.Pm != null)
            {
                foreach (int i in ArmMusclesL)
                {
                    ReleaseMuscle(hg.Pm, i);
                    ReleaseMapWeight(hg.Pm, i);
                }
                foreach (int i in ArmMusclesR)
                {
                    ReleaseMuscle(hg.Pm, i);
                    ReleaseMapWeight(hg.Pm, i);
                }
                foreach (int i in TorsoMuscles)
                {
                    ReleaseMuscle(hg.Pm, i);
                    ReleaseMapWeight(hg.Pm, i);
                }
                foreach (int i in LegMusclesL)
                {
                    ReleaseMuscle(hg.Pm, i);
                    ReleaseMapWeight(hg.Pm, i);
                }
                foreach (int i in LegMusclesR)
                {
                    ReleaseMuscle(hg.Pm, i);
                    ReleaseMapWeight(hg.Pm, i);
                }
                // A failure releasing the AI is swallowed on its own, so the restored weights are
                // not undone.
                try { RagdollOnHit.RagdollApi.ReleaseAI(hg.Pm); } catch { }
            }
        }
        catch { }
    }
}
