// Stand-in for the Unity engine the game runs on: real vector math, the clock the host advances,
// objects and components kept in one live world, translation-only transforms, rigidbodies moved by
// a plain physics step (no gravity, no joints, a ground plane at y = 0), axis-aligned box
// colliders, collisions and their contact points, the animator's speed and the main camera.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { var v = this; v.Normalize(); return v; } }
        public void Normalize() { float m = magnitude; if (m > 1e-5f) { x /= m; y /= m; } else { x = 0f; y = 0f; } }
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var v = this; v.Normalize(); return v; } }
        public void Normalize() { float m = magnitude; if (m > 1e-5f) { x /= m; y /= m; z /= m; } else { x = 0f; y = 0f; z = 0f; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        // Rotation by z, then x, then y degrees, as the engine orders Euler angles.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        /// <summary>
        /// Only r, g and b: Unity's Color also carries an alpha channel a.
        /// </summary>
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Random
    {
        private static System.Random _rng = new System.Random();
        public static void InitState(int seed) { _rng = new System.Random(seed); }
        /// <summary>
        /// Draws from [0, 1) through System.Random, while Unity's Random.value and float Range can
        /// also return 1 and max.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    // The clock: the host advances time by fixedDeltaTime each physics step.
    public static class Time
    {
        /// <summary>
        /// Unity's Time.time is read-only; here it has a setter.
        /// </summary>
        public static float time { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId = 10000;
        private readonly int _id = ++_nextId;
        private string _name;
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        /// <summary>
        /// Searches only the components of objects in Live, so a GameObject itself is never found;
        /// Unity's version can return GameObjects and skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public static class Resources
    {
        /// <summary>
        /// Returns only components on live objects, while Unity's version also returns assets and
        /// inactive objects.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            GameObject.Live.SelectMany(g => g.Components.Where(type.IsInstanceOfType)).ToArray();
    }

    public sealed class GameObject : Object
    {
        // Every object of the loaded scene; a scene load empties it.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// Only the getter is overridden, so assigning a component's name has no visible effect,
        /// whereas in Unity it renames the GameObject.
        /// </summary>
        public override string name => gameObject.name;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    // Translation only: no rotation or scale, so right and forward are the world axes.
    public sealed class Transform : Component
    {
        public Vector3 position;
        /// <summary>
        /// Setting parent only links transforms for GetComponentInParent; unlike Unity, children do
        /// not follow their parent's position.
        /// </summary>
        public Transform parent;
        public Vector3 right => Vector3.right;
        public Vector3 forward => Vector3.forward;
        public Vector3 TransformPoint(Vector3 local) => position + local;
        public Vector3 InverseTransformPoint(Vector3 world) => world - position;
    }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        private Vector3 _acceleration, _angularAcceleration;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        // Force and Acceleration act over the next physics step; Impulse and VelocityChange at once.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => Apply(force, mode, ref velocity, ref _acceleration);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => Apply(torque, mode, ref angularVelocity, ref _angularAcceleration);

        private void Apply(Vector3 f, ForceMode mode, ref Vector3 speed, ref Vector3 acceleration)
        {
            switch (mode)
            {
                case ForceMode.Force: acceleration += f / mass; break;
                case ForceMode.Acceleration: acceleration += f; break;
                case ForceMode.Impulse: speed += f / mass; break;
                default: speed += f; break;
            }
        }

        internal void Step(float dt)
        {
            velocity += _acceleration * dt;
            angularVelocity += _angularAcceleration * dt;
            _acceleration = Vector3.zero;
            _angularAcceleration = Vector3.zero;
            var p = position + velocity * dt;
            if (p.y < 0f)
            {
                p.y = 0f;
                if (velocity.y < 0f) velocity.y = 0f;
            }
            position = p;
        }
    }

    // An axis-aligned box around its transform's position.
    public class Collider : Component
    {
        public bool isTrigger;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.position, h = size * 0.5f;
            return new Vector3(Mathf.Clamp(p.x, c.x - h.x, c.x + h.x), Mathf.Clamp(p.y, c.y - h.y, c.y + h.y),
                Mathf.Clamp(p.z, c.z - h.z, c.z + h.z));
        }
    }

    public sealed class BoxCollider : Collider { }

    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }
    }

    public sealed class Collision : Il2CppObjectBase
    {
        private readonly ContactPoint[] _contacts;
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];

        public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts;
        }
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Object.FindObjectsOfType<Collider>().Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        // One physics step: every body moves by its velocity, kept above the ground plane.
        public static void Simulate(float step)
        {
            // Bodies pass through each other and through colliders, and no collision callbacks
            // fire; Unity's Physics.Simulate also resolves contacts and sends collision messages.
            foreach (var body in Object.FindObjectsOfType<Rigidbody>()) body.Step(step);
        }
    }

    public sealed class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Settable and stored here, while Unity's Camera.main is read-only and looks up the
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }
}
