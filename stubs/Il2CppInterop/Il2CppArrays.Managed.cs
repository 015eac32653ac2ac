// Stand-in for Il2CppInterop's il2cpp array views: Unity calls that return an il2cpp array (FindObjectsOfTypeAll,
// GetComponentsInChildren) return a managed array in the stand-ins, and IL2CPP code assigns that to an
// Il2CppArrayBase<T>. The view shares the managed array's storage.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T>
    {
        public static implicit operator Il2CppArrayBase<T>(T[] items) => items == null ? null : new ManagedArrayView(items);

        private sealed class ManagedArrayView : Il2CppArrayBase<T>
        {
            public ManagedArrayView(T[] items) : base(items) { }
        }
    }
}
