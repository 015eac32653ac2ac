// Stand-in for UnityEngine.SceneManagement: scenes as named containers; loading one destroys the
// previous scene's objects (not DontDestroyOnLoad ones), runs the game's builder for it and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly string _name;
        private readonly int _index;
        public Scene(string name, int buildIndex) { _name = name; _index = buildIndex; }
        public string name => _name;
        public int buildIndex => _index;
        public bool IsValid() => _name != null;
        public int handle => _index;
        public string path => "Assets/Scenes/" + _name + ".unity";
        public GameObject[] GetRootGameObjects()
        {
            string n = _name;
            return Engine.AllGameObjects().Where(g => g.transform.parent == null && g.scene.name == n).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a._name == b._name;
        public static bool operator !=(Scene a, Scene b) => a._name != b._name;
        public bool Equals(Scene o) => o._name == _name;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        /// <summary>Game stand-ins register how each scene is built (its objects).</summary>
        public static readonly Dictionary<string, Action> Builders = new();
        public static readonly List<string> BuildOrder = new();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => Engine.ActiveScene;

        public static void LoadScene(int buildIndex) => LoadScene(BuildOrder[buildIndex]);
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            Scene old = Engine.ActiveScene;
            // A scene missing from BuildOrder gets index 0 here, where Unity gives -1 to scenes
            // outside the build.
            var next = new Scene(name, Math.Max(BuildOrder.IndexOf(name), 0));
            // Both modes replace the scene at once here. Unity loads in the following frame, and
            // Additive keeps the scenes already open.
            Engine.ReplaceScene(next);
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
            if (Builders.TryGetValue(name, out Action build)) build();
            sceneLoaded?.Invoke(next, mode);
        }
    }
}
