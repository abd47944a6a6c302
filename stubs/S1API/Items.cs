// Stand-in for S1API's items (S1API.Items): the item manager and the builders that create item definitions.
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using S1API.Items.Storable;

namespace S1API.Items
{
    public enum ItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }

    public enum LegalStatus { Legal, ControlledSubstance, LowSeverityDrug, ModerateSeverityDrug, HighSeverityDrug }

    public enum AvatarHand { Left, Right }

    /// <summary>Item definitions by ID: the ones built here, then the game's registry. A definition built here goes into
    /// the game's registry once one is up, also when the registry came later.</summary>
    public static class ItemManager
    {
        private static readonly Dictionary<string, ItemDefinition> _definitions = new Dictionary<string, ItemDefinition>();

        public static void Register(ItemDefinition definition)
        {
            _definitions[definition.ID] = definition;
            AddToRegistry(definition);
        }

        public static ItemDefinition GetDefinition(string id)
        {
            if (id != null && _definitions.TryGetValue(id, out var definition)) return AddToRegistry(definition);
            return Registry.GetItem(id);
        }

        private static ItemDefinition AddToRegistry(ItemDefinition definition)
        {
            var registry = Registry.Instance;
            if (registry != null && Registry.GetItem(definition.ID) == null) registry.ItemRegistry.Add(definition);
            return definition;
        }
    }

    public static class ItemCreator
    {
        public static StorableItemDefinitionBuilder CreateBuilder() => new StorableItemDefinitionBuilder();

        public static EquippableBuilder CreateEquippableBuilder() => new EquippableBuilder();
    }

    /// <summary>Builds a held item: a viewmodel equippable on a new object, with the values set on it.</summary>
    public sealed class EquippableBuilder
    {
        private Equippable_AvatarViewmodel _equippable;

        /// <summary>The avatar hand the held item goes in.</summary>
        public AvatarHand Hand = AvatarHand.Right;

        public EquippableBuilder CreateViewmodelEquippable(string name)
        {
            _equippable = new GameObject(name).AddComponent<Equippable_AvatarViewmodel>();
            return this;
        }

        public EquippableBuilder WithViewmodelTransform(Vector3 position, Vector3 eulerAngles, Vector3 scale)
        {
            _equippable.localPosition = position;
            _equippable.localEulerAngles = eulerAngles;
            _equippable.localScale = scale;
            return this;
        }

        public EquippableBuilder WithInteraction(bool canInteract, bool canPickUp)
        {
            _equippable.CanInteractWhenEquipped = canInteract;
            _equippable.CanPickUpWhenEquipped = canPickUp;
            return this;
        }

        public EquippableBuilder WithAvatarEquippable(string assetPath, AvatarHand hand, string animationTrigger)
        {
            _equippable.AvatarEquippable = assetPath;
            Hand = hand;
            _equippable.EquipTrigger = animationTrigger;
            return this;
        }

        public Equippable Build() => _equippable;
    }
}
