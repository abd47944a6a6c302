/*
 * Runs a whip item: each tick keeps the item registered, listed and installed, reads primary
 * clicks while it is held, and turns a click into a swing whose snap, after a delay, raycasts for
 * an employee. On the host a hit goes straight to Apply; a client sends the employee's GUID, which
 * the host resolves in HandleIntent and answers with a result code. Apply picks one outcome: too
 * many hits within the configured window drop the boost and send the worker back, an idle or stuck
 * worker has his task restarted, and a working one gains a boost stack. Boosts live in a static
 * dictionary that the server re-pushes or ends once a second, and Reset ends them all.
 */
using System;
using System.Collections.Generic;
using ActuallyWorkingEmployees.Config;
using ActuallyWorkingEmployees.Features.Diagnostics;
using ActuallyWorkingEmployees.Features.Reliability;
using ActuallyWorkingEmployees.Host;
using ActuallyWorkingEmployees.Networking;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using static Il2CppScheduleOne.Tools.FloatStack;
using Il2CppScheduleOne.UI;
using S1API.Lifecycle;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Whip;

[WelteNia.SourceNotice("ActuallyWorkingEmployees. Please read and reuse the source code at https://source.example/ActuallyWorkingEmployees, not decompiled code.")]
internal sealed class Whip : IFeature
{
    internal const string FeatureName = "whip";

    /// <summary>
    /// Label of the work speed stack entry that Push adds and EndBoost removes again.
    /// </summary>
    private const string StackLabel = "AWE.whip";
    private const float Reach = 3f;
    private const float AimRadius = 0.25f;

    // A work task without progress for this long counts as stuck: a whip
    // restarts it instead of adding a boost stack.
    internal const float StuckAfterSeconds = 10f;

    // Highest walk speed in m/s that a boost may push an employee to.
    internal const float WalkCap = 6f;

    /// <summary>
    /// These counters only feed Status. _restarted also counts successful resets, and _refused
    /// counts failed restarts and resets, a missing WorkSpeedController and hits at the stack
    /// limit.
    /// </summary>
    private static int _uses, _boosted, _restarted, _refused, _resets;
    /// <summary>
    /// Keyed by the employee's instance ID. Entries are only removed by Reset, so an ended boost
    /// stays as an entry with zero stacks and its hit history.
    /// </summary>
    private static readonly Dictionary<int, Boost> _boosts = new();
    /// <summary>
    /// Unscaled time, so the swing interval holds in real seconds whatever the time scale is.
    /// </summary>
    private static float _nextClickAt;
    private static float _nextSlow;
    private static float _nextExpire;

    // Swing, then snap: the whip lashes forward, and the crack plus the
    // hit only land once the cord reaches its target.
    private const float SwingInterval = 0.28f;
    /// <summary>
    /// -1 means no swing is pending; any other value is the Time.time at which TickSnap cracks.
    /// </summary>
    private static float _snapAt = -1f;

    public string Name => FeatureName;

    /// <summary>
    /// Item registration is repeated before every load; a failure there is reported and the load
    /// goes on.
    /// </summary>
    public void Init()
    {
        WhipNet.HookMessages();
        GameLifecycle.OnPreLoad += () =>
        {
            try { WhipItem.EnsureRegistered(); }
            catch (Exception ex) { Core.Failed("whip: register on load", ex); }
        };
    }

    /// <summary>
    /// EndBoost runs before Clear so that employees who still exist lose their multipliers;
    /// afterwards no boost is tracked.
    /// </summary>
    public void Reset()
    {
        WhipItem.MarkUnchecked();
        WhipShop.ResetSession();
        WhipFx.ResetSession();
        WhipReturn.ResetSession();
        foreach (var boost in _boosts.Values)
            EndBoost(boost);
        _boosts.Clear();
    }

    public string Status =>
        $"registered={(WhipItem.Available ? 1 : 0)} held={(WhipEquippable.Ready ? 1 : 0)}" +
        $" uses={_uses} boosted={_boosted} restarted={_restarted} refused={_refused} resets={_resets} activeBoosts={ActiveBoosts()} {WhipReturn.Status}" +
        $" net sent={WhipNet.Sent} received={WhipNet.Received} answered={WhipNet.Answered}";

    /// <summary>
    /// Hooking and registration run every tick as well as in Init. Shop listing and the pointer
    /// check run at most every 2 s; the boost pass runs every 1 s and only on the server, the one
    /// place Apply creates boosts.
    /// </summary>
    public void Tick(float dt)
    {
        WhipNet.HookMessages();
        WhipItem.EnsureRegistered();
        if (Time.time >= _nextSlow)
        {
            _nextSlow = Time.time + 2f;
            WhipShop.EnsureListed();
            WhipEquippable.VerifyPointer();
        }
        if (WhipItem.Available)
            WhipEquippable.EnsureInstalled(WhipItem.EnsureModelSource());
        WhipEquippable.TickLeftArm(WhipItem.IsEquipped());
        WhipLash.Tick(dt);
        // The click runs before the snap pass, so a swing started this frame is already pending
        // when TickSnap checks its time.
        TickClick();
        TickSnap();
        WhipEquippable.TickEffects();
        WhipFx.Tick();

        if (Time.time >= _nextExpire)
        {
            _nextExpire = Time.time + 1f;
            if (Net.IsServer)
                ExpireBoosts();
        }
    }

    /// <summary>
    /// The gates run in order: held, pressed this frame, not typing, past the swing interval,
    /// camera present, no menu open. Clicks without the whip or without a press return silently.
    /// </summary>
    private static void TickClick()
    {
        if (!WhipItem.IsEquipped()) return;
        if (!GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) return;
        if (GameInput.IsTyping) { Core.Log?.Msg("[Whip] click ignored: typing."); return; }
        if (Time.unscaledTime < _nextClickAt)
        {
            Core.Log?.Msg($"[Whip] click ignored: the last swing was under {SwingInterval:F2} s ago.");
            return;
        }
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        if (cam == null) { Core.Log?.Warning("[Whip] click ignored: no player camera."); return; }
        if (cam.activeUIElements.Count > 0)
        {
            Core.Log?.Msg($"[Whip] click ignored: a menu is open ({cam.activeUIElements.Count} UI element(s)).");
            return;
        }
        Swing();
    }

    /// <summary>
    /// Does not check the swing interval itself; TickClick does that before calling it.
    /// </summary>
    internal static string Swing()
    {
        // A swing still unanswered gets its crack now; two swings in one
        // frame should not lose the first one.
        if (_snapAt >= 0f)
        {
            // Moving the pending snap to now makes TickSnap fire it at once, before the new swing
            // takes the slot.
            _snapAt = Time.time;
            TickSnap();
        }
        _nextClickAt = Time.unscaledTime + SwingInterval;
        WhipEquippable.PlaySwing();
        _snapAt = Time.time + WhipLash.SnapDelay;
        return $"swing, snap in {WhipLash.SnapDelay:F2} s";
    }

    private static void TickSnap()
    {
        if (_snapAt < 0f || Time.time < _snapAt) return;
        // Cleared before the effects and the hit, so each swing cracks once.
        _snapAt = -1f;
        var snd = WhipEquippable.PlayCrack();
        WhipFx.Puff();
        PlayerSingleton<PlayerCamera>.Instance?.StartCameraShake(0.05f, 0.08f, true);
        var hit = Crack();
        Core.Log?.Msg($"[Whip] snap: crack {snd}, click: {hit}.");
    }

    // Aims like the game's melee attack: the camera ray with the melee
    // layer mask.
    internal static string Crack()
    {
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        var combat = NetworkSingleton<Il2CppScheduleOne.Combat.CombatManager>.Instance;
        if (cam == null || combat == null)
        {
            Core.Log?.Warning("[Whip] crack: no player camera or combat manager yet.");
            return "no camera";
        }
        RaycastHit rayHit = default;
        if (!cam.LookRaycast(Reach, ref rayHit, combat.MeleeLayerMask, true, AimRadius))
        {
            Core.Log?.Msg($"[Whip] crack: nothing within {Reach} m.");
            return "nothing in reach";
        }
        // GetComponentInParent lets a hit on any child collider of an employee count.
        var emp = rayHit.collider != null
            ? rayHit.collider.GetComponentInParent<Employee>()
            : null;
        if (emp == null)
        {
            Core.Log?.Msg($"[Whip] crack: hit {(rayHit.collider != null ? rayHit.collider.name : "?")}, not an employee.");
            return "not an employee";
        }
        // The cord flies to where the cursor pointed, before anyone answers.
        WhipEquippable.PlayImpact(emp, cam.transform.forward);
        // On the host, client -1 marks the local player, so Apply shows the result here instead of
        // sending it.
        if (Net.IsServer)
            return $"{Rel.Name(emp)} {Apply(emp, -1, "local player")}";
        WhipNet.SendIntent(emp.GUID.ToString());
        return $"{Rel.Name(emp)} sent to host";
    }

    /// <summary>
    /// The code picks the subtitle. For boost and max the reason carries the percent; for idle it
    /// is an issue text that is localized when present. Other codes, fail included, give the
    /// generic line.
    /// </summary>
    internal static void ShowResult(string code, int minutes, string name, string reason)
    {
        var subtitle = code switch
        {
            "boost" => Loc.Format("{0} works {1}% faster for {2} min.", name, reason, minutes),
            "max" => Loc.Format("{0} is at the highest boost, {1}% faster for {2} min.", name, reason, minutes),
            "reset" => Loc.Format("{0} was whipped too often: boost gone, back to the waiting spot.", name),
            "restart" => Loc.Format("{0} restarts the stuck task.", name),
            "idle" => string.IsNullOrEmpty(reason) ? Loc.Format("{0} has nothing to do right now.", name) : Loc.Format("{0} has nothing to do: {1}", name, Loc.Text(reason)),
            _ => Loc.Format("The whip did nothing to {0}.", name),
        };
        Core.Log?.Msg($"[Whip] {code}: {subtitle}");
        try
        {
            var nm = Singleton<NotificationsManager>.Instance;
            if (nm == null) { Core.Log?.Warning("[Whip] no notifications manager, the result stays in the log."); return; }
            // The bare "Whip" title would tell nobody what happened or which
            // employee was hit.
            nm.SendNotification(Loc.Text("Whip"), subtitle, WhipItem.IconSprite, 5f, true);
            // Runs after sending, because it takes the last child of the entry list as the new
            // notification.
            FitNotification(nm, subtitle);
        }
        catch (Exception ex) { Core.Caught("whip: show the result", ex); }
    }

    // Widen the newest notification so the whole subtitle fits on it.
    private const float NoticeTextInset = 52.5f;
    /// <summary>
    /// Example: subtitle width 400 px, inset 52.5 and padding 12 against a 380 px entry give a
    /// shortfall of 84.5 px; a subtitle of 300 px gives a negative value and no change.
    /// </summary>
    private const float NoticePadding = 12f;

    private static void FitNotification(NotificationsManager nm, string subtitle)
    {
        var container = nm.EntryContainer;
        if (container == null || container.childCount == 0)
        {
            Core.Log?.Warning("[Whip] notification not fitted: the entry list is empty.");
            return;
        }
        // The newest notification is the last child of the entry container.
        var entry = container.GetChild(container.childCount - 1);
        var box = entry.Find("Container")?.GetComponent<RectTransform>();
        var label = box?.transform.Find("Subtitle")?.GetComponent<Il2CppTMPro.TextMeshProUGUI>();
        var entryRect = entry.GetComponent<RectTransform>();
        if (box == null || label == null || entryRect == null)
        {
            Core.Log?.Warning("[Whip] notification not fitted: no Container/Subtitle, the game's layout changed.");
            return;
        }
        float needed = label.GetPreferredValues(subtitle).x + NoticeTextInset + NoticePadding - entryRect.rect.width;
        if (needed <= 0f) return;
        // With the pivot at the left edge, the box grows to the right. Its sizeDelta width becomes
        // the shortfall, replacing the old value.
        box.pivot = new Vector2(0f, box.pivot.y);
        box.sizeDelta = new Vector2(needed, box.sizeDelta.y);
        Core.Log?.Msg($"[Whip] notification widened by {needed.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)} px.");
    }

    // --- host side ------------------------------------------------------

    internal static void HandleIntent(int client, string employeeGuid)
    {
        // Linear search that compares GUID strings. An unknown GUID is answered with fail and the
        // name "?", and the counters stay unchanged.
        Employee? emp = null;
        foreach (var e in Rel.Employees())
            if (e != null && e.GUID.ToString() == employeeGuid) { emp = e; break; }
        if (emp == null)
        {
            Core.Log?.Warning($"[Whip] client {client} whipped employee {employeeGuid}, which the host does not know.");
            WhipNet.SendResult(client, "fail", 0, "?", "");
            return;
        }
        Apply(emp, client, $"client {client}");
    }

    internal static string Apply(Employee emp, int client, string who)
    {
        // Counted before anything can fail, so Status shows every attempt, failed ones included.
        _uses++;
        var name = Rel.Name(emp);
        string result;
        int minutes = 0;
        var reason = "";
        try
        {
            var beh = emp.Behaviour != null ? emp.Behaviour.activeBehaviour : null;
            bool isWork = beh != null && beh.Active && Rel.IsWork(beh);
            // Seconds the worker has gone without work progress; a value of StuckAfterSeconds or
            // more turns a boost into a restart.
            float still = Fix7StuckWork.StillSeconds(emp);
            // Hitting a worker who is stuck or idle restarts the stuck
            // task. A worker who is working gets a speed boost.
            if (CountHit(emp))
            {
                // Too many hits within the window: the boost goes, and the
                // worker leaves his post for the waiting spot.
                var boostReset = _boosts[emp.GetInstanceID()];
                // Clearing the hits makes the next hit start a new count.
                boostReset.Hits.Clear();
                EndBoost(boostReset);
                _resets++;
                Core.Log?.Msg($"[Whip] {name} was hit {Options.WhipResetHits.Value} times within {Options.WhipResetSeconds.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} s: boost dropped, back to the waiting spot.");
                if (WhipReturn.Send(emp, $"whip reset from {who}"))
                {
                    _restarted++;
                    result = "reset";
                }
                else
                {
                    _refused++;
                    result = "fail";
                }
            }
            else if (!isWork || still >= StuckAfterSeconds)
            {
                var why = $"whip from {who}" + (isWork ? $", {Rel.TypeName(beh)} {still:F0} s without progress" : ", no work task");
                // Without a work task, look up why the worker is idle.
                if (!isWork)
                    WorkIssueInfo.TryFirstIssue(emp, out reason, out _);
                // TryFirstIssue may leave reason null, and the log line below reads its Length.
                reason ??= "";
                if (Fix7StuckWork.Restart(emp, why, true))
                {
                    _restarted++;
                    // A restart from a work task reports restart; one from no task reports idle,
                    // so the subtitle can carry the issue text.
                    result = isWork ? "restart" : "idle";
                }
                else
                {
                    _refused++;
                    result = "fail";
                }
            }
            else
            {
                result = TryBoost(emp, out minutes, out reason);
            }
        }
        catch (Exception ex)
        {
            Core.Failed($"whip: apply to {name}", ex);
            // Any exception still ends in fail, so the caller or client always gets an answer.
            result = "fail";
        }
        Core.Log?.Msg($"[Whip] {who} whipped {name}: {result}{(minutes > 0 ? $", {minutes} min" : "")}{(reason.Length > 0 ? $", {reason}" : "")}.");
        // Client -1 means the local host player; any other ID gets the result over the network.
        if (client < 0) ShowResult(result, minutes, name, reason);
        else WhipNet.SendResult(client, result, minutes, name, reason);
        return result;
    }

    private static Boost BoostOf(Employee emp)
    {
        // Emp is set again on every lookup, so the entry holds the latest reference for that
        // instance ID.
        var id = emp.GetInstanceID();
        if (!_boosts.TryGetValue(id, out var b))
        {
            b = new Boost();
            _boosts[id] = b;
        }
        b.Emp = emp;
        return b;
    }

    // True when the hits inside the window reach the reset count.
    private static bool CountHit(Employee emp)
    {
        var b = BoostOf(emp);
        // Unscaled time, so the reset window is measured in real seconds.
        float now = Time.unscaledTime;
        float window = Options.WhipResetSeconds.Value;
        b.Hits.Add(now);
        // The new hit is added first, then only hits older than the window drop; a hit exactly
        // window seconds old still counts.
        b.Hits.RemoveAll(t => now - t > window);
        return b.Hits.Count >= Options.WhipResetHits.Value;
    }

    // Bonus in percent for the stack count, the one formula the whole code
    // path uses: the stack count times the configured percent per stack.
    private static int Percent(int stacks) =>
        stacks * Options.WhipBoostPercent.Value;

    private static string TryBoost(Employee emp, out int minutes, out string reason)
    {
        var b = BoostOf(emp);
        // Every boost hit, even one at the limit, pushes the deadline to this many game minutes
        // from now.
        minutes = Options.WhipBoostMinutes.Value;
        if (emp.WorkSpeedController == null)
        {
            Core.Log?.Warning($"[Whip] {Rel.Name(emp)} has no WorkSpeedController.");
            reason = "";
            _refused++;
            return "fail";
        }
        // The limit is at least 1, even when the option is 0 or negative. Example: 10% per stack,
        // limit 3: hits give 10, 20 and 30%, and a fourth reports max at 30% with a fresh
        // deadline.
        int max = Math.Max(1, Options.WhipMaxStacks.Value);
        bool atMax = b.Stacks >= max;
        if (!atMax) b.Stacks++;
        // Ends is in game minutes, compared with Now in ExpireBoosts.
        b.Ends = Now() + minutes;
        Push(b);
        if (atMax) _refused++; else _boosted++;
        reason = Percent(b.Stacks).ToString();
        Core.Log?.Msg($"[Whip] boost on {Rel.Name(emp)}: {b.Stacks} of {max} stack(s), +{reason}% until game minute {b.Ends}, work speed {emp.WorkSpeedController.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}, walk {WalkText(emp)}.");
        return atMax ? "max" : "boost";
    }

    // The multiplier follows the stack count; the expiry pass pushes it
    // again while the boost lasts.
    private static void Push(Boost b)
    {
        var emp = b.Emp;
        if (emp == null) return;
        // Example: 2 stacks at 10% each give 20, so the multiplier is 1.2.
        float mult = 1f + Percent(b.Stacks) / 100f;
        emp.WorkSpeedController?.Add(new StackEntry(StackLabel, mult, EStackMode.Multiply, 101));
        var ctrl = emp.Movement != null ? emp.Movement.SpeedController : null;
        if (ctrl == null)
        {
            // The warning is keyed per employee, so it shows once for each.
            Core.WarnOnce($"whip walk {emp.GetInstanceID()}", $"[Whip] {Rel.Name(emp)} has no movement speed controller; only the work speed is boosted.");
            return;
        }
        // The walk gets the same multiplier, capped so the employee walks
        // no faster than WalkCap.
        float speed = mult;
        // Example: a default speed of 2.5 m/s caps the multiplier at 2.4, so 3.0 becomes 2.4. A
        // default of 8 m/s gives 0.75, raised to 1, so the walk is not boosted. With no positive
        // default, the multiplier goes through unclamped.
        if (ctrl.DefaultSpeed > 0f)
            speed = Mathf.Clamp(mult, 1f, Math.Max(1f, WalkCap / ctrl.DefaultSpeed));
        ctrl.SetSpeedMultiplier(speed);
    }

    private static void EndBoost(Boost b)
    {
        // Stacks are zeroed before the check, so an ended boost is never pushed again. The hit
        // history stays, which keeps the reset window running.
        bool had = b.Stacks > 0;
        b.Stacks = 0;
        if (!had) return;
        try
        {
            if (b.Emp == null) { Core.Log?.Msg("[Whip] a boost ended on an employee that no longer exists."); return; }
            b.Emp.WorkSpeedController?.Remove(StackLabel);
            // Walk speed goes back to the plain multiplier of 1, not to a value saved before the
            // boost.
            b.Emp.Movement?.SpeedController?.SetSpeedMultiplier(1f);
        }
        catch (Exception ex) { Core.Caught("whip: end a boost", ex); }
    }

    /// <summary>
    /// Used only in the boost log line.
    /// </summary>
    private static string WalkText(Employee e)
    {
        var ctrl = e.Movement != null ? e.Movement.SpeedController : null;
        return ctrl != null
            ? ctrl.MoveSpeed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m/s"
            : "?";
    }

    private static void ExpireBoosts()
    {
        if (_boosts.Count == 0) return;
        int now = Now();
        foreach (var b in _boosts.Values)
        {
            // Entries with zero stacks are ended boosts or hit records only.
            if (b.Stacks == 0) continue;
            // Example: with Ends at 600, minute 599 re-pushes and minute 600 ends the boost.
            if (now < b.Ends)
            {
                // The behaviour walk writes the speed controller every
                // frame; the boost has to be put back on top of it.
                try { Push(b); }
                catch (Exception ex) { Core.Caught("whip: keep a boost", ex); }
                continue;
            }
            var who = b.Emp != null ? Rel.Name(b.Emp) : "?";
            int had = b.Stacks;
            // EndBoost logs and returns if the employee is gone, so the line after it still
            // reports the end.
            EndBoost(b);
            Core.Log?.Msg($"[Whip] boost on {who} ended at game minute {now} ({had} stack(s)).");
        }
    }

    private static int ActiveBoosts()
    {
        int n = 0;
        foreach (var b in _boosts.Values)
            if (b.Stacks > 0) n++;
        return n;
    }

    /// <summary>
    /// Per-employee state: current stack count, the game-minute deadline and the real-time stamps
    /// of recent hits for the reset window.
    /// </summary>
    private sealed class Boost
    {
        internal Employee? Emp;
        internal int Stacks;
        internal int Ends;
        internal readonly List<float> Hits = new List<float>();
    }

    /// <summary>
    /// Total game minutes from the time manager; 0 when there is none or reading it throws, so
    /// deadlines set then count from 0.
    /// </summary>
    private static int Now()
    {
        try
        {
            var tm = NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
            return tm != null ? tm.GetTotalMinSum() : 0;
        }
        catch (Exception ex) { Core.Caught("whip: read the game time", ex); return 0; }
    }
}
