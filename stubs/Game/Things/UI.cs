// Stand-in for the game's screens (Il2CppScheduleOne.UI.*): the route list and the clipboard's packager page holding it,
// station screens, shops and notifications.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.UI.Management
{
    public class RouteEntryUI : MonoBehaviour
    {
        public AdvancedTransitRoute AssignedRoute;
        public UnityEvent onDeleteClicked = new UnityEvent();

        public void AssignRoute(AdvancedTransitRoute route)
        {
            AssignedRoute = route;
            gameObject.SetActive(route != null);
        }
    }

    public partial class RouteListFieldUI : MonoBehaviour
    {
        public List<RouteListField> Fields = new List<RouteListField>();
        public Il2CppReferenceArray<RouteEntryUI> RouteEntries = new RouteEntryUI[0];
        public RectTransform AddButton;

        /// <summary>Wires each row's delete button, then shows the first field's routes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            foreach (var entry in RouteEntries)
            {
                var row = entry;
                row.onDeleteClicked.AddListener((UnityAction)(System.Action)(() => EntryDeleteClicked(row)));
            }
            if (Fields.Count > 0) Refresh(Fields[0].Routes);
        }

        /// <summary>Rebuilds the rows from the routes, up to the field's MaxRoutes; the add button shows while room is left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh(List<AdvancedTransitRoute> newVal)
        {
            int max = Fields.Count > 0 ? Fields[0].MaxRoutes : RouteEntries.Length;
            for (int i = 0; i < RouteEntries.Length; i++)
                RouteEntries[i].AssignRoute(newVal != null && i < newVal.Count && i < max ? newVal[i] : null);
            if (AddButton != null) AddButton.gameObject.SetActive(newVal == null || newVal.Count < max);
        }

        /// <summary>Removes the row's route from every field and shows the rest.</summary>
        public void EntryDeleteClicked(RouteEntryUI entry)
        {
            foreach (var field in Fields) field.Routes.Remove(entry.AssignedRoute);
            if (Fields.Count > 0) Refresh(Fields[0].Routes);
        }
    }

    /// <summary>The clipboard's page for a packager: a masked card holding the route list.</summary>
    public class PackagerConfigPanel : MonoBehaviour
    {
        public RouteListFieldUI RouteListUI;

        /// <summary>
        /// Opens the page as the player opens the clipboard on a packager: the route list with five rows and an Add
        /// button under a content object, in the masked card, bound to the configuration's route field, then started.
        /// </summary>
        public static PackagerConfigPanel Open(PackagerConfiguration configuration)
        {
            var page = Child("Packager page", null, 300f).gameObject.AddComponent<PackagerConfigPanel>();
            page.gameObject.AddComponent<Mask>();
            var ui = page.RouteListUI = Child("Routes", page.transform, 300f).gameObject.AddComponent<RouteListFieldUI>();
            var contents = Child("Contents", ui.transform, 0f);
            contents.anchorMin = contents.anchorMax = contents.pivot = new Vector2(0.5f, 1f);
            contents.anchoredPosition = Vector2.zero;
            contents.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 4f;
            contents.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var rows = new RouteEntryUI[5];
            for (int i = 0; i < rows.Length; i++) rows[i] = Child("Entry", contents, 30f).gameObject.AddComponent<RouteEntryUI>();
            ui.RouteEntries = rows;
            ui.AddButton = Child("Add", contents, 30f);
            ui.Fields.Add(configuration.Routes);
            ui.Start();
            return page;
        }

        static RectTransform Child(string name, Transform parent, float height)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = new Vector2(360f, height);
            return rect;
        }
    }
}

namespace Il2CppScheduleOne.UI.Stations
{
    public partial class DryingOperationUI : MonoBehaviour
    {
        public DryingOperation AssignedOperation;
        public float _dryMultiplier = 1f;
        public float TimeLeft;

        /// <summary>Shows the minutes left of the operation at the rack's rate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePosition()
        {
            if (AssignedOperation == null || _dryMultiplier <= 0f) return;
            TimeLeft = System.Math.Max(0f, (DryingRack.DryTime - AssignedOperation.Time) / _dryMultiplier);
        }
    }

    public class DryingRackInterface : Singleton<DryingRackInterface>
    {
        public DryingRack Rack;
    }

    public class ChemistryStationInterface : Singleton<ChemistryStationInterface>
    {
        public List<StationRecipe> Recipes = new List<StationRecipe>();
        public List<StationRecipeEntry> recipeEntries = new List<StationRecipeEntry>();
    }

    public class StationRecipeEntry : MonoBehaviour
    {
        public StationRecipe Recipe;

        public void AssignRecipe(StationRecipe recipe) => Recipe = recipe;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopListing : Il2CppSystem.Object
    {
        public string name = "";
        public StorableItemDefinition Item;
    }

    public class ShopInterface : MonoBehaviour
    {
        public static List<ShopInterface> AllShops = new List<ShopInterface>();
        public string ShopCode = "";
        public List<ShopListing> Listings = new List<ShopListing>();

        /// <summary>Buys one of the listing's item: it goes into the local player's inventory, if there is room.</summary>
        public bool Purchase(ShopListing listing)
        {
            var inventory = PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            return Listings.Contains(listing) && inventory != null
                && inventory.AddItemToInventory(new ItemInstance { Definition = listing.Item, Quantity = 1 });
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public RectTransform EntryContainer;
        public List<string> Sent = new List<string>();

        /// <summary>Adds a notification entry: a box ("Container") holding the title and the subtitle ("Title", "Subtitle").</summary>
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            Sent.Add(title + ": " + subtitle);
            if (EntryContainer == null) return;
            var entry = new GameObject(title, typeof(RectTransform));
            entry.transform.SetParent(EntryContainer, false);
            var box = new GameObject("Container", typeof(RectTransform));
            box.transform.SetParent(entry.transform, false);
            foreach (var (name, text) in new[] { ("Title", title), ("Subtitle", subtitle) })
            {
                var label = new GameObject(name, typeof(RectTransform));
                label.transform.SetParent(box.transform, false);
                label.AddComponent<Il2CppTMPro.TextMeshProUGUI>().text = text;
            }
        }
    }
}
