/*
 * Runs the physics-tick behaviour for every NPC the mod is tracking, working through per-NPC
 * dictionaries keyed the same way: delayed unsnap and counter pushes, wound clutches, staggers,
 * animator thaws, downed (floor) states, and held-back hangs. Each pass walks its dictionary,
 * collects finished keys into the shared Finished list and removes them only after the loop, since
 * a Dictionary cannot change while it is being enumerated. The passes read each other's state:
 * clutches stay alive while DownedMap holds the NPC, a downed NPC can start or extend a clutch,
 * and every pass looks up the stagger entry for bracing or body access. Per-NPC work is wrapped in
 * try blocks, so a failing entry is skipped and the remaining entries still run. After the passes,
 * muscle scaling and hand capping run on every tick, and fall scanning runs on every eighth tick.
 */
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow.PuppetMasta;

namespace EuphoriaLite
{
    public partial class EuphoriaLiteMod : MelonLoader.MelonMod
    {
        public override void OnFixedUpdate()
        {
            // Read once so every pass in this tick compares deadlines against the same time.
            float now = Time.time;

            // unsnap: one time push on the REAL puppet body after the reaction pose ends.
            if (UnSnaps.Count > 0)
            {
                // Finished is shared by all passes, so it is cleared at the start of each one.
                Finished.Clear();
                foreach (var kv in UnSnaps)
                {
                    var u = kv.Value;
                    // An entry that is not yet due stays in the dictionary and is checked again
                    // next tick.
                    if (u == null || now < u.Due) continue;
                    // The key is marked finished before the push is tried, so a due unsnap fires
                    // at most once, even if the puppet turns out to be gone or the push throws.
                    Finished.Add(kv.Key);
                    try
                    {
                        // The bodies come from the stagger entry for the same key, so an unsnap
                        // whose stagger has already ended is dropped without any push.
                        if (!Staggers.TryGetValue(kv.Key, out var s) || s.Pm == null || !s.Pm.isAlive) continue;
                        // The push scales with the stored Kick times the configured ratio.
                        // For example, a Kick of 0.5 with a ratio of 0.4 gives each body 0.2 of its
                        // usual kick.
                        float f = u.Kick * UnSnapRatio.Value;
                        // VelocityChange ignores mass. Each body's change is Dir times the
                        // configured kick for that body, times the per-body multiplier stored on
                        // the entry, times f.
                        if (s.Bodies[RootM] != null) s.Bodies[RootM].AddForce(u.Dir * HipsKick.Value * u.HipsM * f, ForceMode.VelocityChange);
                        if (s.Bodies[ChestM] != null) s.Bodies[ChestM].AddForce(u.Dir * ChestKick.Value * u.ChestM * f, ForceMode.VelocityChange);
                        if (s.Bodies[HeadM] != null) s.Bodies[HeadM].AddForce(u.Dir * HeadKick.Value * u.HeadM * f, ForceMode.VelocityChange);
                    }
                    catch { }
                }
                // Removal happens after the loop because entries cannot be removed while the
                // dictionary is being enumerated.
                foreach (var k in Finished) UnSnaps.Remove(k);
            }

            // counter movement: one time push on the hips once it is due.
            if (Counters.Count > 0)
            {
                // Same due-then-fire pattern as the unsnap pass, except that only the hips are
                // pushed, scaled by CounterRatio.
                Finished.Clear();
                foreach (var kv in Counters)
                {
                    var u = kv.Value;
                    if (u == null || now < u.Due) continue;
                    Finished.Add(kv.Key);
                    try
                    {
                        if (!Staggers.TryGetValue(kv.Key, out var s) || s.Pm == null || !s.Pm.isAlive) continue;
                        // For example, a Kick of 0.5 with a CounterRatio of 0.3 gives the hips
                        // 0.15 of HipsKick times HipsM.
                        float f = u.Kick * CounterRatio.Value;
                        if (s.Bodies[RootM] != null) s.Bodies[RootM].AddForce(u.Dir * HipsKick.Value * u.HipsM * f, ForceMode.VelocityChange);
                    }
                    catch { }
                }
                foreach (var k in Finished) Counters.Remove(k);
            }

            // clutch: the hands reach for the wound while not bracing, the grip loosening over time
            if (Clutches.Count > 0)
            {
                Finished.Clear();
                foreach (var kv in Clutches)
                {
                    var c = kv.Value;
                    bool dead = false;
                    // A puppet that throws while it is being read counts as dead.
                    try { dead = c.Pm == null || !c.Pm.isAlive; } catch { dead = true; }
                    // The clutch ends when the puppet is dead, the wound target is gone, or its
                    // time window has passed.
                    if (dead || c.Target == null || now >= c.Until)
                    {
                        // keep the clutch while a knockdown is still running
                        bool downed = false;
                        // While a knockdown is still timed to run, the expired clutch is not
                        // removed; continue still skips the pulls for this tick, so it only stays
                        // in the dictionary to be extended or restarted.
                        try { downed = DownedMap.TryGetValue(kv.Key, out var dr) && dr != null && dr.Pm != null && now < dr.Until; } catch { }
                        if (!downed) Finished.Add(kv.Key);
                        continue;
                    }
                    bool braced = false;
                    try
                    {
                        // A bracing stagger blocks the reach further down, but the grip, hand
                        // stiffness and mapping updates still run.
                        if (Staggers.TryGetValue(kv.Key, out var sg) && sg != null && sg.Bracing) braced = true;
                    }
                    catch { }
                    // grip loosens over the clutch window
                    float grip = Mathf.Clamp01((now - c.DelayUntil) / Mathf.Max(0.05f, c.Until - c.DelayUntil));
                    // Hold moves from Loosen toward 0.45 as the grip grows. With Loosen 0.15 and
                    // grip 0.5, hold is 0.3, and before DelayUntil it is exactly Loosen.
                    float hold = Mathf.Lerp(c.Loosen, 0.45f, grip);
                    // hand strength follows the grip
                    if (c.Health != null)
                    {
                        // The arm's stun level is set only for a side whose hand body exists.
                        if (c.LeftHand != null) RagdollOnHit.RagdollApi.SetLimbStun(c.Health, RagdollOnHit.MuscleRegion.ArmL, hold);
                        if (c.RightHand != null) RagdollOnHit.RagdollApi.SetLimbStun(c.Health, RagdollOnHit.MuscleRegion.ArmR, hold);
                    }
                    // keep the mapping held while downed
                    if (DownedMap.TryGetValue(kv.Key, out var dwn) && dwn.Bodies != null && now < dwn.Until)
                    {
                        // While the NPC is downed, the mapping is reasserted every tick at 0.6
                        // alongside the clutch.
                        try { RagdollOnHit.RagdollApi.HoldMapping(c.Pm, 0.6f); } catch { }
                    }
                    // The reach starts only once the delay has passed, and only while the NPC is
                    // not bracing.
                    if (!braced && now >= c.DelayUntil && c.Target != null)
                    {
                        Vector3 pt;
                        // A local point follows the wound as the target body moves and rotates. If
                        // the transform lookup throws, the body's centre is used instead.
                        try { pt = c.HasLocal ? c.Target.transform.TransformPoint(c.LocalPoint) : c.Target.position; }
                        catch { pt = c.Target.position; }
                        // pt2 defaults to the first point, so a failed or missing second target
                        // leaves both hands aimed at the same spot.
                        Vector3 pt2 = pt;
                        bool hasSplit = false;
                        try { hasSplit = c.Split && c.Target2 != null; } catch { hasSplit = false; }
                        if (hasSplit)
                        {
                            try { pt2 = c.HasLocal2 ? c.Target2.transform.TransformPoint(c.LocalPoint2) : c.Target2.position; }
                            catch
                            {
                                // Falls back first to the second body's centre, then to the first
                                // touch point.
                                try { pt2 = c.Target2.position; } catch { pt2 = pt; }
                            }
                        }

                        bool down = false;
                        // Down follows DownedMap's own timer, independent of the clutch window.
                        try { down = DownedMap.TryGetValue(kv.Key, out var dwn2) && now < dwn2.Until; } catch { }
                        Vector3 tgtL = pt + c.OffsetL;
                        // With a split wound the right hand goes to the second point, otherwise
                        // both hands share pt, each with its own offset.
                        Vector3 tgtR = (hasSplit ? pt2 : pt) + c.OffsetR;

                        // On the floor the hands are lifted 4 cm, so they aim just above the wound
                        // rather than into it.
                        if (down)
                        {
                            // lift the pair a little
                            if (!hasSplit)
                            {
                                // single touch point: spread the hands along the body's right axis
                                Vector3 side = Vector3.zero;
                                try
                                {
                                    Vector3 right = c.Pm != null ? c.Pm.transform.right : Vector3.right;
                                    right.y = 0f;
                                    // The right axis is flattened to horizontal and used only if
                                    // it is longer than 0.1, so a body lying with its right axis
                                    // near vertical gets no spread. The hands then end up 22 cm
                                    // apart.
                                    if (right.sqrMagnitude > 0.01f) side = right.normalized * 0.11f;
                                }
                                catch { }
                                tgtL += Vector3.up * 0.04f - side;
                                tgtR += Vector3.up * 0.04f + side;
                            }
                            else
                            {
                                // Two separate points already keep the hands apart, so only the
                                // lift is applied.
                                tgtL += Vector3.up * 0.04f;
                                tgtR += Vector3.up * 0.04f;
                            }
                            // push each hand 10cm outward from the hips, horizontally
                            try
                            {
                                // BodyOf(c.Pm, RootM) gives the hips. If there is no puppet, the wound
                                // point stands in for it.
                                Vector3 hips = c.Pm != null ? BodyOf(c.Pm, RootM).position : pt;
                                // The outward push applies only when the hand is more than 10 cm
                                // from the hips horizontally (a squared length of 0.01), which
                                // avoids normalising a near-zero vector.
                                if (c.LeftHand != null)
                                {
                                    Vector3 d = c.LeftHand.position - hips;
                                    d.y = 0f;
                                    if (d.sqrMagnitude > 0.01f) tgtL += d.normalized * 0.1f;
                                }
                                if (c.RightHand != null)
                                {
                                    Vector3 d = c.RightHand.position - hips;
                                    d.y = 0f;
                                    if (d.sqrMagnitude > 0.01f) tgtR += d.normalized * 0.1f;
                                }
                            }
                            catch { }
                        }

                        // standing with a local touch point: lean the targets forward, fading with the grip
                        Vector3 goHome = Vector3.zero;
                        bool lean = false;
                        // Leaning applies only while standing and only when a local touch point
                        // was recorded for the target in use.
                        try { lean = !down && (c.HasLocal || hasSplit && c.HasLocal2); } catch { lean = false; }
                        if (lean)
                        {
                            Vector3 fwd = Vector3.forward;
                            try
                            {
                                Vector3 f = c.Pm.transform.forward;
                                f.y = 0f;
                                // The forward vector is flattened, and if that leaves it too
                                // short, world forward is kept.
                                if (f.sqrMagnitude > 0.01f) fwd = f.normalized;
                            }
                            catch { }
                            // The lean fades as the grip loosens: 0.22 m at grip 0, 0.11 m at grip
                            // 0.5, none at grip 1.
                            goHome = fwd * (0.22f * (1f - grip));
                        }
                        // the downed pair is the strong one
                        Pull(c.LeftHand, tgtL + goHome, down ? 1.7f : 1f);
                        Pull(c.RightHand, tgtR + goHome, down ? 1.7f : 1f);
                        if (!down)
                        {
                            // Elbows are guided toward the same targets only when standing.
                            PullHalf(c.LeftElbow, tgtL + goHome, 1.0f);
                            PullHalf(c.RightElbow, tgtR + goHome, 1.0f);
                        }

                        // verify a few times while downed: how far are the hands from their targets?
                        if (down && _clutchDbg < 6)
                        {
                            try
                            {
                                _clutchDbg++;
                                // -1 marks a missing hand in the log.
                                float dlL = c.LeftHand != null ? (c.LeftHand.position - tgtL).magnitude : -1f;
                                float dlR = c.RightHand != null ? (c.RightHand.position - tgtR).magnitude : -1f;
                                float sp = 0f;
                                // Speed comes from the left hand when it exists, otherwise from
                                // the right hand, otherwise it stays 0.
                                try { sp = c.LeftHand != null ? c.LeftHand.velocity.magnitude : (c.RightHand != null ? c.RightHand.velocity.magnitude : 0f); } catch { }
                                MelonLogger.Msg(
                                    $"Floor clutch: L={dlL:F2}m R={dlR:F2}m handSpeed={sp:F1}m/s " +
                                    $"braced={braced} hold={hold:F2} left={(c.Until - now):F1}s");
                            }
                            catch { }
                        }

                        // draw the head toward the grip
                        if (c.HeadBody != null)
                        {
                            // The head aims at the midpoint of a split wound, or at the single
                            // touch point.
                            Vector3 mid = hasSplit ? (pt + pt2) * 0.5f : pt;
                            Vector3 dr = mid - c.HeadBody.position;
                            float di = dr.magnitude;
                            // The head is drawn only when it is between 0.1 m and 1.2 m from the
                            // grip, so it neither jitters right on top of it nor reaches across
                            // the body.
                            if (di > 0.1f && di < 1.2f)
                            {
                                // Halving the vertical part before normalising tilts the direction
                                // toward horizontal. The 0.001 avoids a divide by zero.
                                dr.y *= 0.5f;
                                c.HeadBody.AddForce((dr / (dr.magnitude + 0.001f)) * ClutchAcceleration.Value * 0.14f, ForceMode.Acceleration);
                            }
                        }
                    }
                }
                // The clutch pass runs before the stagger pass, so a stagger removed below can
                // still lift the bracing block on this same tick.
                foreach (var k in Finished) Clutches.Remove(k);
            }

            if (Staggers.Count > 0)
            {
                Finished.Clear();
                // UpdateStagger returns true once that stagger is finished.
                foreach (var kv in Staggers)
                    if (UpdateStagger(kv.Value, now)) Finished.Add(kv.Key);
                foreach (var k in Finished) Staggers.Remove(k);
            }

            // animator thaw: ramp the mecanim speed back to normal within its window
            if (Thaws.Count > 0)
            {
                Finished.Clear();
                foreach (var kv in Thaws)
                {
                    var t = kv.Value;
                    bool done = true;
                    try
                    {
                        // Uses Time.time, which equals now within this call. A null animator, a
                        // window that has already closed, or an exception all leave done true, so
                        // the entry is dropped.
                        if (t.Anim != null && Time.time < t.Until)
                        {
                            // The speed moves toward the target by at most 2 per second. At a 0.02
                            // s fixed step that is 0.04 per tick, so going from 0 to 1 takes 25
                            // ticks, or 0.5 s.
                            float sp = Mathf.MoveTowards(t.Anim.speed, t.To, Time.fixedDeltaTime / 0.5f);
                            t.Anim.speed = sp;
                            // The entry ends as soon as the speed reaches its target, even if the
                            // window is still open.
                            done = Mathf.Approximately(sp, t.To);
                        }
                    }
                    catch { }
                    if (done) Finished.Add(kv.Key);
                }
                foreach (var k in Finished) Thaws.Remove(k);
            }

            // downed: pinning, writhe impulses + the timeout getup (restores what we changed)
            if (DownedMap.Count > 0 && (WritheForce.Value > 0f || BraceForce.Value > 0f))
            {
                Finished.Clear();
                foreach (var kv in DownedMap)
                {
                    var d = kv.Value;
                    // re-freeze the mecanim every tick
                    try { if (d.HasAnim && d.Anim != null) d.Anim.speed = 0f; } catch { }
                    // The downed state ends on death, on the kill sequence, or when its timer runs
                    // out. A last stand can still renew the timer instead.
                    if (d.Pm == null || !d.Pm.isAlive || d.Pm.isKilling || now >= d.Until)
                    {
                        // last stand: the fall is extended by 3s per roll, up to the roll limit
                        bool resurge = false;
                        try
                        {
                            if (d.Pm != null && d.Pm.isAlive && !d.Pm.isKilling && UsesLastStand(d.Pm, d.Health))
                            {
                                // A roll limit of zero or less means rolls are unlimited.
                                // Otherwise, with a limit of 3, the fall can be extended three
                                // times.
                                if (LastStandMaxRolls.Value <= 0 || d.Rolls < LastStandMaxRolls.Value)
                                {
                                    d.Rolls++;
                                    d.Until = now + 3f;
                                    // A short writhe delay is set so the renewed fall starts
                                    // moving soon.
                                    d.NextWrithe = now + UnityEngine.Random.Range(0.15f, 0.3f);
                                    resurge = true;
                                    // extend the running clutch, or start one on the wound
                                    try
                                    {
                                        if (Clutches.TryGetValue(kv.Key, out var cL))
                                            ExtendClutch(cL, now + 3f);
                                        else if (Enabled.Value && d.Region != RagdollOnHit.MuscleRegion.Foot)
                                        {
                                            // The clutch body follows the wounded region: LegL
                                            // uses AnkleL, LegR uses AnkleR, Head uses RootM, and
                                            // every other region uses ChestM. A Foot region starts
                                            // no clutch.
                                            int bi = d.Region == RagdollOnHit.MuscleRegion.LegL ? AnkleL
                                                : d.Region == RagdollOnHit.MuscleRegion.LegR ? AnkleR
                                                : d.Region == RagdollOnHit.MuscleRegion.Head ? RootM : ChestM;
                                            var mb = d.Bodies != null && bi >= 0 && bi < d.Bodies.Length
                                                ? d.Bodies[bi] : null;
                                            if (mb != null)
                                            {
                                                // A new clutch is started as a Wounded-tier hit on
                                                // that body, then stretched to last at least as long
                                                // as the renewed fall.
                                                StartClutch(new RagdollOnHit.NpcHitInfo
                                                {
                                                    Puppet = d.Pm, Health = d.Health, Region = d.Region,
                                                    Body = mb, MuscleIndex = bi,
                                                    Tier = RagdollOnHit.HitTier.Wounded
                                                }, true);
                                                if (Clutches.TryGetValue(kv.Key, out var cD))
                                                    cD.Until = Mathf.Max(cD.Until, now + 3f);
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                        if (resurge)
                        {
                            // _standLogs caps these messages at 40 for the whole session. The key
                            // is printed as eight hex digits and the health as a percentage.
                            if (_standLogs < 40) { _standLogs++; MelonLogger.Msg($"Last stand rolls npc={kv.Key:X8} (hp={HpFraction(d.Health) * 100f:F0}%, #{d.Rolls})"); }
                        }
                        else
                        {
                        // getup window closed: allow the getup again
                        bool unlocked = false;
                        // Getup is re-enabled first, and the result is logged as ok or FAILED.
                        try { unlocked = RagdollOnHit.RagdollApi.SetGetupDisabled(d.Pm, false); }
                        catch { }
                        if (_standLogs < 40) { _standLogs++; MelonLogger.Msg($"Downed ends npc={kv.Key:X8}, getup allowed (hp={HpFraction(d.Health) * 100f:F0}%) unlock={(unlocked ? "ok" : "FAILED")}"); }
                        // let the mecanim go again at its normal speed
                        try { if (d.HasAnim && d.Anim != null) RestoreAnimSpeed(d.Anim, d.AnimSpeed); }
                        catch { }
                        // joints back to stiff
                        try { ReleaseAllScales(d.Pm); } catch { }
                        // record the getup start for the watch
                        try
                        {
                            // The watch map is cleared completely once it grows past 64 entries,
                            // which keeps it bounded.
                            if (WatchUp.Count > 64) WatchUp.Clear();
                            float y0 = 0f;
                            try { if (d.Bodies != null && d.Bodies[RootM] != null) y0 = d.Bodies[RootM].position.y; } catch { }
                            // Stores the hips height (0 if unknown) and the time the getup
                            // started.
                            WatchUp[kv.Key] = new Vector2(y0, now);
                        }
                        catch { }
                        // Only a real end is finished. A renewed last stand stays in DownedMap.
                        Finished.Add(kv.Key);
                        }
                        continue;
                    }

                    // log gate: at most one log line per half second
                    bool logTick = false;
                    try
                    {
                        // The tick number changes every half second. For example, now 10.3 gives
                        // 20 and now 10.6 gives 21.
                        int tick = (int)(now * 2f);
                        // _spamTick is shared by all downed NPCs, so in each new half-second only
                        // the first NPC processed gets logTick.
                        if (tick != _spamTick)
                        {
                            _spamTick = tick;
                            logTick = true;
                        }
                    }
                    catch { }
                    // At most six of these readouts are logged overall, each in a different
                    // half-second slot.
                    if (_floorLogs < 6 && (int)(now * 2f) != _floorLastTick)
                    {
                        _floorLastTick = (int)(now * 2f);
                        _floorLogs++;
                        try
                        {
                            // -1 marks a value that could not be read.
                            float master = -1f;
                            float map = -1f;
                            float leg = -1f;
                            try { master = d.Pm.muscleWeight; } catch { }
                            try { map = d.Pm.mappingWeight; } catch { }
                            try
                            {
                                Muscle m1 = d.Pm.muscles[1];
                                if (m1 != null && m1.props != null) leg = m1.props.muscleWeight;
                            }
                            catch { }
                            float hipsH = -1f;
                            try
                            {
                                if (d.Bodies != null && d.Bodies[RootM] != null && d.Bodies[AnkleL] != null)
                                    hipsH = d.Bodies[RootM].position.y - d.Bodies[AnkleL].position.y;
                            }
                            catch { }
                            MelonLogger.Msg($"Floor truth: master={master:F2} map={map:F2} leg={leg:F2} hipsH={hipsH:F2} clutch={(Clutches.ContainsKey(kv.Key) ? "YES" : "no")} left={Mathf.Max(0f, d.Until - now):F0}s");
                        }
                        catch { }
                    }

                    // keep the body limp and pinned to the floor
                    try
                    {
                        // The mapping weight is read before it is written, to see whether last
                        // tick's 0.3 is still in place. A reading below 0.5 is logged as STICKS,
                        // anything else as the game fighting it.
                        float preMap = -1f;
                        try { preMap = d.Pm.mappingWeight; } catch { }
                        // Mapping weight is forced to 0.3 every tick while downed.
                        if (d.Pm != null) d.Pm.mappingWeight = 0.3f;
                        if (logTick && _meshLogs < 6)
                        {
                            _meshLogs++;
                            MelonLogger.Msg($"Downed mesh: pre-write reads {preMap:F2} (game left it), post {(d.Pm != null ? "0.30" : "?")} -> {(preMap >= 0f && preMap < 0.5f ? "STICKS" : "GAME FIGHTS IT")}");
                        }
                        RagdollOnHit.RagdollApi.HoldMapping(d.Pm, 0.6f, 0.3f);
                        // Converts the recover time into a rate. For example, 2 s gives 0.5, and
                        // the 0.05 s floor caps the rate at 20.
                        float rec = 1f / Mathf.Max(0.05f, MuscleRecoverSeconds.Value);
                        // Spine and chest drop to 0.25, the head to 0.3 and the legs to 0.15,
                        // while mapping weight is lowered on legs, torso and arms, and most of all
                        // on the head.
                        ScaleMuscle(d.Pm, SpineM, 0.25f, rec, 6f);
                        ScaleMuscle(d.Pm, ChestM, 0.25f, rec, 6f);
                        ScaleMuscle(d.Pm, HeadM, 0.3f, rec, 6f);
                        foreach (int i in LegMusclesL) ScaleMuscle(d.Pm, i, 0.15f, rec, 6f);
                        foreach (int i in LegMusclesR) ScaleMuscle(d.Pm, i, 0.15f, rec, 6f);
                        foreach (int i in LegMusclesL) ScaleMapWeight(d.Pm, i, 0.15f, rec, 6f);
                        foreach (int i in LegMusclesR) ScaleMapWeight(d.Pm, i, 0.15f, rec, 6f);
                        foreach (int i in TorsoMuscles) ScaleMapWeight(d.Pm, i, 0.15f, rec, 6f);
                        foreach (int i in ArmMusclesL) ScaleMapWeight(d.Pm, i, 0.15f, rec, 6f);
                        foreach (int i in ArmMusclesR) ScaleMapWeight(d.Pm, i, 0.15f, rec, 6f);
                        ScaleMapWeight(d.Pm, HeadM, 0.05f, rec, 6f);
                        // clutching arms are softened too
                        try
                        {
                            // Only the arms of a clutch that is still running are softened, and to
                            // 0.3.
                            if (Clutches.TryGetValue(kv.Key, out var cA) && now < cA.Until)
                            {
                                foreach (int i in ArmMusclesL) ScaleMuscle(d.Pm, i, 0.3f, rec, 6f);
                                foreach (int i in ArmMusclesR) ScaleMuscle(d.Pm, i, 0.3f, rec, 6f);
                            }
                        }
                        catch { }
                        // hips too high above the feet: knock down again
                        if (d.Bodies != null && d.Bodies[RootM] != null && d.Bodies[AnkleL] != null && d.Bodies[AnkleR] != null)
                        {
                            // The hips height is measured from the lower of the two ankles.
                            float hipsUp = d.Bodies[RootM].position.y - Mathf.Min(d.Bodies[AnkleL].position.y, d.Bodies[AnkleR].position.y);
                            if (logTick && _peakLogs < 10)
                            {
                                _peakLogs++;
                                MelonLogger.Msg($"Downed height: hips {hipsUp:F2}m above feet");
                            }
                            // _scanFrame is only incremented at the end of this method, so this
                            // check passes on one tick in four. Hips more than 0.75 m above the
                            // feet trigger a fresh knockdown.
                            if (hipsUp > 0.75f && (_scanFrame & 3) == 0)
                            {
                                if (logTick && _standLogs < 40)
                                {
                                    _standLogs++;
                                    MelonLogger.Msg($"Downed STAND at {hipsUp:F2}m, re-pinning (hp={HpFraction(d.Health) * 100f:F0}%)");
                                }
                                RagdollOnHit.RagdollApi.KnockDown(d.Pm, d.Health, 0.6f);
                            }
                        }
                    }
                    catch { }

                    // arms landed on the floor: release them unless clutching; keep the head off the floor
                    try
                    {
                        if (d.Bodies != null)
                        {
                            Rigidbody wristL = d.Bodies[WristL];
                            Rigidbody wristR = d.Bodies[WristR];
                            Rigidbody footL = d.Bodies[AnkleL];
                            Rigidbody footR = d.Bodies[AnkleR];
                            if (wristL != null && wristR != null && footL != null && footR != null)
                            {
                                bool clutchedNow = false;
                                try { clutchedNow = Clutches.TryGetValue(kv.Key, out var cN) && now < cN.Until; } catch { }
                                // The lower foot stands in for the floor height.
                                float floorY = Mathf.Min(footL.position.y, footR.position.y);
                                float handY = Mathf.Min(wristL.position.y, wristR.position.y);
                                // Landed is set once, when either wrist comes within 0.3 m of the
                                // floor, and nothing here sets it back.
                                if (!d.Landed && handY < floorY + 0.3f)
                                {
                                    d.Landed = true;
                                    d.LandTime = now;
                                }
                                // After landing, the arm muscles are released on every tick unless
                                // a clutch is running, in which case the clutch keeps the arms.
                                if (d.Landed && !clutchedNow)
                                {
                                    foreach (int i in ArmMusclesL) ReleaseMuscle(d.Pm, i);
                                    foreach (int i in ArmMusclesR) ReleaseMuscle(d.Pm, i);
                                }
                                bool avoid = false;
                                try { avoid = HeadAvoid.Value; } catch { }
                                if (avoid)
                                {
                                    Rigidbody head = d.Bodies[HeadM];
                                    // The head gets an upward acceleration of 22 whenever it is
                                    // less than 0.45 m above the floor.
                                    if (head != null && head.position.y < floorY + 0.45f)
                                        head.AddForce(Vector3.up * 22f, ForceMode.Acceleration);
                                }
                            }
                        }
                    }
                    catch { }

                    // last stand: keep (or start) a clutch on the wound for the whole fall
                    if (d.LastStand)
                    {
                        try
                        {
                            if (Clutches.TryGetValue(kv.Key, out var cS))
                            {
                                // An existing clutch is stretched so it lasts at least until the
                                // fall ends.
                                if (cS.Until < d.Until) cS.Until = d.Until;
                            }
                            else if (Enabled.Value && d.Bodies != null)
                            {
                                // Uses the same region-to-body mapping as the last-stand renewal
                                // above.
                                int bi = d.Region == RagdollOnHit.MuscleRegion.LegL ? AnkleL
                                    : d.Region == RagdollOnHit.MuscleRegion.LegR ? AnkleR
                                    : d.Region == RagdollOnHit.MuscleRegion.Head ? RootM : ChestM;
                                var mbN = bi >= 0 && bi < d.Bodies.Length ? d.Bodies[bi] : null;
                                if (mbN != null)
                                {
                                    StartClutch(new RagdollOnHit.NpcHitInfo
                                    {
                                        Puppet = d.Pm, Health = d.Health, Region = d.Region,
                                        Body = mbN, MuscleIndex = bi,
                                        Tier = RagdollOnHit.HitTier.Wounded
                                    }, true);
                                    // The new clutch is stretched to the end of the fall.
                                    if (Clutches.TryGetValue(kv.Key, out var cD2) && cD2.Until < d.Until)
                                        cD2.Until = d.Until;
                                }
                            }
                        }
                        catch { }
                    }

                    // writhe impulses
                    if (WritheForce.Value > 0f)
                    {
                        if (now >= d.NextWrithe)
                        {
                            // The next impulse comes 0.15 to 0.3 s later.
                            d.NextWrithe = now + UnityEngine.Random.Range(0.15f, 0.3f);
                            bool clutched = false;
                            try { clutched = Clutches.TryGetValue(kv.Key, out var cU) && now < cU.Until; }
                            catch { }
                            int muscle = -1;
                            // Odds for the impulse: 15% draws the legs, 35% kicks chest or head
                            // (ankles while clutching), 30% kicks an ankle, and 20% kicks chest or
                            // left ankle while clutching, or a wrist otherwise.
                            float p = UnityEngine.Random.value;
                            if (p < 0.15f)
                            {
                                // leg draw: pull both feet up toward the hips
                                Rigidbody fl = d.Bodies[AnkleL];
                                Rigidbody fr = d.Bodies[AnkleR];
                                // A missing hips body leaves the world origin as the anchor.
                                Vector3 hips = d.Bodies[RootM] != null ? d.Bodies[RootM].position : Vector3.zero;
                                if (fl != null)
                                {
                                    // Each foot is pushed toward a point 0.2 m above the hips,
                                    // which draws the knees up.
                                    Vector3 tl = hips + Vector3.up * 0.2f - fl.position;
                                    if (tl.sqrMagnitude > 0.01f) fl.AddForce(tl.normalized * WritheForce.Value * 0.8f, ForceMode.VelocityChange);
                                }
                                if (fr != null)
                                {
                                    Vector3 tr = hips + Vector3.up * 0.2f - fr.position;
                                    if (tr.sqrMagnitude > 0.01f) fr.AddForce(tr.normalized * WritheForce.Value * 0.8f, ForceMode.VelocityChange);
                                }
                            }
                            else if (p < 0.5f)
                            {
                                muscle = clutched
                                    ? (UnityEngine.Random.value < 0.5f ? AnkleL : AnkleR)
                                    : (UnityEngine.Random.value < 0.5f ? ChestM : HeadM);
                            }
                            else if (p < 0.8f)
                            {
                                muscle = UnityEngine.Random.value < 0.5f ? AnkleL : AnkleR;
                            }
                            else if (Clutches.TryGetValue(kv.Key, out var cW) && now < cW.Until)
                                muscle = UnityEngine.Random.value < 0.5f ? ChestM : AnkleL;
                            else
                                muscle = UnityEngine.Random.value < 0.5f ? WristL : WristR;
                            // -1, or an index outside the body array, gives no body, and so no
                            // impulse.
                            var mb = muscle >= 0 && muscle < d.Bodies.Length ? d.Bodies[muscle] : null;
                            if (mb != null)
                            {
                                // Wrists get 0.3 of WritheForce, ankles 0.35, and chest or head
                                // 0.6.
                                float scale = (muscle == WristL || muscle == WristR) ? 0.3f : (muscle == AnkleL || muscle == AnkleR) ? 0.35f : 0.6f;
                                float ang = UnityEngine.Random.Range(0f, 6.2831855f);
                                // The angle gives a random horizontal heading, and the vertical
                                // part of 0.2 to 0.6 before normalising tilts every kick upward.
                                Vector3 dir = new Vector3(Mathf.Cos(ang), UnityEngine.Random.Range(0.2f, 0.6f), Mathf.Sin(ang));
                                mb.AddForce(dir.normalized * WritheForce.Value * scale, ForceMode.VelocityChange);
                            }
                        }
                        // NextStir is only rescheduled here: every 4 to 7 s in a last stand,
                        // otherwise every 2 to 4 s.
                        try { if (now >= d.NextStir) d.NextStir = now + (d.LastStand ? UnityEngine.Random.Range(4f, 7f) : UnityEngine.Random.Range(2f, 4f)); }
                        catch { }
                    }
                }
                foreach (var k in Finished) DownedMap.Remove(k);
            }

            // held-back hangers: pull + drive joints + weight softening, until release
            if (Hangs.Count > 0)
            {
                Finished.Clear();
                // Computed once for all hangs from the same recover setting as the downed pass.
                float recoverRate = 1f / Mathf.Max(0.05f, MuscleRecoverSeconds.Value);
                foreach (var kv in Hangs)
                {
                    var hg = kv.Value;
                    bool gone = false;
                    try { gone = hg.Pm == null || !hg.Pm.isAlive || hg.Pm.isKilling; }
                    catch { gone = true; }
                    // A hang ends on death, the kill sequence, a missing hand or timeout, and
                    // ReleaseHang runs before the entry is removed.
                    if (gone || hg.Hand == null || now >= hg.Until)
                    {
                        ReleaseHang(hg);
                        Finished.Add(kv.Key);
                        continue;
                    }
                    try
                    {
                        // the hand is pinned at the touch point
                        Pull(hg.Hand, hg.Point, 8f);
                        // soften the held arm and drop its mapping
                        int[] arm = hg.Left ? ArmMusclesL : ArmMusclesR;
                        // The held arm is scaled to 0.9 and its mapping to 0.05, both with rate
                        // 12, while the torso is softened to 0.35.
                        foreach (int i in arm) ScaleMuscle(hg.Pm, i, 0.9f, 12f, 12f);

                        foreach (int i in arm) ScaleMapWeight(hg.Pm, i, 0.05f, 12f, 12f);
                        foreach (int i in TorsoMuscles) ScaleMuscle(hg.Pm, i, 0.35f, 12f, 6f);
                        // hold up the chest and hips
                        Rigidbody chest = hg.Bodies[ChestM];
                        // These constant upward accelerations partly carry the body's weight while
                        // it hangs.
                        if (chest != null) chest.AddForce(Vector3.up * 14f, ForceMode.Acceleration);
                        Rigidbody hips = hg.Bodies[RootM];
                        if (hips != null) hips.AddForce(Vector3.up * 12f, ForceMode.Acceleration);
                        // pull chest and hips below the held point, kept above the feet
                        try
                        {
                            // -999 marks that the feet are missing, and the check against -900
                            // then skips the floor clamp.
                            float floorY = -999f;
                            Rigidbody footL = hg.Bodies[AnkleL], footR = hg.Bodies[AnkleR];
                            if (footL != null && footR != null) floorY = Mathf.Min(footL.position.y, footR.position.y);
                            Vector3 chestTarget = hg.Point + Vector3.down * 0.5f;
                            Vector3 hipsTarget = hg.Point + Vector3.down * 1f;
                            // For example, a held point at 1.2 m with feet at 0 gives a chest
                            // target of 0.7 and a hips target of 0.2, which is raised to 0.25.
                            if (floorY > -900f) { chestTarget.y = Mathf.Max(chestTarget.y, floorY + 0.5f); hipsTarget.y = Mathf.Max(hipsTarget.y, floorY + 0.25f); }
                            if (chest != null) Pull(chest, chestTarget, 1.5f);
                            if (hips != null) Pull(hips, hipsTarget, 1.5f);
                        }
                        catch { }
                        // The legs drop to 0.2 and recover at the configured rate.
                        foreach (int i in LegMusclesL) ScaleMuscle(hg.Pm, i, 0.2f, recoverRate, 6f);
                        foreach (int i in LegMusclesR) ScaleMuscle(hg.Pm, i, 0.2f, recoverRate, 6f);
                    }
                    catch { }
                }
                foreach (var k in Finished) Hangs.Remove(k);
            }

            // Runs after every pass, so this tick's scale requests are applied in this same tick.
            ProcessScales();

            CapHands();

            // The counter advances once per tick and the scan fires when its low three bits are
            // zero, that is, on every eighth tick. The downed pass above reads the value from
            // before this increment.
            if ((++_scanFrame & 7) == 0)
                ScanFalls(now);
        }
    }
}
