// Stand-in for Valheim's Minimap (assembly_valheim): the map's mode (small corner map or the large map) and its pins,
// drawn on the large map as the game draws them (icon and name; the element named by the pin's type and x, z).
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public enum MapMode { None, Small, Large }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }

    private static Minimap m_instance;
    public static Minimap instance => m_instance;

    public MapMode m_mode = MapMode.None;

    // Point the large map is centred on.
    public Vector3 m_mapCenter;

    private readonly List<PinData> m_pins = new List<PinData>();

    // The large map's root (shown while it is open) and where its pins are drawn.
    public GameObject m_largeRoot;
    public Transform m_pinRootLarge;
    private readonly Dictionary<PinData, GameObject> m_pinElementos = new Dictionary<PinData, GameObject>();

    private void Awake()
    {
        m_instance = this;
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void Update()
    {
        if (ZInput.GetButtonDown("Map") && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible())
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape))
            SetMapMode(MapMode.Small);
        if (m_mode != MapMode.Large && Player.m_localPlayer != null)
            m_mapCenter = Player.m_localPlayer.transform.position;
    }

    public static bool IsOpen() => m_instance != null && m_instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_largeRoot != null)
            m_largeRoot.SetActive(mode == MapMode.Large);
    }

    // Opens the large map centred on a point.
    private void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        PinData pin = new PinData
        {
            m_name = name ?? "",
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author ?? ""
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin != null && m_pinElementos.TryGetValue(pin, out GameObject go))
        {
            Object.Destroy(go);
            m_pinElementos.Remove(pin);
        }
    }

    // Each pin on the open map: its icon, and its name beside it; the element follows the pin.
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (!m_pinElementos.TryGetValue(pin, out GameObject go))
            {
                go = new GameObject("pin");
                go.transform.SetParent(m_pinRootLarge, false);
                go.AddComponent<Image>();
                GameObject nombre = new GameObject("name");
                nombre.transform.SetParent(go.transform, false);
                nombre.AddComponent<TextMeshProUGUI>();
                m_pinElementos[pin] = go;
            }
            go.name = pin.m_type + " (" + pin.m_pos.x.ToString("0", CultureInfo.InvariantCulture) + ", " + pin.m_pos.z.ToString("0", CultureInfo.InvariantCulture) + ")";
            go.GetComponent<Image>().sprite = pin.m_icon;
            go.GetComponentInChildren<TMP_Text>().text = pin.m_name;
        }
    }

    // Marks a found location with a pin, once; optionally opens the map on it.
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (PinData pin in m_pins)
            if (pin.m_type == type && Vector3.Distance(pin.m_pos, pos) < 1f)
                return false;
        AddPin(pos, type, name, true, false);
        if (showMap)
            ShowPointOnMap(pos);
        return true;
    }
    // The map's fog, as the game explores it: 64 m cells within 100 m of the player are explored.
    public float m_exploreRadius = 100f;
    public float m_pixelSize = 64f;
    private readonly HashSet<long> m_explored = new HashSet<long>();

    private void LateUpdate()
    {
        if (m_mode == MapMode.Large && m_pinRootLarge != null)
            UpdatePins();
        if (Player.m_localPlayer == null)
            return;
        Vector3 p = Player.m_localPlayer.transform.position;
        int r = Mathf.CeilToInt(m_exploreRadius / m_pixelSize);
        int cx = Mathf.FloorToInt(p.x / m_pixelSize), cz = Mathf.FloorToInt(p.z / m_pixelSize);
        for (int x = cx - r; x <= cx + r; x++)
            for (int z = cz - r; z <= cz + r; z++)
            {
                Vector3 centro = new Vector3((x + 0.5f) * m_pixelSize, p.y, (z + 0.5f) * m_pixelSize);
                if (Vector3.Distance(centro, p) <= m_exploreRadius)
                    m_explored.Add(((long)x << 32) ^ (uint)z);
            }
    }

    private bool IsExplored(Vector3 worldPoint) =>
        m_explored.Contains(((long)Mathf.FloorToInt(worldPoint.x / m_pixelSize) << 32) ^ (uint)Mathf.FloorToInt(worldPoint.z / m_pixelSize));
}
