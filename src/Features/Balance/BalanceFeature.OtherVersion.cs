/*
 * Base for the balance features: watched options mark the feature dirty, and Tick resyncs on the
 * server only. On each server tick it refreshes the Roster and calls Sync when dirty or once a
 * second of unscaled time has passed. PerFrame then runs on every server tick. Reset clears the
 * shared caches (Vanilla, WorkSpeed, ActionKinds, CleanerWaits, Roster) and forces a sync on the
 * next tick. DriveAll runs WorkSpeed.Drive per employee, and Eff.F formats the numbers shown in
 * status text.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Networking;
using Il2CppScheduleOne.Employees;
using MelonLoader;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance
{
    internal static class Eff
    {
        internal static void Add(Option option, Func<string> live)
        {
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, and always a dot whatever the locale:
        /// 1.5f gives "1.5", 2f gives "2", 0.12345f gives "0.123".
        /// </summary>
        internal static string F(float v)
        {
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal abstract class BalanceFeature : IFeature
    {
        // Balance is applied on the server only; this machine logs that once.
        private bool _serverNoticeLogged;

        /// <summary>
        /// Starts true so the first server tick syncs at once.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Unscaled time at which the next timed sync is due.
        /// </summary>
        private float _next;
        private int _syncs;

        public abstract string Name { get; }
        protected abstract IEnumerable<Option> Watched { get; }

        protected abstract void Sync();
        // Runs every tick after the sync check.
        protected virtual void PerFrame() { }
        protected virtual void OnInit() { }
        protected virtual void OnReset() { }
        protected abstract string Details();

        public void Init()
        {
            foreach (Option o in Watched)
                o.Changed += _ => _dirty = true;
            OnInit();
        }

        public void Tick(float dt)
        {
            if (!Net.IsServer)
            {
                if (!_serverNoticeLogged)
                {
                    _serverNoticeLogged = true;
                    Core.Log?.Msg("[" + Name + "] not the server, the host applies balance.");
                }
                return;
            }
            // Cleared so the notice is logged again if this machine later stops being the server.
            _serverNoticeLogged = false;

            // The roster is rebuilt before anything reads it.
            Roster.Refresh();

            // Example: synced at 10.0, option changed at 10.3, so Sync runs at 10.3 and the next
            // timed sync is due at 11.3. Unscaled time keeps game pause or time scale from
            // stretching the interval.
            if (_dirty || Time.unscaledTime >= _next)
            {
                _dirty = false;
                _next = Time.unscaledTime + 1f;
                Sync();
                _syncs++;
            }

            PerFrame();
        }

        public void Reset()
        {
            _dirty = true;
            // Together with _dirty, this makes the first tick after a reset sync at once.
            _next = 0f;
            Vanilla.Clear();
            WorkSpeed.Clear();
            ActionKinds.Clear();
            CleanerWaits.Clear();
            Roster.Clear();
            OnReset();
        }

        public string Status { get { return "syncs=" + _syncs + " " + Details(); } }

        /// <summary>
        /// A failure on one employee is reported through Core.Failed, and the loop carries on with
        /// the rest.
        /// </summary>
        protected void DriveAll<T>(List<T> employees, float baseSpeed, Dictionary<Act, ActSpec> specs) where T : Employee
        {
            for (int i = 0; i < employees.Count; i++)
            {
                T e = employees[i];
                try { WorkSpeed.Drive(e, baseSpeed, specs); }
                catch (Exception ex) { Core.Failed(Name + ": work speed " + e.name, ex); }
            }
        }
    }
}
