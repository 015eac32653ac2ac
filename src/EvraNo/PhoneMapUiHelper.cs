/*
 * Finds the UI object currently selected in Unity's EventSystem and decides whether a GameObject
 * is a map element whose own name or an ancestor's contains "poi". The EventSystem type and its
 * current and currentSelectedGameObject members are resolved by reflection on first use and kept
 * in static fields. Only assemblies that Schedule1MenuMod.IsUglyMenuReflectionTargetAssembly
 * accepts are searched. Map membership is judged from the object's slash-joined hierarchy path,
 * and the "poi" test from the names of its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EvraNo
{
    internal static class PhoneMapUiHelper
    {
        /// <summary>
        /// Set before the lookup runs, so the search happens once per process; if it fails, the
        /// cached members stay null and every later selection query returns null.
        /// </summary>
        private static bool eventSystemReflectionReady;
        private static Type eventSystemType;
        private static PropertyInfo eventSystemCurrentProperty;
        private static FieldInfo eventSystemCurrentField;
        /// <summary>
        /// Resolved from the runtime type of the first non-null current EventSystem and reused for
        /// every later instance.
        /// </summary>
        private static PropertyInfo selectedGameObjectProperty;
        private static FieldInfo selectedGameObjectField;

        internal static GameObject GetSelectedUiGameObjectForMapBlocker()
        {
            return GetSelectedUiGameObject();
        }

        /// <summary>
        /// Starts at the object itself and walks up at most 16 levels, returning true at the first
        /// name containing "poi" in any case; a transform named "Content" stops the climb. Example:
        /// for Canvas/MapApp/Content/PoiPin/Label, Label fails and PoiPin matches, so true; for
        /// Canvas/MapApp/Content/Label, Label fails and Content stops the walk, so false.
        /// </summary>
        internal static bool IsMapPoiObjectForBlocker(GameObject obj)
        {
            if (obj == null || !IsMapObject(obj))
                return false;

            try
            {
                Transform transform = obj.transform;
                int guard = 0;
                while (transform != null && guard++ < 16)
                {
                    string name = transform.name ?? string.Empty;
                    if (name.IndexOf("poi", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;

                    if (string.Equals(name, "Content", StringComparison.OrdinalIgnoreCase))
                        break;
                    transform = transform.parent;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool IsMapObject(GameObject obj)
        {
            if (obj == null)
                return false;

            // SafePath yields "NULL" or "<ERR>" on failure, and neither matches below, so such
            // objects count as outside the map. Example: Canvas/Phone/MapApp/Content matches the
            // "/MapApp/" test, and a root named MapApp matches the equality test.
            string path = SafePath(obj);
            return path.IndexOf("/MapApp/", StringComparison.OrdinalIgnoreCase) >= 0
                || path.EndsWith("/MapApp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "MapApp", StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureEventSystemReflection()
        {
            if (eventSystemReflectionReady)
                return;

            eventSystemReflectionReady = true;
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Stops at the first accepted assembly that defines the type; a GetType call that
                // throws only skips that one assembly.
                for (int i = 0; i < assemblies.Length && eventSystemType == null; i++)
                {
                    if (!Schedule1MenuMod.IsUglyMenuReflectionTargetAssembly(assemblies[i]))
                        continue;

                    try
                    {
                        eventSystemType = assemblies[i].GetType("UnityEngine.EventSystems.EventSystem", false);
                    }
                    catch
                    {
                    }
                }

                if (eventSystemType == null)
                    return;

                eventSystemCurrentProperty = eventSystemType.GetProperty(
                    "current",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                eventSystemCurrentField = eventSystemType.GetField(
                    "current",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch
            {
                eventSystemType = null;
            }
        }

        private static GameObject GetSelectedUiGameObject()
        {
            try
            {
                EnsureEventSystemReflection();
                if (eventSystemType == null)
                    return null;

                object eventSystem = null;
                // The static current member is tried as a property first and as a field second,
                // each guarded on its own so that one failing still allows the other.
                try { if (eventSystemCurrentProperty != null) eventSystem = eventSystemCurrentProperty.GetValue(null, null); }
                catch { }
                if (eventSystem == null)
                {
                    try { if (eventSystemCurrentField != null) eventSystem = eventSystemCurrentField.GetValue(null); }
                    catch { }
                }
                if (eventSystem == null)
                    return null;

                if (selectedGameObjectProperty == null && selectedGameObjectField == null)
                {
                    Type eventSystemInstanceType = eventSystem.GetType();
                    selectedGameObjectProperty = eventSystemInstanceType.GetProperty(
                        "currentSelectedGameObject",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    selectedGameObjectField = eventSystemInstanceType.GetField(
                        "currentSelectedGameObject",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }

                object selected = null;
                try { if (selectedGameObjectProperty != null) selected = selectedGameObjectProperty.GetValue(eventSystem, null); }
                catch { }
                if (selected == null)
                {
                    try { if (selectedGameObjectField != null) selected = selectedGameObjectField.GetValue(eventSystem); }
                    catch { }
                }

                // Anything that is not a GameObject, including null, comes back as null.
                return selected as GameObject;
            }
            catch
            {
                return null;
            }
        }

        private static string SafePath(GameObject obj)
        {
            if (obj == null)
                return "NULL";
            try { return GetTransformPath(obj.transform); }
            catch { return "<ERR>"; }
        }

        /// <summary>
        /// Builds the path root first by collecting names from the given transform upward, capped
        /// at 64 levels; a name that throws becomes empty and a parent that throws ends the climb.
        /// </summary>
        private static string GetTransformPath(Transform transform)
        {
            if (transform == null)
                return "NULL";

            List<string> pieces = new List<string>();
            Transform current = transform;
            int guard = 0;
            while (current != null && guard++ < 64)
            {
                string name = string.Empty;
                try { name = current.name ?? string.Empty; } catch { }
                pieces.Add(name);
                try { current = current.parent; } catch { current = null; }
            }
            pieces.Reverse();
            return Sanitize(string.Join("/", pieces.ToArray()));
        }

        private static string Sanitize(string text)
        {
            if (text == null)
                return string.Empty;
            // Turns carriage returns and line feeds into the literal two-character sequences so
            // the path stays on one line.
            return text.Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
