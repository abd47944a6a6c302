using System;
using ActuallyWorkingEmployees.Config;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;

namespace ActuallyWorkingEmployees.Features.Whip;

/// <summary>
/// Puts the whip on sale in the hardware store, at the price option.
/// </summary>
internal static class WhipShop
{
    private const string ShopCode = "hardware_store";

    // The store the whip was listed in this session; a new world has new shops.
    private static ShopInterface _shop;

    internal static void ResetSession() => _shop = null;

    internal static void EnsureListed()
    {
        if (!WhipItem.Available) return;
        try
        {
            var def = Registry.GetItem(WhipItem.Id)?.TryCast<StorableItemDefinition>();
            if (def == null) return;
            // The price follows the option, also when it changes after listing; on a guest the host's value.
            int price = int.TryParse(Options.WhipPrice.HostValueText, out var hostPrice) ? hostPrice : Options.WhipPrice.Value;
            def.BasePurchasePrice = price;
            if (_shop != null && _shop.Listings.Exists(l => l.Item != null && l.Item.ID == WhipItem.Id)) return;

            _shop = null;
            foreach (var shop in ShopInterface.AllShops)
                if (shop != null && shop.ShopCode == ShopCode) { _shop = shop; break; }
            if (_shop == null)
            {
                Core.InfoOnce("whip shop", "[Whip] no hardware store yet; the whip is not for sale.");
                return;
            }
            if (!_shop.Listings.Exists(l => l.Item != null && l.Item.ID == WhipItem.Id))
                _shop.Listings.Add(new ShopListing { name = def.Name, Item = def });
            Core.Log?.Msg($"[Whip] for sale in '{ShopCode}' at ${price}.");
        }
        catch (Exception ex) { Core.Caught("whip: list in the shop", ex); }
    }
}
