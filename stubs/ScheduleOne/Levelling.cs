// Stand-in for the game's Il2CppScheduleOne.Levelling: the player's rank. The order limit multiplier is
// 1 at the first rank and 0.25 more for each rank above it.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank
    {
        Newcomer,
        Street_Seller,
        Runner,
        Supplier,
        Boss,
        Big_Boss,
    }

    public class LevelManager : NetworkSingleton<LevelManager>
    {
        public ERank Rank;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetOrderLimitMultiplier() => GetRankOrderLimitMultiplier(Rank);

        public static float GetRankOrderLimitMultiplier(ERank rank) => 1f + 0.25f * (int)rank;
    }
}
