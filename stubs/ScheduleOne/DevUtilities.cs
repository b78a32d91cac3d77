// Stand-in for Il2CppScheduleOne.DevUtilities: the game's singleton bases (the host sets Instance when it
// builds the scene) and StringIntPair.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance; set => _instance = value; }
        public static bool InstanceExists => _instance != null;
    }

    public class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance; set => _instance = value; }
        public static bool InstanceExists => _instance != null;
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _instance;
        public static T Instance { get => _instance; set => _instance = value; }
        public static bool InstanceExists => _instance != null;
    }

    public class StringIntPair : Il2CppSystem.Object
    {
        public string String;
        public int Int;

        public StringIntPair() { }
        public StringIntPair(string str, int i) { String = str; Int = i; }
    }
}
