// Stand-in for the game's Il2CppScheduleOne.PlayerScripts: the player (Local is the one playing here),
// the inventory's hotbar slots (an item goes into the slots in order, as much as each can take), the
// movement with its character controller, and the camera.
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;

        public string PlayerName;
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public List<ItemSlot> hotbarSlots = new List<ItemSlot>();

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            int room = 0;
            foreach (var slot in hotbarSlots) room += Math.Max(0, slot.GetCapacityForItem(item, false));
            return room >= quantity;
        }

        public void AddItemToInventory(ItemInstance item) => Slots.Fill(hotbarSlots, item);
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public CharacterController Controller;
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
    }
}
