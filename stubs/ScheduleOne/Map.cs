// Stand-in for the game's Il2CppScheduleOne.Map: points of interest with their Map app marker, buildings,
// and MapPositionUtility, which maps a world position linearly onto the map:
// map = ((x - OriginPoint.x) * Scale, (z - OriginPoint.z) * Scale).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public class MapPositionUtility : Singleton<MapPositionUtility>
    {
        public Vector3 OriginPoint;
        public float Scale = 1f;

        public Vector2 GetMapPosition(Vector3 worldPosition) =>
            new Vector2((worldPosition.x - OriginPoint.x) * Scale, (worldPosition.z - OriginPoint.z) * Scale);
    }

    /// <summary>A point of interest; UI is its marker in the Map app's content, IconContainer the marker's icon.</summary>
    public class POI : MonoBehaviour
    {
        public string MainText;
        public bool Rotate;
        public RectTransform UI;
        public RectTransform IconContainer;

        /// <summary>The marker shows while the POI is enabled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            if (UI != null) UI.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable()
        {
            if (UI != null) UI.gameObject.SetActive(false);
        }

        /// <summary>Places the marker at the POI's map position.</summary>
        public void UpdatePosition()
        {
            if (UI != null && Singleton<MapPositionUtility>.InstanceExists)
                UI.anchoredPosition = Singleton<MapPositionUtility>.Instance.GetMapPosition(transform.position);
        }
    }

    /// <summary>A building an NPC lives or works in.</summary>
    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName;
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion
    {
        North,
        South,
        East,
        West,
    }
}
