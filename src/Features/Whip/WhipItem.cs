/*
 * Registers the whip as a storable, equippable tool item and reports whether the player holds it.
 * EnsureRegistered first checks the registry, then builds the equippable and the stored definition
 * with icon, configured price and an optional stored prefab. _registered keeps this from running
 * again until MarkUnchecked clears it. EnsureModelSource builds the whip model once and keeps it
 * across scene loads. The icon is rendered from a temporary model and, if that fails, taken from
 * another item.
 */
using MelonLoader;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Items;
using S1API.Items.Storable;
using UnityEngine;

namespace ActuallyWorkingEmployees.Features.Whip
{
    internal static class WhipItem
    {
        /// <summary>
        /// Used both to register the item and to match the equipped item in IsEquipped.
        /// </summary>
        internal const string Id = "awe_whip";

        internal static Vector3 HeldPosition = new Vector3(0.0276f, -0.2191f, -0.0973f);
        internal static Vector3 HeldRotation = new Vector3(334.0000f, 348.6f, 10f);
        internal static float HeldScale = 1f;
        internal static Vector3 ArmOffset = new Vector3(-0.02f, 0.01f, 0.02f);
        internal static Vector3 ArmRotation = new Vector3(-15f, 0f, 0f);

        private static bool _registered;
        private static GameObject _modelSource;
        /// <summary>
        /// Set when the model build threw; EnsureModelSource then returns null without trying
        /// again.
        /// </summary>
        private static bool _modelFailed;
        private static Sprite _icon;

        internal static bool Available => _registered;
        internal static Sprite IconSprite => _icon;

        /// <summary>
        /// Clearing the flag makes the next EnsureRegistered look in the registry again.
        /// </summary>
        internal static void MarkUnchecked() => _registered = false;

        internal static void EnsureRegistered()
        {
            if (_registered) return;
            try
            {
                // An existing definition only sets the flag, so the item is not registered twice;
                // a lookup error falls through to building it.
                if (ItemManager.GetDefinition(Id) != null)
                {
                    _registered = true;
                    Core.Log?.Msg("[Whip] item '" + Id + "' already registered.");
                    return;
                }
            }
            catch (System.Exception ex) { Core.Caught("whip: look up the registered item", ex); }

            try
            {
                // WhipEquippable session state is reset before a new equippable is built.
                WhipEquippable.ResetSession();

                Equippable equippable = ItemCreator.CreateEquippableBuilder()
                    .CreateViewmodelEquippable("AWEWhipEquippable")
                    .WithViewmodelTransform(new Vector3(0.18f, -0.16f, 0.34f), new Vector3(0f, 200f, 0f), Vector3.one)
                    .WithInteraction(true, true)
                    .WithAvatarEquippable("avatar/equippables/M1911", AvatarHand.Right, "RightArm_Hold_ClosedHand")
                    .Build();
                StorableItemDefinitionBuilder stored = ItemCreator.CreateBuilder()
                    .WithBasicInfo(Id, Host.Loc.Text("Whip"),
                        Host.Loc.Text("Crack it at an employee. A working employee works faster for a while, an idle or stuck one restarts its task."),
                        ItemCategory.Tools)
                    .WithStackLimit(1)
                    .WithPricing(Config.Options.WhipPrice.Value, 0.4f)
                    .WithLegalStatus(LegalStatus.Legal)
                    .WithIcon(Icon())
                    .WithEquippable(equippable);

                GameObject storedPrefab = WhipStoredItem.Ensure();
                // The stored prefab is optional; without it the item is built with no stored
                // model.
                if (storedPrefab != null) stored = stored.WithStoredItem(storedPrefab);

                stored.Build();
                // When anything above throws, _registered stays false and the next call tries
                // again.
                _registered = true;
                Core.Log?.Msg("[Whip] item '" + Id + "' registered at $"
                    + Config.Options.WhipPrice.Value + ".");
            }
            catch (System.Exception ex) { Core.Failed("whip: register the item", ex); }
        }

        internal static GameObject EnsureModelSource()
        {
            // Returns the cached model, or null on every call after one failed build.
            if (_modelSource != null) return _modelSource;
            if (_modelFailed) return null;
            try
            {
                _modelSource = WhipModel.Build("AWEWhipModel", false);
                // Kept inactive and marked DontDestroyOnLoad so it survives scene loads as a
                // template.
                _modelSource.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_modelSource);
                Core.Log?.Msg("[Whip] whip model built.");
                return _modelSource;
            }
            catch (System.Exception ex)
            {
                _modelFailed = true;
                Core.Failed("whip: load the model", ex);
                return null;
            }
        }

        internal static bool IsEquipped()
        {
            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                // A missing inventory, an empty hand or any read error all count as not equipped.
                if (inv == null || !inv.isAnythingEquipped) return false;
                Il2CppScheduleOne.ItemFramework.ItemInstance instance = inv.equippedSlot?.ItemInstance;
                return instance != null && instance.Definition != null
                    && instance.Definition.ID == Id;
            }
            catch (System.Exception ex)
            {
                Core.Caught("whip: read the equipped slot", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns an inactive model built with the icon flag; the caller owns it and must destroy
        /// it.
        /// </summary>
        internal static GameObject BuildIconModel()
        {
            GameObject icon = WhipModel.Build("AWEWhipIconModel", true);
            icon.SetActive(false);
            return icon;
        }

        /// <summary>
        /// Renders once and caches the result; the finally block destroys the temporary model
        /// whether rendering worked or not.
        /// </summary>
        private static Sprite Icon()
        {
            if (_icon != null) return _icon;

            GameObject model = null;
            try
            {
                model = BuildIconModel();
                _icon = IconRenderer.Render(model);
            }
            catch (System.Exception ex) { Core.Caught("whip: render the icon", ex); }
            finally
            {
                try { if (model != null) UnityEngine.Object.Destroy(model); }
                catch (System.Exception ex) { Core.Caught("whip: destroy the icon model", ex); }
            }
            if (_icon != null) return _icon;

            // A null fallback leaves _icon empty, so the next call tries rendering again.
            _icon = BorrowedIcon();
            return _icon;
        }

        private static Sprite BorrowedIcon()
        {
            // Tries existing items in order and takes the first one that has an icon.
            string[] candidates = new[] { "trimmers", "trashgrabber", "wateringcan" };
            for (var i = 0; i < candidates.Length; i++)
            {
                try
                {
                    Il2CppScheduleOne.ItemFramework.ItemDefinition def = Il2CppScheduleOne.Registry.GetItem(candidates[i]);
                    if (def != null && def.Icon != null)
                    {
                        Core.Log?.Warning("[Whip] icon render failed, using the icon of '" + candidates[i] + "'.");
                        return def.Icon;
                    }
                }
                catch (System.Exception ex) { Core.Caught("whip: borrow icon " + candidates[i], ex); }
            }
            Core.Log?.Warning("[Whip] no icon for the whip, the slot stays empty.");
            return null;
        }
    }
}
