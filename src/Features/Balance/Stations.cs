/*
 * Three balance features push option values into the game's placed objects and report the result.
 * StationBalance gathers the placed-item lists of every property and business; Sync starts a sweep
 * or goes idle, and PerFrame then walks those lists in slices, writing growth, cook, mix-time and
 * batch values per object from remembered vanilla numbers. PropertyBalance rewrites each
 * property's employee capacity within a single Sync call, tracking its own writes so it can tell
 * them apart from outside changes and restore the remembered capacity. HarvestTime writes nothing
 * and only reports. Each registers readouts with Eff in OnInit and a status line in Details.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using UnityEngine;
using Il2SL = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem>;

namespace ActuallyWorkingEmployees.Features.Balance
{
    /// <summary>
    /// Speed, growth and batch balance for pots, mushroom colonies, drying racks, cauldrons, lab ovens and
    /// mixing stations.
    /// </summary>
    internal sealed class StationBalance: BalanceFeature
    {
        public override string Name
        {
            get { return "bal-stations"; }
        }

        protected override IEnumerable<Option> Watched
        {
            get
            {
                yield return Options.EnableStationSpeed;
                yield return Options.PlantGrowthSpeed;
                yield return Options.MushroomGrowthSpeed;
                yield return Options.DryingRackSpeed;
                yield return Options.CauldronSpeed;
                yield return Options.LabOvenSpeed;
                yield return Options.MixingStationSpeed;
                yield return Options.MixingStationMaxBatch;
            }
        }

        protected override void OnInit()
        {
            Eff.Add(Options.EnableStationSpeed, () => Options.EnableStationSpeed.Value ? "on" : "off");
            // Reports the multiplier of the first pot found only, so placed pots with differing
            // multipliers show just one of them.
            Eff.Add(Options.PlantGrowthSpeed, () => {
                Pot p = First<Pot>();
                return p == null ? "no pot" : Eff.F(p.GrowSpeedMultiplier);
            });
            Eff.Add(Options.MushroomGrowthSpeed, () => {
                ShroomColony c = FirstColony();
                return c == null ? "no colony" : c._growTime + " min for full growth";
            });
            // Drying rack and lab oven speeds are never written by this class; their readout comes
            // from StationPatches.Seen.
            Eff.Add(Options.DryingRackSpeed, () => StationPatches.Seen("rack"));
            Eff.Add(Options.CauldronSpeed, () => {
                Cauldron c = First<Cauldron>();
                return c == null ? "no cauldron" : "cook time " + c.CookTime;
            });
            Eff.Add(Options.LabOvenSpeed, () => StationPatches.Seen("oven"));
            Eff.Add(Options.MixingStationSpeed, () => {
                MixingStation m = First<MixingStation>();
                return m == null ? "no mixing station" : "time per item " + m.MixTimePerItem;
            });
            Eff.Add(Options.MixingStationMaxBatch, () => {
                MixingStation m = First<MixingStation>();
                return m == null ? "no mixing station" : m.MaxMixQuantity.ToString();
            });
        }

        /// <summary>The first placed station of type T, searching property by property so the walk stops early.</summary>
        private static T First<T>() where T: Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            // A fresh list is built on each call, unlike the sweep, which reuses _sources.
            List<Il2SL> lists = new List<Il2SL>();
            CollectSources(lists);
            for (int l = 0; l < lists.Count; l++)
            {
                Il2SL items = lists[l];
                for (int i = 0; i < items.Count; i++)
                {
                    BuildableItem it = items[i];
                    // TryCast gives null for an item of another type, so the walk simply moves on
                    // to the next one.
                    T t = it == null ? null : it.TryCast<T>();
                    if (t != null) return t;
                }
            }
            return null;
        }

        private static ShroomColony FirstColony()
        {
            // Only the first mushroom bed is looked at, so if that bed has no colony the result is
            // null even when a later bed has one.
            MushroomBed bed = First<MushroomBed>();
            return bed == null ? null : bed.CurrentColony;
        }

        internal static float Speed(FloatOption o)
        {
            // With the master switch off every speed reads as 1, so the Apply methods put vanilla
            // values back. For example, PlantGrowthSpeed 2 with EnableStationSpeed off gives 1.
            return Options.EnableStationSpeed.Value ? o.Value : 1f;
        }

        private static bool AnyActive()
        {
            // The tolerance keeps float noise around 1 from counting as a change. The rack and
            // oven speeds take no part in this test.
            const float eps = 0.0001f;
            return Math.Abs(Speed(Options.PlantGrowthSpeed) - 1f) > eps
                || Math.Abs(Speed(Options.MushroomGrowthSpeed) - 1f) > eps
                || Math.Abs(Speed(Options.CauldronSpeed) - 1f) > eps
                || Math.Abs(Speed(Options.MixingStationSpeed) - 1f) > eps
                || (Options.EnableStationSpeed.Value && Vanilla.Active(Options.MixingStationMaxBatch));
        }

        /// <summary>
        /// Fills <paramref name="into"/> with the placed-item list of every property and business.
        /// The caller keeps the list so a sweep does not allocate one per pass.
        /// </summary>
        private static void CollectSources(List<Il2SL> into)
        {
            // The list is cleared first so a reused list never keeps the previous sweep's sources.
            into.Clear();
            Il2CppSystem.Collections.Generic.List<Property> props = Property.Properties;
            if (props == null) Throttle.Warn("bal-stations: properties", "Property.Properties is null; stations are not balanced.", 30f);
            else for (int i = 0; i < props.Count; i++)
            {
                Property b = props[i];
                if (b == null) continue;
                Il2SL items = b.BuildableItems;
                // The warning key carries the property index, so each property is throttled on its
                // own.
                if (items == null) Throttle.Warn("bal-stations: items " + i, "Property " + b.name + " has no BuildableItems list.", 30f);
                else into.Add(items);
            }
            Il2CppSystem.Collections.Generic.List<Business> biz = Business.Businesses;
            if (biz == null) Throttle.Warn("bal-stations: businesses", "Business.Businesses is null; business stations are not balanced.", 30f);
            else for (int i = 0; i < biz.Count; i++)
            {
                Business b = biz[i];
                if (b == null) continue;
                Il2SL items = b.BuildableItems;
                if (items == null) Throttle.Warn("bal-stations: business items " + i, "Business " + b.name + " has no BuildableItems list.", 30f);
                else into.Add(items);
            }
        }

        // Kept so a stray call cannot leave the log filling with the same sentence.
        private bool _idleLogged;

        protected override void Sync()
        {
            // _touched means the last finished sweep wrote non-vanilla values, and _sweepActive that
            // the running one did, so one more sweep is needed to put vanilla back even when every
            // option is now vanilla.
            if (!_touched && !_sweepActive && !AnyActive())
            {
                // Every station option is vanilla and nothing in this mod has been changed by this feature.
                _sweeping = false;
                if (!_idleLogged)
                {
                    _idleLogged = true;
                    Core.Log?.Msg("[bal-stations] every station option is vanilla and nothing was changed; no scan until an option changes.");
                }
                return;
            }
            // Cleared so the next time the feature goes idle the message is logged again.
            _idleLogged = false;

            // The walk below covers the placed items of every property and business.
            CollectSources(_sources);
            // A new sweep starts from the first item of the first list, with an empty seen-set and
            // zeroed running counts; calling Sync mid-sweep restarts the walk.
            _seen.Clear();
            _srcIdx = 0; _itemIdx = 0;
            _runPots = _runColonies = _runCauldrons = _runMixers = 0;
            // _sweepActive is set while the walk runs; a sweep that ends with every option vanilla counts as idle.
            _sweepActive = false;
            // From here PerFrame carries the walk; Sync itself writes nothing to any object.
            _sweeping = true;
        }

        // The pass walks whatever is placed. Vanilla values are remembered per object, so this one writes
        // the same number for a pot that was placed before the mod loaded as for one placed afterwards.
        private bool _sweeping, _sweepActive, _touched;
        private int _srcIdx, _itemIdx;
        private int _runPots, _runColonies, _runCauldrons, _runMixers;
        private int _pots, _colonies, _cauldrons, _mixers;

        private readonly List<Il2SL> _sources = new List<Il2SL>();
        /// <summary>
        /// Holds native pointers of items already applied this sweep, so an item found in more than
        /// one list is applied and counted once.
        /// </summary>
        private readonly HashSet<IntPtr> _seen = new HashSet<IntPtr>();

        /// <summary>
        /// With 48 items a frame, a single list of 100 items takes three frames: 48, 48, then the
        /// last 4, and the sweep finishes in that third frame.
        /// </summary>
        private const int ItemsPerFrame = 48;

        protected override void PerFrame()
        {
            if (!_sweeping) return;

            // The options can change while the scan is in flight.
            if (!_sweepActive && AnyActive())
                _sweepActive = true;

            int budget = ItemsPerFrame;
            while (budget > 0 && _srcIdx < _sources.Count)
            {
                Il2SL items = _sources[_srcIdx];
                // Moving past an exhausted or empty list costs no budget; only items taken from a
                // list do, nulls and duplicates included.
                if (_itemIdx >= items.Count) { _srcIdx++; _itemIdx = 0; continue; }
                BuildableItem bi = items[_itemIdx++];
                budget--;
                if (bi == null || !_seen.Add(bi.Pointer)) continue;
                // One failing item is reported and skipped, so the rest of the sweep still runs.
                try { ApplyItem(bi); }
                catch (Exception e) { Core.Failed(Name + ": item", e); }
            }
            // Lists remain, so the sweep continues next frame and the counts shown by Details stay
            // those of the last finished sweep.
            if (_srcIdx < _sources.Count) return;

            _sweeping = false;
            _pots = _runPots;
            _colonies = _runColonies;
            _cauldrons = _runCauldrons;
            _mixers = _runMixers;
            // The next Sync can go idle only once a whole sweep ran with every option vanilla,
            // which is the sweep that puts vanilla values back.
            _touched = _sweepActive;
        }

        private void ApplyItem(BuildableItem item)
        {
            // The casts are tried in order and the first match returns, so an item is applied and
            // counted as one kind at most.
            Pot pot = item.TryCast<Pot>();
            if (pot != null) { ApplyPot(pot); _runPots++; return; }

            MushroomBed bed = item.TryCast<MushroomBed>();
            if (bed != null)
            {
                ShroomColony c = bed.CurrentColony;
                // A bed without a colony is neither applied nor counted.
                if (c != null) { ApplyColony(c); _runColonies++; }
                return;
            }

            Cauldron cauldron = item.TryCast<Cauldron>();
            if (cauldron != null) { ApplyCauldron(cauldron); _runCauldrons++; return; }

            MixingStation mixer = item.TryCast<MixingStation>();
            if (mixer != null) { ApplyMixer(mixer); _runMixers++; }
        }

        protected override void OnReset()
        {
            // Stops any sweep in progress and drops the gathered lists and seen pointers.
            _sweeping = false;
            _idleLogged = false;
            _sources.Clear();
            _seen.Clear();
        }

        private static void ApplyPot(Pot p)
        {
            float s = Speed(Options.PlantGrowthSpeed);
            float cur = p.GrowSpeedMultiplier;
            // The target is the remembered vanilla multiplier times the speed, e.g. vanilla 1 with
            // speed 2 gives 2. Whether the speed differs from 1 is passed separately.
            float wanted = Vanilla.Want(p, VSlot.Grow, cur, Math.Abs(s - 1f) > 0.0001f, Vanilla.Of(p, VSlot.Grow, cur) * s);
            // Writes only on a real difference, so a repeated sweep leaves unchanged pots alone.
            if (Math.Abs(cur - wanted) > 0.0001f) p.GrowSpeedMultiplier = wanted;
        }

        private static void ApplyColony(ShroomColony c)
        {
            float s = Speed(Options.MushroomGrowthSpeed);
            int cur = c._growTime;
            int original = Vanilla.Of(c, VSlot.Grow, cur);
            // Durations are divided by the speed: 60 at speed 2 gives 30, 25 at 1.5 gives 16.67
            // then 17. Math.Round rounds halves to even, so 5 at 2 gives 2. The floor of 1 stops 1
            // at speed 3 from reaching 0.
            int wanted = Math.Abs(s - 1f) > 0.0001f ? Math.Max(1, (int)Math.Round((double)(original / s))) : original;
            if (cur != wanted) c._growTime = wanted;
        }

        private static void ApplyCauldron(Cauldron c)
        {
            // Cook time is scaled like colony growth time: the vanilla value divided by the speed,
            // rounded, at least 1.
            float s = Speed(Options.CauldronSpeed);
            int cur = c.CookTime;
            int original = Vanilla.Of(c, VSlot.Cook, cur);
            int wanted = Math.Abs(s - 1f) > 0.0001f ? Math.Max(1, (int)Math.Round((double)(original / s))) : original;
            if (cur != wanted) c.CookTime = wanted;
        }

        private static void ApplyMixer(MixingStation m)
        {
            float s = Speed(Options.MixingStationSpeed);
            int curTime = m.MixTimePerItem;
            int originalTime = Vanilla.Of(m, VSlot.Time, curTime);
            // Time per item follows the same division rule as the cauldron, e.g. vanilla 10 at
            // speed 4 gives 2.5, rounded to even as 2.
            int wantedTime = Math.Abs(s - 1f) > 0.0001f ? Math.Max(1, (int)Math.Round((double)(originalTime / s))) : originalTime;
            if (curTime != wantedTime) m.MixTimePerItem = wantedTime;

            int curMax = m.MaxMixQuantity;
            // The batch size uses the configured value only while the master switch is on and the
            // batch option is active; otherwise the remembered vanilla maximum is passed as the
            // alternative.
            int wantedMax = Vanilla.Want(m, VSlot.Max, curMax, Options.EnableStationSpeed.Value && Vanilla.Active(Options.MixingStationMaxBatch), Options.MixingStationMaxBatch.Value);
            if (curMax != wantedMax) m.MaxMixQuantity = wantedMax;
        }

        protected override string Details()
        {
            // The counts come from the last finished sweep, and "active" means that sweep changed
            // values.
            return "pots=" + _pots + " colonies=" + _colonies + " cauldrons=" + _cauldrons + " mixers=" + _mixers + (_touched ? " active" : " idle");
        }
    }

    /// <summary>
    /// Overrides the employee capacity of every property.
    /// </summary>
    internal sealed class PropertyBalance: BalanceFeature
    {
        public override string Name
        {
            get { return "bal-property"; }
        }

        protected override IEnumerable<Option> Watched
        {
            get
            {
                yield return Options.EnableEmployeeCapacityOverride;
                yield return Options.EmployeeCapacity;
                yield return Options.EmployeeCapacityLossGuard;
            }
        }

        protected override void OnInit()
        {
            Eff.Add(Options.EmployeeCapacity, () =>
            {
                Il2CppSystem.Collections.Generic.List<Property> all = Property.Properties;
                // Shows only the first property's capacity, or "no property" when the list is null
                // or empty.
                return all != null && all.Count > 0 ? all[0].EmployeeCapacity.ToString() : "no property";
            });
            Eff.Add(Options.EnableEmployeeCapacityOverride, () => Options.EnableEmployeeCapacityOverride.Value ? "on" : "off");
            Eff.Add(Options.EmployeeCapacityLossGuard, () => Options.EmployeeCapacityLossGuard.Value ? "on" : "off");
        }

        /// <summary>
        /// Unlike StationBalance, every property is handled within this one call.
        /// </summary>
        protected override void Sync()
        {
            Il2CppSystem.Collections.Generic.List<Property> all = Property.Properties;
            if (all == null) { Throttle.Warn("bal-property: list", "Property.Properties is null; capacity is not applied.", 30f); return; }
            _properties = all.Count;
            // A capacity of zero or less counts as off even with the switch on.
            bool active = Options.EnableEmployeeCapacityOverride.Value && Options.EmployeeCapacity.Value > 0;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == null) continue;
                // A failure on one property is reported and the loop goes on with the next.
                try { SyncProperty(all[i], active); }
                catch (Exception e) { Core.Failed(Name + ": property " + all[i].name, e); }
            }
        }

        private int _properties;

        // Keyed by instance id: the capacity this feature last wrote to each property.
        private static readonly Dictionary<int, int> _written = new Dictionary<int, int>();

        private static void SyncProperty(Property prop, bool active)
        {
            // The capacity this feature last wrote is looked up by instance id; "mine" is true
            // when a write is on record.
            int cur = prop.EmployeeCapacity;
            int key = prop.GetInstanceID();
            bool mine;
            int had;
            mine = _written.TryGetValue(key, out had);
            // The remembered vanilla capacity for this property is looked up, with the current
            // value handed along.
            int original = Vanilla.Of(prop, VSlot.Capacity, cur);

            // A value that differs from both the default it was loaded with and the override this feature
            // last wrote was set by the game or another mod this session; taking it as our own later on
            // would restore that instead of the declared default.
            if ((mine && cur != had) || (!mine && cur != original))
            {
                Core.Log?.Msg("[bal-property] " + prop.name + ": capacity is now " + cur + ", set by the game or another mod. Turning the override off goes back to " + cur + ".");
                // The outside value becomes the new remembered default and the record of our write
                // is dropped. For example, with 10 written and the game now showing 8, 8 becomes
                // the value restored when the override is off.
                Vanilla.Set(prop, VSlot.Capacity, cur);
                original = cur;
                _written.Remove(key);
                mine = false;
            }
            // Off, and no write of ours on record: the property is left exactly as it is.
            if (!active && !mine)
                return;

            // With the option off, a value this feature wrote last is put back to the remembered capacity;
            // otherwise the configured capacity is written.
            int wanted = active ? Options.EmployeeCapacity.Value : original;
            // Already at the wanted value; when off, that means the restore is complete, so the
            // record goes.
            if (cur == wanted)
            {
                if (!active) _written.Remove(key);
                return;
            }
            // A null employee list counts as zero staff.
            int staff = prop.Employees != null ? prop.Employees.Count : 0;
            // With the guard on, a limit below current staff is never written, e.g. turning off
            // with 7 employees and a remembered 5 keeps the higher capacity and warns.
            if (Options.EmployeeCapacityLossGuard.Value && wanted < staff)
            {
                Throttle.Warn("bal-property: guard " + prop.name, prop.name + " keeps capacity " + cur + ": it has " + staff + " employees and the new limit is " + wanted + ".", 30f);
                return;
            }
            prop.EmployeeCapacity = wanted;
            // Only override writes are recorded; a restore clears the record so the next Sync sees
            // the property as not ours.
            if (active) _written[key] = wanted; else _written.Remove(key);
            Core.Log?.Msg("[bal-property] " + prop.name + ": capacity " + cur + " -> " + wanted + ".");
        }

        /// <summary>Forgets the overrides.</summary>
        protected override void OnReset()
        {
            // The dictionary is static, so this clears the record for every property at once.
            _written.Clear();
        }

        protected override string Details()
        {
            return "properties=" + _properties + " overridden=" + _written.Count;
        }
    }

    /// <summary>
    /// Reports the botanist harvest time per unit for pots and mushrooms.
    /// </summary>
    internal sealed class HarvestTime: BalanceFeature
    {
        public override string Name
        {
            get { return "fix8-harvest-time"; }
        }

        protected override IEnumerable<Option> Watched
        {
            get
            {
                yield return Options.BotanistHarvestTimePerUnit;
                yield return Options.BotanistMushroomHarvestTimePerUnit;
            }
        }

        protected override void OnInit()
        {
            // Both readouts come from DurationPatches.Seen; this class changes no game object.
            Eff.Add(Options.BotanistHarvestTimePerUnit, () => DurationPatches.Seen(Options.BotanistHarvestTimePerUnit));
            Eff.Add(Options.BotanistMushroomHarvestTimePerUnit, () => DurationPatches.Seen(Options.BotanistMushroomHarvestTimePerUnit));
        }

        /// <summary>
        /// Left empty: option changes need no scan here.
        /// </summary>
        protected override void Sync()
        {
        }

        protected override string Details()
        {
            // Shows the configured seconds per unit, not a value read from the game.
            return "pot=" + Eff.F(Options.BotanistHarvestTimePerUnit.Value) + "s/unit mushroom="
                + Eff.F(Options.BotanistMushroomHarvestTimePerUnit.Value) + "s/unit";
        }
    }
}
