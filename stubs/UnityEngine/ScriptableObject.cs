// Stand-in for UnityEngine.ScriptableObject: a data asset (an Object that is not in a scene).
using System;
using StandIn;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Engine.CreateInstance(typeof(T));
    }
}
