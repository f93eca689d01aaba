/*
 * Runs one physics tick of a stagger on a puppet ragdoll and reports whether the stagger is
 * finished. It first eases the target animator's speed, shoves the hips and sets arm stun, muscle
 * strength and mapping weights. It then measures balance as the distance from the centre of mass's
 * capture point to the segment between the feet. That distance decides whether the puppet falls,
 * swings or plants a foot, recovers or times out. The fall path knocks the puppet down, records an
 * entry in DownedMap and extends or starts an entry in Clutches. The Stagger object carries its
 * state from tick to tick, and a true return means it is done.
 */
using MelonLoader;
using RagdollOnHit;
using UnityEngine;

namespace EuphoriaLite
{
    public partial class EuphoriaLiteMod
    {
        // One physics tick of a stagger; returns true when the stagger is over
        // (recovered, fell, timed out or the puppet is gone).
        private static bool UpdateStagger(Stagger s, float now)
        {
            // A destroyed or dead puppet, or a missing hip or foot body, ends the stagger at once;
            // the stun is still handed back so the limbs are not left stunned.
            if (s.Pm == null || !s.Pm.isAlive || s.Hips == null || s.FootL == null || s.FootR == null)
            {
                GiveBackStun(s);
                return true;
            }

            // For the first AnimFreezeSeconds the wanted speed is 0, which freezes the animator;
            // after that it heads back to TargetSpeed. Heading toward zero uses a 0.12 s ramp and
            // heading back up uses 0.4 s. With fixedDeltaTime 0.02, speed falls by about 0.167 per
            // tick (about 6 ticks from 1 to 0) and rises by 0.05 per tick (20 ticks). Any
            // exception while setting the speed is swallowed.
            if (s.TargetAnim != null)
            {
                try
                {
                    float wantedSpeed = now - s.StartedAt < AnimFreezeSeconds.Value ? 0f : s.TargetSpeed;
                    float speedStep = Time.fixedDeltaTime / (wantedSpeed <= 0.01f ? 0.12f : 0.4f);
                    s.TargetAnim.speed = Mathf.MoveTowards(s.TargetAnim.speed, wantedSpeed, speedStep);
                }
                catch { }
            }

            // elapsed counts from StartedAt, which the aftershock branch resets, so the shove
            // window and the assist ramp start again after an aftershock. Acceleration mode makes
            // the shove independent of the hips' mass.
            float elapsed = now - s.StartedAt;
            if (ShoveForce.Value > 0f && elapsed < ShoveSeconds.Value && s.Hips != null)
                s.Hips.AddForce(s.Dir * ShoveForce.Value * s.ShoveMul * VolMul(s), ForceMode.Acceleration);

            // Bracing latches on: nothing in this method clears it. The test reads LastDSeg and
            // LastDrop, which hold the previous tick's values because this tick's are computed
            // further down. With FallDistance 1.0, bracing starts once the previous offBalance
            // passed 0.35 m, or at once when the hips fall faster than 2 m/s.
            if (!s.Bracing)
            {
                if (s.LastDSeg > FallDistance.Value * 0.35f || s.LastDrop > FallDrop.Value * 0.35f || (s.Hips != null && s.Hips.velocity.y < -2f))
                    s.Bracing = true;
            }

            // Counts as clutching only while a Clutches entry keyed by this puppet's instance ID
            // has an Until later than now. An ID of 0 is treated as having no entry.
            bool clutching = false;
            try
            {
                int id = s.Pm != null ? s.Pm.GetInstanceID() : 0;
                if (id != 0 && Clutches.TryGetValue(id, out Clutch clutch) && now < clutch.Until)
                    clutching = true;
            }
            catch { }

            // A WhiplashUntil of 0 means no whiplash. On the first tick after it expires, the
            // field is zeroed and every arm muscle is released, so the release runs only once per
            // whiplash.
            bool whiplash = s.WhiplashUntil > 0f && now < s.WhiplashUntil;
            if (!whiplash && s.WhiplashUntil > 0f)
            {
                s.WhiplashUntil = 0f;
                foreach (int m in ArmMusclesL) ReleaseMuscle(s.Pm, m);
                foreach (int m in ArmMusclesR) ReleaseMuscle(s.Pm, m);
            }

            // Arm stun is set here only while not bracing, because the bracing block near the end
            // sets its own levels. Priority order: whiplash gives 1, clutching gives
            // UpperBodyStun, anything else gives 0.45.
            if (s.Health != null && !s.Bracing)
            {
                float armStun = whiplash ? 1f : clutching ? UpperBodyStun.Value : 0.45f;
                RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmL, armStun);
                RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmR, armStun);
            }

            // Rates are per-second reciprocals of the configured durations, floored at 0.05 s so a
            // zero or negative setting gives a rate of 20 instead of dividing by zero. Example:
            // MuscleLoosenSeconds 0.25 gives a rate of 4. Unless the puppet is clutching, torso
            // and head strength are floored at 0.4.
            float loosenRate = 1f / Mathf.Max(0.05f, MuscleLoosenSeconds.Value);
            float recoverRate = 1f / Mathf.Max(0.05f, MuscleRecoverSeconds.Value);
            float torsoStrength = clutching ? TorsoStrength.Value : Mathf.Max(TorsoStrength.Value, 0.4f);
            float headStrength = clutching ? HeadStrength.Value : Mathf.Max(HeadStrength.Value, 0.4f);
            float upperRecover = recoverRate;
            // Whiplash replaces torso and head strength with WhiplashStiffness and sets the
            // upper-body recover rate to 12. The negated comparison also catches NaN, falling back
            // to 1.3 just as for values of 0.01 or below.
            if (whiplash)
            {
                float stiffness = 1.3f;
                try { stiffness = WhiplashStiffness.Value; } catch { }
                if (!(stiffness > 0.01f)) stiffness = 1.3f;
                torsoStrength = stiffness;
                headStrength = stiffness;
                upperRecover = 12f;
            }
            ScaleMuscle(s.Pm, SpineM, torsoStrength, upperRecover, loosenRate);
            ScaleMuscle(s.Pm, ChestM, torsoStrength, upperRecover, loosenRate);
            ScaleMuscle(s.Pm, HeadM, headStrength, upperRecover, loosenRate);
            ScaleMuscle(s.Pm, JawM, headStrength, upperRecover, loosenRate);
            // During whiplash, both arms get the same stiffness, with both rates at 12 so they
            // reach it quickly.
            if (whiplash)
            {
                float stiffness = 1.3f;
                try { stiffness = WhiplashStiffness.Value; } catch { }
                if (!(stiffness > 0.01f)) stiffness = 1.3f;
                foreach (int m in ArmMusclesL) ScaleMuscle(s.Pm, m, stiffness, 12f, 12f);
                foreach (int m in ArmMusclesR) ScaleMuscle(s.Pm, m, stiffness, 12f, 12f);
            }

            // Torso and both arms share the one UpperMapWeight target.
            foreach (int m in TorsoMuscles) ScaleMapWeight(s.Pm, m, UpperMapWeight.Value, recoverRate, loosenRate);
            foreach (int m in ArmMusclesL) ScaleMapWeight(s.Pm, m, UpperMapWeight.Value, recoverRate, loosenRate);
            foreach (int m in ArmMusclesR) ScaleMapWeight(s.Pm, m, UpperMapWeight.Value, recoverRate, loosenRate);

            // Legs tire a little with every step taken.
            float fatigue = Mathf.Max(0.6f, 1f - Mathf.Max(0, s.Steps) * 0.04f);
            // Example of fatigue: 5 steps give 1 − 0.2 = 0.8, and from 10 steps on it stays at
            // 0.6. The leg on the hit side uses LegHitStrength and the other uses LegStrength,
            // both multiplied by fatigue.
            float leftLegStrength = (s.Region == MuscleRegion.LegL ? LegHitStrength.Value : LegStrength.Value) * fatigue;
            float rightLegStrength = (s.Region == MuscleRegion.LegR ? LegHitStrength.Value : LegStrength.Value) * fatigue;
            // With WalkThrough off, both legs get strength and mapping weight. With it on, only
            // the hit leg's strength is scaled, and leg mapping weights are left untouched.
            if (!WalkThrough.Value)
            {
                foreach (int m in LegMusclesL) ScaleMuscle(s.Pm, m, leftLegStrength, recoverRate, loosenRate);
                foreach (int m in LegMusclesR) ScaleMuscle(s.Pm, m, rightLegStrength, recoverRate, loosenRate);
                foreach (int m in LegMusclesL) ScaleMapWeight(s.Pm, m, LegMapping.Value, recoverRate, loosenRate);
                foreach (int m in LegMusclesR) ScaleMapWeight(s.Pm, m, LegMapping.Value, recoverRate, loosenRate);
            }
            else
            {
                if (s.Region == MuscleRegion.LegL)
                    foreach (int m in LegMusclesL) ScaleMuscle(s.Pm, m, leftLegStrength, recoverRate, loosenRate);
                if (s.Region == MuscleRegion.LegR)
                    foreach (int m in LegMusclesR) ScaleMuscle(s.Pm, m, rightLegStrength, recoverRate, loosenRate);
            }

            // The peak forward speed gain over the hit-time speed V0 is only sampled in the first
            // half second.
            float forwardGain = Vector3.Dot(s.Hips.velocity, s.Dir) - s.V0;
            // PeakDv keeps the largest gain seen. A later, larger gain after 0.5 s is ignored.
            if (elapsed < 0.5f && forwardGain > s.PeakDv)
                s.PeakDv = forwardGain;

            // Capture point of the centre of mass against the segment between the feet.
            ComputeCom(s, out Vector3 com, out Vector3 comVelocity);
            Vector3 footLPos = s.FootL.position;
            Vector3 footRPos = s.FootR.position;
            float groundY = Mathf.Min(footLPos.y, footRPos.y);
            // Height is floored at 0.35 m, so omega never exceeds about 5.29. The capture point is
            // the centre of mass moved horizontally by velocity divided by omega. Example: a
            // centre of mass 1.0 m above the lower foot gives omega ≈ 3.13, so 1 m/s of horizontal
            // speed puts the capture point about 0.32 m ahead.
            float comHeight = Mathf.Max(0.35f, com.y - groundY);
            float omega = Mathf.Sqrt(9.81f / comHeight);
            Vector2 capture = new Vector2(com.x + comVelocity.x / omega, com.z + comVelocity.z / omega);
            Vector2 footL2 = new Vector2(footLPos.x, footLPos.z);
            Vector2 footR2 = new Vector2(footRPos.x, footRPos.z);
            // offBalance is 0 when the capture point lies over the x-z line between the feet, and
            // grows with the distance from that line. hipsDrop is positive when the hips sit below
            // their HipsY0 height.
            float offBalance = DistPointSegment(capture, footL2, footR2);
            float hipsDrop = s.HipsY0 - s.Hips.position.y;
            // Stored for the next tick's bracing test.
            s.LastDSeg = offBalance;
            s.LastDrop = hipsDrop;

            // Damps only the horizontal hip velocity: 8 per second when balanced within
            // BalanceMargin, 3 otherwise, reduced by AdvanceForce and floored at 1.5 under
            // WalkThrough. Example: damping 8 at dt 0.02 scales horizontal speed by 0.84 each
            // tick. Vertical speed is put back unchanged.
            try
            {
                if (s.Hips != null)
                {
                    Vector3 hipsVel = s.Hips.velocity;
                    float vertical = hipsVel.y;
                    hipsVel.y = 0f;
                    float damping = offBalance <= BalanceMargin.Value ? 8f : 3f;
                    damping = Mathf.Max(0f, damping - AdvanceForce.Value);
                    if (WalkThrough.Value)
                        damping = Mathf.Max(damping, 1.5f);
                    hipsVel *= Mathf.Max(0f, 1f - damping * Time.fixedDeltaTime);
                    hipsVel.y = vertical;
                    s.Hips.velocity = hipsVel;
                }
            }
            catch { }

            // Running out of steps counts only between swings, once the step budget is spent and
            // the puppet is still off balance.
            bool outOfSteps = !s.Swinging && s.Steps >= MaxSteps.Value && offBalance > BalanceMargin.Value;
            // Reprieve: when drop and offBalance are both under half their fall thresholds, Steps
            // drops back to MaxSteps − 2, granting two more steps. This repeats only while Steps
            // is below MaxSteps + 4. Example: MaxSteps 6 and Steps 6 resets to 4.
            if (outOfSteps && hipsDrop < FallDrop.Value * 0.5f && offBalance < FallDistance.Value * 0.5f && s.Steps < MaxSteps.Value + 4)
            {
                s.Steps = MaxSteps.Value - 2;
                outOfSteps = false;
            }

            if (hipsDrop > FallDrop.Value || offBalance > FallDistance.Value || outOfSteps)
            {
                // The logged reason follows the same order as the test: drop first, then distance,
                // then steps.
                string reason = hipsDrop > FallDrop.Value ? "hips dropping" : offBalance > FallDistance.Value ? "too far gone" : "out of steps";
                LogEnd(s, "FELL (" + reason + ")", elapsed, offBalance, hipsDrop);
                // Stun is handed back before any decision about knocking the puppet down.
                GiveBackStun(s);

                bool lastStand = false;
                bool lowHp = false;
                try { lowHp = IsLowHp(s.Health); } catch { }
                try { lastStand = UsesLastStand(s.Pm, s.Health); } catch { }

                // When IsLowHp holds, UsesLastStand does not, and IsNullBody returns false, the
                // stagger ends with no knockdown at all. A failing check leaves its flag false.
                if (lowHp && !lastStand)
                {
                    bool nullBody = false;
                    try { nullBody = RagdollApi.IsNullBody(s.Pm); } catch { }
                    if (!nullBody)
                    {
                        if (_endLogs < 14)
                        {
                            _endLogs++;
                            MelonLogger.Msg("Stagger end: 5hp roll lost -> keeps fighting (no fall)");
                        }
                        return true;
                    }
                }

                float downSeconds = FallSeconds.Value;
                try
                {
                    if (lastStand)
                    {
                        // Last stand triples the downtime. Example: FallSeconds 2 gives 6 s on the
                        // floor.
                        downSeconds *= 3f;
                        if (_endLogs < 14)
                        {
                            _endLogs++;
                            MelonLogger.Msg("Stagger end: last stand (long floor clutch)");
                        }
                    }
                }
                catch { }

                // The knockdown and all three locomotion holds use the same duration.
                RagdollApi.KnockDown(s.Pm, s.Health, downSeconds);
                RagdollApi.HoldLoco(s.Pm, downSeconds);
                RagdollApi.HoldNav(s.Pm, downSeconds);
                RagdollApi.HoldLiteLoco(s.Pm, downSeconds);
                try
                {
                    int id = s.Pm != null ? s.Pm.GetInstanceID() : 0;
                    if (id != 0 && s.Bodies != null)
                    {
                        // DownedMap is emptied wholesale once it holds more than 64 entries, which
                        // keeps its size bounded.
                        if (DownedMap.Count > 64)
                            DownedMap.Clear();

                        bool getupLocked = false;
                        // The result of the getup lock is only logged; the downed entry is
                        // recorded either way.
                        try { getupLocked = RagdollApi.SetGetupDisabled(s.Pm, true); } catch { }
                        if (_standLogs < 40)
                        {
                            _standLogs++;
                            MelonLogger.Msg("Downed: getup lock " + (getupLocked ? "HELD" : "FAILED"));
                        }

                        // For a positive FallSeconds, LastStand is true only for the tripled
                        // downtime. Example: FallSeconds 2 gives 6 > 3, while 2 > 3 is false.
                        // Writhe and stir times start at random offsets.
                        Downed downed = new Downed
                        {
                            Pm = s.Pm,
                            Health = s.Health,
                            Bodies = s.Bodies,
                            Until = now + downSeconds,
                            NextWrithe = now + Random.Range(0.15f, 0.3f),
                            Landed = false,
                            LastStand = downSeconds > FallSeconds.Value * 1.5f,
                            Rolls = CarryRolls(id),
                            Region = s.Region,
                            NextStir = now + Random.Range(2f, 3f)
                        };
                        try
                        {
                            Animator anim = s.Pm != null ? s.Pm.targetAnimator : null;
                            if (anim != null)
                            {
                                downed.Anim = anim;
                                // The animator is recorded only when the puppet has one. Any
                                // exception leaves HasAnim false.
                                downed.AnimSpeed = DownedAnimSpeed(id, s.TargetSpeed, anim);
                                downed.HasAnim = true;
                            }
                        }
                        catch { }
                        // Replaces any earlier entry for this puppet and removes its Thaws entry.
                        DownedMap[id] = downed;
                        Thaws.Remove(id);

                        try
                        {
                            // An existing clutch is extended to the end of the downtime.
                            // Otherwise, if Enabled, a new clutch starts on a muscle chosen by
                            // region: left leg gives AnkleL, right leg gives AnkleR, hips give
                            // RootM, anything else gives ChestM. The muscle index is
                            // bounds-checked against Bodies first.
                            if (Clutches.TryGetValue(id, out Clutch existing))
                            {
                                ExtendClutch(existing, now + downSeconds);
                            }
                            else if (Enabled.Value)
                            {
                                int muscle = s.Region == MuscleRegion.LegL ? AnkleL : s.Region == MuscleRegion.LegR ? AnkleR : s.Region == MuscleRegion.Hips ? RootM : ChestM;
                                Rigidbody body = s.Bodies != null && muscle >= 0 && muscle < s.Bodies.Length ? s.Bodies[muscle] : null;
                                if (body != null)
                                {
                                    StartClutch(new NpcHitInfo
                                    {
                                        Puppet = s.Pm,
                                        Health = s.Health,
                                        Region = s.Region,
                                        Body = body,
                                        MuscleIndex = muscle,
                                        Tier = HitTier.Medium
                                    }, true);
                                    // The new clutch's Until is raised so it lasts at least as
                                    // long as the downtime.
                                    if (Clutches.TryGetValue(id, out Clutch started))
                                        started.Until = Mathf.Max(started.Until, now + downSeconds);
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                // A fall always ends the stagger, even when recording the downed state threw.
                return true;
            }

            // The swinging leg uses SwingLegStrength with rates of 12. The standing leg holds
            // StanceGrip with rates of 8.
            if (s.Swinging)
            {
                Rigidbody swingFoot = s.SwingLeft ? s.FootL : s.FootR;
                foreach (int m in s.SwingLeft ? LegMusclesL : LegMusclesR)
                    ScaleMuscle(s.Pm, m, SwingLegStrength.Value, 12f, 12f);

                float grip = StanceGrip(s, !s.SwingLeft);
                foreach (int m in s.SwingLeft ? LegMusclesR : LegMusclesL)
                    ScaleMuscle(s.Pm, m, grip, 8f, 8f);

                Vector3 toTarget = s.SwingTarget - swingFoot.position;
                toTarget.y = 0f;
                float remaining = toTarget.magnitude;
                // progress runs from 0 to 1 over the swing window, whose length is floored at 0.05
                // s. Lift follows sin(progress·π): zero at both ends and full
                // LiftForce·StepLiftMul at progress 0.5.
                float progress = Mathf.Clamp01((now - s.SwingStart) / Mathf.Max(0.05f, s.SwingUntil - s.SwingStart));
                Vector3 footForce = Vector3.up * LiftForce.Value * s.StepLiftMul * Mathf.Sin(progress * Mathf.PI);

                try
                {
                    // Bodies index 2 or 5 is taken by side. That body gets 70% of the lift plus
                    // 15% of the swing force toward the target, and a short array lands in the
                    // catch.
                    Rigidbody shin = s.Bodies[s.SwingLeft ? 2 : 5];
                    if (shin != null)
                    {
                        Vector3 shinForce = Vector3.up * LiftForce.Value * 0.7f * s.StepLiftMul * Mathf.Sin(progress * Mathf.PI);
                        if (remaining > 0.04f)
                            shinForce += toTarget / remaining * SwingForce.Value * 0.15f * s.StepForceMul;
                        shin.AddForce(shinForce, ForceMode.Acceleration);
                    }
                }
                catch { }

                // Within 4 cm of the target, only lift is applied. Otherwise the foot's speed
                // toward the target is capped at 4 × remaining, clamped to 0.25–4, so it slows as
                // it closes in. Example: 0.3 m remaining caps speed at 1.2, so 2 m/s gets a brake
                // of 0.8 × 14 = 11.2.
                if (remaining > 0.04f)
                {
                    Vector3 stepDir = toTarget / remaining;
                    try
                    {
                        float speed = Vector3.Dot(swingFoot.velocity, stepDir);
                        float speedCap = Mathf.Clamp(remaining * 4f, 0.25f, 4f);
                        if (speed > speedCap)
                            footForce -= stepDir * (speed - speedCap) * 14f;
                    }
                    catch { }
                    footForce += stepDir * SwingForce.Value * s.StepForceMul;
                }
                swingFoot.AddForce(footForce, ForceMode.Acceleration);

                // The planted foot is braked so it does not slide while the other one swings.
                float stanceBrake = 5f + AdvanceForce.Value * 1.5f;
                BrakeFoot(s.SwingLeft ? s.FootR : s.FootL, stanceBrake);
                // The swing ends at SwingUntil whether or not the foot reached its target. A 0.16
                // s plant window follows, and the next step may start 0.05 s later. The stride log
                // is limited to 8 messages.
                if (now >= s.SwingUntil)
                {
                    ReleaseLeg(s);
                    s.Swinging = false;
                    s.PlantUntil = now + 0.16f;
                    s.NextStepAt = now + 0.05f;
                    s.LastFoot = swingFoot;
                    if (_strideLogs < 8)
                    {
                        try
                        {
                            float wanted = (s.SwingTarget - s.SwingFrom).magnitude;
                            float travelled = (swingFoot.position - s.SwingFrom).magnitude;
                            _strideLogs++;
                            MelonLogger.Msg($"Stride {s.Steps}: wanted {wanted:F2}m, foot travelled {travelled:F2}m");
                        }
                        catch { }
                    }
                }
            }
            else
            {
                // In the plant window, the foot is pressed down and braked harder. Horizontal hip
                // speed above 1.5 m/s is pushed back with a gain of 8 − AdvanceForce. Example: 2.5
                // m/s with AdvanceForce 0 gives 8 m/s² against the motion.
                if (s.LastFoot != null && now < s.PlantUntil)
                {
                    s.LastFoot.AddForce(Vector3.down * PlantForce.Value, ForceMode.Acceleration);
                    BrakeFoot(s.LastFoot, 12f + AdvanceForce.Value * 1.5f);
                    try
                    {
                        if (s.Hips != null)
                        {
                            Vector3 flat = s.Hips.velocity;
                            flat.y = 0f;
                            float flatSpeed = flat.magnitude;
                            if (flatSpeed > 1.5f)
                                s.Hips.AddForce(-flat / flatSpeed * (flatSpeed - 1.5f) * Mathf.Max(0f, 8f - AdvanceForce.Value), ForceMode.Acceleration);
                        }
                    }
                    catch { }
                    foreach (int m in s.LastFoot == s.FootL ? LegMusclesL : LegMusclesR)
                        ScaleMuscle(s.Pm, m, StanceGrip(s, s.LastFoot == s.FootL), 8f, 8f);
                }
                // A new step starts only beyond StepMargin, after NextStepAt, and while under the
                // step budget. Both feet are braked between swings.
                if (offBalance > StepMargin.Value && now >= s.NextStepAt && s.Steps < MaxSteps.Value)
                    BeginStep(s, now, capture, footL2, footR2, groundY, offBalance);
                BrakeFoot(s.FootL, 5f + AdvanceForce.Value * 1.5f);
                BrakeFoot(s.FootR, 5f + AdvanceForce.Value * 1.5f);
            }

            // Pushes the hips from the capture point toward the midpoint of the feet. Strength
            // grows linearly with offBalance up to HipAssist at BalanceMargin, then ramps in over
            // AssistRampSeconds. Example: HipAssist 10, margin 0.1, offBalance 0.05 gives 5, or
            // 2.5 halfway through the ramp.
            if (!WalkThrough.Value && HipAssist.Value > 0f && offBalance > 0.02f && s.Hips != null)
            {
                Vector2 toSupport = (footL2 + footR2) * 0.5f - capture;
                if (toSupport.sqrMagnitude > 0.0001f)
                {
                    toSupport.Normalize();
                    Vector3 assistDir = new Vector3(toSupport.x, 0f, toSupport.y);
                    float assist = Mathf.Min(HipAssist.Value, HipAssist.Value * offBalance / Mathf.Max(0.05f, BalanceMargin.Value));
                    assist *= Mathf.Clamp01(elapsed / Mathf.Max(0.05f, AssistRampSeconds.Value));
                    s.Hips.AddForce(assistDir * assist, ForceMode.Acceleration);
                }
            }

            // Bodies is indexed by ChestM with no bounds check here. ForwardBend tilts the lift
            // forward along Dir (0.3×) and slightly down (0.1×).
            if (s.Bodies[ChestM] != null)
            {
                Vector3 lift = Vector3.up * TorsoLift.Value;
                if (ForwardBend.Value > 0f)
                    lift += s.Dir * ForwardBend.Value * 0.3f + Vector3.down * ForwardBend.Value * 0.1f;
                s.Bodies[ChestM].AddForce(lift, ForceMode.Acceleration);
                try
                {
                    // Early in the stagger, keep the chest from folding onto the hips.
                    if (s.Hips != null && elapsed < 0.9f && s.Bodies[ChestM].position.y - s.Hips.position.y < 0.38f)
                    {
                        s.Bodies[ChestM].AddForce(Vector3.up * 22f, ForceMode.Acceleration);
                        Rigidbody headBody = s.Bodies[HeadM];
                        if (headBody != null)
                            headBody.AddForce(Vector3.up * 6f, ForceMode.Acceleration);
                    }
                }
                catch { }
            }

            if (!WalkThrough.Value && s.Hips != null)
            {
                // side is horizontal and perpendicular to Dir. Vector3.right is the fallback when
                // Dir is vertical and the cross product vanishes. The sway runs at 5.2 rad/s
                // (about 0.83 Hz) with amplitude 2.5.
                Vector3 side = Vector3.Cross(Vector3.up, s.Dir);
                if (side.sqrMagnitude < 0.0001f)
                    side = Vector3.right;
                side.Normalize();
                float sway = Mathf.Sin((now - s.StartedAt) * 5.2f) * 2.5f;
                s.Hips.AddForce(side * sway, ForceMode.Acceleration);
            }

            if (OrientToFall.Value > 0f && s.Bodies[ChestM] != null)
            {
                Vector3 travel = s.Hips != null ? s.Hips.velocity : comVelocity;
                travel.y = 0f;
                // Comparing sqrMagnitude with 1 means the chest is pulled along the travel
                // direction only above 1 m/s horizontal speed.
                if (travel.sqrMagnitude > 1f)
                    s.Bodies[ChestM].AddForce(travel.normalized * OrientToFall.Value, ForceMode.Acceleration);
            }

            bool lookAtWound = false;
            try
            {
                lookAtWound = HeadLookSeconds.Value > 0f && s.HasWound && now < s.HeadLookUntil;
            }
            catch { }
            if (lookAtWound)
            {
                Rigidbody headBody = s.Bodies[HeadM];
                if (headBody != null)
                {
                    try
                    {
                        Vector3 toWound = s.WoundPos - headBody.position;
                        float woundDist = toWound.magnitude;
                        if (woundDist > 0.05f)
                        {
                            // The cross product's length is the sine of the angle between the
                            // head's forward axis and the wound direction. Torque is skipped when
                            // that sine is 0.1 or less, that is when nearly aligned or nearly
                            // opposite. The torque grows with the angle up to HeadLookForce.
                            Vector3 axis = Vector3.Cross(headBody.transform.forward, toWound / (woundDist + 0.001f));
                            float axisLen = axis.magnitude;
                            if (axisLen > 0.1f)
                            {
                                float lookForce = 6f;
                                try { lookForce = HeadLookForce.Value; } catch { }
                                headBody.AddTorque(axis / (axisLen + 0.001f) * Mathf.Min(axisLen * lookForce, lookForce), ForceMode.Acceleration);
                            }
                        }
                    }
                    catch { }
                }
            }

            if (!WalkThrough.Value && s.Hips != null && LimpSway.Value > 0f)
            {
                // Limp sway is added only for leg hits, at 7 rad/s, on top of the general sway.
                if (s.Region == MuscleRegion.LegL || s.Region == MuscleRegion.LegR)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, s.Dir);
                    if (side.sqrMagnitude < 0.0001f)
                        side = Vector3.right;
                    side.Normalize();
                    float phase = (now - s.StartedAt) * 7f;
                    s.Hips.AddForce(side * Mathf.Sin(phase) * LimpSway.Value, ForceMode.Acceleration);
                }
            }

            if (!clutching && now - s.StartedAt > ClutchSeconds.Value && FlailForce.Value > 0f && s.Hips != null)
            {
                // Flailing starts after ClutchSeconds, and only when not clutching. Its strength
                // scales with offBalance / FallDistance, clamped to 0–1, and it is skipped below
                // 0.5. Example: FlailForce 10 at half of FallDistance gives 5.
                float flail = FlailForce.Value * Mathf.Clamp01(offBalance / Mathf.Max(0.05f, FallDistance.Value));
                if (flail > 0.5f)
                {
                    Rigidbody handL = s.Bodies[WristL];
                    Rigidbody handR = s.Bodies[WristR];
                    float phase = (now - s.StartedAt) * 3.2f;
                    if (handL != null)
                    {
                        Vector3 outward = handL.position - s.Hips.position;
                        outward.y = 0f;
                        if (outward.sqrMagnitude < 0.01f)
                            outward = -s.Dir;
                        // Each hand's outward direction is mixed with a 0.4 downward part and
                        // renormalised, so the force magnitude is exactly flail. The right hand
                        // runs π out of phase with the left.
                        handL.AddForce((outward.normalized * Mathf.Sin(phase) - Vector3.up * 0.4f).normalized * flail, ForceMode.Acceleration);
                    }
                    if (handR != null)
                    {
                        Vector3 outward = handR.position - s.Hips.position;
                        outward.y = 0f;
                        if (outward.sqrMagnitude < 0.01f)
                            outward = s.Dir;
                        handR.AddForce((outward.normalized * Mathf.Sin(phase + Mathf.PI) - Vector3.up * 0.4f).normalized * flail, ForceMode.Acceleration);
                    }
                }
            }

            if (s.Bracing && s.Health != null)
            {
                bool nearGround = false;
                try
                {
                    if (s.Hips != null)
                        nearGround = s.Hips.position.y - groundY < 0.6f;
                }
                catch { }

                if (nearGround)
                {
                    try
                    {
                        RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmL, 0.45f);
                        RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmR, 0.45f);
                    }
                    catch { }
                }
                else
                {
                    bool armsClutching = false;
                    try
                    {
                        int id = s.Pm != null ? s.Pm.GetInstanceID() : 0;
                        if (id != 0 && Clutches.TryGetValue(id, out Clutch clutch) && now < clutch.Until)
                            armsClutching = true;
                    }
                    catch { }
                    if (s.Bracing)
                        armsClutching = false;
                    if (!armsClutching)
                        RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmL, 0.85f);
                    if (!armsClutching)
                        RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmR, 0.85f);

                    if (BraceForce.Value > 0f && s.Hips != null && !armsClutching)
                    {
                        Rigidbody handL = s.Bodies[WristL];
                        Rigidbody handR = s.Bodies[WristR];
                        float braceScale = 1f;
                        try
                        {
                            // A missing hand counts as 999 m high so it never triggers the
                            // reduction. Once either hand is within 0.2 m of the ground, brace
                            // force drops to 30%.
                            float leftY = handL != null ? handL.position.y : 999f;
                            float rightY = handR != null ? handR.position.y : 999f;
                            if (Mathf.Min(leftY, rightY) < groundY + 0.2f)
                                braceScale = 0.3f;
                        }
                        catch { }
                        if (handL != null)
                        {
                            Vector3 outward = handL.position - s.Hips.position;
                            outward.y = 0f;
                            if (outward.sqrMagnitude < 0.01f)
                                outward = -s.Dir;
                            handL.AddForce((outward.normalized + Vector3.up * 0.7f).normalized * BraceForce.Value * braceScale, ForceMode.Acceleration);
                        }
                        if (handR != null)
                        {
                            Vector3 outward = handR.position - s.Hips.position;
                            outward.y = 0f;
                            if (outward.sqrMagnitude < 0.01f)
                                outward = s.Dir;
                            handR.AddForce((outward.normalized + Vector3.up * 0.7f).normalized * BraceForce.Value * braceScale, ForceMode.Acceleration);
                        }
                    }
                }

                bool avoidHead = false;
                try { avoidHead = HeadAvoid.Value; } catch { }
                // While bracing with HeadAvoid on, the head is pushed up with 22 m/s² whenever it
                // sinks within 0.5 m of the ground.
                if (avoidHead && s.Bracing)
                {
                    Rigidbody headBody = s.Bodies[HeadM];
                    if (headBody != null)
                    {
                        try
                        {
                            if (headBody.position.y < groundY + 0.5f)
                                headBody.AddForce(Vector3.up * 22f, ForceMode.Acceleration);
                        }
                        catch { }
                    }
                }
            }

            if (!s.Swinging && offBalance <= BalanceMargin.Value)
            {
                // BalancedSince −1 means not currently balanced. Recovery needs 0.35 s of
                // continuous balance outside a swing, plus MinStaggerSeconds since StartedAt.
                if (s.BalancedSince < 0f)
                    s.BalancedSince = now;
                if (now - s.BalancedSince > 0.35f && elapsed > MinStaggerSeconds.Value)
                {
                    // Aftershock: with VarietyEnabled, hips still over 0.3 m low, a 50% roll, and
                    // total life since BornAt under StaggerSeconds, the timer and step count
                    // restart. Kick then runs at 0.3 of its multiplier, and the original KickMul
                    // is restored afterward.
                    if (VarietyEnabled.Value && hipsDrop > 0.3f && Random.value < 0.5f && now - s.BornAt < StaggerSeconds.Value)
                    {
                        s.StartedAt = now;
                        s.Steps = 0;
                        s.BalancedSince = -1f;
                        s.NextStepAt = now + 0.1f;
                        float kickMul = s.KickMul;
                        s.KickMul = 0.3f;
                        Kick(s);
                        s.KickMul = kickMul;
                        if (_styleLogs < 12)
                        {
                            _styleLogs++;
                            MelonLogger.Msg("Stagger continues (aftershock)");
                        }
                        return false;
                    }
                    LogEnd(s, "recovered", elapsed, offBalance, hipsDrop);
                    GiveBackStun(s);
                    return true;
                }
            }
            else
            {
                s.BalancedSince = -1f;
            }

            // The timeout counts from StartedAt, so an aftershock gives a full new window. BornAt
            // only limits whether aftershocks may start.
            if (elapsed > StaggerSeconds.Value)
            {
                LogEnd(s, "timeout", elapsed, offBalance, hipsDrop);
                GiveBackStun(s);
                return true;
            }
            return false;
        }
    }
}
