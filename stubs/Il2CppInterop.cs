// Stand-in for Il2CppInterop, the bridge between the game's Il2Cpp objects and managed code:
// the proxy base with TryCast, and Il2CppType.Of. Here every object is already managed, so a
// cast is a plain type test.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}
