// Stand-in for UnityEngine.Events: UnityAction made from a System.Action (as Il2CppInterop does) and
// UnityEvents that hold runtime listeners and call them on Invoke.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public class UnityAction : Il2CppSystem.Object
    {
        internal readonly System.Action Target;
        public UnityAction(System.Action target) => Target = target;
        public static implicit operator UnityAction(System.Action a) => a == null ? null : new UnityAction(a);
        public void Invoke() => Target?.Invoke();
    }

    public class UnityAction<T0> : Il2CppSystem.Object
    {
        internal readonly System.Action<T0> Target;
        public UnityAction(System.Action<T0> target) => Target = target;
        public static implicit operator UnityAction<T0>(System.Action<T0> a) => a == null ? null : new UnityAction<T0>(a);
        public void Invoke(T0 arg) => Target?.Invoke(arg);
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        /// <summary>
        /// Only runtime listeners exist in this stub, so this clears every call; Unity's
        /// RemoveAllListeners leaves persistent listeners set in the Inspector in place.
        /// </summary>
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToList()) c.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg) { foreach (var c in _calls.ToList()) c.Invoke(arg); }
    }
}
