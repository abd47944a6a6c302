using Il2CppScheduleOne.ItemFramework;
using S1API.Items;
using S1API.Lifecycle;
using Xunit;

namespace ActuallyWorkingEmployees.Tests
{
    public class WhipTests
    {
        [Fact]
        public void Whip_is_registered_at_pre_load_at_its_price()
        {
            Host.Start();
            GameLifecycle.RaisePreLoad();
            var whip = ItemManager.GetDefinition("awe_whip") as StorableItemDefinition;
            Assert.NotNull(whip);
            Assert.Equal(Config.Options.WhipPrice.Value, (int)whip.BasePurchasePrice);
        }
    }
}
