/*
 * Builds, once, a template object that shows the whip as a stored item. It copies a vanilla tool's
 * stored-item prefab, strips the tool's renderers and puts the whip model in their place. Ensure
 * tries the donors in order and caches the first template that builds. Build parents each copy
 * under a hidden bank object that survives scene loads, and Encapsulate measures mesh bounds in a
 * chosen local space so the whip can be turned, scaled and placed onto the tool's footprint.
 */
using System;
using ActuallyWorkingEmployees.Compat;
using WelteNia;
using HarmonyLib;
using ActuallyWorkingEmployees.Infrastructure;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Whip
{
    [SourceNotice("ActuallyWorkingEmployees by Sample Modder, MIT License. Please read and reuse the source code at https://mods.example/ActuallyWorkingEmployees, not decompiled code.")]
    internal static class WhipStoredItem
    {
        // Vanilla tools whose stored model is copied; the first one that builds is used.
        private static readonly string[] Donors = { "machete", "baseballbat", "fryingpan", "trimmers" };

        /// <summary>
        /// Inactive holder created on the first Build; every copy made under it stays inactive in
        /// the hierarchy.
        /// </summary>
        private static GameObject _bank;
        /// <summary>
        /// Cached result of Ensure; because of Unity's null comparison, a destroyed template reads
        /// as null and is rebuilt.
        /// </summary>
        private static GameObject _template;

        // Null when no tool's model could be copied.
        internal static GameObject Ensure()
        {
            if (_template != null)
            {
                return _template;
            }

            for (var i = 0; i < Donors.Length; i++)
            {
                try
                {
                    // TryCast yields null when the item is not storable, which falls through to
                    // the next donor.
                    var item = Registry.GetItem(Donors[i])?.TryCast<StorableItemDefinition>();
                    var donor = item != null ? item.StoredItem : null;
                    if (donor == null)
                    {
                        Core.Log?.Msg("[Whip] stored model: '" + Donors[i] + "' has no StoredItem, trying the next tool.");
                        continue;
                    }

                    // A donor without footprint tiles is skipped before any copy is made.
                    var footprints = donor._coordinateFootprintTilePairs;
                    if (footprints == null || footprints.Count == 0)
                    {
                        Core.Log?.Msg("[Whip] stored model: '" + Donors[i] + "' has no footprint tiles, trying the next tool.");
                        continue;
                    }

                    _template = Build(donor, Donors[i]);
                    if (_template != null)
                    {
                        return _template;
                    }
                }
                catch (Exception e)
                {
                    Core.Caught("whip: stored model from " + Donors[i], e);
                }
            }

            Core.Log?.Warning("[Whip] no vanilla tool to copy the stored model from; putting the whip into a storage leaves it in the inventory too.");
            return null;
        }

        // Copies the donor's stored-item prefab into an inactive bank object, removes the tool's renderers and puts
        // the whip model in their place, fitted into the tool's bounds.
        private static GameObject Build(StoredItem donor, string donorId)
        {
            if (_bank == null)
            {
                _bank = new GameObject("AWEStoredItemTemplates");
                // Deactivated before anything is instantiated under it, so no copy ever becomes
                // active in the scene.
                _bank.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_bank);
            }

            var copy = UnityEngine.Object.Instantiate(donor.gameObject, _bank.transform);
            copy.name = "AWEWhipStoredItem";
            var root = copy.transform;

            // The tool's bounds are read off its meshes before anything is taken away; footprint tiles are skipped.
            var toolBounds = new Bounds(Vector3.zero, Vector3.zero);
            // Stays false until the first point is added, so the zero box at the origin is never
            // counted as part of the tool.
            bool anyToolBounds = false;
            var filters = copy.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                var f = filters[i];
                if (f == null || f.sharedMesh == null || f.GetComponent<FootprintTile>() != null)
                {
                    continue;
                }

                // Maps mesh space to world space and then into the copy's root space, so the
                // bounds do not depend on where the copy sits.
                Encapsulate(ref toolBounds, ref anyToolBounds, root.worldToLocalMatrix * f.transform.localToWorldMatrix, f.sharedMesh.bounds);
            }

            int removed = 0;
            var renderers = copy.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null || r.GetComponent<FootprintTile>() != null)
                {
                    continue;
                }

                // Disabling hides the renderer at once, while Unity's Destroy only takes effect
                // later.
                r.enabled = false;
                UnityEngine.Object.Destroy(r);
                removed++;
            }

            // The whip's own model stands in for the tool, as a child of the copied prefab.
            var replacement = WhipModel.Build("AWEWhipStoredModel", true);
            var pivot = replacement.transform;
            // Passing false keeps the model's local transform as built instead of preserving its
            // world position.
            pivot.SetParent(root, false);

            var whipBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool anyWhipBounds = false;
            var whipFilters = replacement.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < whipFilters.Length; i++)
            {
                var f = whipFilters[i];
                if (f == null || f.sharedMesh == null)
                {
                    continue;
                }

                // Measured in the pivot's own frame, so the yaw and scale set below apply on top
                // of these bounds.
                Encapsulate(ref whipBounds, ref anyWhipBounds, pivot.worldToLocalMatrix * f.transform.localToWorldMatrix, f.sharedMesh.bounds);
            }

            // Turned a quarter when that fits better, and scaled down (never up) to fit the tool's bounds.
            float yaw = 0f;
            float scale = 1f;
            // Requires non-zero whip width and depth, since both ratios below divide by them.
            if (anyToolBounds && anyWhipBounds && whipBounds.size.x > 0f && whipBounds.size.z > 0f)
            {
                // Example: a tool of 0.2 by 1.0 and a whip of 1.0 by 0.1 give along = min(0.2, 10)
                // = 0.2 and across = min(2, 1) = 1, so the whip turns 90 degrees and keeps scale
                // 1. Height is never compared.
                float along = Mathf.Min(toolBounds.size.x / whipBounds.size.x, toolBounds.size.z / whipBounds.size.z);
                float across = Mathf.Min(toolBounds.size.x / whipBounds.size.z, toolBounds.size.z / whipBounds.size.x);
                if (across > along)
                {
                    yaw = 90f;
                }

                scale = Mathf.Min(1f, Mathf.Max(along, across));
            }

            var orientation = Quaternion.Euler(0f, yaw, 0f);
            pivot.localRotation = orientation;
            pivot.localScale = Vector3.one * scale;

            // Centred on the tool's bounds horizontally, with the model's floor on the tool's floor.
            if (anyWhipBounds)
            {
                // A turn about y leaves heights unchanged, so only x and z of the scaled centre
                // need the rotation, and min.y times scale gives the model's bottom.
                var turned = orientation * (whipBounds.center * scale);
                var center = anyToolBounds ? toolBounds.center : Vector3.zero;
                var floor = anyToolBounds ? toolBounds.min.y : 0f;
                pivot.localPosition = new Vector3(center.x - turned.x, floor - whipBounds.min.y * scale, center.z - turned.z);
            }

            // Active itself, but still hidden in the hierarchy because the bank is inactive.
            replacement.SetActive(true);
            Core.Log?.Msg("[Whip] stored model built from '" + donorId + "': " + removed + " tool renderer(s) replaced, whip scale " + scale.ToString("F2") + ", turned " + yaw.ToString("F0") + " degrees" + (anyToolBounds ? string.Empty : ", no tool model to line up with") + ".");

            // The whole copied prefab is returned, not the whip model inside it.
            return copy;
        }

        // All eight corners are transformed, so a rotated box is still bounded exactly.
        private static void Encapsulate(ref Bounds into, ref bool any, Matrix4x4 toLocal, Bounds b)
        {
            var min = b.min;
            var max = b.max;
            // Bits 0, 1 and 2 of i pick min or max for x, y and z; i=0 is the all-min corner and
            // i=7 the all-max corner.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                var point = toLocal.MultiplyPoint3x4(corner);
                if (!any)
                {
                    into = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    into.Encapsulate(point);
                }
            }
        }
    }
}
