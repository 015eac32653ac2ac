// Stand-in for Il2CppInterop's ClassInjector registration: a managed class can be used as an il2cpp component once
// registered, and registration needs the pointer constructor (IntPtr) that Il2CppInterop wraps native objects with.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static bool IsTypeRegisteredInIl2Cpp(Type type) { lock (Registered) return Registered.Contains(type); }
        public static bool IsTypeRegisteredInIl2Cpp<T>() => IsTypeRegisteredInIl2Cpp(typeof(T));
        public static void RegisterTypeInIl2Cpp<T>() => RegisterTypeInIl2Cpp(typeof(T));

        public static void RegisterTypeInIl2Cpp(Type type)
        {
            if (type.GetConstructor(new[] { typeof(IntPtr) }) == null)
                throw new ArgumentException($"Type {type.FullName} has no public constructor taking IntPtr, so il2cpp objects of it can't be wrapped");
            lock (Registered) Registered.Add(type);
        }
    }
}
