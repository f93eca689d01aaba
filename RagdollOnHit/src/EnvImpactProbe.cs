using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.PuppetMasta;

namespace RagdollOnHit
{
    // ENVIRONMENT-IMPACT PROBE.
    // Reaction source for an NPC running into (or being thrown into) world
    // geometry: a wall, a barrel stack, a loose prop.
    // Three inputs: a prefix on the MuscleCollisionBroadcaster collision
    // callbacks (logs the hit and collects a reaction), a per-physics-step
    // velocity-spike probe over every tracked puppet (logs only), and a
    // hand-ledge probe that reports falling hands touching static geometry.
    internal static class EnvImpactProbe
    {
        static MelonPreferences_Entry<bool> LogEnabled;
        static MelonPreferences_Entry<float> MinDeltaV;
        static MelonPreferences_Entry<float> Cooldown;
        static MelonPreferences_Entry<int> MaxLogs;
        static MelonPreferences_Entry<bool> ReactEnabled;
        static MelonPreferences_Entry<float> ReactForce;
        static MelonPreferences_Entry<float> MinRel;
        static MelonPreferences_Entry<float> ReactCooldown;

        static int _reactLogs = 0;

        static int _envLogs = 0;
        static int _extLogs = 0;
        static int _selfSkipped = 0;
        static int _spikeLogs = 0;
        static float _nextScan = 0f;
        static readonly Dictionary<int, Tracked> TrackedMap = new Dictionary<int, Tracked>();
        static bool _dumpedMethods = false;
        static int _collisionPatches = 0;
        static bool _loggedFirstTick = false;
        static int _scanLogs = 0;

        // ---- hand-ledge probe ----------------------------------------
        // Every 150 ms check both hand rigidbodies of a falling NPC for a
        // non-body, non-player collider within grab radius and report the
        // touch.
        static float _lastProbe = -100f;

        const int RootMuscle = 0;
        const int LeftHandMuscle = 12;
        const int RightHandMuscle = 15;
        const float HandRadius = 0.3f;

        static readonly Dictionary<int, Pending> PendingMap = new Dictionary<int, Pending>();
        static readonly Dictionary<int, float> LastReact = new Dictionary<int, float>();

        // ---------------------------------------------------- broadcaster hook
        internal static void TryInstall()
        {
            try
            {
                var cat = MelonPreferences.GetCategory("RagdollOnHit_Env") ??
                          MelonPreferences.CreateCategory("RagdollOnHit_Env");
                LogEnabled = cat.CreateEntry<bool>("EnvLogEnabled", true,
                    "Log env impacts (wall slams, thrown props)");
                MinDeltaV = cat.CreateEntry<float>("EnvMinDeltaV", 2.5f,
                    "Velocity jump in one physics step that counts as an impact (m/s)");
                Cooldown = cat.CreateEntry<float>("EnvLogCooldown", 0.8f,
                    "Per-NPC log cooldown (s)");
                MaxLogs = cat.CreateEntry<int>("EnvMaxLogs", 200,
                    "Max external env log lines per level (self-collisions don't count)");

                ReactEnabled = cat.CreateEntry<bool>("EnvReactions", true,
                    "Env impacts trigger stagger/clutch/fall reactions (off = logs only)");
                ReactForce = cat.CreateEntry<float>("EnvForce", 0.4f,
                    "Env reaction volume: scales stagger kicks and fall chance (0 = logs only)");
                MinRel = cat.CreateEntry<float>("EnvMinRel", 1.5f,
                    "Collision speed below this never reacts (m/s)");
                ReactCooldown = cat.CreateEntry<float>("EnvReactCooldown", 0.6f,
                    "Per-NPC reaction cooldown: multi-muscle hits collapse into one (s)");

                // These assignments are guarded so a failure in RagdollApi cannot abort installing
                // the probe.
                try { RagdollApi.EnvEnabledEntry = ReactEnabled; } catch { }
                try { RagdollApi.EnvForceEntry = ReactForce; } catch { }
                // One-shot migration of older saved defaults.
                try
                {
                    // This is a one-shot migration of older saved defaults: it runs once, while
                    // EnvDefaultsMigrated is still false. Any MaxLogs of 80 or less becomes 200. A
                    // MinDeltaV of exactly 4.0 or a MinRel of exactly 3.0 is treated as an old
                    // default and lowered, even if it was chosen by hand.
                    var migrated = cat.CreateEntry<bool>("EnvDefaultsMigrated", false,
                        "Do not edit: older saved env defaults were migrated");
                    if (!migrated.Value)
                    {
                        if (MaxLogs.Value <= 80)
                            MaxLogs.Value = 200;
                        if (Math.Abs(MinDeltaV.Value - 4.0f) < 0.01f)
                            MinDeltaV.Value = 2.5f;
                        if (Math.Abs(MinRel.Value - 3.0f) < 0.01f)
                            MinRel.Value = 1.5f;
                        migrated.Value = true;
                        MelonPreferences.Save();
                    }
                }
                catch { }
            }
            catch (Exception e)
            {
                try { MelonLogger.Warning("[env] prefs failed: " + e.Message); } catch { }
            }

            DumpBroadcasterMethods();
            TryPatchCollisions();

            try
            {
                MelonLogger.Msg($"[env] probe installed (collPatches={_collisionPatches}). Slam a head into a wall / throw a barrel, watch the log.");
            }
            catch { }
        }

        /// <summary>
        /// Resets per-level state. The patch count, the method dump flag, _scanLogs and _lastProbe
        /// survive, so scan lines stay capped at four for the whole session.
        /// </summary>
        internal static void Clear()
        {
            TrackedMap.Clear();
            PendingMap.Clear();
            LastReact.Clear();
            _envLogs = 0;
            _extLogs = 0;
            _selfSkipped = 0;
            _spikeLogs = 0;
            _reactLogs = 0;
            _nextScan = 0f;
            _loggedFirstTick = false;
        }

        static void DumpBroadcasterMethods()
        {
            if (_dumpedMethods) return;
            _dumpedMethods = true;
            try
            {
                var t = typeof(MuscleCollisionBroadcaster);
                var names = new List<string>();
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.DeclaredOnly |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance))
                {
                    try
                    {
                        names.Add(m.ReturnType.Name + " " + m.Name + "(" +
                            string.Join(",", Array.ConvertAll(m.GetParameters(), p => p.ParameterType.Name)) + ")");
                    }
                    catch { }
                }
                MelonLogger.Msg($"[env] MuscleCollisionBroadcaster methods ({names.Count}): {string.Join(" | ", names.ToArray())}");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[env] method dump failed: " + e.Message);
            }
        }

        static void TryPatchCollisions()
        {
            try
            {
                var t = typeof(MuscleCollisionBroadcaster);
                var harmony = new HarmonyLib.Harmony("HitRagdoll.EnvProbe");
                string[] names = { "OnCollisionEnter", "OnCollisionStay", "OnTriggerEnter" };
                foreach (string nm in names)
                {
                    System.Reflection.MethodInfo found = null;
                    try
                    {
                        foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                        {
                            if (m.Name == nm) { found = m; break; }
                        }
                    }
                    catch { }
                    if (found == null) continue;
                    try
                    {
                        var pre = new HarmonyMethod(typeof(EnvImpactProbe)
                            .GetMethod("CollisionPrefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                        harmony.Patch(found, prefix: pre);
                        _collisionPatches++;
                        MelonLogger.Msg("[env] patched " + t.Name + "." + nm);
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning("[env] patch " + nm + " failed: " + ex.Message);
                    }
                    // Patching stops after two successes. OnTriggerEnter is patched only when one
                    // of the two collision callbacks could not be found or patched.
                    if (_collisionPatches >= 2) break;
                }
                if (_collisionPatches == 0)
                {
                    MelonLogger.Msg("[env] no OnCollision/OnTrigger found on broadcaster — velocity-spike probe only");
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[env] collision patch failed: " + e.Message);
            }
        }

        sealed class Pending
        {
            public PuppetMaster Pm;
            public int BestIdx;
            public float BestRel;
            public float BestScore;
            public Vector3 Dir;
            public Vector3 Point;
            public bool HasPoint;
            public string Label;
            public float FirstTime;
            public Rigidbody Body;
            public MuscleRegion Region;
        }

        sealed class Tracked
        {
            public PuppetMaster Pm;
            public Rigidbody[] Bodies;
            public Vector3[] Prev;
            public float LastLog = -100f;
        }

        /// <summary>
        /// __0 is typed object because the same prefix serves both the Collision callbacks and
        /// OnTriggerEnter, which passes a Collider.
        /// </summary>
        static void CollisionPrefix(MuscleCollisionBroadcaster __instance, object __0)
        {
            try
            {
                PuppetMaster pm = __instance != null ? __instance.puppetMaster : null;
                // The muscle index stays -1 if unreadable. CollectReaction then rejects the hit.
                int idx = -1; try { idx = __instance.muscleIndex; } catch { }
                string other = "?"; float relMag = -1f;
                string relStr = "?";
                try
                {
                    var c = __0 as Collision;
                    if (c != null)
                    {
                        try { var rv = c.relativeVelocity; relMag = rv.magnitude;
                            relStr = relMag.ToString("F1") + "m/s"; } catch { }
                        try { other = c.collider != null ? c.collider.name : "?"; } catch { }
                    }
                    else
                    {
                        var col = __0 as Collider;
                        if (col != null) { try { other = col.name; } catch { } }
                        else if (__0 != null) other = __0.ToString();
                    }
                }
                catch { }

                // filter: our own parts touching each other
                bool selfHit = false;
                // Any hit reported with another broadcaster attached counts as one of this rig's
                // own muscles.
                try { if (__instance.otherBroadcaster != null) selfHit = true; } catch { }
                if (!selfHit && !string.IsNullOrEmpty(other))
                {
                    string low = other.ToLowerInvariant();
                    // Names of the rig's own bone colliders. A prop whose name contains one of
                    // these fragments is also treated as a self-hit.
                    if (low.Contains("spine_m") || low.Contains("shoulder_") || low.Contains("hip_") ||
                        low.Contains("chest_m") || low.Contains("head_m") || low.Contains("wrist_") ||
                        low.Contains("elbow") || low.Contains("knee") || low.Contains("ankle") ||
                        low.Contains("root") || low.Contains("jaw") || low.Contains("clavicle") ||
                        low.Contains("neck") || low.Contains("pelvis") || low.Contains("thigh") || low.Contains("shin"))
                        selfHit = true;
                }
                // Player contacts are logged but never react and are never forwarded as hand
                // touches.
                bool isPlayer = false;
                try { isPlayer = IsPlayerObject(__0); } catch { }

                // slow self-contacts are normal locomotion: skip them entirely
                if (selfHit && relMag >= 0f && relMag < 2.0f) { _selfSkipped++; return; }

                int maxLogs; try { maxLogs = MaxLogs.Value; } catch { maxLogs = 200; }
                if (LogEnabled != null && LogEnabled.Value && _extLogs < maxLogs)
                {
                    _extLogs++;
                    // _envLogs mirrors the external hit counter. Self-hits skipped above never
                    // count toward the cap.
                    _envLogs = _extLogs;
                    string pmName = "?";
                    try { pmName = pm != null ? pm.name + "#" + pm.GetInstanceID().ToString("X8") : "?"; } catch { pmName = "?"; }
                    MelonLogger.Msg($"[env-hit {_extLogs}/{maxLogs}] npc={pmName} muscle={idx} rel={relStr} other={other} self={(selfHit ? "yes" : "NO")}{(isPlayer ? " +PLAYER" : "")} excluded={ExcludedText(pm)}");
                }

                if (!selfHit && !isPlayer)
                {
                    CollectReaction(__instance, pm, idx, __0, relMag, other);
                }

                // hand muscles touching something: forward the contact
                try
                {
                    if (!selfHit && !isPlayer && pm != null)
                    {
                        bool isHand = idx == LeftHandMuscle || idx == RightHandMuscle;
                        if (isHand)
                        {
                            Vector3 point = Vector3.zero;
                            Vector3 normal = Vector3.up;
                            bool haveContact = false;
                            // A hand touch is forwarded only with a real contact point. A trigger
                            // callback or a contact-less collision raises nothing.
                            if (__0 is Collision collision && collision.contactCount > 0)
                            {
                                try
                                {
                                    var contact = collision.GetContact(0);
                                    point = contact.point;
                                    normal = contact.normal;
                                    haveContact = true;
                                }
                                catch { }
                            }
                            if (haveContact)
                            {
                                RagdollApi.RaiseHandTouch(new EnvHandTouch
                                {
                                    Puppet = pm,
                                    MuscleIndex = idx,
                                    Point = point,
                                    Normal = normal,
                                    HasPoint = true
                                });
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        // ------------------------------------------- hand-ledge probe

        // Probe the tracked puppets; fall back to a scene scan when none are tracked.
        internal static void ProbeLedgeHands()
        {
            bool usedTracked = false;
            try
            {
                if (TrackedMap.Count > 0)
                {
                    usedTracked = true;
                    foreach (var kv in TrackedMap)
                    {
                        PuppetMaster live = null;
                        try { live = kv.Value != null ? kv.Value.Pm : null; } catch { continue; }
                        if (live == null) continue;
                        ProbeOnePm(live);
                    }
                }
            }
            catch { }
            // The scene-wide search runs only when nothing is tracked. That keeps the per-150 ms
            // cost off FindObjectsOfType once the spike scan has populated TrackedMap.
            if (usedTracked) return;

            PuppetMaster[] arr = null;
            try { arr = (PuppetMaster[])UnityEngine.Object.FindObjectsOfType<PuppetMaster>(); }
            catch { }
            if (arr == null) return;
            foreach (var cpm in arr)
            {
                if (cpm == null) continue;
                ProbeOnePm(cpm);
            }
        }

        static void ProbeOnePm(PuppetMaster pm)
        {
            try
            {
                if (pm == null) return;
                // Dead or dying puppets are never probed. An error reading their state also counts
                // as dead.
                try { if (!pm.isAlive || pm.isKilling) return; } catch { return; }
                try { if (RagdollApi.IsExcluded(pm)) return; } catch { }
                Rigidbody root = null, lh = null, rh = null;
                try
                {
                    // root body is only used for the downward-fall gate below
                    root = MuscleBody(pm, RootMuscle);
                    lh   = MuscleBody(pm, LeftHandMuscle);
                    rh   = MuscleBody(pm, RightHandMuscle);
                }
                catch { return; }
                if (root == null) return;
                // must be falling
                bool falling = false;
                // Hands are probed only while the root body falls faster than 1 m/s downward.
                try { falling = root.velocity.y < -1.0f; } catch { return; }
                if (!falling) return;

                var hands = new Rigidbody[] { lh, rh };
                for (int hi = 0; hi < 2; hi++)
                {
                    var hb = hands[hi];
                    if (hb == null) continue;
                    Collider[] cols = null;
                    try { cols = Physics.OverlapSphere(hb.position, HandRadius); }
                    catch { continue; }
                    if (cols == null) continue;
                    foreach (var col in cols)
                    {
                        if (col == null) continue;
                        try { if (col.isTrigger) continue; } catch { }
                        try
                        {
                            // Colliders under any PuppetMaster are skipped. This covers this NPC's
                            // own limbs and every other NPC's body.
                            if (col.GetComponentInParent<PuppetMaster>() != null) continue; // a body
                        }
                        catch { }
                        try { if (IsPlayerObject(col)) continue; } catch { }
                        Vector3 cp = hb.position;
                        try { cp = col.ClosestPoint(hb.position); } catch { continue; }
                        // ClosestPoint returns the hand position itself when the hand is inside
                        // the collider. The normal then has zero length and falls back to straight
                        // up below.
                        try { if ((cp - hb.position).magnitude > HandRadius) continue; } catch { continue; }
                        // surface normal ≈ closest point → hand direction
                        Vector3 nrm = hb.position - cp;
                        try
                        {
                            if (nrm.sqrMagnitude < 0.000001f) nrm = Vector3.up;
                            else nrm.Normalize();
                        }
                        catch { nrm = Vector3.up; }
                        try
                        {
                            RagdollApi.RaiseHandTouch(new EnvHandTouch
                            {
                                Puppet = pm,
                                MuscleIndex = (hi == 0 ? LeftHandMuscle : RightHandMuscle),
                                Point = cp,
                                Normal = nrm,
                                HasPoint = true
                            });
                        }
                        catch { }
                        // Only the first qualifying collider per hand is reported, so one probe
                        // raises at most two touches per NPC.
                        break; // one raise per hand per tick
                    }
                }
            }
            catch { }
        }

        static Rigidbody MuscleBody(PuppetMaster pm, int idx)
        {
            try
            {
                var m = pm.muscles[idx];
                var t = m != null ? m.transform : null;
                if (t == null) return null;
                var rb = t.GetComponent<Rigidbody>();
                // Some muscle transforms have no Rigidbody of their own. The nearest one above
                // them is used instead.
                return rb != null ? rb : t.GetComponentInParent<Rigidbody>();
            }
            catch { return null; }
        }

        // Walks up to 8 parents looking for the player rig.
        static bool IsPlayerObject(object colObj)
        {
            try
            {
                GameObject go = null;
                try
                {
                    var c = colObj as Collision;
                    if (c != null && c.collider != null)
                        go = c.collider.gameObject;
                    else
                    {
                        var col = colObj as Collider;
                        if (col != null) go = col.gameObject;
                    }
                }
                catch { }
                Transform t = go != null ? go.transform : null;
                // The search climbs at most 8 levels above the collider. A player part nested
                // deeper than that is not recognised.
                for (int i = 0; i < 8 && t != null; i++)
                {
                    string n = null;
                    try { n = t.name; } catch { }
                    if (!string.IsNullOrEmpty(n) && n.ToLowerInvariant().Contains("rigmanager"))
                        return true;
                    try { t = t.parent; } catch { break; }
                }
            }
            catch { }
            return false;
        }

        // ----- weighted resolution: some muscles outrank others when hits
        // of similar speed compete
        static float RegionWeight(int idx)
        {
            // Weights depend only on the muscle index. They multiply relative speed into the score
            // that breaks ties between hits within 0.75 m/s.
            if (idx == 9 || idx == 16) return 3.0f;
            if (idx == 7 || idx == 8 || idx == RootMuscle) return 2.0f;
            return 1.0f;
        }

        static string ClassifyOther(string other)
        {
            try
            {
                // Anything not matching a prop fragment, including a null or empty name, is
                // classed as a wall.
                string low = (other ?? "").ToLowerInvariant();
                if (low.Contains("mesh") || low.Contains("barrel") || low.Contains("tracker") ||
                    low.Contains("prop") || low.Contains("crate"))
                    return "impact:prop";
            }
            catch { }
            return "impact:wall";
        }

        // ----------------------------------------------------- react path
        // Collects the hardest hit per NPC; FlushReactions fires one reaction
        // after a short collection window.
        static void CollectReaction(MuscleCollisionBroadcaster broadcaster, PuppetMaster pm, int idx, object colObj, float relMag, string other)
        {
            try
            {
                if (pm == null || idx < 0) return;
                if (ReactEnabled != null && !ReactEnabled.Value) return;
                float minRel; try { minRel = MinRel.Value; } catch { minRel = 1.5f; }
                // Trigger callbacks carry no Collision, so relMag stays -1. They never pass this
                // gate while MinRel is zero or more.
                if (relMag < minRel) return;
                bool dead = false;
                try { dead = !pm.isAlive || pm.isKilling; } catch { dead = true; }
                if (dead) return;
                try { if (RagdollApi.IsExcluded(pm)) return; } catch { }
                // Only hits whose collider name classifies as a prop go on to react. Walls and
                // everything unnamed return here.
                try { if (ClassifyOther(other ?? "?") == "impact:wall") return; } catch { }

                Vector3 dir = Vector3.zero;
                Vector3 point = Vector3.zero;
                bool hasPoint = false;
                try
                {
                    var c = colObj as Collision;
                    if (c != null)
                    {
                        try { dir = c.relativeVelocity; } catch { }
                        try
                        {
                            if (c.contactCount > 0)
                            {
                                point = c.GetContact(0).point;
                                hasPoint = true;
                            }
                        }
                        catch { }
                        // If the relative velocity is near zero, the direction falls back to the
                        // reversed first contact normal, scaled by the hit speed. It stays usable
                        // only if that speed is at least 0.5 m/s.
                        if (dir.sqrMagnitude < 0.25f)
                        {
                            try
                            {
                                if (c.contactCount > 0)
                                    dir = -c.GetContact(0).normal * relMag;
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                // sqrMagnitude 0.25 means a length of 0.5. Weaker directions are too small to
                // normalize meaningfully, so no reaction is collected.
                if (dir.sqrMagnitude < 0.25f) return;
                dir.Normalize();

                Rigidbody body = null;
                try
                {
                    var m = pm.muscles[idx];
                    var t = m != null ? m.transform : null;
                    if (t != null)
                    {
                        try { body = t.GetComponent<Rigidbody>(); } catch { }
                        if (body == null)
                        {
                            try { body = t.GetComponentInParent<Rigidbody>(); } catch { }
                        }
                    }
                }
                catch { }
                if (body == null) return;

                int id;
                try { id = pm.GetInstanceID(); } catch { return; }
                float now;
                try { now = Time.time; } catch { now = 0f; }
                float score = relMag * RegionWeight(idx);

                Pending p;
                if (!PendingMap.TryGetValue(id, out p) || p == null)
                {
                    // This caps the map at roughly 64 NPCs by dropping every pending hit,
                    // including ones still mid-window, rather than evicting selectively.
                    if (PendingMap.Count > 64) PendingMap.Clear();
                    PendingMap[id] = new Pending
                    {
                        Pm = pm,
                        BestIdx = idx,
                        BestRel = relMag,
                        BestScore = score,
                        Dir = dir,
                        Point = point,
                        HasPoint = hasPoint,
                        Label = ClassifyOther(other),
                        FirstTime = now,
                        Body = body,
                        Region = RagdollApi.RegionOf(idx)
                    };
                }
                else
                {
                    // A new hit replaces the pending one in two cases. It wins if it is more than
                    // 0.75 m/s harder, whatever the muscle weight. If it is within 0.75 m/s, it
                    // wins only on a higher weighted score. Example: the pending hit is 3.0 m/s on
                    // a weight-1 muscle (score 3.0). A 3.5 m/s hit on muscle 9 scores 10.5 and
                    // takes over. A 4.0 m/s hit on a weight-1 muscle also takes over, because 4.0
                    // > 3.75.
                    bool harder = relMag > p.BestRel + 0.75f;
                    bool similarButHeavier = Math.Abs(relMag - p.BestRel) <= 0.75f && score > p.BestScore;
                    if (harder || similarButHeavier)
                    {
                        p.BestIdx = idx;
                        p.BestRel = relMag;
                        p.BestScore = score;
                        p.Dir = dir;
                        p.Point = point;
                        p.HasPoint = hasPoint;
                        p.Label = ClassifyOther(other);
                        p.Body = body;
                        p.Region = RagdollApi.RegionOf(idx);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// FlushReactions runs every physics step. It fires at most one reaction per NPC per
        /// ReactCooldown and removes every entry whose window has closed.
        /// </summary>
        static void FlushReactions(float now)
        {
            if (PendingMap.Count == 0) return;
            float cooldown;
            try { cooldown = ReactCooldown.Value; } catch { cooldown = 0.6f; }

            List<int> done = null;
            foreach (var kv in PendingMap)
            {
                var p = kv.Value;
                if (p == null || p.Pm == null)
                {
                    if (done == null) done = new List<int>();
                    done.Add(kv.Key);
                    continue;
                }
                // Each NPC gets a 0.12 s window from its first collected hit. Hits from several
                // muscles in the same impact merge into one pending entry before anything fires.
                if (now - p.FirstTime < 0.12f) continue; // still collecting

                // The key is marked for removal before any of the checks below. A pending hit
                // skipped for cooldown, death, exclusion or zero force is therefore dropped, not
                // retried.
                if (done == null) done = new List<int>();
                done.Add(kv.Key);
                try
                {
                    float last;
                    if (LastReact.TryGetValue(kv.Key, out last) && now - last < cooldown) continue;
                    bool dead = false;
                    try { dead = !p.Pm.isAlive || p.Pm.isKilling; } catch { dead = true; }
                    if (dead) continue;
                    try { if (RagdollApi.IsExcluded(p.Pm)) continue; } catch { }
                    float force;
                    try { force = ReactForce.Value; } catch { force = 0.4f; }
                    // An EnvForce of zero or less turns reactions off here. Hits are still
                    // collected and logged.
                    if (force <= 0f) continue;

                    BehaviourPuppet behaviour = null;
                    SubBehaviourHealth health = null;
                    try { behaviour = Main.FindPuppet(p.Pm); } catch { }
                    try { health = Main.FindHealth(p.Pm); } catch { }

                    // a hand near the impact point counts as a grab
                    bool nearHand = false;
                    try
                    {
                        Vector3 center = p.HasPoint ? p.Point
                            : (p.Body != null ? p.Body.position : p.Pm.transform.position);
                        // Any collider within 0.6 m whose name mentions a hand or finger marks the
                        // impact as grabbed, which can force a head clutch.
                        var cols = Physics.OverlapSphere(center, 0.6f);
                        if (cols != null)
                        {
                            foreach (var col in cols)
                            {
                                if (col == null) continue;
                                string n;
                                try { n = col.name.ToLowerInvariant(); } catch { continue; }
                                if (n.Contains("hand") || n.Contains("finger") || n.Contains("softhand"))
                                {
                                    nearHand = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }

                    // The cooldown is stamped before the reaction is raised. If Raise throws, the
                    // NPC still cools down for ReactCooldown seconds.
                    LastReact[kv.Key] = now;
                    bool isProp = (p.Label ?? "").Contains("prop");
                    // Damage scales with the hit speed. Example: a 4.0 m/s prop hit gives 4.0 ×
                    // 0.5 = 2.0, and the same speed on a non-prop label gives 1.2.
                    float damage = p.BestRel * (isProp ? 0.5f : 0.3f);
                    // A head hit forces the clutch only when it came from a prop or had a hand
                    // near the impact point.
                    bool forceHead = p.Region == MuscleRegion.Head && (isProp || nearHand);
                    var info = new NpcHitInfo
                    {
                        Puppet = p.Pm,
                        Behaviour = behaviour,
                        Health = health,
                        MuscleIndex = p.BestIdx,
                        Region = p.Region,
                        Body = p.Body,
                        HitPoint = p.Point,
                        HasHitPoint = p.HasPoint,
                        AttackType = p.Label,
                        Gun = "Env",
                        Direction = p.Dir,
                        Damage = damage,
                        Tier = HitTier.Medium,
                        IsDead = false,
                        ForceClutch = forceHead
                    };
                    try { RagdollApi.Raise(info); } catch { }

                    // Reaction log lines are capped at 30 per level, independent of EnvMaxLogs.
                    if (_reactLogs < 30)
                    {
                        _reactLogs++;
                        MelonLogger.Msg($"[env-react {_reactLogs}] npc={kv.Key:X8} muscle={p.BestIdx}({p.Region}) rel={p.BestRel:F1} dmg={damage:F1} {p.Label}{(nearHand ? " +GRAB" : "")}{(forceHead ? " forceHead" : "")}");
                    }
                }
                catch { }
            }
            if (done != null)
            {
                foreach (int key in done) PendingMap.Remove(key);
            }
        }

        static string ExcludedText(PuppetMaster pm)
        {
            try { return RagdollApi.IsExcluded(pm) ? "yes" : "no"; }
            catch { return "?"; }
        }

        // ----------------------------------------------- fixed-update probe
        internal static void OnFixedUpdate()
        {
            float now;
            try { now = Time.time; } catch { return; }
            if (!_loggedFirstTick)
            {
                _loggedFirstTick = true;
                try { MelonLogger.Msg("[env] fixedupdate ticking (velocity probe alive)"); } catch { }
            }

            // Flushing and the ledge probe run before the logging gates. They keep working when
            // logging is off or the spike cap is reached.
            try { FlushReactions(now); } catch { }

            try
            {
                if (now - _lastProbe >= 0.15f)
                {
                    _lastProbe = now;
                    ProbeLedgeHands();
                }
            }
            catch { }

            bool logOn = true;
            try { logOn = LogEnabled != null && LogEnabled.Value; } catch { logOn = true; }
            // With logging off, the NPC scan, tracking and velocity comparison all stop.
            // TrackedMap then only changes through Clear.
            if (!logOn) return;

            int maxLogs;
            try { maxLogs = MaxLogs.Value; } catch { maxLogs = 200; }
            // Once the spike cap is reached, scanning stops too. New NPCs are no longer tracked,
            // and the ledge probe then covers only those already tracked.
            if (_spikeLogs >= maxLogs) return;

            if (now >= _nextScan)
            {
                // A rescan runs at most every 2 s. NPCs already tracked are skipped, so only new
                // ones pay the setup cost.
                _nextScan = now + 2f;
                ScanForNpcs();
            }

            float minDv;
            try { minDv = MinDeltaV.Value; } catch { minDv = 2.5f; }
            float cooldown;
            try { cooldown = Cooldown.Value; } catch { cooldown = 0.8f; }

            List<int> dead = null;
            foreach (var kv in TrackedMap)
            {
                var tr = kv.Value;
                if (tr == null || tr.Pm == null)
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(kv.Key);
                    continue;
                }
                bool alive = true;
                try { alive = tr.Pm.isAlive && !tr.Pm.isKilling; } catch { alive = false; }
                // Entries are removed only when their PuppetMaster is gone. Dead NPCs stay tracked
                // but are not compared.
                if (!alive || tr.Bodies == null || tr.Prev == null) continue;

                for (int i = 0; i < tr.Bodies.Length; i++)
                {
                    Rigidbody rb = null;
                    try { rb = tr.Bodies[i]; } catch { continue; }
                    if (rb == null) continue;
                    Vector3 vel;
                    try { vel = rb.velocity; } catch { continue; }
                    Vector3 prev = tr.Prev[i];
                    // Prev is overwritten before the threshold test. Each step therefore compares
                    // only against the step before, not against the last logged velocity.
                    tr.Prev[i] = vel;
                    float dv;
                    try { dv = (vel - prev).magnitude; } catch { continue; }
                    if (dv < minDv) continue;
                    // Once a spike is found while this NPC is cooling down, the loop stops for
                    // that NPC in this step. Bodies after index i keep their older Prev until the
                    // next step. At most one spike line per NPC per step.
                    if (now - tr.LastLog < cooldown) break;

                    float before, after;
                    try { before = prev.magnitude; after = vel.magnitude; }
                    catch { before = -1f; after = -1f; }
                    tr.LastLog = now;
                    _spikeLogs++;
                    string near = NearNames(rb.position);
                    string name;
                    try { name = tr.Pm.name + "#" + kv.Key.ToString("X8"); }
                    catch { name = kv.Key.ToString("X8"); }
                    MuscleRegion region = MuscleRegion.Unknown;
                    try { region = RagdollApi.RegionOf(i); } catch { }
                    MelonLogger.Msg($"[env-spike {_spikeLogs}/{maxLogs}] npc={name} muscle={i}({region}) dV={dv:F1}m/s {before:F1}->{after:F1} pos={Fmt(rb.position)} near=[{near}] excluded={ExcludedText(tr.Pm)}");
                    break;
                }
            }
            if (dead != null)
            {
                foreach (int key in dead) TrackedMap.Remove(key);
            }
        }

        static void ScanForNpcs()
        {
            try
            {
                PuppetMaster[] arr = null;
                string via = "?";
                try
                {
                    arr = (PuppetMaster[])UnityEngine.Object.FindObjectsOfType<PuppetMaster>();
                    via = "generic";
                }
                catch (Exception e)
                {
                    try { MelonLogger.Warning("[env] generic scan failed: " + e.Message); } catch { }
                }

                if (arr == null || arr.Length == 0)
                {
                    try
                    {
                        // This fallback also returns inactive and non-scene instances, so those
                        // may end up tracked too.
                        var all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PuppetMaster>());
                        if (all != null && all.Length > 0)
                        {
                            var list = new List<PuppetMaster>();
                            foreach (var o in all)
                            {
                                try
                                {
                                    var cpm = o.TryCast<PuppetMaster>();
                                    if (cpm != null) list.Add(cpm);
                                }
                                catch { }
                            }
                            arr = list.ToArray();
                            via = "FindObjectsOfTypeAll";
                        }
                    }
                    catch (Exception e)
                    {
                        try { MelonLogger.Warning("[env] all-scan failed: " + e.Message); } catch { }
                    }
                }
                if (arr == null) return;

                if (_scanLogs < 4)
                {
                    _scanLogs++;
                    MelonLogger.Msg($"[env] scan via {via}: {arr.Length} puppets, tracking {TrackedMap.Count} (self-skipped so far: {_selfSkipped})");
                }

                foreach (var pm in arr)
                {
                    if (pm == null) continue;
                    int id;
                    try { id = pm.GetInstanceID(); } catch { continue; }
                    if (TrackedMap.ContainsKey(id)) continue;
                    // Same cap for tracking: past 64 entries everything is forgotten and rebuilt
                    // by later scans, two seconds apart.
                    if (TrackedMap.Count > 64) TrackedMap.Clear();

                    Rigidbody[] bodies = null;
                    try
                    {
                        var muscles = pm.muscles;
                        // A puppet without a muscle array is left untracked and retried on the
                        // next scan.
                        if (muscles == null) continue;
                        bodies = new Rigidbody[muscles.Length];
                        for (int i = 0; i < muscles.Length; i++)
                        {
                            try
                            {
                                var m = muscles[i];
                                var t = m != null ? m.transform : null;
                                Rigidbody rb = null;
                                if (t != null)
                                {
                                    try { rb = t.GetComponent<Rigidbody>(); } catch { }
                                    if (rb == null)
                                    {
                                        try { rb = t.GetComponentInParent<Rigidbody>(); } catch { }
                                    }
                                }
                                bodies[i] = rb;
                            }
                            catch { bodies[i] = null; }
                        }
                    }
                    catch { continue; }

                    // Prev is seeded with the current velocity. The first tracked step then
                    // measures a real change instead of the jump from zero.
                    var prev = new Vector3[bodies.Length];
                    for (int i = 0; i < bodies.Length; i++)
                    {
                        try { prev[i] = bodies[i] != null ? bodies[i].velocity : Vector3.zero; } catch { }
                    }
                    TrackedMap[id] = new Tracked { Pm = pm, Bodies = bodies, Prev = prev };
                }
            }
            catch { }
        }

        static string NearNames(Vector3 pos)
        {
            try
            {
                // The 1.2 m radius is wider than the hand probe and is used only to label log
                // lines.
                var cols = Physics.OverlapSphere(pos, 1.2f);
                if (cols == null || cols.Length == 0) return "nothing within 1.2m";
                var names = new List<string>();
                foreach (var col in cols)
                {
                    if (col == null) continue;
                    string n;
                    try { n = col.name; } catch { continue; }
                    if (string.IsNullOrEmpty(n)) continue;
                    // At most three distinct names are kept, so spike lines stay short.
                    if (names.Count < 3 && !names.Contains(n)) names.Add(n);
                    if (names.Count >= 3) break;
                }
                return names.Count > 0 ? string.Join(",", names.ToArray()) : "unnamed";
            }
            catch { return "?"; }
        }

        static string Fmt(Vector3 v)
        {
            try { return $"({v.x:F1},{v.y:F1},{v.z:F1})"; }
            catch { return "?"; }
        }
    }
}
