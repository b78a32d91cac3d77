using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;

namespace ScheduleTweaks
{
    static partial class HandlerStacking
    {
        /// <summary>
        /// A slot another worker has reserved: locked, and not by owner.
        /// </summary>
        static bool LockedForOthers(ItemSlot s, NetworkObject owner) =>
            s.IsLocked && s.ActiveLock?.LockOwner != owner;
    }
}
