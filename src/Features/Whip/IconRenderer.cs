using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Whip
{
    /// <summary>
    /// The icon the whips show: one render of the whip model, to one sprite, once per session.
    ///
    /// <para>
    /// The render happens off-screen, far away: a throw-away camera is aimed at a clone of
    /// the model, into a render texture. The clone, the camera rig and the render texture are
    /// destroyed on the way out.
    /// </para>
    ///
    /// <para>
    /// The texture and sprite that outlive the method carry
    /// <see cref="HideFlags.HideAndDontSave"/>, so they are not unloaded as unused assets.
    /// </para>
    /// </summary>
    internal static class IconRenderer
    {
        /// <summary>The width and height of the icon in pixels.</summary>
        private const int Size = 256;

        /// <summary>
        /// Far from the scene. The camera's culling mask and the lights' masks select this clone
        /// only by its layer.
        /// </summary>
        private static readonly Vector3 Nowhere = new Vector3(0, -10000f, 0);

        /// <summary>
        /// The same layer must be set on the clone, the camera's culling mask and both lights.
        /// </summary>
        private const int Layer = 31;

        private static Sprite _cached;

        /// <summary>
        /// The icon, rendered from <paramref name="model"/> the first time a model with
        /// renderers is given, and cached from then on. A model without renderers caches
        /// nothing, so the next call tries again.
        /// </summary>
        /// <returns>The render, or null to fall back to a vanilla sprite.</returns>
        internal static Sprite Render(GameObject model)
        {
            if (_cached != null)
            {
                return _cached;
            }

            if (model == null)
            {
                return null;
            }

            GameObject subject = null;
            GameObject rig = null;
            RenderTexture target = null;
            // ReadPixels reads from the active render texture, so the caller's texture is saved
            // here and put back in finally.
            var before = RenderTexture.active;
            try
            {
                // The source model is read, never modified.
                subject = Object.Instantiate(model);
                subject.name = "AWEWhipIconSubject";
                subject.transform.position = Nowhere;
                subject.transform.rotation = Quaternion.identity;
                subject.transform.localScale = Vector3.one;
                subject.SetActive(true);
                SetLayerRecursively(subject.transform, Layer);
                // Bounds are taken after the move, so they lie around Nowhere, where the camera is
                // placed.
                if (!TryBounds(subject.transform, out var bounds))
                {
                    // No renderers anywhere: nothing to frame (and nothing worth caching).
                    return null;
                }

                rig = new GameObject("AWEWhipIconRig");
                rig.transform.position = Nowhere;

                // Seen from above and to the side.
                var look = Quaternion.Euler(72f, 35f, 0);
                var toEye = look * Vector3.forward;

                var camGo = new GameObject("AWEWhipIconCamera");
                camGo.transform.SetParent(rig.transform, false);
                // Example: extents magnitude 0.5 puts the eye 3 units back along the view axis.
                // The far plane of 0.5 * 8 + 10 = 14 covers it with room to spare.
                camGo.transform.position = bounds.center - toEye * (bounds.extents.magnitude * 4f + 1f);
                camGo.transform.rotation = look;
                var cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                // A zero-alpha clear leaves the area around the model transparent in the ARGB32
                // icon.
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.cullingMask = 1 << Layer;
                cam.orthographic = true;
                // 12% margin. Example: projected radius 0.4 gives a half height of 0.448.
                cam.orthographicSize = ProjectedRadius(bounds, look) * 1.12f;
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = bounds.extents.magnitude * 8f + 10f;
                // Disabled so it draws only on the explicit Render call below, not every frame.
                cam.enabled = false;
                cam.allowHDR = false;
                cam.allowMSAA = false;

                // Two shadowless lights aimed relative to the camera: a key light and a
                // weaker fill from the other side.
                AddLight(rig.transform, look * Quaternion.Euler(25f, -30f, 0), 1.35f);
                AddLight(rig.transform, look * Quaternion.Euler(-15f, 140f, 0), 0.55f);

                target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32)
                {
                    antiAliasing = 8
                };
                target.Create();
                cam.targetTexture = target;
                cam.Render();

                RenderTexture.active = target;
                var tex = new Texture2D(Size, Size, TextureFormat.ARGB32, false)
                {
                    name = "AWEWhipIcon",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Copies the render into a Texture2D that outlives the method, so the render
                // texture can be released afterwards.
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
                // Uploads the read pixels so the sprite shows them.
                tex.Apply();

                // Centre pivot, 100 pixels per unit.
                _cached = Sprite.Create(tex, new Rect(0, 0, Size, Size),
                    new Vector2(0.5f, 0.5f), 100f);
                if (_cached != null)
                {
                    _cached.hideFlags = HideFlags.HideAndDontSave;
                }

                Core.Log?.Msg("[Icon] item icon rendered from the whip model (" + Size + "px).");
                return _cached;
            }
            catch (System.Exception e)
            {
                Core.Log?.Warning("[Icon] could not render the item icon, falling back to a vanilla sprite: "
                                  + e.Message);
                return null;
            }
            finally
            {
                // Put back before the target is released, so the active texture is never one that
                // has been destroyed.
                RenderTexture.active = before;
                try
                {
                    if (target != null)
                    {
                        target.Release();
                        Object.Destroy(target);
                    }
                }
                catch (System.Exception e) { Core.Caught("whip IconRenderer line 110", e); }

                try
                {
                    if (subject != null)
                    {
                        Object.Destroy(subject);
                    }
                }
                catch (System.Exception e) { Core.Caught("whip IconRenderer line 111", e); }

                try
                {
                    if (rig != null)
                    {
                        Object.Destroy(rig);
                    }
                }
                catch (System.Exception e) { Core.Caught("whip IconRenderer line 112", e); }
            }
        }

        private static void AddLight(Transform parent, Quaternion rotation, float intensity)
        {
            var go = new GameObject("AWEWhipIconLight");
            go.transform.SetParent(parent, false);
            go.transform.rotation = rotation;
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.cullingMask = 1 << Layer;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// The camera-plane half extent of the bounds viewed along <paramref name="look"/>:
        /// the extents projected onto the view right and up axes, summed per axis - an
        /// over-estimate for a tilted box, which only means a little slack.
        /// </summary>
        private static float ProjectedRadius(Bounds b, Quaternion look)
        {
            var e = b.extents;
            var right = look * Vector3.right;
            var up = look * Vector3.up;
            // Example: right = (1, 0, 0) and extents (0.2, 0.1, 0.3) give absR = 0.2.
            var absR = Mathf.Abs(right.x) * e.x + Mathf.Abs(right.y) * e.y + Mathf.Abs(right.z) * e.z;
            var absU = Mathf.Abs(up.x) * e.x + Mathf.Abs(up.y) * e.y + Mathf.Abs(up.z) * e.z;
            // The 0.01 floor keeps orthographicSize positive for a model with flat or zero bounds.
            return Mathf.Max(0.01f, Mathf.Max(absR, absU));
        }

        /// <summary>The union of the world bounds of every renderer under the subject.</summary>
        private static bool TryBounds(Transform root, out Bounds bounds)
        {
            bounds = new Bounds();
            var any = false;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                // The first renderer seeds the union. Starting from the default Bounds would pull
                // the world origin into the box.
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            return any;
        }

        private static void SetLayerRecursively(Transform t, int layer)
        {
            if (t == null)
            {
                return;
            }

            t.gameObject.layer = layer;
            for (var i = 0; i < t.childCount; i++)
            {
                SetLayerRecursively(t.GetChild(i), layer);
            }
        }
    }
}
