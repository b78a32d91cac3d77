/*
 * Plain data holder describing one named recipe with its priced mixer steps and resulting effects.
 */
namespace ScheduleTweaks;

internal class RecipeInfo
{
    public string Name;
    public string Base;
    public string Type;
    public float Value;
    public float MixerCost;
    public float Addiction;
    public List<(string Name, float price)> Steps = new();
    public List<string> Effects = new();
}
