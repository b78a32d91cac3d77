using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleTweaks;

/// <summary>
/// One panel shared by the tweak apps. Each subclass picks its tabs; this class has the shared chrome,
/// the refresh timer and the page navigation (including hiding pages).
/// </summary>
public abstract partial class TweaksApp : PhoneApp
{
    Tab _tab = Tab.Today;
    int _propIndex;

    RectTransform _content;
    ScrollRect _scroll;
    Text _bankLabel;
    float _nextRefresh;
    float _nextBank;
    string _lastSignature = "";
    protected abstract (Tab, string)[] Tabs { get; }

    nint _moving = IntPtr.Zero;

    // (deal, item index) -> line of the plan, and the per-product plan
    (Dictionary<(DealInfo, int), LinePlan> alloc, List<ProductPlan> totals) _plan = (new(), new());

    static Sprite _icon;
    /// <summary>
    /// Loaded on first use and then cached for every panel.
    /// </summary>
    internal static Sprite Icon => _icon != null ? _icon : (_icon = LoadIcon("EmpireIcon.png"));

    Transform _finderResultsTop;   // the "Best mixes" heading; TourScrollToResults scrolls to it
    bool _rebuildAfterClick;       // a rebuild wanted while the mouse button was down (see Tick)
    bool _planOpen;                // the plan's options are open on the Deals page
    bool _stationHelp;             // the station-support help panel is open
    int _transferFrom;             // transfers page: source property as an index
    int _transferDock;             // transfers page: the destination's loading dock
    TransferRule _confirmTransferDelete;
    bool _custAllAreas;              // dealers page: customers tab, show every area instead of just assigned ones
    string _confirmCust;             // dealers page: customer id pending its "Remove?" confirmation
    int _giveFrom;                // dealers page: property index we give a dealer product from

    // recipe finder
    int _recipeMaxSteps = 2;
    int _finderBase;  // index into Items.BaseItems, the drug the finder searches from
    int _recipeMode;

    string _finderLastQuery = "";

    // recipe builder
    int _builderBase;

    OrderRule _confirmDelete;       // order rule pending delete confirmation

    int _newStore;                  // new-order tab: chosen store and destination
    int _newDest;

    /// <summary>
    /// Relies on SetGeneral to SetPhone being contiguous in the Tab enum; a settings tab declared
    /// outside that range would not count.
    /// </summary>
    static bool IsSettings(Tab t) => t == Tab.Settings || (t >= Tab.SetGeneral && t <= Tab.SetPhone);

    static Color TabColor(Tab t) => t switch
    {
        Tab.Today => Ui.Teal,
        Tab.Deals or Tab.Dealers => Ui.Accent,
        Tab.Stock or Tab.Deliveries or Tab.Orders or Tab.NewOrder or Tab.Transfers => Ui.Info,
        Tab.Staff or Tab.Stations or Tab.Recipes => Ui.Purple,
        Tab.Laundering => Ui.Teal,
        Tab.Settings or Tab.SetGeneral => Ui.Teal,
        Tab.SetAuto => Ui.Info,
        Tab.SetProd => Ui.Purple,
        Tab.SetStaff => Ui.Orange,
        Tab.SetEco => Ui.Accent,
        Tab.SetPhone => Ui.Pink,
        _ => Ui.Neutral
    };

    // Background colour of a tab while it is not selected: the tab's own colour, faded toward grey.
    static Color Dim(Color c) => Color.Lerp(Ui.Neutral, c, 0.28f);

    protected override void OnCreatedUI(GameObject container)
    {
        // Creating the UI again must not register the panel twice, or SetPageHidden would reach it
        // twice.
        if (!Instances.Contains(this)) Instances.Add(this);
        // drop any settings tabs left over from the last time the panel was open
        // NewOrder is a real tab but not in Tabs (reachable only from Orders), so it must not be thrown out here
        if (!Tabs.Any(t => t.Item1 == _tab) && _tab != Tab.NewOrder)
            _tab = Tabs.First(t => t.Item1 != Tab.Header).Item1;
        // The buttons and headers from a previous creation belong to the old UI, and new ones are
        // stored under the same keys.
        _tabButtons.Clear();
        _headers.Clear();

        UIFactory.Panel("Bg", container.transform, Ui.Bg, null, null, true);

        // title bar across the top (above the nav sidebar and the content)
        GameObject top = UIFactory.Panel("Top", container.transform, Ui.Bar, new Vector2(0f, 0.89f), new Vector2(1f, 1f), false);
        Fill(top);
        HorizontalLayoutGroup topLayout = top.AddComponent<HorizontalLayoutGroup>();
        topLayout.padding = new RectOffset(24, 24, 6, 6);
        topLayout.childAlignment = TextAnchor.MiddleLeft;
        topLayout.childControlWidth = true;
        topLayout.childControlHeight = true;
        topLayout.childForceExpandWidth = false;
        topLayout.childForceExpandHeight = true;
        Ui.Label(top.transform, AppTitle, 28, Ui.TextMain, TextAnchor.MiddleLeft, true);
        _bankLabel = Ui.Label(top.transform, "", 20, Ui.Accent, TextAnchor.MiddleRight, true, flexibleWidth: 0, minWidth: 420);

        // left navigation column
        GameObject sidebar = UIFactory.Panel("Side", container.transform, Ui.Bar, new Vector2(0f, 0f), new Vector2(0.21f, 0.89f), false);
        Fill(sidebar);
        VerticalLayoutGroup sideLayout = sidebar.AddComponent<VerticalLayoutGroup>();
        sideLayout.padding = new RectOffset(12, 12, 10, 10);
        sideLayout.spacing = 4;
        sideLayout.childControlWidth = true;
        sideLayout.childControlHeight = false;
        sideLayout.childForceExpandWidth = true;
        sideLayout.childForceExpandHeight = false;
        for (int i = 0; i < Tabs.Length; i++)
        {
            var (tab, label) = Tabs[i];
            if (tab == Tab.Header)   // section label, tinted with the colour of the tabs that follow it
            {
                // A header at the very end has no tab after it and takes the Settings colour.
                Tab next = i + 1 < Tabs.Length ? Tabs[i + 1].Item1 : Tab.Settings;
                Text h = Ui.Label(sidebar.transform, label.ToUpperInvariant(), 13,
                    Color.Lerp(Ui.TextDim, TabColor(next), 0.75f), TextAnchor.LowerLeft, true,
                    minWidth: -1, flexibleWidth: 1);
                // Keyed by position in Tabs, which is how ApplyNav finds each section's header.
                _headers[i] = h.gameObject;
                h.GetComponent<LayoutElement>().preferredHeight = 20;
                h.rectTransform.sizeDelta = new Vector2(h.rectTransform.sizeDelta.x, 20f);
                continue;
            }
            _tabButtons[tab] = Ui.Button(sidebar.transform, label, () => SwitchTab(tab), width: 200, height: 32,
                color: Dim(TabColor(tab)), fontSize: 16);
        }

        // content area: right of the nav column, below the title bar
        var area = new GameObject("ContentArea");
        area.transform.SetParent(container.transform, false);
        RectTransform aRt = area.AddComponent<RectTransform>();
        aRt.anchorMin = new Vector2(0.21f, 0.00f);
        aRt.anchorMax = new Vector2(1.00f, 0.89f);
        aRt.offsetMin = new Vector2(8f, 8f);
        aRt.offsetMax = new Vector2(-8f, -8f);
        _content = UIFactory.ScrollableVerticalList("List", area.transform, out _scroll);
        _scroll.scrollSensitivity = 30f;
        _content.sizeDelta = new Vector2(0f, _content.sizeDelta.y);

        ApplyNav();
        Rebuild();
    }

    static void Fill(GameObject go)
    {
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
    }

    // --- Guide ------------------------------------------------------------------

    // The panel's own name and the pages it shows, so the guide can flip through them.
    internal string Title => AppTitle;
    /// <summary>
    /// ShowPage takes an index from 0 to PageCount - 1 over the pages only; anything outside throws
    /// from ElementAt.
    /// </summary>
    internal int PageCount => Tabs.Count(t => t.Item1 != Tab.Header);
    internal string ShowPage(int i)
    {
        (Tab tab, string label) = Tabs.Where(t => t.Item1 != Tab.Header).ElementAt(i);
        SwitchTab(tab);
        // a page shown by the guide always starts at the top
        if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        return label;
    }

    // Whether this panel has a Recipes page, so the guide can show it.
    internal bool TourHasRecipes => Tabs.Any(t => t.Item1 == Tab.Recipes);

    // Whether a background recipe search is in progress, so the intro can wait for it.
    internal bool TourSearching => RecipeFinder.Running;

    internal void TourScroll(float v)
    {
        if (_scroll != null) _scroll.verticalNormalizedPosition = v;
    }

    // Scrolls the list so the "Best mixes" heading and the results under it come into view.
    internal void TourScrollToResults()
    {
        if (_scroll == null || _finderResultsTop == null) return;
        RectTransform rt = _scroll.content;
        // Without this pass the button's position can still hold its pre-layout value.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        // Positions inside the list run downward as negative y, so negating gives the distance
        // from the top, with 30 px of margin above. Example: -850 scrolls to 820.
        float y = -_finderResultsTop.GetComponent<RectTransform>().anchoredPosition.y - 30f;
        rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, Math.Max(0f, y));
    }

    // Opens the Recipes page in the given mode for the guide.
    internal void TourRecipes(int mode)
    {
        // Set directly rather than through SwitchTab, so pending confirmations survive.
        _tab = Tab.Recipes;
        if (mode == 1)
        {
            // two effects to search for, preferring these, else the first two known ones
            List<string> all = RecipeFinder.AllEffects().ToList();
            _finderEffects.Clear();
            string[] pref = { "Energizing", "Anti-Gravity", "Glowing", "Electrifying" };
            foreach (string e in pref.Where(all.Contains).Take(2)) _finderEffects.Add(e);
            // The fallback runs only when none of the preferred effects exist; with exactly one of
            // them, only one effect is searched.
            if (_finderEffects.Count == 0) foreach (string e in all.Take(2)) _finderEffects.Add(e);
        }
        else if (mode == 2 && RecipeFinder.Results.Count > 0)
        {
            // mirror the top result into the builder
            List<RecipeFinder.Mixer> mixers = RecipeFinder.Mixers();
            _builderBase = _finderBase;
            _builderChain.Clear();
            // Steps are matched to mixers by name; an unknown name is skipped, so the chain can
            // come out shorter than the result.
            foreach (string st in RecipeFinder.Results[0].Steps)
            {
                RecipeFinder.Mixer m = mixers.FirstOrDefault(x => x.Name == st);
                if (m != null) _builderChain.Add(m);
            }
        }
        _recipeMode = mode;
        Rebuild();
        TourScroll(1f);
    }

    void SwitchTab(Tab tab)
    {
        // confirmation prompts are only good for the view they were asked on
        _confirmDelete = null;
        _confirmCust = null;
        _confirmTransferDelete = null;
        _tab = tab;
        Rebuild();
    }

    /// <summary>
    /// Commas around both the list and the label make this an exact entry match, so hiding "Deal"
    /// cannot also hide "Deals". Example: ",Deals,Stock," contains ",Stock," but not ",Stoc,".
    /// </summary>
    internal static bool PageHidden(string label) => $",{Mod.HiddenPages.Value}," .Contains($",{label},");
    internal static void SetPageHidden(string label, bool hidden)
    {
        // Removing before adding keeps one entry per label whichever way the flag goes.
        var parts = Mod.HiddenPages.Value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        parts.Remove(label);
        if (hidden) parts.Add(label);
        Mod.HiddenPages.Value = string.Join(",", parts);
        // Saved at once, then every open panel redraws its navigation.
        Mod.Prefs.SaveToFile(false);
        foreach (TweaksApp a in Instances) a.ApplyNav();
    }

    // Reflect hidden pages: empty section headers go away, and a hidden current page is left.
    void ApplyNav()
    {
        // Only EmpireApp reflects hidden pages in its nav column.
        if (this is not EmpireApp) return;   // hidden pages are Empire's; Control's own "Staff" page shares a label with one
        bool anyInSection = false;
        int headerIdx = -1;

        void ReflowHeader()
        {
            if (headerIdx >= 0 && _headers.TryGetValue(headerIdx, out GameObject header) && header != null)
                header.SetActive(anyInSection);
        }

        for (int i = 0; i < Tabs.Length; i++)
        {
            var (tab, label) = Tabs[i];
            if (tab == Tab.Header)
            {
                // A new header closes the previous section, so that section's header is shown or
                // hidden now.
                ReflowHeader();
                headerIdx = i;
                anyInSection = false;
                continue;
            }
            bool shown = !PageHidden(label);
            if (_tabButtons.TryGetValue(tab, out Button tabButton) && tabButton != null)
                tabButton.transform.parent.gameObject.SetActive(shown);
            anyInSection |= shown;
        }
        // The last section has no header after it, so it is closed here.
        ReflowHeader();
        // if the page we're on was just hidden, move to the first page that is still shown
        (Tab tab, string label) cur = Tabs.FirstOrDefault(t => t.Item1 == _tab);
        // A page not listed in Tabs, such as NewOrder, yields a default tuple with a null label
        // and is left alone.
        if (cur.label != null && PageHidden(cur.label))
        {
            (Tab tab, string label) next = Tabs.FirstOrDefault(t => t.Item1 != Tab.Header && !PageHidden(t.Item2));
            // If every page is hidden, the current page stays.
            if (next.label != null) { _tab = next.tab; Rebuild(); }
        }
    }

    // Periodic refresh: the balances, and the watched pages only when something on them changed
    internal void Tick()
    {
        // Does nothing while the panel is closed or before its UI exists.
        if (_content == null || !IsOpen()) return;
        // a rebuild wanted while the mouse button was down runs once the button is released
        if (_rebuildAfterClick && !Input.GetMouseButton(0)) { _rebuildAfterClick = false; Rebuild(); }
        float t = Time.realtimeSinceStartup;

        // Balances refresh at most once a second, and only while a MoneyManager exists.
        if (t > _nextBank)
        {
            _nextBank = t + 1f;
            if (Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.InstanceExists
                && _bankLabel != null)
            {
                Il2CppScheduleOne.Money.MoneyManager mm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance;
                _bankLabel.text = $"Cash {Il2CppScheduleOne.Money.MoneyManager.FormatAmount(mm.cashBalance, false, false)}" +
                    $"    Bank {Il2CppScheduleOne.Money.MoneyManager.FormatAmount(mm.onlineBalance, false, false)}";
            }
        }

        bool watching = _tab == Tab.Today || _tab == Tab.Deals || _tab == Tab.Stock || _tab == Tab.Staff || _tab == Tab.Deliveries
            || _tab == Tab.Laundering || _tab == Tab.Dealers || _tab == Tab.Orders || _tab == Tab.Stations;
        // Never rebuilds while the player is typing, so the field being edited is not destroyed.
        if (watching && t > _nextRefresh && !Ui.IsTyping())
        {
            _nextRefresh = t + 2f;
            // rebuild only when something actually changed, so the list keeps its scroll while idle
            if (Signature() != _lastSignature) Rebuild();
        }
    }

    // A cheap fingerprint of what the current page shows, so the dashboards and stock page only
    // rebuild when there is something to show rather than every couple of seconds.
    string Signature()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            switch (_tab)
            {
                case Tab.Today:
                    // what its cards count: deals, ready deals, dealer cash and product, unpaid staff,
                    // laundering room, watched items and auto-order results, deliveries
                    foreach (DealInfo d in Deals.Active())
                        sb.Append(d.Customer).Append(d.Dealer).Append(d.Payment).Append(d.MinsUntilExpiry / 30).Append(d.Items.Count).Append('|');
                    if (RemoteDeals.On) sb.Append('r').Append(RemoteDeals.ReadyCount());
                    foreach (DealerInfo d in Dealers.Recruited())
                    {
                        sb.Append((int)d.Cash);
                        foreach ((string id, string _, int units) in d.Product) sb.Append(id).Append(units);
                    }
                    sb.Append(Staff.All().Count(e => !e.PaidForToday));
                    sb.Append((int)Launder.Owned().Sum(l => l.Free)).Append('|').Append((int)Launder.Cash());
                    foreach (OrderRule r in AutoOrders.Rules) sb.Append(r.Enabled).Append(r.LastResult).Append(SafeLow(r));
                    if (NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.InstanceExists)
                        foreach (Il2CppScheduleOne.Delivery.DeliveryInstance d in
                            NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries)
                            if (d != null) sb.Append(d.Status);   // the list can hold empty entries
                    break;
                case Tab.Deals:
                    // status or an open dialogue change, or a deal is added or topped up
                    foreach (DealInfo d in Deals.Active())
                        sb.Append(d.Customer).Append(d.Payment).Append(d.Tracked).Append(d.MinsUntilExpiry / 30).Append(d.Items.Count).Append('|');
                    sb.Append(Mod.PlanMode.Value);
                    if (RemoteDeals.On) sb.Append('r').Append(RemoteDeals.ReadyCount());
                    if (Mod.PlanMode.Value == "Stock")
                        foreach (var kv in DealPlanner.CountPacked()) sb.Append(kv.Key).Append(kv.Value);
                    break;
                case Tab.Stock:
                    List<Il2CppScheduleOne.Property.Property> owned = Stock.OwnedProperties();
                    if (owned.Count > 0)
                        foreach (StockLine l in Stock.Count(owned[Math.Min(_propIndex, owned.Count - 1)]))
                            sb.Append(l.Key).Append(l.Quantity).Append('|');
                    break;
                case Tab.Staff:
                    foreach (var e in Staff.All())
                        sb.Append(e.FullName).Append(e.PaidForToday).Append(e.AssignedProperty?.PropertyCode).Append('|');
                    sb.Append(Mod.AutoPayEmployees.Value).Append(Mod.PayFrom.Value).Append(Mod.AutoPaySkip.Value);
                    break;
                case Tab.Deliveries:
                    if (NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.InstanceExists)
                        foreach (Il2CppScheduleOne.Delivery.DeliveryInstance d in
                            NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries)
                            if (d != null)   // the list can hold empty entries
                                sb.Append(d.DeliveryID).Append(d.Status).Append(d.TimeUntilArrival).Append('|');
                    break;
                case Tab.Dealers:
                    foreach (DealerInfo d in Dealers.Recruited())
                    {
                        sb.Append(d.Name).Append((int)d.Cash).Append(d.Customers.Count).Append(d.OtherItems);
                        foreach ((string _, string n, int held) in d.Product) sb.Append(n).Append(held);
                        sb.Append('|');
                    }
                    foreach (DealInfo d in Deals.Active())          // a dealer being assigned changes the page
                        if (d.Dealer != null) sb.Append(d.Customer).Append(d.Dealer);
                    break;
                case Tab.Orders:
                    if (NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.InstanceExists)
                        foreach (Il2CppScheduleOne.Delivery.DeliveryInstance d in
                            NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries)
                            if (d != null)   // the list can hold empty entries
                                sb.Append(d.DeliveryID).Append(d.Status).Append(d.TimeUntilArrival / 10).Append('|');
                    foreach (OrderRule r in AutoOrders.Rules)   // result text changes without a delivery appearing
                    {
                        sb.Append(r.LastResult).Append(r.Enabled);
                        // the watched item's count changes when an order arrives
                        if (r.Mode == "LowStock" && r.Enabled)
                        {
                            Il2CppScheduleOne.Property.Property dest = Stock.FindProperty(r.DestinationCode);
                            if (dest != null) sb.Append(Stock.CountItem(dest, r.WatchItemId));
                        }
                        sb.Append('|');
                    }
                    // The cast applies to the balance before the division, so this is a 50-unit
                    // bucket. Example: 1249.9 becomes 1249, then 24.
                    sb.Append((int)NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance.onlineBalance / 50);
                    break;
                case Tab.Stations:
                    foreach (var p in Stock.OwnedProperties())
                        foreach (var st in BrickUnpack.Stations(p))
                            sb.Append(BrickUnpack.IsUnpack(st)).Append(BrickUnpack.IsUnpack(st) ? BrickUnpack.State(st).ToString() : "").Append('|');
                    break;
                case Tab.Laundering:
                    foreach (LaunderInfo s in Launder.Owned())
                    {
                        sb.Append(s.Name).Append(s.Capacity).Append(s.InProgress).Append('|');
                        // 10-minute buckets of the remaining time, for the same reason.
                        foreach (LaunderJob j in s.Jobs) sb.Append(j.MinsLeft / 10).Append(',');
                    }
                    sb.Append((int)Launder.Cash());
                    break;
            }
            return sb.ToString();
        }
        catch { return Guid.NewGuid().ToString(); }   // always rebuild if unsure
    }

    internal void Rebuild()
    {
        if (_content == null) return;
        // mid-clicking a field: defer, so the click finishes against stable layout
        if (Ui.CommittingField && Input.GetMouseButton(0)) { _rebuildAfterClick = true; return; }
        // Restarting the timer and storing the signature here keeps Tick from rebuilding again
        // straight after any rebuild.
        _nextRefresh = Time.realtimeSinceStartup + 2f;
        _lastSignature = Signature();
        // re-renders (settings toggles, +/- buttons) keep their place; a different page starts at the top
        float keepY = _content.anchoredPosition.y;
        // Compared with the page built last time, not with the one last selected, so a page
        // rebuilt by the timer keeps its scroll.
        bool sameTab = _builtTab == _tab;
        _builtTab = _tab;
        // nav buttons follow the current tab: the selected one is full colour, the rest are dimmed versions
        foreach (KeyValuePair<Tab, Button> pair in _tabButtons)
            pair.Value.targetGraphic.color =
                pair.Key == _tab || (pair.Key == Tab.Orders && _tab == Tab.NewOrder) ? TabColor(pair.Key) : Dim(TabColor(pair.Key));
        // controls on this page pick up the current section's colour instead of always-teal buttons
        Ui.Tint = TabColor(_tab == Tab.Settings ? Tab.SetGeneral : _tab);

        for (int i = _content.childCount - 1; i >= 0; i--)
        {
            GameObject child = _content.GetChild(i).gameObject;
            // deactivate now; Unity's destroy happens at end of frame
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }

        try
        {
            // A non-host sees the warning on every page but the read-only ones listed here.
            if (!Net.IsHost && _tab != Tab.Recipes && _tab != Tab.Stock && _tab != Tab.Today
                && _tab != Tab.Deliveries && _tab != Tab.Laundering && _tab != Tab.Dealers)
            {
                Transform note = Ui.Card(_content, Ui.Warn * 0.6f);
                Ui.Label(note, "You are not the host. Paying staff, auto orders and settings only work for the host.", 16);
            }

            // the name and what the page asks for, above its controls, so a page explains itself
            if (Pages.TryGetValue(_tab, out var head))
            {
                GameObject hero = new GameObject("PageHeader");
                hero.transform.SetParent(_content, false);
                hero.AddComponent<RectTransform>();
                VerticalLayoutGroup hl = hero.AddComponent<VerticalLayoutGroup>();
                hl.padding = new RectOffset(6, 6, 4, 6);
                hl.spacing = 2f;
                hl.childControlWidth = true;
                hl.childControlHeight = true;
                hl.childForceExpandHeight = false;
                Color tint = TabColor(_tab);
                Ui.Label(hero.transform, head.Item1, 26, Color.Lerp(Ui.TextMain, tint, 0.55f),
                    TextAnchor.MiddleLeft, true);
                Ui.Label(hero.transform, head.Item2, 15, Ui.TextDim, TextAnchor.MiddleLeft);
                // an accent bar under the title so the colour is visible at a glance, not just tinting the title
                Transform bar = Ui.Row(hero.transform, 0f, 0);
                var rule = new GameObject("Underline");
                rule.transform.SetParent(bar, false);
                rule.AddComponent<RectTransform>();
                rule.AddComponent<Image>().color = tint;
                var le = rule.AddComponent<LayoutElement>();
                le.preferredHeight = 3;
                le.minHeight = 3;
                le.preferredWidth = 120;
                le.flexibleWidth = 0;
                Ui.Spacer(bar);
            }

            switch (_tab)
            {
                case Tab.Today: BuildToday(); break;
                case Tab.Deals: BuildDeals(); break;
                case Tab.Stock: BuildStock(); break;
                case Tab.Staff: BuildStaff(); break;
                case Tab.Deliveries: BuildDeliveries(); break;
                case Tab.Laundering: BuildLaundering(); break;
                case Tab.Recipes: BuildRecipes(); break;
                case Tab.Stations: BuildStations(); break;
                case Tab.Transfers: BuildTransfers(); break;
                case Tab.Dealers: BuildDealers(); break;
                case Tab.Orders: BuildOrders(); break;
                case Tab.NewOrder: BuildNewOrder(); break;
                default:
                    // Plain Settings opens on the General section.
                    if (IsSettings(_tab)) BuildSettings(_tab == Tab.Settings ? Tab.SetGeneral : _tab);
                    break;
            }
        }
        catch (Exception e)
        {
            Mod.Warn($"Tweaks app: {e}");
            Transform card = Ui.Card(_content, Ui.Danger);
            Ui.Label(card, $"Something went wrong: {e.Message}", 16);
        }

        // Forced so the content height is current before the scroll position is clamped against
        // it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        if (_scroll != null)
        {
            // Without this, leftover drag momentum can move the list away from the restored
            // position.
            _scroll.StopMovement();   // kill any residual drag momentum so a rebuild can't snap it back
            float viewH = _scroll.viewport != null ? _scroll.viewport.rect.height : 0f;
            // Example: content 1200 high in a 500 viewport gives 700; a kept position of 900 is
            // clamped to 700 so the list cannot sit past its end.
            float maxScroll = Mathf.Max(0f, _content.rect.height - viewH);
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, sameTab ? Mathf.Clamp(keepY, 0f, maxScroll) : 0f);
        }
    }
}
