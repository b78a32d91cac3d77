/*
 * One mix result with its value, cost, addiction, steps and effects; Profit subtracts cost from
 * value.
 */
using System.Collections.Generic;

namespace ScheduleTweaks;

internal class FoundMix
{
    public float Value;
    public float Cost;
    public float Addiction;
    public bool Known;
    public float Profit => Value - Cost;
    public List<string> Steps = new();
    public List<string> Effects = new();
}
