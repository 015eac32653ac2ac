// Stand-in for HarmonyX's additions to Harmony: [HarmonyWrapSafe], Harmony.CreateAndPatchAll(Type),
// PatchAll(Type) (which, unlike Lib.Harmony's class processor, also takes a class whose [HarmonyPatch] attributes
// are on its methods only) and UnpatchSelf. The patching itself is Lib.Harmony's; [HarmonyWrapSafe] patches get a
// finalizer that logs and swallows what they throw, once the loader has called HarmonyWrapSafe.Install().
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    /// <summary>Marks a patch (class or method) whose exceptions HarmonyX catches and logs instead of passing on.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HarmonyWrapSafeAttribute : Attribute { }

    /// <summary>Makes PatchAll honour [HarmonyWrapSafe]: each marked patch method logs and swallows its exceptions
    /// (a bool prefix that throws lets the original run).</summary>
    public static class HarmonyWrapSafe
    {
        private static Harmony _wrapper;

        /// <summary>Called once by the loader, before plug-ins patch.</summary>
        public static void Install()
        {
            if (_wrapper != null) return;
            _wrapper = new Harmony("HarmonyX.WrapSafe");
            _wrapper.Patch(AccessTools.Method(typeof(Harmony), nameof(Harmony.PatchAll), new[] { typeof(Assembly) }),
                postfix: new HarmonyMethod(typeof(HarmonyWrapSafe), nameof(AfterPatchAll)));
        }

        private static void AfterPatchAll(Assembly assembly)
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly)) Wrap(type);
        }

        internal static void Wrap(Type type)
        {
            if (_wrapper == null) return;
            bool wholeClass = type.IsDefined(typeof(HarmonyWrapSafeAttribute), false);
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (MethodInfo m in type.GetMethods(all))
            {
                if (!wholeClass && !m.IsDefined(typeof(HarmonyWrapSafeAttribute), false)) continue;
                if (Harmony.GetPatchInfo(m)?.Finalizers.Any(f => f.owner == _wrapper.Id) == true) continue;
                if (!Harmony.GetAllPatchedMethods().Any(o => Harmony.GetPatchInfo(o).Prefixes.Concat(Harmony.GetPatchInfo(o).Postfixes)
                        .Any(p => p.PatchMethod == m))) continue;
                _wrapper.Patch(m, finalizer: new HarmonyMethod(typeof(HarmonyWrapSafe), m.ReturnType == typeof(bool) ? nameof(SwallowBool) : nameof(Swallow)));
            }
        }

        private static Exception Swallow(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null) Console.WriteLine($"[HarmonyX] Exception in patch {__originalMethod.DeclaringType?.FullName}.{__originalMethod.Name}: {__exception}");
            return null;
        }

        private static Exception SwallowBool(Exception __exception, MethodBase __originalMethod, ref bool __result)
        {
            if (__exception != null) __result = true;
            return Swallow(__exception, __originalMethod);
        }
    }

    public static partial class HarmonyXExtensions
    {
        extension(Harmony)
        {
            /// <summary>Creates a Harmony instance (a fresh id unless one is given) and applies the type's patches.</summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.PatchAll(type);
                HarmonyWrapSafe.Wrap(type);
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            /// <summary>Applies the patches of one class: through Lib.Harmony's class processor when the class carries
            /// [HarmonyPatch] itself, otherwise method by method from the methods' own [HarmonyPatch] attributes.</summary>
            public void PatchAll(Type type)
            {
                if (HarmonyMethodExtensions.GetFromType(type).Count > 0)
                {
                    harmony.CreateClassProcessor(type).Patch();
                    return;
                }
                const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (MethodInfo patch in type.GetMethods(all))
                {
                    var attrs = HarmonyMethodExtensions.GetFromMethod(patch);
                    if (attrs.Count == 0) continue;
                    HarmonyMethod target = HarmonyMethod.Merge(attrs);
                    MethodBase original = Original(target)
                        ?? throw new ArgumentException($"Patch {type.FullName}.{patch.Name}: no method {target.declaringType}.{target.methodName} to patch");
                    var hm = new HarmonyMethod(patch);
                    if (Is<HarmonyPrefix>(patch, "Prefix")) harmony.Patch(original, prefix: hm);
                    else if (Is<HarmonyTranspiler>(patch, "Transpiler")) harmony.Patch(original, transpiler: hm);
                    else if (Is<HarmonyFinalizer>(patch, "Finalizer")) harmony.Patch(original, finalizer: hm);
                    else harmony.Patch(original, postfix: hm);
                }
            }

            /// <summary>Removes every patch this instance applied.</summary>
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }

        private static bool Is<T>(MethodInfo m, string name) where T : Attribute => m.GetCustomAttribute<T>() != null || m.Name == name;

        private static MethodBase Original(HarmonyMethod t)
        {
            if (t.declaringType == null) return null;
            switch (t.methodType)
            {
                case MethodType.Constructor: return AccessTools.Constructor(t.declaringType, t.argumentTypes);
                case MethodType.StaticConstructor: return AccessTools.GetDeclaredConstructors(t.declaringType).FirstOrDefault(c => c.IsStatic);
                case MethodType.Getter: return AccessTools.PropertyGetter(t.declaringType, t.methodName);
                case MethodType.Setter: return AccessTools.PropertySetter(t.declaringType, t.methodName);
                default: return AccessTools.Method(t.declaringType, t.methodName, t.argumentTypes);
            }
        }
    }
}
