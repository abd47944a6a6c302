// Stand-in for Il2CppInterop's runtime: the managed wrapper base (Il2CppObjectBase with a native pointer and
// checked casts), IL2CPP's class lookups, and the array wrappers. Plain managed objects stand behind them here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;

        public Il2CppObjectBase()
        {
            Pointer = (IntPtr)System.Threading.Interlocked.Increment(ref _next);
            IL2CPP.Register(this);
        }

        /// <summary>The object's native address; unique per live object.</summary>
        public IntPtr Pointer { get; }

        /// <summary>True once the native object is gone.</summary>
        public bool WasCollected { get; internal set; }

        public T TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class
            => this as T ?? throw new InvalidCastException("Can't cast object of type " + GetType().Name + " to type " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>The native calls the mod makes: an object's class, and a class's name as an ANSI string.</summary>
    public static class IL2CPP
    {
        static readonly Dictionary<IntPtr, Type> _objects = new Dictionary<IntPtr, Type>();
        static readonly Dictionary<Type, IntPtr> _classes = new Dictionary<Type, IntPtr>();
        static readonly Dictionary<IntPtr, IntPtr> _names = new Dictionary<IntPtr, IntPtr>();

        internal static void Register(Il2CppObjectBase obj)
        {
            lock (_objects) _objects[obj.Pointer] = obj.GetType();
        }

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            lock (_objects)
            {
                if (!_objects.TryGetValue(obj, out var type)) return IntPtr.Zero;
                if (!_classes.TryGetValue(type, out var klass))
                {
                    klass = Marshal.StringToHGlobalAnsi(type.Name);
                    _classes[type] = klass;
                    _names[klass] = klass;
                }
                return klass;
            }
        }

        public static IntPtr il2cpp_class_get_name(IntPtr klass)
        {
            lock (_objects) return _names.TryGetValue(klass, out var name) ? name : IntPtr.Zero;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] _items;

        protected Il2CppArrayBase(T[] items) { _items = items; }

        public int Length => _items.Length;
        public int Count => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> a) => a?._items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}
