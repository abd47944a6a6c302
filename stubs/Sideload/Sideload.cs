// Stand-in for the Sideload phone launcher's API (Sideload.Api): apps registered on the phone, the
// calls their page makes into the mod, and the events the mod pushes to the page. An app opens as on
// the phone: its page bundle is read from the registering assembly's resources. The page calls the mod
// with sideload.call(name, argJson) (a promise of the answer's json text) and hears pushed events with
// sideload.on(name, handler).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Sideload.Api
{
    public static class Apps
    {
        /// <summary>True while the launcher is loaded.</summary>
        public static bool Available { get; set; } = true;

        /// <summary>Registered apps by id.</summary>
        public static Dictionary<string, AppHandle> Registered { get; } = new Dictionary<string, AppHandle>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AppHandle Register(string id, string bundle, string title, string label, string icon = null)
        {
            var app = new AppHandle { Id = id, Bundle = bundle, Title = title, Label = label, Icon = icon, Assembly = Assembly.GetCallingAssembly() };
            Registered[id] = app;
            return app;
        }
    }

    public sealed class AppHandle
    {
        public string Id { get; set; }
        public string Bundle { get; set; }
        public string Title { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string[] Orientations { get; private set; }
        public bool IsOpen { get; set; }

        /// <summary>The assembly that registered the app; its resources hold the bundle.</summary>
        public Assembly Assembly { get; set; }

        /// <summary>The page the open app shows, read from the bundle.</summary>
        public string Page { get; private set; }

        /// <summary>The page's calls by name.</summary>
        public Dictionary<string, Func<string, string>> Handlers { get; } = new Dictionary<string, Func<string, string>>();

        /// <summary>Events pushed to the page, in order: (name, payload).</summary>
        public List<KeyValuePair<string, string>> Emitted { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>Opens the app as the phone does; refuses (false) when the bundle is not in the registering assembly.</summary>
        public bool Open()
        {
            using Stream stream = Assembly?.GetManifestResourceStream(Bundle);
            if (stream == null) return false;
            using var reader = new StreamReader(stream);
            Page = reader.ReadToEnd();
            return IsOpen = true;
        }

        public void Orientation(params string[] orientations) => Orientations = orientations;

        public void OnCall(string name, Func<string, string> handler) => Handlers[name] = handler;

        public void Emit(string name, string payload) => Emitted.Add(new KeyValuePair<string, string>(name, payload));

        /// <summary>What the page does for a call: runs the handler registered under name.</summary>
        public string Call(string name, string arg = null) => Handlers[name](arg);
    }
}
