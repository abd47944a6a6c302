// Stand-in for the game's people-side namespaces that the mod imports but takes no type from yet
// (Il2CppScheduleOne.Pathfinding, .Delivery, .PlayerTasks, .NPCs.Other, .NPCs.Responses).
namespace Il2CppScheduleOne.Pathfinding { class Placeholder_ { } }
namespace Il2CppScheduleOne.Delivery { class Placeholder_ { } }
namespace Il2CppScheduleOne.PlayerTasks { class Placeholder_ { } }
namespace Il2CppScheduleOne.NPCs.Other { class Placeholder_ { } }
namespace Il2CppScheduleOne.NPCs.Responses { class Placeholder_ { } }
