// Stand-in for UnityEngine's runtime services: Time, yield instructions, Debug (to standard output),
// Application, Screen, Cursor, Resources and fonts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => Engine.Frame;
        /// <summary>
        /// This moves only through Time.Advance, so it follows the simulated frames. Unity's value
        /// is wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator Routine;
        internal bool Finished;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogWarning(object message, Object context) => Write("[Warning] ", message);
        public static void LogException(Exception ex) => Write("[Exception] ", ex);
        public static void LogException(Exception ex, Object context) => Write("[Exception] ", ex);
        private static void Write(string prefix, object message) => HostRunner.Log("[Unity] " + prefix + message);
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }

    public static class Application
    {
        public static string dataPath => Path.Combine(HostRunner.RunFolder, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// This is always the Linux player, whatever the host. Unity reports the platform actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = 60;
        public static readonly List<string> OpenedUrls = new();
        /// <summary>
        /// No browser is opened here; the address is only stored and logged.
        /// </summary>
        public static void OpenURL(string url) { OpenedUrls.Add(url); HostRunner.Log("[Unity] OpenURL " + url); }
        public static void Quit() => HostRunner.RequestQuit();
        /// <summary>
        /// The exit code is dropped here.
        /// </summary>
        public static void Quit(int code) => HostRunner.RequestQuit();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 14;
    }

    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> _builtin = new();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!_builtin.TryGetValue(path, out Object o) || o == null)
            {
                // Any path yields a new default instance of T, named after the file and cached per
                // path, not a real built-in asset.
                o = (Object)Engine.CreateInstance(typeof(T));
                o.name = Path.GetFileNameWithoutExtension(path);
                _builtin[path] = o;
            }
            return (T)o;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.AllObjects().Where(type.IsInstanceOfType).ToArray();
    }
}
