using System;
using System.Globalization;
using MelonLoader;

namespace ActuallyWorkingEmployees.Config
{
    /// <summary>
    /// One setting. Every instance registers itself in Options.Pending when it is created.
    /// </summary>
    public abstract class Option
    {
        /// <param name="group">Category in MelonPreferences.cfg.</param>
        /// <param name="id">Key inside the category; keep it stable across versions.</param>
        protected Option(string group, string id, string label, string help, bool hostOnly, bool balance)
        {
            Group = group;
            Id = id;
            // Key is lower-cased, so options differing only by case share one key.
            Key = group.ToLowerInvariant() + "." + id.ToLowerInvariant();
            Label = label;
            Help = help ?? "";
            HostOnly = hostOnly;
            Balance = balance;
            // Registration happens in the base constructor, before a subclass constructor body
            // runs.
            Options.Pending.Add(this);
        }

        /// <summary>MelonPreferences category.</summary>
        public string Group { get; private set; }

        /// <summary>Entry name inside <see cref="Group"/>.</summary>
        public string Id { get; private set; }

        /// <summary>Lower-case "group.id".</summary>
        public string Key { get; private set; }
        public string Label { get; private set; }
        public string Help { get; private set; }

        /// <summary>True for game-balance options.</summary>
        public bool Balance { get; private set; }

        /// <summary>True when the own value equals the vanilla default.</summary>
        public bool IsDefault { get { return ValueText == DefaultText; } }

        /// <summary>Value text to display, kind-specific; the host's value while one is set on a client.</summary>
        public string DisplayText { get { return Describe(HostValueText ?? ValueText); } }

        /// <summary>The value handed over by the host while connected as a client; otherwise null.</summary>
        public string HostValueText
        {
            // Off a client the host value is ignored even if one was stored.
            get { return ActuallyWorkingEmployees.Networking.Net.IsClientOnly ? _hostRaw : null; }
        }

        /// <summary>
        /// The value text for an arbitrary raw text, kind-specific.
        /// </summary>
        public abstract string Describe(string raw);

        /// <summary>The value as text (its raw form).</summary>
        public abstract string ValueText { get; }

        /// <summary>The vanilla value as raw text.</summary>
        public abstract string DefaultText { get; }

        /// <summary>
        /// The value text to show in the UI or terminal.
        /// Override in subclasses; defaults to <see cref="ValueText"/>.
        /// </summary>
        public virtual string RawText { get { return ValueText; } }

        /// <summary>
        /// True when the text is a value this kind can read but its own range would discard.
        /// </summary>
        public virtual bool IsOutside(string raw) { return false; }

        /// <summary>MP host only: true when the client may not change this value and the host's setting applies.</summary>
        public bool HostOnly { get; private set; }

        public abstract OptionKind Kind { get; }

        /// <summary>
        /// Sets the value from text like "on", "off". Validates. On success: saves the options file and fires <see cref="Changed"/>.
        /// </summary>
        public bool TrySet(string raw, out string error)
        {
            // On a client a host-only option is rejected before any parsing.
            if (!Editable)
            {
                error = "The host controls this setting.";
                return false;
            }
            string r = (raw ?? "").Trim();
            // Reset aliases: "default" and "vanilla" both mean the default value.
            if (r.Equals("default", StringComparison.OrdinalIgnoreCase) || r.Equals("vanilla", StringComparison.OrdinalIgnoreCase))
                r = DefaultText;
            // A rejected value stores nothing, saves nothing and fires no event.
            if (!TryStore(r, out error)) return false;
            if (Core.Verbose)
                Core.Log?.Msg("[Options] " + Key + " = " + ValueText);
            OptionsFile.Save();
            RaiseChanged();
            return true;
        }

        /// <summary>Restores the vanilla value, saves the options file and fires <see cref="Changed"/>.</summary>
        public void ResetToDefault()
        {
            string err;
            // A default that TryStore rejects is logged and leaves the value as it was.
            if (!TryStore(DefaultText, out err))
            {
                Core.Log?.Error("[Options] reset " + Key + " failed: " + err);
                return;
            }
            OptionsFile.Save();
            RaiseChanged();
        }

        /// <summary>
        /// Value handed over by the host. While present on a client,
        /// <see cref="DisplayText"/> shows it instead of the own value, but <see cref="ValueText"/> stays untouched.
        /// </summary>
        public void SetHostValue(string raw)
        {
            // Equal text, null included, fires nothing, so repeated host updates do not run
            // handlers again.
            if (_hostRaw == raw) return;
            _hostRaw = raw;
            RaiseChanged();
        }

        /// <summary>Removes a host value. Equal to <c>SetHostValue(null)</c>.</summary>
        public void ClearHostValue()
        {
            if (_hostRaw == null) return;
            _hostRaw = null;
            RaiseChanged();
        }

        /// <summary>False on a client for host-only options.</summary>
        public bool Editable { get { return !HostOnly || !ActuallyWorkingEmployees.Networking.Net.IsClientOnly; } }

        private string _hostRaw;

        /// <summary>
        /// Fires <see cref="Changed"/> without storing a new value.
        /// </summary>
        internal void NotifyChanged()
        {
            RaiseChanged();
        }

        /// <summary>Fired after a successful <see cref="TrySet"/>, a reset to default or a change of the host value.</summary>
        public event Action<Option> Changed;

        private void RaiseChanged()
        {
            Action<Option> cb = Changed;
            // A throwing handler is logged and does not reach the caller of TrySet or
            // SetHostValue.
            if (cb != null) try { cb(this); } catch (Exception ex) { Core.Failed("options: Changed handler for " + Key, ex); }
        }

        protected static string F(float v)
        {
            // Invariant culture keeps the decimal point a dot; e.g. 1.25 gives "1.25" and 2 gives
            // "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        protected static string I(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        internal abstract void Bind(MelonPreferences_Category category);

        /// <summary>Accept or reject a candidate raw value, storing it on success.</summary>
        protected abstract bool TryStore(string raw, out string error);
    }
}
