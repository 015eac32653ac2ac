/*
 * Lets employees be assigned to buildable objects that belong to a property other than the one the
 * management UI is showing, using Harmony patches on the game's validation and selection methods.
 * Validation and selection methods first have each BuildableItem found in their arguments
 * temporarily re-parented to the management canvas's current property. They then have those
 * parents put back, and in one set a failed result is turned into success when its reason text is
 * about a wrong or different property. Validator methods that return bool with a reason
 * out-parameter get only that last override. The swap list travels from prefix to postfix and
 * finalizer through Harmony's __state, and the located canvas is cached in static fields shared by
 * all patched calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.UI.Management;
using UnityEngine;
using BuildableItem = Il2CppScheduleOne.EntityFramework.BuildableItem;
using Property = Il2CppScheduleOne.Property.Property;

namespace EvraNo;

internal static class EmployeeAssignmentCompat
{
    /// <summary>
    /// Set before any patching is tried, so a failed or partial install is never retried by a later
    /// Install call.
    /// </summary>
    private static bool installed;
    private static Harmony harmony;
    /// <summary>
    /// Last canvas that yielded a property; reused only while it is still active, otherwise cleared
    /// and looked up again.
    /// </summary>
    private static ManagementWorldspaceCanvas managementCanvas;
    /// <summary>
    /// Unscaled-time threshold before which a full scene scan for canvases is skipped, throttling
    /// scans to one per 0.2 seconds.
    /// </summary>
    private static float nextCanvasLookup;

    /// <summary>
    /// Clears the cached canvas and the throttle so the next lookup can scan immediately instead of
    /// waiting out the 0.2 second window.
    /// </summary>
    internal static void ResetManagementStateCache()
    {
        managementCanvas = null;
        nextCanvasLookup = 0f;
    }

    /// <summary>
    /// Idempotent entry point; every patch helper swallows its own errors, so one missing method or
    /// type leaves the others in place.
    /// </summary>
    internal static void Install()
    {
        if (installed) return;
        installed = true;

        try
        {
            harmony = new Harmony("evrano.employee.assignment.crossproperty");
            PatchBuildableValidation(typeof(ObjectFieldUI));
            PatchBuildableValidation(typeof(ObjectListFieldUI));
            PatchBuildableSelection(typeof(ObjectFieldUI), "ObjectSelected");
            PatchBuildableSelection(typeof(ObjectFieldUI), "ObjectsSelected");
            PatchBuildableSelection(typeof(ObjectListFieldUI), "ObjectSelected");
            PatchBuildableSelection(typeof(ObjectListFieldUI), "ObjectsSelected");
            PatchWrongPropertyValidator(typeof(ObjectSelector), "IsObjectTypeValid");
            PatchWrongPropertyValidator(typeof(EmployeeHome), "IsBuildableEntityAValidEmployeeHome");
            PatchWrongPropertyValidator(typeof(BotanistConfiguration), "IsStationValid");
            PatchWrongPropertyValidator(typeof(ChemistConfiguration), "IsStationValid");
            PatchWrongPropertyValidator(typeof(CleanerConfiguration), "IsObjValid");
            PatchWrongPropertyValidator(typeof(PackagerConfiguration), "IsStationValid");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Patches every instance overload named ObjectValid whose first parameter is a BuildableItem.
    /// The postfix binds `reason` by name, so an overload without a parameter of that name fails to
    /// patch and is skipped by the catch.
    /// </summary>
    private static void PatchBuildableValidation(Type type)
    {
        if (type == null || harmony == null) return;
        try
        {
            MethodInfo prefix = AccessTools.Method(typeof(EmployeeAssignmentCompat), "PropertySwapPrefix");
            MethodInfo postfix = AccessTools.Method(typeof(EmployeeAssignmentCompat), "ObjectValidPostfix");
            MethodInfo finalizer = AccessTools.Method(typeof(EmployeeAssignmentCompat), "PropertyRestoreFinalizer");
            // A missing finalizer is tolerated, and the patch then has no restore on exceptions,
            // but the prefix and postfix must both resolve or nothing is patched.
            if (prefix == null || postfix == null) return;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int methodIndex = 0; methods != null && methodIndex < methods.Length; methodIndex++)
            {
                MethodInfo method = methods[methodIndex];
                if (method == null || method.Name != "ObjectValid") continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length < 1 || !IsBuildableParameter(parameters[0].ParameterType)) continue;

                harmony.Patch(
                    method,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(finalizer));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Like PatchBuildableValidation, but the first parameter may be a generic collection of
    /// buildables, and the postfix only restores parents without touching any result.
    /// </summary>
    private static void PatchBuildableSelection(Type type, string methodName)
    {
        if (type == null || harmony == null || string.IsNullOrWhiteSpace(methodName)) return;
        try
        {
            MethodInfo prefix = AccessTools.Method(typeof(EmployeeAssignmentCompat), "PropertySwapPrefix");
            MethodInfo postfix = AccessTools.Method(typeof(EmployeeAssignmentCompat), "PropertyRestorePostfix");
            MethodInfo finalizer = AccessTools.Method(typeof(EmployeeAssignmentCompat), "PropertyRestoreFinalizer");
            if (prefix == null || postfix == null) return;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int methodIndex = 0; methods != null && methodIndex < methods.Length; methodIndex++)
            {
                MethodInfo method = methods[methodIndex];
                if (method == null || method.Name != methodName) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length < 1 || !ParameterContainsBuildable(parameters[0].ParameterType)) continue;

                harmony.Patch(
                    method,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(finalizer));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries a real type check against BuildableItem first, then falls back to a case-insensitive
    /// name match, so wrapper or derived types whose name contains BuildableItem also qualify.
    /// </summary>
    private static bool IsBuildableParameter(Type type)
    {
        if (type == null) return false;

        Type buildableType = null;
        try { buildableType = typeof(BuildableItem); } catch { }
        if (buildableType != null)
        {
            try
            {
                if (type == buildableType || buildableType.IsAssignableFrom(type)) return true;
            }
            catch { }
        }

        string fullName = type.FullName ?? type.Name ?? string.Empty;
        return fullName.IndexOf("BuildableItem", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Accepts a buildable itself, any generic type with a buildable type argument (for example a
    /// list of BuildableItem), or any type whose full name mentions BuildableItem.
    /// </summary>
    private static bool ParameterContainsBuildable(Type type)
    {
        if (IsBuildableParameter(type)) return true;
        if (type == null) return false;

        try
        {
            if (type.IsGenericType)
            {
                Type[] genericArgs = type.GetGenericArguments();
                for (int index = 0; genericArgs != null && index < genericArgs.Length; index++)
                {
                    if (IsBuildableParameter(genericArgs[index])) return true;
                }
            }
        }
        catch { }

        string fullName = type.FullName ?? type.Name ?? string.Empty;
        return fullName.IndexOf("BuildableItem", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Leaves __state null when nothing was swapped, so the postfix and finalizer see null and
    /// Restore returns at once.
    /// </summary>
    private static void PropertySwapPrefix(object __instance, object[] __args, out List<Swap> __state)
    {
        __state = null;
        Property property = GetCurrentManagementProperty(__instance);
        if (property == null || __args == null || __args.Length == 0) return;

        List<Swap> swaps = new List<Swap>();

        for (int argIndex = 0; argIndex < __args.Length; argIndex++)
        {
            CollectAndSwap(__args[argIndex], property, swaps);
        }

        if (swaps.Count > 0)
        {
            __state = swaps;
        }
    }

    /// <summary>
    /// Parents are restored before the result is inspected, so the object is never left pointing at
    /// the borrowed property even when the result is overridden.
    /// </summary>
    private static void ObjectValidPostfix(ref bool __result, ref string reason, List<Swap> __state)
    {
        Restore(__state);

        // Only failures are changed, and only those whose reason passes IsWrongPropertyReason; any
        // other failure reason is kept as the game reported it.
        if (__result) return;
        if (!IsWrongPropertyReason(reason)) return;
        __result = true;
        reason = string.Empty;
    }

    /// <summary>
    /// Used for validators that never get a swap, so there is no __state to restore here.
    /// </summary>
    private static void WrongPropertyValidationPostfix(ref bool __result, ref string reason)
    {
        if (__result) return;
        if (!IsWrongPropertyReason(reason)) return;

        __result = true;
        reason = string.Empty;
    }

    /// <summary>
    /// Includes static methods and requires the exact shape bool M(buildable, out/ref string);
    /// overloads with any other signature are skipped.
    /// </summary>
    private static void PatchWrongPropertyValidator(Type type, string methodName)
    {
        if (type == null || harmony == null || string.IsNullOrWhiteSpace(methodName)) return;

        try
        {
            MethodInfo postfix = AccessTools.Method(typeof(EmployeeAssignmentCompat), "WrongPropertyValidationPostfix");
            if (postfix == null) return;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            for (int methodIndex = 0; methods != null && methodIndex < methods.Length; methodIndex++)
            {
                MethodInfo method = methods[methodIndex];
                if (method == null || method.Name != methodName) continue;
                if (method.ReturnType != typeof(bool)) continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length != 2) continue;
                if (!IsBuildableParameter(parameters[0].ParameterType)) continue;

                Type outParam = parameters[1].ParameterType;
                if (!outParam.IsByRef || outParam.GetElementType() != typeof(string)) continue;

                harmony.Patch(method, postfix: new HarmonyMethod(postfix));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// On normal completion this postfix runs and then the finalizer runs too, and Restore clears
    /// the list so the second call does nothing.
    /// </summary>
    private static void PropertyRestorePostfix(List<Swap> __state)
    {
        Restore(__state);
    }

    /// <summary>
    /// Returning the incoming exception unchanged rethrows it, so the patch only adds the restore
    /// and never hides the error.
    /// </summary>
    private static Exception PropertyRestoreFinalizer(Exception __exception, List<Swap> __state)
    {
        Restore(__state);
        return __exception;
    }

    /// <summary>
    /// Underscores and hyphens become spaces first, so "Wrong_Property" becomes "Wrong Property"
    /// and matches. Text containing both "property" and "same", such as "must be in the same
    /// property", matches as well.
    /// </summary>
    private static bool IsWrongPropertyReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return false;

        string normalized = reason.Replace("_", " ").Replace("-", " ").Trim();
        return normalized.IndexOf("wrong property", StringComparison.OrdinalIgnoreCase) >= 0
            || normalized.IndexOf("different property", StringComparison.OrdinalIgnoreCase) >= 0
            || (normalized.IndexOf("property", StringComparison.OrdinalIgnoreCase) >= 0
                && normalized.IndexOf("same", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Tries three shapes in turn: a single BuildableItem, then an indexable collection with Count
    /// and an int indexer, then any IEnumerable. The indexed path returns even if no element was a
    /// buildable, so the enumerable path runs only when it is absent or throws.
    /// </summary>
    private static void CollectAndSwap(object value, Property targetProperty, List<Swap> swaps)
    {
        if (value == null || targetProperty == null || swaps == null) return;

        BuildableItem item = value as BuildableItem;
        if (item != null)
        {
            SwapOne(item, targetProperty, swaps);
            return;
        }

        try
        {
            Type type = value.GetType();
            PropertyInfo countProperty = type.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo itemMethod = type.GetMethod("get_Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int) }, null);
            if (countProperty != null && itemMethod != null)
            {
                int count = Convert.ToInt32(countProperty.GetValue(value, null));
                // Caps the walk at 256 elements; a count of 1000 still visits only indices 0 to
                // 255.
                if (count > 256) count = 256;
                for (int index = 0; index < count; index++)
                {
                    object element = null;
                    try
                    {
                        element = itemMethod.Invoke(value, new object[] { index });
                    }
                    catch
                    {
                    }

                    BuildableItem elementItem = element as BuildableItem;
                    if (elementItem != null)
                    {
                        SwapOne(elementItem, targetProperty, swaps);
                    }
                }

                return;
            }
        }
        catch
        {
        }

        try
        {
            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null) return;

            int enumeratedCount = 0;
            foreach (object element in enumerable)
            {
                // Same 256 cap as the indexed path: the 257th element breaks the loop before it is
                // examined.
                if (++enumeratedCount > 256) break;
                BuildableItem elementItem = element as BuildableItem;
                if (elementItem != null)
                {
                    SwapOne(elementItem, targetProperty, swaps);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Items already on the target property are skipped, and an item is recorded only if its parent
    /// was actually changed, so Restore never writes to untouched objects.
    /// </summary>
    private static void SwapOne(BuildableItem item, Property targetProperty, List<Swap> swaps)
    {
        if (item == null || targetProperty == null) return;

        // If the getter throws, original stays null and null is what gets restored later.
        Property original = null;
        try
        {
            original = item.ParentProperty;
        }
        catch
        {
        }

        if (SameProperty(original, targetProperty)) return;
        if (!TrySetParentProperty(item, targetProperty)) return;

        swaps.Add(new Swap { Item = item, Original = original });
    }

    /// <summary>
    /// Walks the list from last to first so that changes are undone in the reverse of the order
    /// they were made.
    /// </summary>
    private static void Restore(List<Swap> swaps)
    {
        if (swaps == null || swaps.Count == 0) return;
        for (int index = swaps.Count - 1; index >= 0; index--)
        {
            Swap swap = swaps[index];
            if (swap == null || swap.Item == null) continue;

            TrySetParentProperty(swap.Item, swap.Original);
        }

        // Clearing makes a second Restore on the same list a no-op, which matters because postfix
        // and finalizer can both receive it.
        try { swaps.Clear(); } catch { }
    }

    /// <summary>
    /// Two nulls count as equal and one null as different. Otherwise the native pointers are
    /// compared, because two managed wrappers can wrap the same native object.
    /// </summary>
    private static bool SameProperty(Property a, Property b)
    {
        if (a == null || b == null) return a == null && b == null;
        try
        {
            return ((Il2CppObjectBase)a).Pointer == ((Il2CppObjectBase)b).Pointer;
        }
        catch
        {
            return object.ReferenceEquals(a, b);
        }
    }

    /// <summary>
    /// Tries four ways to assign the parent in turn. Only the first checks the value by reading it
    /// back; the reflection paths report success as soon as the setter or field write does not
    /// throw. Returns false only when every attempt fails.
    /// </summary>
    private static bool TrySetParentProperty(BuildableItem item, Property property)
    {
        if (item == null) return false;

        try
        {
            item.ParentProperty = property;
            if (SameProperty(item.ParentProperty, property)) return true;
        }
        catch
        {
        }

        try
        {
            PropertyInfo propertyInfo = item.GetType().GetProperty("ParentProperty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo setter = propertyInfo == null ? null : propertyInfo.GetSetMethod(true);
            if (setter != null)
            {
                setter.Invoke(item, new object[] { property });
                return true;
            }
        }
        catch
        {
        }

        try
        {
            // Looks up the auto-property backing field under two naming forms before giving up on
            // this route.
            FieldInfo backingField = item.GetType().GetField("_ParentProperty_k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? item.GetType().GetField("<ParentProperty>k__BackingField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (backingField != null)
            {
                backingField.SetValue(item, property);
                return true;
            }
        }
        catch
        {
        }

        try
        {
            MethodInfo setter = AccessTools.Method(item.GetType(), "set_ParentProperty");
            if (setter != null)
            {
                setter.Invoke(item, new object[] { property });
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Resolves which property the UI is managing, in order: the canvas above the calling UI
    /// component, then the cached canvas if it is still active, then a throttled scan of all
    /// canvases. Returns null when none yields a property.
    /// </summary>
    private static Property GetCurrentManagementProperty(object uiInstance)
    {
        try
        {
            Component component = uiInstance as Component;
            if (component != null && component.gameObject != null)
            {
                ManagementWorldspaceCanvas nearestCanvas = component.GetComponentInParent<ManagementWorldspaceCanvas>();
                // The nearest parent canvas is trusted without the active check, since the calling
                // UI component sits inside it.
                Property nearestProperty = GetUsableCanvasProperty(nearestCanvas, false);
                if (nearestProperty != null)
                {
                    managementCanvas = nearestCanvas;
                    return nearestProperty;
                }
            }
        }
        catch
        {
        }

        Property cachedProperty = GetUsableCanvasProperty(managementCanvas, true);
        if (cachedProperty != null) return cachedProperty;
        managementCanvas = null;

        float now = UnityEngine.Time.unscaledTime;
        // Within 0.2 seconds of the last scan, for example a call at 1.10 after a scan at 1.00,
        // this returns null without scanning.
        if (now < nextCanvasLookup) return null;
        nextCanvasLookup = now + 0.2f;

        ManagementWorldspaceCanvas activeCanvas = null;
        int usableCanvasCount = 0;
        try
        {
            UnityEngine.Object[] objects = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(ManagementWorldspaceCanvas)));
            for (int index = 0; objects != null && index < objects.Length; index++)
            {
                // FindObjectsOfTypeAll returns base UnityEngine objects, so each one is cast to
                // the canvas type and skipped when the cast gives null.
                ManagementWorldspaceCanvas canvas = objects[index] == null ? null : objects[index].TryCast<ManagementWorldspaceCanvas>();
                if (canvas == null) continue;

                Property property = GetUsableCanvasProperty(canvas, false);
                if (property == null) continue;

                usableCanvasCount++;
                // Keeps the first canvas that has a property, whether or not it is active, as a
                // fallback for the single-canvas case.
                if (activeCanvas == null) activeCanvas = canvas;
                if (!IsCanvasActive(canvas)) continue;

                managementCanvas = canvas;
                return property;
            }
        }
        catch
        {
        }

        // When no canvas is active but exactly one has a property, that one is used. With two or
        // more such canvases the answer would be ambiguous, so null is returned.
        if (usableCanvasCount == 1 && activeCanvas != null)
        {
            managementCanvas = activeCanvas;
            return GetUsableCanvasProperty(activeCanvas, false);
        }

        return null;
    }

    /// <summary>
    /// A canvas counts as active only if its GameObject is active in the hierarchy and the
    /// component itself is enabled. Errors while reading the GameObject count as inactive.
    /// </summary>
    private static bool IsCanvasActive(ManagementWorldspaceCanvas canvas)
    {
        if (canvas == null) return false;

        try
        {
            if (canvas.gameObject == null) return false;
            if (!canvas.gameObject.activeInHierarchy) return false;
        }
        catch
        {
            return false;
        }

        try
        {
            Behaviour behaviour = canvas as Behaviour;
            if (behaviour != null && !behaviour.enabled) return false;
        }
        catch
        {
        }

        return true;
    }

    /// <summary>
    /// requireActive is true only for the cached canvas; callers that have just located a canvas
    /// skip the check.
    /// </summary>
    private static Property GetUsableCanvasProperty(ManagementWorldspaceCanvas canvas, bool requireActive)
    {
        if (canvas == null) return null;
        if (requireActive && !IsCanvasActive(canvas)) return null;

        try
        {
            return canvas.CurrentProperty;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records one re-parented item and the parent it had before, so Restore can put that parent
    /// back.
    /// </summary>
    private sealed class Swap
    {
        internal BuildableItem Item;
        internal Property Original;
    }
}
