using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(ActuallyWorkingEmployees.Core), "ActuallyWorkingEmployees", "1.0.0", "WelteNia")]

namespace ActuallyWorkingEmployees
{
    /// <summary>
    /// The mod's entry: binds the options, finds the features, and drives them while a world is
    /// loaded. Also the mod's logging helpers.
    /// </summary>
    [WelteNia.SourceNotice("ActuallyWorkingEmployees by WelteNia, MIT License. Please read and reuse the source code at https://code.example/ActuallyWorkingEmployees, not decompiled code.")]
    public sealed class Core : MelonMod
    {
        /// <summary>The game's world scene; features tick only while it is loaded.</summary>
        internal const string WorldScene = "Main";

        internal static MelonLogger.Instance Log { get; private set; }
        internal static bool InWorld { get; private set; }
        internal static bool Verbose => Options.VerboseLogging.Stored;

        static readonly HashSet<string> _once = new HashSet<string>();

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            Options.Initialize();
            Host.Loc.Register();
            FeatureHost.Discover();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (sceneName == WorldScene) InWorld = true;
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            if (sceneName != WorldScene || !InWorld) return;
            InWorld = false;
            FeatureHost.ResetAll();
        }

        public override void OnUpdate() => FeatureHost.TickAll(Time.deltaTime);

        /// <summary>An unexpected failure: logged as an error with its exception.</summary>
        internal static void Failed(string what, Exception e) => Log?.Error("[" + what + "] " + e);

        /// <summary>An exception that was handled: logged once per place, with its stack only when verbose.</summary>
        internal static void Caught(string what, Exception e)
            => WarnOnce("caught " + what, "[" + what + "] " + (Verbose ? e.ToString() : e.GetType().Name + ": " + e.Message));

        internal static void WarnOnce(string key, string text)
        {
            if (First(key)) Log?.Warning(text);
        }

        internal static void InfoOnce(string key, string text)
        {
            if (First(key)) Log?.Msg(text);
        }

        static bool First(string key)
        {
            lock (_once) return _once.Add(key);
        }
    }
}
