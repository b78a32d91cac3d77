using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Storage;

namespace ScheduleTweaks
{
    // One folder per save, so configs and stock settings follow the save instead
    // of being shared by every game. Read once when a save loads; everything after
    // that works on the in-memory copy.
    internal static class SaveFiles
    {
        /// <summary>
        /// Null when no save is loaded. PathFor then returns null, Read returns null and Write does
        /// nothing.
        /// </summary>
        private static string _folder;

        private static string Root => System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "ScheduleTweaks");

        // LoadedGameFolderPath is empty outside a loaded game.
        internal static void OnMainScene()
        {
            string path = null;
            try { path = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.LoadedGameFolderPath; }
            catch { }
            if (string.IsNullOrEmpty(path)) { _folder = null; }
            else
            {
                // Folder named after the save and its parent folder.
                var g = new System.IO.DirectoryInfo(path);
                // The parent name keeps saves with the same name under different parent folders
                // apart. For example, ".../A/B" maps to "A_B" under Root.
                _folder = System.IO.Path.Combine(Root, (g.Parent != null ? g.Parent.Name + "_" : "") + g.Name);
            }
            Mod.Log(_folder == null ? "No save folder (guest?): mod data for this game is not stored." : "Mod data for this save: " + _folder);
            // Reload now, with this save's files.
            AutoOrders.Load();
            BrickUnpack.Load();
            Transfers.Load();
            TransferRules.Load();
            ManualStock.Reset();
            Launder.OnSaveLoaded();
        }

        internal static string PathFor(string name)
        {
            if (_folder == null) return null;
            string path = System.IO.Path.Combine(_folder, name + ".json");
            // Earlier builds wrote one shared file. Move it once to the first save
            // that asks for it.
            try
            {
                System.IO.Directory.CreateDirectory(_folder);
                string old = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "ScheduleTweaks." + name + ".json");
                // The move happens only when this save has no file yet, so a save's own file is
                // never overwritten. After the move the shared file is gone, so later saves don't
                // get it.
                if (System.IO.File.Exists(old) && !System.IO.File.Exists(path))
                { System.IO.File.Move(old, path); Mod.Log("Moved the old shared " + name + " file to this save."); }
            }
            catch (Exception e) { Mod.Warn("Could not prepare " + name + " file: " + e.Message); }
            return path;
        }

        internal static string Read(string name)
        {
            string p = PathFor(name);
            return p != null && System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : null;
        }

        internal static void Write(string name, string json)
        {
            string p = PathFor(name);
            // Exceptions from WriteAllText reach the caller.
            if (p != null) System.IO.File.WriteAllText(p, json);
        }
    }

    // Scene lookups cached between calls, because FindObjectsOfType is expensive.
    internal static class SceneCache
    {
        /// <summary>
        /// Rare returns these same list objects, so a reference kept by a caller changes contents
        /// at the next rescan.
        /// </summary>
        private static readonly List<StorageEntity> _storages = new List<StorageEntity>();
        private static readonly List<LoadingDock> _docks = new List<LoadingDock>();
        private static float _nextScan;

        internal static IEnumerable<BuildableItem> OwnedBuildables()
        {
            foreach (var p in Stock.OwnedProperties())
                if (p?.BuildableItems != null)
                    foreach (var b in p.BuildableItems)
                        if (b != null) yield return b;
        }

        // Whole-scene searches, refreshed at most once a minute, so the result
        // may be up to a minute stale.
        internal static (List<StorageEntity> storages, List<LoadingDock> docks) Rare()
        {
            if (UnityEngine.Time.realtimeSinceStartup >= _nextScan)
            {
                _nextScan = UnityEngine.Time.realtimeSinceStartup + 60f;
                _storages.Clear(); _docks.Clear();
                foreach (var s in UnityEngine.Object.FindObjectsOfType<StorageEntity>()) _storages.Add(s);
                foreach (var d in UnityEngine.Object.FindObjectsOfType<LoadingDock>()) _docks.Add(d);
            }
            return (_storages, _docks);
        }

        internal static void Reset()
        {
            _storages.Clear(); _docks.Clear();
            // Zero makes the next Rare call rescan right away.
            _nextScan = 0f;
        }
    }
}
