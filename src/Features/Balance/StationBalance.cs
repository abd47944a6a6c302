/*
 * Adjusts the grow, cook and mix timers of every pot, mushroom bed, cauldron and mixing station
 * found in the property and business item lists, and spreads that work over frames. Sync decides
 * whether a sweep is needed, applies the chemistry recipes, takes the item lists and resets the
 * cursors. PerFrame then walks those lists a budget of items at a time and calls ApplyItem once
 * per distinct object, publishing the counts when the walk ends. Each Apply method builds its
 * target from the value Vanilla.Of returns and the option factor, and writes only when the result
 * differs from the current value. Sync must run before PerFrame does anything, and OnReset stops
 * any sweep in progress.
 */
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using WelteNia;

namespace ActuallyWorkingEmployees.Features.Balance
{
    /// <summary>Game balance: station speed and mixing-station batch size.</summary>
    [SourceNotice("ActuallyWorkingEmployees. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class StationBalance : BalanceFeature
    {
        public override string Name => "bal-stations";

        /// <summary>
        /// Counts from the last finished sweep, read by Details; the _run counters fill during a
        /// sweep and are copied here only at its end, so a half-done sweep never shows.
        /// </summary>
        private int _pots;
        private int _colonies;
        private int _cauldrons;
        private int _mixers;

        /// <summary>
        /// Per-frame budget: a single list of 120 items takes three frames (48, 48, then 24).
        /// </summary>
        private const int ItemsPerFrame = 48;
        /// <summary>
        /// Filled by Sync; the lists are held by reference, and Count is read again on every step.
        /// </summary>
        private readonly List<Il2CppSystem.Collections.Generic.List<BuildableItem>> _sources = new List<Il2CppSystem.Collections.Generic.List<BuildableItem>>();
        /// <summary>
        /// Pointers of items already applied in this sweep, so an object listed more than once is
        /// applied and counted once.
        /// </summary>
        private readonly HashSet<nint> _seen = new HashSet<nint>();
        private bool _sweeping;
        /// <summary>
        /// Latched true if AnyActive held on any frame of the sweep; becomes _touched when the
        /// sweep ends.
        /// </summary>
        private bool _sweepActive;
        /// <summary>
        /// Set when the last sweep ran with a non-vanilla option, so the next Sync sweeps again
        /// even if every option is back at 1 and writes the vanilla values back.
        /// </summary>
        private bool _touched;
        private bool _idleLogged;
        /// <summary>
        /// Cursor into _sources and into the current list; it survives between frames.
        /// </summary>
        private int _srcIdx;
        private int _itemIdx;
        private int _runPots;
        private int _runColonies;
        private int _runCauldrons;
        private int _runMixers;

        protected override IEnumerable<Option> Watched => new List<Option>
        {
            Options.EnableStationSpeed,
            Options.PlantGrowthSpeed,
            Options.MushroomGrowthSpeed,
            Options.DryingRackSpeed,
            Options.CauldronSpeed,
            Options.LabOvenSpeed,
            Options.ChemistryStationSpeed,
            Options.MixingStationSpeed,
            Options.MixingStationMaxBatch
        };

        protected override void OnInit()
        {
            Eff.Add(Options.EnableStationSpeed, () => Options.EnableStationSpeed.Value ? "on" : "off");
            // Object readouts call First, which scans every list at call time and reports only the
            // first matching object.
            Eff.Add(Options.PlantGrowthSpeed, () => { Pot p = First<Pot>(); return p == null ? "no pot" : Eff.F(p.GrowSpeedMultiplier); });
            // Only the first mushroom bed is read, so this shows "no colony" whenever that bed has
            // none, whatever other beds hold.
            Eff.Add(Options.MushroomGrowthSpeed, () => { ShroomColony c = FirstColony(); return c == null ? "no colony" : c._growTime + " min for full growth"; });
            Eff.Add(Options.DryingRackSpeed, () => StationPatches.Seen("rack"));
            Eff.Add(Options.CauldronSpeed, () => { Cauldron c = First<Cauldron>(); return c == null ? "no cauldron" : "cook time " + c.CookTime; });
            Eff.Add(Options.LabOvenSpeed, () => StationPatches.Seen("oven"));
            Eff.Add(Options.ChemistryStationSpeed, () => ChemRecipes.Describe());
            Eff.Add(Options.MixingStationSpeed, () => { MixingStation m = First<MixingStation>(); return m == null ? "no mixing station" : "time per item " + m.MixTimePerItem; });
            Eff.Add(Options.MixingStationMaxBatch, () => { MixingStation m = First<MixingStation>(); return m == null ? "no mixing station" : m.MaxMixQuantity.ToString(); });
        }

        /// <summary>
        /// Builds its own list on each call so a running sweep's _sources and cursors are left
        /// alone. Returns the first non-null item that casts to T, in list order with properties
        /// before businesses, or null when none does.
        /// </summary>
        private static T First<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            var sources = new List<Il2CppSystem.Collections.Generic.List<BuildableItem>>();
            CollectSources(sources);
            foreach (var list in sources)
                for (int i = 0; i < list.Count; i++)
                {
                    var it = list[i];
                    T t = it == null ? null : it.TryCast<T>();
                    if (t != null) return t;
                }
            return null;
        }

        private static ShroomColony FirstColony() => First<MushroomBed>()?.CurrentColony;


        /// <summary>
        /// One station option's current value, a factor on the station's own
        /// timer. While <see cref="Options.EnableStationSpeed"/> is off every
        /// option reads 1, so the object keeps its vanilla timing; the
        /// option's own value is unchanged.
        /// </summary>
        internal static float Speed(FloatOption o) => Options.EnableStationSpeed.Value ? o.Value : 1f;

        /// <summary>
        /// True while any option this sweep applies differs from vanilla.
        /// </summary>
        private static bool AnyActive() =>
            Math.Abs(Speed(Options.PlantGrowthSpeed) - 1f) > 0.0001f ||
            Math.Abs(Speed(Options.MushroomGrowthSpeed) - 1f) > 0.0001f ||
            Math.Abs(Speed(Options.CauldronSpeed) - 1f) > 0.0001f ||
            Math.Abs(Speed(Options.ChemistryStationSpeed) - 1f) > 0.0001f ||
            Math.Abs(Speed(Options.MixingStationSpeed) - 1f) > 0.0001f ||
            (Options.EnableStationSpeed.Value && Vanilla.Active(Options.MixingStationMaxBatch));

        /// <summary>
        /// Clears the target, then appends each non-null property's list, then each business's. A
        /// null Properties list skips only the properties, and the businesses are still collected.
        /// </summary>
        private static void CollectSources(List<Il2CppSystem.Collections.Generic.List<BuildableItem>> into)
        {
            into.Clear();

            var props = Property.Properties;
            if (props == null)
            {
                // Throttled by key, with 30f passed as the throttle argument.
                Throttle.Warn("bal-stations: properties", "Property.Properties is null; stations are not balanced.", 30f);
            }
            else
            {
                for (int i = 0; i < props.Count; i++)
                {
                    Property prop = props[i];
                    if (prop == null) continue;
                    Il2CppSystem.Collections.Generic.List<BuildableItem> items = prop.BuildableItems;
                    if (items == null)
                        Throttle.Warn("bal-stations: items " + i,
                            "Property " + prop.name + " has no BuildableItems list.", 30f);
                    else
                        into.Add(items);
                }
            }

            // Businesses are listed separately and have their own item
            // lists, so station speed has to cover them too.
            var businesses = Business.Businesses;
            // Returning here skips only the businesses; lists already added stay in place.
            if (businesses == null)
            {
                Throttle.Warn("bal-stations: businesses", "Business.Businesses is null; business stations are not balanced.", 30f);
                return;
            }
            for (int i = 0; i < businesses.Count; i++)
            {
                Business biz = businesses[i];
                if (biz == null) continue;
                Il2CppSystem.Collections.Generic.List<BuildableItem> items = biz.BuildableItems;
                if (items == null)
                    Throttle.Warn("bal-stations: business items " + i,
                        "Business " + biz.name + " has no BuildableItems list.", 30f);
                else
                    into.Add(items);
            }
        }

        /// <summary>
        /// Applies the chemistry recipes and starts a sweep over every station
        /// once any option differs from vanilla or an earlier sweep changed
        /// something. While all options are vanilla and nothing was touched,
        /// nothing is scanned.
        /// </summary>
        protected override void Sync()
        {
            // All three are needed: with only AnyActive, objects changed by an earlier sweep, or by
            // the sweep still running, would keep their modified timers after every option returned to 1.
            if (!_touched && !_sweepActive && !AnyActive())
            {
                _sweeping = false;
                // The idle message is logged once per idle stretch, and _idleLogged is cleared as
                // soon as a sweep starts again.
                if (!_idleLogged)
                {
                    _idleLogged = true;
                    Core.Log?.Msg("[bal-stations] every station option is vanilla and nothing was changed; no scan until an option changes.");
                }
                return;
            }
            _idleLogged = false;
            // Recipes are applied on every non-idle Sync, before any station is touched; a failure
            // is logged and the sweep still starts.
            try { ChemRecipes.Apply(Speed(Options.ChemistryStationSpeed)); }
            catch (Exception e) { Core.Failed(Name + ": chemistry recipes", e); }
            // Calling Sync while a sweep runs restarts it from the first list and discards the
            // partial counts.
            CollectSources(_sources);
            _seen.Clear();
            _srcIdx = 0;
            _itemIdx = 0;
            _runPots = _runColonies = _runCauldrons = _runMixers = 0;
            // Cleared here and set again by PerFrame, so _touched reflects the options in force
            // during this sweep.
            _sweepActive = false;
            _sweeping = true;
        }

        protected override void PerFrame()
        {
            if (!_sweeping) return;
            // Once true it stays true until the next Sync, even if the options return to vanilla
            // in mid-sweep.
            if (!_sweepActive && AnyActive())
                _sweepActive = true;
            int budget = ItemsPerFrame;
            while (budget > 0 && _srcIdx < _sources.Count)
            {
                Il2CppSystem.Collections.Generic.List<BuildableItem> items = _sources[_srcIdx];
                // Moving to the next list costs no budget, so empty lists are passed over in the
                // same frame.
                if (_itemIdx >= items.Count) { _srcIdx++; _itemIdx = 0; continue; }
                BuildableItem it = items[_itemIdx++];
                // Null and duplicate entries use budget too, so each frame does a bounded amount
                // of work.
                budget--;
                // _seen.Add returns false for a pointer already handled in this sweep.
                if (it == null || !_seen.Add(it.Pointer)) continue;
                // A failing item is logged and the walk goes on; it stays in _seen and is not
                // counted.
                try { ApplyItem(it); } catch (Exception e) { Core.Failed(Name + ": item", e); }
            }
            // The lists are not yet exhausted, so the walk continues on the next frame.
            if (_srcIdx < _sources.Count) return;

            _sweeping = false;
            _pots = _runPots;
            _colonies = _runColonies;
            _cauldrons = _runCauldrons;
            _mixers = _runMixers;
            // Example: options reset to 1 after an active sweep, so Sync still sweeps because
            // _touched is true; AnyActive stays false, so _touched ends false and the next Sync
            // idles.
            _touched = _sweepActive;
        }

        /// <summary>
        /// _touched and the published counts are kept, so a Sync after a reset still sweeps if the
        /// last sweep was active.
        /// </summary>
        protected override void OnReset()
        {
            // Put the game's own recipe templates back.
            try { ChemRecipes.Restore(); }
            catch (Exception e) { Core.Failed(Name + ": restore chemistry recipes", e); }
            _sweeping = false;
            _idleLogged = false;
            _sources.Clear();
            _seen.Clear();
        }

        /// <summary>
        /// Casts are tried in a fixed order and the first match wins. A bed without a colony is
        /// skipped and not counted, and the counters rise only after the Apply call returns.
        /// </summary>
        private void ApplyItem(BuildableItem item)
        {
            Pot pot = item.TryCast<Pot>();
            if (pot != null)
            {
                ApplyPot(pot);
                _runPots++;
                return;
            }
            MushroomBed bed = item.TryCast<MushroomBed>();
            if (bed != null)
            {
                ShroomColony c = bed.CurrentColony;
                if (c != null)
                {
                    ApplyColony(c);
                    _runColonies++;
                }
                return;
            }
            Cauldron cauldron = item.TryCast<Cauldron>();
            if (cauldron != null)
            {
                ApplyCauldron(cauldron);
                _runCauldrons++;
                return;
            }
            MixingStation mixer = item.TryCast<MixingStation>();
            if (mixer != null)
            {
                ApplyMixer(mixer);
                _runMixers++;
            }
        }

        /// <summary>
        /// The pot value is a speed factor, so it is multiplied: a base of 1.0 with a factor of 2
        /// gives 2.0. Vanilla.Want gets the current value, whether the factor differs from 1, and
        /// the scaled value.
        /// </summary>
        private static void ApplyPot(Pot p)
        {
            float speed = Speed(Options.PlantGrowthSpeed);
            float cur = p.GrowSpeedMultiplier;
            float next = Vanilla.Want(p, VSlot.Grow, cur, Math.Abs(speed - 1f) > 0.0001f,
                Vanilla.Of(p, VSlot.Grow, cur) * speed);
            // Written only when it moves by more than 0.0001, so repeated sweeps with the same
            // settings write nothing.
            if (Math.Abs(cur - next) > 0.0001f) p.GrowSpeedMultiplier = next;
        }

        /// <summary>
        /// The grow time is a duration, so it is divided: 120 at a factor of 1.5 gives 80. A factor
        /// within 0.0001 of 1 yields the Vanilla.Of value exactly.
        /// </summary>
        private static void ApplyColony(ShroomColony c)
        {
            float speed = Speed(Options.MushroomGrowthSpeed);
            int cur = c._growTime;
            int vanilla = Vanilla.Of(c, VSlot.Grow, cur);
            // Math.Round uses banker's rounding (2.5 gives 2), and the Max keeps very high factors
            // from reaching 0: 120 / 1000 = 0.12, which rounds to 0 and then becomes 1.
            int next = Math.Abs(speed - 1f) > 0.0001f ? Math.Max(1, (int)Math.Round(vanilla / speed)) : vanilla;
            if (cur != next) c._growTime = next;
        }

        private static void ApplyCauldron(Cauldron c)
        {
            float speed = Speed(Options.CauldronSpeed);
            int cur = c.CookTime;
            int vanilla = Vanilla.Of(c, VSlot.Cook, cur);
            // Same division as for colonies: a cook time of 90 at a factor of 0.5 gives 180, so a
            // factor below 1 slows the cauldron.
            int next = Math.Abs(speed - 1f) > 0.0001f ? Math.Max(1, (int)Math.Round(vanilla / speed)) : vanilla;
            if (cur != next) c.CookTime = next;
        }

        private static void ApplyMixer(MixingStation m)
        {
            float speed = Speed(Options.MixingStationSpeed);
            int curT = m.MixTimePerItem;
            int vanillaT = Vanilla.Of(m, VSlot.Time, curT);
            // The time per item is divided like the other durations: 10 at a factor of 4 gives
            // 2.5, which rounds to 2.
            int nextT = Math.Abs(speed - 1f) > 0.0001f ? Math.Max(1, (int)Math.Round(vanillaT / speed)) : vanillaT;
            if (curT != nextT) m.MixTimePerItem = nextT;

            int cur = m.MaxMixQuantity;
            // The batch size is not scaled. The option's own value is passed to Vanilla.Want, and
            // it counts as wanted only while the master switch is on and Vanilla.Active reports
            // the option.
            int next = Vanilla.Want(m, VSlot.Max, cur,
                Options.EnableStationSpeed.Value && Vanilla.Active(Options.MixingStationMaxBatch),
                Options.MixingStationMaxBatch.Value);
            if (cur != next) m.MaxMixQuantity = next;
        }

        /// <summary>
        /// "active" means the last finished sweep ran with a non-vanilla option, not that one is
        /// running now.
        /// </summary>
        protected override string Details() =>
            "pots=" + _pots + " colonies=" + _colonies + " cauldrons=" + _cauldrons + " mixers=" + _mixers
            + (_touched ? " active" : " idle");
    }
}
