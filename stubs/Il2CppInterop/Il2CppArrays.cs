// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: il2cpp arrays as wrappers over a managed array. The
// conversion to and from T[] shares the same storage, so a callee that fills the array fills the caller's. Also the
// Il2CppInterop.Runtime.Runtime namespace, which the mods import.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? new T[0]; }
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The namespace of Il2CppInterop's runtime internals, imported by the mod; nothing in it is used.</summary>
    internal static class NamespaceMarker { }
}
