// Stand-in for Il2CppSystem (the game's own copy of the .NET base library under Il2CppInterop):
// Object, Type, Action and Collections.Generic.List, as plain managed classes.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public class Type : Object
    {
        private readonly System.Type _type;
        public Type(System.Type type) => _type = type;
        public string Name => _type.Name;
        /// <summary>The game's own namespace: Il2CppInterop puts "Il2Cpp" in front of it.</summary>
        public string Namespace => _type.Namespace != null && _type.Namespace.StartsWith("Il2Cpp") ? _type.Namespace.Substring(6) : _type.Namespace;
        /// <summary>
        /// FullName comes straight from the managed proxy type, so unlike Namespace it keeps the
        /// Il2Cpp prefix; the game's own Type reports its full name without it.
        /// </summary>
        public string FullName => _type.FullName;
    }

    /// <summary>An Il2Cpp delegate made from a System.Action; += combines, Invoke calls each.</summary>
    public class Action : Object
    {
        private System.Action _invoke;

        public Action(System.Action action) => _invoke = action;

        public static implicit operator Action(System.Action action) => action == null ? null : new Action(action);

        public static Action operator +(Action a, Action b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return new Action(a._invoke + b._invoke);
        }

        public static Action operator -(Action a, Action b)
        {
            if (a == null || b == null) return a;
            var left = a._invoke - b._invoke;
            return left == null ? null : new Action(left);
        }

        public void Invoke() => _invoke?.Invoke();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This stub implements System's IEnumerable&lt;T&gt;, so LINQ works on it; the Il2CppInterop
    /// List&lt;T&gt; does not, and only foreach through its own GetEnumerator works there.
    /// </summary>
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public List() { }
        public List(IEnumerable<T> items) => _items.AddRange(items);

        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public void Insert(int i, T item) => _items.Insert(i, item);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
