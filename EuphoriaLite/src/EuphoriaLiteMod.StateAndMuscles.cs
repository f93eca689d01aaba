/*
 * Keeps per-NPC physics state in static dictionaries keyed by an int id, and applies the forces
 * and muscle-weight changes that state calls for. ScanFalls watches registered NPCs: it opens a
 * Downed record when the hips drop fast or slide sideways away from the feet, and it reports when
 * a getup has finished. CapHands, Pull, PullHalf and BrakeFoot steer individual rigidbodies with
 * acceleration forces or velocity trims. ScaleMuscle and ScaleMapWeight only record targets in a
 * per-puppet Scales entry; ProcessScales then eases the weights each fixed step and writes the
 * authored values back once everything returns to 1. ScanFalls and ProcessScales share the
 * Finished list as scratch, so each clears it before use and neither may run while the other is
 * iterating.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using RagdollOnHit;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace EuphoriaLite
{
    public partial class EuphoriaLiteMod : MelonMod
    {
        /// <summary>
        /// Muscle-index groups split by side. ReleaseLeg chooses between the two leg arrays using
        /// Stagger.SwingLeft and releases every index in the chosen one.
        /// </summary>
        private static readonly int[] LegMusclesL = { 1, 2, 3 };
        private static readonly int[] LegMusclesR = { 4, 5, 6 };
        private static readonly int[] ArmMusclesL = { 10, 11, 12 };
        private static readonly int[] ArmMusclesR = { 13, 14, 15 };
        /// <summary>
        /// Built from the named muscle constants rather than literal indices.
        /// </summary>
        private static readonly int[] TorsoMuscles = { SpineM, ChestM, HeadM, JawM };

        /// <summary>
        /// NPCs currently held by a grab. ScanFalls skips them, and CapHands limits the speed of
        /// their Hand body.
        /// </summary>
        private static readonly Dictionary<int, Hang> Hangs = new Dictionary<int, Hang>();
        /// <summary>
        /// ScanFalls drops an id's entry here when its WatchUp tracking ends, whether the NPC
        /// stood, timed out or is gone.
        /// </summary>
        private static readonly Dictionary<int, float> GrabbedAt = new Dictionary<int, float>();

        /// <summary>
        /// A grip state: hands are pulled toward Target/LocalPoint. UpgradeClutch fills the hand,
        /// elbow and head bodies lazily, and CapHands limits LeftHand and RightHand.
        /// </summary>
        private sealed class Clutch
        {
            public PuppetMaster Pm;
            public SubBehaviourHealth Health;
            public Rigidbody Target, Target2;
            public Vector3 LocalPoint, LocalPoint2;
            public bool HasLocal, HasLocal2;
            public bool Split;
            public Rigidbody LeftHand, RightHand, HeadBody;
            public Rigidbody LeftElbow, RightElbow;
            public Vector3 OffsetL, OffsetR;
            public float StartedAt, Until, DelayUntil;
            public float Loosen;
        }
        private static readonly Dictionary<int, Clutch> Clutches = new Dictionary<int, Clutch>();
        /// <summary>
        /// ScanFalls adds entries here with no hit behind them. When the map holds more than 64 it
        /// is emptied entirely instead of losing a single entry.
        /// </summary>
        private static readonly Dictionary<int, Downed> DownedMap = new Dictionary<int, Downed>();

        /// <summary>
        /// A fallen NPC. Bodies is indexed by muscle, which lets CapHands read the wrists straight
        /// out of it.
        /// </summary>
        private sealed class Downed
        {
            public PuppetMaster Pm;
            public SubBehaviourHealth Health;
            public Rigidbody[] Bodies;
            public float Until;
            public float NextWrithe;
            public bool Landed;
            public float LandTime;
            public bool LastStand;
            public int Rolls;
            public MuscleRegion Region;
            public float NextStir;
            public Animator Anim;
            public bool HasAnim;
            public float AnimSpeed = 1.0f;
        }

        /// <summary>
        /// A grabbed NPC hanging from one hand. CapHands caps only Hand, not the rest of Bodies.
        /// </summary>
        private sealed class Hang
        {
            public PuppetMaster Pm;
            public Rigidbody[] Bodies;      // every muscle body, indexed by muscle
            public Rigidbody Hand;
            public bool Left;
            public Vector3 Point;
            public float Until;
        }

        /// <summary>
        /// Per-NPC balance bookkeeping kept in Balances. Both time fields start at -100 rather than
        /// 0.
        /// </summary>
        private sealed class BalanceState
        {
            public float Loss;          // how far this NPC is off balance, accumulated from hits
            public int WindowCount;     // hits in the current volley window
            public float LastTime = -100f;
            public float LastWindowEnd = -100f;
        }
        private static readonly Dictionary<int, BalanceState> Balances = new Dictionary<int, BalanceState>();

        /// <summary>
        /// The live state of one stagger. Bodies is indexed by muscle, and CapHands reads WristL
        /// and WristR from it directly.
        /// </summary>
        private sealed class Stagger
        {
            public PuppetMaster Pm;
            public SubBehaviourHealth Health;
            public Animator TargetAnim; // the puppet's target animator; frozen at the hit, then eased back
            public Rigidbody[] Bodies;
            public Rigidbody Hips;
            public Rigidbody FootL, FootR; // lowest feet, braked on each step so they can't skate on the hit force
            public Vector3 Dir;
            public float StartedAt, HipsY0, V0, PeakDv;
            public float BornAt;
            public int Steps;         // catch-steps taken during this one stagger (-2 marks a knee crouch)
            public float Spin;              // turn at the impact, from LeverSpin (-2..2)
            public float SpinUntil;
            public float WhiplashUntil;
            public Vector3 WoundPos;        // where it hurts, read before the ragdoll settles
            public float HeadLookUntil;
            public bool HasWound;
            public bool Bracing;
            public MuscleRegion Region;         // region of the latest hit
            public int HitMuscle;
            public bool Pellet;
            public bool Melee;
            public bool Sharp;
            public bool Env;                    // an environment impact (a prop hit)
            public float LastDSeg;
            public float LastDrop;
            public Vector3 StartPos;        // hips position at the hit, for the travel readout
            public float MassScale = 1f;
            public float OrigArmL, OrigArmR; // arm stun levels at the hit, given back at the end
            public bool Swinging;
            public bool SwingLeft;
            public Vector3 SwingTarget;
            public Vector3 SwingFrom;
            public float SwingStart;
            public float SwingUntil;
            public float NextStepAt;
            public float PlantUntil; // feet planted - walking holds off so a new step can't get stacked
                                     // on one still mid-swing (two feet forward at once, jittering)
            public Rigidbody LastFoot; // the foot that just stepped, so the other one swings next
            /// <summary>
            /// The tuning multipliers all default to 1, which leaves a stagger unscaled until
            /// something changes them.
            /// </summary>
            public float KickMul = 1f, StepForceMul = 1f, StepLiftMul = 1f, ShoveMul = 1f;
            public float TargetSpeed = 1f;
            public float BalancedSince = -1f;
            public float GunMul = 1f;   // gun category multiplier of this hit, for the readout
            public string GunName = "?"; // and the gun, melee or env label it's attributed to
        }
        /// <summary>
        /// Like the other per-NPC maps, Staggers is checked by ScanFalls, which leaves NPCs listed
        /// here alone.
        /// </summary>
        private static readonly Dictionary<int, Stagger> Staggers = new Dictionary<int, Stagger>();
        private static readonly Dictionary<int, UnSnap> UnSnaps = new Dictionary<int, UnSnap>();
        private static readonly Dictionary<int, UnSnap> Counters = new Dictionary<int, UnSnap>();
        /// <summary>
        /// Shared scratch list of ids to remove once a dictionary loop ends. Removing during the
        /// foreach would invalidate the enumerator.
        /// </summary>
        private static readonly List<int> Finished = new List<int>();
        private static readonly Dictionary<int, bool> LastStandRolls = new Dictionary<int, bool>();

        /// <summary>
        /// The NPCs ScanFalls watches. An entry is dropped once its puppet is dead, being killed,
        /// null, or excluded from ragdolling.
        /// </summary>
        private static readonly Dictionary<int, NpcWatch> KnownNpcs = new Dictionary<int, NpcWatch>();
        private static readonly Dictionary<int, Vector2> WatchUp = new Dictionary<int, Vector2>(); // npc id -> hips height and time when the getup began, for "Up:" readouts
        private static readonly Dictionary<int, AnimThaw> Thaws = new Dictionary<int, AnimThaw>();

        /// <summary>
        /// Hips starts out null and ScanFalls fills it from the root muscle the first time it is
        /// needed.
        /// </summary>
        private sealed class NpcWatch
        {
            public PuppetMaster Pm;
            public Rigidbody Hips;
        }

        /// <summary>
        /// Stored in UnSnaps and Counters: a direction, a due time, chest/head/hips values and a
        /// kick strength.
        /// </summary>
        private sealed class UnSnap
        {
            public Vector3 Dir;
            public float Due;
            public float ChestM, HeadM, HipsM;
            public float Kick;
        }

        /// <summary>
        /// An animator together with a target value and an end time, stored in Thaws.
        /// </summary>
        private sealed class AnimThaw
        {
            public Animator Anim;
            public float To;
            public float Until;
        }

        /// <summary>
        /// Scans every watched NPC that is not already staggering, downed or hanging, and downs the
        /// ones found falling or tripping. It then resolves pending getup watches. The now argument
        /// only sets the Downed timers; the WatchUp pass reads Time.time instead.
        /// </summary>
        private static void ScanFalls(float now)
        {
            // With nothing to watch, Finished is left untouched as well.
            if (KnownNpcs.Count == 0) return;
            Finished.Clear();
            foreach (KeyValuePair<int, NpcWatch> kv in KnownNpcs)
            {
                NpcWatch w = kv.Value;
                // Dead or dying NPCs are scheduled for removal, not just skipped, so they drop out
                // of KnownNpcs for good.
                if (w == null || w.Pm == null || !w.Pm.isAlive || w.Pm.isKilling) { Finished.Add(kv.Key); continue; }
                // Stagger and Downed handling already own these NPCs, so a second Downed record
                // must not be opened on top.
                if (Staggers.ContainsKey(kv.Key) || DownedMap.ContainsKey(kv.Key)) continue;
                // Grabbed and hung in the air is physical but NOT a fall - without this a held body with
                // "Brace" on trips the fall trigger the instant the grab's yank/velocity dump goes through
                if (Hangs.ContainsKey(kv.Key)) continue;
                // An exception from the exclusion check is swallowed, and the NPC is then examined
                // as usual.
                try { if (w.Pm != null && RagdollApi.IsExcluded(w.Pm)) { Finished.Add(kv.Key); continue; } } catch { }
                // When the root body cannot be found, the NPC is skipped for this pass only and
                // looked up again next call.
                if (w.Hips == null) { try { w.Hips = BodyOf(w.Pm, RootM); } catch { } if (w.Hips == null) continue; }
                Vector3 hv; try { hv = w.Hips.velocity; } catch { continue; }
                float vy = hv.y;
                // Horizontal speed uses only x and z. For example, a velocity of (4, -1, 3) gives
                // sp = 5.
                float sp = new Vector2(hv.x, hv.z).magnitude;
                bool trip = false;
                // The trip gate needs a slight descent, between 0.5 and 2.5 m/s, combined with
                // over 4.5 m/s of sideways speed. The example (4, -1, 3) passes it. A pure
                // horizontal slide with vy = 0 does not.
                if (vy > -2.5f && sp > 4.5f && vy < -0.5f) // barely any downward, plenty of sideways
                {
                    try
                    {
                        // This counts as a trip only when the hips' ground position lies farther
                        // from the line between the two ankles than 0.6 × FallDistance. With
                        // FallDistance at 0.5 that threshold is 0.3 m.
                        Rigidbody foot = BodyOf(w.Pm, AnkleL), other = BodyOf(w.Pm, AnkleR);
                        if (foot != null && other != null)
                            trip = DistPointSegment(new Vector2(w.Hips.position.x, w.Hips.position.z),
                                new Vector2(foot.position.x, foot.position.z),
                                new Vector2(other.position.x, other.position.z)) > FallDistance.Value * 0.6f;
                        else
                            trip = true; // no feet to measure against - the gate itself is the whole test
                    }
                    catch { trip = true; }
                }
                // Any NPC dropping faster than 2.5 m/s counts as falling whatever its horizontal
                // speed, so the trip test only adds cases.
                if (vy < -2.5f || trip)
                {
                    Rigidbody[] rbs = null; try { rbs = BodiesOf(w.Pm); } catch { }
                    // Without a body array there is nothing to writhe, so nothing is recorded.
                    if (rbs == null) continue;
                    if (DownedMap.Count > 64) DownedMap.Clear();
                    // Health stays null because no hit caused this fall. The record lasts 2.5 s,
                    // and the first writhe is jittered 0.15–0.3 s so that NPCs downed together
                    // don't move in lockstep.
                    DownedMap[kv.Key] = new Downed { Pm = w.Pm, Health = null, Bodies = rbs, Until = now + 2.5f,
                        NextWrithe = now + UnityEngine.Random.Range(0.15f, 0.3f), Landed = false };
                    // The puppet's own getup is switched off while the Downed record drives the
                    // body.
                    try { RagdollApi.SetGetupDisabled(w.Pm, true); } catch { }
                    // Only the first six passive falls are logged, to keep the log short.
                    if (_scanLogs < 6) { _scanLogs++; MelonLogger.Msg(trip
                        ? $"Passive brace: trip/shove at {sp:F1} m/s horizontal with no hit, arms out"
                        : $"Passive brace: hips falling at {vy:F1} m/s with no hit, arms out"); }
                    try { FlingArms(w.Pm, StaggerArmFling.Value); } catch { }
                }
            }
            // Removal waits until the loop is over because KnownNpcs was being enumerated.
            foreach (int id in Finished) KnownNpcs.Remove(id);

            try
            {
                // In WatchUp, x is the hips height and y is the time when the getup began.
                // Finished is cleared again here since the first pass has already used it.
                if (WatchUp.Count > 0)
                {
                    Finished.Clear();
                    float t = Time.time;
                    foreach (KeyValuePair<int, Vector2> kv in WatchUp)
                    {
                        bool gone = false;
                        try
                        {
                            NpcWatch nw; bool has = KnownNpcs.TryGetValue(kv.Key, out nw) && nw != null && nw.Pm != null;
                            bool alive = false; try { alive = has && nw.Pm.isAlive && !nw.Pm.isKilling; } catch { }
                            // An NPC that is unknown or dead is kept for 20 s from the getup start
                            // and dropped after that.
                            if (!has || !alive)
                            {
                                if (t - kv.Value.y > 20f) gone = true;
                            }
                            else
                            {
                                try { if (nw.Hips == null) nw.Hips = BodyOf(nw.Pm, RootM); } catch { }
                                if (nw.Hips != null)
                                {
                                    // The rise is measured against the height saved at the getup
                                    // start. For example, hips at 0.2 m rising to 0.6 m give +0.4
                                    // m, which is over 0.35 and counts as standing.
                                    float rise = nw.Hips.position.y - kv.Value.x;
                                    if (rise > 0.35f)
                                    {
                                        if (_standLogs < 40) { _standLogs++; MelonLogger.Msg($"Up: npc={kv.Key:X8} stood (+{rise:F2}m)"); }
                                        gone = true;
                                    }
                                    else if (t - kv.Value.y > 20f)
                                    {
                                        if (_standLogs < 40) { _standLogs++; MelonLogger.Msg($"Up: npc={kv.Key:X8} still down after 20s (+{rise:F2}m)"); }
                                        gone = true;
                                    }
                                }
                            }
                        }
                        catch { gone = true; }
                        // Ending the watch also clears the grab timestamp for that id.
                        if (gone) { try { GrabbedAt.Remove(kv.Key); } catch { } Finished.Add(kv.Key); }
                    }
                    foreach (int id in Finished) WatchUp.Remove(id);
                }
            }
            catch { }
        }

        /// <summary>
        /// Limits the wrist speed of every clutched, staggering or downed NPC and the hand of every
        /// hung one. A cap of zero or less disables it. Comparing squared magnitudes saves a square
        /// root per body.
        /// </summary>
        private static void CapHands()
        {
            float cap = HandSpeedCap.Value;
            if (cap <= 0f) return;
            float cap2 = cap * cap;
            foreach (KeyValuePair<int, Clutch> kv in Clutches)
            {
                Clutch c = kv.Value;
                CapOne(c.LeftHand, cap2, cap);
                CapOne(c.RightHand, cap2, cap);
            }
            foreach (KeyValuePair<int, Stagger> kv in Staggers)
            {
                Rigidbody[] rbs = kv.Value.Bodies;
                if (rbs == null) continue;
                // Assumes Bodies is a full muscle-indexed array such as BodiesOf returns. Null
                // wrist entries are tolerated by CapOne.
                CapOne(rbs[WristL], cap2, cap);
                CapOne(rbs[WristR], cap2, cap);
            }
            foreach (KeyValuePair<int, Downed> kv in DownedMap)
            {
                Rigidbody[] rbs = kv.Value.Bodies;
                if (rbs == null) continue;
                CapOne(rbs[WristL], cap2, cap);
                CapOne(rbs[WristR], cap2, cap);
            }
            foreach (KeyValuePair<int, Hang> kv in Hangs)
            {
                Hang h = kv.Value;
                if (h != null && h.Hand != null) CapOne(h.Hand, cap2, cap);
            }
        }

        // Caps one body's speed at HandSpeedCap, so no pull, kick or fling can hurl a hand and
        // stretch its joints.
        private static void CapOne(Rigidbody rb, float cap2, float cap)
        {
            if (rb == null) return;
            try
            {
                Vector3 v = rb.velocity;
                // Only the length of the velocity is clamped; its direction stays the same.
                if (v.sqrMagnitude > cap2) rb.velocity = v.normalized * cap;
            }
            catch { }
        }

        // Forces rather than setting velocity directly - velocity assignment is an instant jump that
        // the 45Hz fixed update has to fight every other frame, which reads as vibration. Force gets
        // integrated the same way gravity does, so a grip converges instead of oscillating. The braking
        // term keeps the hand from gaining speed inside one 45Hz interval at high acceleration
        private static void Pull(Rigidbody hand, Vector3 target, float mul = 1f)
        {
            // Drives a hand toward a target through acceleration forces. mul scales the pull
            // strength, and targets farther than 1.2 m are ignored.
            if (hand == null) return;
            Vector3 d = target - hand.position;
            float len = d.magnitude;
            if (len > 1.2f) return;
            // The extra 0.001 keeps the division finite when the hand sits exactly on the target.
            Vector3 dir = d / (len + 0.001f);
            try
            {
                float along = Vector3.Dot(hand.velocity, dir);
                // The wanted closing speed is six times the distance, clamped to 0.4–6 m/s. At 0.5
                // m that is 3 m/s; a hand already closing at 5 m/s is braked at (5−3)×10 = 20
                // m/s².
                float desired = Mathf.Clamp(len * 6f, 0.4f, 6f);
                if (along > desired)
                    hand.AddForce(-dir * (along - desired) * 10f, ForceMode.Acceleration);
                // Sideways drift gets damped at four times its speed, up to 30 m/s², so the hand
                // curves in rather than orbiting the target.
                Vector3 lateral = hand.velocity - dir * along;
                if (lateral.sqrMagnitude > 0.01f)
                    hand.AddForce(-lateral.normalized * Mathf.Min(lateral.magnitude * 4f, 30f), ForceMode.Acceleration);
            }
            catch { }
            if (len < 0.15f)
            {
                // Within reach the grip has ARRIVED - finish the curve instead of handing an
                // independently-solved arm a steer-back every poll, which is what reads as visible
                // convulsions. Damp velocity and hold position, bleeding off any creep
                try
                {
                    // Removes 12 × fixedDeltaTime of the velocity per step. At 1/45 s the hand
                    // keeps about 73% of its speed each step.
                    hand.velocity *= Mathf.Max(0f, 1f - 12f * Time.fixedDeltaTime);
                    // The holding pull is 35% strength and only applies beyond 2 cm, so a hand
                    // resting on the target gets no push.
                    if (len > 0.02f) hand.AddForce(dir * ClutchAcceleration.Value * 0.35f * mul, ForceMode.Acceleration);
                }
                catch { }
                return;
            }
            // The force ramps linearly up to full strength at 0.5 m. At 0.25 m it is half of
            // ClutchAcceleration × mul.
            float force = ClutchAcceleration.Value * mul * Mathf.Clamp01(len / 0.5f);
            hand.AddForce(dir * force, ForceMode.Acceleration);
        }

        // Only slows horizontal motion: braking vertical too would fight gravity and hold the foot airborne
        private static void BrakeFoot(Rigidbody foot, float rate)
        {
            if (foot == null || rate <= 0f) return;
            try
            {
                Vector3 v = foot.velocity;
                // Per-step horizontal retention. With rate 10 and a 1/45 s step, the foot keeps
                // about 78% of its x/z speed, and the value is clamped at 0 so a large rate can't
                // reverse the foot.
                float keep = Mathf.Max(0f, 1f - rate * Time.fixedDeltaTime);
                foot.velocity = new Vector3(v.x * keep, v.y, v.z * keep);
            }
            catch { }
        }

        // Fills in whichever hand, elbow and head bodies a clutch doesn't have yet
        private static void UpgradeClutch(Clutch c)
        {
            try
            {
                // Each lookup runs only while its field is still null, so calling this repeatedly
                // costs nothing once every body is filled.
                if (c == null || c.Pm == null) return;
                if (c.LeftHand == null) c.LeftHand = BodyOf(c.Pm, WristL);
                if (c.RightHand == null) c.RightHand = BodyOf(c.Pm, WristR);
                // The literal indices 11 and 14 go into the elbow fields as given.
                if (c.LeftElbow == null) c.LeftElbow = BodyOf(c.Pm, 11);
                if (c.RightElbow == null) c.RightElbow = BodyOf(c.Pm, 14);
                if (c.HeadBody == null) c.HeadBody = BodyOf(c.Pm, HeadM);
            }
            catch { }
        }

        // Pulls an elbow after its hand, more weakly than Pull and fading in over the last 0.5 m,
        // so the arm follows the hand instead of fighting it.
        private static void PullHalf(Rigidbody elbow, Vector3 target, float mul = 1f)
        {
            if (elbow == null) return;
            try
            {
                Vector3 toTarget = target - elbow.position;
                float len = toTarget.magnitude;
                // Within 5 cm nothing is done, so the elbow isn't jittered around a target it has
                // already reached.
                if (len < 0.05f || len > 1.2f) return;
                Vector3 dir = toTarget / (len + 0.001f);
                float along = Vector3.Dot(elbow.velocity, dir);
                float desired = Mathf.Clamp(len * 6f, 0.4f, 6f);
                if (along > desired)
                    elbow.AddForce(-dir * (along - desired) * 10f, ForceMode.Acceleration);
                // The elbow gets 30% of the hand's pull and the same 0.5 m ramp, plus the same
                // overspeed brake as Pull.
                float force = ClutchAcceleration.Value * mul * 0.3f * Mathf.Clamp01(len / 0.5f);
                elbow.AddForce(dir * force, ForceMode.Acceleration);
            }
            catch { }
        }

        /// <summary>
        /// Sets a target factor on the muscle weight plus easing speeds; ProcessScales does the
        /// actual change. The puppet's Scales entry is keyed by instance id and created on first
        /// use. When the map passes 256 entries it is emptied, and any easing already in progress
        /// is dropped along with it.
        /// </summary>
        private static void ScaleMuscle(PuppetMaster pm, int idx, float factor, float upSpeed, float downSpeed)
        {
            int id = pm.GetInstanceID();
            Scales s;
            if (!ScaleMap.TryGetValue(id, out s))
            {
                if (ScaleMap.Count > 256) ScaleMap.Clear();
                s = new Scales(pm);
                ScaleMap[id] = s;
            }
            // Captured once per muscle, ever - restored on release so the NPC goes back to exactly
            // how this puppet was authored, not to some assumed-generic value
            if (float.IsNaN(s.Original[idx]))
            {
                Muscle m = MuscleOf(pm, idx);
                // A missing muscle returns before any target is recorded, so the call has no
                // effect.
                if (m == null) return;
                s.Original[idx] = m.props.muscleWeight;
            }
            // The factor multiplies the captured original. Up and Down are shared by the muscle
            // and mapping weights of one index, so a later call on either one overwrites the
            // speeds for both.
            s.Target[idx] = factor;
            s.Up[idx] = upSpeed;
            s.Down[idx] = downSpeed;
        }

        // Mapping weight is how strongly a muscle follows the animated pose; lowering it lets the body
        // carry its motion as mass rather than springing back to the pose.
        private static void ScaleMapWeight(PuppetMaster pm, int idx, float factor, float upSpeed, float downSpeed)
        {
            // The same as ScaleMuscle, except it targets mappingWeight and captures its original
            // separately.
            int id = pm.GetInstanceID();
            Scales s;
            if (!ScaleMap.TryGetValue(id, out s))
            {
                if (ScaleMap.Count > 256) ScaleMap.Clear();
                s = new Scales(pm);
                ScaleMap[id] = s;
            }
            if (float.IsNaN(s.OriginalMap[idx]))
            {
                Muscle m = MuscleOf(pm, idx);
                if (m == null || m.props == null) return;
                s.OriginalMap[idx] = m.props.mappingWeight;
            }
            s.TargetMap[idx] = factor;
            s.Up[idx] = upSpeed;
            s.Down[idx] = downSpeed;
        }

        // Mapping-only counterpart to ReleaseMuscle.
        private static void ReleaseMapWeight(PuppetMaster pm, int idx)
        {
            if (pm == null) return;
            Scales s;
            // Only the target changes. ProcessScales eases back at the Up speed and eventually
            // drops the entry. When the puppet has no entry, nothing happens.
            if (ScaleMap.TryGetValue(pm.GetInstanceID(), out s)) s.TargetMap[idx] = 1f;
        }

        private static void ReleaseMuscle(PuppetMaster pm, int idx)
        {
            if (pm == null) return;
            Scales s;
            // Returns the muscle-weight target to 1 and leaves the mapping weight as it is.
            if (ScaleMap.TryGetValue(pm.GetInstanceID(), out s)) s.Target[idx] = 1f;
        }

        /// <summary>
        /// Keyed by PuppetMaster instance id. Entries appear through ScaleMuscle or ScaleMapWeight
        /// and are removed by ProcessScales.
        /// </summary>
        private static readonly Dictionary<int, Scales> ScaleMap = new Dictionary<int, Scales>();

        // Per-puppet muscle and mapping weights, eased from their authored values toward a target factor
        private sealed class Scales
        {
            /// <summary>
            /// Original and OriginalMap hold NaN until a value is captured, and ProcessScales skips
            /// those indices. Factor and FactorMap are the current eased multipliers. LastSet
            /// records the last value written, for the overwrite check.
            /// </summary>
            public PuppetMaster Pm;
            public float[] Original = new float[MuscleCount];
            public float[] Factor = new float[MuscleCount];
            public float[] Target = new float[MuscleCount];
            public float[] Up = new float[MuscleCount];
            public float[] Down = new float[MuscleCount];
            public float[] LastSet = new float[MuscleCount];
            public float[] OriginalMap = new float[MuscleCount];
            public float[] FactorMap = new float[MuscleCount];
            public float[] TargetMap = new float[MuscleCount];
            public float[] LastSetMap = new float[MuscleCount];

            /// <summary>
            /// Each index starts at factor 1 with the target at 1, recovering at 2 per second and
            /// dropping at 4 per second in factor units.
            /// </summary>
            public Scales(PuppetMaster pm)
            {
                Pm = pm;
                for (int idx = 0; idx < MuscleCount; idx++)
                {
                    Original[idx] = float.NaN;
                    LastSet[idx] = float.NaN;
                    Factor[idx] = 1f;
                    Target[idx] = 1f;
                    Up[idx] = 2f;
                    Down[idx] = 4f;
                    OriginalMap[idx] = float.NaN;
                    FactorMap[idx] = 1f;
                    TargetMap[idx] = 1f;
                    LastSetMap[idx] = float.NaN;
                }
            }
        }

        /// <summary>
        /// Aims every muscle and mapping weight back at 1 and sets a release speed of 3. Down is
        /// left as it was, but it goes unused while factors rise.
        /// </summary>
        private static void ReleaseAllScales(PuppetMaster pm)
        {
            if (pm == null) return;
            try
            {
                Scales s;
                if (ScaleMap.TryGetValue(pm.GetInstanceID(), out s))
                    for (int idx = 0; idx < MuscleCount; idx++)
                    {
                        s.Target[idx] = 1f; s.TargetMap[idx] = 1f; s.Up[idx] = 3f; // release speed, quicker than engage
                    }
            }
            catch { }
        }

        private static void ReleaseLeg(Stagger s)
        {
            foreach (int idx in s.SwingLeft ? LegMusclesL : LegMusclesR)
                ReleaseMuscle(s.Pm, idx);
        }

        // How hard one foot's planted grip holds back against the floor. The leg that was hit holds
        // at 0.6, so it gives under the body's weight; the other holds fully. Every step taken also
        // shaves the hold back slightly, floored so an extended stagger still drags.
        private static float StanceGrip(Stagger s, bool stanceIsLeft)
        {
            // An example: stance on the left, hit region LegL, and 5 steps gives 0.6 × max(0.6,
            // 0.8) = 0.48. From 10 steps on the step term stays at 0.6. A Steps value of −2 counts
            // as zero steps, so it causes no reduction.
            float g;
            if (stanceIsLeft && s.Region == MuscleRegion.LegL) g = 0.6f;
            else if (!stanceIsLeft && s.Region == MuscleRegion.LegR) g = 0.6f;
            else g = 1f;
            return g * Mathf.Max(0.6f, 1f - Mathf.Max(0, s.Steps) * 0.04f);
        }

        /// <summary>
        /// Runs once per fixed step and moves each captured weight toward its target. It writes
        /// muscleWeight and mappingWeight to the muscle directly, then removes entries that are
        /// finished.
        /// </summary>
        private static void ProcessScales()
        {
            if (ScaleMap.Count == 0) return;
            Finished.Clear();
            float dt = Time.fixedDeltaTime;
            foreach (KeyValuePair<int, Scales> kv in ScaleMap)
            {
                Scales s = kv.Value;
                // When the puppet is dead, every captured original is written back and the entry
                // is removed, so a corpse keeps its authored weights.
                if (s.Pm == null || !s.Pm.isAlive)
                {
                    try
                    {
                        if (s.Pm != null)
                            for (int idx = 0; idx < MuscleCount; idx++)
                            {
                                Muscle m = MuscleOf(s.Pm, idx);
                                if (m == null) continue;
                                if (!float.IsNaN(s.Original[idx])) m.props.muscleWeight = s.Original[idx];
                                if (!float.IsNaN(s.OriginalMap[idx])) m.props.mappingWeight = s.OriginalMap[idx];
                            }
                    }
                    catch { }
                    Finished.Add(kv.Key);
                    continue;
                }
                bool reached = true;
                for (int idx = 0; idx < MuscleCount; idx++)
                {
                    // Indices that were never captured are left alone entirely, so muscles nobody
                    // scaled keep whatever values they have.
                    if (float.IsNaN(s.Original[idx]) && float.IsNaN(s.OriginalMap[idx])) continue;
                    Muscle m = MuscleOf(s.Pm, idx);
                    if (m == null) continue;
                    if (!float.IsNaN(s.Original[idx]))
                    {
                        // A diagnostic that runs at most four times. It compares what the chest
                        // was set to last step with what it reads now, to detect whether something
                        // else rewrites the weight between steps.
                        if (_propLogs < 4 && idx == ChestM && !float.IsNaN(s.LastSet[idx]) && s.Target[idx] < 0.99f)
                        {
                            _propLogs++;
                            float read = m.props.muscleWeight;
                            MelonLogger.Msg($"Muscle strength check (chest): set {s.LastSet[idx]:F2} last frame, reads {read:F2} now -> {(Mathf.Abs(read - s.LastSet[idx]) < 0.02f ? "the game leaves it alone" : "THE GAME OVERWRITES IT")}");
                        }
                        float tgt = s.Target[idx];
                        // Decreases use Down and increases use Up. With Factor at 1, a target of
                        // 0.3, Down of 4 and a 1/45 s step, each step moves about 0.089, so the
                        // target is reached in roughly eight steps.
                        float sp = tgt < s.Factor[idx] ? s.Down[idx] : s.Up[idx];
                        s.Factor[idx] = Mathf.MoveTowards(s.Factor[idx], tgt, sp * dt);
                        // The written weight is always the authored original times the factor, so
                        // scaling never compounds from step to step.
                        float ns = s.Original[idx] * s.Factor[idx];
                        m.props.muscleWeight = ns;
                        s.LastSet[idx] = ns;
                        // An entry stays alive as long as any factor or target is below 0.999. A
                        // target that is held low keeps the muscle scaled indefinitely.
                        if (s.Factor[idx] < 0.999f || tgt < 0.999f) reached = false;
                    }
                    if (!float.IsNaN(s.OriginalMap[idx]))
                    {
                        // The same overwrite check as above, for the mapping weight at index 1.
                        if (_mapLogs < 4 && idx == 1 && !float.IsNaN(s.LastSetMap[idx]) && s.TargetMap[idx] < 0.99f)
                        {
                            _mapLogs++;
                            float readMap = m.props.mappingWeight;
                            MelonLogger.Msg($"Muscle mapping check (leg): set {s.LastSetMap[idx]:F2} last frame, reads {readMap:F2} now -> {(Mathf.Abs(readMap - s.LastSetMap[idx]) < 0.02f ? "the game leaves it alone" : "THE GAME OVERWRITES IT")}");
                        }
                        float tg = s.TargetMap[idx];
                        float spm = tg < s.FactorMap[idx] ? s.Down[idx] : s.Up[idx];
                        s.FactorMap[idx] = Mathf.MoveTowards(s.FactorMap[idx], tg, spm * dt);
                        float ns = s.OriginalMap[idx] * s.FactorMap[idx];
                        m.props.mappingWeight = ns;
                        s.LastSetMap[idx] = ns;
                        if (s.FactorMap[idx] < 0.999f || tg < 0.999f) reached = false;
                    }
                }
                // Once all factors are back at 1, the exact originals are written to remove
                // rounding drift, and the entry is dropped. A later ScaleMuscle call then captures
                // the originals again.
                if (reached)
                {
                    for (int idx = 0; idx < MuscleCount; idx++)
                    {
                        if (float.IsNaN(s.Original[idx]) && float.IsNaN(s.OriginalMap[idx])) continue;
                        Muscle m = MuscleOf(s.Pm, idx);
                        if (m == null) continue;
                        if (!float.IsNaN(s.Original[idx])) m.props.muscleWeight = s.Original[idx];
                        if (!float.IsNaN(s.OriginalMap[idx])) m.props.mappingWeight = s.OriginalMap[idx];
                    }
                    Finished.Add(kv.Key);
                }
            }
            foreach (int id in Finished) ScaleMap.Remove(id);
        }

        private static Muscle MuscleOf(PuppetMaster pm, int muscleIndex)
        {
            // Returns null when the index is out of range, muscles is missing, or the access
            // throws for any other reason.
            try { return pm.muscles[muscleIndex]; } catch { return null; }
        }

        private static Rigidbody BodyOf(PuppetMaster pm, int muscleIndex)
        {
            try
            {
                Muscle m = pm.muscles[muscleIndex];
                if (m == null) return null;
                Transform t = m.transform;
                if (t == null) return null;
                Rigidbody rb = t.GetComponent<Rigidbody>();
                // When the muscle's own transform has no Rigidbody, the closest one up the
                // hierarchy is used.
                return rb != null ? rb : t.GetComponentInParent<Rigidbody>();
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Couldn't get body for muscle {muscleIndex}: {e.Message}");
                return null;
            }
        }

        private static Rigidbody[] BodiesOf(PuppetMaster pm)
        {
            try
            {
                // The array always has MuscleCount slots. Slots where no body was found hold null,
                // so callers check each element before using it.
                Rigidbody[] arr = new Rigidbody[MuscleCount];
                for (int idx = 0; idx < MuscleCount; idx++) arr[idx] = BodyOf(pm, idx);
                return arr;
            }
            catch { return null; }
        }
    }
}
