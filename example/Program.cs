// The start: does BepInEx's part (the plugin added to its manager object) and the game's (the map,
// its frames, the player's clicks), one line of standard input at a time.
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// A destroyed sprite also prints none, since the stubbed Object == treats it as null.
    /// </summary>
    static string Name(Sprite s) { return s == null ? "none" : s.name; }

    static void Main()
    {
        // So the mouse and wait numbers parse, and output prints, with a dot as decimal mark on
        // any locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        GameObject manager = new GameObject("BepInEx_Manager");
        // AddComponent runs the plugin's Awake here, before the map exists; Start methods wait for
        // the first frame.
        PerfectMapIcons plugin = manager.AddComponent<PerfectMapIcons>();
        Minimap map = new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        // m_selectedIcon0 sits inside the Icon0 button, so two steps up is IconPanel.
        Transform panel = map.m_selectedIcon0.transform.parent.parent;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Only the command is split off; rest keeps its spaces.
            string[] w = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            string rest = w.Length > 1 ? w[1] : "";
            // set splits into three so its value may hold spaces: 'set General Scale 1.5' gives
            // General, Scale, 1.5.
            string[] a = rest.Split(new[] { ' ' }, w[0] == "set" ? 3 : 2, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (w[0])
                {
                    case "language": Localization.instance.SetLanguage(rest); break;
                    case "word": Localization.instance.AddWord(a[0], a[1]); break;
                    case "location": map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = rest, m_icon = Minimap.Blank(rest) }); break;
                    // A zero-length frame: Start methods run and coroutines step, but timed waits
                    // get no closer.
                    case "open": MonoBehaviour.RunFrame(0f); break;
                    case "pin":
                        // Pins land at the last mouse position.
                        map.AddPin(Input.mousePosition, (Minimap.PinType)Enum.Parse(typeof(Minimap.PinType), a[0], true), a.Length > 1 ? a[1] : "", true, false);
                        break;
                    case "icon": Console.WriteLine("icon " + rest + ": " + Name(map.GetLocationIcon(rest))); break;
                    case "button":
                        // Counts Buttons under the panel, inactive ones too, depth-first; a bad
                        // index throws and is reported below.
                        panel.GetComponentsInChildren<Button>(true)[int.Parse(rest)].onClick.Invoke();
                        Console.WriteLine("selected " + map.m_selectedType);
                        break;
                    case "mouse": Input.mousePosition = new Vector3(float.Parse(a[0]), float.Parse(a[1]), 0f); break;
                    case "dblclick": map.OnMapDblClick(); break;
                    case "middleclick": map.OnMapMiddleClick(); break;
                    case "remove": map.RemovePinUnderPointer(); break;
                    case "mode":
                        map.m_mode = (Minimap.MapMode)Enum.Parse(typeof(Minimap.MapMode), rest, true);
                        // The game shows the marker panel on the large map only.
                        panel.gameObject.SetActive(map.m_mode == Minimap.MapMode.Large);
                        break;
                    case "wait":
                        // Whole 0.05 s frames, rounding up: 'wait 0.12' runs three frames, moving
                        // the clock 0.15.
                        for (double t = double.Parse(rest); t > 0; t -= 0.05) MonoBehaviour.RunFrame(0.05f);
                        break;
                    // Gives back the plugin's entry only if it bound this section and key as a
                    // string, another type throws; setting Value raises SettingChanged.
                    case "set": plugin.Config.Bind(a[0], a[1], "", "").Value = a.Length > 2 ? a[2] : ""; break;
                    case "show": Show(map, panel); break;
                    // Disposing the manager runs the plugin's OnDestroy before the program ends.
                    case "quit": UnityEngine.Object.Destroy(manager); return;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception e) { Console.WriteLine(w[0] + " failed: " + (e.InnerException ?? e).Message); }
        }
    }

    static void Show(Minimap map, Transform panel)
    {
        foreach (Minimap.PinData p in map.m_pins)
        {
            RectTransform e = p.m_iconElement;
            // Read from the element's Image, so this shows the sprite on display, not
            // PinData.m_icon.
            Console.WriteLine("pin " + p.m_type + " '" + p.m_name + "' at " + (Vector2)p.m_pos + ": sprite " + Name(e.GetComponent<Image>().sprite)
                + ", scale " + e.localScale.x + ", size " + e.sizeDelta);
        }
        foreach (Minimap.LocationSpriteData l in map.m_locationIcons) Console.WriteLine("location " + l.m_name + ": sprite " + Name(l.m_icon));
        TMP_Text[] header = panel.GetComponentsInChildren<TMP_Text>(true);
        Console.WriteLine("panel: " + (header.Length > 0 ? header[0].text : "no header"));
        Button[] buttons = panel.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
            Console.WriteLine("button " + i + " " + buttons[i].gameObject.name + ": sprite " + Name(buttons[i].GetComponent<Image>().sprite)
                + " at " + buttons[i].GetComponent<RectTransform>().anchoredPosition);
        foreach (RectTransform m in new[] { map.m_smallShipMarker, map.m_largeShipMarker, map.m_smallMarker, map.m_largeMarker })
            Console.WriteLine(m.gameObject.name + ": sprite " + Name(m.GetComponent<Image>().sprite) + ", scale " + m.localScale.x);
    }
}
