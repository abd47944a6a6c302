// Stand-in for the game's station recipes (Il2CppScheduleOne.StationFramework).
namespace Il2CppScheduleOne.StationFramework
{
    public class StationRecipe : UnityEngine.Object
    {
        public int CookTime_Mins;
        public string RecipeTitle = "";
    }
}
