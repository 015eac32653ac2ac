// Stand-in for HarmonyX's additions to Harmony: [HarmonyWrapSafe], Harmony.CreateAndPatchAll(Type),
// PatchAll(Type) (which, unlike Lib.Harmony's class processor, also takes a class whose [HarmonyPatch] attributes
// are on its methods only) and UnpatchSelf. The patching itself is Lib.Harmony's.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    /// <summary>Marks a patch (class or method) whose exceptions HarmonyX catches and logs instead of passing on.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HarmonyWrapSafeAttribute : Attribute { }

    public static partial class HarmonyXExtensions
    {
        extension(Harmony)
        {
            /// <summary>Creates a Harmony instance (a fresh id unless one is given) and applies the type's patches.</summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                harmony.PatchAll(type);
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
