// Stand-in for the game's own types that the mods touch: the puppet (PuppetMaster, its muscles and
// behaviours), the NPC's health with its damage entry point, the muscle collision broadcaster, the
// attack data a hit carries and the AI parts that move an NPC. Plain state, no game logic beyond
// taking damage.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public sealed class PuppetMaster : MonoBehaviour
    {
        public Muscle[] muscles;
        public BehaviourBase[] behaviours;
        public bool isAlive = true;
        public bool isKilling;
        public Animator targetAnimator;
        public float mappingWeight = 1f;
        public float muscleWeight = 1f;
    }

    public sealed class Muscle : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Transform transform;
        public Props props = new Props();

        public sealed class Props
        {
            public float muscleWeight = 1f;
            public float mappingWeight = 1f;
        }
    }

    public class BehaviourBase : MonoBehaviour { }

    // Puppet: pinned to the animation; Unpinned: a limp ragdoll; it may stand up again only while
    // canGetUp is on.
    public sealed class BehaviourPuppet : BehaviourBase
    {
        public enum State { Puppet, Unpinned }
        public State state = State.Puppet;
        public bool canGetUp = true;
    }

    public sealed class SubBehaviourHealth : MonoBehaviour
    {
        public float cur_hp = 10f;
        public float maxHitPoints = 10f;
        public float stun_arm_lf = 1f, stun_arm_rt = 1f, stun_leg_lf = 1f, stun_leg_rt = 1f, stun_spine = 1f;

        // The damage entry point every hit on the NPC goes through: the pool loses the damage, the
        // hit limb's stun drops by the share of the pool it cost, and an empty pool kills.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(int muscleIndex, Attack attack)
        {
            var pm = GetComponent<PuppetMaster>();
            if (pm == null || !pm.isAlive) return;
            float share = maxHitPoints > 0f ? attack.damage / maxHitPoints : 1f;
            if (muscleIndex >= 1 && muscleIndex <= 3) stun_leg_lf = Mathf.Max(0f, stun_leg_lf - share);
            else if (muscleIndex >= 4 && muscleIndex <= 6) stun_leg_rt = Mathf.Max(0f, stun_leg_rt - share);
            else if (muscleIndex >= 10 && muscleIndex <= 12) stun_arm_lf = Mathf.Max(0f, stun_arm_lf - share);
            else if (muscleIndex >= 13 && muscleIndex <= 15) stun_arm_rt = Mathf.Max(0f, stun_arm_rt - share);
            else stun_spine = Mathf.Max(0f, stun_spine - share);
            cur_hp = Mathf.Max(0f, cur_hp - attack.damage);
            if (cur_hp <= 0f) pm.isAlive = false;
        }
    }

    // Sits on every muscle and hears its collisions; the engine calls the two callbacks.
    public sealed class MuscleCollisionBroadcaster : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public int muscleIndex;
        public MuscleCollisionBroadcaster otherBroadcaster;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionStay(Collision collision) { }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    // What a hit carries: its damage, travel direction, where it landed, the attack type's name
    // (Piercing, Blunt, Stabbing, ...) and the weapon's name.
    public sealed class Attack
    {
        public float damage;
        public Vector3 direction;
        public Vector3 hitPoint;
        public string attackType;
        public string weaponName;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    // The NPC's AI parts: each one moves the NPC while enabled.
    public sealed class Locomotion : Behaviour { }
    public sealed class Navigation : Behaviour { }
    public sealed class LiteLocomotion : Behaviour { }
}
