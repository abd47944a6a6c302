/*
 * Serves as the base of every setting. It holds the key, labels and flags, plus a host value kept
 * apart from the local one. Subclasses provide parsing and storage through TryStore and Bind, and
 * the text forms. Local edits go through TrySet, which checks Editable, maps the words "default"
 * and "vanilla" to the default, stores, saves the file and then notifies. Host values are
 * kept as raw text and never stored. Every change, whether local, reset or from the host, reaches
 * subscribers through RaiseChanged.
 */
using MelonLoader;
using System;
using System.Globalization;
using WelteNia;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>
    /// One setting, declared by a feature. Each value type is handled by a
    /// subclass.
    /// </summary>
    [SourceNotice("ActuallyWorkingEmployees. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    public abstract class Option
    {
        public string Key { get; }
        public string Group { get; }
        public string Id { get; }
        public string Label { get; }
        public string Help { get; }
        /// <summary>True if only the host may change the value.</summary>
        public bool HostOnly { get; }
        /// <summary>True if the host may turn this option on for all players.</summary>
        public bool Balance { get; }

        /// <summary>Raised after a change by the local player or by the host.</summary>
        public event Action<Option> Changed;

        protected Option(string group, string id, string label, string help, bool hostOnly, bool balance)
        {
            Group = group;
            Id = id;
            // Example: group "Balance" and id "PlantGrowthSpeed" give "balance.plantgrowthspeed";
            // group and id must not be null.
            Key = group.ToLowerInvariant() + "." + id.ToLowerInvariant();
            Label = label;
            Help = help ?? "";
            HostOnly = hostOnly;
            Balance = balance;
            // Registration runs in the base constructor, before the subclass constructor body, so
            // subclass fields such as a default are not yet set when the option is added.
            Options.Pending.Add(this);
        }

        public abstract OptionKind Kind { get; }
        public abstract string DefaultText { get; }

        /// <summary>
        /// The stored value as text.
        /// </summary>
        public abstract string ValueText { get; }

        /// <summary>
        /// The value stored in the configuration file, as text.
        /// </summary>
        public virtual string RawText => ValueText;

        /// <summary>
        /// Overridden by options that can classify a raw value; false here.
        /// </summary>
        public virtual bool IsOutside(string raw) => false;
        /// <summary>
        /// Lets other classes notify subscribers without storing a value.
        /// </summary>
        internal void NotifyChanged() => RaiseChanged();

        private string _hostRaw;
        /// <summary>
        /// The host's value while this client holds one from the host; null
        /// otherwise.
        /// </summary>
        public string HostValueText
        {
            get
            {
                // The host value shows only on a client-only peer; a host or a single player sees
                // the stored value even while _hostRaw is set.
                if (!Networking.Net.IsClientOnly) return null;
                return _hostRaw;
            }
        }
        public string DisplayText => Describe(HostValueText ?? ValueText);
        /// <summary>
        /// Display text of a raw value of this option.
        /// </summary>
        public abstract string Describe(string raw);

        /// <summary>True while the value stands at its default.</summary>
        public bool IsDefault => ValueText == DefaultText;

        /// <summary>True if this client may change the value.</summary>
        public bool Editable => !HostOnly || !Networking.Net.IsClientOnly;

        /// <summary>Parses and stores a value, if this client may change it.</summary>
        public bool TrySet(string raw, out string error)
        {
            // A refused edit leaves the value and the file untouched and raises nothing.
            if (!Editable) { error = "The host controls this setting."; return false; }
            // Null becomes empty text, and surrounding spaces are trimmed before the keywords are
            // compared without regard to case.
            string s = (raw ?? "").Trim();
            // "default" and "vanilla" both name the option's own default.
            if (s.Equals("default", StringComparison.OrdinalIgnoreCase)
                || s.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
                s = DefaultText;
            // On a parse failure the subclass's error is returned, and the file is not saved and
            // no event fires.
            if (!TryStore(s, out error)) return false;
            if (Core.Verbose) Core.Log?.Msg("[Options] " + Key + " = " + ValueText);
            OptionsFile.Save();
            RaiseChanged();
            return true;
        }

        /// <summary>Returns the option to its own default, for the description window.</summary>
        public void ResetToDefault()
        {
            // If the default itself fails to store, the failure is logged and nothing is saved or
            // raised.
            if (!TryStore(DefaultText, out string error))
            {
                Core.Log?.Error("[Options] reset " + Key + " failed: " + error);
                return;
            }
            OptionsFile.Save();
            RaiseChanged();
        }

        /// <summary>Holds this option at the host's value.</summary>
        public void SetHostValue(string raw)
        {
            // Setting the same text again raises nothing, and passing null has the same effect as
            // ClearHostValue.
            if (_hostRaw == raw) return;
            _hostRaw = raw;
            RaiseChanged();
        }

        /// <summary>Hands the option back to what the local configuration file says.</summary>
        public void ClearHostValue()
        {
            if (_hostRaw == null) return;
            _hostRaw = null;
            RaiseChanged();
        }

        protected abstract bool TryStore(string raw, out string error);
        internal abstract void Bind(MelonPreferences_Category category);

        private void RaiseChanged()
        {
            // Copied to a local before the null check so that one delegate value is both checked
            // and invoked. An exception in one subscriber is logged and stops the later
            // subscribers in that invocation.
            Action<Option> a = Changed;
            if (a == null) return;
            try { a(this); }
            catch (Exception e) { Core.Failed("options: Changed handler for " + Key, e); }
        }

        /// <summary>
        /// Invariant text with up to three decimals: 1.5 gives "1.5", 0.12345 gives "0.123", and 2
        /// gives "2".
        /// </summary>
        protected static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        protected static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
    }
}
