// Stand-in for Il2CppInterop's conversion of a managed System.Action into a UnityAction listener (IL2CPP code writes
// `AddListener((Action)…)`); lambdas and method groups still bind to the UnityAction overloads.
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    public static partial class UnityEventActionExtensions
    {
        public static void AddListener(this UnityEvent unityEvent, Action call) => unityEvent.AddListener(new UnityAction(call));
        public static void AddListener<T0>(this UnityEvent<T0> unityEvent, Action<T0> call) => unityEvent.AddListener(new UnityAction<T0>(call));
    }
}
