// Plays MelonLoader's part for the mod, and no more: creates the mod's MelonMod, applies every
// [HarmonyPatch] in its assembly, calls its lifecycle, loads the stand-in world and runs frames.
using System;
using ActuallyWorkingEmployees;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Drives the mod without the loader: Start creates, patches and initializes one Core,
    /// LoadWorld builds the property and its staff, EnterWorld and LeaveWorld raise the scene
    /// events, and Frames advances time and updates. Frames calls the stored mod directly, so Start
    /// must have run before it.
    /// </summary>
    public static class GameHost
    {
        /// <summary>
        /// Set once by Start and never cleared, so LeaveWorld and a later LoadWorld keep the same
        /// mod and its patches.
        /// </summary>
        static Core _mod;

        /// <summary>Loads the mod once per process, as the loader does: create, patch, initialize.</summary>
        public static Core Start()
        {
            // EnterWorld and LeaveWorld call Start every time; this return keeps them from
            // creating a second Core and running PatchAll over the same assembly again.
            if (_mod != null) return _mod;
            _mod = MelonMod.Create<Core>("ActuallyWorkingEmployees");
            // Each patch class's Prepare runs here. Awe_Sprinkler_ApplyWater_Patch, for one, asks
            // NativeMethods.AllowPatch whether its target's compiled body is still unclaimed.
            new Harmony("ActuallyWorkingEmployees").PatchAll(typeof(Core).Assembly);
            // Sets Core.Log, initializes the options and discovers the features; Core's logging
            // helpers write nothing until Log is set here.
            _mod.OnInitializeMelon();
            return _mod;
        }

        /// <summary>Loads the game's main scene.</summary>
        public static void EnterWorld() => Start().OnSceneWasLoaded(1, "Main");

        /// <summary>Opens the packager's route list as the player does, from the clipboard; the list has started.</summary>
        public static Il2CppScheduleOne.UI.Management.RouteListFieldUI OpenRouteList(Il2CppScheduleOne.Employees.Packager packager)
            => Il2CppScheduleOne.UI.Management.PackagerConfigPanel.Open(packager.configuration).RouteListUI;

        /// <summary>
        /// Builds a small world as a save load does: the game's sleep controller and lobby, a property with a
        /// botanist, a chemist, a packager and a cleaner hired from the role prefabs, a pot with a plant, a lab oven,
        /// a drying rack, a mixing station, a trash can and routes between the stations.
        /// </summary>
        public static Il2CppScheduleOne.Property.Property LoadWorld()
        {
            // The world is built as the server: the flag is set before any game component is
            // created.
            Il2CppFishNet.InstanceFinder.IsServer = true;
            // The registry, store and local player exist before the pre-load event; the time
            // manager, property and employees do not yet.
            LoadPlayerAndStore();
            S1API.Lifecycle.GameLifecycle.RaisePreLoad();
            // SprinklerCoverage reads the game minute from this TimeManager and counts it as zero
            // when none is set. A new manager is made on every call.
            Il2CppScheduleOne.GameTime.TimeManager.Instance = new GameObject("TimeManager").AddComponent<Il2CppScheduleOne.GameTime.TimeManager>();
            Il2CppScheduleOne.GameTime.SleepController.Instance = new GameObject("SleepController").AddComponent<Il2CppScheduleOne.GameTime.SleepController>();
            // Unlike the managers around it, an existing Lobby is kept; only the first load
            // creates one, backed by an in-memory lobby service.
            Il2CppScheduleOne.Networking.Lobby.Instance ??= new Il2CppScheduleOne.Networking.Lobby { _lobbyService = new Il2CppScheduleOne.Networking.MemoryLobbyService() };
            // A fresh employee manager each load, so AllEmployees starts empty. It must be set
            // before Hire, which adds to EmployeeManager.Instance.
            var manager = Il2CppScheduleOne.Employees.EmployeeManager.Instance = new GameObject("EmployeeManager").AddComponent<Il2CppScheduleOne.Employees.EmployeeManager>();
            // Wage and signing fee per role: botanist 200 and 1000, chemist 300 and 1500, packager
            // 200 and 1000, cleaner 100 and 500. Hire copies both values from these prefabs.
            manager.BotanistPrefab = Prefab<Il2CppScheduleOne.Employees.Botanist>(200, 1000);
            manager.ChemistPrefab = Prefab<Il2CppScheduleOne.Employees.Chemist>(300, 1500);
            manager.PackagerPrefab = Prefab<Il2CppScheduleOne.Employees.Packager>(200, 1000);
            manager.CleanerPrefab = Prefab<Il2CppScheduleOne.Employees.Cleaner>(100, 500);
            var prop = new GameObject("Barn").AddComponent<Il2CppScheduleOne.Property.Property>();
            prop.PropertyName = "Barn";
            // Two idle points at x = 2 and x = -2, both at z = -3, between the origin and the
            // player at z = -5.
            prop.EmployeeIdlePoints = new[] { new GameObject("Idle 1").transform, new GameObject("Idle 2").transform };
            prop.EmployeeIdlePoints[0].position = new Vector3(2f, 0f, -3f);
            prop.EmployeeIdlePoints[1].position = new Vector3(-2f, 0f, -3f);
            Il2CppScheduleOne.Property.Property.Properties.Add(prop);
            Il2CppScheduleOne.Property.Property.OwnedProperties.Add(prop);
            // Stations sit four units out on each axis: pot at +x, oven at +z, rack at -x, mixer
            // at -z. The trash can is at (4, 0, 4).
            var pot = Place<Il2CppScheduleOne.ObjectScripts.Pot>(prop, "Pot", new Vector3(4f, 0f, 0f));
            var oven = Place<Il2CppScheduleOne.ObjectScripts.LabOven>(prop, "Lab oven", new Vector3(0f, 0f, 4f));
            var rack = Place<Il2CppScheduleOne.ObjectScripts.DryingRack>(prop, "Drying rack", new Vector3(-4f, 0f, 0f));
            var mixer = Place<Il2CppScheduleOne.ObjectScripts.MixingStation>(prop, "Mixing station", new Vector3(0f, 0f, -4f));
            pot.Configuration = new Il2CppScheduleOne.Management.PotConfiguration();
            // The plant lives on the pot's own GameObject and yields the product with ID ogkush.
            pot.Plant = pot.gameObject.AddComponent<Il2CppScheduleOne.Growing.WeedPlant>();
            pot.Plant.Product = new Il2CppScheduleOne.ItemFramework.ItemDefinition { ID = "ogkush", Name = "OG Kush" };
            // Buds 0 through 3 are made harvestable at once, so the pot starts with four ready
            // buds.
            for (int bud = 0; bud < 4; bud++) pot.SetHarvestableActive_Server(bud, true);
            var bin = Place<Il2CppScheduleOne.ObjectScripts.TrashContainerItem>(prop, "Trash can", new Vector3(4f, 0f, 4f));
            // Each role's configuration is assigned after Hire returns, so it is set only after
            // AssignProperty has run.
            var botanist = Hire(prop, manager.BotanistPrefab, "Bea Grower", "Bed");
            botanist.configuration = new Il2CppScheduleOne.Management.BotanistConfiguration();
            // The botanist is given the one pot. The drying rack goes to no employee and appears
            // only as a route's destination.
            botanist.configuration.AssignedPots.Add(pot);
            var chemist = Hire(prop, manager.ChemistPrefab, "Carl Mixer", "Locker");
            chemist.configuration = new Il2CppScheduleOne.Management.ChemistConfiguration();
            // The chemist gets the oven and the mixing station; no cauldron is placed for the
            // cauldron behaviour Hire adds.
            chemist.configuration.LabOvens.Add(oven);
            chemist.configuration.MixStations.Add(mixer);
            var packager = Hire(prop, manager.PackagerPrefab, "Pia Boxer", "Bed");
            var cleaner = Hire(prop, manager.CleanerPrefab, "Cleo Sweep", "Locker");
            cleaner.configuration = new Il2CppScheduleOne.Management.CleanerConfiguration();
            cleaner.configuration.binItems.Add(bin);
            // The route list is capped at five, with two routes filled: pot to drying rack and
            // mixing station to lab oven. Both ends are cast to ITransitEntity, the interface
            // Place checks with TryCast before giving an item its access point.
            var routes = new Il2CppScheduleOne.Management.RouteListField { MaxRoutes = 5 };
            routes.Routes.Add(new Il2CppScheduleOne.Management.AdvancedTransitRoute(pot.Cast<Il2CppScheduleOne.Management.ITransitEntity>(), rack.Cast<Il2CppScheduleOne.Management.ITransitEntity>()));
            routes.Routes.Add(new Il2CppScheduleOne.Management.AdvancedTransitRoute(mixer.Cast<Il2CppScheduleOne.Management.ITransitEntity>(), oven.Cast<Il2CppScheduleOne.Management.ITransitEntity>()));
            // OpenRouteList later reaches this list through the packager's configuration.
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
            // The registry, machete and hardware store are made only when missing, so calling this
            // again adds no second copy. The player below is built on every call.
            var registry = Il2CppScheduleOne.Registry.Instance ??= new GameObject("Registry").AddComponent<Il2CppScheduleOne.Registry>();
            if (Il2CppScheduleOne.Registry.GetItem("machete") == null)
            {
                // The parent is inactive, so the held and stored models parented to it stay
                // inactive in the hierarchy.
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
                // The blade is a cube scaled to 0.1 by 0.05 by 0.7 under the stored item, which
                // also gets one footprint tile pair.
                var blade = GameObject.CreatePrimitive(PrimitiveType.Cube);
                blade.transform.SetParent(stored.transform, false);
                blade.transform.localScale = new Vector3(0.1f, 0.05f, 0.7f);
                var tile = new GameObject("Tile").AddComponent<Il2CppScheduleOne.Tiles.FootprintTile>();
                tile.transform.SetParent(stored.transform, false);
                stored._coordinateFootprintTilePairs.Add(new Il2CppScheduleOne.Building.CoordinateFootprintTilePair { footprintTile = tile });
                // Registered as a storable item that stacks to one and costs 50, pointing at both
                // models.
                registry.ItemRegistry.Add(new Il2CppScheduleOne.ItemFramework.StorableItemDefinition { ID = "machete", Name = "Machete", StackLimit = 1, BasePurchasePrice = 50, Equippable = held, StoredItem = stored });
            }
            // Checked by shop code, so a store from an earlier call is reused.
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
            // Player.Local and the singletons below are replaced on each call, pointing at the
            // newest player.
            Il2CppScheduleOne.PlayerScripts.Player.Local = player;
            var movement = Il2CppScheduleOne.PlayerScripts.PlayerMovement.Instance = player.gameObject.AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerMovement>();
            movement.Controller = player.gameObject.AddComponent<CharacterController>();
            var camera = Il2CppScheduleOne.PlayerScripts.PlayerCamera.Instance = new GameObject("Camera").AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerCamera>();
            camera.transform.SetParent(player.transform, false);
            // The camera sits 1.6 units above the player's origin, at (0, 1.6, -5) in the world.
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera.Camera = camera.gameObject.AddComponent<Camera>();
            camera.Animator = camera.gameObject.AddComponent<Animator>();
            var arms = Il2CppScheduleOne.PlayerScripts.ViewmodelAvatar.Instance = new GameObject("Viewmodel avatar").AddComponent<Il2CppScheduleOne.PlayerScripts.ViewmodelAvatar>();
            arms.transform.SetParent(camera.transform, false);
            arms.Animator = arms.gameObject.AddComponent<Animator>();
            // A bare child named as the rig's left shoulder bone; nothing else is set on it.
            new GameObject("mixamorig:LeftShoulder").transform.SetParent(arms.transform, false);
            arms.RightHandContainer = new GameObject("RightHandContainer").transform;
            arms.RightHandContainer.SetParent(arms.transform, false);
            Il2CppScheduleOne.Combat.CombatManager.Instance = new GameObject("CombatManager").AddComponent<Il2CppScheduleOne.Combat.CombatManager>();
            // Every layer but the player's: 1 << 6 is 64, and its complement clears only bit 6, so
            // melee hits skip layer 6.
            Il2CppScheduleOne.Combat.CombatManager.Instance.MeleeLayerMask = ~(1 << playerLayer);
            var inventory = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance = player.gameObject.AddComponent<Il2CppScheduleOne.PlayerScripts.PlayerInventory>();
            for (int i = 0; i < 8; i++) inventory.hotbarSlots.Add(new Il2CppScheduleOne.ItemFramework.ItemSlot());
            var notifications = Il2CppScheduleOne.UI.NotificationsManager.Instance = new GameObject("Notifications").AddComponent<Il2CppScheduleOne.UI.NotificationsManager>();
            // The entry container is created with a RectTransform through the GameObject
            // constructor's component list, then read back with GetComponent.
            notifications.EntryContainer = new GameObject("Entries", typeof(RectTransform)).GetComponent<RectTransform>();
        }

        /// <summary>
        /// Adds a buildable to the property. Only an item that implements ITransitEntity also gets
        /// one access point and a place in the property's configurables.
        /// </summary>
        static T Place<T>(Il2CppScheduleOne.Property.Property prop, string name, Vector3 position) where T : Il2CppScheduleOne.EntityFramework.BuildableItem
        {
            var item = new GameObject(name).AddComponent<T>();
            item.transform.position = position;
            prop.BuildableItems.Add(item);
            // TryCast gives null when the object does not implement the interface. Such an item
            // stops here, kept only in BuildableItems.
            var transit = item.TryCast<Il2CppScheduleOne.Management.ITransitEntity>();
            if (transit == null) return item;
            // The access point is a child left at the item's own position, named after the item.
            var accessPoint = new GameObject(name + " access point").transform;
            accessPoint.SetParent(item.transform, false);
            transit.AccessPoints = new[] { accessPoint };
            prop.Configurables.Add(item.Cast<Il2CppScheduleOne.Management.IConfigurable>());
            return item;
        }

        /// <summary>The role's prefab on the employee manager, with its vanilla wage and signing fee.</summary>
        static T Prefab<T>(float wage, float fee) where T : Il2CppScheduleOne.Employees.Employee
        {
            // Each prefab is a plain live object named after its type, for example "Botanist
            // prefab".
            var prefab = new GameObject(typeof(T).Name + " prefab").AddComponent<T>();
            prefab.DailyWage = wage;
            prefab.SigningFee = fee;
            return prefab;
        }

        /// <summary>
        /// Hires as the game does: a copy of the role's prefab with a full name, movement with its capsule, a network
        /// object, an avatar, an inventory, the role's behaviours and a home (bed or locker), assigned to the property.
        /// </summary>
        static T Hire<T>(Il2CppScheduleOne.Property.Property prop, T prefab, string fullName, string home) where T : Il2CppScheduleOne.Employees.Employee
        {
            // A new GameObject gets the component; from the prefab, only DailyWage and SigningFee
            // are carried over.
            var employee = new GameObject(fullName).AddComponent<T>();
            employee.FullName = fullName;
            employee.DailyWage = prefab.DailyWage;
            employee.SigningFee = prefab.SigningFee;
            employee.Movement = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
            // Movement is given the capsule collider directly; the NavMeshAgent is added without a
            // reference kept here.
            employee.Movement._capsuleCollider = employee.gameObject.AddComponent<CapsuleCollider>();
            employee.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
            employee.NetworkObject = employee.gameObject.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            employee.Avatar = new GameObject("Avatar").AddComponent<Il2CppScheduleOne.AvatarFramework.Avatar>();
            employee.Avatar.transform.SetParent(employee.transform, false);
            employee.Avatar.Animation = employee.Avatar.gameObject.AddComponent<Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation>();
            employee.Avatar.Animation._animator = employee.Avatar.gameObject.AddComponent<Animator>();
            employee.Inventory = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPCInventory>();
            // Five empty inventory slots; Main reads slot 0's quantity for each employee.
            for (int i = 0; i < 5; i++) employee.Inventory.ItemSlots.Add(new Il2CppScheduleOne.ItemFramework.ItemSlot());
            employee.Behaviour = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>();
            employee.WaitOutside = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.IdleBehaviour>();
            employee.MoveItemBehaviour = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.MoveItemBehaviour>();
            // A botanist gets soil and harvest behaviours, and a chemist gets oven, mixing and
            // cauldron ones, of which only the cauldron one is stored on the chemist. Packager and
            // cleaner get nothing beyond the shared three.
            if (employee is Il2CppScheduleOne.Employees.Botanist)
            {
                employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.AddSoilToGrowContainerBehaviour>();
                employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.HarvestPotBehaviour>();
            }
            if (employee is Il2CppScheduleOne.Employees.Chemist chemist)
            {
                employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.StartLabOvenBehaviour>();
                employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.StartMixingStationBehaviour>();
                chemist.StartCauldronBehaviour = employee.gameObject.AddComponent<Il2CppScheduleOne.NPCs.Behaviour.StartCauldronBehaviour>();
            }
            employee.home = new GameObject(fullName + "'s " + home).AddComponent<Il2CppScheduleOne.Employees.EmployeeHome>();
            // Homes line up along +z: z is 10 plus prop.Employees.Count, read before this
            // employee's AssignProperty.
            employee.home.transform.position = new Vector3(0f, 0f, 10f + prop.Employees.Count);
            employee.AssignProperty(prop);
            // Frames updates exactly the employees in this list, and LeaveWorld removes them from
            // it.
            Il2CppScheduleOne.Employees.EmployeeManager.Instance.AllEmployees.Add(employee);
            return employee;
        }

        /// <summary>Unloads the main scene: each property leaves the game's lists and its employees the employee manager, all of them destroyed.</summary>
        public static void LeaveWorld()
        {
            // ToArray takes a snapshot, so removing each property from Properties below does not
            // change the list being walked.
            foreach (var prop in Il2CppScheduleOne.Property.Property.Properties.ToArray())
            {
                // Employees is only read here; removal is from AllEmployees, a different list.
                foreach (var employee in prop.Employees)
                {
                    // The null check lets this run when no employee manager was ever set.
                    Il2CppScheduleOne.Employees.EmployeeManager.Instance?.AllEmployees.Remove(employee);
                    UnityEngine.Object.Destroy(employee.gameObject);
                }
                foreach (var item in prop.BuildableItems) UnityEngine.Object.Destroy(item.gameObject);
                Il2CppScheduleOne.Property.Property.Properties.Remove(prop);
                Il2CppScheduleOne.Property.Property.OwnedProperties.Remove(prop);
                UnityEngine.Object.Destroy(prop.gameObject);
            }
            // The unload event comes after everything is destroyed. Core resets its features only
            // if the world was entered, and Start makes sure a mod exists.
            Start().OnSceneWasUnloaded(1, "Main");
        }

        /// <summary>Runs frames of the given length, each one walking and updating every employee, then calling the mod's OnUpdate.</summary>
        public static void Frames(int count, float dt = 0.1f)
        {
            // Each frame sets Time.deltaTime and advances Time.time before anything updates; the
            // 300 frames of 0.1 in Main cover 30 seconds.
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Time.deltaTime = dt;
                UnityEngine.Time.time += dt;
                var employees = Il2CppScheduleOne.Employees.EmployeeManager.Instance?.AllEmployees;
                // Count is read on each pass, and a missing manager skips all employees; movement
                // runs before each employee's behaviour.
                for (int e = 0; employees != null && e < employees.Count; e++)
                {
                    employees[e].Movement?.Update();
                    employees[e].UpdateBehaviour();
                }
                // The mod ticks last, after every employee; Core passes Time.deltaTime, here dt,
                // to its features.
                _mod.OnUpdate();
            }
        }
    }

    static class Program
    {
        /// <summary>
        /// The world is loaded before EnterWorld marks the scene loaded, frames run only after
        /// that, and LeaveWorld tears down and raises the unload.
        /// </summary>
        static void Main()
        {
            MelonLogger.Written += Console.WriteLine;
            GameHost.Start();
            GameHost.LoadWorld();
            GameHost.EnterWorld();
            GameHost.Frames(300);
            // One line per employee: active behaviour type or "idle", position, wage and fee,
            // default walking speed, quantity in inventory slot 0, and the first work issue's
            // reason if any.
            foreach (var e in Il2CppScheduleOne.Employees.EmployeeManager.Instance.AllEmployees)
                Console.WriteLine($"[Example] {e.FullName} ({e.GetType().Name}): {e.Behaviour.activeBehaviour?.GetType().Name ?? "idle"}, at {e.transform.position}, wage {e.DailyWage}, fee {e.SigningFee}, walk speed {e.Movement.SpeedController.DefaultSpeed}, carries {e.Inventory.ItemSlots[0].Quantity}{(e.WorkIssues.Count > 0 ? ", " + e.WorkIssues[0].Reason : "")}");
            GameHost.LeaveWorld();
        }
    }
}
