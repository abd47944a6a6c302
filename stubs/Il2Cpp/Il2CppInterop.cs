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

        // Every face of one native object: the object as its own class first, then the game's interfaces it was cast to.
        List<Il2CppObjectBase> _faces;

        public Il2CppObjectBase() => NewNative();

        /// <summary>Makes this object (a memberwise copy, too) a native object of its own.</summary>
        internal void NewNative()
        {
            Pointer = (IntPtr)System.Threading.Interlocked.Increment(ref _next);
            _faces = new List<Il2CppObjectBase> { this };
            IL2CPP.Register(this);
        }

        /// <summary>Another face of the native object behind <paramref name="native"/>: the same pointer, the same faces.</summary>
        protected Il2CppObjectBase(Il2CppObjectBase native)
        {
            Pointer = native.Pointer;
            _faces = native._faces;
            _faces.Add(this);
        }

        /// <summary>The face of an interface type the native object's class implements, made at its first cast; null if none.</summary>
        protected virtual Il2CppObjectBase MakeFace(Type type) => null;

        /// <summary>The object's native address; unique per live object.</summary>
        public IntPtr Pointer { get; private set; }

        /// <summary>True once the native object is gone.</summary>
        public bool WasCollected { get; internal set; }

        /// <summary>The native object as T: one of its faces, the object itself included; null if it is no T.</summary>
        public T TryCast<T>() where T : class
        {
            if (this is T self) return self;
            foreach (var face in _faces)
                if (face is T cast) return cast;
            return _faces[0].MakeFace(typeof(T)) as T;
        }

        public T Cast<T>() where T : class
            => TryCast<T>() ?? throw new InvalidCastException("Can't cast object of type " + GetType().Name + " to type " + typeof(T).Name);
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
