using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// Helpers shared by every part of the menu: reflection over game objects, list access,
    /// positions and names, invariant number text, the common GUI controls, host roles and the
    /// host-command relay.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        #region [-------- Reflection --------]
        private const BindingFlags AnyInstanceMember = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStaticMember = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Dictionary<string, Type> loadedTypeCache = new Dictionary<string, Type>(StringComparer.Ordinal);

        /// <summary>
        /// Finds a property, field or auto-property backing field by name on the type or any base
        /// type. The property wins over a field of the same name.
        /// </summary>
        private static MemberInfo FindReflectedMember(Type type, string name, BindingFlags flags)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo[] properties = t.GetProperties(flags | BindingFlags.DeclaredOnly);
                for (int i = 0; i < properties.Length; i++)
                {
                    if (properties[i].Name == name && properties[i].GetIndexParameters().Length == 0)
                        return properties[i];
                }
                FieldInfo field = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
                FieldInfo backing = t.GetField("<" + name + ">k__BackingField", flags | BindingFlags.DeclaredOnly);
                if (backing != null)
                    return backing;
            }
            return null;
        }

        private static bool TryReadReflectedMember(object target, MemberInfo member, out object value)
        {
            value = null;
            PropertyInfo property = member as PropertyInfo;
            if (property != null)
            {
                if (!property.CanRead)
                    return false;
                value = property.GetValue(target, null);
                return true;
            }
            FieldInfo field = member as FieldInfo;
            if (field != null)
            {
                value = field.GetValue(target);
                return true;
            }
            return false;
        }

        private bool TryWriteReflectedMember(object target, MemberInfo member, object value)
        {
            PropertyInfo property = member as PropertyInfo;
            if (property != null)
            {
                if (!property.CanWrite)
                    return false;
                property.SetValue(target, ConvertForMember(value, property.PropertyType), null);
                return true;
            }
            FieldInfo field = member as FieldInfo;
            if (field != null)
            {
                if (field.IsLiteral || field.IsInitOnly)
                    return false;
                field.SetValue(target, ConvertForMember(value, field.FieldType));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads an instance field, property or backing field, public or not. True when the member
        /// exists and could be read, even if its value is null.
        /// </summary>
        private bool TryGetMember(object obj, string name, out object value)
        {
            value = null;
            if (obj == null || string.IsNullOrEmpty(name))
                return false;
            try
            {
                MemberInfo member = FindReflectedMember(obj.GetType(), name, AnyInstanceMember);
                return member != null && TryReadReflectedMember(obj, member, out value);
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Writes an instance field, property or backing field, converting the value to the
        /// member's type (int to float, text to enum, and so on). The member is looked up on the
        /// object's real type, so a component fetched as Component still reaches its own fields.
        /// </summary>
        private bool TrySetMember(object obj, string name, object value)
        {
            if (obj == null || string.IsNullOrEmpty(name))
                return false;
            try
            {
                MemberInfo member = FindReflectedMember(obj.GetType(), name, AnyInstanceMember);
                return member != null && TryWriteReflectedMember(obj, member, value);
            }
            catch
            {
                return false;
            }
        }

        private bool TryGetMemberIncludingStatic(object obj, string name, out object value)
        {
            if (TryGetMember(obj, name, out value))
                return true;
            value = null;
            return obj != null && TryGetStaticMember(obj.GetType(), name, out value);
        }

        private bool TrySetMemberIncludingStatic(object obj, string name, object value)
        {
            if (TrySetMember(obj, name, value))
                return true;
            if (obj == null || string.IsNullOrEmpty(name))
                return false;
            try
            {
                MemberInfo member = FindReflectedMember(obj.GetType(), name, AnyStaticMember);
                return member != null && TryWriteReflectedMember(null, member, value);
            }
            catch
            {
                return false;
            }
        }

        private bool TryGetStaticMember(Type type, string name, out object value)
        {
            value = null;
            if (type == null || string.IsNullOrEmpty(name))
                return false;
            try
            {
                MemberInfo member = FindReflectedMember(type, name, AnyStaticMember);
                return member != null && TryReadReflectedMember(null, member, out value);
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// The type's singleton: a static Instance member (in any casing the game uses), else the
        /// first live scene object of that type.
        /// </summary>
        private object GetStaticInstance(Type type)
        {
            if (type == null)
                return null;
            string[] names = { "Instance", "instance", "_instance", "<Instance>k__BackingField" };
            for (int i = 0; i < names.Length; i++)
            {
                object value;
                if (TryGetStaticMember(type, names[i], out value) && value != null)
                    return value;
            }
            try
            {
                if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                    return UnityEngine.Object.FindObjectOfType(type);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Which loaded assemblies the menu's reflection scans: the game's, the engine's and
        /// plug-ins, but not the runtime's own libraries, the loader or dynamic assemblies.
        /// </summary>
        internal static bool IsUglyMenuReflectionTargetAssembly(Assembly assembly)
        {
            if (assembly == null || assembly.IsDynamic)
                return false;
            string name;
            try { name = assembly.GetName().Name ?? string.Empty; }
            catch { return false; }
            if (name.Length == 0)
                return false;
            string[] skipped = { "System", "Microsoft.", "mscorlib", "netstandard", "Mono.", "0Harmony", "MelonLoader", "xunit", "testhost", "NuGet." };
            for (int i = 0; i < skipped.Length; i++)
            {
                if (name == skipped[i].TrimEnd('.') || name.StartsWith(skipped[i], StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a type by its full name in any loaded assembly, else by its short name (types in
        /// a ScheduleOne namespace win). Hits and misses are cached.
        /// </summary>
        private Type FindLoadedType(string fullName, string shortName)
        {
            string key = (fullName ?? string.Empty) + "|" + (shortName ?? string.Empty);
            Type cached;
            if (loadedTypeCache.TryGetValue(key, out cached))
                return cached;

            Type found = string.IsNullOrEmpty(fullName) ? null : FindLoadedTypeExact(fullName);
            if (found == null && !string.IsNullOrEmpty(shortName))
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!IsUglyMenuReflectionTargetAssembly(assembly))
                        continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                    catch { continue; }
                    for (int i = 0; i < types.Length; i++)
                    {
                        Type t = types[i];
                        if (t == null || t.Name != shortName)
                            continue;
                        if (found == null || ((t.Namespace ?? string.Empty).Contains("ScheduleOne") && !(found.Namespace ?? string.Empty).Contains("ScheduleOne")))
                            found = t;
                    }
                }
            }
            loadedTypeCache[key] = found;
            return found;
        }

        private Type FindLoadedTypeExact(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                    continue;
                try
                {
                    Type t = assembly.GetType(fullName, false);
                    if (t != null)
                        return t;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a value for a member or parameter of the given type: null stays null (default
        /// for value types), assignable values pass as they are, text becomes an enum, numbers and
        /// bools convert between each other, and an Il2Cpp object is cast to the wanted type.
        /// </summary>
        private static object ConvertForMember(object value, Type targetType)
        {
            if (targetType == null)
                return value;
            if (targetType.IsByRef)
                targetType = targetType.GetElementType();
            if (value == null)
                return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null ? Activator.CreateInstance(targetType) : null;
            if (targetType.IsInstanceOfType(value))
                return value;
            Type underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (underlying.IsEnum)
            {
                string text = value as string;
                if (text != null)
                    return Enum.Parse(underlying, text.Trim(), true);
                return Enum.ToObject(underlying, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (underlying == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(underlying))
                return Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase il2cppObject = value as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
            if (il2cppObject != null && underlying.IsClass)
            {
                MethodInfo tryCast = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("TryCast").MakeGenericMethod(underlying);
                object cast = tryCast.Invoke(il2cppObject, null);
                if (cast != null)
                    return cast;
            }
            return value;
        }

        private bool TryInvokeNoArg(object obj, string name)
        {
            object ignored;
            return TryInvokeZeroArgWithResult(obj, name, out ignored);
        }

        /// <summary>
        /// Calls the first of the named zero-argument methods that exists and runs without
        /// throwing.
        /// </summary>
        private bool TryInvokeZeroArg(object obj, params string[] names)
        {
            if (obj == null || names == null)
                return false;
            for (int i = 0; i < names.Length; i++)
            {
                if (TryInvokeNoArg(obj, names[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Invokes the instance method with this name and no parameters. True even for a void
        /// method (result null); false when there is no such method or it throws.
        /// </summary>
        private bool TryInvokeZeroArgWithResult(object obj, string name, out object result)
        {
            result = null;
            if (obj == null || string.IsNullOrEmpty(name))
                return false;
            try
            {
                MethodInfo[] methods = obj.GetType().GetMethods(AnyInstanceMember);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != name || method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                        continue;
                    result = method.Invoke(obj, null);
                    return true;
                }
            }
            catch
            {
                result = null;
            }
            return false;
        }

        private bool TryInvokeOneArg(object obj, string name, object arg)
        {
            object ignored;
            return TryInvokeOneArgWithResult(obj, name, arg, out ignored);
        }

        /// <summary>
        /// Invokes the first one-parameter method with this name whose parameter the argument
        /// converts to. True even for a void method.
        /// </summary>
        private bool TryInvokeOneArgWithResult(object obj, string name, object arg, out object result)
        {
            result = null;
            if (obj == null || string.IsNullOrEmpty(name))
                return false;
            MethodInfo[] methods;
            try { methods = obj.GetType().GetMethods(AnyInstanceMember); }
            catch { return false; }
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method.Name != name || method.ContainsGenericParameters)
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1)
                    continue;
                object converted;
                try { converted = ConvertForMember(arg, parameters[0].ParameterType); }
                catch { continue; }
                // An argument that does not fit this overload's parameter tries the next overload.
                if ((arg != null && converted == null) || (converted != null && !parameters[0].ParameterType.IsByRef && !parameters[0].ParameterType.IsInstanceOfType(converted)))
                    continue;
                try
                {
                    result = method.Invoke(obj, new object[] { converted });
                    return true;
                }
                catch
                {
                    result = null;
                    return false;
                }
            }
            return false;
        }

        private bool TryInvokeTwoArgs(object obj, string name, object first, object second)
        {
            object ignored;
            return TryInvokeTwoArgsWithResult(obj, name, first, second, out ignored);
        }

        /// <summary>
        /// Invokes the first method with this name and as many parameters as arguments, converting
        /// each argument.
        /// </summary>
        private bool TryInvokeArgs(object obj, string name, params object[] args)
        {
            if (obj == null || string.IsNullOrEmpty(name))
                return false;
            args = args ?? new object[0];
            try
            {
                MethodInfo[] methods = obj.GetType().GetMethods(AnyInstanceMember);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != name || method.ContainsGenericParameters)
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != args.Length)
                        continue;
                    object[] converted = new object[args.Length];
                    for (int a = 0; a < args.Length; a++)
                        converted[a] = ConvertForMember(args[a], parameters[a].ParameterType);
                    method.Invoke(obj, converted);
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Harmony-patches a method named by its declaring type's full name with this class's own
        /// private static prefix and/or postfix. Every overload with that name is patched; a
        /// missing type or method is logged quietly and skipped.
        /// </summary>
        private void PatchCurrentMethod(string typeFullName, string method, string prefix, string postfix = null)
        {
            try
            {
                Type type = FindLoadedTypeExact(typeFullName);
                if (type == null)
                {
                    SilentLog("[PATCH] type not found: " + typeFullName);
                    return;
                }
                HarmonyLib.Harmony harmony = HarmonyInstance ?? (fallbackHarmony ?? (fallbackHarmony = new HarmonyLib.Harmony("evrano.schedule1menu")));
                HarmonyMethod prefixMethod = string.IsNullOrEmpty(prefix) ? null : new HarmonyMethod(typeof(Schedule1MenuMod).GetMethod(prefix, AnyStaticMember));
                HarmonyMethod postfixMethod = string.IsNullOrEmpty(postfix) ? null : new HarmonyMethod(typeof(Schedule1MenuMod).GetMethod(postfix, AnyStaticMember));
                int patched = 0;
                MethodInfo[] methods = type.GetMethods(AnyInstanceMember | BindingFlags.Static | BindingFlags.DeclaredOnly);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != method || methods[i].IsAbstract || methods[i].ContainsGenericParameters)
                        continue;
                    harmony.Patch(methods[i], prefixMethod, postfixMethod);
                    patched++;
                }
                if (patched == 0)
                    SilentLog("[PATCH] method not found: " + typeFullName + "." + method);
            }
            catch (Exception ex)
            {
                SilentLog("[PATCH] " + typeFullName + "." + method + " failed: " + ex.GetBaseException().Message);
            }
        }

        private HarmonyLib.Harmony fallbackHarmony;

        /// <summary>
        /// Quiet diagnostics: goes to the flight recorder's trace, never to the console.
        /// </summary>
        private static void SilentLog(string message)
        {
            UglyMenuFlightRecorder.Event(message ?? string.Empty);
        }

        private void SilentLog(object message)
        {
            SilentLog(message == null ? string.Empty : message.ToString());
        }
        #endregion

        #region [-------- Lists --------]
        /// <summary>
        /// Element count of a managed or Il2Cpp list, array or collection (Count or Length);
        /// 0 for null or anything without a count.
        /// </summary>
        private int GetListLikeCount(object list)
        {
            if (list == null)
                return 0;
            try
            {
                Array array = list as Array;
                if (array != null)
                    return array.Length;
                ICollection collection = list as ICollection;
                if (collection != null)
                    return collection.Count;
                object value;
                if (TryGetMember(list, "Count", out value) && value != null)
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (TryGetMember(list, "Length", out value) && value != null)
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// The element at an index of a managed or Il2Cpp list or array; null when out of range.
        /// </summary>
        private object GetListLikeItem(object list, int index)
        {
            if (list == null || index < 0)
                return null;
            try
            {
                Array array = list as Array;
                if (array != null)
                    return index < array.Length ? array.GetValue(index) : null;
                IList managed = list as IList;
                if (managed != null)
                    return index < managed.Count ? managed[index] : null;
                if (index >= GetListLikeCount(list))
                    return null;
                object item;
                if (TryInvokeOneArgWithResult(list, "get_Item", index, out item))
                    return item;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Count of any enumerable collection (dictionaries, hash sets, Il2Cpp collections that
        /// only enumerate).
        /// </summary>
        private int GetReflectedCollectionCount(object collection)
        {
            int count = GetListLikeCount(collection);
            if (count > 0 || collection == null)
                return count;
            try
            {
                IEnumerable enumerable = collection as IEnumerable;
                if (enumerable == null)
                    return 0;
                foreach (object ignored in enumerable)
                    count++;
            }
            catch
            {
            }
            return count;
        }

        /// <summary>
        /// The element at an index in enumeration order; a dictionary entry gives its value.
        /// </summary>
        private object GetReflectedCollectionItem(object collection, int index)
        {
            if (collection == null || index < 0)
                return null;
            try
            {
                IEnumerable enumerable = collection as IEnumerable;
                if (enumerable == null)
                    return GetListLikeItem(collection, index);
                int i = 0;
                foreach (object item in enumerable)
                {
                    if (i++ != index)
                        continue;
                    if (item is DictionaryEntry)
                        return ((DictionaryEntry)item).Value;
                    object value;
                    if (item != null && item.GetType().IsGenericType && item.GetType().GetGenericTypeDefinition() == typeof(KeyValuePair<,>) && TryGetMember(item, "Value", out value))
                        return value;
                    return item;
                }
            }
            catch
            {
            }
            return null;
        }
        #endregion

        #region [-------- Positions and names --------]
        /// <summary>
        /// A world position read directly from the object: a Vector3, a Transform, a GameObject,
        /// a Component, or a "transform"/"gameObject"/"Position" member.
        /// </summary>
        private bool TryGetWorldPosition(object obj, out Vector3 position)
        {
            position = Vector3.zero;
            if (obj == null)
                return false;
            try
            {
                if (obj is Vector3)
                {
                    position = (Vector3)obj;
                    return true;
                }
                Transform transform = obj as Transform;
                if (transform != null)
                {
                    position = transform.position;
                    return true;
                }
                GameObject gameObject = obj as GameObject;
                if (gameObject != null)
                {
                    position = gameObject.transform.position;
                    return true;
                }
                Component component = obj as Component;
                if (component != null)
                {
                    position = component.transform.position;
                    return true;
                }
                UnityEngine.Object unityObject = obj as UnityEngine.Object;
                if (unityObject != null && unityObject == null)
                    return false;
                object value;
                if (TryGetMember(obj, "transform", out value) && value is Transform)
                {
                    position = ((Transform)value).position;
                    return true;
                }
                if (TryGetMember(obj, "gameObject", out value) && value is GameObject)
                {
                    position = ((GameObject)value).transform.position;
                    return true;
                }
                if ((TryGetMember(obj, "Position", out value) || TryGetMember(obj, "position", out value)) && value is Vector3)
                {
                    position = (Vector3)value;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A world position for an object that may only point at something placed: its own
        /// position first, then (up to three levels deep) the places its members name, such as a
        /// spawn point, entrance, door or building.
        /// </summary>
        private bool TryResolveWorldPositionRecursive(object obj, out Vector3 position, int depth)
        {
            position = Vector3.zero;
            if (obj == null || depth > 3)
                return false;
            if (TryGetWorldPosition(obj, out position))
                return true;
            string[] members = { "SpawnPoint", "NPCSpawnPoint", "Entrance", "EntrancePoint", "Door", "Doors", "Building", "Property", "Business", "Target", "Location", "PoI", "POI", "Point", "Transform", "GameObject", "Owner" };
            for (int i = 0; i < members.Length; i++)
            {
                object value;
                if (!TryGetMember(obj, members[i], out value) || value == null || ReferenceEquals(value, obj))
                    continue;
                if (!(value is string) && GetListLikeCount(value) > 0)
                    value = GetListLikeItem(value, 0);
                if (value != null && TryResolveWorldPositionRecursive(value, out position, depth + 1))
                    return true;
            }
            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The most readable name an object has: a name/label member, else the Unity object name.
        /// Null when none is set.
        /// </summary>
        private string GetBestObjectName(object obj)
        {
            if (obj == null)
                return null;
            try
            {
                UnityEngine.Object unityObject = obj as UnityEngine.Object;
                if (unityObject != null && unityObject == null)
                    return null;
                string[] members = { "fullName", "FullName", "PropertyName", "BusinessName", "Name", "DisplayName", "name", "ID", "Id" };
                for (int i = 0; i < members.Length; i++)
                {
                    object value;
                    if (TryGetMember(obj, members[i], out value) && value is string && !string.IsNullOrWhiteSpace((string)value))
                        return ((string)value).Trim();
                }
                if (unityObject != null && !string.IsNullOrWhiteSpace(unityObject.name))
                    return unityObject.name.Trim();
            }
            catch
            {
            }
            return null;
        }

        private bool TryGetCurrentPlayerPosition(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                Player local = Player.Local;
                if (local == null || local.transform == null)
                    return false;
                position = local.transform.position;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the local player through the game's own movement teleport (which also syncs the
        /// position online) and clears leftover velocity.
        /// </summary>
        private void TeleportTo(Vector3 position, string label)
        {
            string name = string.IsNullOrWhiteSpace(label) ? "location" : label.Trim();
            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement == null)
                {
                    status = "Teleport failed: player movement is unavailable.";
                    return;
                }
                movement.Teleport(position, false);
                movement.SetResidualVelocity(Vector3.zero, 0f, 0f);
                status = "Teleported to " + name + ".";
                SilentLog("[TELEPORT] " + name + " " + FloatInvariant(position.x) + "," + FloatInvariant(position.y) + "," + FloatInvariant(position.z));
            }
            catch (Exception ex)
            {
                status = "Teleport failed: " + ex.GetBaseException().Message;
            }
        }

        private NetworkObject GetLocalPlayerNetworkObject()
        {
            try
            {
                Player local = Player.Local;
                if (local == null)
                    return null;
                object value;
                if (TryGetMember(local, "NetworkObject", out value) && value is NetworkObject)
                    return (NetworkObject)value;
                return local.GetComponent<NetworkObject>();
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region [-------- Text and numbers --------]
        private static bool TryParseInvariant(string text, out float value)
        {
            return float.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Round-trip text for a float, so a saved value reads back exactly.
        /// </summary>
        private static string FloatInvariant(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static int ParseIntValue(string text, int fallback)
        {
            int value;
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
        #endregion

        #region [-------- GUI helpers --------]
        private static Texture2D menuWhiteTexture;

        private static Texture2D GetMenuWhiteTexture()
        {
            if (menuWhiteTexture == null)
            {
                menuWhiteTexture = new Texture2D(1, 1);
                menuWhiteTexture.SetPixel(0, 0, Color.white);
                menuWhiteTexture.Apply();
            }
            return menuWhiteTexture;
        }

        private void DrawFilledRect(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = new Color(color.r * previous.r, color.g * previous.g, color.b * previous.b, color.a * previous.a);
            GUI.DrawTexture(rect, GetMenuWhiteTexture());
            GUI.color = previous;
        }

        /// <summary>
        /// Removes every state background, so a button style draws only its text over a filled
        /// rect drawn by the caller.
        /// </summary>
        private void ClearMenuStyleBackgrounds(GUIStyle style)
        {
            if (style == null)
                return;
            style.normal.background = null;
            style.hover.background = null;
            style.active.background = null;
            style.focused.background = null;
            style.onNormal.background = null;
            style.onHover.background = null;
            style.onActive.background = null;
            style.onFocused.background = null;
        }

        private static bool IsMouseOverMenuRect(Rect rect)
        {
            return Event.current != null && rect.Contains(Event.current.mousePosition);
        }

        private bool DrawFlatMenuButton(Rect rect, string label, Color fill, Color hoverFill, Color textColor, int fontSize)
        {
            DrawFilledRect(rect, GUI.enabled && IsMouseOverMenuRect(rect) ? hoverFill : fill);
            GUIStyle style = new GUIStyle(GUI.skin.button);
            ClearMenuStyleBackgrounds(style);
            style.fontSize = fontSize;
            style.richText = true;
            style.alignment = TextAnchor.MiddleCenter;
            style.normal.textColor = textColor;
            style.hover.textColor = textColor;
            style.active.textColor = textColor;
            return GUI.Button(rect, "<b>" + label + "</b>", style);
        }

        /// <summary>
        /// The menu's standard button: a flat grey rect, lighter when highlighted (the main
        /// action of a panel) and on hover.
        /// </summary>
        private bool DrawModernActionButton(Rect rect, string label, bool highlighted)
        {
            Color fill = highlighted ? new Color(0.22f, 0.22f, 0.22f, 1f) : new Color(0.14f, 0.14f, 0.14f, 1f);
            Color hover = highlighted ? new Color(0.3f, 0.3f, 0.3f, 1f) : new Color(0.2f, 0.2f, 0.2f, 1f);
            return DrawFlatMenuButton(rect, label, fill, hover, Color.white, 14);
        }

        /// <summary>
        /// A card with the label on the left and an on/off switch on the right; a click anywhere
        /// on it flips the value. Returns the new value.
        /// </summary>
        private bool DrawModernToggleCard(Rect rect, string label, bool value)
        {
            DrawFilledRect(rect, GUI.enabled && IsMouseOverMenuRect(rect) ? new Color(0.11f, 0.11f, 0.11f, 1f) : new Color(0.075f, 0.075f, 0.075f, 1f));
            GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = 14;
            labelStyle.richText = true;
            labelStyle.alignment = TextAnchor.MiddleLeft;
            labelStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(rect.x + 14f, rect.y, rect.width - 96f, rect.height), "<b>" + label + "</b>", labelStyle);

            Rect track = new Rect(rect.xMax - 66f, rect.y + (rect.height - 22f) * 0.5f, 48f, 22f);
            DrawFilledRect(track, value ? new Color(0.86f, 0.86f, 0.86f, 1f) : new Color(0.2f, 0.2f, 0.2f, 1f));
            Rect knob = new Rect(value ? track.xMax - 20f : track.x + 2f, track.y + 2f, 18f, 18f);
            DrawFilledRect(knob, value ? new Color(0.05f, 0.05f, 0.05f, 1f) : new Color(0.62f, 0.62f, 0.62f, 1f));

            GUIStyle clickStyle = new GUIStyle(GUI.skin.toggle);
            ClearMenuStyleBackgrounds(clickStyle);
            clickStyle.normal.textColor = new Color(0f, 0f, 0f, 0f);
            clickStyle.hover.textColor = clickStyle.normal.textColor;
            clickStyle.onNormal.textColor = clickStyle.normal.textColor;
            return GUI.Toggle(rect, value, label, clickStyle);
        }

        /// <summary>
        /// A text box the menu draws itself. A click focuses it (activeInput = id); while focused
        /// it takes typed characters and Backspace, and Return or Escape ends the edit. The
        /// placeholder shows while it is empty and not focused.
        /// </summary>
        private void DrawStyledInputBox(Rect rect, string id, ref string value, string placeholder)
        {
            if (value == null)
                value = string.Empty;
            bool focused = activeInput == id;
            Event e = Event.current;
            if (e != null && GUI.enabled)
            {
                if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
                {
                    activeInput = id;
                    focused = true;
                    e.Use();
                }
                else if (focused && e.type == EventType.KeyDown)
                {
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (value.Length > 0)
                            value = value.Substring(0, value.Length - 1);
                        e.Use();
                    }
                    else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape)
                    {
                        activeInput = null;
                        focused = false;
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        value += e.character;
                        e.Use();
                    }
                }
            }

            DrawFilledRect(rect, focused ? new Color(0.32f, 0.32f, 0.32f, 1f) : new Color(0.16f, 0.16f, 0.16f, 1f));
            DrawFilledRect(new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f), new Color(0.045f, 0.045f, 0.045f, 1f));
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = 14;
            style.alignment = TextAnchor.MiddleLeft;
            style.clipping = TextClipping.Clip;
            bool showPlaceholder = value.Length == 0 && !focused;
            style.normal.textColor = showPlaceholder ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
            string shown = showPlaceholder ? (placeholder ?? string.Empty) : value + (focused ? "|" : string.Empty);
            GUI.Label(new Rect(rect.x + 10f, rect.y, rect.width - 20f, rect.height), shown, style);
        }

        /// <summary>
        /// The same text box placed by GUILayout, with a fixed size.
        /// </summary>
        private void DrawGUILayoutInputBoxFixed(string id, ref string value, string placeholder, float width, float height)
        {
            Rect rect = GUILayoutUtility.GetRect(width, height, GUILayout.Width(width), GUILayout.Height(height));
            DrawStyledInputBox(rect, id, ref value, placeholder);
        }

        /// <summary>
        /// A tab's title at the top of the content pane with a thin rule under it.
        /// </summary>
        private void DrawContentTitle(string title, float width)
        {
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = 22;
            style.richText = true;
            style.normal.textColor = Color.white;
            GUI.Label(new Rect(18f, 14f, width - 36f, 32f), "<b>" + title + "</b>", style);
            DrawFilledRect(new Rect(18f, 50f, width - 36f, 1f), new Color(1f, 1f, 1f, 0.12f));
        }

        private bool DrawCreatorChoiceButton(Rect rect, string label, bool selected)
        {
            return DrawFlatMenuButton(rect, label,
                selected ? new Color(0.86f, 0.86f, 0.86f, 1f) : new Color(0.12f, 0.12f, 0.12f, 1f),
                selected ? new Color(0.94f, 0.94f, 0.94f, 1f) : new Color(0.19f, 0.19f, 0.19f, 1f),
                selected ? Color.black : Color.white, 13);
        }

        /// <summary>
        /// "&lt; value &gt;" row with its title on the left; the arrows call prev / next.
        /// </summary>
        private void DrawCreatorStepper(Rect rect, string title, string value, Action prev, Action next)
        {
            DrawFilledRect(rect, new Color(0.075f, 0.075f, 0.075f, 1f));
            GUIStyle titleStyle = new GUIStyle(GUI.skin.label);
            titleStyle.fontSize = 13;
            titleStyle.alignment = TextAnchor.MiddleLeft;
            titleStyle.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            float titleW = Mathf.Min(110f, rect.width * 0.35f);
            GUI.Label(new Rect(rect.x + 10f, rect.y, titleW, rect.height), title, titleStyle);
            float arrowW = Mathf.Min(34f, rect.height);
            Rect prevRect = new Rect(rect.x + titleW + 14f, rect.y + 3f, arrowW, rect.height - 6f);
            Rect nextRect = new Rect(rect.xMax - arrowW - 6f, rect.y + 3f, arrowW, rect.height - 6f);
            if (DrawModernActionButton(prevRect, "<", false) && prev != null)
                prev();
            GUIStyle valueStyle = new GUIStyle(GUI.skin.label);
            valueStyle.fontSize = 14;
            valueStyle.alignment = TextAnchor.MiddleCenter;
            valueStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(prevRect.xMax + 4f, rect.y, nextRect.x - prevRect.xMax - 8f, rect.height), value ?? string.Empty, valueStyle);
            if (DrawModernActionButton(nextRect, ">", false) && next != null)
                next();
        }

        private bool DrawSpawnerCategoryButton(Rect rect, string label, bool selected)
        {
            return DrawFlatMenuButton(rect, label,
                selected ? new Color(0.86f, 0.86f, 0.86f, 1f) : new Color(0.12f, 0.12f, 0.12f, 1f),
                selected ? new Color(0.94f, 0.94f, 0.94f, 1f) : new Color(0.19f, 0.19f, 0.19f, 1f),
                selected ? Color.black : Color.white, 12);
        }

        /// <summary>
        /// The gold variant used for favourites.
        /// </summary>
        private bool DrawGoldSpawnerButton(Rect rect, string label, bool selected)
        {
            return DrawFlatMenuButton(rect, label,
                selected ? new Color(0.95f, 0.76f, 0.2f, 1f) : new Color(0.36f, 0.28f, 0.07f, 1f),
                selected ? new Color(1f, 0.84f, 0.32f, 1f) : new Color(0.46f, 0.36f, 0.1f, 1f),
                selected ? Color.black : new Color(1f, 0.86f, 0.45f, 1f), 12);
        }

        private bool DrawSpawnerProductOptionButton(Rect rect, string label, bool selected)
        {
            return DrawFlatMenuButton(rect, label,
                selected ? new Color(0.86f, 0.86f, 0.86f, 1f) : new Color(0.1f, 0.1f, 0.1f, 1f),
                selected ? new Color(0.94f, 0.94f, 0.94f, 1f) : new Color(0.18f, 0.18f, 0.18f, 1f),
                selected ? Color.black : Color.white, 11);
        }

        /// <summary>
        /// Short readable key names ("Insert", "F5", "1", "Left Ctrl"); None shows as "None".
        /// </summary>
        private string GetKeybindDisplayName(KeyCode key)
        {
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                return ((int)(key - KeyCode.Alpha0)).ToString(CultureInfo.InvariantCulture);
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
                return "Num " + ((int)(key - KeyCode.Keypad0)).ToString(CultureInfo.InvariantCulture);
            switch (key)
            {
                case KeyCode.None: return "None";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                case KeyCode.PageUp: return "Page Up";
                case KeyCode.PageDown: return "Page Down";
                case KeyCode.Mouse0: return "Left Mouse";
                case KeyCode.Mouse1: return "Right Mouse";
                case KeyCode.Mouse2: return "Middle Mouse";
                case KeyCode.BackQuote: return "`";
            }
            return key.ToString();
        }
        #endregion

        #region [-------- Host roles --------]
        private float hostCommandLobbyCacheAt = -100f;
        private bool hostCommandLobbyCacheValid;
        private object hostCommandLobbyCacheLobby;
        private object hostCommandLobbyCacheService;
        private bool hostCommandLobbyCacheIsHost;
        private float hostCommandHostSeenAt = -100f;

        /// <summary>
        /// The game's lobby, its data service and whether this player hosts it, re-read at most
        /// every 0.5 s. False outside a lobby.
        /// </summary>
        private bool TryGetHostCommandLobbyCached(out object lobby, out object service, out bool isHost)
        {
            float now = Time.unscaledTime;
            if (now - hostCommandLobbyCacheAt >= 0.5f || now < hostCommandLobbyCacheAt)
            {
                hostCommandLobbyCacheAt = now;
                object l, s;
                bool h;
                hostCommandLobbyCacheValid = TryGetSharedWorldLobby(out l, out s, out h);
                hostCommandLobbyCacheLobby = hostCommandLobbyCacheValid ? l : null;
                hostCommandLobbyCacheService = hostCommandLobbyCacheValid ? s : null;
                hostCommandLobbyCacheIsHost = hostCommandLobbyCacheValid && h;
            }
            lobby = hostCommandLobbyCacheLobby;
            service = hostCommandLobbyCacheService;
            isHost = hostCommandLobbyCacheIsHost;
            return hostCommandLobbyCacheValid;
        }

        /// <summary>
        /// True while the game runs inside an online lobby (as host or client).
        /// </summary>
        private bool IsUglyMenuMultiplayerSession()
        {
            object lobby, service;
            bool isHost;
            return TryGetHostCommandLobbyCached(out lobby, out service, out isHost) || sharedWorldInLobby;
        }

        private bool IsUglyMenuHostRole()
        {
            object lobby, service;
            bool isHost;
            if (TryGetHostCommandLobbyCached(out lobby, out service, out isHost))
                return isHost;
            return sharedWorldInLobby && sharedWorldIsHost;
        }

        private bool IsNonHostSharedWorldClient()
        {
            return sharedWorldInLobby && !sharedWorldIsHost;
        }

        private void MarkHostCommandHostPresent()
        {
            hostCommandHostSeenAt = Time.unscaledTime;
        }

        /// <summary>
        /// A client sees the host's menu as available while the host answered within 8 s.
        /// </summary>
        private bool IsHostUglyMenuAvailableForClient()
        {
            return Time.unscaledTime - hostCommandHostSeenAt <= 8f && Time.unscaledTime >= hostCommandHostSeenAt;
        }

        /// <summary>
        /// A client placing through the host: relay armed and the host's menu answering.
        /// </summary>
        private bool IsRemoteDirectPlaceClientMode()
        {
            return remoteDirectPlaceRelayEnabled && IsUglyMenuNonHostRole() && IsHostUglyMenuAvailableForClient();
        }

        /// <summary>
        /// Host commands are locked for a client whose host does not run the menu.
        /// </summary>
        private bool IsHostCommandFeatureLockedForClient()
        {
            return IsUglyMenuNonHostRole() && !IsHostUglyMenuAvailableForClient();
        }

        private bool ShouldExecuteHostAuthoritativeWorldActionsLocally()
        {
            return !IsUglyMenuNonHostRole();
        }

        /// <summary>
        /// Greys out host-command controls for a client that cannot reach the host; pair with
        /// EndHostCommandUiLock. Returns whether the lock applies.
        /// </summary>
        private bool BeginHostCommandUiLock(out bool previousEnabled, out Color previousColor)
        {
            previousEnabled = GUI.enabled;
            previousColor = GUI.color;
            bool locked = IsHostCommandFeatureLockedForClient();
            if (locked)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }
            return locked;
        }

        private void EndHostCommandUiLock(bool previousEnabled, Color previousColor)
        {
            GUI.color = previousColor;
            GUI.enabled = previousEnabled;
        }
        #endregion

        #region [-------- Host-command relay --------]
        private int hostCommandNonce;
        private int hostCommandApplyNonce;
        private float hostCommandDirectPlaceRequestAt;
        private Quaternion hostCommandDirectPlacePendingRotation = Quaternion.identity;
        private Quaternion preparedDirectPlaceGhostWorldRotation = Quaternion.identity;
        private bool preparedDirectPlaceGhostRotation;
        private readonly Dictionary<string, float> hostCommandKnownUglyClients = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> hostCommandKnownUglyPlayersFromHost = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> hostCommandItemRelayCapableClients = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> hostCommandSeenRequests = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> hostCommandSeenApplies = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> hostCommandSeenRequestOrder = new Queue<string>();
        private readonly Queue<string> hostCommandSeenApplyOrder = new Queue<string>();
        /// <summary>Last wire text read from each lobby mailbox slot, so a slot is handled once.</summary>
        private readonly Dictionary<string, string> hostCommandMailboxSeen = new Dictionary<string, string>(StringComparer.Ordinal);
        private int hostCommandMailboxSlot;
        private float nextHostCommandMailboxPollAt;
        private float nextHostCommandPresenceAt;
        private const int HostCommandMailboxSlots = 8;

        /// <summary>
        /// Base64 of the UTF-8 text, so the result holds no '|' and splits cleanly on the wire.
        /// </summary>
        private static string HostCommandEncode(string text)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        private static string HostCommandDecode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
                return string.Empty;
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A player's code on the wire: the game's player code, else the player object's name.
        /// </summary>
        private string GetHostCommandPlayerCode(Player player)
        {
            if (player == null)
                return string.Empty;
            object code;
            if (TryGetMember(player, "PlayerCode", out code) && code is string && !string.IsNullOrWhiteSpace((string)code))
                return ((string)code).Trim();
            try { return player.gameObject.name ?? string.Empty; }
            catch { return string.Empty; }
        }

        private string GetLocalHostCommandPlayerCode()
        {
            try { return GetHostCommandPlayerCode(Player.Local); }
            catch { return string.Empty; }
        }

        private Player FindPlayerByHostCommandCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;
            try
            {
                Player[] players = UnityEngine.Object.FindObjectsOfType<Player>();
                for (int i = 0; i < players.Length; i++)
                {
                    if (players[i] != null && string.Equals(GetHostCommandPlayerCode(players[i]), code.Trim(), StringComparison.OrdinalIgnoreCase))
                        return players[i];
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// A client's way to reach the host: the command goes to the host as a REQ wire with a
        /// fresh nonce. False on the host and offline, where the caller applies it itself. For a
        /// client whose host does not run the menu the command is refused here (still true, but
        /// the nonce is unchanged, so nothing was sent).
        /// </summary>
        private bool RouteHostCommandIfClient(string kind, string payload, string label)
        {
            if (!IsUglyMenuNonHostRole())
                return false;
            string name = string.IsNullOrWhiteSpace(label) ? kind : label;
            if (!IsHostUglyMenuAvailableForClient())
            {
                status = name + ": host is not running UglyMenu (Host only).";
                return true;
            }
            hostCommandNonce++;
            if (hostCommandNonce <= 0)
                hostCommandNonce = 1;
            string wire = HostCommandWirePrefix + "|REQ|"
                + HostCommandEncode(GetLocalHostCommandPlayerCode()) + "|"
                + hostCommandNonce.ToString(CultureInfo.InvariantCulture) + "|"
                + kind + "|"
                + HostCommandEncode(payload ?? string.Empty);
            if (TrySendHostCommandWire(wire))
                status = name + ": request sent to host.";
            else
                status = name + ": could not reach the host.";
            return true;
        }

        /// <summary>
        /// Writes the wire into this player's next lobby mailbox slot
        /// (HostCommandWirePrefix_code_slot); every menu polls the slots of all players.
        /// </summary>
        private bool TrySendHostCommandWire(string wire)
        {
            object lobby, service;
            bool isHost;
            if (!TryGetHostCommandLobbyCached(out lobby, out service, out isHost) || service == null)
                return false;
            string code = GetLocalHostCommandPlayerCode();
            if (string.IsNullOrWhiteSpace(code))
                return false;
            hostCommandMailboxSlot = (hostCommandMailboxSlot + 1) % HostCommandMailboxSlots;
            string key = HostCommandWirePrefix + "_" + code + "_" + hostCommandMailboxSlot.ToString(CultureInfo.InvariantCulture);
            // Our own slot is marked as seen so this menu does not handle its own message.
            hostCommandMailboxSeen[key] = wire;
            return TrySetSharedWorldLobbyData(service, key, wire);
        }

        /// <summary>
        /// Sends a wire addressed to one player: it goes into that player's own inbox slots in the
        /// lobby (HostCommandWirePrefix_to_code_slot), which only that player polls. False when
        /// the player is not in this world or the lobby cannot be written; the caller then falls
        /// back to the broadcast mailbox.
        /// </summary>
        private bool TrySendHostCommandNativeTargetRpc(string targetCode, string wire)
        {
            Player target = FindPlayerByHostCommandCode(targetCode);
            if (target == null)
                return false;
            object lobby, service;
            bool isHost;
            if (!TryGetHostCommandLobbyCached(out lobby, out service, out isHost) || service == null)
                return false;
            hostCommandMailboxSlot = (hostCommandMailboxSlot + 1) % HostCommandMailboxSlots;
            string key = HostCommandWirePrefix + "_to_" + GetHostCommandPlayerCode(target) + "_" + hostCommandMailboxSlot.ToString(CultureInfo.InvariantCulture);
            return TrySetSharedWorldLobbyData(service, key, wire);
        }

        /// <summary>
        /// Per frame (every 0.25 s): reads every lobby mailbox slot of every player in the world
        /// and hands new wires to HandleHostCommandWireMessage; the host also advertises its
        /// presence to all clients every 2 s.
        /// </summary>
        private void PollHostCommandWire()
        {
            float now = Time.unscaledTime;
            if (now < nextHostCommandMailboxPollAt)
                return;
            nextHostCommandMailboxPollAt = now + 0.25f;
            object lobby, service;
            bool isHost;
            if (!TryGetHostCommandLobbyCached(out lobby, out service, out isHost) || service == null)
                return;
            try
            {
                Player[] players = UnityEngine.Object.FindObjectsOfType<Player>();
                string localCode = GetLocalHostCommandPlayerCode();
                if (!string.IsNullOrWhiteSpace(localCode))
                {
                    for (int slot = 0; slot < HostCommandMailboxSlots; slot++)
                        ReadHostCommandMailboxSlot(service, HostCommandWirePrefix + "_to_" + localCode + "_" + slot.ToString(CultureInfo.InvariantCulture));
                }
                for (int p = 0; p < players.Length; p++)
                {
                    string code = GetHostCommandPlayerCode(players[p]);
                    if (string.IsNullOrWhiteSpace(code) || string.Equals(code, localCode, StringComparison.OrdinalIgnoreCase))
                        continue;
                    for (int slot = 0; slot < HostCommandMailboxSlots; slot++)
                    {
                        ReadHostCommandMailboxSlot(service, HostCommandWirePrefix + "_" + code + "_" + slot.ToString(CultureInfo.InvariantCulture));
                    }
                }
                if (isHost && now >= nextHostCommandPresenceAt)
                {
                    nextHostCommandPresenceAt = now + 2f;
                    BroadcastHostCommandState("UGLY_PRESENCE_LIST", BuildHostCommandUglyPresencePayload());
                }
            }
            catch (Exception ex)
            {
                SilentLog("[HostBridge] poll failed: " + ex.Message);
            }
        }

        private void ReadHostCommandMailboxSlot(object service, string key)
        {
            string wire = TryGetSharedWorldLobbyData(service, key);
            string seen;
            if (string.IsNullOrEmpty(wire) || (hostCommandMailboxSeen.TryGetValue(key, out seen) && seen == wire))
                return;
            hostCommandMailboxSeen[key] = wire;
            HandleHostCommandWireMessage(wire);
        }

        /// <summary>
        /// Host side of a client's request.
        /// </summary>
        private void ExecuteHostCommandRequest(string senderCode, int nonce, string command, string payload)
        {
            try
            {
                switch (command ?? string.Empty)
                {
                    case "FURNITURE_DIRECT_PLACE":
                        {
                            string itemId;
                            if (HostCreateRemoteDirectPlace(senderCode, payload, out itemId))
                                SendHostCommandApply(senderCode, nonce, "FURNITURE_DIRECT_PLACE_OK", itemId);
                            return;
                        }
                    case "UGLY_PRESENCE":
                        if (HostCommandParseBool(payload))
                            hostCommandItemRelayCapableClients[senderCode.Trim()] = Time.unscaledTime;
                        SendHostCommandUglyPresenceSnapshot(senderCode, nonce);
                        return;
                    case "LEGACY_COMMAND":
                        RunCommand(payload);
                        return;
                    default:
                        if (!ExecuteHostRelayedTabCommand(senderCode, command, payload))
                            ExecuteHostRelayedWorldCommand(command, payload);
                        return;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[HostBridge] Request " + command + " from " + senderCode + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Client side of the host's answers and broadcasts.
        /// </summary>
        private void ApplyHostRelayedClientCommand(string command, string payload, int nonce)
        {
            switch (command ?? string.Empty)
            {
                case "FURNITURE_DIRECT_PLACE_OK":
                    ApplyApprovedRemoteDirectPlace(payload);
                    return;
                case "UGLY_PRESENCE_LIST":
                    {
                        float now = Time.unscaledTime;
                        string[] codes = (payload ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < codes.Length; i++)
                            hostCommandKnownUglyPlayersFromHost[codes[i].Trim()] = now;
                        return;
                    }
                case "ITEM_SPAWN_LOCAL":
                    {
                        string[] fields = (payload ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.None);
                        if (fields.Length < 4)
                            return;
                        int quantity = Mathf.Clamp(ParseIntValue(fields[1], 1), 1, 999);
                        SpawnSpawnerItemLocally(fields[0].Trim(), quantity, ParseIntValue(fields[2], 0), ParseIntValue(fields[3], 0));
                        return;
                    }
            }
        }

        /// <summary>
        /// A client advertises itself (and that it can spawn relayed items) to the host every 4 s.
        /// </summary>
        private void AdvertiseHostCommandPresence()
        {
            if (!IsUglyMenuNonHostRole() || Time.unscaledTime < nextHostCommandPresenceAt)
                return;
            nextHostCommandPresenceAt = Time.unscaledTime + 4f;
            hostCommandNonce++;
            if (hostCommandNonce <= 0)
                hostCommandNonce = 1;
            string wire = HostCommandWirePrefix + "|REQ|"
                + HostCommandEncode(GetLocalHostCommandPlayerCode()) + "|"
                + hostCommandNonce.ToString(CultureInfo.InvariantCulture) + "|UGLY_PRESENCE|"
                + HostCommandEncode("1");
            TrySendHostCommandWire(wire);
        }
        #endregion
    }
}
