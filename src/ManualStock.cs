/*
 * Keeps per-save shelf counts keyed by product and packaging, stored as a JSON string-to-int map
 * through SaveFiles under "ManualStock". The map loads lazily on first access, and every Set or
 * SetAll writes the whole map back. Reset discards it so the next access reads the current save.
 */
using System.Text.Json;

namespace ScheduleTweaks;

/// <summary>Our own count of what sits on the shelf, per product and packaging. Per save,
/// through SaveFiles.</summary>
internal static class ManualStock
{
    private static Dictionary<string, int> _counts;

    /// <summary>Back to "not loaded" at a fresh session, so the open save's counts are read.</summary>
    internal static void Reset() => _counts = null;

    private static Dictionary<string, int> Counts
    {
        get
        {
            if (_counts != null) return _counts;
            try
            {
                string json = SaveFiles.Read("ManualStock");
                // A missing file or a failed read leaves _counts null, so the getter falls back to
                // an empty map; a failed read also logs a warning.
                _counts = json == null ? null : JsonSerializer.Deserialize<Dictionary<string, int>>(json);
            }
            catch (Exception e) { Mod.Warn("Could not read manual stock: " + e.Message); }
            return _counts ?? (_counts = new Dictionary<string, int>());
        }
    }

    private static string Key(string productId, string packId) => productId + "|" + packId;

    internal static int Get(string productId, string packId)
    {
        return Counts.TryGetValue(Key(productId, packId), out var n) ? n : 0;
    }

    internal static void Set(string productId, string packId, int value)
    {
        // Negative values are stored as zero.
        Counts[Key(productId, packId)] = Math.Max(0, value);
        Save();
    }

    internal static void SetAll(Dictionary<(string product, string pack), int> values)
    {
        Counts.Clear();
        foreach (var (key, value) in values)
            Counts[Key(key.product, key.pack)] = value;
        Save();
    }

    internal static Dictionary<(string product, string pack), int> AsDictionary()
    {
        var result = new Dictionary<(string, string), int>();
        foreach (var kv in Counts)
        {
            int i = kv.Key.IndexOf('|');
            // Keys split at the first bar, so "weed|jar" becomes ("weed", "jar"); keys with no bar
            // or starting with one are skipped.
            if (i > 0) result[(kv.Key[..i], kv.Key[(i + 1)..])] = kv.Value;
        }
        return result;
    }

    private static void Save()
    {
        try { SaveFiles.Write("ManualStock", JsonSerializer.Serialize(Counts)); }
        catch (Exception e) { Mod.Warn("Could not save manual stock: " + e.Message); }
    }
}
