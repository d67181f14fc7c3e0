using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>
/// La roca de cascote que levanta el conjuro, hecha prefab de red. Así los demás
/// jugadores la ven igual. Su escala y su punta van en el ZDO; el cliente las aplica
/// al recibirla.
/// </summary>
public class RocaMagia : MonoBehaviour
{
    public const string Prefab = "MT_RocaMagia";

    /// <summary>
    /// True means this rock is already dressed, so Start does not dress it again.
    /// </summary>
    public bool Vestida;

    // Escala y punta de la roca, guardadas en su ZDO.
    private static readonly int EscalaKey = StringExtensionMethods.GetStableHashCode("mt_roca_escala");
    private static readonly int PuntaKey = StringExtensionMethods.GetStableHashCode("mt_roca_punta");

    private ZNetView _nv;
    private Vector3 _escala, _pos;

    /// <summary>Registra el prefab de red vacío, rompible.</summary>
    public static void Register()
    {
        // Unsubscribing makes the prefab register only once.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;

        var go = PrefabManager.Instance.CreateEmptyPrefab(Prefab, false);
        (go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>()).m_persistent = true;

        // Se empieza DESNUDO por completo, sin nada que no le pertenezca:
        // ni visual, ni collider.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) DestroyImmediate(r);
        foreach (var f in go.GetComponentsInChildren<MeshFilter>(true)) DestroyImmediate(f);
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);

        go.AddComponent<RocaMagia>();
        // Rompible como una roca cualquiera.
        HacerRompible(go);

        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    /// <summary>
    /// Roca de cascote de verdad: solo el pico la rompe, y suelta piedra.
    /// </summary>
    private static void HacerRompible(GameObject go)
    {
        var d = go.AddComponent<Destructible>();
        // 120 health with tool tier 0, so any pickaxe can break it.
        d.m_health = 120f;
        d.m_minToolTier = 0;
        d.m_spawnWhenDestroyed = null;
        // Only pickaxe damage counts; every other damage type is immune.
        d.m_damages = new HitData.DamageModifiers
        {
            m_blunt = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Immune,
            m_pierce = HitData.DamageModifier.Immune, m_chop = HitData.DamageModifier.Immune,
            m_pickaxe = HitData.DamageModifier.Normal,
            m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Immune,
            m_lightning = HitData.DamageModifier.Immune, m_poison = HitData.DamageModifier.Immune,
            m_spirit = HitData.DamageModifier.Immune,
        };
        // Los efectos de golpeo y rotura los copia de una roca que YA existe (Rock_3).
        var rock = PrefabManager.Instance.GetPrefab("Rock_3")?.GetComponent<Destructible>()
                   ?? PrefabManager.Instance.GetPrefab("rock4_coast")?.GetComponent<Destructible>();
        d.m_hitEffect = rock != null ? rock.m_hitEffect : new EffectList();
        d.m_destroyedEffect = rock != null ? rock.m_destroyedEffect : new EffectList();
        // El efecto de tierra del pico, SOLO si el jugador lo activa.
        if (MTMagiaPlugin.RocaEfectoTierra.Value)
        {
            var tierra = PrefabManager.Instance.GetPrefab("PickaxeAntler")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_hitTerrainEffect;
            // The terrain effect replaces the copied ones only if it actually has prefabs.
            if (tierra != null && tierra.m_effectPrefabs != null && tierra.m_effectPrefabs.Length > 0)
            {
                d.m_hitEffect = tierra;
                d.m_destroyedEffect = tierra;
            }
            // Y la polvareda al golpearla y al romperla.
            go.AddComponent<RocaPolvo>();
        }
        if (rock == null)
            MTMagiaPlugin.Log.LogWarning("RocaMagia: sin roca del juego para copiar efectos (se rompe sin ellos).");
        // Suelta de 2 a 4 piedras.
        var piedra = PrefabManager.Instance.GetPrefab("Stone");
        if (piedra != null)
        {
            var drop = go.AddComponent<DropOnDestroyed>();
            // There is always one roll (chance 1), giving a single stack of 2 to 4 stones.
            drop.m_dropWhenDestroyed = new DropTable
            {
                m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f,
                m_drops = { new DropTable.DropData { m_item = piedra, m_stackMin = 2, m_stackMax = 4, m_weight = 1f } }
            };
        }
    }

    /// <summary>Crea una al vuelo en un punto, ya vestida.</summary>
    public static GameObject Crear(Vector3 at)
    {
        var prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(Prefab) : null;
        if (prefab != null)
        {
            var go = Instantiate(prefab, at, Quaternion.identity);
            var rm = go.GetComponent<RocaMagia>();
            // The creator dresses it without the tip. The tip is set later through MarcarPunta.
            if (rm != null) rm.Vestida = true;   // se viste aquí; Start no la vuelve a vestir
            SpellBook.VestirRoca(go, false);
            return go;
        }
        // Sin red todavía (en el menú) no hay prefab: rocita local.
        var local = new GameObject("MT_PilarDeTierra");
        SpellBook.VestirRoca(local, false);
        return local;
    }

    /// <summary>Marca que ESTA roca tiene la puntita del pilar, y que se
    /// la ponga quien la ve, no quien la creó.</summary>
    public static void MarcarPunta(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        // On an invalid view the mark is dropped.
        if (nv != null && nv.IsValid())
            nv.GetZDO().Set(PuntaKey, true);
    }

    private void Awake() => _nv = GetComponent<ZNetView>();

    private void Start()
    {
        if (_nv == null || !_nv.IsValid()) return;
        var zdo = _nv.GetZDO();

        if (!Vestida)
        {
            // The tip flag defaults to false when the ZDO has none.
            SpellBook.VestirRoca(gameObject, zdo.GetBool(PuntaKey, false));
            var sc = zdo.GetVec3(EscalaKey, Vector3.zero);
            // A zero vector means no scale was stored, so the prefab scale stays.
            if (sc != Vector3.zero) SpellBook.EscalarRoca(transform, sc);
            Vestida = true;
            // This baseline lets LateUpdate write only when something changes.
            _escala = transform.localScale;
            _pos = transform.position;
        }
    }

    // Lo que un conjuro le cambie a la roca lo escribe el PROPIETARIO en el ZDO y lo
    // ven los demás.
    private void LateUpdate()
    {
        // Only the owner writes, so clients never overwrite each other.
        if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
        // Rotation is written, but a change in rotation alone does not trigger a write.
        if (transform.localScale == _escala && transform.position == _pos) return;
        _escala = transform.localScale;
        _pos = transform.position;
        var zdo = _nv.GetZDO();
        zdo.Set(EscalaKey, _escala);
        zdo.SetPosition(_pos);
        zdo.SetRotation(transform.rotation);
    }
}
