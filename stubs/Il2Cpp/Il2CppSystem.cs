// Stand-in for Il2CppSystem (the game's own corlib as Il2CppInterop wraps it): Object, the list type and Action.
using System;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }

        /// <summary>Another face of the native object behind <paramref name="native"/>.</summary>
        protected Object(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase native) : base(native) { }
    }

    /// <summary>A native delegate wrapping a managed one; System.Action converts to it as in Il2CppInterop.</summary>
    public class Action : Object
    {
        readonly System.Action _target;

        public Action(System.Action target) { _target = target; }

        public void Invoke() => _target?.Invoke();

        public static implicit operator Action(System.Action target) => target == null ? null : new Action(target);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's list; here a managed list with the same members.</summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(int capacity) : base(capacity) { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}
