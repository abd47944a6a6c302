/*
 * Registers the phone app page and its API handlers, and tells the page to refresh when options or
 * the network role change. Init registers the app, binds each entry of Calls.Handlers to its call
 * name and hooks every option's Changed event to a shared dirty flag. Tick checks the role text
 * every half second and, once the page is marked stale, emits "options.changed" with the role
 * text.
 */
using System;
using Newtonsoft.Json.Linq;
using WelteNia.Localization;
using ActuallyWorkingEmployees.Networking;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features;

namespace ActuallyWorkingEmployees.Host
{
    /// <summary>
    /// The Sideload app. Registers the page, serves the API calls and
    /// pushes option changes to the page.
    /// </summary>
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal sealed class PhoneApp : IFeature
    {
        internal const string AppId = "awe";
        internal const string Bundle = "ActuallyWorkingEmployees.Assets.app";

        private static Sideload.Api.AppHandle? _app;
        /// <summary>
        /// Set by the option handlers and Reset, then read and cleared in Tick; volatile so each
        /// read sees the latest write.
        /// </summary>
        private static volatile bool _dirty;
        private static string _roleSig = "";
        private static float _sinceRoleCheck;
        private static bool _hooked;

        public string Name => "PhoneApp";
        public string Status => _app == null ? "not registered"
            : "registered, sideload " + (Sideload.Api.Apps.Available ? "present" : "absent")
              + ", page " + (_app.IsOpen ? "open" : "closed");

        public void Init()
        {
            try
            {
                _app = Sideload.Api.Apps.Register(AppId, Bundle,
                    Loc.Text("Employees"), Loc.Text("Employees"));
                _app.Orientation("landscape", "portrait");
                foreach (var pair in Calls.Handlers)
                {
                    // The foreach variable is new on each iteration, so every handler keeps its
                    // own key and delegate.
                    _app.OnCall(pair.Key, arg => Calls.Run(pair.Key, arg, pair.Value));
                }
                HookOptions();
                Core.Log?.Msg(Sideload.Api.Apps.Available
                    ? "[App] registered with Sideload as 'awe'."
                    : "[App] Sideload is not loaded yet, the registration is queued.");
            }
            catch (Exception ex) { Core.Failed("app: register the phone app", ex); }
        }

        public void Tick(float dt)
        {
            if (_app == null) return;
            // Role changes have no event: check a couple of times a second.
            _sinceRoleCheck += dt;
            // _roleSig starts empty, so the first check marks the page stale unless RoleText
            // returns an empty string.
            if (_sinceRoleCheck >= 0.5f)
            {
                _sinceRoleCheck = 0f;
                string sig = Net.RoleText();
                if (sig != _roleSig) { _roleSig = sig; _dirty = true; }
            }
            if (!_dirty) return;
            // Cleared before emitting: if Emit throws, nothing is sent again until the next
            // change.
            _dirty = false;
            try { _app.Emit("options.changed", _roleSig); }
            catch (Exception ex) { Core.Caught("app: emit options.changed", ex); }
        }

        public void Reset() { _dirty = true; }

        /// <summary>
        /// Mark the page stale on every option change. One handler per
        /// option, hooked once.
        /// </summary>
        private static void HookOptions()
        {
            // A second Init does not add a second handler to each option.
            if (_hooked) { Core.Log?.Warning("[App] option hooks already installed, skipped."); return; }
            _hooked = true;
            foreach (Option o in Options.All) o.Changed += _ => _dirty = true;
        }
    }
}
