// Stand-in for Il2CppSystem's object model (Il2CppSystem.Object, Il2CppSystem.Type, Il2CppSystem.Reflection.MemberInfo):
// over managed types an il2cpp type is a wrapper of the managed System.Type, converting to and from it.
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public partial class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(System.IntPtr pointer) : base(pointer) { }

        /// <summary>The il2cpp type of this object: its runtime class.</summary>
        public Type GetIl2CppType() => Type.Of(GetType());
    }

    public partial class Type : Reflection.MemberInfo
    {
        private static readonly ConcurrentDictionary<System.Type, Type> Wrappers = new();
        private readonly System.Type _managed;

        private Type(System.Type managed) { _managed = managed; }

        /// <summary>One wrapper per managed type, so two lookups of the same type compare equal.</summary>
        internal static Type Of(System.Type managed) => Wrappers.GetOrAdd(managed, t => new Type(t));

        /// <summary>The managed type this il2cpp type stands for.</summary>
        public System.Type ManagedType => _managed;
        public override string Name => _managed.Name;
        public string FullName => _managed.FullName;
        public override string ToString() => FullName;
        public static implicit operator System.Type(Type type) => type?._managed;
        public static implicit operator Type(System.Type type) => type == null ? null : Of(type);
    }
}

namespace Il2CppSystem.Reflection
{
    public abstract partial class MemberInfo : Object
    {
        public abstract string Name { get; }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Marks a member Il2CppInterop must not expose to il2cpp (managed-only signatures).</summary>
    [System.AttributeUsage(System.AttributeTargets.Method | System.AttributeTargets.Property | System.AttributeTargets.Field | System.AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : System.Attribute { }
}
