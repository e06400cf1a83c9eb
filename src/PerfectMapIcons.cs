/*
 * Replaces the game's map marker sprites with embedded artwork, adds extra placeable pin types and
 * rebuilds the marker panel, all through Harmony patches on the Minimap type, which is found by
 * name. Awake loads the atlases and artwork into the shared Sprites list, whose indices are the
 * icon ids the rest of the code uses, then builds the id-to-sprite index and applies the patches.
 * When the map's Start runs, Setup swaps sprites on existing entries, pins and markers, scales
 * them, builds the panel and starts a quarter-second coroutine that keeps ship markers and pin
 * sizes in step. Patches on GetSprite, GetLocationIcon and AddPin keep new pins and locations on
 * the replacement sprites, and several click handlers are skipped while the pointer is over the
 * panel. Map members are reached by reflection through Get and Set, which cache field lookups per
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Registers the plugin with BepInEx under the id PerfectMapIcons; the same string names the
/// Harmony instance created in Awake.
/// </summary>
[BepInPlugin("PerfectMapIcons", "PerfectMapIcons", "1.6.15")]
public sealed class PerfectMapIcons : BaseUnityPlugin
{
    /// <summary>
    /// Default localScale multiplier that ScaleIcon gives pin icons, except those showing the ship
    /// cell at index 27.
    /// </summary>
    const float IconScale = 1.25f;
    const float ShipPinScale = 2.0f;
    /// <summary>
    /// Uniform x and y localScale that SetupCore gives the small and large player markers.
    /// </summary>
    const float PlayerScale = 0.765f;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; the static patch methods reach instance state through
    /// it and do nothing while it is null.
    /// </summary>
    internal static PerfectMapIcons Instance;
    /// <summary>
    /// Extra pin sprites keyed by 100 plus the atlas index, for indices 0 to 30; removed indices
    /// map to Sprites[3], so each of the 31 keys has a sprite.
    /// </summary>
    internal static readonly Dictionary<int, Sprite> Custom = new Dictionary<int, Sprite>();
    /// <summary>
    /// The position in this list is the icon index used throughout: 0–24 come from map-atlas, 25–30
    /// from extra-atlas and 31–39 are appended by LoadNewArtwork. Removed indices hold null so that
    /// later positions stay aligned.
    /// </summary>
    static readonly List<Sprite> Sprites = new List<Sprite>();
    /// <summary>
    /// Atlas indices offered as placeable markers. The first five are served by the map's own
    /// buttons, and BuildUI clones a button for each of the rest, giving 14 slots.
    /// </summary>
    static readonly int[] Manual = {0, 1, 2, 3, 4, 10, 21, 23, 25, 26, 27, 28, 29, 30};
    /// <summary>
    /// Atlas cells that are skipped: they get a null entry in Sprites, are refused as overrides and
    /// map to Sprites[3] in Custom.
    /// </summary>
    static readonly HashSet<int> Removed = new HashSet<int> {7, 9, 11, 12, 22, 24};
    static readonly HashSet<Image> ScaledIcons = new HashSet<Image>();
    /// <summary>
    /// Large ship marker images whose sizeDelta has already been reduced, so ApplyShipPins shrinks
    /// each image by 25 only once.
    /// </summary>
    static readonly HashSet<Image> ReducedLargeShipMarkers = new HashSet<Image>();
    static readonly Dictionary<Image, Vector2> PlacedShipPinBaseSizes = new Dictionary<Image, Vector2>();
    /// <summary>
    /// Pin icon sizes as RefreshPlacedShipPinSizes first saw them. Growth is added to these bases,
    /// so repeated refreshes do not accumulate; SetupCore clears the table.
    /// </summary>
    static readonly Dictionary<Image, Vector2> MinimapPinBaseSizes = new Dictionary<Image, Vector2>();
    /// <summary>
    /// Minimap field names read by reflection; SetupCore restyles the ship markers and the player
    /// markers through them.
    /// </summary>
    static readonly string[] ShipFields = { "m_smallShipMarker", "m_largeShipMarker" };
    static readonly string[] PlayerFields = { "m_smallMarker", "m_largeMarker" };
    /// <summary>
    /// Font copied from the large map's biome name in SetupCore and used for labels that BuildUI
    /// creates afterwards.
    /// </summary>
    static TMP_FontAsset UIFont;
    static Sprite PlayerSprite, PlayerShipSprite, CoopPlayerSprite;
    /// <summary>
    /// Textures created by the loaders, kept so OnDestroy can destroy them; Release removes a
    /// source texture early.
    /// </summary>
    static readonly List<Texture2D> Textures = new List<Texture2D>();
    /// <summary>
    /// Display names indexed by atlas index; BuildUI uses them only to name the cloned buttons.
    /// </summary>
    static readonly string[] Names = { "Костёр", "Дом", "Молот", "Точка", "Портал", "Смерть", "Кровать", "Сообщение", "Босс", "Игрок", "Событие", "Пинг", "Область", "Башня I", "Башня II", "Башня III", "Мемориал", "Хальдор", "Хильдир", "Болотная ведьма", "Мегалиты", "Рунный камень", "Ветер", "Готово", "Шлем", "Малина", "Гриб", "Корабль", "Пещера тролля", "Крепость", "Кирка" };
    /// <summary>
    /// Maps the map's PinType enum names to the atlas index whose sprite replaces them.
    /// BuildSpriteIndex uses it for GetSprite, and SetupCore uses it on the m_icons entries.
    /// </summary>
    static readonly Dictionary<string, int> Types = new Dictionary<string, int> { { "Icon0", 0 }, { "Icon1", 1 }, { "Icon2", 2 }, { "Icon3", 3 }, { "Icon4", 4 }, { "Death", 5 }, { "Bed", 6 }, { "Boss", 8 }, { "RandomEvent", 10 }, { "Hildir1", 13 }, { "Hildir2", 14 }, { "Hildir3", 15 }, { "Memorial", 16 } };
    /// <summary>
    /// Resolved by name when the class initializes. Awake disables the plugin when it is null, and
    /// every patch target resolver then returns null.
    /// </summary>
    internal static Type MapType = AccessTools.TypeByName("Minimap");
    /// <summary>
    /// Looks up the nested PinType enum on first use and caches it; it stays null, and is looked up
    /// again, while MapType or the nested type is missing.
    /// </summary>
    static Type PinType { get {
        if (pinType == null && MapType != null)
            pinType = MapType.GetNestedType("PinType", BindingFlags.NonPublic | BindingFlags.Public);
        return pinType;
    } }
    static Type pinType;
    /// <summary>
    /// Boss classification per pin or location name, case-insensitive, holding 8 or -1.
    /// </summary>
    static readonly Dictionary<string, int> BossMemo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sprite for each numeric PinType value, consulted by the GetSprite prefix and filled by
    /// BuildSpriteIndex.
    /// </summary>
    static readonly Dictionary<int, Sprite> ById = new Dictionary<int, Sprite>();
    /// <summary>
    /// Field lookups cached per type, then per name. A field that is not found is cached as null
    /// too, so each miss costs one reflection lookup.
    /// </summary>
    static readonly Dictionary<Type, Dictionary<string, FieldInfo>> FieldCache = new Dictionary<Type, Dictionary<string, FieldInfo>>();
    /// <summary>
    /// Original anchoredPosition of each transform moved by ShiftX or ScaleY, so repeated calls
    /// offset from the same base instead of compounding.
    /// </summary>
    static readonly Dictionary<RectTransform, Vector2> BasePos = new Dictionary<RectTransform, Vector2>();
    /// <summary>
    /// Keys WarnOnce has already logged.
    /// </summary>
    static readonly HashSet<string> Warned = new HashSet<string>();

    // Built-in boss aliases.
    static readonly string[][] BossAliases = {
        new[] { "eikthyr", "эйктюр", "эйктир" },
        new[] { "gdking", "the elder", "elder", "древний" },
        new[] { "bonemass", "масса костей" },
        new[] { "dragonqueen", "$enemy_dragon", "moder", "моудер", "модер" },
        new[] { "goblinking", "yagluth", "яглут" },
        new[] { "seekerqueen", "the queen", "королева" },
        new[] { "fader", "фаутр", "фадер" },
        new[] { "frozenking", "kall", "fimbul", "калл", "фимбул", "dn_bossroom", "aesirpassage", "aesir_passage" }
    };
    /// <summary>
    /// Set on the first InitLocalization call, before the lookup runs, so a failed lookup is not
    /// retried until OnDestroy resets the flag.
    /// </summary>
    static bool locReady;
    /// <summary>
    /// Localized display names of the boss tokens, which BossIndex matches exactly.
    /// </summary>
    static string[] LocTokens;
    /// <summary>
    /// Location names already logged as falling back to the runestone, so each one is logged once.
    /// </summary>
    readonly HashSet<string> reported = new HashSet<string>();
    /// <summary>
    /// Exact location name to atlas index from the config, compared case-insensitively.
    /// </summary>
    readonly Dictionary<string, int> overrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Final LocationIndex result for each name; ParseOverrides clears it so that changed overrides
    /// take effect.
    /// </summary>
    readonly Dictionary<string, int> locationMemo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    readonly List<GameObject> extraButtons = new List<GameObject>();
    /// <summary>
    /// Boxed Boss value of PinType, parsed once by IsBossPin.
    /// </summary>
    static object bossPinType;
    /// <summary>
    /// The map instance SetupCore last prepared; ShipWatch works on it.
    /// </summary>
    object currentMap;
    /// <summary>
    /// Handle to the ShipWatch coroutine, so SetupCore starts it only once.
    /// </summary>
    Coroutine shipWatch;
    Harmony harmony;
    GameObject panel;
    RectTransform panelRect;
    Canvas panelCanvas;
    TMP_Text header;
    ConfigEntry<string> locationOverrides;
    static Type UIInputHandlerType;
    static MethodInfo SelectIconMethod;

    /// <summary>
    /// Icons showing the atlas ship cell (index 27) get 2.5, and all others get IconScale. The
    /// Count check keeps the lookup valid before the atlases have loaded.
    /// </summary>
    static void ScaleIcon(Image img)
    {
        if (img == null) return;

        float scale = IconScale;

        if (Sprites.Count > 27 && img.sprite == Sprites[27])
            scale = 2.5f;

        ForceScale(img, scale);
    }

    /// <summary>
    /// Two-level cache, first by type and then by field name. AccessTools.Field also finds
    /// non-public fields, and a null result is stored like any other.
    /// </summary>
    static FieldInfo FieldOf(Type t, string n)
    {
        Dictionary<string, FieldInfo> f;
        if (!FieldCache.TryGetValue(t, out f))
            FieldCache[t] = f = new Dictionary<string, FieldInfo>();
        FieldInfo r;
        if (!f.TryGetValue(n, out r))
            r = f[n] = AccessTools.Field(t, n);
        return r;
    }

    /// <summary>
    /// Reads a field by name on the object's runtime type. A null object and a missing field both
    /// give null, so callers treat absent data and absent fields alike.
    /// </summary>
    internal static object Get(object o, string n)
    {
        if (o == null) return null;
        var f = FieldOf(o.GetType(), n);
        return f == null ? null : f.GetValue(o);
    }
    /// <summary>
    /// A null object or a missing field is ignored silently. For a boxed struct the write lands on
    /// the box, so callers working on list elements must store the box back.
    /// </summary>
    internal static void Set(object o, string n, object v)
    {
        if (o == null) return;
        var f = FieldOf(o.GetType(), n);
        if (f != null) f.SetValue(o, v);
    }

    /// <summary>
    /// Logs only the first exception for each key, so patches that fire repeatedly do not flood the
    /// log; nothing is logged while Instance is null.
    /// </summary>
    static void WarnOnce(string where, Exception e)
    {
        if (Instance == null || !Warned.Add(where)) return;
        Instance.Logger.LogError(where + ": " + e);
    }

    /// <summary>
    /// Postfix on Minimap.Start, so Setup runs after the map has initialized its own fields.
    /// </summary>
    [HarmonyPatch]
    class StartMap
    {
        static MethodBase TargetMethod() { return MapType == null ? null : AccessTools.Method(MapType, "Start"); }
        static void Postfix(object __instance)
        {
            try { var i = Instance; if (i != null) i.Setup(__instance); }
            catch (Exception e) { if (Instance != null) Instance.Logger.LogError(e); }
        }
    }

    /// <summary>
    /// Prefix on GetSprite. When ById holds a sprite for the requested pin type value, it returns
    /// that sprite and skips the original; otherwise the original runs. Example: value 110 returns
    /// Custom[110], which is Sprites[10].
    /// </summary>
    [HarmonyPatch]
    class SpriteLookup
    {
        static MethodBase TargetMethod() { return MapType == null ? null : AccessTools.Method(MapType, "GetSprite"); }
        static bool Prefix(object[] __args, ref Sprite __result)
        {
            try
            {
                if (__args == null || __args.Length == 0) return true;
                // The argument arrives as object. Converting through Enum to its integer value
                // lets the custom ids 100–130, which have no enum names, match too.
                var v = __args[0] as Enum;
                if (v == null) return true;
                Sprite s;
                if (ById.TryGetValue(Convert.ToInt32(v), out s) && s != null) { __result = s; return false; }
            }
            catch (Exception e) { WarnOnce("GetSprite", e); }
            return true;
        }
    }

    /// <summary>
    /// Postfix on GetLocationIcon. It substitutes the sprite chosen by LocationIndex only when the
    /// game found an icon, so locations without a vanilla icon stay without one.
    /// </summary>
    [HarmonyPatch]
    class LocationLookup
    {
        static MethodBase TargetMethod() { return MapType == null ? null : AccessTools.Method(MapType, "GetLocationIcon"); }
        static void Postfix(object[] __args, ref Sprite __result)
        {
            try
            {
                if (__result == null) return;
                var i = Instance;
                // Nothing is replaced before the atlases are loaded.
                if (i == null || Sprites.Count == 0) return;
                string name = __args != null && __args.Length > 0 ? __args[0] as string : null;
                if (string.IsNullOrEmpty(name)) return;
                int k = i.LocationIndex(name);
                if (k >= 0 && k < Sprites.Count && Sprites[k] != null) __result = Sprites[k];
            }
            catch (Exception e) { WarnOnce("GetLocationIcon", e); }
        }
    }

    /// <summary>
    /// Wraps AddPin. The prefix widens the visibility array first, so a pin with a custom id beyond
    /// the original array length can be added; the postfix restyles the returned pin.
    /// </summary>
    [HarmonyPatch]
    class Add
    {
        static MethodBase TargetMethod() { return MapType == null ? null : AccessTools.Method(MapType, "AddPin"); }
        static void Prefix(object __instance)
        {
            try { Extend(__instance); }
            catch (Exception e) { WarnOnce("AddPin", e); }
        }
        static void Postfix(object __instance, object __result)
        {
            try
            {
                if (__result != null)
                {
                    // Boss pins are scaled inside ApplyBoss, and co-op player pins inside
                    // ApplyCoopPlayerPin.
                    ApplyBoss(__result);
                    ApplyCoopPlayerPin(__result);
                    var img = GetImage(Get(__result, "m_iconElement"));

                    // Ship pins get 2.5 directly; co-op player pins were already scaled above, and
                    // ping pins keep the game's scale.
                    if (IsPlayerPlacedShipPin(__result))
                        ForceScale(img, 2.5f);
                    else if (!IsCoopPlayerPin(__result) && !IsVanillaPingPin(__result))
                        ScaleIcon(img);
                }
            }
            catch (Exception e) { WarnOnce("AddPinPostfix", e); }
        }
    }

    // Right tools do not move the large map under the pointer.
    [HarmonyPatch]
    class MapClicks
    {
        /// <summary>
        /// Collects whichever of these map input handlers exist and skips names that are not found.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            if (MapType == null) yield break;
            foreach (var n in new[] { "OnMapDblClick", "OnMapLeftDown", "OnMapLeftClick", "OnMapMiddleClick",
                "RemovePinUnderPointer" })
            {
                var m = AccessTools.Method(MapType, n);
                if (m != null) yield return m;
            }
        }
        /// <summary>
        /// Returning false skips the original handler while the pointer is over the marker panel;
        /// if the check throws, the original runs.
        /// </summary>
        static bool Prefix()
        {
            try { return !PointerBlocked(); } catch { return true; }
        }
    }

    /// <summary>
    /// Order matters. Both atlases must load before LoadNewArtwork, which replaces index 4 and
    /// appends 31–39. Custom and the sprite index are built from the finished list, ParseOverrides
    /// validates against Sprites.Count, and the patches go in last so that no patched method sees
    /// empty tables.
    /// </summary>
    void Awake()
    {
        Instance = this;
        try
        {
            if (MapType == null)
            {
                Logger.LogError("PerfectMapIcons: type Minimap not found, plugin disabled.");
                enabled = false;
                return;
            }
            locationOverrides = Config.Bind("Icons", "LocationOverrides", "",
                "Exact location name=atlas index (0..30), separated by semicolons. Unknown locations use the runestone and are logged.");
            locationOverrides.SettingChanged += OnOverridesChanged;
            LoadAtlas("map-atlas.png", 5, 5);
            LoadAtlas("extra-atlas.png", 3, 2);
            LoadNewArtwork();
            // For example, i=7 is removed and maps to Sprites[3], while i=10 maps to Sprites[10].
            for (int i = 0; i < 31; i++) Custom[100 + i] = Removed.Contains(i) ? Sprites[3] : Sprites[i];
            BuildSpriteIndex();
            ParseOverrides();
            harmony = new Harmony("PerfectMapIcons");
            harmony.PatchAll(typeof(PerfectMapIcons).Assembly);
            Logger.LogInfo("PerfectMapIcons 1.6.15 loaded: "
                + "minimap pins enlarged by 5 px; "
                + "vanilla Ping and world-spawn markers excluded; "
                + "ship watcher throttled.");
        }
        catch (Exception e)
        {
            Logger.LogError(e);
            // On failure, any patches already applied are removed and the component is disabled,
            // leaving the game on its own sprites.
            try { if (harmony != null) harmony.UnpatchSelf(); harmony = null; } catch { }
            enabled = false;
        }
    }
    /// <summary>
    /// Reparses when the config entry changes at runtime.
    /// </summary>
    void OnOverridesChanged(object sender, EventArgs e) { ParseOverrides(); }
    /// <summary>
    /// Format is name=index pairs separated by semicolons: "MyCave=19;Tower=13" gives MyCave→19 and
    /// Tower→13. An entry is dropped silently if it lacks exactly one '=', has an empty name or a
    /// non-numeric index, has an index outside 0..Sprites.Count-1, or names a removed index. A
    /// later duplicate name wins.
    /// </summary>
    void ParseOverrides()
    {
        overrides.Clear();
        // Cached results may reflect the old overrides, so they are dropped as well.
        locationMemo.Clear();
        try
        {
            foreach (string raw in locationOverrides.Value.Split(';'))
            {
                if (raw.Length == 0) continue;
                string[] kv = raw.Split('=');
                if (kv.Length != 2) continue;
                string name = kv[0].Trim();
                int j;
                if (name.Length != 0 && int.TryParse(kv[1].Trim(), out j) && j >= 0 && j < Sprites.Count && !Removed.Contains(j))
                    overrides[name] = j;
            }
        }
        catch (Exception e) { Logger.LogWarning("LocationOverrides parse failed: " + e.Message); }
    }

    /// <summary>
    /// Draws on two sources: custom ids 100–130 from Custom, then vanilla PinType values through
    /// Types. An enum name the game lacks makes Enum.Parse throw, and that entry is skipped while
    /// the others are still indexed.
    /// </summary>
    static void BuildSpriteIndex()
    {
        ById.Clear();
        for (int i = 0; i < 31; i++)
        {
            Sprite s;
            if (Custom.TryGetValue(100 + i, out s) && s != null) ById[100 + i] = s;
        }
        if (PinType == null) return;
        foreach (var kv in Types)
        {
            try
            {
                int pinId = Convert.ToInt32(Enum.Parse(PinType, kv.Key));
                // Types values are atlas cells; for example, Boss maps to cell 8.
                Sprite s = Sprites[kv.Value];
                if (s != null) ById[pinId] = s;
            }
            catch { }
        }
    }

    /// <summary>
    /// Cuts an embedded PNG into cols×rows sprites and appends them to Sprites. Sprites.Count is
    /// the global index of the next cell, so the map atlas fills 0–24 and extra-atlas fills 25–30.
    /// A removed index gets null but still uses up its slot.
    /// </summary>
    static void LoadAtlas(string path, int cols, int rows)
    {
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        byte[] raw = ReadBytes(path);
        if (!ImageConversion.LoadImage(t, raw)) throw new IOException("Cannot load " + path);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        Textures.Add(t);
        // Cell edge coordinates in pixels, measured from the top-left. The 5-column atlas uses
        // uneven edges and the other a regular 512-pixel grid; these tables match only the two
        // call shapes used in Awake.
        int[] cx = cols == 5 ? new[] { 0, 276, 499, 745, 988, 1254 } : new[] { 0, 512, 1024, 1536 };
        int[] ry = rows == 5 ? new[] { 0, 261, 506, 741, 989, 1254 } : new[] { 0, 512, 1024 };
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                if (Removed.Contains(Sprites.Count)) { Sprites.Add(null); continue; }
                int x0 = cx[c], x1 = cx[c + 1], y0 = ry[r], y1 = ry[r + 1];
                // Texture rects are measured from the bottom, so the top-down band y0..y1 starts
                // at height − y1. Example: in a 1000-pixel-high texture, band 0..250 becomes a
                // rect starting at y=750 with height 250.
                Sprite sp = Sprite.Create(t, new Rect(x0, t.height - y1, x1 - x0, y1 - y0), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sp.name = "PerfectMapIcons_" + Sprites.Count;
                Sprites.Add(sp);
            }
        }
        // Makes the texture non-readable once the sprites exist, releasing its CPU-side copy;
        // later pixel reads on it would fail.
        t.Apply(false, true);
    }

    /// <summary>
    /// Grows m_visibleIconTypes to 131 entries, so ids up to 130 (100 + 30) can be indexed, and
    /// marks the new entries true so custom pins are shown. Example: a 20-entry array becomes 131
    /// entries, with 0–19 copied and 20–130 true. Arrays already that long, and a missing field,
    /// are left alone.
    /// </summary>
    internal static void Extend(object map)
    {
        if (map == null) return;
        bool[] visible = Get(map, "m_visibleIconTypes") as bool[];
        if (visible != null && visible.Length < 131)
        {
            bool[] extended = new bool[131];
            Array.Copy(visible, extended, visible.Length);
            for (int i = visible.Length; i < extended.Length; i++) extended[i] = true;
            Set(map, "m_visibleIconTypes", extended);
        }
    }

    /// <summary>
    /// The resource name is "PerfectMapIcons.Assets." plus the file name. The loop is needed
    /// because Stream.Read may return fewer bytes than requested; it stops at the end of the
    /// stream.
    /// </summary>
    static byte[] ReadBytes(string file)
    {
        using (Stream stream = typeof(PerfectMapIcons).Assembly.GetManifestResourceStream("PerfectMapIcons.Assets." + file))
        {
            if (stream == null) throw new IOException("Missing embedded asset: " + file);
            byte[] raw = new byte[stream.Length];
            int n, total = 0;
            while (total < raw.Length && (n = stream.Read(raw, total, raw.Length - total)) > 0) total += n;
            return raw;
        }
    }

    /// <summary>
    /// Decodes into a readable texture registered in Textures. Callers that need its pixels read
    /// them before calling Apply(false, true).
    /// </summary>
    static Texture2D ReadTexture(string file)
    {
        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        if (!ImageConversion.LoadImage(t, ReadBytes(file))) throw new IOException(file);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        Textures.Add(t);
        return t;
    }
    /// <summary>
    /// Unregisters and destroys a source texture once its pixels have been copied elsewhere.
    /// </summary>
    static void Release(Texture2D t) { if (t == null) return; Textures.Remove(t); UnityEngine.Object.Destroy(t); }
    /// <summary>
    /// Centre pivot, 100 pixels per unit and a full-rect mesh, the same settings as the LoadAtlas
    /// cells.
    /// </summary>
    static Sprite MakeSprite(Texture2D t, Rect rect, string name)
    {
        Sprite s = Sprite.Create(t, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        s.name = name;
        return s;
    }

    /// <summary>
    /// Must run after both atlases, because it overwrites Sprites[4] and appends the cards at
    /// indices 31–39. It also builds the ship, player and co-op player sprites.
    /// </summary>
    static void LoadNewArtwork()
    {
        Texture2D ship = ReadTexture("ship.png");
        // Keep the same native symbol and visible aspect. Pad only the smaller axis to make a transparent square.
        int squareSize = Math.Max(ship.width, ship.height);
        Texture2D shipSquare = new Texture2D(squareSize, squareSize, TextureFormat.RGBA32, false, false);
        Color32[] squarePixels = new Color32[squareSize * squareSize];
        Color32[] shipPixels = ship.GetPixels32();
        // Example: a 120×80 image gives squareSize 120, shipX 0 and shipY 20, leaving 20
        // transparent rows above and below.
        int shipX = (squareSize - ship.width) / 2;
        int shipY = (squareSize - ship.height) / 2;
        for (int y = 0; y < ship.height; y++)
            Array.Copy(shipPixels, y * ship.width, squarePixels, (shipY + y) * squareSize + shipX, ship.width);
        shipSquare.SetPixels32(squarePixels);
        shipSquare.Apply();
        shipSquare.filterMode = FilterMode.Bilinear; shipSquare.wrapMode = TextureWrapMode.Clamp;
        Textures.Add(shipSquare);
        PlayerShipSprite = MakeSprite(shipSquare, new Rect(0, 0, squareSize, squareSize), "PMI_PlayerShipMarker");
        // The sprite is created before the texture is made non-readable.
        shipSquare.Apply(false, true);
        Release(ship);

        Texture2D p = ReadTexture("player.png");
        PlayerSprite = MakeSprite(p, new Rect(0, 0, p.width, p.height), "PMI_Player");
        p.Apply(false, true);
        Texture2D p2 = ReadTexture("player2.png");
        CoopPlayerSprite = MakeSprite(p2, new Rect(0, 0, p2.width, p2.height), "PMI_CoopPlayer");
        p2.Apply(false, true);

        Texture2D cards = ReadTexture("bosses-portal-forge.png");
        Color32[] src = cards.GetPixels32();
        // Card boxes as x0, y0, x1, y1 in pixels, with y measured from the top of the sheet.
        int[,] b = {
            {39,32,395,373}, {484,45,694,390}, {792,21,1191,389}, {1210,30,1555,389}, {1594,98,1947,370},
            {8,411,426,767}, {496,398,731,770}, {822,406,1160,765}, {1222,412,1525,768}, {1573,397,1965,780}
        };
        for (int k = 0; k < 10; k++)
        {
            // Each box is widened by 2 pixels on every side, then centred in a square 24 pixels
            // larger than its longer side. Example: a 100×80 box gives W=104, H=84, S=128, ox=12
            // and oy=22.
            int x0 = b[k,0]-2, y0 = b[k,1]-2, x1 = b[k,2]+2, y1 = b[k,3]+2;
            int W = x1-x0, H = y1-y0, S = Math.Max(W,H)+24;
            Color32[] px = new Color32[S*S];
            int ox = (S-W)/2, oy = (S-H)/2;
            // Source row cards.height − y1 + y walks the box upward from its bottom edge in the
            // texture's bottom-up pixel order, so writing it to destination row oy+y keeps the
            // image upright.
            for (int y=0; y<H; y++) Array.Copy(src, (cards.height-y1+y)*cards.width+x0, px, (oy+y)*S+ox, W);
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false, false);
            t.SetPixels32(px); t.Apply(); t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; Textures.Add(t);
            Sprite s = MakeSprite(t, new Rect(0, 0, S, S), "PMI_New_" + k);
            t.Apply(false, true);
            // The first card replaces the atlas portal cell, destroying the old sprite; the other
            // nine land at 31–39 in order.
            if (k == 0) { UnityEngine.Object.Destroy(Sprites[4]); Sprites[4] = s; }
            else Sprites.Add(s);
        }
        Release(cards);
        Texture2D portal = ReadTexture("portal.png");
        Sprite customPortal = MakeSprite(portal, new Rect(0, 0, portal.width, portal.height), "PMI_Portal_Custom");
        // Index 4 is then replaced again by portal.png, destroying the first card's sprite; that
        // card's texture stays in Textures until OnDestroy.
        if (Sprites.Count > 4 && Sprites[4] != null) { UnityEngine.Object.Destroy(Sprites[4]); Sprites[4] = customPortal; }
        portal.Apply(false, true);
    }

    /// <summary>
    /// Resolves the Localization singleton by reflection and stores the localized names of eight
    /// boss tokens. Any missing piece leaves LocTokens null, and an entry is null when Localize
    /// returns something other than a string.
    /// </summary>
    static void InitLocalization()
    {
        if (locReady) return; locReady = true;
        try
        {
            Type lt = AccessTools.TypeByName("Localization");
            if (lt == null) return;
            PropertyInfo pi = AccessTools.Property(lt, "instance");
            if (pi == null) return;
            object inst = pi.GetValue(null, null);
            if (inst == null) return;
            MethodInfo loc = AccessTools.Method(lt, "Localize", new[] { typeof(string) });
            if (loc == null) return;
            string[] keys = { "$enemy_eikthyr","$enemy_gdking","$enemy_bonemass","$enemy_dragon","$enemy_goblinking","$enemy_seekerqueen","$enemy_fader","$enemy_frozenking" };
            string[] vals = new string[keys.Length];
            for (int i=0;i<keys.Length;i++) vals[i] = loc.Invoke(inst, new object[]{keys[i]}) as string;
            LocTokens = vals;
        }
        catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Localization lookup failed: " + e.Message); }
    }

    /// <summary>
    /// Returns 8, the boss cell, or -1. It first runs a substring check of the lowercased name
    /// against BossAliases ("Altar_Eikthyr" contains "eikthyr", giving 8), then an exact
    /// case-insensitive match against the localized boss names. Both outcomes are memoized.
    /// </summary>
    static int BossIndex(string name)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        int memo;
        if (BossMemo.TryGetValue(name, out memo)) return memo;
        int r = -1;
        string s = name.ToLowerInvariant();
        for (int i=0;i<BossAliases.Length && r<0;i++)
            foreach (var a in BossAliases[i]) if (s.Contains(a)) { r = 8; break; }
        if (r < 0) { InitLocalization(); if (LocTokens != null) for (int i=0;i<LocTokens.Length;i++) if (string.Equals(name, LocTokens[i], StringComparison.OrdinalIgnoreCase)) { r = 8; break; } }
        BossMemo[name] = r; return r;
    }
    /// <summary>
    /// Compares the pin's m_type with the boxed Boss value. If PinType has no Boss name, the call
    /// returns false and the parse is tried again on the next call.
    /// </summary>
    static bool IsBossPin(object pin)
    {
        if (pin == null || PinType == null) return false;

        if (bossPinType == null)
        {
            try { bossPinType = Enum.Parse(PinType, "Boss"); }
            catch { return false; }
        }

        object pinType = Get(pin, "m_type");
        if (pinType == null) return false;

        return bossPinType.Equals(pinType);
    }
    /// <summary>
    /// Runs three checks in turn: numeric type 127 (the custom id for cell 27) or 27, then the
    /// stored m_icon being Sprites[27], then the displayed sprite being Sprites[27].
    /// </summary>
    static bool IsPlayerPlacedShipPin(object pin)
    {
        if (pin == null) return false;

        object pinType = Get(pin, "m_type");
        if (pinType != null)
        {
            try
            {
                int id = Convert.ToInt32(pinType);
                if (id == 127 || id == 27) return true;
            }
            catch { }
        }

        Sprite stored = Get(pin, "m_icon") as Sprite;
        if (stored != null && Sprites.Count > 27 && stored == Sprites[27]) return true;

        Image image = GetImage(Get(pin, "m_iconElement"));
        if (image != null && Sprites.Count > 27)
            return image.sprite == Sprites[27];

        return false;
    }
    
    /// <summary>
    /// Matches the enum name Ping, ignoring case.
    /// </summary>
    static bool IsVanillaPingPin(object pin)
    {
        if (pin == null) return false;

        object pinType = Get(pin, "m_type");
        if (pinType == null) return false;

        return string.Equals(
            pinType.ToString(),
            "Ping",
            StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Pins whose type name is Player, which this code restyles with CoopPlayerSprite.
    /// </summary>
    static bool IsCoopPlayerPin(object pin)
    {
        if (pin == null) return false;
        object pinType = Get(pin, "m_type");
        return pinType != null && string.Equals(pinType.ToString(), "Player", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets both the stored m_icon and the displayed image, then scales the image through
    /// ScaleIcon.
    /// </summary>
    static void ApplyCoopPlayerPin(object pin)
    {
        if (!IsCoopPlayerPin(pin) || CoopPlayerSprite == null) return;

        Set(pin, "m_icon", CoopPlayerSprite);

        Image image = GetImage(Get(pin, "m_iconElement"));
        if (image != null && image.sprite != CoopPlayerSprite)
            image.sprite = CoopPlayerSprite;
        if (image != null) ScaleIcon(image);
    }

    /// <summary>
    /// Looks under m_publicPosition, including that object itself and inactive children, for the
    /// first image whose object name contains "icon". Failing that it takes the last image when
    /// there are at least two, and failing that the root itself if it is an Image.
    /// </summary>
    static void ApplyPublicPositionIcon(object map)
    {
        if (map == null || CoopPlayerSprite == null) return;

        object publicPosition = Get(map, "m_publicPosition");
        Component root = publicPosition as Component;
        if (root == null) return;

        Image[] images = root.GetComponentsInChildren<Image>(true);
        Image icon = null;
        foreach (Image candidate in images)
        {
            if (candidate == null) continue;

            string name = candidate.gameObject.name ?? string.Empty;
            if (name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                icon = candidate;
                break;
            }
        }

        if (icon == null && images.Length > 1) icon = images[images.Length - 1];
        if (icon == null && publicPosition is Image) icon = (Image)publicPosition;

        if (icon != null)
            icon.sprite = CoopPlayerSprite;
    }
    
    /// <summary>
    /// BossIndex yields only 8 or -1, so boss pins end up with Sprites[8] whether or not the name
    /// matched.
    /// </summary>
    static void ApplyBoss(object pin)
    {
        if (!IsBossPin(pin)) return;
        int i = BossIndex(Get(pin, "m_name") as string);
        Sprite s = Sprites[i >= 0 ? i : 8];
        if (s == null) return;
        Set(pin, "m_icon", s);
        Image img = GetImage(Get(pin, "m_iconElement"));
        if (img != null) { if (img.sprite != s) img.sprite = s; ScaleIcon(img); }
    }
    /// <summary>
    /// Reapplies the boss sprite and scale to each pin in m_pins.
    /// </summary>
    static void RefreshBossPins(object map)
    {
        IList pins = Get(map, "m_pins") as IList;
        if (pins != null) for (int i=0;i<pins.Count;i++) ApplyBoss(pins[i]);
    }

    /// <summary>
    /// Called on every map Start. If the same map already has its panel, only the ship markers are
    /// refreshed; otherwise the full pass runs, and a failure is logged and recorded through
    /// WarnOnce.
    /// </summary>
    internal void Setup(object map)
    {
        if (map == null) return;
        // Avoids rebuilding sprites and cloned buttons a second time for a map that is already
        // prepared.
        if (map == currentMap && panel != null) { ApplyShipPins(map); return; }
        try { SetupCore(map); }
        catch (Exception e) { Logger.LogError("PerfectMapIcons setup failed: " + e); WarnOnce("Setup", e); }
    }
    /// <summary>
    /// Widens visibility, replaces sprites on pin-type and location entries while recording old→new
    /// pairs in swap, and pushes swap to the map's child images and existing pins. It then restyles
    /// the markers, starts the watcher, rescales pins and builds the panel. swap must be complete
    /// before the image walk and the pin pass.
    /// </summary>
    void SetupCore(object map)
    {
        // Size bases belong to one map; stale entries from an earlier map would make the growth
        // start from the wrong bases.
        MinimapPinBaseSizes.Clear();
        PlacedShipPinBaseSizes.Clear();
        Extend(map);
        Dictionary<Sprite, Sprite> swap = new Dictionary<Sprite, Sprite>();
        IList icons = Get(map, "m_icons") as IList;
        if (icons != null)
            for (int i = 0; i < icons.Count; i++)
            {
                object entry = icons[i];
                object name = Get(entry, "m_name");
                int k;
                if (name != null && Types.TryGetValue(name.ToString(), out k))
                {
                    Sprite old = Get(entry, "m_icon") as Sprite;
                    if (old != null) swap[old] = Sprites[k];
                    Set(entry, "m_icon", Sprites[k]);
                    // Writes the element back: if the entries are structs, the indexer returned a
                    // boxed copy, and only this store keeps the change.
                    icons[i] = entry;
                }
            }
        IList locIcons = Get(map, "m_locationIcons") as IList;
        if (locIcons != null)
            for (int i = 0; i < locIcons.Count; i++)
            {
                object entry = locIcons[i];
                // A null or empty name resolves to the runestone cell 21.
                string locName = Get(entry, "m_name") as string;
                Sprite old = Get(entry, "m_icon") as Sprite;
                Sprite ns = Sprites[LocationIndex(locName)];
                if (ns == null) ns = Sprites[3];
                if (old != null) swap[old] = ns;
                Set(entry, "m_icon", ns);
                locIcons[i] = entry;
            }
        // One walk for both static markers and the many unnamed location-template icons.
        Component root = map as Component;
        if (root != null)
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                Sprite ns;
                // Any image showing a replaced vanilla sprite, active or not, is switched to its
                // replacement.
                if (img.sprite != null && swap.TryGetValue(img.sprite, out ns)) img.sprite = ns;
            }
        IList pins = Get(map, "m_pins") as IList;
        if (pins != null)
            for (int i = 0; i < pins.Count; i++)
            {
                object pin = pins[i];
                Sprite old = Get(pin, "m_icon") as Sprite;
                Sprite ns;
                // Only pins whose icon was one of the swapped vanilla sprites change here.
                if (old != null && swap.TryGetValue(old, out ns))
                {
                    Set(pin, "m_icon", ns);
                    Image img = GetImage(Get(pin, "m_iconElement"));
                    if (img != null) img.sprite = ns;
                }
            }
        GameObject prefab = Get(map, "m_pinPrefab") as GameObject;
        if (prefab != null)
        {
            Transform checkedTransform = prefab.transform.Find("Checked");
            if (checkedTransform != null)
            {
                Image checkedImage = checkedTransform.GetComponent<Image>();
                // Pins created from the prefab show cell 23 as their check mark.
                if (checkedImage != null) checkedImage.sprite = Sprites[23];
            }
        }
        foreach (string f in ShipFields)
        {
            Image img = GetImage(Get(map, f));
            if (img != null)
            {
                img.sprite = PlayerShipSprite;
                // The large marker gets 13/9.6 ≈ 1.354 and the small one 52/32 = 1.625;
                // ApplyShipPins reapplies the same factors on every tick.
                ForceScale(img, f == "m_largeShipMarker" ? 13f / 9.6f : 52f / 32f);
            }
        }
        foreach (string f in PlayerFields)
        {
            Image img = GetImage(Get(map, f));
            if (img != null && PlayerSprite != null)
            {
                img.sprite = PlayerSprite;
                img.rectTransform.localScale = new Vector3(PlayerScale, PlayerScale, 1f);
            }
        }
        // currentMap must be set before the watcher starts, so its first tick has a map to work
        // on.
        currentMap = map;
        ApplyShipPins(map);
        if (shipWatch == null) shipWatch = StartCoroutine(ShipWatch());
        if (pins != null)
            for (int i = 0; i < pins.Count; i++)
            {
                object pin = pins[i];
                ApplyCoopPlayerPin(pin);
                // Bosses are scaled by RefreshBossPins below and co-op players by
                // ApplyCoopPlayerPin, so both are skipped here, as are ping pins.
                if (!IsBossPin(pin) && !IsCoopPlayerPin(pin) && !IsVanillaPingPin(pin))
                {
                    Image image = GetImage(Get(pin, "m_iconElement"));
                    if (IsPlayerPlacedShipPin(pin))
                        ForceScale(image, 2.5f);
                    else
                        ScaleIcon(image);
                }
            }
        TMP_Text biomeName = Get(map, "m_biomeNameLarge") as TMP_Text;
        // Captured before BuildUI so the header label uses the game's font.
        if (biomeName != null && biomeName.font != null) UIFont = biomeName.font;
        if (icons != null && locIcons != null)
            Logger.LogInfo("Applied icon replacements to " + icons.Count + " pin entries and " + locIcons.Count + " location entries.");
        RefreshBossPins(map);
        BuildUI(map);
    }

    /// <summary>
    /// The order of checks decides the icon: config override, upgrade station (31), bosses, Hildir
    /// locations, witch, trader, start stones, generic boss words, and otherwise the runestone
    /// (21). Example: "Hildir_cave" gives 14 and "Vendor_BlackForest" gives 17. Every result except
    /// the one for an empty name passes through Memo.
    /// </summary>
    int LocationIndex(string name)
    {
        if (string.IsNullOrEmpty(name)) return 21;
        int memo;
        if (locationMemo.TryGetValue(name, out memo)) return memo;
        int r;
        if (overrides.TryGetValue(name, out r)) return Memo(name, r);
        string n = name.ToLowerInvariant();

        if (n.Contains("upgradestation")) return Memo(name, 31);

        // Bosses (localization tokens resolved via Localization singleton) BEFORE substring buckets so that names
        // like "$enemy_dragon" or localized titles containing "queen" can never be stolen.
        // Every boss lands in the bosses bucket regardless of language.
        int bi = BossIndex(name);
        if (bi >= 0) return Memo(name, bi);

        // Hildir towers 1–3 get their own icons; every other Hildir location shares one.
        if (n.Contains("hildir"))
        {
            if (n.Contains("crypt")) return Memo(name, 13);
            if (n.Contains("cave")) return Memo(name, 14);
            if (n.Contains("tower")) return Memo(name, 15);
            return Memo(name, 18);
        }
        // Friendly explicit markers that are not themselves a boss.
        if (n.Contains("bogwitch") || n.Contains("witch")) return Memo(name, 19);
        if (n.Contains("vendor") || n.Contains("haldor") || n.Contains("trader")) return Memo(name, 17);
        if (n.Contains("start") || n.Contains("sacrific") || n.Contains("megalith")) return Memo(name, 20);
        if (n.Contains("boss") || n.Contains("eikthyr") || n.Contains("bonemass") || n.Contains("dragonqueen")
            || n.Contains("goblinking") || n.Contains("queen") || n.Contains("fader")) return Memo(name, 8);
        if (reported.Add(name)) Logger.LogInfo("Location icon: " + name + " -> runestone (override in config if needed)");
        return Memo(name, 21);
    }
    /// <summary>
    /// Out-of-range indices and indices whose sprite is null collapse to 21, so callers can index
    /// Sprites with the result directly.
    /// </summary>
    int Memo(string name, int r)
    {
        if (r < 0 || r >= Sprites.Count || Sprites[r] == null) r = 21;
        locationMemo[name] = r;
        return r;
    }

    /// <summary>
    /// Anchors and pivot sit at the top-left, so position is measured from the parent's top-left
    /// corner.
    /// </summary>
    static RectTransform RectNode(string name, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
        r.anchoredPosition = position;
        r.sizeDelta = size;
        return r;
    }
    /// <summary>
    /// Centred white text that ignores raycasts, so it does not intercept clicks on the panel; it
    /// uses UIFont when one was captured.
    /// </summary>
    static TMP_Text Label(Transform parent, string value, Vector2 pos, Vector2 size, int fontSize)
    {
        TextMeshProUGUI t = RectNode("Label", parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        if (UIFont != null) t.font = UIFont;
        t.text = value;
        t.fontSize = fontSize;
        t.alignment = TextAlignmentOptions.Center;
        t.color = Color.white;
        t.raycastTarget = false;
        return t;
    }
    /// <summary>
    /// Writes only when x or y differs by at least 0.001, so a settled transform is not rewritten,
    /// and z is kept as it was.
    /// </summary>
    static void ForceScale(Image img, float scale)
    {
        if (img == null) return;
        RectTransform rt = img.rectTransform;
        Vector3 s = rt.localScale;
        if (Mathf.Abs(s.x - scale) >= 0.001f || Mathf.Abs(s.y - scale) >= 0.001f)
        {
            s.x = scale;
            s.y = scale;
            rt.localScale = s;
        }
    }

    /// <summary>
    /// Accepts a component or a GameObject read from a reflected field and returns its Image, or
    /// null.
    /// </summary>
    internal static Image GetImage(object o)
    {
        if (o == null) return null;
        Component c = o as Component; if (c != null) return c.GetComponent<Image>();
        GameObject go = o as GameObject; if (go != null) return go.GetComponent<Image>();
        return null;
    }

    /// <summary>
    /// Loops every 0.25 s of unscaled time, so it keeps running while game time is paused. Only
    /// StopAllCoroutines in OnDestroy stops it.
    /// </summary>
    IEnumerator ShipWatch()
    {
        while (true)
        {
            // Runs on the small map, where the marker panel is hidden, or while the panel is shown.
            if (currentMap != null && panel != null && (panel.activeInHierarchy || IsSmallMapMode(currentMap)))
            {
                ApplyShipPins(currentMap);
                RefreshPlacedShipPinSizes(currentMap);
            }
            yield return new WaitForSecondsRealtime(0.25f);
        }
    }

    /// <summary>
    /// Decided by whether the enum name of m_mode contains "small" or "mini".
    /// </summary>
    static bool IsSmallMapMode(object map)
    {
        if (map == null) return false;
        object mode = Get(map, "m_mode");
        if (mode == null) return false;
        string value = mode.ToString();
        return value.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0
            || value.IndexOf("mini", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A pin counts as a spawn marker when its type name or its pin name contains spawn or start.
    /// </summary>
    static bool IsWorldSpawnCirclePin(object pin)
    {
        if (pin == null) return false;
        object type = Get(pin, "m_type");
        if (type != null)
        {
            string value = type.ToString();
            if (value.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Start", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        string name = Get(pin, "m_name") as string;
        return !string.IsNullOrEmpty(name)
            && (name.IndexOf("spawn", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("start", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Sizes are set to base plus growth, with a floor of 1. Example: a 20×20 ship pin becomes
    /// 27×27 on the small map and 22×22 on the large one, while another pin becomes 25×25 on the
    /// small map and is left untouched on the large map. Ping and spawn pins are skipped.
    /// </summary>
    static void RefreshPlacedShipPinSizes(object map)
    {
        IList pins = Get(map, "m_pins") as IList;
        if (pins == null) return;

        bool small = IsSmallMapMode(map);

        foreach (object pin in pins)
        {
            if (IsVanillaPingPin(pin) || IsWorldSpawnCirclePin(pin)) continue;
            Image image = GetImage(Get(pin, "m_iconElement"));
            if (image == null) continue;

            RectTransform rt = image.rectTransform;
            Vector2 baseSize;
            if (!MinimapPinBaseSizes.TryGetValue(image, out baseSize))
            {
                baseSize = rt.sizeDelta;
                MinimapPinBaseSizes[image] = baseSize;
            }

            // Ship pins: small = base + 7, large = base + 2. Other pins grow by 5 on the small map only.
            if (IsPlayerPlacedShipPin(pin))
            {
                float grow = small ? 7f : 2f;
                Vector2 target = new Vector2(
                    Mathf.Max(1f, baseSize.x + grow),
                    Mathf.Max(1f, baseSize.y + grow));
                // Skips the write when the size is already within 0.1 units, so a settled pin is
                // not rewritten on every tick.
                if ((rt.sizeDelta - target).sqrMagnitude > 0.01f)
                    rt.sizeDelta = target;
            }
            else if (small && !IsWorldSpawnCirclePin(pin))
            {
                Vector2 target = new Vector2(
                    Mathf.Max(1f, baseSize.x + 5f),
                    Mathf.Max(1f, baseSize.y + 5f));
                if ((rt.sizeDelta - target).sqrMagnitude > 0.01f)
                    rt.sizeDelta = target;
            }
        }
    }

    /// <summary>
    /// Sets scale 2.5 on the icon image of each player-placed ship pin in m_pins.
    /// </summary>
    static void ApplyPlacedShipPinScales(object map)
    {
        IList pins = Get(map, "m_pins") as IList;
        if (pins == null) return;

        for (int i = 0; i < pins.Count; i++)
        {
            object pin = pins[i];
            if (!IsPlayerPlacedShipPin(pin)) continue;

            Image img = GetImage(Get(pin, "m_iconElement"));
            if (img != null) ForceScale(img, 2.5f);
        }
    }
    
    /// <summary>
    /// Restores the ship sprite and scale on both markers. Repeating the call is cheap because
    /// sprite and scale are written only when they differ. The map must be a live Component.
    /// </summary>
    internal void ApplyShipPins(object map)
    {
        if (map == null || PlayerShipSprite == null) return;
        if ((map as Component) == null) return;
        Image s = GetImage(Get(map, "m_smallShipMarker"));
        if (s != null)
        {
            if (s.sprite != PlayerShipSprite) s.sprite = PlayerShipSprite;
            ForceScale(s, 52f / 32f);
        }
        // Only reduce the large marker's explicit base size once.
        Image l = GetImage(Get(map, "m_largeShipMarker"));
        if (l != null)
        {
            if (l.sprite != PlayerShipSprite) l.sprite = PlayerShipSprite;
            ForceScale(l, 13f / 9.6f);
            if (ReducedLargeShipMarkers.Add(l))
            {
                RectTransform rt = l.rectTransform;
                Vector2 sd = rt.sizeDelta;
                // Example: 60×60 becomes 35×35, and neither side goes below 1.
                sd.x = Mathf.Max(1f, sd.x - 25f);
                sd.y = Mathf.Max(1f, sd.y - 25f);
                rt.sizeDelta = sd;
            }
        }
    }

    /// <summary>
    /// Moves the transform horizontally by a fraction of its own width, starting from its
    /// first-seen position. Example: width 200 and -0.1 give 20 units left, and repeated calls give
    /// the same result.
    /// </summary>
    static void ShiftX(RectTransform rt, float fraction)
    {
        if (rt == null) return;
        Vector2 b; if (!BasePos.TryGetValue(rt, out b)) { b = rt.anchoredPosition; BasePos[rt] = b; }
        rt.anchoredPosition = new Vector2(b.x + rt.sizeDelta.x * fraction, b.y);
    }
    /// <summary>
    /// Multiplies the first-seen y, so 30 × 39/30 = 39, and repeated calls do not compound.
    /// </summary>
    static void ScaleY(RectTransform rt, float factor)
    {
        if (rt == null) return;
        Vector2 b; if (!BasePos.TryGetValue(rt, out b)) { b = rt.anchoredPosition; BasePos[rt] = b; }
        rt.anchoredPosition = new Vector2(b.x, b.y * factor);
    }

    /// <summary>
    /// True only while the panel is active and the mouse lies inside its rect. Overlay canvases
    /// need a null camera for RectangleContainsScreenPoint, while other canvases use their world
    /// camera. The rect and canvas are resolved lazily and cached.
    /// </summary>
    internal static bool PointerBlocked()
    {
        var i = Instance;
        if (i == null || i.panel == null || !i.panel.activeInHierarchy) return false;
        if (i.panelRect == null) i.panelRect = i.panel.GetComponent<RectTransform>();
        if (i.panelRect == null) return false;
        if (i.panelCanvas == null) i.panelCanvas = i.panel.GetComponentInParent<Canvas>();
        Camera cam = i.panelCanvas != null && i.panelCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? i.panelCanvas.worldCamera : null;
        return RectTransformUtility.RectangleContainsScreenPoint(i.panelRect, Input.mousePosition, cam);
    }

    /// <summary>
    /// Reuses the map's own icon panel, the grandparent of m_selectedIcon0. It anchors the panel
    /// bottom-right, gathers the five vanilla buttons, clones more for the remaining Manual entries
    /// and adjusts the death and boss rows and neighbouring panels. It then lays everything out as
    /// a two-column grid with explicit navigation, returning early if the panel is already this
    /// one.
    /// </summary>
    void BuildUI(object map)
    {
        Image first = Get(map, "m_selectedIcon0") as Image;
        if (first == null || first.transform.parent == null) return;
        Button parent = first.transform.parent.GetComponent<Button>();
        if (parent == null) return;
        RectTransform oldRect = parent.transform.parent as RectTransform;
        if (oldRect == null || panel == oldRect.gameObject) return;
        panel = oldRect.gameObject;
        panelRect = oldRect;
        panelCanvas = oldRect.GetComponentInParent<Canvas>();
        // Removes a header left from an earlier panel before a new one is created.
        if (header != null) { UnityEngine.Object.Destroy(header.gameObject); header = null; }

        oldRect.anchorMax = oldRect.anchorMin = new Vector2(1f, 0f);
        oldRect.pivot = new Vector2(1f, 0f);
        oldRect.anchoredPosition = new Vector2(-9f, 14f);
        List<Button> buttons = new List<Button>();
        for (int i = 0; i < 5; i++)
        {
            Image icon = Get(map, "m_selectedIcon" + i) as Image;
            // A missing vanilla button aborts the layout, although the panel fields already point
            // at the new panel.
            if (icon == null || icon.transform.parent == null) return;
            Button b = icon.transform.parent.GetComponent<Button>();
            if (b == null) return;
            buttons.Add(b);
        }
        IDictionary selected = Get(map, "m_selectedIcons") as IDictionary;
        Sprite defaultSprite = parent.GetComponent<Image>() != null ? parent.GetComponent<Image>().sprite : null;
        // Build the additional slots by cloning the first button and rewiring each clone to one new pin type.
        if (UIInputHandlerType == null)
            UIInputHandlerType = AccessTools.TypeByName("UIInputHandler");
        if (SelectIconMethod == null)
            SelectIconMethod = AccessTools.Method(MapType, "SelectIcon");
        for (int i = 5; i < Manual.Length; i++)
        {
            // Example: Manual[5] = 10 gives custom pin id 110, which Extend made visible and
            // Custom maps to Sprites[10].
            int type = Manual[i], icon = 100 + type;
            GameObject go = Instantiate(parent.gameObject, oldRect, false);
            go.name = "PerfectMapIcons_" + Names[type];
            extraButtons.Add(go);
            Button b = go.GetComponent<Button>();
            // A clone without a Button is discarded and dropped from extraButtons.
            if (b == null) { Destroy(go); extraButtons.Remove(go); continue; }
            // pinId is declared inside the loop, so each listener captures its own id.
            object pinId = Enum.ToObject(PinType, icon);
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() =>
            {
                try { if (SelectIconMethod != null) SelectIconMethod.Invoke(map, new object[] { pinId }); }
                catch (Exception e) { if (Instance != null) Instance.Logger.LogError(e); }
            });
            // Manual slots remain pure mouse-click controls.
            Component inputHandler = UIInputHandlerType != null ? go.GetComponent(UIInputHandlerType) : null;
            if (inputHandler != null) { ((Behaviour)inputHandler).enabled = false; Destroy(inputHandler); }
            // Reuse the clone's own frame as the selected highlight.
            Transform frameTransform = go.transform.Find("Selected");
            Image frame = frameTransform != null ? frameTransform.GetComponent<Image>() : null;
            if (frame == null) { Destroy(go); extraButtons.Remove(go); continue; }
            frame.enabled = false;
            // The clone's Selected frame starts hidden and is stored in m_selectedIcons under its
            // custom id.
            if (selected != null) selected[pinId] = frame;
            // Only children still showing the copied button's sprite are swapped; the frame and
            // any child named "checked" keep theirs.
            foreach (Image child in go.GetComponentsInChildren<Image>(true))
                if (child != frame && child.gameObject.name != "checked" && defaultSprite != null && child.sprite == defaultSprite)
                { child.sprite = Sprites[type]; child.preserveAspect = true; }
            buttons.Add(b);
        }
        Image deathImage = Get(map, "m_selectedIconDeath") as Image;
        if (deathImage != null)
        {
            Transform deathParentTransform = deathImage.transform.parent;
            Transform deathRow = deathParentTransform != null ? deathParentTransform.parent : null;
            RectTransform deathRect = deathRow as RectTransform ?? (deathRow != null ? deathRow.GetComponent<RectTransform>() : null);
            // 39/30 = 1.3, applied to the row's first-seen y.
            if (deathRect != null) ScaleY(deathRect, 39f / 30f);
            Image bossImage = Get(map, "m_selectedIconBoss") as Image;
            if (bossImage != null && bossImage.transform.parent != null)
            {
                Image row = bossImage.transform.parent.GetComponent<Image>();
                if (row != null) row.sprite = Sprites[8];
            }
        }
        // The public position toggle and SharedPanel move left by 10% together.
        ApplyPublicPositionIcon(map);
        Component publicPosition = Get(map, "m_publicPosition") as Component;
        if (publicPosition != null && publicPosition.transform.parent != null) ShiftX(publicPosition.transform.parent as RectTransform, -0.1f);
        Transform sharedTransform = oldRect.parent;
        if (sharedTransform != null)
        {
            Transform shared = sharedTransform.Find("SharedPanel");
            if (shared != null) ShiftX(shared as RectTransform, -0.1f);
        }
        // Two buttons per row, rounding up: 14 buttons give 7 rows and a height of 52×7+70 = 434.
        int rows = (buttons.Count + 1) / 2;
        oldRect.sizeDelta = new Vector2(120f, 52 * rows + 70);
        // Making the panel the last sibling draws it above its siblings.
        oldRect.transform.SetAsLastSibling();
        header = Label(oldRect, GetMarkersLabel(), new Vector2(-108f, -4f), new Vector2(104f, 22f), 15);
        var headerRect = header.rectTransform;
        headerRect.anchorMax = headerRect.anchorMin = new Vector2(1f, 1f);
        for (int i = 0; i < buttons.Count; i++)
        {
            RectTransform r = buttons[i].transform as RectTransform;
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(48f, 48f);
            // Column x is 34 or 86, and row y steps down by 52 starting at -52. Example: i=5 is
            // column 1, row 2, giving (86, -156).
            r.anchoredPosition = new Vector2(34 + (i % 2) * 52, -52 - (i / 2) * 52);
            Navigation navigation = buttons[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            // Up and down move two indices (one row), and left and right move within the pair;
            // buttons at the edges get no neighbour.
            navigation.selectOnUp = i >= 2 ? buttons[i - 2] : null;
            navigation.selectOnDown = i + 2 < buttons.Count ? buttons[i + 2] : null;
            navigation.selectOnLeft = i % 2 == 1 ? buttons[i - 1] : null;
            navigation.selectOnRight = i % 2 == 0 && i + 1 < buttons.Count ? buttons[i + 1] : null;
            buttons[i].navigation = navigation;
        }
        // Shift only the native marker prompt.
        RectTransform hintRect = oldRect.Find("iconhints") as RectTransform;
        if (hintRect != null) { var p = hintRect.anchoredPosition; p.x = -24f; hintRect.anchoredPosition = p; }
        Logger.LogInfo("Right map toolbar ready: 14 placeable icons; Hildir towers are automatic only.");
    }

    // Header text for the marker panel in the game's selected language.
    static string GetMarkersLabel()
    {
        // Tries GetSelectedLanguage, then GetLanguage. The name is lowercased with '-' turned into
        // '_' before matching, and an unknown language or any failure gives the English label.
        try
        {
            Type lt = AccessTools.TypeByName("Localization");
            if (lt != null)
            {
                PropertyInfo pi = AccessTools.Property(lt, "instance");
                object inst = pi != null ? pi.GetValue(null, null) : null;
                if (inst != null)
                {
                    MethodInfo get = AccessTools.Method(lt, "GetSelectedLanguage", Type.EmptyTypes)
                        ?? AccessTools.Method(lt, "GetLanguage", Type.EmptyTypes);
                    string lang = get != null ? get.Invoke(inst, null) as string : null;
                    if (!string.IsNullOrEmpty(lang))
                        switch (lang.ToLowerInvariant().Replace('-', '_'))
                        {
                            case "russian": case "русский": return "Метки";
                            case "deutsch": case "german": return "Markierungen";
                            case "french": case "français": return "Marqueurs";
                            case "spanish": case "español": return "Marcadores";
                            case "italian": case "italiano": return "Marcatori";
                            case "polish": case "polski": return "Znaczniki";
                            case "turkish": case "türkçe": return "İşaretler";
                            case "japanese": case "日本語": return "マーカー";
                            case "korean": case "한국어": return "표식";
                            case "chinese": case "简体中文": case "繁體中文": return "标记";
                            case "swedish": case "svenska": case "danish": case "norwegian": case "norsk": case "dansk": return "Markörer";
                            case "finnish": case "suomi": return "Merkit";
                            case "dutch": case "nederlands": return "Markeringen";
                            case "čeština": case "czech": return "Značky";
                            case "magyar": case "hungarian": return "Jelölők";
                            case "ukrainian": case "українська": return "Мітки";
                        }
                }
            }
        }
        catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Markers localization failed: " + e.Message); }
        return "Markers";
    }
    
    /// <summary>
    /// Unhooks the config handler, removes the patches, stops the watcher and destroys the created
    /// header, buttons, sprites and textures. It then clears most static caches so a new instance
    /// starts from empty tables; resetting locReady lets localization be read again.
    /// </summary>
    void OnDestroy()
    {
        Instance = null;
        if (locationOverrides != null) locationOverrides.SettingChanged -= OnOverridesChanged;
        if (harmony != null) { try { harmony.UnpatchSelf(); } catch (Exception e) { Logger.LogWarning(e.Message); } harmony = null; }
        StopAllCoroutines(); shipWatch = null;
        if (header != null) { UnityEngine.Object.Destroy(header.gameObject); header = null; }
        foreach (GameObject go in extraButtons) if (go != null) UnityEngine.Object.Destroy(go);
        extraButtons.Clear();
        if (PlayerSprite != null) { UnityEngine.Object.Destroy(PlayerSprite); PlayerSprite = null; }
        if (CoopPlayerSprite != null) { UnityEngine.Object.Destroy(CoopPlayerSprite); CoopPlayerSprite = null; }
        foreach (Sprite s in Sprites) if (s != null) UnityEngine.Object.Destroy(s);
        foreach (Texture2D t in Textures) if (t != null) UnityEngine.Object.Destroy(t);
        Sprites.Clear(); Textures.Clear(); Custom.Clear(); ScaledIcons.Clear(); ById.Clear(); FieldCache.Clear(); BasePos.Clear(); BossMemo.Clear(); locationMemo.Clear(); overrides.Clear(); reported.Clear(); Warned.Clear();
        UIFont = null; panel = null; panelRect = null; panelCanvas = null; currentMap = null; bossPinType = null; LocTokens = null; locReady = false;
    }
}
