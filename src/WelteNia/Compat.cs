using System;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.NPCs;

namespace WelteNia.Compat
{
    /// <summary>
    /// Reads and calls game members that differ between game versions: by name, by parameter shape,
    /// or with a fallback when a member is missing.
    /// </summary>
    internal static class GameCompat
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>The NPC's full name; "?" when there is no NPC or its name cannot be read.</summary>
        internal static string NpcFullName(NPC npc)
        {
            if (npc == null) return "?";
            try { return npc.FullName ?? "?"; }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// The method <paramref name="name"/> of <paramref name="type"/> (or a base type) whose parameter type names
        /// are one of <paramref name="shapes"/>, tried in order; null when none fits.
        /// </summary>
        internal static MethodInfo FindMethodByShape(Type type, string name, string[][] shapes)
        {
            var methods = Methods(type).Where(m => m.Name == name).ToList();
            foreach (var shape in shapes)
            {
                var hit = methods.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType.Name).SequenceEqual(shape));
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>The first method found under any of <paramref name="names"/>, tried in order; null when none exists.</summary>
        internal static MethodInfo FindMethod(Type type, string[] names)
        {
            foreach (var name in names)
            {
                var hit = Methods(type).FirstOrDefault(m => m.Name == name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Calls the first one-parameter method found under any of <paramref name="names"/> with <paramref name="arg"/>.
        /// False when there is none.
        /// </summary>
        internal static bool Call(object obj, string[] names, object arg)
        {
            if (obj == null) return false;
            foreach (var name in names)
            {
                var hit = Methods(obj.GetType()).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 1);
                if (hit == null) continue;
                hit.Invoke(hit.IsStatic ? null : obj, new[] { arg });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the field or property <paramref name="name"/> of <paramref name="obj"/>. True when it exists and its
        /// type is a <typeparamref name="T"/>; the value itself may be null.
        /// </summary>
        internal static bool TryGet<T>(object obj, out T value, string name)
        {
            value = default;
            if (obj == null) return false;
            var member = Member(obj.GetType(), name, typeof(T));
            object raw;
            if (member is FieldInfo f) raw = f.GetValue(f.IsStatic ? null : obj);
            else if (member is PropertyInfo p && p.CanRead) raw = p.GetValue(obj);
            else return false;
            if (raw is T t) value = t;
            return raw == null || raw is T;
        }

        /// <summary>Writes <paramref name="value"/> into the field or property <paramref name="name"/>; false when there is none to write.</summary>
        internal static bool Set<T>(object obj, T value, string name)
        {
            if (obj == null) return false;
            var member = Member(obj.GetType(), name, typeof(T));
            if (member is FieldInfo f) { f.SetValue(f.IsStatic ? null : obj, value); return true; }
            if (member is PropertyInfo p && p.CanWrite) { p.SetValue(obj, value); return true; }
            return false;
        }

        // A field or property of that name whose type fits T, searched from the type up through its bases.
        private static MemberInfo Member(Type type, string name, Type valueType)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, All);
                if (f != null && (f.FieldType.IsAssignableFrom(valueType) || valueType.IsAssignableFrom(f.FieldType))) return f;
                var p = t.GetProperty(name, All);
                if (p != null && (p.PropertyType.IsAssignableFrom(valueType) || valueType.IsAssignableFrom(p.PropertyType))) return p;
            }
            return null;
        }

        private static System.Collections.Generic.IEnumerable<MethodInfo> Methods(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(All)) yield return m;
        }
    }
}
