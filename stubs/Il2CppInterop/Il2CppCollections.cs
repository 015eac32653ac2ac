// Stand-in for Il2CppSystem.Collections.Generic (List<T>), Il2CppSystem.Action and Il2CppSystem.Exception: plain
// managed collections and delegates wrapped in Il2CppSystem.Object, as the interop layer exposes them.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();
        public List() { }
        public List(IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    public partial class Action : Object
    {
        private readonly System.Action _action;
        /// <summary>
        /// This stub holds the managed delegate and calls it directly, whereas Il2CppInterop's
        /// Action wraps a native il2cpp delegate object.
        /// </summary>
        public Action(System.Action action) { _action = action; }
        public void Invoke() => _action?.Invoke();
        public static implicit operator Action(System.Action action) => action == null ? null : new Action(action);
    }

    /// <summary>Il2cpp's exception class; the mod names it in an alias only.</summary>
    public partial class Exception : Object { }
}
