// Stand-in for the game's Il2CppScheduleOne.UI.Stations: the screens of the brick press and the
// packaging station. Opening shows the station's slots; UpdateUI (called each frame while open) enables
// Begin and sets the instruction from the station's state; Begin does one step.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations
{
    public class BrickPressCanvas : MonoBehaviour
    {
        public BrickPress Press;
        public Il2CppReferenceArray<ItemSlotUI> ProductSlotUIs = new Il2CppReferenceArray<ItemSlotUI>(0);
        public ItemSlotUI OutputSlotUI;
        public Button BeginButton;
        public TextMeshProUGUI InstructionLabel;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Open(BrickPress press)
        {
            Press = press;
            for (int i = 0; i < ProductSlotUIs.Length && i < press.ProductSlots.Length; i++) ProductSlotUIs[i].AssignSlot(press.ProductSlots[i]);
            OutputSlotUI?.AssignSlot(press.OutputSlot);
            gameObject.SetActive(true);
            UpdateUI();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Close()
        {
            foreach (var ui in ProductSlotUIs) ui?.ClearSlot();
            OutputSlotUI?.ClearSlot();
            Press = null;
            gameObject.SetActive(false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            if (Press == null) return;
            var state = Press.GetState();
            BeginButton.interactable = state == PackagingStation.EState.CanBegin;
            if (InstructionLabel != null)
                InstructionLabel.text = state == PackagingStation.EState.CanBegin ? "Press Begin to make a brick"
                    : state == PackagingStation.EState.OutputSlotFull ? "Output is full!" : "Drag product into the input slots";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void BeginButtonPressed()
        {
            if (Press == null || Press.GetState() != PackagingStation.EState.CanBegin) return;
            Press.CompletePress();
            UpdateUI();
        }
    }

    public class PackagingStationCanvas : MonoBehaviour
    {
        public PackagingStation Station;
        public ItemSlotUI ProductSlotUI;
        public ItemSlotUI PackagingSlotUI;
        public ItemSlotUI OutputSlotUI;
        public Button BeginButton;
        public TextMeshProUGUI InstructionLabel;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Open(PackagingStation station)
        {
            Station = station;
            ProductSlotUI?.AssignSlot(station.ProductSlot);
            PackagingSlotUI?.AssignSlot(station.PackagingSlot);
            OutputSlotUI?.AssignSlot(station.OutputSlot);
            gameObject.SetActive(true);
            UpdateUI();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Close()
        {
            ProductSlotUI?.ClearSlot();
            PackagingSlotUI?.ClearSlot();
            OutputSlotUI?.ClearSlot();
            Station = null;
            gameObject.SetActive(false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateUI()
        {
            if (Station == null) return;
            var state = Station.GetState();
            BeginButton.interactable = state == PackagingStation.EState.CanBegin;
            if (InstructionLabel != null)
                InstructionLabel.text = state == PackagingStation.EState.CanBegin ? "Press Begin to pack"
                    : state == PackagingStation.EState.OutputSlotFull ? "Output is full!" : "Drag product and packaging into the slots";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void BeginButtonPressed()
        {
            if (Station == null || Station.GetState() != PackagingStation.EState.CanBegin) return;
            Station.PackSingleInstance();
            UpdateUI();
        }
    }
}
