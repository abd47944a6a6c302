/*
 * Keeps each property's employee capacity at the configured value while the override is on, and
 * gives it back when the override is off. Sync walks Property.Properties on every call and passes
 * each property to SyncProperty. _written records what this class last wrote, keyed by instance
 * id, so a current value that differs from it shows that something else changed the capacity. Such
 * a change becomes the new base through Vanilla.Set and marks the id as foreign, so a higher
 * foreign capacity wins over a lower override. A loss guard refuses to lower capacity below the
 * current number of employees. HarvestTime only registers readouts and details for two
 * harvest-time options and writes no game state.
 */
using Il2CppScheduleOne.Property;
using MelonLoader;
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using WelteNia;

namespace ActuallyWorkingEmployees.Features.Balance
{
    /// <summary>Game balance: property employee capacity.</summary>
    [SourceNotice("ActuallyWorkingEmployees. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class PropertyBalance : BalanceFeature
    {
        public override string Name => "bal-property";

        /// <summary>
        /// Number of properties seen by the last Sync that found the list.
        /// </summary>
        private int _properties;

        // The capacity this mod wrote, by property instance id.
        private static readonly Dictionary<int, int> _written = new Dictionary<int, int>();
        // Properties whose capacity was changed by the game or another mod;
        // a higher value there is kept over the override.
        private static readonly HashSet<int> _foreign = new HashSet<int>();

        protected override IEnumerable<Option> Watched => new List<Option>
        {
            Options.EnableEmployeeCapacityOverride,
            Options.EmployeeCapacity,
            Options.EmployeeCapacityLossGuard
        };

        protected override void OnInit()
        {
            Eff.Add(Options.EmployeeCapacity, () =>
            {
                var props = Property.Properties;
                // Reads only the first property's capacity.
                return props == null || props.Count <= 0 ? "no property" : props[0].EmployeeCapacity.ToString();
            });
            Eff.Add(Options.EnableEmployeeCapacityOverride, () => Options.EnableEmployeeCapacityOverride.Value ? "on" : "off");
            Eff.Add(Options.EmployeeCapacityLossGuard, () => Options.EmployeeCapacityLossGuard.Value ? "on" : "off");
        }

        protected override void Sync()
        {
            var props = Property.Properties;
            if (props == null)
            {
                Throttle.Warn("bal-property: list", "Property.Properties is null; capacity is not applied.", 30f);
                return;
            }
            _properties = props.Count;

            // The override needs a positive capacity; 0 or less counts as off even while the
            // switch is on.
            bool active = Options.EnableEmployeeCapacityOverride.Value && Options.EmployeeCapacity.Value > 0;
            for (int i = 0; i < props.Count; i++)
            {
                Property prop = props[i];
                if (prop == null) continue;
                // Each property has its own try, so one failure does not stop the others.
                try { SyncProperty(prop, active); }
                catch (Exception e) { Core.Failed(Name + ": property " + prop.name, e); }
            }
        }

        private static void SyncProperty(Property prop, bool active)
        {
            int cur = prop.EmployeeCapacity;
            int id = prop.GetInstanceID();
            // tracked means this class wrote a value for this property and has kept it; mine is
            // that value.
            bool tracked = _written.TryGetValue(id, out int mine);
            int vanilla = Vanilla.Of(prop, VSlot.Capacity, cur);

            // Example: the class wrote 10 and the game now reports 12, so 12 becomes the base, the
            // id is marked foreign and tracking stops. An untracked property whose value differs
            // from the Vanilla.Of value is treated the same way.
            if ((tracked && cur != mine) || (!tracked && cur != vanilla))
            {
                Core.Log?.Msg("[bal-property] " + prop.name + ": capacity is now " + cur + ", set by the game or another mod. Turning the override off goes back to " + cur + ".");
                Vanilla.Set(prop, VSlot.Capacity, cur);
                vanilla = cur;
                _written.Remove(id);
                _foreign.Add(id);
                tracked = false;
            }
            // With the override off and nothing of ours to undo, the property is left alone.
            if (!active && !tracked) return;

            // With the override off, the target is the base, which undoes the earlier write.
            int want = active ? Options.EmployeeCapacity.Value : vanilla;
            // Example: foreign base 15 with override 8 keeps 15; the InfoOnce key includes the id
            // and the value, so the message repeats only when either one changes.
            if (active && vanilla > want && _foreign.Contains(id))
            {
                Core.InfoOnce("bal-property:kept:" + id + ":" + vanilla,
                    "[bal-property] " + prop.name + " keeps capacity " + vanilla
                    + " from another mod; the override's " + want + " is lower.");
                want = vanilla;
            }
            if (cur == want)
            {
                // Already at the target. Tracking is dropped only when the override is off, and an
                // active entry stays.
                if (!active) _written.Remove(id);
                return;
            }

            // A null Employees list counts as zero employees.
            int employees = prop.Employees != null ? prop.Employees.Count : 0;
            // Example: 6 employees with a target of 4 leaves the capacity alone. Nothing is
            // recorded, so every later Sync tries again and warns, throttled.
            if (Options.EmployeeCapacityLossGuard.Value && want < employees)
            {
                Throttle.Warn("bal-property: guard " + prop.name,
                    prop.name + " keeps capacity " + cur + ": it has " + employees + " employees and the new limit is " + want + ".", 30f);
                return;
            }

            prop.EmployeeCapacity = want;
            // Only override writes are tracked; a write that restores the base removes the entry.
            if (active) _written[id] = want;
            else _written.Remove(id);
            Core.Log?.Msg("[bal-property] " + prop.name + ": capacity " + cur + " -> " + want + ".");
        }

        /// <summary>
        /// Both sets are static, so they are cleared here. After that, a property still at an
        /// override value is untracked, so it reads as an outside change if it differs from the
        /// Vanilla.Of value.
        /// </summary>
        protected override void OnReset()
        {
            _written.Clear();
            _foreign.Clear();
        }

        /// <summary>
        /// overridden counts the properties with a tracked write in the static map.
        /// </summary>
        protected override string Details() => "properties=" + _properties + " overridden=" + _written.Count;
    }

    /// <summary>Harvest times.</summary>
    [SourceNotice("ActuallyWorkingEmployees. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class HarvestTime : BalanceFeature
    {
        public override string Name => "fix8-harvest-time";

        protected override IEnumerable<Option> Watched => new List<Option>
        {
            Options.BotanistHarvestTimePerUnit,
            Options.BotanistMushroomHarvestTimePerUnit
        };

        protected override void OnInit()
        {
            // Both readouts come from DurationPatches.Seen for their option.
            Eff.Add(Options.BotanistHarvestTimePerUnit, () => DurationPatches.Seen(Options.BotanistHarvestTimePerUnit));
            Eff.Add(Options.BotanistMushroomHarvestTimePerUnit, () => DurationPatches.Seen(Options.BotanistMushroomHarvestTimePerUnit));
        }

        protected override void Sync()
        {
            // No game state is read or written here.
        }

        /// <summary>
        /// Reports the options' Value as seconds per unit, formatted through Eff.F.
        /// </summary>
        protected override string Details() =>
            "pot=" + Eff.F(Options.BotanistHarvestTimePerUnit.Value)
            + "s/unit mushroom=" + Eff.F(Options.BotanistMushroomHarvestTimePerUnit.Value) + "s/unit";
    }
}
