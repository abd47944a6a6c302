// Stand-in for the game's stacked value (Il2CppScheduleOne.Tools.FloatStack): a base value changed by labelled entries,
// applied in their order (an override replaces the value, a multiplier scales it, an addition adds to it).
using System.Collections.Generic;

namespace Il2CppScheduleOne.Tools
{
    public class FloatStack : Il2CppSystem.Object
    {
        public enum EStackMode { Additive, Multiply, Override }

        public class StackEntry : Il2CppSystem.Object
        {
            public string Label;
            public float Value;
            public EStackMode Mode;
            public int Order;

            public StackEntry(string label, float value, EStackMode mode, int order)
            {
                Label = label;
                Value = value;
                Mode = mode;
                Order = order;
            }
        }

        readonly List<StackEntry> _entries = new List<StackEntry>();
        public float BaseValue;

        public FloatStack(float baseValue) { BaseValue = baseValue; }

        public float Value
        {
            get
            {
                float v = BaseValue;
                foreach (var e in _entries)
                {
                    if (e.Mode == EStackMode.Override) v = e.Value;
                    else if (e.Mode == EStackMode.Multiply) v *= e.Value;
                    else v += e.Value;
                }
                return v;
            }
        }

        /// <summary>Adds the entry, replacing one with the same label.</summary>
        public void Add(StackEntry entry)
        {
            Remove(entry.Label);
            int i = 0;
            while (i < _entries.Count && _entries[i].Order <= entry.Order) i++;
            _entries.Insert(i, entry);
        }

        public void Remove(string label) => _entries.RemoveAll(e => e.Label == label);
    }
}
