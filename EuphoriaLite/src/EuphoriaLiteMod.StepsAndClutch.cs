using System;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.PuppetMasta;
using RagdollOnHit;

namespace EuphoriaLite
{
    public partial class EuphoriaLiteMod
    {
        /// <summary>
        /// Picks a swing foot and a landing point from the capture point (icp), the feet and the
        /// hit direction, then arms the swing state on s. If the resulting stride is under 0.12 m
        /// it returns without touching s, so no step is counted.
        /// </summary>
        private static void BeginStep(Stagger s, float now, Vector2 icp,
            Vector2 fl, Vector2 fr, float groundY, float dSeg)
        {
            Vector2 mid = (fl + fr) * 0.5f;
            Vector2 axis = icp - mid;
            // When the capture point sits almost on the feet's midpoint, the midpoint-to-icp axis
            // has no usable direction, so the horizontal hit direction is used instead. A zero
            // axis would otherwise normalize to zero and give no lean.
            if (axis.sqrMagnitude < 1e-4f) axis = new Vector2(s.Dir.x, s.Dir.z);
            axis.Normalize();

            bool pickLeft;
            bool cross = false;
            Vector2 swingTo;

            // measure the outside DISTANCE from the hips' base to his feet
            Vector2 outside = icp - mid;
            Vector2 along = new Vector2(s.Dir.x, s.Dir.z);
            if (along.sqrMagnitude > 1e-4f)
            {
                along.Normalize();
                float fwd = Vector2.Dot(outside, along);
                Vector2 side = outside - along * fwd;
                // The side rule applies only when the sideways offset is over 0.25 m and larger
                // than the forward offset. Mostly forward or backward losses fall through to
                // alternating feet.
                if (side.magnitude > 0.25f && side.magnitude > Mathf.Abs(fwd))
                {
                    Vector2 sideAxis = side.normalized;
                    float dl = Vector2.Dot(fl - mid, sideAxis);
                    float dr = Vector2.Dot(fr - mid, sideAxis);
                    // when the hit came from the foot's own side the leg has
                    // to cross behind the other one to get under, which is
                    // how a stagger trips. sidestep into clear air
                    // instead. deep outside stays a cross since the planted
                    // foot is behind the balance there and stepping back is right
                    if (dSeg > FallDistance.Value * 0.6f)
                    {
                        pickLeft = dl <= dr;
                        cross = true;
                    }
                    else
                    {
                        pickLeft = dl >= dr;
                    }
                }
                else if (s.LastFoot != null)
                {
                    // Alternates feet: after the left foot, the right one swings, and after the
                    // right or any other foot, the left one does.
                    pickLeft = s.LastFoot != s.FootL;
                }
                else
                {
                    // With no previous step, the foot already further along the loss axis is the
                    // one that swings.
                    pickLeft = Vector2.Dot(fl - mid, axis) >= Vector2.Dot(fr - mid, axis);
                }
            }
            else if (s.LastFoot != null)
            {
                pickLeft = s.LastFoot != s.FootL;
            }
            else
            {
                pickLeft = Vector2.Dot(fl - mid, axis) >= Vector2.Dot(fr - mid, axis);
            }

            Vector2 from = pickLeft ? fl : fr;
            // these puppets land up to 0.35 m from the ankle, so the target is
            // the centre of mass projection more directly
            swingTo = icp + axis * 0.05f - from;

            // caught by a sideways hit, the footfall can be nearly beside him.
            // blend a short way toward the travel direction so he steps the
            // way he is leaving and the part under his own weight stays the
            // biggest part of the stride
            Vector2 travel = new Vector2(s.Dir.x, s.Dir.z);
            if (travel.sqrMagnitude > 1e-4f)
            {
                travel.Normalize();
                float along2 = Vector2.Dot(swingTo, travel);
                // Forward and sideways parts are weighted separately, and the forward part is
                // never below 0.12 m. For example, 0.30 m forward and 0.20 m sideways becomes
                // 0.285 m and 0.16 m. A target 0.05 m forward still gets 0.114 m of forward reach.
                swingTo = (travel * Mathf.Max(0.12f, along2)) * 0.95f
                    + (swingTo - travel * along2) * 0.8f;
            }

            // while he is still close to balanced, lean the step toward the
            // player, capped at a short reach
            if (AdvanceForce.Value > 0f && dSeg < BalanceMargin.Value * 3f)
            {
                try
                {
                    Camera cam = Camera.main;
                    if (cam != null)
                    {
                        Vector2 toAdv = new Vector2(cam.transform.position.x - from.x,
                            cam.transform.position.z - from.y);
                        if (toAdv.sqrMagnitude > 0.01f)
                        {
                            toAdv.Normalize();
                            // The reach is AdvanceForce times 0.075, capped at 0.45 m. For
                            // example, 4 gives 0.30 m, and any value from 6 up gives the cap.
                            swingTo += toAdv * Mathf.Clamp(AdvanceForce.Value * 0.075f,
                                0f, 0.45f);
                        }
                    }
                }
                catch { }
            }

            float len = swingTo.magnitude;
            if (len < 0.12f) return;
            // Over-long strides are shortened along the same direction, never turned.
            if (len > MaxStepLength.Value) swingTo = swingTo / len * MaxStepLength.Value;

            s.Swinging = true;
            s.SwingLeft = pickLeft;
            s.SwingTarget = new Vector3(from.x + swingTo.x, groundY,
                from.y + swingTo.y);
            s.SwingStart = now;
            s.SwingUntil = now + SwingSeconds.Value;
            s.Steps++;
            s.StepForceMul = 1f;
            s.StepLiftMul = 1f;
            try
            {
                // The start point is read from the live foot body. If that read throws, SwingFrom
                // keeps its earlier value.
                s.SwingFrom = (pickLeft ? s.FootL : s.FootR).position;
            }
            catch { }
            if (VarietyEnabled.Value)
            {
                // steps differ in length, height, rhythm, and landing spot,
                // so no two recover the same way
                s.SwingUntil = now + SwingSeconds.Value
                    * UnityEngine.Random.Range(0.9f, 1.1f);
                s.StepForceMul = UnityEngine.Random.Range(0.95f, 1.05f);
                s.StepLiftMul = UnityEngine.Random.Range(0.8f, 1.0f);
                s.SwingTarget += new Vector3(
                    UnityEngine.Random.Range(-0.03f, 0.03f), 0f,
                    UnityEngine.Random.Range(-0.03f, 0.03f));
            }

            // Logging is capped at 12 steps in total so the log is not flooded.
            if (_stepLogs < 12)
            {
                _stepLogs++;
                MelonLogger.Msg($"Step {Math.Max(0, s.Steps)}: "
                    + $"{(pickLeft ? "left" : "right")} foot"
                    + $"{(cross ? " CROSS (trip risk)" : "")}, "
                    + $"{swingTo.magnitude:F2} m (centre of mass heading "
                    + $"{dSeg:F2} m outside his feet)");
            }
        }

        // hands control back before the balance does, so standing always wins
        private static void GiveBackStun(Stagger s)
        {
            if (s.TargetAnim != null)
            {
                try
                {
                    int id = 0;
                    try { id = s.Pm.GetInstanceID(); } catch { }
                    // A stored speed of 0.01 or below counts as unset and restores to normal
                    // speed, 1.
                    float to = s.TargetSpeed > 0.01f ? s.TargetSpeed : 1f;
                    // With a valid instance id, the speed is handed to the Thaws table with a
                    // one-second window instead of being restored at once. Without one, it is
                    // restored directly.
                    if (id != 0)
                    {
                        // The table is wiped rather than trimmed once it holds more than 64
                        // entries, which bounds its size.
                        if (Thaws.Count > 64) Thaws.Clear();
                        Thaws[id] = new AnimThaw { Anim = s.TargetAnim,
                            To = to, Until = Time.time + 1.0f };
                    }
                    else
                    {
                        RestoreAnimSpeed(s.TargetAnim, to);
                    }
                }
                catch { }
                s.TargetAnim = null;
            }

            try { RagdollApi.ReleaseAI(s.Pm); } catch { }
            // Everything from here on writes to the puppet, so a missing or dead puppet only gets
            // the animation and AI handback above.
            if (s.Pm == null || !s.Pm.isAlive) return;
            foreach (int m in new[] { SpineM, ChestM, HeadM, JawM })
                ReleaseMuscle(s.Pm, m);
            foreach (int m in ArmMusclesL) ReleaseMuscle(s.Pm, m);
            foreach (int m in ArmMusclesR) ReleaseMuscle(s.Pm, m);
            foreach (int m in LegMusclesL) ReleaseMuscle(s.Pm, m);
            foreach (int m in LegMusclesR) ReleaseMuscle(s.Pm, m);
            // weights were not enough: undo the exact group-stiffness values
            // we weakened, then the map slots, so every muscle is explicitly
            // back under the game's own values before the handback below
            foreach (int m in LegMusclesL) ReleaseMapWeight(s.Pm, m);
            foreach (int m in LegMusclesR) ReleaseMapWeight(s.Pm, m);
            foreach (int m in TorsoMuscles) ReleaseMapWeight(s.Pm, m);
            foreach (int m in ArmMusclesL) ReleaseMapWeight(s.Pm, m);
            foreach (int m in ArmMusclesR) ReleaseMapWeight(s.Pm, m);
            if (s.Health != null)
            {
                // Arm stun goes back to whichever is lower, the level recorded at the start or
                // RecoverStun, so this never raises stun above its recorded value.
                RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmL,
                    Mathf.Min(s.OrigArmL, RecoverStun.Value));
                RagdollApi.SetLimbStunLevel(s.Health, MuscleRegion.ArmR,
                    Mathf.Min(s.OrigArmR, RecoverStun.Value));
            }
            if (s.Swinging)
            {
                s.Swinging = false;
                ReleaseLeg(s);
            }
        }

        /// <summary>
        /// Horizontal distance the hips have moved since the stagger began. It is 0 when the hips
        /// are gone or unreadable.
        /// </summary>
        private static float TravelOf(Stagger s)
        {
            try
            {
                if (s.Hips == null) return 0f;
                Vector3 a = s.StartPos; a.y = 0f;
                Vector3 b = s.Hips.position; b.y = 0f;
                return (b - a).magnitude;
            }
            catch { return 0f; }
        }

        private static void LogEnd(Stagger s, string reason, float t,
            float dSeg, float drop)
        {
            // At most 14 end messages are logged in total.
            if (_endLogs >= 14) return;
            _endLogs++;
            MelonLogger.Msg($"Stagger end: {reason} after {t:F2}s, {s.Steps} step(s); "
                + $"hips peak speed gain {s.PeakDv:F2} m/s, drop {drop:F2} m, "
                + $"centre of mass {dSeg:F2} m outside feet, "
                + $"travel {TravelOf(s):F2} m");
        }

        /// <summary>
        /// Mass-weighted centre and velocity of all live bodies. When the summed mass is under
        /// 0.01, for example when every body is null, the hips alone stand in.
        /// </summary>
        private static void ComputeCom(Stagger s, out Vector3 com, out Vector3 vel)
        {
            com = Vector3.zero;
            vel = Vector3.zero;
            float mass = 0f;
            for (int i = 0; i < s.Bodies.Length; i++)
            {
                Rigidbody rb = s.Bodies[i];
                if (rb == null) continue;
                float m = rb.mass;
                com += rb.position * m;
                vel += rb.velocity * m;
                mass += m;
            }
            if (mass < 0.01f)
            {
                com = s.Hips.position;
                vel = s.Hips.velocity;
                return;
            }
            com /= mass;
            vel /= mass;
        }

        /// <summary>
        /// Distance from p to the closest point on segment ab. The projection is clamped to the
        /// ends, and a segment under 1 mm long is treated as the point a.
        /// </summary>
        private static float DistPointSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-6f) return (p - a).magnitude;
            // t runs from 0 at a to 1 at b.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
            return (p - (a + ab * t)).magnitude;
        }

        private static void StartClutch(NpcHitInfo info, bool force = false)
        {
            if (info.Body == null) return;
            // A forced clutch skips the head chance below.
            bool useHands = force || info.ForceClutch;
            // chest, back, and pelvis are the decisive core shots. the head
            // is the exception that is not decisive under this mod, because
            // a one-tap head kill felt cheap. instead it can occasionally
            // grab for the hole in the head, gated by a configurable chance
            if (info.Region == MuscleRegion.Head && !useHands)
            {
                if (HeadClutchChance.Value <= 0f) return;
                // The head grab happens with probability HeadClutchChance. At 0 or below, it never
                // happens.
                if (UnityEngine.Random.value > HeadClutchChance.Value) return;
            }
            PuppetMaster pm = info.Puppet;
            int id = pm.GetInstanceID();
            float now = Time.time;
            float holdSec = MeleeSharp(info.AttackType) || MeleeAxe(info.AttackType)
                ? SharpClutchSeconds.Value
                : IsMelee(info.AttackType)
                    && HeavyClutchDamage.Value > 0f && info.Damage >= HeavyClutchDamage.Value
                ? SharpClutchSeconds.Value
                : ClutchSeconds.Value;
            // The hold never ends sooner than MinStaggerSeconds plus 0.2 s after the delay, so the
            // hands stay on for the whole stagger.
            float clutchUntil = now + Mathf.Max(0f, ClutchDelay.Value)
                + Mathf.Max(holdSec, MinStaggerSeconds.Value + 0.2f);
            // One clutch exists per puppet, keyed by instance id. A live clutch is extended or
            // split, never replaced.
            if (Clutches.TryGetValue(id, out Clutch existing)
                && existing != null && existing.Target != null
                && now < existing.Until)
            {
                // the primary body may be gone by now, holding it then skips
                // the upgrade and the extra arms never form
                try
                {
                    if (existing.Target == info.Body)
                    {
                        UpgradeClutch(existing);
                        // Taking the maximum means a new hit can lengthen the hold but never
                        // shorten it.
                        existing.Until = Mathf.Max(existing.Until, clutchUntil);
                        return;
                    }
                    if (existing.Split && existing.Target2 != null
                        && existing.Target2 == info.Body)
                    {
                        UpgradeClutch(existing);
                        existing.Until = Mathf.Max(existing.Until, clutchUntil);
                        return;
                    }
                }
                catch { }
                try
                {
                    UpgradeClutch(existing);
                    // Missing arm bodies are filled in so the second target has hands to use.
                    if (existing.LeftHand == null) existing.LeftHand = BodyOf(pm, WristL);
                    if (existing.RightHand == null) existing.RightHand = BodyOf(pm, WristR);
                    if (existing.LeftElbow == null) existing.LeftElbow = BodyOf(pm, 11);
                    if (existing.RightElbow == null) existing.RightElbow = BodyOf(pm, 14);
                    // A hit on a third body overwrites the second target. The primary target is
                    // kept.
                    existing.Target2 = info.Body;
                    existing.HasLocal2 = false;
                    try
                    {
                        // dropped if it comes back wildly outside that
                        // region's local bounds as a bad hit
                        if (info.HasHitPoint && info.Body != null)
                        {
                            Vector3 lp = info.Body.transform.InverseTransformPoint(info.HitPoint);
                            // A point one metre or more from the body's origin in local space is
                            // discarded, and the hand then goes to the body itself.
                            if (lp.magnitude < 1.0f)
                            {
                                existing.LocalPoint2 = lp;
                                existing.HasLocal2 = true;
                            }
                        }
                    }
                    catch { }
                    existing.Split = true;
                    existing.Until = Mathf.Max(existing.Until, clutchUntil);
                }
                catch { }
            }
            else
            {
                Vector3 fwd = Vector3.right;
                try
                {
                    fwd = pm.transform.right;
                    if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.right;
                }
                catch { }
                var c = new Clutch
                {
                    Pm = pm,
                    Health = info.Health,
                    Target = info.Body,
                    LeftHand = BodyOf(pm, WristL),
                    RightHand = BodyOf(pm, WristR),
                    LeftElbow = BodyOf(pm, 11),
                    RightElbow = BodyOf(pm, 14),
                    HeadBody = BodyOf(pm, HeadM),
                    OffsetL = -fwd.normalized * 0.05f,
                    OffsetR = fwd.normalized * 0.05f,
                    StartedAt = now,
                    DelayUntil = now + Mathf.Max(0f, ClutchDelay.Value),
                    Until = clutchUntil,
                    // a zero tier shot keeps a near-neutral hand hold. any
                    // real shot keeps the looser travel
                    Loosen = info.Tier == HitTier.Zero ? 0.5f : ArmLooseness.Value
                };
                try
                {
                    if (info.HasHitPoint && info.Body != null)
                    {
                        Vector3 lp = info.Body.transform.InverseTransformPoint(info.HitPoint);
                        if (lp.magnitude < 1.0f)
                        {
                            c.LocalPoint = lp;
                            c.HasLocal = true;
                        }
                    }
                }
                catch { }
                Clutches[id] = c;
                // the AI can hand the puppet mapping back over the hand
                // writes while they are being applied; claim it for the
                // clutch plus the stagger so the posture stays readable
                RagdollApi.HoldMapping(pm, c.Until - now + 0.3f);
                // Only the first clutch is logged.
                if (!_loggedClutch)
                {
                    _loggedClutch = true;
                    MelonLogger.Msg($"Clutch started: region={info.Region}, leftHand={c.LeftHand != null}, rightHand={c.RightHand != null}");
                }
            }
        }
    }
}
