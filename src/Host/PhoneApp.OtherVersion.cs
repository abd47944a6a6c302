using System;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features;
using ActuallyWorkingEmployees.Networking;
using Newtonsoft.Json.Linq;
using Sideload.Api;

namespace ActuallyWorkingEmployees.Host;

/// Registers the bundled page with the Sideload phone launcher and keeps it in sync.
/// One app for host and joiners: the page itself decides what it may change, Calls decides
/// what it will do.
internal sealed class PhoneApp : IFeature
{
    public string Name => "PhoneApp";

    internal const string AppId = "awe";
    internal const string Bundle = "ActuallyWorkingEmployees.Assets.app";

    private static AppHandle _app;
    private static volatile bool _dirty;
    private static float _sinceRoleCheck;
    private static string _roleSig = "";
    private static bool _hooked;

    public string Status => _app == null
        ? "not registered"
        : "registered, sideload " + (Apps.Available ? "present" : "absent") +
          ", page " + (_app.IsOpen ? "open" : "closed");

    public void Init()
    {
        try
        {
            _app = Apps.Register(AppId, Bundle, "Employees", "Employees", null);
            _app.Orientation("landscape", "portrait");
            foreach (var kv in Calls.Handlers)
            {
                // Copied into a local so each lambda keeps its own key and handler.
                var h = kv;
                _app.OnCall(h.Key, (arg) => Calls.Run(h.Key, arg, h.Value));
            }
            HookOptions();
            Core.Log?.Msg(Apps.Available
                ? "[App] registered with Sideload as 'awe'."
                : "[App] Sideload is not loaded yet, the registration is queued.");
        }
        catch (Exception e)
        {
            Core.Failed("app: register the phone app", e);
        }
    }

    public void Tick(float dt)
    {
        if (_app == null) return;
        _sinceRoleCheck += dt;
        // Role is polled every half second, since joining can flip the role and lock without any
        // option firing Changed.
        if (_sinceRoleCheck >= 0.5f)
        {
            _sinceRoleCheck = 0f;
            // Joining is async: role and lock flip with no option having changed.
            var r = Net.RoleText();
            if (r != _roleSig)
            {
                _roleSig = r;
                _dirty = true;
            }
        }
        // The flag is cleared before emitting, so a failed emit is not retried until the next
        // change.
        if (!_dirty) return;
        _dirty = false;
        try
        {
            _app.Emit("options.changed", _roleSig);
        }
        catch (Exception e)
        {
            Core.Caught("app: emit options.changed", e);
        }
    }

    public void Reset()
    {
        // An open page must not keep the host's last world's numbers.
        _dirty = true;
    }

    private static void HookOptions()
    {
        // Guards against subscribing twice, which would raise every change event more than once.
        if (_hooked)
        {
            Core.Log?.Warning("[App] option hooks already installed, skipped.");
            return;
        }
        _hooked = true;
        // Covers panel edits, presets, defaults, join sync and host resets.
        foreach (var o in Options.All)
            o.Changed += _ => _dirty = true;
    }
}
