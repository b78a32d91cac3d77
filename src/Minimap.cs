/*
 * Draws a round, draggable, zoomable minimap overlay showing the player and markers for the game's
 * POIs. Tick drives everything. It builds the UI once the Map app and its sprite exist, then
 * retries Calibrate every 5 seconds until Calibrate finds a per-axis linear mapping from
 * MapPositionUtility coordinates to map-image uv. Once calibrated, each frame sizes the frame and
 * map, smooths the player's uv, applies a clamped pan, and moves the map and arrow. It also
 * refreshes the clock, rescans markers once per second, and places markers and the hover tooltip.
 * All state is static and shared; Reset clears it so the next Tick rebuilds and recalibrates, and
 * Known is filled from outside as well as seeded here.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;

namespace ScheduleTweaks
{
    /// <summary>
    /// A round minimap in the top-right corner showing the player and the Map app's POI markers.
    /// Size is configurable; the map follows you and can be dragged. Scroll over it or press +/-
    /// to zoom. Positioning is calibrated against the game's own MapPositionUtility.
    /// </summary>
    internal static class Minimap
    {
        /// <summary>
        /// Root of the overlay canvas. It is null until TryBuild succeeds and again after Reset,
        /// which is what makes Tick build the UI.
        /// </summary>
        private static GameObject? _root;
        /// <summary>
        /// Its size is rewritten every frame from MinimapSize, and it is the rect hit-tested for
        /// dragging and the wheel.
        /// </summary>
        private static RectTransform? _frame;     // round panel, top-right
        /// <summary>
        /// Map image inside the circular mask. Tick shifts it opposite to the view centre so the
        /// viewed point sits at the frame's centre.
        /// </summary>
        private static RectTransform? _map;
        private static RectTransform? _arrow;
        /// <summary>
        /// Parent of all marker objects. It hangs off the frame, not the mask, so markers are not
        /// clipped by the circle; PlaceMarkers pins far ones to the rim instead.
        /// </summary>
        private static RectTransform? _markerLayer;
        private static RectTransform? _tooltip;
        private static Text? _clock;
        private static Text? _tooltipText;
        /// <summary>
        /// One entry per active POI in Known. ScanMarkers adds and reaps entries, and PlaceMarkers
        /// positions them each frame.
        /// </summary>
        private static readonly List<Marker> _markers = new List<Marker>();
        /// <summary>
        /// Keyed by the native IL2CPP pointer, so each native POI object maps to exactly one entry
        /// however many managed wrappers refer to it.
        /// </summary>
        internal static readonly Dictionary<System.IntPtr, POI> Known = new Dictionary<System.IntPtr, POI>();
        /// <summary>
        /// Game time last written to the clock; -1 forces the first write.
        /// </summary>
        private static int _clockTime = -1;

        // _seeded: has the POI registry been filled with the POIs that already existed
        // before it was hooked? Only once; after that the registry is kept up elsewhere.
        private static float _nextScan;
        /// <summary>
        /// Realtime after which Calibrate may run again.
        /// </summary>
        private static float _nextCalib;
        private static bool _calibrated;
        /// <summary>
        /// Zero until Calibrate succeeds, which is why the root stays hidden until then.
        /// </summary>
        private static Vector2 _a, _b;       // a*pos + b = uv along each axis
        /// <summary>
        /// Smoothed player uv. While _hasSmooth is false, the next frame takes the raw value
        /// unchanged.
        /// </summary>
        private static Vector2 _smoothUv;
        private static bool _hasSmooth;
        /// <summary>
        /// Makes the marker summary log appear only once.
        /// </summary>
        private static bool _iconsLogged;
        private static Sprite? _mapSprite;
        private static bool _seeded;
        /// <summary>
        /// Tick clamps this every frame so the view never leaves the map; HandlePan zeroes it while
        /// the cursor is locked.
        /// </summary>
        private static Vector2 _pan;         // drag offset in uv units
        private static bool _dragging;
        /// <summary>
        /// Mouse position on the previous drag frame, used to turn movement into a per-frame delta.
        /// </summary>
        private static Vector2 _lastMouse;
        /// <summary>
        /// Generated once and shared by the frame, the mask and fallback markers.
        /// </summary>
        private static Sprite? _circle;

        // Zoom steps, ascending; larger = more zoomed in
        private static readonly float[] ZoomSteps =
            { 0.25f, 0.3f, 0.35f, 0.4f, 0.45f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f, 1f,
              1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f, 3.5f, 4f, 5f, 6f, 7f, 8f };

        /// <summary>
        /// Per-frame driver. Calibration gates all drawing, and ScanMarkers runs before
        /// PlaceMarkers so new markers are placed in the same frame.
        /// </summary>
        internal static void Tick()
        {
            // Hides the UI but keeps it, so re-enabling resumes without rebuilding.
            if (!Mod.EnableMinimap.Value)
            {
                if (_root != null) _root.SetActive(false);
                return;
            }

            // TryBuild returns false until the Map app and its sprite exist, so it is retried
            // every frame.
            if (_root == null && !TryBuild()) return;
            HandleZoomKeys();
            if (!_calibrated && Time.realtimeSinceStartup > _nextCalib)
            {
                // The next time is set before calling, so a failing Calibrate is retried at most
                // once every 5 seconds.
                _nextCalib = Time.realtimeSinceStartup + 5f;
                Calibrate();
            }
            // The minimap stays hidden until a mapping exists.
            _root!.SetActive(_calibrated);
            if (!_calibrated) return;

            var util = Singleton<MapPositionUtility>.Instance;
            if (util == null || !PlayerSingleton<PlayerCamera>.InstanceExists) return;
            var camTr = PlayerSingleton<PlayerCamera>.Instance.transform;

            // UI sizes are authored for 1080 lines; a 1440-tall screen gives a factor of about
            // 1.333.
            float reso = UnityEngine.Screen.height / 1080f;
            // For example, a size of 200 at 1440p gives a frame of about 267 pixels.
            float dpx = Mod.MinimapSize.Value * reso;
            _frame!.sizeDelta = new Vector2(dpx, dpx);

            // The map image presented larger in world units = zoomed in. Locked to the
            // image's aspect at any size.
            float baseDim = 1800f * reso * Mod.MinimapZoom.Value;
            var sprRect = _mapSprite!.rect;
            Vector2 mapSize;
            // Height follows the sprite's aspect: a 2048x1024 sprite at zoom 1 on 1080p gives a
            // 1800x900 map.
            mapSize = new Vector2(baseDim, baseDim * sprRect.height / sprRect.width);
            _map!.sizeDelta = mapSize;

            // Uses the body's position when there is one, otherwise the camera's.
            Vector3 ppos = PlayerSingleton<PlayerMovement>.InstanceExists
                ? PlayerSingleton<PlayerMovement>.Instance.transform.position
                : camTr.position;

            Vector2 rawUv = Uv(util, ppos);
            // Smooth the where-you-are position (noise from walking); fast response, settles quickly.
            // EXCEPT when it jumps big (a fast vehicle) - snap instantly then. Uses real
            // (unscaled) time so it applies under slow motion too.
            const float SmoothDt = 20f;
            // Frame-rate independent smoothing factor. At 60 fps, dt is about 0.0167, so k = 1 -
            // e^-0.333 ≈ 0.28 and about 28% of the gap closes per frame.
            float k = 1f - Mathf.Exp(-SmoothDt * Time.unscaledDeltaTime);
            // A squared distance of 0.0004 is 0.02 uv; on an 1800-wide map that is a 36-pixel
            // jump, which snaps instead of easing.
            bool bigJump = _hasSmooth && (rawUv - _smoothUv).sqrMagnitude >= 0.0004f;
            _smoothUv = (!_hasSmooth || bigJump) ? rawUv : Vector2.Lerp(_smoothUv, rawUv, k);
            _hasSmooth = true;
            Vector2 centerUv = _smoothUv;

            // Visible radius: half the frame minus the mask's 5-pixel inset, scaled.
            float radiusNow = dpx / 2f - 5f * reso;
            // The visible radius as a fraction of the map on each axis, used as the clamp margin.
            // A value of 0.5 or more means the map is no wider than the view, so that axis is
            // fixed at the centre.
            float rx = radiusNow / mapSize.x, ry = radiusNow / mapSize.y;
            // May change _pan before the clamp below uses it.
            HandlePan(mapSize);
            // Clamp the pan so a frame-corner never shows past the map's edge.
            Vector2 viewUv = new Vector2(rx >= 0.5f ? 0.5f : Mathf.Clamp(centerUv.x + _pan.x, rx, 1f - rx),
                ry >= 0.5f ? 0.5f : Mathf.Clamp(centerUv.y + _pan.y, ry, 1f - ry));
            // Writes back the clamped pan, so dragging past an edge does not build up hidden
            // offset that would have to be dragged back first.
            _pan = viewUv - centerUv;
            // The map moves opposite to the view centre. With viewUv.x at 0.6 and a 1800 wide map,
            // anchoredPosition.x is -180.
            _map!.anchoredPosition = -Vector2.Scale(viewUv - new Vector2(0.5f, 0.5f), mapSize);
            // Player's pixel offset from the frame centre; zero unless the view is panned or
            // clamped at an edge.
            Vector2 playerOffset = Vector2.Scale(centerUv - viewUv, mapSize);

            // Player arrow: turned by the camera's heading.
            float yaw = camTr.eulerAngles.y;
            // Unity's yaw turns clockwise seen from above while a UI z rotation turns
            // counter-clockwise, hence the negation.
            _arrow!.anchoredPosition = playerOffset;
            _arrow.localEulerAngles = new Vector3(0, 0, -yaw);
            _arrow.sizeDelta = new Vector2(18f, 18f) * reso;
            // True when the local player's marker holds a copied icon; PlaceMarkers shows that pin
            // at the arrow's spot.
            bool driving = _markers.Any(mk => mk.IsPlayer && mk.Clone != null);
            _arrow.gameObject.SetActive(!driving); // the own pin replaces the arrow while it has an icon

            // The clock only updates while the time manager exists, and only when the value
            // changes.
            if (Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.InstanceExists)
            {
                var tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                int t = tm.CurrentTime; // e.g. 2350
                if (t != _clockTime)
                {
                    _clockTime = t;
                    // Time is hours*100 + minutes: 905 becomes "09:05" and 2350 becomes "23:50",
                    // after the day.
                    _clock!.text = $"{tm.CurrentDay}  {t / 100:00}:{t % 100:00}";
                    // Font size follows the resolution factor; it is set only when the text
                    // changes.
                    _clock.fontSize = Mathf.RoundToInt(14f * reso);
                }
            }

            // Rebuild the marker list from the POI registry once per second.
            if (Time.realtimeSinceStartup > _nextScan)
            {
                _nextScan = Time.realtimeSinceStartup + 1f;
                // Runs before PlaceMarkers, so new markers get positions in the same frame.
                ScanMarkers();
            }

            // Receives the view centre, not the player's uv, so markers move with the pan.
            PlaceMarkers(util, viewUv, mapSize, dpx, reso, playerOffset, yaw);
            UpdateTooltip(reso);
        }

        // The registry (Known) is filled from outside; on the first scan it is seeded with
        // the POIs that already existed. Active POIs get a marker; markers of POIs that are
        // gone or inactive are removed.
        private static void ScanMarkers()
        {
            // Seeding happens once per session; Reset clears the flag.
            if (!_seeded)
            {
                _seeded = true;
                foreach (var poi in Object.FindObjectsOfType<POI>())
                    if (poi != null) Known[poi.Pointer] = poi;
            }
            var active = new HashSet<System.IntPtr>();
            // Iterates over a copy of the registry's values.
            foreach (var poi in Known.Values.ToList())
            {
                // Null or inactive POIs stay in Known but get no entry in active, so the reaping
                // loop below drops their markers; they come back if re-enabled.
                if (poi == null || !poi.isActiveAndEnabled) continue;
                active.Add(poi.Pointer);
                // Finds an existing marker by native pointer.
                var result = _markers.Find(x => x.Poi != null && x.Poi.Pointer == poi.Pointer);
                if (result != null)
                {
                    // rebuild a marker that had no icon to copy once its icon container exists
                    if (result.Clone != null || poi.IconContainer == null) continue;
                    // The iconless marker is destroyed and rebuilt below, now copying the
                    // container.
                    if (result.Rt != null) Object.Destroy(result.Rt.gameObject);
                    _markers.Remove(result);
                }

                Marker? marker = NewMarker(poi);
                if (marker != null)
                {
                    // POIs under a Player object belong to players: the local one is flagged
                    // IsPlayer, and others store the name, with "Player" when the name is empty.
                    var owner = poi.GetComponentInParent<Player>();
                    if (owner != null)
                    {
                        if (owner == Player.Local) marker.IsPlayer = true;
                        else marker.OtherPlayer = string.IsNullOrEmpty(owner.PlayerName) ? "Player" : owner.PlayerName;
                    }
                    // Other players' pins with no copied icon become a light-blue circle.
                    if (marker.OtherPlayer != null && marker.Clone == null)
                    {
                        marker.Icon.sprite = Circle();
                        marker.Icon.color = new Color(0.35f, 0.75f, 1f, 1f);
                    }
                    _markers.Add(marker);
                }
            }
            // Logs once, on the first scan that yields any marker.
            if (!_iconsLogged && _markers.Count > 0)
            {
                _iconsLogged = true;
                // Children of a marker are the label and possibly the clone, so more than one
                // child means a clone is present.
                int withCopy = _markers.Count(m => m.Rt != null && m.Rt.childCount > 1);
                Mod.Log($"Minimap markers: {_markers.Count}, with a copied Map app icon: {withCopy}. Examples: " +
                        string.Join(", ", _markers.Take(6).Select(m => m.Poi?.name + " [" + m.Icon?.sprite?.name + "]")));
            }
            // reap pins that are gone (e.g. a crashed drone)
            for (int i = _markers.Count - 1; i >= 0; i--)
            {
                var m = _markers[i];
                if (m.Poi == null || !active.Contains(m.Poi.Pointer))
                {
                    if (m.Rt != null) Object.Destroy(m.Rt.gameObject);
                    _markers.RemoveAt(i);
                }
            }
        }

        // Build a marker: a copy of the POI's map-app icon (scaled), plus a small label.
        private static Marker? NewMarker(POI poi)
        {
            // Sprite source: the first Image with a sprite in IconContainer, then in UI (inactive
            // children included), else the circle.
            Image? iconImage = null;
            if (poi.IconContainer != null)
                iconImage = poi.IconContainer.GetComponentsInChildren<Image>(true).FirstOrDefault(mm => mm != null && mm.sprite != null);
            if (iconImage == null && poi.UI != null)
                iconImage = poi.UI.GetComponentsInChildren<Image>(true).FirstOrDefault(mm => mm != null && mm.sprite != null);

            var go = new GameObject("Marker");
            go.transform.SetParent(_markerLayer!, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);

            var icon = go.AddComponent<Image>();
            icon.raycastTarget = false;
            // Starts transparent. With a clone it stays invisible but still gives the marker's
            // rect for sizing and tooltip hits.
            icon.color = new Color(1f, 1f, 1f, 0f);
            icon.sprite = iconImage != null ? iconImage.sprite : Circle();

            bool copied = false;
            RectTransform? clone = null;
            // Reference size for scaling the clone; 30 is used when nothing better is known.
            float native = 30f;

            // A POI with an icon container: copy it, centred; PlaceMarkers scales it to the marker size.
            if (poi.IconContainer != null)
            {
                try
                {
                    // Parented under the marker without keeping world position, so the clone takes
                    // the marker's local space.
                    var cloneObj = Object.Instantiate(poi.IconContainer.gameObject, go.transform, false);
                    cloneObj.SetActive(true); // POI icon containers may start inactive
                    var cloneRect = cloneObj.GetComponent<RectTransform>();
                    var source = poi.IconContainer;
                    // The longest side becomes the native size, so scaling by s/native fits it
                    // into the marker. For example, a 60x40 container gives native 60, and a
                    // 16-pixel marker scales it to 0.267.
                    float largest = Mathf.Max(source.rect.width, source.rect.height);
                    cloneRect.anchorMin = cloneRect.anchorMax = cloneRect.pivot = new Vector2(0.5f, 0.5f);
                    cloneRect.sizeDelta = source.rect.size;
                    cloneRect.anchoredPosition = Vector2.zero;
                    cloneRect.localRotation = Quaternion.identity;
                    clone = cloneRect;
                    native = largest > 1f ? largest : 30f; // the rect may report 0x0 at scene load

                    // Copied stuff must not write back into the real (off-screen) UI.
                    foreach (var g in cloneObj.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                    // Only behaviours whose IL2CPP namespace starts with ScheduleOne are disabled;
                    // Unity UI components keep working.
                    foreach (var mb in cloneObj.GetComponentsInChildren<MonoBehaviour>(true))
                        if ((mb?.GetIl2CppType()?.Namespace ?? "").StartsWith("ScheduleOne")) mb!.enabled = false;
                    // The clone is kept only if it holds at least one Image.
                    copied = cloneObj.GetComponentsInChildren<Image>(true).Length > 0;
                    if (!copied)
                    {
                        Object.Destroy(cloneObj);
                        clone = null;
                    }
                }
                catch (System.Exception e) { Mod.Warn("Minimap icon copy failed: " + e.Message); }
            }
            // No usable clone: the Image is made opaque and keeps the sprite's aspect inside the
            // square marker.
            if (!copied)
            {
                var c = icon.color; // the found sprite or the circle shows in the copy's place
                icon.color = new Color(c.r,c.g,c.b, 1);
                icon.preserveAspect = true;
            }
            {
                // The label is anchored to the marker's bottom centre with a top pivot, so it
                // hangs below the icon; overflow lets long text pass the 110-pixel width.
                var lgo = new GameObject("Label");
                lgo.transform.SetParent(go.transform, false);
                var lrt = lgo.AddComponent<RectTransform>();
                lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0f);
                lrt.pivot = new Vector2(0.5f, 1f);
                lrt.sizeDelta = new Vector2(110f, 14f);
                var text = lgo.AddComponent<Text>();
                text.font = Ui.GameFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.alignment = TextAnchor.UpperCenter;
                text.color = Color.white;
                text.raycastTarget = false;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                lgo.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.85f);

                // Group is left null; PlaceMarkers adds the CanvasGroup on first placement.
                return new Marker { Poi = poi, Rt = rt, Icon = icon, Label = text, Clone = clone, Native = native };
            }
        }

        /// <summary>
        /// centerUv is the panned view centre from Tick, and playerOffset is the player's pixel
        /// offset from the frame centre.
        /// </summary>
        private static void PlaceMarkers(
            MapPositionUtility util, Vector2 centerUv, Vector2 mapSize, float frameSize, float scale, Vector2 playerOffset, float yaw)
        {
            // Rim radius, 10 scaled pixels inside the frame edge.
            float edgeR = frameSize / 2f - 10f * scale;
            // Markers grow with zoom but within limits: zoom 4 gives 16*2 = 32 pixels at 1080p,
            // and zoom 0.25 gives 16*0.6 = 9.6.
            float zmul = Mathf.Clamp(Mod.MinimapZoom.Value, 0.6f, 2f);
            float markS = 16f * scale * zmul;
            foreach (var m in _markers)
            {
                if (m.Poi == null || m.Rt == null) continue;
                Vector2 off;
                bool edge = false;
                float s = markS;
                // The own pin ignores its POI's map position and sits exactly under the smoothed
                // player position.
                if (m.IsPlayer)
                {
                    // Own pin: at your position, drawn on top, turned by the heading
                    // when its POI rotates.
                    off = playerOffset;
                    s = 20f * scale * zmul;
                    m.Rt.localEulerAngles = m.Poi.Rotate
                        ? new Vector3(0f, 0f, -yaw) : Vector3.zero;
                    // Moved to last sibling, so it draws above the other markers.
                    m.Rt.SetAsLastSibling();
                }
                else
                {
                    // Pixel offset from the view centre, using the same uv mapping as the map
                    // image.
                    off = Vector2.Scale(Uv(util, m.Poi.transform.position) - centerUv, mapSize);
                    edge = off.magnitude > edgeR;
                    // Off-view markers are pinned to the rim at 80% size and faded to 0.7 below.
                    if (edge) { off = off.normalized * edgeR; s *= 0.8f; }
                }

                m.Rt.anchoredPosition = off;
                m.Rt.sizeDelta = new Vector2(s, s);

                // The copied icon comes at its native size; scale it to the marker's size.
                if (m.Clone != null)
                    m.Clone.localScale = Vector3.one * (s / m.Native);

                // Added lazily on first placement.
                if (m.Group == null) m.Group = m.Rt.gameObject.AddComponent<CanvasGroup>();
                m.Group.alpha = edge ? 0.7f : 1f;

                // No duplicate of the player arrow while the own pin has no icon.
                if (m.IsPlayer && m.Clone == null)
                {
                    // Stays hidden. The arrow shows instead, since Tick only hides it when this
                    // pin has a clone.
                    m.Rt.gameObject.SetActive(false);
                    continue;
                }
                // Other players are always labelled; other markers only when labels are enabled.
                // Rim markers and the own pin never are.
                bool wanted = (Mod.MinimapLabels.Value || m.OtherPlayer != null)
                              && !edge && !m.IsPlayer;
                // The text is touched only while wanted, or once to clear it; LabelShown records
                // whether it currently shows.
                if (wanted || m.LabelShown)
                {
                    m.Label.text = wanted ? Short(m.OtherPlayer ?? m.Poi.MainText) : "";
                    // Never below 8 points.
                    m.Label.fontSize = Mathf.Max(8, Mathf.RoundToInt(9f * scale));
                    m.LabelShown = wanted;
                }
            }
        }

        /// <summary>
        /// Keeps only the first line and cuts anything over 16 characters to 15 plus an ellipsis:
        /// "Gas Station North Side" becomes "Gas Station Nor…".
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Split('\n')[0];
            return s.Length > 16 ? s.Substring(0, 15) + "…" : s;
        }

        // Cursor over a marker: show its name in the dark panel below-left of the pointer.
        private static void UpdateTooltip(float scale)
        {
            // Hidden first each frame, so it only shows while a marker is actually hovered.
            _tooltip!.gameObject.SetActive(false);
            if (Cursor.lockState == CursorLockMode.Locked) return; // playing: tooltip is menus-only
            var mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 p = mouse.position.ReadValue();
            foreach (var m in _markers)
            {
                // Tests the marker's rect with no camera, which matches the screen-space overlay
                // canvas; inactive markers and those without MainText are skipped.
                if (m.Rt == null || !m.Rt.gameObject.activeInHierarchy ||
                    !RectTransformUtility.RectangleContainsScreenPoint(m.Rt, p)) continue;
                string? name = m.Poi?.MainText;
                if (string.IsNullOrEmpty(name)) continue;

                // The first hit in list order wins.
                _tooltipText!.text = name;
                _tooltipText.fontSize = Mathf.RoundToInt(16f * scale);
                // With the top-right pivot, the panel's corner sits 12 scaled pixels below-left of
                // the cursor.
                _tooltip.position = new Vector3(p.x - 12f * scale, p.y - 12f * scale, 0f); // anchors to pivot corner (see TryBuild)
                _tooltip.gameObject.SetActive(true);
                return;
            }
        }

        // ---------------- calibration ----------------

        private static Vector2 Uv(MapPositionUtility util, Vector3 world)
        {
            // Applies the fitted line per axis. For example, a.x = 0.001, b.x = 0.5 and a map x of
            // 200 give uv.x = 0.7.
            Vector2 m = util.GetMapPosition(world);
            return new Vector2(_a.x * m.x + _b.x, _a.y * m.y + _b.y);
        }

        // Regress uv on MapPositionUtility.GetMapPosition over every POI's Map app marker,
        // per axis by least squares. Called every 5s until it succeeds.
        private static void Calibrate()
        {
            // Needs both the map utility and the Map app; otherwise it returns and Tick retries
            // later.
            var util = Singleton<MapPositionUtility>.Instance;
            if (util == null || !PlayerSingleton<MapApp>.InstanceExists) return;
            var app = PlayerSingleton<MapApp>.Instance;
            var mapRect = app.BackgroundImage != null
                ? app.BackgroundImage.rectTransform : app.ContentRect;
            if (mapRect == null) return;

            var samples = new List<(Vector2 map, Vector2 uv)>();
            foreach (var poi in Object.FindObjectsOfType<POI>())
            {
                if (poi == null || poi.UI == null) continue;
                // Refreshes the icon's placement first; errors are swallowed so one POI cannot
                // stop calibration.
                try { poi.UpdatePosition(); } catch { }
                // The icon's position in the map rect is normalised to 0..1 from the bottom-left.
                // With xMin -1000 and width 2000, a local x of 500 gives 0.75.
                Vector3 localPos = mapRect.InverseTransformPoint(poi.UI.position);
                Rect f = mapRect.rect;
                samples.Add((
                    util.GetMapPosition(poi.transform.position),
                    new Vector2((localPos.x - f.xMin) / f.width, (localPos.y - f.yMin) / f.height)
                    ));
            }
            // At least three samples are needed; Fit also fails when every sample has the same map
            // value on an axis.
            if (samples.Count < 3) return;
            // Both axes must fit; if one fails, _calibrated stays false, so any partly written
            // coefficients are never used.
            if (!Fit(samples.Select(s => (s.map.x, s.uv.x)).ToList(), out _a.x, out _b.x, out float ex) ||
                !Fit(samples.Select(s => (s.map.y, s.uv.y)).ToList(), out _a.y, out _b.y, out float ey)) return;
            _calibrated = true;
            Mod.Log($"Minimap calibrated from {samples.Count} map markers: uv.x = {_a.x:0.000000}*x + {_b.x:0.0000} (err {ex:0.0000}), " +
                    $"uv.y = {_a.y:0.000000}*y + {_b.y:0.0000} (err {ey:0.0000})");
        }

        /// <summary>
        /// Ordinary least squares: a = (nΣxy − ΣxΣy)/(nΣx² − (Σx)²), b = (Σy − aΣx)/n, and err is
        /// the RMS residual. The points (0,0.1), (10,0.2) and (20,0.3) give den 600, a 0.01, b 0.1
        /// and err 0.
        /// </summary>
        private static bool Fit(List<(float map, float uv)> pts, out float a, out float b, out float err)
        {
            a = b = err = 0f;
            int n = pts.Count;
            float sx = pts.Sum(p => p.map), sy = pts.Sum(p => p.uv), sxx = pts.Sum(p => p.map * p.map), sxy = pts.Sum(p => p.map * p.uv);
            float den = n * sxx - sx * sx;
            // A near-zero denominator means the map values barely vary, so no line can be fitted.
            if (Mathf.Abs(den) < 1e-6f) return false;
            a = (n * sxy - sx * sy) / den;
            b = (sy - a * sx) / n;
            // Copies are needed because C# lambdas cannot capture out parameters.
            float ca = a, cb = b;
            err = Mathf.Sqrt(pts.Sum(p => (ca * p.map + cb - p.uv) * (ca * p.map + cb - p.uv)) / n);
            return true;
        }

        // +/- (also on the numpad) step the zoom, unless a text field has focus.
        private static void HandleZoomKeys()
        {
            var kb = Keyboard.current;
            if (kb == null || Ui.IsTyping()) return;
            // The equals key doubles as plus, and returning here makes one frame step the zoom at
            // most once.
            if (kb.equalsKey.wasPressedThisFrame || kb.numpadPlusKey.wasPressedThisFrame)
            {
                StepZoom(1);
                return;
            }
            if (kb.minusKey.wasPressedThisFrame || kb.numpadMinusKey.wasPressedThisFrame) StepZoom(-1);
        }

        // Left-drag inside the frame pans; the wheel over it zooms. The pan resets while
        // the cursor is locked (playing).
        private static void HandlePan(Vector2 mapSize)
        {
            if (Cursor.lockState == CursorLockMode.Locked) { _pan = Vector2.zero; _dragging = false; return; }
            var mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 mp = mouse.position.ReadValue();
            // No camera is passed, matching the overlay canvas.
            bool inView = RectTransformUtility.RectangleContainsScreenPoint(_frame, mp);
            // A drag can only start inside the frame, but it continues outside until the button is
            // released.
            if (inView && mouse.leftButton.wasPressedThisFrame) { _dragging = true; _lastMouse = mp; }
            if (!mouse.leftButton.isPressed) { _dragging = false; }
            if (_dragging)
            {
                var d = mp - _lastMouse;
                _lastMouse = mp;
                // Subtracting makes the map follow the cursor: a 90-pixel drag to the right on an
                // 1800-wide map gives pan.x -= 0.05.
                _pan -= new Vector2(d.x / mapSize.x, d.y / mapSize.y);
            }
            if (inView)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // Each frame with wheel movement steps exactly once, whatever the wheel's
                // magnitude.
                if (wheel > 0.01f) StepZoom(1);
                else if (wheel < -0.01f) StepZoom(-1);
            }
        }

        /// <summary>
        /// Snaps to the nearest step, then moves one step in dir unless the nearest already lies
        /// that way. At 0.62, + picks 0.6 and goes to 0.7, while − stops at 0.6. The ends clamp: +
        /// at 8 stays 8.
        /// </summary>
        internal static void StepZoom(int dir)
        {
            float cur = Mod.MinimapZoom.Value;
            int bestIdx = 0;
            // find the closest zoom index
            for (int i = 0; i < ZoomSteps.Length; i++)
                if (Mathf.Abs(ZoomSteps[i] - cur) < Mathf.Abs(ZoomSteps[bestIdx] - cur)) bestIdx = i;
            // if user pressed '+' (dir = 1) and closest is already less zoomed, move up
            // if '-' (dir == -1) and closest is already more zoomed, move down
            if (dir > 0 && ZoomSteps[bestIdx] <= cur + 0.001f) bestIdx++;
            else if (dir < 0 && ZoomSteps[bestIdx] >= cur - 0.001f) bestIdx--;
            Mod.MinimapZoom.Value = ZoomSteps[Mathf.Clamp(bestIdx, 0, ZoomSteps.Length - 1)];
        }

        private static bool TryBuild()
        {
            // Returns false without side effects until the Map app and the position utility exist,
            // so Tick can retry.
            if (!PlayerSingleton<MapApp>.InstanceExists) return false;
            Sprite? mapSprite = PlayerSingleton<MapApp>.Instance.MainMapSprite; // exact image the map app uses
            if (mapSprite == null || Singleton<MapPositionUtility>.Instance == null) return false;

            _root = new GameObject("TweaksMinimap");
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 40;

            var frameGo = new GameObject("Frame");
            frameGo.transform.SetParent(_root.transform, false);
            _frame = frameGo.AddComponent<RectTransform>();
            // Pinned to the screen's top-right corner, 24 pixels in.
            _frame.anchorMin = _frame.anchorMax = _frame.pivot = new Vector2(1, 1);
            _frame.anchoredPosition = new Vector2(-24, -24); // from top-right
            var frameImg = frameGo.AddComponent<Image>();
            frameImg.sprite = Circle();
            frameImg.color = new Color(0.07f, 0.075f, 0.085f, 0.9f);
            frameImg.raycastTarget = false;

            var mask = new GameObject("Mask");
            mask.transform.SetParent(frameGo.transform, false);
            var maskRt = mask.AddComponent<RectTransform>();
            maskRt.anchorMin = Vector2.zero; maskRt.anchorMax = Vector2.one;
            maskRt.offsetMin = new Vector2(5, 5); maskRt.offsetMax = new Vector2(-5, -5);
            var maskImg = mask.AddComponent<Image>();
            maskImg.sprite = Circle();
            maskImg.raycastTarget = false;
            // Clips the map and arrow to the circle; hiding the mask graphic keeps only the
            // clipping.
            var m = mask.AddComponent<Mask>();
            m.showMaskGraphic = false;

            var mapGo = new GameObject("Map");
            mapGo.transform.SetParent(mask.transform, false);
            _map = mapGo.AddComponent<RectTransform>();
            _map.anchorMin = _map.anchorMax = _map.pivot = new Vector2(0.5f, 0.5f);
            var img = mapGo.AddComponent<Image>();
            img.sprite = mapSprite;
            img.raycastTarget = false;
            _mapSprite = mapSprite;

            var playerArrowGo = new GameObject("Player");
            // Inside the mask, so the arrow is clipped along with the map.
            playerArrowGo.transform.SetParent(mask.transform, false);
            _arrow = playerArrowGo.AddComponent<RectTransform>();
            _arrow.anchorMin = _arrow.anchorMax = _arrow.pivot = new Vector2(0.5f, 0.5f);
            var arrow = playerArrowGo.AddComponent<Image>();
            arrow.sprite = Arrow();
            arrow.raycastTarget = false;

            var markersGo = new GameObject("Markers");
            // Added after the mask, so markers draw above the map and are not clipped.
            markersGo.transform.SetParent(frameGo.transform, false);
            _markerLayer = markersGo.AddComponent<RectTransform>();
            _markerLayer.anchorMin = _markerLayer.anchorMax = _markerLayer.pivot = new Vector2(0.5f, 0.5f);

            // Clock under the frame: day and 24h time
            var clockGo = new GameObject("Clock");
            clockGo.transform.SetParent(frameGo.transform, false);
            var clockRt = clockGo.AddComponent<RectTransform>();
            // Spans the frame's width along its bottom edge; the top pivot and -6 offset hang it
            // just below.
            clockRt.anchorMin = new Vector2(0, 0); clockRt.anchorMax = new Vector2(1, 0);
            clockRt.pivot = new Vector2(0.5f, 1);
            clockRt.anchoredPosition = new Vector2(0, -6); // below frame
            clockRt.sizeDelta = new Vector2(0, 22);
            _clock = clockGo.AddComponent<Text>();
            _clock.font = Ui.GameFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            _clock.alignment = TextAnchor.UpperCenter;
            _clock.color = Color.white;
            _clock.raycastTarget = false;
            clockGo.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.85f);

            // --- Hover tooltip: dark panel, below-left of the cursor ---
            var tgo = new GameObject("Tooltip");
            // A child of the root rather than the frame, so it can follow the cursor anywhere; the
            // fitter and layout group size it to the text plus padding.
            tgo.transform.SetParent(_root.transform, false);
            _tooltip = tgo.AddComponent<RectTransform>();
            _tooltip.pivot = new Vector2(1, 1);
            var tbg = tgo.AddComponent<Image>();
            tbg.color = new Color(0.07f, 0.075f, 0.085f, 0.95f);
            tbg.raycastTarget = false;
            var fit = tgo.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var lay = tgo.AddComponent<HorizontalLayoutGroup>();
            lay.padding = new RectOffset(10, 10, 6, 6);
            var tt = new GameObject("Text");
            tt.transform.SetParent(tgo.transform, false);
            tt.AddComponent<RectTransform>();
            _tooltipText = tt.AddComponent<Text>();
            _tooltipText.font = Ui.GameFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            _tooltipText.color = Color.white;
            _tooltipText.raycastTarget = false;
            tgo.SetActive(false);

            Mod.Log("Minimap created.");
            return true;
        }

        /// <summary>
        /// Clears session state so the next Tick rebuilds and recalibrates. Marker objects go with
        /// the root; the cached sprites and _iconsLogged are kept.
        /// </summary>
        internal static void Reset()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _markers.Clear();
            _calibrated = false;
            _hasSmooth = false;
            _clockTime = -1;
            _seeded = false;
            Known.Clear();
            _pan = Vector2.zero;
            _dragging = false;
            _nextCalib = 0;
            _nextScan = 0;
        }

        /// <summary>
        /// Builds and caches a 128-pixel white disc. Alpha = clamp(r − d + 0.5) with r = 63 gives a
        /// one-pixel soft edge: full at the centre, zero at distance 63.5.
        /// </summary>
        private static Sprite Circle()
        {
            if (_circle != null) return _circle;
            const int n = 128;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            float r = n / 2f - 1;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(n / 2f, n / 2f));
                    t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(r - d + 0.5f)));
                }
            t.Apply();
            return _circle = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        }

        private static Sprite? _arrowSprite;
        /// <summary>
        /// Builds and caches a 64-pixel white shape. Rows are written flipped, so fy runs from the
        /// texture's top row to its bottom, and fx is the distance from the centre column. The
        /// shape is a triangle widening with fy, with a V cut out where fy &lt; 0.35.
        /// </summary>
        private static Sprite Arrow()
        {
            if (_arrowSprite != null) return _arrowSprite;
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fy = y / (float)(n - 1);
                    float fx = Mathf.Abs(x / (float)(n - 1) - 0.5f) * 2f;
                    bool inside = fx <= fy * 0.9f && fy <= 0.98f && !(fy < 0.35f && fx < (0.35f - fy) * 1.6f);
                    t.SetPixel(x, n - 1 - y, inside ? Color.white : Color.clear);
                }
            t.Apply();
            return _arrowSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Per-POI UI record. NewMarker always sets Icon and Label; Native is the size the clone's
        /// scale is measured against.
        /// </summary>
        private class Marker
        {
            public POI? Poi;
            public RectTransform? Rt;
            public Image Icon = null!;
            public Text Label = null!;
            public CanvasGroup? Group;
            public RectTransform? Clone;
            public bool IsPlayer;
            public bool LabelShown;
            public string? OtherPlayer;
            public float Native = 30f;
        }
    }
}
