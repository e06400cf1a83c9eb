// Stand-in for the game: its map (Minimap), its Localization and the UIInputHandler on its buttons,
// written from what the plugin reads, writes, patches and calls. The map's UI is what its prefab
// would hold; a screen position is a map position.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Boss = 8, Player, RandomEvent, Ping, Hildir1 = 13, Hildir2, Hildir3, Memorial }
    public enum MapMode { None, Small, Large }
    public class SpriteData { public PinType m_name; public Sprite m_icon; }
    public class LocationSpriteData { public string m_name; public Sprite m_icon; }
    public class PinData { public string m_name; public PinType m_type; public Sprite m_icon; public Vector3 m_pos; public bool m_checked; public RectTransform m_iconElement; }

    public MapMode m_mode = MapMode.Small;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_visibleIconTypes = new bool[(int)PinType.Memorial + 1];
    public Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4, m_selectedIconDeath, m_selectedIconBoss, m_publicPosition;
    public RectTransform m_smallShipMarker, m_largeShipMarker, m_smallMarker, m_largeMarker;
    public GameObject m_pinPrefab;
    public TextMeshProUGUI m_biomeNameLarge;
    public PinType m_selectedType;
    public Vector3 m_dragStart;

    public static Sprite Blank(string name)
    {
        Sprite s = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        s.name = name;
        return s;
    }
    static RectTransform Node(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false);
        r.anchoredPosition = pos;
        r.sizeDelta = size;
        return r;
    }
    static Image Marker(string name, Transform parent, float size)
    {
        Image i = Node(name, parent, new Vector2(0f, 0f), new Vector2(size, size)).gameObject.AddComponent<Image>();
        i.sprite = Blank(name);
        return i;
    }
    Image IconButton(PinType type, Transform parent, Vector2 pos)
    {
        RectTransform r = Node(type.ToString(), parent, pos, new Vector2(40f, 40f));
        r.gameObject.AddComponent<Image>().sprite = GetSprite(type);
        r.gameObject.AddComponent<Button>().onClick.AddListener(() => SelectIcon(type));
        r.gameObject.AddComponent<UIInputHandler>();
        return m_selectedIcons[type] = Node("Selected", r, new Vector2(0f, 0f), new Vector2(44f, 44f)).gameObject.AddComponent<Image>();
    }

    void Awake()
    {
        RectTransform root = (RectTransform)transform;
        root.sizeDelta = new Vector2(1920f, 1080f);
        gameObject.AddComponent<Canvas>();
        foreach (PinType t in Enum.GetValues(typeof(PinType))) m_icons.Add(new SpriteData { m_name = t, m_icon = Blank(t.ToString()) });
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
        RectTransform panel = Node("IconPanel", root, new Vector2(900f, 0f), new Vector2(60f, 260f));
        Node("iconhints", panel, new Vector2(0f, 150f), new Vector2(60f, 20f));
        m_selectedIcon0 = IconButton(PinType.Icon0, panel, new Vector2(0f, 100f));
        m_selectedIcon1 = IconButton(PinType.Icon1, panel, new Vector2(0f, 50f));
        m_selectedIcon2 = IconButton(PinType.Icon2, panel, new Vector2(0f, 0f));
        m_selectedIcon3 = IconButton(PinType.Icon3, panel, new Vector2(0f, -50f));
        m_selectedIcon4 = IconButton(PinType.Icon4, panel, new Vector2(0f, -100f));
        RectTransform shared = Node("SharedPanel", root, new Vector2(700f, -100f), new Vector2(200f, 40f));
        m_publicPosition = Marker("PublicPosition", shared, 30f);
        Marker("Icon", m_publicPosition.transform, 24f);
        m_selectedIconDeath = IconButton(PinType.Death, Node("DeathRow", root, new Vector2(0f, -60f), new Vector2(200f, 40f)), new Vector2(0f, 0f));
        m_selectedIconBoss = IconButton(PinType.Boss, Node("BossRow", root, new Vector2(0f, -120f), new Vector2(200f, 40f)), new Vector2(0f, 0f));
        m_smallShipMarker = Marker("SmallShipMarker", root, 32f).rectTransform;
        m_largeShipMarker = Marker("LargeShipMarker", root, 64f).rectTransform;
        m_smallMarker = Marker("SmallMarker", root, 32f).rectTransform;
        m_largeMarker = Marker("LargeMarker", root, 64f).rectTransform;
        m_biomeNameLarge = Node("BiomeNameLarge", root, new Vector2(0f, 500f), new Vector2(400f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_biomeNameLarge.font = new TMP_FontAsset { name = "GameFont" };
        RectTransform pin = Node("Pin", null, new Vector2(0f, 0f), new Vector2(32f, 32f));
        pin.anchorMin = pin.anchorMax = new Vector2(0f, 0f);
        pin.gameObject.AddComponent<Image>();
        Marker("Checked", pin, 32f);
        m_pinPrefab = pin.gameObject;
    }

    public void Start() { SelectIcon(PinType.Icon0); }

    public Sprite GetSprite(PinType type)
    {
        foreach (SpriteData d in m_icons) if (d.m_name == type) return d.m_icon;
        return null;
    }
    public Sprite GetLocationIcon(string name)
    {
        foreach (LocationSpriteData d in m_locationIcons) if (d.m_name == name) return d.m_icon;
        return null;
    }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_icon = GetSprite(type), m_pos = pos, m_checked = isChecked };
        GameObject e = Instantiate(m_pinPrefab, transform, false);
        pin.m_iconElement = (RectTransform)e.transform;
        pin.m_iconElement.anchoredPosition = pos;
        e.GetComponent<Image>().sprite = pin.m_icon;
        e.transform.Find("Checked").gameObject.SetActive(isChecked);
        e.SetActive(m_visibleIconTypes[(int)type]);
        m_pins.Add(pin);
        return pin;
    }
    public void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (KeyValuePair<PinType, Image> kv in m_selectedIcons) kv.Value.enabled = kv.Key == type;
    }
    PinData PinUnderPointer()
    {
        PinData found = null;
        float best = 16f * 16f;
        foreach (PinData p in m_pins)
        {
            float d = ((Vector2)p.m_pos - Input.mousePosition).sqrMagnitude;
            if (d <= best) { best = d; found = p; }
        }
        return found;
    }
    public void OnMapDblClick() { AddPin(Input.mousePosition, m_selectedType, "", true, false); }
    public void OnMapLeftDown() { m_dragStart = Input.mousePosition; }
    public void OnMapLeftClick()
    {
        PinData p = PinUnderPointer();
        if (p == null) return;
        p.m_checked = !p.m_checked;
        p.m_iconElement.Find("Checked").gameObject.SetActive(p.m_checked);
    }
    /// <summary>
    /// Adds a local Ping pin at once; the game's middle click sends a ping through its chat
    /// instead.
    /// </summary>
    public void OnMapMiddleClick() { AddPin(Input.mousePosition, PinType.Ping, "", false, false); }
    public void RemovePinUnderPointer()
    {
        PinData p = PinUnderPointer();
        if (p == null) return;
        m_pins.Remove(p);
        Destroy(p.m_iconElement.gameObject);
    }
}

public sealed class Localization
{
    readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();
    string language = "English";
    public static Localization instance { get; } = new Localization();
    public string GetSelectedLanguage() { return language; }
    public void SetLanguage(string name) { language = name; }
    public void AddWord(string token, string text)
    {
        if (!words.ContainsKey(language)) words[language] = new Dictionary<string, string>();
        words[language][token] = text;
    }
    public string Localize(string text)
    {
        Dictionary<string, string> table;
        string word;
        // Only a whole text that is itself a token is replaced; the game's Localize also replaces
        // $-prefixed tokens inside longer text.
        return words.TryGetValue(language, out table) && table.TryGetValue(text, out word) ? word : text;
    }
}

// The game's mouse handler on each icon button.
public class UIInputHandler : MonoBehaviour { }
