// Stand-in for MelonLoader's melon types, attributes, logger and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public sealed class MelonAssembly
    {
        internal MelonAssembly(Assembly assembly) { Assembly = assembly; }
        public Assembly Assembly { get; }
        public string Location => Assembly.Location;
    }

    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> _registered = new();
        public static IReadOnlyList<MelonBase> RegisteredMelons => _registered;

        public MelonInfoAttribute Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnPreInitialization() { }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnPreferencesSaved() { }
        public virtual void OnPreferencesLoaded() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        private static void Write(string level, string section, string text) =>
            HostRunner.Log($"[{section}]{(level.Length > 0 ? " [" + level + "]" : "")} {text}");
        private static string Caller(Assembly asm)
        {
            foreach (MelonBase m in MelonBase._registered) if (m.MelonAssembly?.Assembly == asm) return m.Info.Name;
            return asm.GetName().Name;
        }
        private static string Fmt(string txt, object[] args) => args == null || args.Length == 0 ? txt : string.Format(txt, args);

        [MethodImpl(MethodImplOptions.NoInlining)] public static void Msg(string txt) => Write("", Caller(Assembly.GetCallingAssembly()), txt);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Msg(object obj) => Write("", Caller(Assembly.GetCallingAssembly()), obj?.ToString());
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Msg(string txt, params object[] args) => Write("", Caller(Assembly.GetCallingAssembly()), Fmt(txt, args));
        /// <summary>
        /// The color argument is ignored and the text is written like any other message, whereas
        /// MelonLoader prints it in that color.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Msg(ConsoleColor color, string txt) => Write("", Caller(Assembly.GetCallingAssembly()), txt);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Warning(string txt) => Write("WARNING", Caller(Assembly.GetCallingAssembly()), txt);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Warning(object obj) => Write("WARNING", Caller(Assembly.GetCallingAssembly()), obj?.ToString());
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Warning(string txt, params object[] args) => Write("WARNING", Caller(Assembly.GetCallingAssembly()), Fmt(txt, args));
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error(string txt) => Write("ERROR", Caller(Assembly.GetCallingAssembly()), txt);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error(object obj) => Write("ERROR", Caller(Assembly.GetCallingAssembly()), obj?.ToString());
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error(string txt, params object[] args) => Write("ERROR", Caller(Assembly.GetCallingAssembly()), Fmt(txt, args));
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error(string txt, Exception ex) => Write("ERROR", Caller(Assembly.GetCallingAssembly()), txt + "\n" + ex);

        /// <summary>
        /// This Instance offers only Msg and Error overloads, while MelonLoader's logger instance
        /// also has Warning overloads.
        /// </summary>
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Write("", _name, txt);
            public void Msg(object obj) => Write("", _name, obj?.ToString());
            public void Msg(string txt, params object[] args) => Write("", _name, Fmt(txt, args));
            public void Error(string txt) => Write("ERROR", _name, txt);
            public void Error(object obj) => Write("ERROR", _name, obj?.ToString());
            public void Error(string txt, Exception ex) => Write("ERROR", _name, txt + "\n" + ex);
        }
    }

    public static class MelonCoroutines
    {
        private static CoroutineHost _host;
        private sealed class CoroutineHost : MonoBehaviour { }
        public static object Start(IEnumerator routine)
        {
            if (_host == null)
            {
                var go = new GameObject("MelonCoroutines");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<CoroutineHost>();
            }
            return _host.StartCoroutine(routine);
        }
        public static void Stop(object coroutineToken)
        {
            if (_host != null && coroutineToken is Coroutine c) _host.StopCoroutine(c);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => System.IO.Path.Combine(HostRunner.RunFolder, "UserData");
    }
}
