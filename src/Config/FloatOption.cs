using System;
using System.Globalization;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>Fractional option.</summary>
    public sealed class FloatOption : Option
    {
        public float Default { get; }
        public float Min { get; }
        public float Max { get; }
        public float Step { get; }
        public bool VanillaSentinel { get; }

        private MelonPreferences_Entry<float> _entry;

        public FloatOption(string group, string id, string label, string help, float def,
            float min, float max, float step, bool hostOnly = true, bool balance = true,
            bool vanillaSentinel = false)
            : base(group, id, label, help, hostOnly, balance)
        {
            Default = def;
            Min = min;
            Max = max;
            Step = step;
            VanillaSentinel = vanillaSentinel;
        }

        public override OptionKind Kind => OptionKind.Float;

        /// <summary>The value the engine actually works from: the file value, unless this is a balance
        /// option and the file is set to vanilla, where it falls back to its default. Either way the
        /// file is left alone.</summary>
        public float Value => Balance && Options.VanillaForced ? Default : Stored;

        /// <summary>What the file says, even while vanilla balancing holds this option at its default.</summary>
        internal float Stored
        {
            get
            {
                if (_entry == null)
                    return Default;

                float v = _entry.Value;
                if (InRange(v))
                    return v;

                // NaN compares false against both bounds, so Math.Max and Math.Min would not give
                // a bound. It falls back to Default instead. Infinities clamp to Min or Max.
                float clamped = float.IsNaN(v) ? Default : Math.Max(Min, Math.Min(Max, v));
                Core.WarnOnce("options: clamp " + Key, Key + " = " + F(v) + " is outside " + F(Min) + "-" + F(Max)
                    + ", using " + F(clamped) + ".");
                return clamped;
            }
        }

        public override string DefaultText => F(Default);
        public override string ValueText => F(Stored);

        /// <summary>What the file holds as typed, even while it currently has no effect.</summary>
        public override string RawText => _entry != null ? F(_entry.Value) : DefaultText;

        public override bool IsOutside(string raw)
        {
            // NaN and infinity are left to TryStore to refuse, so they are not flagged as outside
            // here.
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                && Finite(v)
                && !Within(v);
        }

        public override string Describe(string raw)
        {
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return raw;
            if (VanillaSentinel && v == -1f)
                return "Vanilla";
            return F(v);
        }

        internal override void Bind(MelonPreferences_Category category) =>
            _entry = category.CreateEntry(Id, Default, Label, Help);

        protected override bool TryStore(string raw, out string error)
        {
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                error = Key + ": expected a number like 1.5, got '" + raw + "'.";
                return false;
            }
            // NumberStyles.Float accepts "NaN" and "Infinity" and parses overflowing text to
            // infinity. Neither could be compared or clamped usefully, so both are refused before
            // the range check.
            if (!Finite(v))
            {
                error = Key + ": " + raw + " is not a usable number.";
                return false;
            }
            if (!InRange(v))
            {
                error = Key + ": " + F(v) + " is outside " + F(Min) + "-" + F(Max)
                    + (VanillaSentinel ? " (or -1 for vanilla)" : "") + ".";
                return false;
            }

            if (_entry != null)
                _entry.Value = v;

            if (!Within(v))
                Core.Log?.Msg("[Options] " + Key + " = " + F(v) + " is outside " + F(Min) + "-" + F(Max)
                    + ", allowed by general.allowoutofrange.");

            error = null;
            return true;
        }

        /// <summary>
        /// Unlimited widens the range but never lets a NaN or infinity through, since InRange
        /// checks this first.
        /// </summary>
        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>Inside the offered range, or at the vanilla value when this has one.</summary>
        private bool Within(float v)
        {
            // The 0.0001 tolerance keeps values typed at a bound, such as 0.1 or 2.3, from being
            // refused when float rounding lands just past Min or Max.
            return (VanillaSentinel && v == -1f) || (v >= Min - 0.0001f && v <= Max + 0.0001f);
        }

        /// <summary>Whether a value may stand as written: <see cref="Within"/>, and wider while
        /// <c>Unlimited</c> is on. Both the console and the file go through here, so neither can write a
        /// value the other would refuse.</summary>
        private bool InRange(float v) => Finite(v) && (Within(v) || Options.Unlimited);
    }
}
