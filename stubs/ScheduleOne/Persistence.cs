// Stand-in for the game's Il2CppScheduleOne.Persistence and .Persistence.Datas: the loaded save (set by
// the host, or by StartGame), saving, and an item's saved data as JSON.
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath;
    }

    public class LoadManager : Singleton<LoadManager>
    {
        public static SaveInfo LastPlayedGame { get; set; }
        public string LoadedGameFolderPath { get; set; } = "";
        public bool IsGameLoaded { get; set; }

        /// <summary>Loads the save: it becomes the loaded game (the host switches to its scene).</summary>
        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool allowSaveBeforeStart = true)
        {
            LoadedGameFolderPath = info.SavePath;
            IsGameLoaded = true;
        }
    }

    public class SaveManager : Singleton<SaveManager>
    {
        /// <summary>Where the game last saved (the stand-in writes no game files).</summary>
        public string LastSavePath { get; set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath) => LastSavePath = saveFolderPath;
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class ItemData : Il2CppSystem.Object
    {
        public string DataType { get; set; }
        public string ID { get; set; }
        public int Quantity { get; set; }
        /// <summary>The item kind's own saved fields, as JSON (see ItemDeserializer).</summary>
        public string State { get; set; }

        public ItemData() { }
        public ItemData(string iD, int quantity) { ID = iD; Quantity = quantity; }

        public string GetJson(bool prettyPrint = true) =>
            JsonSerializer.Serialize(new { DataType, ID, Quantity, State }, new JsonSerializerOptions { WriteIndented = prettyPrint });
    }
}
