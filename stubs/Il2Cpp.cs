// Stand-in for Il2CppInterop (the wrapper base, arrays and delegates of the IL2CPP bridge) and for the
// Il2CppSystem collections the game exposes. Wrappers here are plain managed objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Root of every wrapper. Pointer stands for the native object's identity.</summary>
    public class Il2CppObjectBase
    {
        private static long lastPointer;
        [NonSerialized] private readonly IntPtr pointer;

        /// <summary>
        /// A zero pointer gets the next value of a shared counter in this stub, so each plain
        /// managed wrapper still has its own identity, whereas the real wrapper's pointer refers to
        /// an object of the IL2CPP runtime.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) =>
            this.pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Increment(ref lastPointer);

        public IntPtr Pointer => pointer;
        /// <summary>Il2Cpp interfaces are plain C# interfaces here, so a cast is `as`.</summary>
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        internal readonly T[] Items;
        protected Il2CppArrayBase(T[] items) : base(IntPtr.Zero) => Items = items;
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static explicit operator T[](Il2CppArrayBase<T> array) => (T[])array?.Items.Clone();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new(array);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new(array);
    }

    public sealed class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
    }
}

namespace Il2CppSystem
{
    /// <summary>Base of the game's delegate wrappers, such as the mover's collider filter.</summary>
    public abstract class MulticastDelegate : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        protected MulticastDelegate() : base(IntPtr.Zero) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Instantiate copies these containers, mapping the objects they hold.</summary>
    internal interface ICopiedOnInstantiate
    {
        object Copy(Func<object, object> map);
    }

    public class List<T> : ICopiedOnInstantiate
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        /// <summary>
        /// The indexer only reads in this stub; the runtime's list can also replace an item by
        /// index.
        /// </summary>
        public T this[int index] => items[index];
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public Enumerator GetEnumerator() => new(items);

        object ICopiedOnInstantiate.Copy(Func<object, object> map)
        {
            var copy = new List<T>();
            foreach (var item in items) copy.Add((T)map(item));
            return copy;
        }

        public sealed class Enumerator
        {
            private readonly System.Collections.Generic.List<T> items;
            private int index = -1;
            internal Enumerator(System.Collections.Generic.List<T> items) => this.items = items;
            public T Current => items[index];
            public bool MoveNext() => ++index < items.Count;
        }
    }

    public sealed class KeyValuePair<TKey, TValue>
    {
        internal KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : ICopiedOnInstantiate
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        public int Count => items.Count;
        /// <summary>Reading a missing key throws, as the runtime's dictionary does.</summary>
        public TValue this[TKey key] => items[key];
        /// <summary>
        /// The indexer has no setter in this stub, unlike the runtime's dictionary, so entries go
        /// in only through Add, which throws when the key is already present.
        /// </summary>
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool Remove(TKey key) => items.Remove(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public Enumerator GetEnumerator() => new(items);

        object ICopiedOnInstantiate.Copy(Func<object, object> map)
        {
            var copy = new Dictionary<TKey, TValue>();
            foreach (var (key, value) in items) copy.Add(key, (TValue)map(value));
            return copy;
        }

        public sealed class Enumerator
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator items;
            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue> source) => items = source.GetEnumerator();
            public KeyValuePair<TKey, TValue> Current => new(items.Current.Key, items.Current.Value);
            public bool MoveNext() => items.MoveNext();
        }
    }
}
