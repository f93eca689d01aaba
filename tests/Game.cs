/*
 * Sets up a test host for two mods. The static constructor writes an older preferences file,
 * points MelonPreferences at it, then loads each mod assembly, creates the type its
 * MelonInfoAttribute names and calls OnInitializeMelon, with all console output kept in LoadLog.
 * Scene, Tick and Hit then drive the mods through the loader's own callbacks. Log captures console
 * text for asserts. Set and Hits return IDisposable scopes that undo a preference change or an
 * event subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using RagdollOnHit;
using UnityEngine;

// The mods keep static state: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The host's part for the tests: both mods loaded once as MelonLoader loads them, over a
    // preferences file saved by older versions; then scenes, NPCs, hits and physics steps.
    internal static class Game
    {
        /// <summary>
        /// Filled in load order, RagdollOnHit then EuphoriaLite, and every callback loop below
        /// calls the mods in that order.
        /// </summary>
        public static readonly MelonMod[] Mods;
        public static readonly string LoadLog;
        public static readonly string PrefsPath = Path.Combine(AppContext.BaseDirectory, "UserData", "MelonPreferences.cfg");

        static Game()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
            // The RagdollOnHit_Env values written here differ from those the load test reads back,
            // for example EnvMaxLogs 80 here against 200 there, so that test can tell the mod
            // rewrote them.
            File.WriteAllText(PrefsPath, "[RagdollOnHit_Env]\nEnvMaxLogs = 80\nEnvMinDeltaV = 4.0\nEnvMinRel = 3.0\n\n" +
                "[EuphoriaLite]\nCfgVersion = 60\nKneeChance = 0.28\nHangSeconds = 10.0\n");
            // Set before any mod initialises, so the categories they create are read from and
            // saved to this file.
            MelonPreferences.FilePath = PrefsPath;
            MelonMod[] mods = null;
            // ToArray forces the lazy Select to run inside Log, so every line printed during
            // initialisation lands in LoadLog; the array leaves the lambda through the captured
            // local.
            LoadLog = Log(() => mods = new[] { "RagdollOnHit", "EuphoriaLite" }.Select(name =>
            {
                var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(Assembly.Load(name), typeof(MelonInfoAttribute));
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.OnInitializeMelon();
                return mod;
            }).ToArray());
            Mods = mods;
            Pref<bool>("EuphoriaLite", "VarietyEnabled").Value = false;
        }

        /// <summary>
        /// Console.Out is restored in finally even if act throws, and then the exception propagates
        /// and the captured text is lost. Nested calls work because each one restores the writer it
        /// replaced.
        /// </summary>
        public static string Log(Action act)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { act(); } finally { Console.SetOut(old); }
            return w.ToString();
        }

        // A new scene, with one NPC standing 3 m in front of the player unless npc is null.
        public static PuppetMaster Scene(string npc = "Guard", float hp = 10f)
        {
            UnityEngine.Random.InitState(7);
            GameWorld.LoadScene();
            foreach (var mod in Mods) mod.OnSceneWasLoaded(1, "Test");
            return npc == null ? null : Spawn(npc, hp);
        }

        public static PuppetMaster Spawn(string npc = "Guard", float hp = 10f) => GameWorld.SpawnNpc(npc, new Vector3(0f, 0f, 3f), hp);

        public static string Tick(float seconds) => Log(() =>
        {
            // The step count is seconds over fixedDeltaTime, rounded and at least one: with a 0.02
            // s step, Tick(0.5f) runs 25 steps and Tick(0f) still runs one.
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Time.fixedDeltaTime)); i++)
            {
                foreach (var mod in Mods) mod.OnFixedUpdate();
                Physics.Simulate(Time.fixedDeltaTime);
                foreach (var mod in Mods) mod.OnLateUpdate();
                // Advanced by hand so that anything timed against Time.time sees the step pass.
                Time.time += Time.fixedDeltaTime;
            }
        });

        public static string Hit(PuppetMaster pm, int muscle, float damage, string type = "Piercing", string gun = "Eder22") =>
            Log(() => GameWorld.Hit(pm, muscle, damage, type, gun));

        public static Rigidbody Body(PuppetMaster pm, int muscle) => pm.muscles[muscle].transform.GetComponent<Rigidbody>();
        public static BehaviourPuppet Puppet(PuppetMaster pm) => (BehaviourPuppet)pm.behaviours[0];
        public static SubBehaviourHealth Health(PuppetMaster pm) => pm.GetComponent<SubBehaviourHealth>();

        public static MelonPreferences_Entry<T> Pref<T>(string category, string name) =>
            MelonPreferences.GetCategory(category).CreateEntry<T>(name, default);

        // Sets a preference until the returned scope ends.
        public static IDisposable Set<T>(string category, string name, T value)
        {
            var entry = Pref<T>(category, name);
            // The old value is captured before writing, so disposing puts it back; nested scopes
            // restore in reverse order.
            var old = entry.Value;
            entry.Value = value;
            return new Scope(() => entry.Value = old);
        }

        public static IDisposable Set<T>(string name, T value) => Set("EuphoriaLite", name, value);

        public sealed class Scope : IDisposable
        {
            private readonly Action _end;
            public Scope(Action end) { _end = end; }
            public void Dispose() => _end();
        }

        // Every NpcHitInfo raised while it lives.
        public sealed class Hits : List<NpcHitInfo>, IDisposable
        {
            /// <summary>
            /// Add is passed as a method group on this same instance both times, so the delegate
            /// removed in Dispose equals the one added here.
            /// </summary>
            public Hits() { RagdollApi.OnNpcHit += Add; }
            public void Dispose() => RagdollApi.OnNpcHit -= Add;
        }
    }
}
