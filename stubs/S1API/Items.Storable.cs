// Stand-in for S1API's storable items (S1API.Items.Storable): the builder of a storable item definition.
using UnityEngine;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;

namespace S1API.Items.Storable
{
    /// <summary>Collects the values set; Build makes the definition and registers it with the item manager.</summary>
    public sealed class StorableItemDefinitionBuilder
    {
        public string ID, Name, Description;
        public ItemCategory Category;
        public int StackLimit = 10;
        public float BasePurchasePrice, ResellMultiplier;
        public LegalStatus LegalStatus;
        public Sprite Icon;
        public Equippable Equippable;
        public GameObject StoredItem;

        public StorableItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            ID = id; Name = name; Description = description; Category = category;
            return this;
        }

        public StorableItemDefinitionBuilder WithStackLimit(int limit) { StackLimit = limit; return this; }

        public StorableItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier)
        {
            BasePurchasePrice = basePurchasePrice; ResellMultiplier = resellMultiplier;
            return this;
        }

        public StorableItemDefinitionBuilder WithLegalStatus(LegalStatus status) { LegalStatus = status; return this; }

        public StorableItemDefinitionBuilder WithIcon(Sprite icon) { Icon = icon; return this; }

        public StorableItemDefinitionBuilder WithEquippable(Equippable equippable) { Equippable = equippable; return this; }

        public StorableItemDefinitionBuilder WithStoredItem(GameObject storedItem) { StoredItem = storedItem; return this; }

        public StorableItemDefinition Build()
        {
            // Build drops Description, Category, ResellMultiplier and LegalStatus in this stub,
            // whereas S1API's builder sets them on the definition it makes.
            var definition = new StorableItemDefinition
            {
                ID = ID,
                Name = Name,
                Icon = Icon,
                StackLimit = StackLimit,
                BasePurchasePrice = BasePurchasePrice,
                Equippable = Equippable,
                StoredItem = StoredItem != null ? StoredItem.GetComponent<Il2CppScheduleOne.Storage.StoredItem>() : null,
            };
            ItemManager.Register(definition);
            return definition;
        }
    }
}
