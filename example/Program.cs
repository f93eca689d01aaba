// The host: loads the two mods as MelonLoader does, then plays the game around them from one
// command a line on standard input (see the README for the commands).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

// Each mod assembly is loaded by name and its MelonInfo attribute gives the type to create. The
// array order makes RagdollOnHit's callbacks run before EuphoriaLite's on every call below.
var mods = new[] { "RagdollOnHit", "EuphoriaLite" }.Select(name =>
{
    var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(Assembly.Load(name), typeof(MelonInfoAttribute));
    Console.WriteLine($"> loading {info.Name} {info.Version} ({info.SystemType.FullName})");
    return (MelonMod)Activator.CreateInstance(info.SystemType);
}).ToArray();
foreach (var mod in mods) mod.OnInitializeMelon();

int scenes = 0;
PuppetMaster npc = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped.
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    if (w[0] == "quit") break;
    // Only format, index and state errors are printed and the loop goes on. For example, "hit 3"
    // with missing words throws IndexOutOfRangeException, while any other exception ends the host.
    try { Console.WriteLine("> " + Run(w)); }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
    {
        Console.WriteLine($"> error: {line.Trim()}: {e.Message}");
    }
}
foreach (var mod in mods) mod.OnDeinitializeMelon();
// Saving after deinitialization keeps the preference entries the mods created, with any changes
// made through the menu.
MelonPreferences.Save();
Console.WriteLine("> preferences saved to " + MelonPreferences.FilePath);

float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));
PuppetMaster Npc() => npc ?? throw new InvalidOperationException("no npc yet");
// An index outside the NPC's muscles, or a word that is not an integer, gives FormatException.
// With no NPC, Npc() throws InvalidOperationException first.
int Muscle(string s) => int.Parse(s) is var m && m >= 0 && m < Npc().muscles.Length ? m : throw new FormatException("muscle " + s + " is not 0-16");
string P(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";

string Run(string[] w)
{
    switch (w[0])
    {
        case "scene":
            GameWorld.LoadScene();
            npc = null;
            // The running counter stands as the build index, and the post-increment below makes
            // the first scene #0.
            foreach (var mod in mods) mod.OnSceneWasLoaded(scenes, w[1]);
            return $"scene {w[1]} loaded (#{scenes++})";
        case "npc":
            // Takes a name, x, z and an optional hp (10 if omitted); the NPC always stands at y=0.
            npc = GameWorld.SpawnNpc(w[1], new Vector3(F(w[2]), 0f, F(w[3])), w.Length > 4 ? F(w[4]) : 10f);
            return $"npc {npc.name}#{npc.GetInstanceID():X8} stands at {P(npc.transform.position)} with {npc.muscles.Length} muscles, hp {npc.GetComponent<SubBehaviourHealth>().cur_hp:F1}";
        case "hit":
            int hm = Muscle(w[1]);
            GameWorld.Hit(Npc(), hm, F(w[2]), w[3], w.Length > 4 ? w[4] : null);
            return $"hit {Npc().muscles[hm].transform.name} for {F(w[2]):F1} {w[3]}{(w.Length > 4 ? " with " + w[4] : "")}";
        case "bump":
            int bm = Muscle(w[1]);
            GameWorld.Bump(Npc(), bm, F(w[2]), w[3]);
            return $"{w[3]} bumped {Npc().muscles[bm].transform.name} at {F(w[2]):F1} m/s";
        case "wall":
            GameWorld.Wall(w[1], V(w, 2), V(w, 5));
            return $"wall {w[1]} at {P(V(w, 2))} size {P(V(w, 5))}";
        case "vel":
            GameWorld.SetVelocity(Npc(), V(w, 1));
            return $"every body of {Npc().name} moves at {P(V(w, 1))}";
        case "tick":
            int n = int.Parse(w[1]);
            for (int i = 0; i < n; i++)
            {
                // Each step runs the mods' fixed updates, then physics, then late updates, and
                // only then advances Time.time. So a step compares hold deadlines against the time
                // before it advances.
                foreach (var mod in mods) mod.OnFixedUpdate();
                Physics.Simulate(Time.fixedDeltaTime);
                foreach (var mod in mods) mod.OnLateUpdate();
                Time.time += Time.fixedDeltaTime;
            }
            return $"{n} steps, t={Time.time:F2}s";
        case "show":
            var pm = Npc();
            var h = pm.GetComponent<SubBehaviourHealth>();
            // Assumes the first behaviour is the BehaviourPuppet, as GameWorld.SpawnNpc builds it.
            var puppet = (BehaviourPuppet)pm.behaviours[0];
            Rigidbody Body(int i) => pm.muscles[i].transform.GetComponent<Rigidbody>();
            string B(string name, int i) => $"{name} {P(Body(i).position)} v{P(Body(i).velocity)}";
            return $"{pm.name} alive={pm.isAlive} hp={h.cur_hp:F1} state={puppet.state} canGetUp={puppet.canGetUp} muscle={pm.muscleWeight:F2} map={pm.mappingWeight:F2} anim={pm.targetAnimator.speed:F2} " +
                $"stun armL={h.stun_arm_lf:F2} armR={h.stun_arm_rt:F2} legL={h.stun_leg_lf:F2} legR={h.stun_leg_rt:F2} spine={h.stun_spine:F2} " +
                $"loco={pm.GetComponent<Locomotion>().enabled} nav={pm.GetComponent<Navigation>().enabled} lite={pm.GetComponent<LiteLocomotion>().enabled} " +
                $"{B("hips", 0)} {B("handL", 12)} {B("handR", 15)}";
        case "menu":
            // Lists only the pages directly under the root and their items, with BoolElement
            // values shown as on or off.
            return "menu:" + string.Concat(Page.Root.Elements.OfType<Page>().Select(p => $"\n  [{p.ElementName}]" +
                string.Concat(p.Elements.Select(e => "\n    " + e.ElementName + (e is BoolElement b ? " = " + (b.Value ? "on" : "off") : "")))));
        case "press":
            // A last word of on or off becomes the value and is left out of the item name, so
            // "press P Some Item on" presses "Some Item" on page P with true.
            bool? on = w[^1] == "on" ? true : w[^1] == "off" ? false : null;
            string item = string.Join(" ", w.Skip(2).Take(w.Length - (on.HasValue ? 3 : 2)));
            if (!Page.Root.TryGetChildPage(w[1], out var page)) throw new FormatException("no page " + w[1]);
            var element = page.Elements.Find(e => e.ElementName == item) ?? throw new FormatException("no item " + item);
            // A bool item given no on or off throws FormatException, and pressing a page does
            // nothing.
            if (element is BoolElement bool_) bool_.Press(on ?? throw new FormatException("say on or off"));
            else if (element is FunctionElement fn) fn.Press();
            return $"pressed {w[1]} / {item}{(on.HasValue ? " " + (on.Value ? "on" : "off") : "")}";
        default:
            throw new FormatException("unknown command");
    }
}
