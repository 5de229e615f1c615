// Stand-in for Il2CppInterop: managed objects that carry a unique native pointer and cast by
// type, type injection for MonoBehaviours, and the array and list wrappers the plugin uses.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        public IntPtr Pointer { get; private set; }

        protected Il2CppObjectBase() : this(NextPointer()) { }

        protected Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        /// <summary>A copied object gets a native object of its own.</summary>
        protected void NewPointer() => Pointer = NextPointer();

        internal static IntPtr NextPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 16));

        /// <summary>This object as T, or null when its class is not T.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();
        private static readonly HashSet<IntPtr> Unbound = new HashSet<IntPtr>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        /// <summary>A native object for an injected type; the type must have been registered.</summary>
        public static IntPtr DerivedConstructorPointer<T>()
        {
            lock (Registered)
            {
                if (!Registered.Contains(typeof(T)))
                    throw new InvalidOperationException($"Type {typeof(T).FullName} is not registered in il2cpp.");
                IntPtr pointer = Il2CppObjectBase.NextPointer();
                Unbound.Add(pointer);
                return pointer;
            }
        }

        /// <summary>Binds the managed object to the native one made by DerivedConstructorPointer.</summary>
        public static void DerivedConstructorBody(Il2CppObjectBase obj)
        {
            lock (Registered)
                if (!Unbound.Remove(obj.Pointer))
                    throw new InvalidOperationException("The object was not made by DerivedConstructorPointer.");
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A native array of value types: a copy of the managed array it is made from.</summary>
    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's own list type, as the interop layer exposes it.</summary>
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
    }
}
