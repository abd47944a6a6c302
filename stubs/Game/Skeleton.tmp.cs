// Stand-in skeleton for game and S1API namespaces that the whip names (temporary: each moves into its own file).
namespace Il2CppScheduleOne.Audio { class Placeholder_ { } }
namespace Il2CppScheduleOne.AvatarFramework.Animation { public class AvatarAnimation : UnityEngine.MonoBehaviour { } }
namespace Il2CppScheduleOne.Equipping { public class Equippable_AvatarViewmodel : UnityEngine.MonoBehaviour { } }
namespace Il2CppScheduleOne.Core.Items.Framework { class Placeholder_ { } }
namespace Il2CppScheduleOne.Storage { public class StoredItem : UnityEngine.MonoBehaviour { } }
namespace Il2CppScheduleOne.Tiles { class Placeholder_ { } }
namespace Il2CppScheduleOne.Building { class Placeholder_ { } }
namespace Il2CppScheduleOne.UI { public class NotificationsManager : Il2CppScheduleOne.DevUtilities.Singleton<NotificationsManager> { } }
namespace S1API.Items { class Placeholder_ { } }
namespace S1API.Items.Storable { class Placeholder_ { } }
namespace S1API.Lifecycle { class Placeholder_ { } }
