// Stand-in for Il2CppInterop.Runtime: the wrapper base that every game and engine object derives from,
// Il2Cpp arrays, and delegate conversion. Plain managed objects; Pointer is a unique id per object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;

        public IntPtr Pointer { get; private set; } = NextPointer();

        private static IntPtr NextPointer() => new IntPtr(Interlocked.Increment(ref _next));

        /// <summary>A copied object (Instantiate) gets its own pointer.</summary>
        internal void RenewPointer() => Pointer = NextPointer();

        /// <summary>This object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(int length) => Items = new T[length];
        public Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;
        public int Count => Items.Length;

        public T this[int i]
        {
            get => Items[i];
            set => Items[i] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(int length) : base(length) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate as the Il2Cpp delegate type TIl2Cpp.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Delegate =>
            (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), @delegate.Target, @delegate.Method);
    }
}
