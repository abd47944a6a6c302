// Stand-in for the game's management side (Il2CppScheduleOne.Management): configurations, fields, routes.
namespace Il2CppScheduleOne.Management
{
    public interface ITransitEntity { }
    public class TransitRoute { }
    public class AdvancedTransitRoute : TransitRoute { }
    public class ObjectListField { }
    public enum EConfigurableType { }
}
