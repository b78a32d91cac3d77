// Stand-in for the game's Il2CppScheduleOne.Tools: FloatStack, a value that labelled entries can
// override; the override with the highest order wins, otherwise the base value holds.
using System.Collections.Generic;
using System.Linq;

namespace Il2CppScheduleOne.Tools
{
    public class FloatStack : Il2CppSystem.Object
    {
        public enum EStackMode
        {
            Override,
        }

        public class StackEntry : Il2CppSystem.Object
        {
            public string Label;
            public float Value;
            public EStackMode Mode;
            public int Order;

            public StackEntry(string label, float value, EStackMode mode, int order)
            {
                Label = label;
                Value = value;
                Mode = mode;
                Order = order;
            }
        }

        public float BaseValue = 1f;
        public List<StackEntry> Entries = new List<StackEntry>();

        public FloatStack(float baseValue) => BaseValue = baseValue;

        public float Value => Entries.Where(e => e.Mode == EStackMode.Override).OrderBy(e => e.Order).LastOrDefault()?.Value ?? BaseValue;

        public void Add(StackEntry entry) => Entries.Add(entry);

        public void Remove(string label) => Entries.RemoveAll(e => e.Label == label);
    }
}
