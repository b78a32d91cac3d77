// Stand-in for the game's Il2CppScheduleOne.UI.Phone.Map: the Map app, with the map sprite, its
// background image and the content rect that holds the POI markers.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : PlayerSingleton<MapApp>
    {
        public Sprite MainMapSprite;
        public Image BackgroundImage;
        public RectTransform ContentRect;
    }
}
