using System;
using System.Collections.Generic;
using System.Reflection;

namespace ActuallyWorkingEmployees.Compat
{
    /// <summary>
    /// Where a patch target's compiled code lives. Several game methods can share one compiled
    /// body, and a patch on that body acts for every method that shares it. Each body the mod
    /// patches is claimed here by the method it was patched for.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>Compiled body address -> the method it was claimed for.</summary>
        private static readonly Dictionary<IntPtr, MethodBase> _claimed = new Dictionary<IntPtr, MethodBase>();

        /// <summary>
        /// The address of the method's compiled body; zero for a method without one (abstract,
        /// generic definition) or one whose address cannot be read.
        /// </summary>
        internal static IntPtr Address(MethodBase m)
        {
            if (m == null || m.IsAbstract || m.ContainsGenericParameters) return IntPtr.Zero;
            try { return m.MethodHandle.GetFunctionPointer(); }
            catch (Exception) { return IntPtr.Zero; }
        }

        /// <summary>
        /// Whether a patch may go on <paramref name="original"/>: it needs a body, and that body
        /// must not already be claimed by another method, whose calls the patch would change too.
        /// A refused target is left unpatched with a warning.
        /// </summary>
        internal static bool AllowPatch(MethodBase original)
        {
            string name = Name(original);
            IntPtr at = Address(original);
            if (at == IntPtr.Zero)
            {
                Core.WarnOnce("native:nobody:" + name, "[Patches] " + name + " has no compiled body, its patch is left out.");
                return false;
            }
            if (_claimed.TryGetValue(at, out MethodBase owner) && !Same(owner, original))
            {
                Core.WarnOnce("native:shared:" + name, "[Patches] " + name + " shares its code with " + Name(owner)
                    + ", its patch is left out so " + Name(owner) + " keeps working as before.");
                return false;
            }
            _claimed[at] = original;
            return true;
        }

        /// <summary>
        /// Keeps one method per compiled body from <paramref name="methods"/>, in list order, and
        /// claims each kept body; the dropped ones are logged, since the kept patch runs for them
        /// as well. <paramref name="what"/> names the targets in the log.
        /// </summary>
        internal static List<MethodBase> OnePerAddress(string what, IEnumerable<MethodBase> methods)
        {
            var kept = new List<MethodBase>();
            var seen = new Dictionary<IntPtr, MethodBase>();
            foreach (MethodBase m in methods)
            {
                if (m == null) continue;
                IntPtr at = Address(m);
                if (at == IntPtr.Zero)
                {
                    Core.WarnOnce("native:nobody:" + Name(m), "[Patches] " + what + ": " + Name(m) + " has no compiled body, it is left out.");
                    continue;
                }
                if (seen.TryGetValue(at, out MethodBase first))
                {
                    // The same method listed twice is dropped silently.
                    if (!Same(first, m))
                        Core.Log?.Msg("[Patches] " + what + ": " + Name(m) + " shares its code with " + Name(first) + ", patched once.");
                    continue;
                }
                seen[at] = m;
                _claimed[at] = m;
                kept.Add(m);
            }
            return kept;
        }

        private static bool Same(MethodBase a, MethodBase b) =>
            a == b || (a.Module == b.Module && a.MetadataToken == b.MetadataToken);

        private static string Name(MethodBase m) =>
            m == null ? "?" : (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
    }
}
