using HarmonyLib;
using PRIRONOR.Core.I18n;
using System;
using System.Linq;
using UnityEngine;

namespace PRIRONOR.Magia;

public class Temporary : MonoBehaviour
{
    /// <summary>
    /// TemporaryAwakePatch and Summons.Used use these key strings literally, so they must stay
    /// identical.
    /// </summary>
    public const string ExpireKey = "mt_expire";
    public const string SummonerKey = "mt_summoner";
    private ZNetView _nview;

    /// <summary>
    /// Returns null when the prefab is missing. seconds ≤ 0 leaves the instance without expiry.
    /// </summary>
    public static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot, float seconds)
    {
        var prefab = Fx.Prefab(prefabName);
        if (!prefab) { MTMagiaPlugin.Log.LogWarning("Prefab no encontrado: " + prefabName); return null; }
        var inst = Instantiate(prefab, pos, rot);
        if (seconds > 0f) Mark(inst, seconds);
        return inst;
    }

    public static void Mark(GameObject go, float seconds)
    {
        var nv = go.GetComponent<ZNetView>();
        if (!nv || nv.GetZDO() == null || !ZNet.instance) return;
        // Expiry is absolute network time stored in the ZDO, so it survives reloads and owner
        // changes. Without a ZNetView, ZDO or ZNet, nothing is marked.
        nv.GetZDO().Set(ExpireKey, (float)(ZNet.instance.GetTimeSeconds() + seconds));
        if (!go.GetComponent<Temporary>()) go.AddComponent<Temporary>();
    }

    // Piezas de la azada: por nombre exacto o, si no, la primera parecida.
    private static GameObject HoePiece(string name)
    {
        var pieces = ObjectDB.instance
            ?.GetItemPrefab("Hoe")
            ?.GetComponent<ItemDrop>()
            ?.m_itemData?.m_shared?.m_buildPieces?.m_pieces;
        if (pieces == null) return null;
        var clave = name.Split('_')[0];
        GameObject parecido = null;
        foreach (var piece in pieces)
        {
            if (!piece) continue;
            if (piece.name == name) return piece;
            // Falls back to the first piece whose lower-cased name contains the text before the
            // first underscore.
            if (!parecido && piece.name.ToLowerInvariant().Contains(clave)) parecido = piece;
        }

        return parecido;   // mejor parecido que nada
    }

    private static string HoePieceNames() =>
        ObjectDB.instance?.GetItemPrefab("Hoe")?.GetComponent<ItemDrop>()?.m_itemData
            ?.m_shared?.m_buildPieces?.m_pieces is { } pieces
            ? string.Join(", ", pieces.ConvertAll(x => x ? x.name : "?"))
            : "(sin azada)";

        // Operaciones de terreno: prefab de pieza de la azada. Devuelve false sin gastar
        // si no se puede (prefab ausente o área protegida).
        public static bool TerrainOp(Player p, string prefabName, Vector3 pos, int spread = 0,
        string done = null)
    {
        // The checked radius grows with the grid. For example, spread 1 checks 3.5 m.
        var prot = PrivateArea.CheckAccess(pos, 2f + spread * 1.5f, true, false);
        if (!prot)
        {
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_can_t_modify_terrain_here"));
            return false;
        }

        var g = Fx.Prefab(prefabName) ?? HoePiece(prefabName);
        if (!g)
        {
            MTMagiaPlugin.Log.LogWarning("Operación de terreno no encontrada: " + prefabName +
                                    " · piezas de la azada: " + HoePieceNames());
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_terrain_could_not_be_modified"));
            return false;
        }

        // Places a (2·spread+1)² grid spaced 1.5 m apart. Spread 0 gives one piece, spread 1 gives
        // nine.
        for (var x = -spread; x <= spread; x++)
        for (var z = -spread; z <= spread; z++)
        {
            // La pieza hace el trabajo sobre el terreno; su visual se oculta y sus
            // partículas se paran.
            var pieza = Instantiate(g, pos + new Vector3(x * 1.5f, 0f, z * 1.5f), Quaternion.identity);
            foreach (var r in pieza.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            foreach (var ps in pieza.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (done != null) p.Message(MessageHud.MessageType.TopLeft, done);
        return true;
    }

    private void Awake() => _nview = GetComponent<ZNetView>();

    private void Update()
    {
        // Only the owner destroys. An expiry of 0 means none.
        if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !ZNet.instance) return;
        var exp = _nview.GetZDO().GetFloat(ExpireKey, 0f);
        if (exp > 0 && ZNet.instance.GetTimeSeconds() > exp)
        {
            var c = GetComponent<Character>();
            if (c) Fx.Visual("vfx_SawDust", c.GetCenterPoint());
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

// Un objeto con caducidad que se vuelve a cargar recupera su componente Temporary.
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
public static class TemporaryAwakePatch
{
    private static void Postfix(ZNetView __instance)
    {
        var z = __instance.GetZDO();
        // Checks the expiry key directly, since the component is not stored with the object.
        if (z != null && z.GetFloat("mt_expire", 0f) > 0f && !__instance.GetComponent<Temporary>())
            __instance.gameObject.AddComponent<Temporary>();
    }
}

public static class Summons
{
    public static int Limit(Player p)
    {
        var rango = Mathf.Max(Escuelas.Rank(p, Escuela.Invocacion), Escuelas.Rank(p, Escuela.Sangre));
        // Uses the higher of the two school ranks. Rank 6+ gives 5 slots, 4–5 gives 4, otherwise
        // 3.
        return rango >= 6 ? 5 : rango >= 4 ? 4 : 3;
    }

    public static int Used(Player p)
    {
        var id = p.GetPlayerID();
        var n = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            var z = c.GetComponent<ZNetView>()?.GetZDO();
            // Dead summons free their slots. Big ones count as two.
            if (z != null && !c.IsDead() && z.GetLong("mt_summoner", 0L) == id) n += z.GetBool("mt_big", false) ? 2 : 1;
        }

        return n;
    }

    // saddle: montura ensillada, solo una a la vez.
    // level: solo se aplica si pasa de 1.
    // big: ocupa dos plazas.
    public static void Spawn(Player p, string prefab, int count, float seconds, bool big = false,
        float scale = 1f, int level = 1, bool saddle = false)
    {
        if (ZNetScene.instance?.GetPrefab(prefab) == null)
        {
            p.Message(MessageHud.MessageType.Center, Tr.Get("magia_summon_unavailable"));
            return;
        }

        var cost = count * (big ? 2 : 1);
        // Existing mounts are dismissed before the slot check, so they go even if this summon is
        // then refused.
        if (saddle) MountLife.DismissAll(p);          // un caballo a la vez
        if (Used(p) + cost > Limit(p))
        {
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_too_many_summons_max_slots", Limit(p)));
            return;
        }

        for (var i = 0; i < count; i++)
        {
            // Summons are spaced 1.5 m sideways, centred, 2.5 m ahead. For example, count 3 gives
            // offsets −1.5, 0 and 1.5.
            var pos = p.transform.position + p.transform.forward * 2.5f +
                      p.transform.right * (i - (count - 1) / 2f) * 1.5f;
            if (saddle)
            {
                // silla: a un lado, pegado al suelo
                pos = p.transform.position + p.transform.right * 3f + p.transform.forward;
                if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(pos, out var h)) pos.y = h;
            }

            var sColor = prefab == "Surtling" ? new Color(1f, 0.5f, 0.12f) : InvocacionVfx.Arcano;
                InvocacionVfx.Circulo(pos, big ? 2.6f : 1.5f, sColor, 2.2f);
                InvocacionVfx.Aparicion(pos, big ? 2.5f : 1.5f, sColor);
                var go = Temporary.Spawn(prefab, pos, p.transform.rotation, seconds);
                // A failed spawn stops the loop. Summons already placed stay.
                if (!go) return;
                var huella = go;
                // The closing effect plays 0.3 s before expiry, but never before 0.5 s. It is
                // skipped if the summon is gone or dead.
                SpellRunner.After(Mathf.Max(0.5f, seconds - 0.3f), () => {
                    if (!huella || huella.GetComponent<Character>() is {} c && c.IsDead()) return;
                    InvocacionVfx.Circulo(huella.transform.position, big ? 2.6f : 1.5f, sColor, 1.4f);
                    InvocacionVfx.Aparicion(huella.transform.position, big ? 2.5f : 1.5f, sColor);
                });
                if (scale != 1f) go.transform.localScale *= scale;
                var z = go.GetComponent<ZNetView>().GetZDO();
                // The summoner id is what Used, DismissAll and the Tameable patches rely on.
                z.Set(Temporary.SummonerKey, p.GetPlayerID());
                z.Set("mt_big", big);
                var c2 = go.GetComponent<Character>();
                if (c2)
                {
                    if (level > 1) c2.SetLevel(level);   // nivel con que se invocó
                    c2.SetTamed(true);
                    var tame = go.GetComponent<Tameable>();
                    if (saddle && tame && tame.m_saddle)
                    {
                        tame.m_dropSaddleOnDeath = false;       // la silla no se suelta al morir
                        z.Set(MountLife.MountKey, true);
                        // Stores now as the last feeding time.
                        z.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                        go.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
                        // Que siga al invocador, no «Quieto».
                        go.GetComponent<MonsterAI>()?.SetFollowTarget(p.gameObject);
                        MountLife.Attach(go);
                    }
                }
            }
        }
    }

// Al cargarse un invocado, la silla no cae al morir y la montura recupera su MountLife.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
public static class SummonSaddleNoDropPatch
{
    private static void Postfix(Tameable __instance)
    {
        var z = __instance.GetComponent<ZNetView>()?.GetZDO();
        // Only objects with a summoner id are affected. Other tameables keep their normal
        // behaviour.
        if (z == null || z.GetLong(Temporary.SummonerKey, 0L) == 0L) return;
        __instance.m_dropSaddleOnDeath = false;
        if (z.GetBool(MountLife.MountKey, false)) MountLife.Attach(__instance.gameObject);
    }
}

// La montura invocada nunca suelta la silla.
[HarmonyPatch(typeof(Tameable), nameof(Tameable.DropSaddle))]
public static class SummonSaddleKeepPatch
{
    private static bool Prefix(Tameable __instance, ref bool __result)
    {
        var z = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (z == null || !z.GetBool(MountLife.MountKey, false)) return true;
        // Skipping the original makes DropSaddle report that nothing was dropped.
        __result = false;
        return false;    // la silla de los invocados no se va
    }
}

// Montura invocada: mientras alguien la monta se renueva su caducidad; sin jinete
// se esfuma a los Idle segundos, y enseguida si el invocador se aleja demasiado.
public class MountLife : MonoBehaviour
{
    public const string MountKey = "mt_mount";
    public const float Idle = 45f;        // segundos sin jinete antes de esfumarse
    public const float MaxDistance = 60f; // distancia al invocador a la que se esfuma

    private ZNetView _nview;
    private Tameable _tame;
    private float _next;

    public static void Attach(GameObject go)
    {
        if (!go.GetComponent<MountLife>()) go.AddComponent<MountLife>();
        // la montura invocada no suelta botín al morir
        go.GetComponent<CharacterDrop>()?.m_drops.Clear();
    }

    public static void DismissAll(Player p)
    {
        var id = p.GetPlayerID();
        // Disipa todas las monturas invocadas por el jugador.
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            var nv = c.GetComponent<ZNetView>();
            var z = nv?.GetZDO();
            if (z == null || !z.GetBool(MountKey, false) || z.GetLong(Temporary.SummonerKey, 0L) != id) continue;
            if (!nv.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());   // otro en la red: se toma la propiedad
            Fx.Visual("vfx_SawDust", c.GetCenterPoint());
            ZNetScene.instance.Destroy(c.gameObject);
        }
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _tame = GetComponent<Tameable>();
    }

    private void Update()
    {
        // Runs at most once per second.
        if (Time.time < _next) return;
        _next = Time.time + 1f;
        if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !ZNet.instance) return;
        var z = _nview.GetZDO();

        // montado: se renuevan la caducidad y la última comida
        if (_tame != null && _tame.m_saddle != null && _tame.m_saddle.HaveValidUser())
        {
            // Pushes expiry Idle seconds ahead on every check, so the mount lasts until 45 s after
            // its last ride.
            Temporary.Mark(gameObject, Idle);
            z.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            return;
        }

        var id = z.GetLong(Temporary.SummonerKey, 0L);
        // If the summoner is not among the loaded players, there is no distance check.
        foreach (var p in Player.GetAllPlayers())
            if (p.GetPlayerID() == id && Vector3.Distance(p.transform.position, transform.position) > MaxDistance)
            {
                // Must stay above 0, since 0 means no expiry. Any past time makes Temporary.Update
                // destroy the mount.
                z.Set(Temporary.ExpireKey, 0.01f);
                return;
            }
    }
}
