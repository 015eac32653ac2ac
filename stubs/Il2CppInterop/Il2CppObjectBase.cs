// Stand-in for Il2CppInterop's object base: here every object is a plain managed object, so
// Cast/TryCast are managed casts and Pointer is a stable per-object handle.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;
        private IntPtr _pointer;

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { _pointer = pointer; }

        public IntPtr Pointer
        {
            get
            {
                if (_pointer == IntPtr.Zero) _pointer = new IntPtr(Interlocked.Add(ref _nextPointer, 16));
                return _pointer;
            }
        }

        public T Cast<T>() where T : class
        {
            if (this is T t) return t;
            throw new InvalidCastException($"Can't cast object of type {GetType().FullName} to type {typeof(T).FullName}");
        }

        public T TryCast<T>() where T : class => this as T;
    }
}
