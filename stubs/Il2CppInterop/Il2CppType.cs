// Stand-in for Il2CppInterop.Runtime.Il2CppType and the Il2CppInterop.Runtime.Injection namespace: here every
// type is a managed type, so the "IL2CPP type" of a class is its System.Type.
using System;

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        public static Type From(Type type) => type;
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Types need no registration with a managed runtime; the namespace is imported by the mods.</summary>
    public static partial class ClassInjector { }
}
