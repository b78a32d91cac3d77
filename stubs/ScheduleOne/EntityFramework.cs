// Stand-in for the game's Il2CppScheduleOne.EntityFramework: BuildableItem, anything the player places
// in a property (identified by GUID).
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : ITransitEntity
    {
        public System.Guid GUID { get; set; } = System.Guid.NewGuid();

        public string GetManagementName() => name;
    }
}
