/*
 * Draws a short dust burst and flash at the whip tip. Puff gets the tip position, parent frame,
 * layer and scale from WhipLash.Tip, and Ensure builds or reuses a holder of seven cubes and one
 * sphere under that frame. Puff then seeds a direction and spin for each cube and records the
 * start time. Tick must run every frame after that, moving the pieces through Place until PuffTime
 * has passed, then hiding them. All state is static and shared; ResetSession destroys the holder
 * so the next Puff rebuilds it, and a failed puff or missing material sets _failed, which blocks
 * all later puffs.
 */
using MelonLoader;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Whip
{
    internal static class WhipFx
    {
        /// <summary>
        /// Durations are in seconds; sizes and spread are local units that get multiplied by the
        /// scale reported for the lash tip.
        /// </summary>
        internal static float PuffTime = 0.24f;
        internal static float FlashTime = 0.06f;
        internal static float PuffSize = 0.035f;
        internal static float PuffSpread = 0.16f;
        internal static float FlashSize = 0.06f;

        private static readonly Color Dust = new Color(0.78f, 0.74f, 0.66f, 1f);
        private static readonly Color FlashColor = new Color(1f, 0.95f, 0.72f, 1f);

        /// <summary>
        /// Number of dust cubes; it sizes the _bits, _dirs and _spin arrays, which only Ensure
        /// allocates.
        /// </summary>
        private const int Bits = 7;

        private static GameObject _holder;
        private static Transform[] _bits;
        private static Vector3[] _dirs;
        private static float[] _spin;
        private static Transform _flash;
        private static Material _dustMaterial;
        private static Material _flashMaterial;

        private static Vector3 _origin;
        private static float _scale = 1f;
        /// <summary>
        /// Time.time when the running puff started, or -1 when none runs; Tick does nothing while
        /// this is negative.
        /// </summary>
        private static float _start = -1f;
        /// <summary>
        /// Counts puffs so far and seeds the generator, so each puff gets a different but
        /// repeatable spread.
        /// </summary>
        private static int _puffs;
        /// <summary>
        /// Once set, Puff returns at once for the rest of the process; ResetSession does not clear
        /// it.
        /// </summary>
        private static bool _failed;

        internal static void Puff()
        {
            if (_failed) return;
            try
            {
                if (!WhipLash.Tip(out Transform frame, out Vector3 tip, out Vector3 dir,
                    out int layer, out float scale))
                {
                    Core.Log?.Msg("[Whip] puff: no lash in hand.");
                    return;
                }
                // Ensure rebuilds the holder when the frame changed, and the arrays used below
                // exist only after it returns true.
                if (!Ensure(frame, layer)) return;

                _origin = tip;
                _scale = scale;
                _start = Time.time;

                // Seed example: the first puff uses 0*7919+17 = 17, the second 7919+17 = 7936.
                var rng = new System.Random(_puffs * 7919 + 17);
                for (var i = 0; i < Bits; i++)
                {
                    // Random vector with x and z in [-1,1] but y in [-0.4,1], so the bits lean
                    // upward.
                    Vector3 r = new Vector3(
                        (float)rng.NextDouble() * 2f - 1f,
                        (float)rng.NextDouble() * 1.4f - 0.4f,
                        (float)rng.NextDouble() * 2f - 1f);
                    // Blends the random direction (weight 0.8) with the lash direction (weight
                    // 0.35), renormalizes, then sets a length between 0.6 and 1 so the bits end at
                    // different distances.
                    _dirs[i] = (r.normalized * 0.8f + dir * 0.35f).normalized
                               * (0.6f + 0.4f * (float)rng.NextDouble());
                    _spin[i] = (float)rng.NextDouble() * 360f;
                    _bits[i].gameObject.SetActive(true);
                }
                _flash.gameObject.SetActive(true);

                // Placing at t=0 right away keeps the pieces from showing for a frame where the
                // previous puff left them.
                Place(0f);
                _puffs++;
                Core.Log?.Msg($"[Whip] puff {_puffs} at the tip.");
            }
            catch (System.Exception ex)
            {
                _failed = true;
                Core.Failed("whip: dust puff", ex);
            }
        }

        internal static void Tick()
        {
            if (_start < 0f) return;
            try
            {
                // The holder can be destroyed together with its parent frame; the puff is then
                // dropped rather than touching destroyed transforms.
                if (_holder == null)
                {
                    _start = -1f;
                    return;
                }
                float t = Time.time - _start;
                if (t >= PuffTime)
                {
                    Hide();
                    return;
                }
                Place(t);
            }
            catch (System.Exception ex)
            {
                // Clearing _start stops Tick from failing again every frame, while _failed stays
                // unset so later puffs still try.
                Core.Caught("whip: move the dust puff", ex);
                _start = -1f;
            }
        }

        internal static void ResetSession()
        {
            try { if (_holder != null) UnityEngine.Object.Destroy(_holder); }
            catch (System.Exception ex) { Core.Caught("whip: remove the dust puff", ex); }
            // Cleared even when Destroy threw, so the next Ensure builds a fresh holder.
            _holder = null;
            _start = -1f;
        }

        private static void Place(float t)
        {
            // k runs from 0 to 1 over PuffTime; ease is an ease-out cubic, moving fast at first
            // and settling at the end.
            float k = Mathf.Clamp01(t / PuffTime);
            float ease = 1f - (1f - k) * (1f - k) * (1f - k);
            // Size grows by up to 60% while shrinking by 1-k²; with scale 1 at k=0.5 it is
            // 0.035*1.3*0.75 ≈ 0.034, and it reaches 0 at k=1.
            float size = PuffSize * _scale * (1f + 0.6f * k) * (1f - k * k);

            for (var i = 0; i < Bits; i++)
            {
                // Each cube travels along its direction up to PuffSpread*scale and drifts up by
                // 0.02*scale over the puff.
                _bits[i].localPosition = _origin + _dirs[i] * (PuffSpread * _scale * ease)
                    + Vector3.up * (0.02f * _scale * k);
                _bits[i].localRotation = Quaternion.Euler(_spin[i] + 200f * k,
                    _spin[i] * 0.5f, _spin[i] * 0.3f + 120f * k);
                // The 0.0001 floor keeps the scale above zero once size reaches 0.
                _bits[i].localScale = Vector3.one * Mathf.Max(size, 0.0001f);
            }

            // The flash shrinks to nothing over FlashTime (0.06 s of the 0.24 s puff) and is
            // switched off then, while the cubes keep moving.
            float f = Mathf.Clamp01(t / FlashTime);
            _flash.localPosition = _origin;
            _flash.localScale = Vector3.one * Mathf.Max(FlashSize * _scale * (1f - f), 0.0001f);
            if (f >= 1f && _flash.gameObject.activeSelf) _flash.gameObject.SetActive(false);
        }

        private static void Hide()
        {
            _start = -1f;
            for (var i = 0; i < Bits; i++) _bits[i].gameObject.SetActive(false);
            _flash.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reuses the holder when it already sits under the same frame and only updates its layer;
        /// otherwise it destroys the holder and builds a new one. The materials are created once
        /// and kept across rebuilds.
        /// </summary>
        private static bool Ensure(Transform frame, int layer)
        {
            if (_holder != null && _holder.transform.parent == frame)
            {
                if (_holder.layer != layer) SetLayer(layer);
                return true;
            }
            if (_holder != null) UnityEngine.Object.Destroy(_holder);

            Material dust = _dustMaterial ??= MakeMaterial("Universal Render Pipeline/Lit", Dust, "AWEWhipDust");
            Material flash = _flashMaterial ??= MakeMaterial("Universal Render Pipeline/Unlit", FlashColor, "AWEWhipFlash");
            // A null material means neither the named shader nor the fallback was found; _failed
            // then blocks every later puff.
            if (dust == null || flash == null)
            {
                Core.Log?.Warning("[Whip] puff: no material for the dust, the crack stays without it.");
                _failed = true;
                return false;
            }

            _holder = new GameObject("AWEWhipFx");
            // With worldPositionStays false the holder sits at the frame's origin, so the cubes'
            // local positions, and the tip kept in _origin, are in the frame's space.
            _holder.transform.SetParent(frame, false);

            _bits = new Transform[Bits];
            _dirs = new Vector3[Bits];
            _spin = new float[Bits];
            for (var i = 0; i < Bits; i++)
                _bits[i] = Part(PrimitiveType.Cube, "AWEWhipDust" + i, dust);
            _flash = Part(PrimitiveType.Sphere, "AWEWhipFlash", flash);
            SetLayer(layer);

            Core.Log?.Msg("[Whip] dust puff built: " + Bits + " cubes and a flash under the camera.");
            return true;
        }

        /// <summary>
        /// Builds a primitive without collider or shadows, parented to the holder and left inactive
        /// until Puff. It needs _holder to be set already.
        /// </summary>
        private static Transform Part(PrimitiveType type, string name, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            go.transform.SetParent(_holder.transform, false);
            go.SetActive(false);
            return go.transform;
        }

        /// <summary>
        /// Sets the layer on the holder and its direct children only.
        /// </summary>
        private static void SetLayer(int layer)
        {
            _holder.layer = layer;
            for (var i = 0; i < _holder.transform.childCount; i++)
                _holder.transform.GetChild(i).gameObject.layer = layer;
        }

        /// <summary>
        /// Looks up the named shader, falls back to Sprites/Default, and returns null if both are
        /// missing. The colour is set through _BaseColor when present and also through the main
        /// colour. DontUnloadUnusedAsset keeps the cached material from being unloaded.
        /// </summary>
        private static Material MakeMaterial(string shaderName, Color color, string name)
        {
            Shader shader = null;
            try { shader = Shader.Find(shaderName); }
            catch (System.Exception ex) { Core.Caught("whip: find shader " + shaderName, ex); }
            if (shader == null)
            {
                Core.Log?.Warning("[Whip] shader '" + shaderName + "' not found, the puff uses Sprites/Default.");
                shader = Shader.Find("Sprites/Default");
            }
            if (shader == null) return null;

            var m = new Material(shader) { name = name };
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            m.color = color;
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
            return m;
        }
    }
}
