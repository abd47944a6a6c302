// Plays MelonLoader's part for the mod, and no more: creates the mod's MelonMod, applies every
// [HarmonyPatch] in its assembly, calls its lifecycle, loads the stand-in world and runs frames.
using System;
using ActuallyWorkingEmployees;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Example
{
    public static class GameHost
    {
        static Core _mod;

        /// <summary>Loads the mod once per process, as the loader does: create, patch, initialize.</summary>
        public static Core Start()
        {
            if (_mod != null) return _mod;
            _mod = MelonMod.Create<Core>("ActuallyWorkingEmployees");
            new Harmony("ActuallyWorkingEmployees").PatchAll(typeof(Core).Assembly);
            _mod.OnInitializeMelon();
            return _mod;
        }

        /// <summary>Loads the game's main scene.</summary>
        public static void EnterWorld() => Start().OnSceneWasLoaded(1, "Main");

        /// <summary>
        /// Builds a small world as a save load does: a property with a botanist, a chemist, a packager and a
        /// cleaner, a pot, a lab oven, a drying rack, a mixing station and routes between the stations.
        /// </summary>
        public static Il2CppScheduleOne.Property.Property LoadWorld()
        {
            Il2CppFishNet.InstanceFinder.IsServer = true;
            LoadPlayerAndStore();
            S1API.Lifecycle.GameLifecycle.RaisePreLoad();
            Il2CppScheduleOne.GameTime.TimeManager.Instance = new GameObject("TimeManager").AddComponent<Il2CppScheduleOne.GameTime.TimeManager>();
            Il2CppScheduleOne.Employees.EmployeeManager.Instance = new GameObject("EmployeeManager").AddComponent<Il2CppScheduleOne.Employees.EmployeeManager>();
            var prop = new GameObject("Barn").AddComponent<Il2CppScheduleOne.Property.Property>();
            prop.PropertyName = "Barn";
            prop.EmployeeIdlePoints = new[] { new GameObject("Idle 1").transform, new GameObject("Idle 2").transform };
            Il2CppScheduleOne.Property.Property.Properties.Add(prop);
            Il2CppScheduleOne.Property.Property.OwnedProperties.Add(prop);
            var pot = Place<Il2CppScheduleOne.ObjectScripts.Pot>(prop, "Pot");
            var oven = Place<Il2CppScheduleOne.ObjectScripts.LabOven>(prop, "Lab oven");
            var rack = Place<Il2CppScheduleOne.ObjectScripts.DryingRack>(prop, "Drying rack");
            var mixer = Place<Il2CppScheduleOne.ObjectScripts.MixingStation>(prop, "Mixing station");
            Hire<Il2CppScheduleOne.Employees.Botanist>(prop, "Botanist");
            Hire<Il2CppScheduleOne.Employees.Chemist>(prop, "Chemist");
            var packager = Hire<Il2CppScheduleOne.Employees.Packager>(prop, "Packager");
            Hire<Il2CppScheduleOne.Employees.Cleaner>(prop, "Cleaner");
            var routes = new Il2CppScheduleOne.Management.RouteListField { MaxRoutes = 5 };
            routes.Routes.Add(new Il2CppScheduleOne.Management.AdvancedTransitRoute(new Il2CppScheduleOne.Management.ITransitEntity { Name = pot.name }, new Il2CppScheduleOne.Management.ITransitEntity { Name = rack.name }));
            routes.Routes.Add(new Il2CppScheduleOne.Management.AdvancedTransitRoute(new Il2CppScheduleOne.Management.ITransitEntity { Name = mixer.name }, new Il2CppScheduleOne.Management.ITransitEntity { Name = oven.name }));
            packager.configuration = new Il2CppScheduleOne.Management.PackagerConfiguration { Routes = routes };
            return prop;
        }

        /// <summary>
        /// What the game gives besides the property: the item registry with a vanilla tool (a machete with its held
        /// arms setup, swing sound and stored model), the hardware store, and the local player with its first-person
        /// arms, camera, combat manager, inventory and notifications.
        /// </summary>
        public static void LoadPlayerAndStore()
        {
            var registry = Il2CppScheduleOne.Registry.Instance ??= new GameObject("Registry").AddComponent<Il2CppScheduleOne.Registry>();
            if (Il2CppScheduleOne.Registry.GetItem("machete") == null)
            {
                var prefabs = new GameObject("Item prefabs");
                prefabs.SetActive(false);
                var held = new GameObject("Machete_Equippable").AddComponent<Il2CppScheduleOne.Equipping.Equippable_MeleeWeapon>();
                held.transform.SetParent(prefabs.transform, false);
                held.AnimatorController = new RuntimeAnimatorController { name = "Machete" };
                held.EquipTrigger = "Machete";
                var whoosh = new GameObject("Whoosh");
                whoosh.transform.SetParent(held.transform, false);
                whoosh.AddComponent<AudioSource>();
                held.WhooshSound = whoosh.AddComponent<Il2CppScheduleOne.Audio.AudioSourceController>();
                var stored = new GameObject("Machete_Stored").AddComponent<Il2CppScheduleOne.Storage.StoredItem>();
                stored.transform.SetParent(prefabs.transform, false);
                var blade = GameObject.CreatePrimitive(PrimitiveType.Cube);
                blade.transform.SetParent(stored.transform, false);
                blade.transform.localScale = new Vector3(0.1f, 0.05f, 0.7f);
                var tile = new GameObject("Tile").AddComponent<Il2CppScheduleOne.Tiles.FootprintTile>();
                tile.transform.SetParent(stored.transform, false);
                stored._coordinateFootprintTilePairs.Add(new Il2CppScheduleOne.Building.CoordinateFootprintTilePair { footprintTile = tile });
                registry.ItemRegistry.Add(new Il2CppScheduleOne.ItemFramework.StorableItemDefinition { ID = "machete", Name = "Machete", StackLimit = 1, BasePurchasePrice = 50, Equippable = held, StoredItem = stored });
            }
            if (!Il2CppScheduleOne.UI.Shop.ShopInterface.AllShops.Exists(s => s.ShopCode == "hardware_store"))
            {
                var store = new GameObject("Hardware store").AddComponent<Il2CppScheduleOne.UI.Shop.ShopInterface>();
                store.ShopCode = "hardware_store";
                Il2CppScheduleOne.UI.Shop.ShopInterface.AllShops.Add(store);
            }

            // The player stands at the barn's door; its own layer is left out of melee hits, as the game's is.
            const int playerLayer = 6;
            var player = new GameObject("Player").AddComponent<Il2CppScheduleOne.PlayerScripts.Player>();
            player.gameObject.layer = playerLayer;
            player.transform.position = new Vector3(0f, 0f, -5f);
            player.CapCol = player.gameObject.AddComponent<CapsuleCollider>();
            Il2CppScheduleOne.PlayerScripts.Player.Local = player;
            var movement = Il2CppScheduleOne.PlayerScripts.PlayerMovement.Instance = player.gameObject.AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerMovement>();
            movement.Controller = player.gameObject.AddComponent<CharacterController>();
            var camera = Il2CppScheduleOne.PlayerScripts.PlayerCamera.Instance = new GameObject("Camera").AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerCamera>();
            camera.transform.SetParent(player.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera.Camera = camera.gameObject.AddComponent<Camera>();
            camera.Animator = camera.gameObject.AddComponent<Animator>();
            var arms = Il2CppScheduleOne.PlayerScripts.ViewmodelAvatar.Instance = new GameObject("Viewmodel avatar").AddComponent<Il2CppScheduleOne.PlayerScripts.ViewmodelAvatar>();
            arms.transform.SetParent(camera.transform, false);
            arms.Animator = arms.gameObject.AddComponent<Animator>();
            new GameObject("mixamorig:LeftShoulder").transform.SetParent(arms.transform, false);
            arms.RightHandContainer = new GameObject("RightHandContainer").transform;
            arms.RightHandContainer.SetParent(arms.transform, false);
            Il2CppScheduleOne.Combat.CombatManager.Instance = new GameObject("CombatManager").AddComponent<Il2CppScheduleOne.Combat.CombatManager>();
            Il2CppScheduleOne.Combat.CombatManager.Instance.MeleeLayerMask = ~(1 << playerLayer);
            var inventory = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance = player.gameObject.AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
            for (int i = 0; i < 8; i++) inventory.hotbarSlots.Add(new Il2CppScheduleOne.ItemFramework.ItemSlot());
            var notifications = Il2CppScheduleOne.UI.NotificationsManager.Instance = new GameObject("Notifications").AddComponent<Il2CppScheduleOne.UI.NotificationsManager>();
            notifications.EntryContainer = new GameObject("Entries", typeof(RectTransform)).GetComponent<RectTransform>();
        }

        static T Place<T>(Il2CppScheduleOne.Property.Property prop, string name) where T : Il2CppScheduleOne.EntityFramework.BuildableItem
        {
            var item = new GameObject(name).AddComponent<T>();
            prop.BuildableItems.Add(item);
            return item;
        }

        static T Hire<T>(Il2CppScheduleOne.Property.Property prop, string name) where T : Il2CppScheduleOne.Employees.Employee
        {
            var employee = new GameObject(name).AddComponent<T>();
            employee.AssignProperty(prop);
            Il2CppScheduleOne.Employees.EmployeeManager.Instance.AllEmployees.Add(employee);
            return employee;
        }

        public static void LeaveWorld() => Start().OnSceneWasUnloaded(1, "Main");

        /// <summary>Runs frames of the given length, each one calling the mod's OnUpdate.</summary>
        public static void Frames(int count, float dt = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Time.deltaTime = dt;
                UnityEngine.Time.time += dt;
                _mod.OnUpdate();
            }
        }
    }

    static class Program
    {
        static void Main()
        {
            MelonLogger.Written += Console.WriteLine;
            GameHost.Start();
            GameHost.LoadWorld();
            GameHost.EnterWorld();
            GameHost.Frames(50);
            GameHost.LeaveWorld();
        }
    }
}
