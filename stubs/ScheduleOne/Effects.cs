// Stand-in for the game's Il2CppScheduleOne.Effects: a product effect with its addictiveness and the
// share of the base price it adds to a product's value (see ProductManager.CalculateProductValue).
namespace Il2CppScheduleOne.Effects
{
    public class Effect : Il2CppSystem.Object
    {
        public string ID;
        public string Name;
        public float Addictiveness;
        public float ValueMultiplier;
    }
}
