/*
 * Drives the PerfectMapIcons plugin through xunit facts against a Minimap, checking the sprites,
 * location icons, marker panel, click handling, timed ship watch and unloading that the plugin
 * installs. Each fact calls Start, which captures console output, creates the BepInEx_Manager
 * object carrying the plugin, and builds a fresh Minimap with any named location icons. Start can
 * also run one frame so the map opens. Dispose, which xunit calls after every fact, restores the
 * console writer, language, config file and mouse position, because all of them are process-wide.
 * Parallel runs are off at assembly level because facts share that global state.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using PinType = Minimap.PinType;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plugin as BepInEx does and runs the map as the game does; the plugin is destroyed at its end.
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Facts that test settings write this file before Start so the plugin reads it on load, and
    /// Dispose deletes it so later facts see defaults.
    /// </summary>
    const string ConfigPath = "BepInEx/config/PerfectMapIcons.cfg";
    /// <summary>
    /// The real console writer, kept so Dispose can put it back after Start has redirected output
    /// to log.
    /// </summary>
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// Collects everything written to the console, which facts search for the plugin's log lines.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Holds the plugin component; Unload destroys it mid-fact to check that the plugin undoes its
    /// changes.
    /// </summary>
    GameObject manager;
    Minimap map;

    /// <summary>
    /// xunit builds a new instance for every fact, so the config folder is ensured before any fact
    /// writes ConfigPath.
    /// </summary>
    public JobTests() { Directory.CreateDirectory("BepInEx/config"); }

    /// <summary>
    /// With open true, one zero-length frame runs so the map's start logic and the plugin's changes
    /// to it take effect; with false the map stays unopened and only sprite lookups are under test.
    /// </summary>
    void Start(bool open, params string[] locations)
    {
        // Redirecting before the plugin is added is what lets its load message land in log.
        Console.SetOut(log);
        manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<PerfectMapIcons>();
        map = new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        // Each location gets a placeholder from Minimap.Blank, so a fact can tell whether the
        // plugin replaced it.
        foreach (string n in locations) map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = n, m_icon = Minimap.Blank(n) });
        if (open) MonoBehaviour.RunFrame(0f);
    }

    public void Dispose()
    {
        // Both objects are destroyed every time, so no fact sees another fact's plugin or map.
        UnityEngine.Object.Destroy(manager);
        UnityEngine.Object.Destroy(map.gameObject);
        Console.SetOut(console);
        // Facts that switch language would otherwise leave it set for the facts that follow.
        Localization.instance.SetLanguage("English");
        File.Delete(ConfigPath);
        // Click facts move the pointer, so it goes back to the origin for the rest.
        Input.mousePosition = new Vector3(0f, 0f, 0f);
    }

    [Fact]
    public void Load()
    {
        Start(false);
        Assert.Contains("[Info:PerfectMapIcons] PerfectMapIcons 1.6.15 loaded", log.ToString());
        Sprite slot0 = map.GetSprite(PinType.Icon0);
        // Unity sprite rects count y from the bottom of the texture, which is why the first slot's
        // y is a subtraction.
        Assert.Equal(new Rect(0, 1254 - 261, 276, 261), slot0.rect);
        Assert.Equal("PerfectMapIcons_3", map.GetSprite((PinType)107).name);
        Assert.Equal("PMI_Portal_Custom", map.GetSprite(PinType.Icon4).name);
    }

    [Fact]
    public void MapStart()
    {
        Start(true, "Eikthyrnir");
        // Opening the map rewrites the icon table, the location list, the selection button art,
        // the pin prefab and both player and ship markers.
        Assert.Equal("PerfectMapIcons_16", map.m_icons.Single(e => e.m_name == PinType.Memorial).m_icon.name);
        Assert.Equal("PerfectMapIcons_8", map.m_locationIcons[0].m_icon.name);
        Assert.Equal("PerfectMapIcons_1", map.m_selectedIcon1.transform.parent.GetComponent<Image>().sprite.name);
        Assert.Equal("PerfectMapIcons_23", map.m_pinPrefab.transform.Find("Checked").GetComponent<Image>().sprite.name);
        Image ship = map.m_smallShipMarker.GetComponent<Image>();
        Assert.Equal("PMI_PlayerShipMarker", ship.sprite.name);
        // Scales are compared as exact floats, so any change to the plugin's scale values must be
        // matched here.
        Assert.Equal(1.625f, ship.rectTransform.localScale.x);
        Assert.Equal(13f / 9.6f, map.m_largeShipMarker.localScale.x);
        Assert.Equal("PMI_Player", map.m_largeMarker.GetComponent<Image>().sprite.name);
        Assert.Equal(0.765f, map.m_smallMarker.localScale.x);
        // A second start of the same map only puts the ship markers back.
        ship.sprite = null;
        map.m_icons[0].m_icon = null;
        map.Start();
        Assert.Equal("PMI_PlayerShipMarker", ship.sprite.name);
        Assert.Null(map.m_icons[0].m_icon);
        Assert.Equal(14, map.m_selectedIcon0.transform.parent.parent.GetComponentsInChildren<Button>(true).Length);
    }

    [Fact]
    public void PinSprites()
    {
        Start(false);
        Sprite own = map.m_icons.Single(e => e.m_name == PinType.Player).m_icon;
        // Boss and Hildir1 reuse location art; the player's own sprite is left exactly as the game
        // set it, and type 131 gets no sprite while 130 does.
        Assert.Equal("PerfectMapIcons_8", map.GetSprite(PinType.Boss).name);
        Assert.Equal("PerfectMapIcons_13", map.GetSprite(PinType.Hildir1).name);
        Assert.Equal("PerfectMapIcons_10", map.GetSprite((PinType)110).name);
        Assert.Equal("PerfectMapIcons_30", map.GetSprite((PinType)130).name);
        Assert.Same(own, map.GetSprite(PinType.Player));
        Assert.Null(map.GetSprite((PinType)131));
    }

    [Fact]
    public void LocationIcons()
    {
        Start(true, "Vendor_BlackForest");
        Assert.Equal("PerfectMapIcons_17", map.GetLocationIcon("Vendor_BlackForest").name);
        // A name never added to the map's location list yields null, unlike LocationRules, where a
        // listed but unmatched name falls back to slot 21.
        Assert.Null(map.GetLocationIcon("Nowhere"));
    }

    [Fact]
    public void LocationRules()
    {
        // Written before Start so it is read on load; it beats the built-in choice for Eikthyrnir,
        // turning slot 8 into slot 17.
        File.WriteAllText(ConfigPath, "[Icons]\nLocationOverrides = Eikthyrnir=17\n");
        Localization.instance.SetLanguage("Klingon");
        // One made-up word in a made-up language lets names match the localized $enemy_fader text
        // regardless of case, so "qah TLHINGAN" resolves like the boss altars.
        Localization.instance.AddWord("$enemy_fader", "QaH tlhIngan");
        string[] names = { "Eikthyrnir", "UpgradeStation_Forge", "GDKing_altar", "масса Костей", "qah TLHINGAN",
            "Hildir_crypt", "Hildir_cave", "Hildir_tower", "Hildir_camp", "Nowhere" };
        Start(true, names);
        string[] icons = names.Select(n => map.GetLocationIcon(n).name).ToArray();
        Assert.Equal(new[] { "PerfectMapIcons_17", "PMI_New_1", "PerfectMapIcons_8", "PerfectMapIcons_8", "PerfectMapIcons_8",
            "PerfectMapIcons_13", "PerfectMapIcons_14", "PerfectMapIcons_15", "PerfectMapIcons_18", "PerfectMapIcons_21" }, icons);
        // A second lookup of the same name must not log again, so the mapping line appears only
        // once.
        map.GetLocationIcon("Nowhere");
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("Location icon: Nowhere -> runestone"));
    }

    [Fact]
    public void OverridesSetting()
    {
        // The entries are an empty one, a slot number of 99, a name with two equals signs and an
        // empty name; of all of them only Crypt4=13 takes effect, and even y=7 ends on fallback
        // slot 21.
        File.WriteAllText(ConfigPath, "[Icons]\nLocationOverrides = Crypt4=13;;x=99;a=b=1;=5;y=7\n");
        Start(true, "Crypt4", "x", "a", "y");
        Assert.Equal(new[] { "PerfectMapIcons_13", "PerfectMapIcons_21", "PerfectMapIcons_21", "PerfectMapIcons_21" },
            new[] { "Crypt4", "x", "a", "y" }.Select(n => map.GetLocationIcon(n).name));
        // Binding the same key returns the plugin's own entry, so setting Value changes overrides
        // live without restarting the map.
        manager.GetComponent<PerfectMapIcons>().Config.Bind("Icons", "LocationOverrides", "", "").Value = "Crypt4=19";
        Assert.Equal("PerfectMapIcons_19", map.GetLocationIcon("Crypt4").name);
    }

    [Fact]
    public void AddingPins()
    {
        Start(false);
        Minimap.PinData added = map.AddPin(new Vector3(10f, 10f, 0f), (PinType)130, "", true, false);
        // A pin of type 130 grows m_visibleIconTypes to 131 entries so its type index stays in
        // range and the pin is shown.
        Assert.Equal(131, map.m_visibleIconTypes.Length);
        Assert.True(added.m_iconElement.gameObject.activeInHierarchy);
        Minimap.PinData boss = map.AddPin(new Vector3(0f, 0f, 0f), PinType.Boss, "Eikthyr", false, false);
        Assert.Equal("PerfectMapIcons_8", boss.m_icon.name);
        // Another player's pin gets the co-op sprite instead of the local player sprite.
        Assert.Equal("PMI_CoopPlayer", map.AddPin(new Vector3(0f, 0f, 0f), PinType.Player, "Bob", false, false).m_iconElement.GetComponent<Image>().sprite.name);
        // Scale depends on type: 130 gets 1.25, 127 gets 2.5 and a ping keeps 1.
        Assert.Equal(1.25f, added.m_iconElement.localScale.x);
        Assert.Equal(2.5f, map.AddPin(new Vector3(0f, 0f, 0f), (PinType)127, "", true, false).m_iconElement.localScale.x);
        Assert.Equal(1f, map.AddPin(new Vector3(0f, 0f, 0f), PinType.Ping, "", false, false).m_iconElement.localScale.x);
    }

    [Fact]
    public void MarkerPanel()
    {
        Start(true);
        Transform panel = map.m_selectedIcon0.transform.parent.parent;
        Button[] buttons = panel.GetComponentsInChildren<Button>(true);
        Assert.Equal(14, buttons.Length);
        // The button at index 6 selects type 121 with slot 21 art and has no UIInputHandler.
        // Clicking it sets m_selectedType and registers its Selected child in m_selectedIcons.
        Assert.Equal("PerfectMapIcons_21", buttons[6].GetComponent<Image>().sprite.name);
        Assert.Null(buttons[6].GetComponent<UIInputHandler>());
        buttons[6].onClick.Invoke();
        Assert.Equal((PinType)121, map.m_selectedType);
        Assert.Same(buttons[6].transform.Find("Selected").GetComponent<Image>(), map.m_selectedIcons[(PinType)121]);
        Assert.Equal("Markers", panel.GetComponentsInChildren<TMP_Text>(true).Single().text);
        // Layout positions are checked exactly, so the plugin's layout numbers and these must
        // change together.
        Assert.Equal(-78f, map.m_selectedIconDeath.transform.parent.parent.GetComponent<RectTransform>().anchoredPosition.y);
        Assert.Equal("PerfectMapIcons_8", map.m_selectedIconBoss.transform.parent.GetComponent<Image>().sprite.name);
        Assert.Equal("PMI_CoopPlayer", map.m_publicPosition.transform.Find("Icon").GetComponent<Image>().sprite.name);
        Assert.Equal(680f, map.transform.Find("SharedPanel").GetComponent<RectTransform>().anchoredPosition.x);
        Assert.Equal(-24f, panel.Find("iconhints").GetComponent<RectTransform>().anchoredPosition.x);
    }

    [Fact]
    public void PanelGrid()
    {
        Localization.instance.SetLanguage("Russian");
        Start(true);
        RectTransform panel = (RectTransform)map.m_selectedIcon0.transform.parent.parent;
        Button[] b = panel.GetComponentsInChildren<Button>(true);
        // The 14 buttons form two columns: button 0 has nothing above or to its left, goes down to
        // 2 and right to 1, and the last button, 13, goes up to 11 and left to 12.
        Assert.Equal(new Vector2(120f, 434f), panel.sizeDelta);
        Assert.Equal(new Vector2(86f, -364f), b[13].GetComponent<RectTransform>().anchoredPosition);
        Assert.Equal(new Selectable[] { null, b[2], null, b[1] },
            new[] { b[0].navigation.selectOnUp, b[0].navigation.selectOnDown, b[0].navigation.selectOnLeft, b[0].navigation.selectOnRight });
        Assert.Equal(new Selectable[] { b[11], null, b[12], null },
            new[] { b[13].navigation.selectOnUp, b[13].navigation.selectOnDown, b[13].navigation.selectOnLeft, b[13].navigation.selectOnRight });
        Assert.Equal("Метки", panel.GetComponentsInChildren<TMP_Text>(true).Single().text);
        b[13].onClick.Invoke();
        // Selecting 130 lights only its own highlight and turns off the game's Icon0 and Icon4
        // highlights.
        Assert.Equal(new[] { true, false, false }, new[] { map.m_selectedIcons[(PinType)130].enabled, map.m_selectedIcon0.enabled, map.m_selectedIcon4.enabled });
    }

    [Fact]
    public void ClicksOverPanel()
    {
        Start(true);
        Input.mousePosition = new Vector3(1850f, 200f, 0f);
        Minimap.PinData pin = map.AddPin(Input.mousePosition, PinType.Icon1, "", true, false);
        // With the panel visible at this point, none of these calls act: the Icon1 pin stays
        // unchecked and no drag starts. With the panel hidden, the same calls check and then
        // remove it, start a drag at x 1850, and add an Icon0 pin and a ping.
        map.OnMapDblClick(); map.OnMapMiddleClick(); map.OnMapLeftDown(); map.OnMapLeftClick(); map.RemovePinUnderPointer();
        Assert.Equal(new[] { pin }, map.m_pins);
        Assert.False(pin.m_checked);
        Assert.Equal(0f, map.m_dragStart.x);
        map.m_selectedIcon0.transform.parent.parent.gameObject.SetActive(false);
        map.OnMapLeftDown(); map.OnMapLeftClick(); map.RemovePinUnderPointer(); map.OnMapDblClick(); map.OnMapMiddleClick();
        Assert.Equal(new[] { PinType.Icon0, PinType.Ping }, map.m_pins.Select(p => p.m_type));
        Assert.True(pin.m_checked);
        Assert.Equal(1850f, map.m_dragStart.x);
    }

    [Fact]
    public void ClickBesidePanel()
    {
        Start(true);
        Input.mousePosition = new Vector3(1790f, 200f, 0f);
        map.OnMapDblClick();
        Input.mousePosition = new Vector3(1792f, 447f, 0f);
        map.OnMapDblClick();
        // Only the first point adds a pin, so the area blocked by the panel covers the second
        // point but not the first.
        Assert.Equal(new[] { 1790f }, map.m_pins.Select(p => p.m_pos.x));
    }

    [Fact]
    public void ShipWatch()
    {
        Start(true);
        // The small map hides the marker panel.
        GameObject panel = map.m_selectedIcon0.transform.parent.parent.gameObject;
        // The plugin checks on a timer: after 0.1 s the cleared ship sprite is still null, and
        // after a further 0.15 s it is restored and pin sizes are set.
        panel.SetActive(false);
        Image ship = map.m_smallShipMarker.GetComponent<Image>();
        RectTransform placed = map.AddPin(new Vector3(0f, 0f, 0f), (PinType)127, "", true, false).m_iconElement;
        RectTransform other = map.AddPin(new Vector3(0f, 0f, 0f), PinType.Icon2, "", true, false).m_iconElement;
        ship.sprite = null;
        MonoBehaviour.RunFrame(0.1f);
        Assert.Null(ship.sprite);
        MonoBehaviour.RunFrame(0.15f);
        Assert.Equal("PMI_PlayerShipMarker", ship.sprite.name);
        Assert.Equal(new[] { 39f, 37f }, new[] { placed.sizeDelta.x, other.sizeDelta.x });
        map.m_mode = Minimap.MapMode.Large;
        panel.SetActive(true);
        MonoBehaviour.RunFrame(0.25f);
        // In the large map with the panel shown, the type 127 pin shrinks from 39 to 34.
        Assert.Equal(34f, placed.sizeDelta.x);
    }

    [Fact]
    public void ShipWatchRules()
    {
        Start(true);
        RectTransform pin = map.AddPin(new Vector3(0f, 0f, 0f), PinType.Icon2, "", true, false).m_iconElement;
        RectTransform ping = map.AddPin(new Vector3(0f, 0f, 0f), PinType.Ping, "", false, false).m_iconElement;
        RectTransform spawn = map.AddPin(new Vector3(0f, 0f, 0f), PinType.Icon3, "Spawn", false, false).m_iconElement;
        for (int i = 0; i < 4; i++) MonoBehaviour.RunFrame(0.25f);
        // After four 0.25 s frames, the large ship marker is 39 and marker pins are 37, while
        // pings and the pin named Spawn keep 32.
        Assert.Equal(new[] { 39f, 37f, 32f, 32f }, new[] { map.m_largeShipMarker.sizeDelta.x, pin.sizeDelta.x, ping.sizeDelta.x, spawn.sizeDelta.x });
        map.m_mode = Minimap.MapMode.None;
        map.m_selectedIcon0.transform.parent.parent.gameObject.SetActive(false);
        RectTransform late = map.AddPin(new Vector3(0f, 0f, 0f), PinType.Icon2, "", true, false).m_iconElement;
        map.m_smallShipMarker.GetComponent<Image>().sprite = null;
        MonoBehaviour.RunFrame(0.25f);
        // With the map closed and the panel hidden, the timer leaves both the new pin and the
        // cleared ship sprite untouched.
        Assert.Equal(32f, late.sizeDelta.x);
        Assert.Null(map.m_smallShipMarker.GetComponent<Image>().sprite);
    }

    [Fact]
    public void Unload()
    {
        Start(true);
        Minimap unopened = new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        Sprite own = unopened.m_icons[0].m_icon;
        // A map that never ran a frame still gets plugin sprites through GetSprite while the
        // plugin lives.
        Assert.NotSame(own, unopened.GetSprite(PinType.Icon0));
        UnityEngine.Object.Destroy(manager);
        // Once the plugin is destroyed, lookups return the game's sprites, visible types stay at
        // 17, type 110 has no sprite, and the opened map's panel is back to 5 buttons with no
        // label.
        Assert.Same(own, unopened.GetSprite(PinType.Icon0));
        unopened.AddPin(new Vector3(0f, 0f, 0f), PinType.Icon0, "", true, false);
        Assert.Equal(17, unopened.m_visibleIconTypes.Length);
        Assert.Null(map.GetSprite((PinType)110));
        Transform panel = map.m_selectedIcon0.transform.parent.parent;
        Assert.Equal(5, panel.GetComponentsInChildren<Button>(true).Length);
        Assert.Empty(panel.GetComponentsInChildren<TMP_Text>(true));
        // Dispose only destroys map, so this second map is destroyed here.
        UnityEngine.Object.Destroy(unopened.gameObject);
    }
}
