/*
 * Reads and writes an instance field or property by name through reflection, on public and private
 * members alike. TryRead and TryWrite do the lookup, try a field before a property, and turn every
 * exception into false. The public wrappers add the type checks or conversion.
 */
using System;
using System.Reflection;

namespace RagdollOnHit
{
    // Field and property access by name on game objects whose members differ between builds.
    // Every call returns false when the member is missing or can't be read or written.
    internal static class Reflect
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static bool TryRead(object obj, string name, out object value)
        {
            value = null;
            try
            {
                if (obj == null) return false;
                var type = obj.GetType();
                var field = type.GetField(name, Members);
                // A field of that name wins over a property of the same name.
                if (field != null) { value = field.GetValue(obj); return true; }
                var prop = type.GetProperty(name, Members);
                if (prop == null || !prop.CanRead) return false;
                value = prop.GetValue(obj);
                return true;
            }
            catch { return false; }
        }

        private static bool TryWrite(object obj, string name, object value)
        {
            try
            {
                if (obj == null) return false;
                var type = obj.GetType();
                var field = type.GetField(name, Members);
                // Convert.ChangeType turns, for example, a float into a double field. A conversion
                // that throws is caught and gives false.
                if (field != null) { field.SetValue(obj, Convert.ChangeType(value, field.FieldType)); return true; }
                var prop = type.GetProperty(name, Members);
                if (prop == null || !prop.CanWrite) return false;
                prop.SetValue(obj, Convert.ChangeType(value, prop.PropertyType));
                return true;
            }
            catch { return false; }
        }

        public static bool TryGet(object obj, string name, out float value)
        {
            value = 0f;
            // Only float, double and int are accepted, so an int 3 gives 3f while a long or a
            // string gives false.
            if (!TryRead(obj, name, out object raw) || !(raw is float || raw is double || raw is int)) return false;
            value = Convert.ToSingle(raw);
            return true;
        }

        public static bool TryGet(object obj, string name, out bool value)
        {
            value = false;
            // Only a boxed bool passes; no conversion is tried.
            if (!TryRead(obj, name, out object raw) || !(raw is bool b)) return false;
            value = b;
            return true;
        }

        public static bool TrySet(object obj, string name, float value) => TryWrite(obj, name, value);

        public static bool TrySetBool(object obj, string name, bool value) => TryWrite(obj, name, value);

        // The object as its runtime class, and that class's name.
        public static object ResolveRuntimeType(object obj, out string typeName)
        {
            // Returns obj unchanged and names its runtime class, or "null" for null.
            typeName = obj != null ? obj.GetType().Name : "null";
            return obj;
        }
    }
}
