using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using UnityEngine;

// Dos trajes: el de correas y el de mago.
namespace PRIRONOR.Magia;

public static class Ropa
{
    public sealed class Atuendo
    {
        public string Prefijo, Pecho, Piernas, Capa;
        // Claves propias de cada traje.
        public string Clave;
        // Si trae sus MANOS propias, se ocultan las manos del cuerpo.
        // (Correas sí las trae; Mago no.)
        public bool ManosPropias;
    }

    public static readonly Atuendo Correas = new()
    {
        Prefijo = "ropa", Pecho = "MT_RopaAbrigo", Piernas = "MT_RopaPantalon",
        Capa = "MT_RopaCapa", Clave = "ropa_correas", ManosPropias = true,
    };

    public static readonly Atuendo Mago = new()
    {
        Prefijo = "mago", Pecho = "MT_MagoTunica", Piernas = "MT_MagoPantalon",
        Capa = "MT_MagoCapa", Clave = "ropa_mago",
    };

    public static readonly Atuendo[] Todos = { Correas, Mago };

    public enum Hueco { Pecho, Piernas, Capa }

    public static void Register()
    {
        // Unsubscribing first makes registration run once, so the items are not added twice if the
        // event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;

        // Solo las piezas cuya piel existe.
        foreach (var t in Todos)
        {
            // A piece is registered only when its skin part exists. Each outfit may therefore end
            // up with any subset of the three pieces.
            if (Mk1Skin.PartAvailable(t.Prefijo + ":torso"))
                Registrar(t.Pecho, "ArmorRagsChest", "magia_" + t.Clave + "_pecho", t.Prefijo + "_pecho",
                    new RequirementConfig("DeerHide", 4, 0, true), new RequirementConfig("LeatherScraps", 6, 0, true));
            if (Mk1Skin.PartAvailable(t.Prefijo + ":piernas"))
                Registrar(t.Piernas, "ArmorRagsLegs", "magia_" + t.Clave + "_piernas", t.Prefijo + "_piernas",
                    new RequirementConfig("DeerHide", 3, 0, true), new RequirementConfig("LeatherScraps", 4, 0, true));
            if (Mk1Skin.PartAvailable(t.Prefijo + ":capa"))
                Registrar(t.Capa, "CapeDeerHide", "magia_" + t.Clave + "_capa", t.Prefijo + "_capa",
                    new RequirementConfig("DeerHide", 2, 0, true), new RequirementConfig("LeatherScraps", 4, 0, true));
        }
    }

    private static void Registrar(string prefab, string basePrefab, string clave, string icono, params RequirementConfig[] req)
    {
        // If the base item is missing, this piece is skipped without a warning.
        if (PrefabManager.Instance.GetPrefab(basePrefab) == null) return;
        var it = new CustomItem(prefab, basePrefab, new ItemConfig
        {
            Name = PRIRONOR.Core.I18n.Tr.Token(clave),
            Description = PRIRONOR.Core.I18n.Tr.Token(clave + "_d"),
            Icon = MTMagiaPlugin.Icon(icono) ?? MTMagiaPlugin.Icon("ropa_atuendo") ?? MTMagiaPlugin.Icon("ropa_abrigo"),
            CraftingStation = CraftingStations.Workbench,
            MinStationLevel = 1, Requirements = req,
        });
        // The cloned base item's renderers and cloth are turned off so it shows nothing of its
        // own. RopaVisual draws the visible outfit.
        foreach (var r in it.ItemPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var c in it.ItemPrefab.GetComponentsInChildren<Cloth>(true)) c.enabled = false;
        ItemManager.Instance.AddItem(it);
    }
}

// El atuendo visible: en vez de usar las piezas de VisEquipment, pinta las suyas encima.
[HarmonyLib.HarmonyPatch(typeof(Player), "Awake")]
public static class RopaPlayerAwakePatch
{
    static void Postfix(Player __instance)
    {
        // Cada jugador lleva su RopaVisual, una sola vez.
        if (__instance != null && __instance.GetComponent<RopaVisual>() == null)
            __instance.gameObject.AddComponent<RopaVisual>();
    }
}

public class RopaVisual : MonoBehaviour
{
    /// <summary>
    /// Rehacer bumps this shared counter. Each RopaVisual compares it with its own _hecha and
    /// rebuilds everything on its next tick. Only inequality matters, so wrap-around is harmless.
    /// </summary>
    private static int _version;
    private int _hecha;

    public static void Rehacer() => _version++;

    private readonly GameObject[] _go = new GameObject[3];
    private readonly string[] _de = new string[3];
    private Player _p;
    private VisEquipment _vis;
    /// <summary>
    /// These private fields are read by name. A value of 0 means the slot is empty.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, int> HashPecho = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> HashPiernas = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> HashCapa = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
    private float _espera;
    private int _fallos;
    /// <summary>
    /// Work is done every 0.25 s, not every frame.
    /// </summary>
    private const float CadaCuanto = 0.25f;

    private void Awake()
    {
        _p = GetComponent<Player>();
        _vis = GetComponent<VisEquipment>();
    }

    private static Ropa.Atuendo Buscar(int hash, Ropa.Hueco h)
    {
        if (hash == 0) return null;
        foreach (var t in Ropa.Todos)
        {
            var nombre = h == Ropa.Hueco.Pecho ? t.Pecho : h == Ropa.Hueco.Piernas ? t.Piernas : t.Capa;
            if (nombre.GetStableHashCode() == hash) return t;
        }
        return null;
    }

    private void Update()
    {
        _espera -= Time.deltaTime;
        if (_espera > 0f || _p == null || _vis == null) return;
        _espera = CadaCuanto;

        if (_hecha != _version)
        {
            _hecha = _version;
            // Hay que rehacerlo todo: se borran los pintados y el bucle de abajo los
            // vuelve a coger de donde toca.
            for (var i = 0; i < 3; i++) Quitar(i);
            // A forced rebuild also gives the failure limit a fresh start.
            _fallos = 0;
        }
        var pecho = Buscar(HashPecho(_vis), Ropa.Hueco.Pecho);
        var piernas = Buscar(HashPiernas(_vis), Ropa.Hueco.Piernas);
        var capa = Buscar(HashCapa(_vis), Ropa.Hueco.Capa);

        Mantener(0, pecho, "torso");
        Mantener(1, piernas, "piernas");
        Mantener(2, capa, "capa");

        // Se pasa SIEMPRE: sin nada puesto deja el cuerpo como estaba.
        MascaraCuerpo.Aplicar(_vis, _go[0] != null, _go[1] != null, _go[0] != null && pecho != null && pecho.ManosPropias);
    }

    private void Mantener(int i, Ropa.Atuendo a, string parte)
    {
        // The key has the form "mago:torso" or "ropa:capa". It is null when the slot holds none of
        // our pieces.
        var pedida = a != null ? a.Prefijo + ":" + parte : null;
        if (_de[i] != pedida)
        {
            Quitar(i);
            _de[i] = pedida;
        }
        // After 8 failed builds, counted across all three slots together, nothing is retried until
        // the next Rehacer.
        if (pedida == null || _go[i] != null || _fallos >= 8) return;
        try { _go[i] = Mk1Skin.BuildPart(_p, _p.GetComponentInChildren<Animator>(), pedida); }
        catch (Exception ex) { AvisoUnaVez.Log("Ropa." + pedida, ex); }
        if (_go[i] == null) _fallos++;
    }

    private void Quitar(int i)
    {
        if (_go[i] != null) Destroy(_go[i]);
        _go[i] = null;
        _de[i] = null;
    }

    private void OnDestroy()
    {
        for (var i = 0; i < 3; i++) if (_go[i] != null) Destroy(_go[i]);
        // Passing all false puts the body's original mesh back.
        MascaraCuerpo.Aplicar(_vis, false, false, false);
    }
}

// El cuerpo lleva debajo su mesh entero, y asomaría por la ropa. Por eso se le ponen
// copias del mesh sin los triángulos de los huesos tapados. Las manos solo si la
// túnica trae mangas propias.
public static class MascaraCuerpo
{
    // Por mesh ORIGINAL, porque cada mago lleva el suyo, y una copia por máscara.
    private static readonly Dictionary<Mesh, Mesh[]> _cache = new();

    // El mesh original de cada cuerpo, para devolvérselo y para no tocar el de nadie.
    private static readonly Dictionary<SkinnedMeshRenderer, Mesh> _original = new();

    public static void Aplicar(VisEquipment vis, bool torso, bool piernas, bool manos)
    {
        var b = vis != null ? vis.m_bodyModel : null;
        if (b == null) return;

        // Bit 1 is torso, bit 2 is legs and bit 4 is hands, so the value runs 0–7 and indexes the
        // 8-slot cache. Torso plus hands gives 5.
        var mascara = (torso ? 1 : 0) | (piernas ? 2 : 0) | (manos ? 4 : 0);
        // The current mesh is re-recorded as the original when none is known, or when the renderer
        // now holds a mesh that is neither the remembered one nor one of our copies.
        if (!_original.TryGetValue(b, out var orig) || orig == null ||
            (b.sharedMesh != orig && !EsNuestra(b.sharedMesh)))
        {
            // Sin máscara y sin recordarlo no hay nada que hacer; ya lo llevaba puesto.
            if (mascara == 0) return;
            orig = b.sharedMesh;
            _original[b] = orig;
        }
        // If the copy cannot be built, the original is kept.
        var nuevo = mascara == 0 ? orig : Recortada(b, orig, mascara);
        if (nuevo != null && b.sharedMesh != nuevo) b.sharedMesh = nuevo;

        // Sin máscara ya lleva el original: se olvida.
        if (mascara == 0) _original.Remove(b);
    }

    // Si el mesh que lleva es una de nuestras copias.
    private static bool EsNuestra(Mesh m)
    {
        // This is a linear scan over every cached copy of every original mesh.
        foreach (var par in _cache)
            foreach (var c in par.Value)
                if (c == m) return true;
        return false;
    }

    private static readonly string[] Torso =
    { "Spine", "Spine1", "Spine2", "LeftShoulder", "RightShoulder", "LeftArm", "RightArm", "LeftForeArm", "RightForeArm" };
    private static readonly string[] Piernas =
    { "Hips", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg", "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase" };

    private static Mesh Recortada(SkinnedMeshRenderer body, Mesh orig, int mascara)
    {
        // A mesh that is not readable cannot have its triangles read, so the body is left uncut.
        if (orig == null || !orig.isReadable) return orig;
        if (!_cache.TryGetValue(orig, out var set))
        {
            set = new Mesh[8];
            _cache[orig] = set;
        }
        // Each original mesh and mask pair is built once and shared by every renderer that uses
        // that original.
        if (set[mascara] != null) return set[mascara];

        // Huesos del cuerpo que no se ven y tienen que ir vacíos.
        var tapado = new HashSet<int>();
        for (var i = 0; i < body.bones.Length; i++)
        {
            // Null bones are skipped.
            var n = body.bones[i] != null ? body.bones[i].name : null;
            if (n == null) continue;
            if ((mascara & 1) != 0 && Array.IndexOf(Torso, n) >= 0) tapado.Add(i);
            if ((mascara & 2) != 0 && Array.IndexOf(Piernas, n) >= 0) tapado.Add(i);
            // Any bone whose name contains "Hand" is hidden, on both sides.
            if ((mascara & 4) != 0 && n.Contains("Hand")) tapado.Add(i);
        }

        var w = orig.boneWeights;
        bool Oculto(int v)
        {
            // A vertex with no bone weight entry is never hidden.
            if (v >= w.Length) return false;
            // El peso mayor manda: sin él, un vértice medio dentro de la túnica y medio
            // fuera se marchaba entero con el hueso que le arrastraba.
            var x = w[v];
            var hueso = x.boneIndex0;
            var mayor = x.weight0;
            if (x.weight1 > mayor) { mayor = x.weight1; hueso = x.boneIndex1; }
            if (x.weight2 > mayor) { mayor = x.weight2; hueso = x.boneIndex2; }
            // On equal weights, the lower weight slot wins.
            if (x.weight3 > mayor) hueso = x.boneIndex3;
            return tapado.Contains(hueso);
        }

        // The work is done on a copy so the shared original asset stays intact.
        var m = UnityEngine.Object.Instantiate(orig);
        m.name = orig.name + "_MT_ropa" + mascara;
        for (var sm = 0; sm < m.subMeshCount; sm++)
        {
            var t = m.GetTriangles(sm);
            var out2 = new List<int>(t.Length);
            // A triangle is dropped only when all three of its vertices are hidden. Triangles on
            // the border stay and close the gap.
            for (var i = 0; i + 2 < t.Length; i += 3)
                if (!Oculto(t[i]) || !Oculto(t[i + 1]) || !Oculto(t[i + 2]))
                { out2.Add(t[i]); out2.Add(t[i + 1]); out2.Add(t[i + 2]); }
            m.SetTriangles(out2, sm);
        }
        set[mascara] = m;
        return m;
    }
}
