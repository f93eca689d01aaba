using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using RagdollOnHit;
using UnityEngine;

namespace EuphoriaLite;

public partial class EuphoriaLiteMod : MelonMod
{
    // ===== staggering and hit reactions =====
    // A movie style dazed stagger. The upper body flops (whiplash, head snap, arm fling)
    // while the legs stay holding, and the NPC leans in the direction of the hit.
    private static void StartStagger(NpcHitInfo info, int id, bool pellet = false)
    {
        PuppetMaster pm = info.Puppet;
        Vector3 dir = info.Direction;
        if (FlipDirection.Value)
        {
            dir = -dir;
        }

        // Only the horizontal part of the hit direction is used; a hit from almost straight above
        // or below leaves under 0.1 of length and starts no stagger at all.
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.01f)
        {
            return;
        }

        dir.Normalize();

        // each hit gets a different flavor
        float kickMul = 1f, spin = 0f;
        if (VarietyEnabled.Value)
        {
            // Up to 10 degrees of random yaw either way, so repeated hits from one spot do not
            // push along the exact same line.
            dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-10f, 10f), 0f) * dir;
            kickMul = UnityEngine.Random.Range(0.8f, 1.3f);
            spin = LeverSpin(info, dir);
        }

        // already staggering: the new hit only adds a fresh kick
        if (Staggers.TryGetValue(id, out Stagger s))
        {
            // A repeat hit reuses the existing Stagger: the start time, start position, mass scale
            // and frozen animator are kept, and only the per hit fields are overwritten.
            s.Dir = dir; // the newest hit aims the fall
            s.Steps = 0;
            s.BalancedSince = -1f;
            s.KickMul = kickMul;
            s.Spin = spin;
            s.Region = info.Region;
            s.HitMuscle = info.MuscleIndex;
            // Only the shove factor is needed here; the other weights are read again inside Kick.
            KickProfile(s.HitMuscle, s.Region, out _, out _, out _, out float shoveMul);
            s.ShoveMul = shoveMul;
            if (pellet)
            {
                s.ShoveMul *= 0.5f; // pellet shove, gentler
            }

            s.Pellet = pellet;

            s.Melee = IsMelee(info.AttackType);
            s.Sharp = s.Melee && MeleeSharp(info.AttackType);
            s.Env = RagdollApi.IsEnvImpact(info.AttackType);
            s.GunMul = s.Melee ? 1f : GunMult(info.Gun);
            s.GunName = s.Env ? "env:" + (info.AttackType ?? "?") : (!s.Melee ? (info.Gun ?? "?") : "melee:" + (info.AttackType ?? "?"));
            s.Bracing = false;
            try
            {
                if (HeadLookSeconds.Value > 0f && info.Body != null)
                {
                    s.HasWound = true;
                    s.WoundPos = info.HasHitPoint ? info.HitPoint : info.Body.position;
                    s.HeadLookUntil = UnityEngine.Time.time + HeadLookSeconds.Value;
                }
            }
            catch { }

            // Min keeps an earlier scheduled step, so a follow up hit can bring the next step
            // forward but never push it back.
            s.NextStepAt = Mathf.Min(s.NextStepAt, UnityEngine.Time.time + 0.1f);
            {
                float w = WhiplashWindow();
                if (w > 0f)
                {
                    s.WhiplashUntil = UnityEngine.Time.time + w;
                }
            }

            // The snap and a pending whiplash are exclusive: the snap only runs when the whiplash
            // window is zero.
            if (SnapSeconds.Value > 0f && WhiplashWindow() <= 0f)
            {
                SnapUpperBody(pm, s.Health); // refresh the snapped look (skipped if a whiplash is pending)
            }

            Kick(s); // the new kick from this hit
            if (!s.Env)
            {
                FlingArms(pm, StaggerArmFling.Value); // short extra push for the follow up hit (skipped for environment impacts)
            }

            // Every hold lasts the stagger time plus 0.6 s, matching the holds taken when the
            // stagger starts, so a repeat hit restarts them for the same length.
            RagdollApi.HoldMapping(pm, StaggerSeconds.Value + 0.6f, StaggerMapping.Value);
            if (!WalkThrough.Value)
            {
                RagdollApi.HoldLimp(pm, s.Health, StaggerWeight.Value, StaggerSeconds.Value + 0.6f);
                RagdollApi.HoldLoco(pm, StaggerSeconds.Value + 0.6f);
                RagdollApi.HoldNav(pm, StaggerSeconds.Value + 0.6f);
                RagdollApi.HoldLiteLoco(pm, StaggerSeconds.Value + 0.6f);
            }

            return;
        }

        Rigidbody[] bodies = new Rigidbody[MuscleCount];
        for (int i = 0; i < MuscleCount; i++)
        {
            bodies[i] = BodyOf(pm, i);
        }

        // Muscle 0 is read as the hips and 3 and 6 as the feet; without all three the stagger
        // cannot measure height or lean, so the hit is ignored.
        Rigidbody hips = bodies[RootM], footL = bodies[AnkleL], footR = bodies[AnkleR];
        if (hips == null || footL == null || footR == null)
        {
            return;
        }

        // already almost on the ground: skip the stagger and knock the NPC down instead
        float lowest = Mathf.Min(footL.position.y, footR.position.y);
        // Hips less than 0.45 above the lower foot count as already down. The NPC is knocked down
        // for FallSeconds instead of staggering, and no Stagger entry is made.
        if (hips.position.y - lowest < 0.45f)
        {
            RagdollApi.KnockDown(pm, info.Health, FallSeconds.Value);
            RagdollApi.HoldLoco(pm, FallSeconds.Value);
            RagdollApi.HoldNav(pm, FallSeconds.Value);
            RagdollApi.HoldLiteLoco(pm, FallSeconds.Value);
            try { RagdollApi.SetGetupDisabled(pm, true); } catch { /* not available, nothing needed */ }
            try
            {
                float now = UnityEngine.Time.time;
                // The instance ID is also the key of the Clutches table, so an existing clutch is
                // found even when the puppet object itself is not compared.
                int puppetId = pm.GetInstanceID(); // ID, not the object: no engine null lookups
                if (Clutches.TryGetValue(puppetId, out Clutch c0))
                {
                    ExtendClutch(c0, now + FallSeconds.Value);
                }
                else if (Enabled.Value && info.Body != null)
                {
                    // StartClutch is asked to create the entry; the lookup after it only lengthens
                    // the clutch when one was actually made, to last at least as long as the fall.
                    StartClutch(info, true);
                    if (Clutches.TryGetValue(puppetId, out Clutch c1))
                    {
                        c1.Until = Mathf.Max(c1.Until, now + FallSeconds.Value);
                    }
                }
            }
            catch
            {
                /* clutch not available, nothing lost */
            }

            return;
        }

        s = new Stagger
        {
            Pm = pm,
            Health = info.Health,
            Bodies = bodies,
            Hips = hips,
            FootL = footL,
            FootR = footR,
            Dir = dir,
            StartedAt = UnityEngine.Time.time,
            BornAt = UnityEngine.Time.time,
            HipsY0 = hips.position.y,
            StartPos = hips.position,
            V0 = Vector3.Dot(hips.velocity, dir),
            KickMul = kickMul,
            Spin = spin,
            Region = info.Region,
            HitMuscle = info.MuscleIndex
        };
        KickProfile(s.HitMuscle, s.Region, out _, out _, out _, out float shove);
        s.ShoveMul = shove;

        s.Melee = IsMelee(info.AttackType);
        s.Sharp = s.Melee && MeleeSharp(info.AttackType);
        s.Env = RagdollApi.IsEnvImpact(info.AttackType);
        // only guns are weighted by the gun table, melee stays at 1
        s.GunMul = s.Melee ? 1f : GunMult(info.Gun);
        s.GunName = s.Env ? "env:" + (info.AttackType ?? "?") : (!s.Melee ? (info.Gun ?? "?") : "melee:" + (info.AttackType ?? "?"));
        if (pellet)
        {
            // Pellet hits shove at half strength, so a spread of pellets adds up to less than the
            // same number of full hits.
            s.ShoveMul *= 0.5f;
        }

        s.Pellet = pellet;

        // the head watches the wound for a couple of seconds
        try
        {
            if (HeadLookSeconds.Value > 0f && info.Body != null)
            {
                s.HasWound = true;
                s.WoundPos = info.HasHitPoint ? info.HitPoint : info.Body.position;
                s.HeadLookUntil = UnityEngine.Time.time + HeadLookSeconds.Value;
            }
        }
        catch { }

        // mass scaling, measured once: the total mass of every body at the moment of the hit.
        // clamped between 0.6 and 1.5, anchored at the reference weight (80)
        try
        {
            float mass = 0f;
            foreach (Rigidbody body in s.Bodies)
            {
                if (body != null)
                {
                    mass += body.mass;
                }
            }

            // With under 1 of total mass the scale stays at its default. Example: 80 / 100 gives
            // 0.8, so a 100 mass NPC is kicked at 80%; 80 / 40 gives 2 and is capped at 1.5.
            if (mass > 1f)
            {
                s.MassScale = Mathf.Clamp(80f / mass, 0.6f, 1.5f);
            }
        }
        catch { }

        if (!WalkThrough.Value)
        {
            RagdollApi.HoldLoco(pm, StaggerSeconds.Value + 0.6f);
            RagdollApi.HoldNav(pm, StaggerSeconds.Value + 0.6f);
            RagdollApi.HoldLiteLoco(pm, StaggerSeconds.Value + 0.6f);
            RagdollApi.HoldLimp(pm, info.Health, StaggerWeight.Value, StaggerSeconds.Value + 0.6f);
        }

        // pose freeze: the target animator is stopped for the stagger
        try
        {
            // Through-walking NPCs keep their animation; otherwise the speed is stored first so it
            // can be given back when the stagger ends.
            Animator anim = pm.targetAnimator;
            if (anim != null && !WalkThrough.Value)
            {
                s.TargetAnim = anim;
                s.TargetSpeed = CaptureAnimSpeed(anim);
                anim.speed = 0f;
            }
        }
        catch
        {
            /* animator not available, nothing lost */
        }

        if (info.Health != null)
        {
            // The arm stun values are saved before SnapUpperBody sets them to 0 further down, so
            // they can be put back later.
            s.OrigArmL = RagdollApi.GetLimbStun(info.Health, MuscleRegion.ArmL);
            s.OrigArmR = RagdollApi.GetLimbStun(info.Health, MuscleRegion.ArmR);
        }

        // The entry is stored before the thaw handover and the kick, so later code in this method
        // and the next hit both find it.
        Staggers[id] = s;
        // a pending thaw hands its target speed over to the stagger
        if (Thaws.TryGetValue(id, out AnimThaw thaw))
        {
            // A pending thaw means the animator is still slowed from an earlier reaction, so its
            // target speed replaces the captured one. A target of 0.01 or less is read as 1, so
            // the animator cannot be left frozen.
            s.TargetSpeed = thaw.To > 0.01f ? thaw.To : 1f;
            Thaws.Remove(id);
        }

        s.NextStepAt = UnityEngine.Time.time + 0.12f;

        RagdollApi.HoldMapping(pm, StaggerSeconds.Value + 0.6f, StaggerMapping.Value);
        RagdollApi.Diag(pm);

        // first whiplash: the upper body is limp during this window. the head snap is
        // skipped then so it does not fight the wobble
        {
            float w = WhiplashWindow();
            // Stored even when the window is zero; WhiplashUntil then equals now and no whiplash
            // is pending.
            s.WhiplashUntil = UnityEngine.Time.time + w;
            if (SnapSeconds.Value > 0f && w <= 0f)
            {
                SnapUpperBody(pm, info.Health);
            }
        }

        Kick(s);
        if (!s.Env)
        {
            FlingArms(pm, StaggerArmFling.Value); // start of the stagger only (skipped for environment impacts)
        }

        // Only the first 8 staggers are logged, to keep the log short.
        if (_staggerLogs < 8)
        {
            _staggerLogs++;
            // which way the NPC is pushed, compared with "away from you"
            // (camera to NPC). about +1 means falling the right way
            float away = float.NaN;
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 toNpc = hips.position - cam.transform.position;
                toNpc.y = 0f;
                if (toNpc.sqrMagnitude > 0.01f)
                {
                    // Dot of two unit vectors: +1 means the push runs straight away from the
                    // camera, -1 means towards it.
                    away = Vector3.Dot(toNpc.normalized, dir);
                }
            }

            MelonLogger.Msg($"Stagger started: upper body limp, legs strong. direction vs 'away from you' = {away:F2} (want about +1)");
        }
    }

    /// <summary>
    /// Turn of the body at the impact (-2..2), from how far and to which side of the hips the
    /// hit point lies relative to the direction of travel. A hit almost at the centre gives no
    /// turn; without a usable hit point a small random turn is used half of the time.
    /// </summary>
    private static float LeverSpin(NpcHitInfo info, Vector3 dir)
    {
        try
        {
            if (info.Body != null && info.Puppet != null)
            {
                Vector3 hips = info.Puppet.transform.position;
                hips.y = 0f;
                Vector3 hp = info.HasHitPoint ? info.HitPoint : info.Body.position;
                hp.y = 0f;
                Vector3 lever = hp - hips;
                float mag = lever.magnitude;
                // Hits within 0.03 of the hips axis give no turn. The side is taken against the
                // left of the push direction, so a hit left of centre turns one way and a hit
                // right of centre the other.
                if (mag > 0.03f)
                {
                    Vector3 left = Vector3.Cross(Vector3.up, dir);
                    if (left.sqrMagnitude > 0.0001f)
                    {
                        float side = Vector3.Dot(lever / (mag + 0.001f), left.normalized);
                        // Lever length scales the turn: 0.15 off centre gives 1.6, and from 0.225
                        // up the cap of 1.5 x 1.6 = 2.4 applies before the final limit to -2..2.
                        float strength = Mathf.Clamp(mag / 0.15f, 0f, 1.5f) * 1.6f;
                        return Mathf.Clamp(-side * strength * UnityEngine.Random.Range(0.85f, 1.15f), -2f, 2f);
                    }
                }
                else
                {
                    return 0f; // hit at the centre: no turn
                }
            }
        }
        catch { /* body missing, fall back to random */ }

        // Reached when the hit point is off centre but no side can be found, or when a body lookup
        // throws.
        return UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(-0.8f, 0.8f) : 0f;
    }

    /// <summary>
    /// Whiplash window, read at the hit: a pending whiplash and the head snap are exclusive
    /// branches. Missing preferences mean 0 (snapped head).
    /// </summary>
    private static float WhiplashWindow()
    {
        try
        {
            // Negative settings are read as 0, so callers can test the result with > 0 and <= 0
            // alone.
            return Mathf.Max(0f, WhiplashSeconds.Value);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Weighting of the kick per hit location: a chest hit jerks the chest, a head hit whips
    /// the head; unmapped indices fall back to the region, and everything else keeps all
    /// multipliers at 1.0.
    /// </summary>
    private static void KickProfile(int hitMuscle, MuscleRegion region,
        out float hipsM, out float chestM, out float headM, out float shoveM)
    {
        switch (hitMuscle)
        {
            // hands (10/13): a weak kick, the whole body does not snap around
            case 10:
            case 13:
                hipsM = 0.2f; chestM = 0.5f; headM = 0.2f; shoveM = 0.2f;
                return;

            // Indices 0 and 7 push mostly the hips and give a strong shove.
            case RootM:
            case SpineM:
                hipsM = 1.3f; chestM = 0.6f; headM = 0.35f; shoveM = 0.8f;
                return;

            // chest (8): the chest snaps back
            case ChestM:
                hipsM = 0.3f; chestM = 1.25f; headM = 0.9f; shoveM = 0.3f;
                return;

            // head (9) and jaw (16): head whips back
            case HeadM:
            case JawM:
                hipsM = 0.35f; chestM = 0.7f; headM = 1.5f; shoveM = 0.35f;
                return;

            // Indices 1 to 6 are weighted as leg hits: a moderate hip push and shove.
            case 1: case 2: case 3: case 4: case 5: case 6:
                hipsM = 0.6f; chestM = 0.4f; headM = 0.3f; shoveM = 0.6f;
                return;
        }

        // no mapped index: region fallback
        if (region == MuscleRegion.ArmL || region == MuscleRegion.ArmR)
        {
            hipsM = 0.25f; chestM = 0.4f; headM = 0.25f; shoveM = 0.25f;
            return;
        }

        // Anything not matched above keeps all four weights at 1.
        hipsM = 1f; chestM = 1f; headM = 1f; shoveM = 1f;
    }

    /// <summary>
    /// Three part kick: hips (0), chest (8) and head (9). A torque burst on the hips adds the
    /// turn, and the hit limb gets its own push.
    /// </summary>
    private static void Kick(Stagger s)
    {
        float kick = s.KickMul * s.MassScale * VolMul(s); // hit variety + heavier NPCs are moved less
        // a strong spin takes some of the straight kick away
        float circling = Mathf.Clamp01(Mathf.Abs(s.Spin) / 2f);
        // Example: spin 2 or more gives circling 1 and leaves 65% of the straight kick; spin 1
        // leaves 82.5%.
        kick *= 1f - (circling * 0.35f);
        KickProfile(s.HitMuscle, s.Region, out float hipsM, out float chestM, out float headM, out _);
        float hips = HipsKick.Value * hipsM, chest = ChestKick.Value * chestM, head = HeadKick.Value * headM;

        // pivot blend: pulls the three anchors towards one shared force, so the parts are
        // pushed less far apart from each other
        float pivot = 0f;
        try
        {
            pivot = Mathf.Clamp01(PivotBlend.Value);
        }
        catch { /* not available, nothing changed */ }

        if (pivot > 0f)
        {
            // Example with pivot 0.5 and hips 3, chest 1, head 2: the shared value is 2, giving
            // hips 2.5, chest 1.5, head 2. At pivot 1 all three get 2.
            float shared = (hips + chest + head) / 3f;
            hips += (shared - hips) * pivot;
            chest += (shared - chest) * pivot;
            head += (shared - head) * pivot;
        }

        if (s.Bodies[RootM] != null)
        {
            s.Bodies[RootM].AddForce(s.Dir * hips * kick, ForceMode.Impulse);
        }

        if (s.Bodies[ChestM] != null)
        {
            s.Bodies[ChestM].AddForce(s.Dir * chest * kick, ForceMode.Impulse);
        }

        if (s.Bodies[HeadM] != null)
        {
            s.Bodies[HeadM].AddForce(s.Dir * head * kick, ForceMode.Impulse);
        }

        // shotgun pellets: extra upward lift in the chest
        if (s.Pellet && s.Bodies[ChestM] != null)
        {
            // Lift is added in the same impulse step as the kick and scales with the same kick
            // factor.
            s.Bodies[ChestM].AddForce(Vector3.up * 1.2f * kick, ForceMode.Impulse);
        }

        // a hit hand also flicks towards the shot
        if (LimbKick.Value > 0f)
        {
            if (s.HitMuscle == 10 || s.HitMuscle == 13)
            {
                Rigidbody hb = s.Bodies[s.HitMuscle];
                if (hb != null)
                {
                    hb.AddForce((s.Dir * 1.4f + Vector3.down * 0.2f).normalized * LimbKick.Value * 1.4f * kick,
                        ForceMode.Impulse);
                }
            }
        }

        // spin torque: at most one burst on the hips per 120ms window
        float spinFactor = s.Region == MuscleRegion.Torso || s.Region == MuscleRegion.Head ? 0.5f : 1f; // upper hits: gentler
        if (s.Bodies[RootM] != null && Mathf.Abs(s.Spin) > 0.05f)
        {
            float now = UnityEngine.Time.time;
            // Several kicks inside 120 ms, such as a pellet spread, add at most one torque burst.
            if (now >= s.SpinUntil)
            {
                s.Bodies[RootM].AddTorque(Vector3.up * s.Spin * spinFactor, ForceMode.Impulse);
                s.SpinUntil = now + 0.12f; // 120ms between bursts
            }
        }

        // leg or arm hits: the hit limb gets its own push (feet sideways and down,
        // wrists with the shot and up)
        if (LimbKick.Value > 0f)
        {
            Vector3 left = Vector3.Cross(Vector3.up, s.Dir);
            if (left.sqrMagnitude > 0.0001f)
            {
                left.Normalize();
            }
            else
            {
                // Fallback only when the push direction is vertical, which StartStagger does not
                // let through.
                left = Vector3.right;
            }

            switch (s.Region)
            {
                case MuscleRegion.LegL:
                    if (s.Bodies[AnkleL] != null)
                    {
                        s.Bodies[AnkleL].AddForce((-left + Vector3.down * 0.7f).normalized * LimbKick.Value * kick,
                            ForceMode.Impulse);
                    }

                    break;
                case MuscleRegion.LegR:
                    if (s.Bodies[AnkleR] != null)
                    {
                        s.Bodies[AnkleR].AddForce((left + Vector3.down * 0.7f).normalized * LimbKick.Value * kick,
                            ForceMode.Impulse);
                    }

                    break;
                case MuscleRegion.ArmL:
                    if (s.Bodies[WristL] != null)
                    {
                        s.Bodies[WristL]
                            .AddForce((s.Dir * 1.2f + Vector3.up * 0.6f).normalized * LimbKick.Value * kick,
                                ForceMode.Impulse);
                    }

                    break;
                case MuscleRegion.ArmR:
                    if (s.Bodies[WristR] != null)
                    {
                        s.Bodies[WristR]
                            .AddForce((s.Dir * 1.2f + Vector3.up * 0.6f).normalized * LimbKick.Value * kick,
                                ForceMode.Impulse);
                    }

                    break;
            }
        }

        // angular damping after the kick: hips and chest keep 55%, head 70%, arms untouched
        try
        {
            Rigidbody hipsBody = s.Bodies[RootM];
            if (hipsBody != null)
            {
                // Cuts the spin left after the torque burst, so the turn settles instead of
                // building up over repeated hits.
                hipsBody.angularVelocity *= 0.55f;
            }

            Rigidbody chestBody = s.Bodies[ChestM];
            if (chestBody != null)
            {
                chestBody.angularVelocity *= 0.55f;
            }

            Rigidbody headBody = s.Bodies[HeadM];
            if (headBody != null)
            {
                headBody.angularVelocity *= 0.7f;
            }
        }
        catch { }

        // diag: how the kick was weighted (first hits, then silence)
        if (_styleLogs < 12)
        {
            _styleLogs++;
            MelonLogger.Msg($"Stagger style: kick x{kick:F2}, spin {s.Spin:F2}, gun {s.GunName} x{s.GunMul:F2}, adv={AdvanceForce.Value:F1}");
        }

        // delayed un-snap and counter: each kick also schedules a delayed force against the
        // kick direction, stored per puppet
        try
        {
            if (UnSnapRatio.Value > 0f || CounterRatio.Value > 0f)
            {
                int puppetId = 0;
                try { puppetId = s.Pm != null ? s.Pm.GetInstanceID() : 0; } catch { /* unknown, the ID stays 0 */ }

                if (puppetId != 0)
                {
                    // per part weighting of the scheduled force, relative to the configured kicks
                    float hipsWeight = HipsKick.Value > 0.01f ? hips / HipsKick.Value : hipsM;
                    float chestWeight = ChestKick.Value > 0.01f ? chest / ChestKick.Value : chestM;
                    float headWeight = HeadKick.Value > 0.01f ? head / HeadKick.Value : headM;

                    if (UnSnapRatio.Value > 0f)
                    {
                        // Both tables are keyed per puppet, so a newer kick replaces the pending
                        // entry for the same NPC. Over 64 entries the whole table is dropped,
                        // which also drops pending forces of other NPCs.
                        if (UnSnaps.Count > 64)
                        {
                            UnSnaps.Clear(); // guard
                        }

                        UnSnaps[puppetId] = new UnSnap {
                            Dir = -s.Dir, // the snap returns against the kick
                            Due = UnityEngine.Time.time + Mathf.Max(0f, UnSnapInterval.Value),
                            ChestM = chestWeight, HeadM = headWeight, HipsM = hipsWeight,
                            Kick = kick
                        };
                    }

                    // counter force: a delayed push on the hips only
                    if (CounterRatio.Value > 0f)
                    {
                        if (Counters.Count > 64)
                        {
                            Counters.Clear(); // guard
                        }

                        Counters[puppetId] = new UnSnap {
                            Dir = -s.Dir,
                            Due = UnityEngine.Time.time + Mathf.Max(0f, CounterDelay.Value),
                            ChestM = 0f, HeadM = 0f,
                            HipsM = hipsWeight,
                            Kick = kick
                        };
                    }
                }
            }
        }
        catch { /* schedule failed, nothing lost */ }
    }

    /// <summary>
    /// Snapped upper body: the arms lose their stun hold and the upper muscles are weakened.
    /// </summary>
    private static void SnapUpperBody(PuppetMaster pm, SubBehaviourHealth health)
    {
        if (health != null)
        {
            RagdollApi.SetLimbStun(health, MuscleRegion.ArmL, 0f);
            RagdollApi.SetLimbStun(health, MuscleRegion.ArmR, 0f);
        }

        // Index 7 is weakened together with the chest, head and jaw, so the whole upper body goes
        // loose at once.
        ScaleMuscle(pm, SpineM, 0.25f, 1f, 25f);
        ScaleMuscle(pm, ChestM, 0.25f, 1f, 25f);
        ScaleMuscle(pm, HeadM, 0.25f, 1f, 25f);
        ScaleMuscle(pm, JawM, 0.25f, 1f, 25f);
    }

    /// <summary>
    /// Pushes both wrists outwards from the hips and upwards.
    /// </summary>
    private static void FlingArms(PuppetMaster pm, float force)
    {
        if (force <= 0f)
        {
            return;
        }

        Rigidbody hips = BodyOf(pm, RootM);
        Rigidbody wristL = BodyOf(pm, WristL);
        Rigidbody wristR = BodyOf(pm, WristR);
        if (hips == null)
        {
            return;
        }

        Vector3 right = pm.transform.right;
        if (right.sqrMagnitude < 0.01f)
        {
            right = Vector3.right;
        }

        if (wristL != null)
        {
            Vector3 outL = wristL.position - hips.position;
            outL.y = 0f;
            // When a wrist lies almost over the hips there is no usable outward direction, so the
            // side of the puppet is used instead.
            if (outL.sqrMagnitude < 0.01f)
            {
                outL = -right;
            }

            // Outward and up are equal parts; the sum is normalized again so the force setting is
            // the full impulse.
            wristL.AddForce((outL.normalized + Vector3.up).normalized * force, ForceMode.Impulse);
        }

        if (wristR != null)
        {
            Vector3 outR = wristR.position - hips.position;
            outR.y = 0f;
            if (outR.sqrMagnitude < 0.01f)
            {
                outR = right;
            }

            wristR.AddForce((outR.normalized + Vector3.up).normalized * force, ForceMode.Impulse);
        }
    }
}
