using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

// The whip's lash: a verlet chain that hangs from the handle's tip, rolls out
// toward the aim point on a swing, snaps, and settles back into a hanging shape.
// It is simulated in the camera's space (or the hand's parent's) and written
// into the lash's tube mesh every frame.

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// The lash of the held whip; a swing is started through StartSwing.
/// </summary>
internal static class WhipLash
{
    /// <summary>
    /// How long a swing lasts.
    /// </summary>
    private const float SwingTime = 0.4f;

    /// <summary>
    /// How long the lash takes to settle fully once a swing is over.
    /// </summary>
    private const float RestFadeIn = 0.3f;

    /// <summary>
    /// Also the number of tip points the snap kicks, and the divisor that turns one roll frame's
    /// move into per-substep velocity.
    /// </summary>
    private const int Substeps = 3;

    /// <summary>
    /// Stiffness-and-length passes per substep; more passes hold the segment lengths closer.
    /// </summary>
    private const int Iterations = 4;

    /// <summary>
    /// Seconds from the swing's start that the roll lasts; the snap fires on the first frame after
    /// it.
    /// </summary>
    internal static float SnapDelay = 0.17f;

    /// <summary>
    /// The blend from the old shape takes this long, and the loop starts travelling from here. It
    /// must stay below SnapDelay, or the loop never moves.
    /// </summary>
    internal static float ThrowAt = 0.07f;

    /// <summary>
    /// Loop radius at the start and end of the roll, times the whip's scale.
    /// </summary>
    internal static float LoopStart = 0.12f;

    internal static float LoopEnd = 0.03f;

    internal static float SnapKick = 5f;

    internal static float Stiffness = 0.12f;

    internal static float RestStiffness = 0.03f;

    /// <summary>
    /// Velocity kept per substep: 0.95^3 ≈ 0.86 per frame while swinging, 0.9^3 ≈ 0.73 otherwise.
    /// </summary>
    internal static float Damping = 0.95f;

    internal static float RestDamping = 0.9f;

    internal static float RestPull = 9f;

    internal static float RestLag = 0.12f;

    internal static float DownLag = 0.3f;

    internal static float Inertia = 0.5f;

    internal static float RestInertia = 0.1f;

    internal static float Smooth = 0.2f;

    /// <summary>
    /// Until when the lash is held still.
    /// </summary>
    private static float _frozenUntil = -1f;

    private static readonly Vector3 AimPoint = new(0f, -0.1f, 1.6f);

    private static Transform _root;

    private static Transform _lash;

    private static Transform _frame;

    private static Mesh _mesh;

    // Positions and the previous step's positions, in the frame's space.
    private static Vector3[] _p;

    private static Vector3[] _prev;

    // The same path in the lash's own space, written to the mesh each frame.
    private static Vector3[] _local;

    private static Vector3[] _rest;

    private static Vector3[] _target;

    private static float[] _radii;

    private static Vector3 _lastAnchor;

    private static Vector3 _framePos;

    private static Quaternion _frameRot;

    private static bool _hasFrame;

    private static Vector3 _down;

    private static bool _hasDown;

    private static Vector3 _rollDir = Vector3.forward;

    private static float _scale = 1f;

    // When the current swing started, -1 when there is none.
    private static float _swingStart = -1f;

    /// <summary>
    /// Starts far in the past, so RestWeight is already one on the first frame.
    /// </summary>
    private static float _swingEndAt = -10f;

    private static bool _rolling;

    private static bool _snapped;

    private static float _nextSearch;

    private static bool _reportedMissing;

    /// <summary>
    /// The directions of the lash's segments when a roll started, for the blend into it.
    /// </summary>
    private static Vector3[] _startDir;

    private static Vector3[] _old;

    /// <summary>
    /// A swing starts now.
    /// </summary>
    internal static void StartSwing()
    {
        // Calling this mid-swing restarts it. Clearing _rolling makes Roll capture the current
        // shape again, and clearing _snapped lets the snap fire once more.
        _swingStart = Time.time;
        _rolling = false;
        _snapped = false;
    }

    /// <summary>
    /// Holds the lash still for <paramref name="seconds"/>, from now.
    /// </summary>
    internal static void Freeze(float seconds)
    {
        // While frozen, Tick still pins the first point to the hand and rewrites the mesh; only
        // the other points hold still.
        _frozenUntil = Time.time + seconds;
    }

    /// <summary>
    /// The lash's last point, where the dust puff of a crack starts.
    /// </summary>
    /// <param name="frame">The space the point is in (the camera, or the hand's parent).</param>
    /// <param name="tip">The last point, in that space.</param>
    /// <param name="throwDir">Which way the lash is being thrown, in that space.</param>
    /// <param name="layer">The layer of the lash's object.</param>
    /// <param name="scale">The whip's scale.</param>
    /// <returns>False when there is no lash.</returns>
    internal static bool Tip(out Transform frame, out Vector3 tip, out Vector3 throwDir, out int layer,
        out float scale)
    {
        // The outs are set before the check, so on false the frame, direction and scale still hold
        // their last values, and the frame may be null.
        frame = _frame;
        tip = Vector3.zero;
        throwDir = _rollDir;
        layer = 0;
        scale = _scale;
        if (_p == null || _frame == null || _lash == null)
        {
            return false;
        }

        tip = _p[_p.Length - 1];
        layer = _lash.gameObject.layer;
        return true;
    }

    /// <summary>
    /// Moves the lash by <paramref name="dt"/> seconds.
    /// </summary>
    internal static void Tick(float dt)
    {
        try
        {
            if (!Find())
            {
                return;
            }

            _frame = PlayerSingleton<PlayerCamera>.Instance != null
                ? PlayerSingleton<PlayerCamera>.Instance.transform
                : _root.parent;
            if (_frame == null)
            {
                return;
            }

            // Length of the root's local forward in world units. For a whip scaled by 0.5 this is
            // 0.5. A zero scale would make every segment zero long.
            float scale = (_root.TransformPoint(Vector3.forward) - _root.position).magnitude;
            if (scale <= 0.00001f)
            {
                return;
            }

            _scale = scale;

            // Runs after _frame is picked and before the anchor is read, so the points trail the
            // turn from the last frame.
            ApplyInertia();

            var anchor = _frame.InverseTransformPoint(_root.TransformPoint(new Vector3(0f, 0f, WhipModel.HandleTipZ)));
            var handleFwd = _frame.InverseTransformDirection(_root.TransformDirection(Vector3.forward)).normalized;
            // 0.6 / 13 ≈ 0.046 per unit of scale, so the jump test below allows about 0.65, just
            // over the whole lash.
            float seg = WhipModel.LashLength / (WhipModel.LashPoints - 1) * scale;

            // A jump too large for one frame: the view was moved (respawn,
            // teleport), so everything starts over.
            if (_p is null || (anchor - _lastAnchor).sqrMagnitude > (seg * 14f) * (seg * 14f))
            {
                Reset();
            }

            _lastAnchor = anchor;
            // Capped at 1/30 s, so one long frame cannot throw the verlet step apart.
            dt = Mathf.Min(dt, 0.033333335f);
            if (dt > 0f)
            {
                UpdateDown(dt);
            }

            if (dt > 0f && Time.time >= _frozenUntil)
            {
                Simulate(dt, anchor, handleFwd, seg, scale);
            }

            // Pinned even when frozen or when dt is zero.
            _p[0] = anchor;
            Write();
        }
        catch (Exception ex)
        {
            Core.Caught("whip: move the lash", ex);
            // Dropping everything makes the next Tick search again and rebuild the points.
            Clear();
        }
    }

    /// <summary>
    /// Eases the direction the lash hangs toward the current down, in the frame's space.
    /// </summary>
    private static void UpdateDown(float dt)
    {
        var target = _frame.InverseTransformDirection(Vector3.down);
        // 1 - exp(-dt/DownLag) eases the same amount per second at any frame rate: at 60 fps and
        // 0.3 s, about 5.4% per frame.
        _down = _hasDown
            ? Vector3.Slerp(_down, target, 1f - Mathf.Exp(-dt / Mathf.Max(DownLag, 0.001f))).normalized
            : target;
        _hasDown = true;
    }

    /// <summary>
    /// How settled the lash is once its swing has died away, from nothing to one.
    /// </summary>
    private static float RestWeight()
    {
        if (_swingStart >= 0f)
        {
            return 0f;
        }

        // Zero during a swing, then a linear ramp over RestFadeIn: 0.15 s after the swing ends it
        // is 0.5.
        return Mathf.Clamp01((Time.time - _swingEndAt) / RestFadeIn);
    }

    private static void Simulate(float dt, Vector3 anchor, Vector3 handleFwd, float seg, float scale)
    {
        float since = _swingStart >= 0f ? Time.time - _swingStart : -1f;
        if (since > SwingTime)
        {
            _swingStart = -1f;
            _swingEndAt = Time.time;
            since = -1f;
        }

        if (since >= 0f && since < SnapDelay)
        {
            Roll(dt, since, anchor, seg, scale);
            return;
        }

        float h = dt / Substeps;
        if (since >= 0f && !_snapped)
        {
            // The snap: the last points get a kick along the throw, growing
            // toward the tip.
            _snapped = true;
            int n = _p.Length;
            for (int i = n - Substeps; i < n; i++)
            {
                // With 14 points this kicks points 11, 12 and 13 by 1/3, 2/3 and 1. Taking it from
                // _prev adds SnapKick × scale × f per second along the throw.
                float f = (i - (n - Substeps - 1)) / (float)Substeps;
                _prev[i] -= _rollDir * (SnapKick * scale * f * h);
            }
        }

        float restWeight = RestWeight();
        if (restWeight >= 1f)
        {
            // Fully settled: the lash just follows its hanging shape.
            Follow(dt, anchor, handleFwd, seg);
        }
        else
        {
            // Only the settled case goes to Follow; a swing past its roll, and the fade after it,
            // use the full integration.
            Free(dt, h, anchor, handleFwd, seg, scale, since >= 0f, restWeight);
        }
    }

    /// <summary>
    /// The throw: the lash is laid along a loop that rolls out toward the aim
    /// point, eased in from the shape it had when the swing started.
    /// </summary>
    private static void Roll(float dt, float since, Vector3 anchor, float seg, float scale)
    {
        int n = _p.Length;
        var dir = (AimPoint - anchor).normalized;
        var right = Vector3.Cross(dir, Vector3.right).normalized;
        var up = Vector3.Cross(right, dir).normalized;
        var back = (-dir + 0.6f * up + 0.5f * right).normalized;
        _rollDir = dir;

        // The lash lies straight along the aim up to the travelled length,
        // then curls through a loop that shrinks as the throw goes on.
        float phase = Mathf.Pow(Mathf.Clamp01((since - ThrowAt) / Mathf.Max(SnapDelay - ThrowAt, 0.001f)), 1.5f);
        float travel = phase * (n - 1);
        float loop = Mathf.Lerp(LoopStart, LoopEnd, phase) * scale;
        var top = anchor + dir * (seg * travel);
        // Arc length of a half circle. Past it the points leave from top + 2·loop·right, where the
        // arc ends, so the path has no gap.
        float half = Mathf.PI * loop;
        _target ??= new Vector3[n];
        _target[0] = anchor;
        for (int i = 1; i < n; i++)
        {
            if (i <= travel)
            {
                _target[i] = anchor + dir * (seg * i);
                continue;
            }

            float u = (i - travel) * seg;
            if (u <= half)
            {
                float a = u / loop;
                _target[i] = top + dir * (loop * Mathf.Sin(a)) + right * (loop * (1f - Mathf.Cos(a)));
            }
            else
            {
                _target[i] = top + right * (2f * loop) + back * (u - half);
            }
        }

        // The start directions are taken once per swing.
        if (!_rolling)
        {
            _rolling = true;
            _startDir = new Vector3[n];
            for (int i = 1; i < n; i++)
            {
                var d = _p[i] - _p[i - 1];
                _startDir[i] = d.sqrMagnitude > 1e-12f ? d.normalized : dir;
            }
        }

        float u01 = Mathf.Clamp01(since / Mathf.Max(ThrowAt, 0.001f));
        // Smoothstep over the first ThrowAt seconds; from then on the lash follows the target
        // exactly.
        u01 = u01 * u01 * (3f - 2f * u01);

        // Rebuilt from the blended segment directions, so the spacing stays exact.
        _old ??= new Vector3[n];
        System.Array.Copy(_p, _old, n);
        _p[0] = anchor;
        for (int i = 1; i < n; i++)
        {
            var to = _target[i] - _target[i - 1];
            to = to.sqrMagnitude > 1e-12f ? to.normalized : dir;
            var td = u01 >= 1f ? to : Vector3.Slerp(_startDir[i], to, u01).normalized;
            _p[i] = _p[i - 1] + td * seg;
        }

        // Carries this frame's move over as velocity for the integration that follows.
        for (int i = 0; i < n; i++)
        {
            // Splits this frame's move over the substeps: a tip that moved 0.09 leaves with 0.03
            // per substep, so Free carries on at the same speed.
            _prev[i] = _p[i] - (_p[i] - _old[i]) / Substeps;
        }

        // The anchor carries no velocity.
        _prev[0] = anchor;
    }

    private static void Free(float dt, float h, Vector3 anchor, Vector3 handleFwd, float seg, float scale,
        bool swinging, float restWeight)
    {
        int n = _p.Length;

        // Three steps share the frame; each gives the points their speed and a
        // pull down, then constrains. The first point stays on the anchor.
        float damping = swinging ? Damping : RestDamping;
        float stiffness = Mathf.Lerp(Stiffness, RestStiffness, restWeight);
        // Gravity as a verlet displacement per substep: 9.81 · scale · h². At 60 fps, h = 1/180,
        // so about 0.0003 at scale one.
        var pull = _frame.InverseTransformDirection(Vector3.down) * (9.81f * scale) * (h * h);
        for (int step = 0; step < Substeps; step++)
        {
            for (int i = 1; i < n; i++)
            {
                var speed = (_p[i] - _prev[i]) * damping;
                _prev[i] = _p[i];
                _p[i] += speed + pull;
            }

            if (swinging && Smooth > 0f)
            {
                for (int i = 1; i < n - 1; i++)
                {
                    // Pulls each inner point toward its neighbours' midpoint, only while swinging.
                    _p[i] = Vector3.Lerp(_p[i], (_p[i - 1] + _p[i + 1]) * 0.5f, Smooth);
                }
            }

            for (int iter = 0; iter < Iterations; iter++)
            {
                _p[0] = anchor;
                for (int i = 1; i < n; i++)
                {
                    // The first segment wants the handle's direction and each later one its
                    // predecessor's, so bends are resisted.
                    var wanted = i == 1 ? handleFwd : (_p[i - 1] - _p[i - 2]).normalized;
                    // Falls off with the square along the lash: full stiffness at point 1, (1/13)²
                    // of it at the tip.
                    float k = stiffness * (1f - (i - 1) / (float)(n - 1)) * (1f - (i - 1) / (float)(n - 1));
                    _p[i] = Vector3.Lerp(_p[i], _p[i - 1] + wanted * seg, k);
                }

                Constrain(anchor, seg);
            }

            _p[0] = anchor;
            // _prev is pinned with the point, so the anchor gives no speed to the next substep.
            _prev[0] = anchor;
        }

        if (restWeight > 0f && RestPull > 0f)
        {
            // Pulls the settling points toward the hanging shape, so the whip
            // comes to rest rather than going on swaying forever.
            HangingPose(anchor, handleFwd, seg);
            // At 60 fps and full weight, 1 - exp(-0.15) ≈ 0.14 per frame. Moving _prev by the same
            // fraction also shrinks the velocity by that factor, so the pull damps rather than
            // adding speed.
            float pullStep = (1f - Mathf.Exp(-RestPull * dt)) * restWeight;
            for (int i = 1; i < n; i++)
            {
                _p[i] = Vector3.Lerp(_p[i], _rest[i], pullStep);
                _prev[i] = Vector3.Lerp(_prev[i], _rest[i], pullStep);
            }
        }
    }

    /// <summary>
    /// Used once the swing has died away: eases the points toward the hanging
    /// shape, the far ones more slowly, then restores their spacing. No
    /// velocity is kept.
    /// </summary>
    private static void Follow(float dt, Vector3 anchor, Vector3 handleFwd, float seg)
    {
        int n = _p.Length;
        HangingPose(anchor, handleFwd, seg);
        for (int i = 1; i < n; i++)
        {
            // The time constant grows along the lash: about 0.009 s at point 1 and RestLag at the
            // tip, so the far end lags.
            float lag = RestLag * i / (n - 1);
            float blend = lag > 0.0001f ? 1f - Mathf.Exp(-dt / lag) : 1f;
            _p[i] = Vector3.Lerp(_p[i], _rest[i], blend);
        }

        _p[0] = anchor;
        // Spacing is restored outward from the anchor; a point sitting on its neighbour is left
        // where it is.
        for (int i = 1; i < n; i++)
        {
            var v = _p[i] - _p[i - 1];
            float d = v.magnitude;
            if (d > 1e-7f)
            {
                _p[i] = _p[i - 1] + v * (seg / d);
            }
        }

        // No velocity is kept, so a swing starting from rest starts still.
        System.Array.Copy(_p, _prev, n);
    }

    private static void Constrain(Vector3 anchor, float seg)
    {
        _p[0] = anchor;
        for (int i = 1; i < _p.Length; i++)
        {
            var v = _p[i] - _p[i - 1];
            float d = v.magnitude;
            if (d < 1e-7f)
            {
                continue;
            }

            // The excess along the segment. The first segment moves only its far point, since the
            // anchor is fixed; the others split it. One pass leaves some error, hence the repeated
            // iterations.
            var e = v * (1f - seg / d);
            if (i == 1)
            {
                _p[i] -= e;
            }
            else
            {
                _p[i - 1] += e * 0.5f;
                _p[i] -= e * 0.5f;
            }
        }
    }

    /// <summary>
    /// The shape the lash settles into: out along the handle, bending down toward its end.
    /// </summary>
    private static void HangingPose(Vector3 anchor, Vector3 handleFwd, float seg)
    {
        int n = _p.Length;
        _rest ??= new Vector3[n];
        var down = _hasDown ? _down : _frame.InverseTransformDirection(Vector3.down);
        _rest[0] = anchor;
        for (int i = 1; i < n; i++)
        {
            // With 14 points, t reaches one by point 6, so the lash bends over its first stretch
            // and hangs straight down after that.
            float t = Mathf.Clamp01((i - 0.5f) / (n - 1) * 2.5f);
            t = t * t * (3f - 2f * t);
            _rest[i] = _rest[i - 1] + Vector3.Slerp(handleFwd, down, t).normalized * seg;
        }
    }

    /// <summary>
    /// Keeps part of the points where they were when the frame turns, so the
    /// lash trails behind the view.
    /// </summary>
    private static void ApplyInertia()
    {
        var framePos = _frame.position;
        var frameRot = _frame.rotation;
        float inertia = Mathf.Lerp(Inertia, RestInertia, RestWeight());
        // A turn of 45° or more in one frame is treated as a cut and not trailed.
        if (_p is not null && _hasFrame && inertia > 0f && Quaternion.Angle(frameRot, _frameRot) < 45f)
        {
            for (int i = 1; i < _p.Length; i++)
            {
                // Each point's world spot under last frame's rotation, taken about the current
                // position, so only turning, not moving, makes the lash trail.
                var trailed = _frame.InverseTransformPoint(framePos + _frameRot * _p[i]);
                _p[i] = Vector3.Lerp(_p[i], trailed, inertia);
            }
        }

        _framePos = framePos;
        _frameRot = frameRot;
        _hasFrame = true;
    }

    private static void Reset()
    {
        var start = WhipModel.Hanging();
        int n = start.Length;
        _p = new Vector3[n];
        _prev = new Vector3[n];
        _local = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            _p[i] = _frame.InverseTransformPoint(_root.TransformPoint(start[i]));
            // Equal to _p, so the lash starts with no velocity.
            _prev[i] = _p[i];
        }

        _radii ??= WhipModel.LashRadii();
    }

    private static void Write()
    {
        for (int i = 0; i < _p.Length; i++)
        {
            _local[i] = _lash.InverseTransformPoint(_frame.TransformPoint(_p[i]));
        }

        // Triangles are left as Build set them, so the point and side counts must match what Build
        // used.
        WhipModel.WriteTube(_mesh, _local, _radii, WhipModel.LashSides, false, false);
    }

    private static bool Find()
    {
        if (!WhipItem.IsEquipped())
        {
            Clear();
            return false;
        }

        if (_root != null && _lash != null && _mesh != null)
        {
            return true;
        }

        if (Time.time < _nextSearch)
        {
            return false;
        }

        // The hierarchy is searched at most every half second while nothing is found.
        _nextSearch = Time.time + 0.5f;
        var avatar = Singleton<ViewmodelAvatar>.Instance;
        if (avatar == null || avatar.RightHandContainer == null)
        {
            return false;
        }

        foreach (var transform in avatar.RightHandContainer.GetComponentsInChildren<Transform>(true))
        {
            if (transform == null || transform.name != WhipEquippable.ModelName)
            {
                continue;
            }

            var lash = transform.Find(WhipModel.LashName);
            var filter = lash != null ? lash.GetComponent<MeshFilter>() : null;
            if (filter == null)
            {
                continue;
            }

            _root = transform;
            _lash = lash;
            _mesh = filter.mesh;
            _mesh.MarkDynamic();
            // Forces Reset on the next Tick for the newly found lash.
            _p = null;

            // Lets a later failed search warn again.
            _reportedMissing = false;
            Core.Log?.Msg("[Whip] lash in hand found, " + WhipModel.LashPoints + " points.");
            return true;
        }

        if (!_reportedMissing)
        {
            _reportedMissing = true;
            Core.Log?.Warning("[Whip] the whip is in hand but has no lash to move.");
        }

        return false;
    }

    private static void Clear()
    {
        _root = null;
        _lash = null;
        _frame = null;
        _hasFrame = false;
        _hasDown = false;
        _mesh = null;
        _p = null;
        _swingStart = -1f;
        _rolling = false;
    }
}
