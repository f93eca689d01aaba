// Stand-in for the game world around the mods: scene loads, the player (the main camera, at the
// origin at eye height), NPCs spawned with the rig the game gives a humanoid, the player's hits
// through the damage entry point, contacts through a muscle's collision broadcaster, and static
// walls. The host example and the tests play the game through it.
using System.Linq;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public static class GameWorld
    {
        // The humanoid rig in muscle order: bone name, offset from the NPC's feet, mass, box size.
        private static readonly (string Bone, Vector3 At, float Mass, Vector3 Size)[] Rig =
        {
            ("Root_M", new Vector3(0f, 1f, 0f), 14f, new Vector3(0.3f, 0.2f, 0.2f)),
            ("Hip_L", new Vector3(-0.1f, 0.75f, 0f), 8f, new Vector3(0.14f, 0.4f, 0.14f)),
            ("Knee_L", new Vector3(-0.1f, 0.42f, 0f), 4f, new Vector3(0.1f, 0.4f, 0.1f)),
            ("Ankle_L", new Vector3(-0.1f, 0.08f, 0.05f), 1.5f, new Vector3(0.1f, 0.08f, 0.22f)),
            ("Hip_R", new Vector3(0.1f, 0.75f, 0f), 8f, new Vector3(0.14f, 0.4f, 0.14f)),
            ("Knee_R", new Vector3(0.1f, 0.42f, 0f), 4f, new Vector3(0.1f, 0.4f, 0.1f)),
            ("Ankle_R", new Vector3(0.1f, 0.08f, 0.05f), 1.5f, new Vector3(0.1f, 0.08f, 0.22f)),
            ("Spine_M", new Vector3(0f, 1.2f, 0f), 10f, new Vector3(0.3f, 0.2f, 0.18f)),
            ("Chest_M", new Vector3(0f, 1.4f, 0f), 14f, new Vector3(0.34f, 0.25f, 0.2f)),
            ("Head_M", new Vector3(0f, 1.7f, 0f), 5f, new Vector3(0.2f, 0.24f, 0.2f)),
            ("Shoulder_L", new Vector3(-0.3f, 1.45f, 0f), 2.5f, new Vector3(0.28f, 0.1f, 0.1f)),
            ("Elbow_L", new Vector3(-0.55f, 1.45f, 0f), 1.5f, new Vector3(0.25f, 0.08f, 0.08f)),
            ("Wrist_L", new Vector3(-0.78f, 1.45f, 0f), 0.6f, new Vector3(0.1f, 0.05f, 0.1f)),
            ("Shoulder_R", new Vector3(0.3f, 1.45f, 0f), 2.5f, new Vector3(0.28f, 0.1f, 0.1f)),
            ("Elbow_R", new Vector3(0.55f, 1.45f, 0f), 1.5f, new Vector3(0.25f, 0.08f, 0.08f)),
            ("Wrist_R", new Vector3(0.78f, 1.45f, 0f), 0.6f, new Vector3(0.1f, 0.05f, 0.1f)),
            ("Jaw_M", new Vector3(0f, 1.62f, 0.06f), 0.6f, new Vector3(0.1f, 0.06f, 0.1f)),
        };

        // A new scene: every object goes, and the player stands at the origin.
        public static void LoadScene()
        {
            GameObject.Live.Clear();
            var head = new GameObject("Head");
            head.transform.parent = new GameObject("[RigManager (Blank)]").transform;
            head.transform.position = new Vector3(0f, 1.6f, 0f);
            Camera.main = head.AddComponent<Camera>();
        }

        public static PuppetMaster SpawnNpc(string name, Vector3 at, float hp = 10f)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            var pm = root.AddComponent<PuppetMaster>();
            pm.behaviours = new BehaviourBase[] { root.AddComponent<BehaviourPuppet>() };
            pm.targetAnimator = root.AddComponent<Animator>();
            var health = root.AddComponent<SubBehaviourHealth>();
            health.cur_hp = health.maxHitPoints = hp;
            root.AddComponent<Locomotion>();
            root.AddComponent<Navigation>();
            root.AddComponent<LiteLocomotion>();
            pm.muscles = Rig.Select((bone, i) =>
            {
                var go = new GameObject(bone.Bone);
                go.transform.parent = root.transform;
                go.transform.position = at + bone.At;
                go.AddComponent<Rigidbody>().mass = bone.Mass;
                go.AddComponent<BoxCollider>().size = bone.Size;
                var broadcaster = go.AddComponent<MuscleCollisionBroadcaster>();
                broadcaster.puppetMaster = pm;
                broadcaster.muscleIndex = i;
                return new Muscle { transform = go.transform };
            }).ToArray();
            return pm;
        }

        private static Vector3 FromPlayer(Vector3 to) => (to - Camera.main.transform.position).normalized;

        // The player hits a muscle from where it stands.
        public static void Hit(PuppetMaster pm, int muscle, float damage, string attackType, string weapon)
        {
            var at = pm.muscles[muscle].transform.position;
            pm.GetComponent<SubBehaviourHealth>().TakeDamage(muscle, new Attack
            {
                damage = damage, direction = FromPlayer(at), hitPoint = at, attackType = attackType, weaponName = weapon
            });
        }

        // Something named other meets a muscle at speed, moving away from the player.
        public static void Bump(PuppetMaster pm, int muscle, float speed, string other)
        {
            var body = pm.muscles[muscle].transform;
            var dir = FromPlayer(body.position);
            var thing = new GameObject(other);
            GameObject.Live.Remove(thing);   // it flies on: nothing of it stays in the world
            var collider = thing.AddComponent<BoxCollider>();
            body.GetComponent<MuscleCollisionBroadcaster>().OnCollisionEnter(
                new Collision(collider, dir * speed, new ContactPoint(body.position, -dir)));
        }

        public static Collider Wall(string name, Vector3 center, Vector3 size)
        {
            var wall = new GameObject(name);
            wall.transform.position = center;
            var collider = wall.AddComponent<BoxCollider>();
            collider.size = size;
            return collider;
        }

        public static void SetVelocity(PuppetMaster pm, Vector3 velocity)
        {
            foreach (var m in pm.muscles) m.transform.GetComponent<Rigidbody>().velocity = velocity;
        }
    }
}
