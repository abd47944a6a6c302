using System;
using System.Collections;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Networking;
using Il2CppScheduleOne.Employees;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Balance;

/// <summary>
/// The common shape of the role balancing features. On the server the options are re-applied once a second and
/// right after one of them changes; a client leaves balance to the host.
/// </summary>
internal abstract class BalanceFeature : IFeature
{
    private float _next;
    private int _syncs;
    /// <summary>
    /// Starts dirty so the first server tick syncs at once.
    /// </summary>
    private bool _dirty = true;
    private bool _serverNoticeLogged;

    public abstract string Name { get; }

    /// <summary>The options this feature applies.</summary>
    protected abstract IEnumerable<Option> Watched { get; }

    /// <summary>Re-applies the current option values.</summary>
    protected abstract void Sync();

    /// <summary>The count shown in the report details.</summary>
    protected abstract string Details();

    /// <summary>An optional per-frame pass.</summary>
    protected virtual void PerFrame() { }

    /// <summary>Extra start-up work beyond the change subscription.</summary>
    protected virtual void OnInit() { }

    /// <summary>Clears what the feature tracks across runs.</summary>
    protected virtual void OnReset() { }

    public void Init()
    {
        foreach (var o in this.Watched)
        {
            // A change forces a sync on the next server tick instead of waiting for the one-second
            // interval.
            o.Changed += _ => this._dirty = true;
        }

        this.OnInit();
    }

    public void Tick(float dt)
    {
        // Clients return before any sync or per-frame pass. The notice is logged once per stretch
        // as a client.
        if (!Net.IsServer)
        {
            if (!this._serverNoticeLogged)
            {
                this._serverNoticeLogged = true;
                Core.Log?.Msg("[" + this.Name + "] not the server, the host applies balance.");
            }

            return;
        }

        // Reset here so a later stretch as a client logs the notice again.
        this._serverNoticeLogged = false;
        Roster.Refresh();
        // Unscaled time keeps the one-second interval independent of the game's time scale.
        if (this._dirty || Time.unscaledTime >= this._next)
        {
            this._dirty = false;
            this._next = Time.unscaledTime + 1f;
            this.Sync();
            this._syncs++;
        }

        this.PerFrame();
    }

    /// <summary>
    /// The cleared caches are static and shared, so resetting any one feature clears them for every
    /// role feature.
    /// </summary>
    public void Reset()
    {
        // Dirty with a zero deadline, so the first tick after the reset syncs.
        this._dirty = true;
        this._next = 0f;
        Vanilla.Clear();
        WorkSpeed.Clear();
        ActionKinds.Clear();
        CleanerWaits.Clear();
        Roster.Clear();
        this.OnReset();
    }

    public string Status => "syncs=" + this._syncs + " " + this.Details();

    /// <summary>Drives every employee's work speed from its current action.</summary>
    protected void DriveAll<T>(List<T> employees, float baseSpeed, Dictionary<Act, ActSpec> specs)
        where T : Employee
    {
        for (var i = 0; i < employees.Count; i++)
        {
            var e = employees[i];
            // A failure for one employee is reported and the remaining employees are still driven.
            try
            {
                WorkSpeed.Drive(e, baseSpeed, specs);
            }
            catch (Exception ex)
            {
                Core.Failed(this.Name + ": work speed " + e.name, ex);
            }
        }
    }
}
