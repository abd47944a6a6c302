using System;
using System.Globalization;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>
    /// Whole-number option. <see cref="VanillaSentinel"/> marks those where -1 is allowed and means the
    /// same as the vanilla value.
    /// </summary>
    public sealed class IntOption : Option
    {
        public int Default { get; }
        public int Min { get; }
        public int Max { get; }
        public int Step { get; }
        public bool VanillaSentinel { get; }

        private MelonPreferences_Entry<int> _entry;

        public IntOption(string group, string id, string label, string help, int def, int min, int max,
            int step = 1, bool hostOnly = true, bool balance = true, bool vanillaSentinel = false)
            : base(group, id, label, help, hostOnly, balance)
        {
            Default = def;
            Min = min;
            Max = max;
            Step = step;
            VanillaSentinel = vanillaSentinel;
        }

        public override OptionKind Kind => OptionKind.Int;

        /// <summary>The value the engine actually works from: the file value, unless this is a balance
        /// option and the file is set to vanilla, where it falls back to its default. Either way the
        /// file is left alone.</summary>
        public int Value => Balance && Options.VanillaForced ? Default : Stored;

        /// <summary>What the file says, even while vanilla balancing holds this option at its default.</summary>
        internal int Stored
        {
            get
            {
                if (_entry == null)
                    return Default;

                int v = _entry.Value;
                if (InRange(v))
                    return v;

                // A file value outside the range, written while Unlimited was on or edited by
                // hand, is read as the nearest bound. For example, with a range of 1-10, 25 reads
                // as 10 and -3 reads as 1. The file itself is not rewritten.
                int clamped = Math.Max(Min, Math.Min(Max, v));
                // The key is fixed per option, so the warning appears once however often Stored is
                // read.
                Core.WarnOnce("options: clamp " + Key, Key + " = " + I(v) + " is outside " + I(Min) + "-" + I(Max)
                    + ", using " + I(clamped) + ".");
                return clamped;
            }
        }

        public override string DefaultText => I(Default);
        public override string ValueText => I(Stored);

        /// <summary>What the file holds as typed, even while it currently has no effect.</summary>
        public override string RawText => _entry != null ? I(_entry.Value) : DefaultText;

        public override bool IsOutside(string raw)
        {
            // Text that does not parse counts as not outside; TryStore reports it as a parse error
            // instead.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
                && !Within(v);
        }

        public override string Describe(string raw)
        {
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                return raw;
            // -1 is named only when this option has a vanilla value; elsewhere it shows as a plain
            // number.
            if (VanillaSentinel && v == -1)
                return "Vanilla";
            return I(v);
        }

        internal override void Bind(MelonPreferences_Category category) =>
            _entry = category.CreateEntry(Id, Default, Label, Help);

        protected override bool TryStore(string raw, out string error)
        {
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            {
                error = Key + ": expected a whole number, got '" + raw + "'.";
                return false;
            }
            // InRange rather than Within, so Unlimited lets values past Min-Max through while the
            // range check still applies by default.
            if (!InRange(v))
            {
                error = Key + ": " + I(v) + " is outside " + I(Min) + "-" + I(Max)
                    + (VanillaSentinel ? " (or -1 for vanilla)" : "") + ".";
                return false;
            }

            if (_entry != null)
                _entry.Value = v;

            // Reached only through Unlimited; the message records that the value went past the
            // offered range on purpose.
            if (!Within(v))
                Core.Log?.Msg("[Options] " + Key + " = " + I(v) + " is outside " + I(Min) + "-" + I(Max)
                    + ", allowed by general.allowoutofrange.");

            error = null;
            return true;
        }

        /// <summary>Inside the offered range, or at the vanilla value when this has one.</summary>
        private bool Within(int v)
        {
            // -1 counts even when it lies outside Min-Max, for example with a range of 0-100.
            return (VanillaSentinel && v == -1) || (v >= Min && v <= Max);
        }

        /// <summary>Whether a value may stand as written: <see cref="Within"/>, and wider while
        /// <c>Unlimited</c> is on. Both the console and the file go through here, so neither can write a
        /// value the other would refuse.</summary>
        private bool InRange(int v) => Within(v) || Options.Unlimited;
    }
}
