/*
 * Patches and components for charging spells and for the mage path in Valheim. An ItemDrop patch
 * hands new drops to BotinMinimo while it is breaking something. CaminoMago polls the local player
 * to unlock a path, then awakens Laplace after a night meditation near a rune stone. Two patches
 * slow the local player and stop running while Caster.Canalizando is set. CargaCompartida writes a
 * charge into the owner's ZDO: heat for players, start and duration for NPCs. CargaVisible, added
 * to every Humanoid, reads that ZDO and draws the matching visual for characters other than the
 * local player.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    public static class BotinMinimoObjetosPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            // Only while BotinMinimo.Rompiendo is positive is each waking ItemDrop passed to
            // BotinMinimo.Nuevo; otherwise the drop is left alone.
            if (BotinMinimo.Rompiendo > 0)
            {
                BotinMinimo.Nuevo(__instance);
            }
        }
    }

    /// <summary>
    /// Runs per frame for the local player: a 2-second check that may open the path, then a timed
    /// ritual once it is open.
    /// </summary>
    public class CaminoMago : MonoBehaviour
    {
        /// <summary>
        /// The key's presence in custom data marks the path as open; its stored value is never read
        /// here.
        /// </summary>
        private const string AbiertoKey = "PRIRONOR.Magia.CaminoMago.Abierto";

        /// <summary>
        /// Counts custom data keys that start with "MT.Magia.Runa." and ignores their values, so
        /// three such keys give 3.
        /// </summary>
        public static int PiedrasLeidas(Player p)
        {
            int n = 0;
            foreach (string k in p.m_customData.Keys)
            {
                if (k.StartsWith("MT.Magia.Runa.")) { n++; }
            }
            return n;
        }

        public static bool Cumple(Player p)
        {
            // All four config thresholds must hold; && stops at the first failure.
            return p.GetSkillLevel(PRIRONOR.Core.MTSkills.Reserva) >= MTMagiaPlugin.LaplaceCaminoReserva.Value
                && Pergaminos.Known(p).Count >= MTMagiaPlugin.LaplaceCaminoHechizos.Value
                && PiedrasLeidas(p) >= MTMagiaPlugin.LaplaceCaminoRunas.Value
                && Runas.MejorRango(p) >= MTMagiaPlugin.LaplaceCaminoRango.Value;
        }

        public static bool Abierto(Player p)
        {
            // Becomes false once the player counts as Laplace, which also ends the ritual in
            // Update.
            return p != null && p.m_customData.ContainsKey(AbiertoKey) && !PRIRONOR.Core.Mana.Talento.IsLaplace(p);
        }

        /// <summary>
        /// _tick times the 2-second checks, _ritual counts seconds of unbroken meditation, and
        /// _avisado makes the warning show once per ritual.
        /// </summary>
        private float _tick;
        private float _ritual;
        private bool _avisado;

        private void Update()
        {
            Player p = Player.m_localPlayer;
            // Death, a disabled feature or an existing Laplace talent drops ritual progress.
            if (p == null || p.IsDead() || !MTMagiaPlugin.LaplaceCaminoActivo.Value || PRIRONOR.Core.Mana.Talento.IsLaplace(p))
            {
                _ritual = 0f;
                return;
            }

            _tick += Time.deltaTime;
            // Resetting to 0 discards the overshoot, so 2.03 s becomes 0.
            if (_tick >= 2f)
            {
                _tick = 0f;
                // A GranReservaRango of 0 or less turns this awakening off; it applies only to
                // Normal talent with enough rank and Reserva.
                if (MTMagiaPlugin.GranReservaRango.Value > 0
                    && PRIRONOR.Core.Mana.Talento.Tipo(p) == PRIRONOR.Core.Mana.TipoTalento.Normal
                    && Runas.MejorRango(p) >= MTMagiaPlugin.GranReservaRango.Value
                    && p.GetSkillLevel(PRIRONOR.Core.MTSkills.Reserva) >= MTMagiaPlugin.GranReservaReserva.Value)
                {
                    PRIRONOR.Core.Mana.Talento.DespertarGranReserva(p);
                }

                // The key is written once, so the message and chronicle entry appear only the
                // first time.
                if (!p.m_customData.ContainsKey(AbiertoKey) && Cumple(p))
                {
                    p.m_customData[AbiertoKey] = "1";
                    p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("magia_mage_path_open"));
                    PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "camino_mago", "cronica_mage_path_open");
                }
            }

            if (!Abierto(p)) { return; }

            // EnvMan is checked before IsNight, and the rune stone search runs last so its physics
            // query is skipped unless the player is meditating at night.
            bool meditando = PRIRONOR.Core.Mana.Meditacion.Active
                && EnvMan.instance != null && EnvMan.IsNight()
                && CercaDePiedra(p);
            // Any break resets the ritual and rearms the warning.
            if (!meditando)
            {
                _ritual = 0f;
                _avisado = false;
                return;
            }

            _ritual += Time.deltaTime;
            // The warning comes at 45 s, 15 seconds before the awakening at 60 s.
            if (!_avisado && _ritual >= 45f)
            {
                _avisado = true;
                p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("magia_mage_path_warning"));
            }
            if (_ritual >= 60f)
            {
                _ritual = 0f;
                PRIRONOR.Core.Mana.Talento.DespertarLaplace(p);
                p.m_skillLevelupEffects.Create(p.GetHeadPoint(), p.transform.rotation, p.transform);
                PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "laplace", "cronica_mage_path_done");
            }
        }

        /// <summary>
        /// Shared static cache: a search result is reused for one second.
        /// </summary>
        private static float _buscaHasta;
        private static bool _cerca;

        private static bool CercaDePiedra(Player p)
        {
            if (Time.time < _buscaHasta) { return _cerca; }
            _buscaHasta = Time.time + 1f;
            _cerca = false;
            // Any collider within 6 units whose parents hold a RuneStone counts.
            foreach (Collider c in Physics.OverlapSphere(p.transform.position, 6f))
            {
                if (c != null && c.GetComponentInParent<RuneStone>() != null) { _cerca = true; break; }
            }
            return _cerca;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    public static class CanalizarVelocidadPatch
    {
        /// <summary>Cargando recortas la velocidad del personaje local.</summary>
        private static void Postfix(SEMan __instance, ref float speed)
        {
            Player player = Player.m_localPlayer;
            // Acts only on the local player's SEMan, found through Campos.SEManPersonaje, and only
            // while a spell is channeling.
            if (player == null || Caster.Canalizando == null || PRIRONOR.Core.Campos.SEManPersonaje(__instance) != player)
            {
                return;
            }

            // The config is clamped to 0..1: 0.4 leaves 40% speed, a negative value stops
            // movement, and values above 1 never add speed.
            speed *= Mathf.Clamp01(MTMagiaPlugin.CargaVelocidadMovimiento.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "CheckRun")]
    public static class CanalizarSinCorrerPatch
    {
        /// <summary>El personaje local no corre cargando.</summary>
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // Returning true runs the game's CheckRun; returning false with __result false skips
            // it and denies running.
            if (__instance != Player.m_localPlayer || Caster.Canalizando == null)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// La carga de un personaje se ve en los demás. El dueño guarda id/calor/desde/dura en su ZDO.
    /// </summary>
    public static class CargaCompartida
    {
        /// <summary>
        /// An id of 0 means no charge; a KeyDura of 0 means KeyCalor holds the heat directly,
        /// otherwise heat comes from KeyDesde (network ticks) and KeyDura (seconds).
        /// </summary>
        internal static readonly int KeyId = "mt_carga_id".GetStableHashCode();
        internal static readonly int KeyCalor = "mt_carga_calor".GetStableHashCode();
        internal static readonly int KeyDesde = "mt_carga_desde".GetStableHashCode();
        internal static readonly int KeyDura = "mt_carga_dura".GetStableHashCode();
        /// <summary>
        /// Throttle state for the local player's publishes.
        /// </summary>
        private static float _ultimoCalor = -1f;
        private static int _ultimoId;
        private static float _ultimoEnvio;

        /// <summary>Los hechizos con una vista pintada en el mundo.</summary>
        public static bool TieneVista(string id)
        {
            // Only spells in these three Caster sets have a visual.
            return id != null && (Caster.ConoPiedra.Contains(id)
                || Caster.OrbeFuego.Contains(id) || Caster.OrbeHielo.Contains(id));
        }

        public static void Publicar(Player p, string id, float calor)
        {
            ZDO zdo = Zdo(p);
            if (zdo == null) { return; }

            // Spells without a visual publish 0, which readers treat as no charge.
            int hash = TieneVista(id) ? id.GetStableHashCode() : 0;
            // With the same id, a send needs heat to move by at least 0.04 and 0.1 s to pass; from
            // 0.30, 0.33 is skipped, and 0.35 after 0.15 s is sent. A new id always sends, and a
            // repeated 0 is never resent.
            if (hash == _ultimoId && (hash == 0 || Mathf.Abs(calor - _ultimoCalor) < 0.04f || Time.time - _ultimoEnvio < 0.1f))
            {
                return;
            }

            _ultimoId = hash;
            _ultimoCalor = calor;
            _ultimoEnvio = Time.time;
            zdo.Set(KeyId, hash);
            zdo.Set(KeyCalor, calor);
            // Zero duration switches readers to the published heat.
            zdo.Set(KeyDura, 0f);
        }

        /// <summary>
        /// For NPCs, readers work heat out from time, so nothing needs streaming; the minimum of
        /// 0.1 s keeps the duration from being 0, which would mean published heat, and avoids
        /// division by zero.
        /// </summary>
        public static void EmpezarNpc(Character c, string id, float segundos)
        {
            ZDO zdo = Zdo(c);
            if (zdo == null || !TieneVista(id)) { return; }
            zdo.Set(KeyId, id.GetStableHashCode());
            zdo.Set(KeyCalor, 0f);
            zdo.Set(KeyDesde, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
            zdo.Set(KeyDura, Mathf.Max(0.1f, segundos));
        }

        public static float Calor(Character c)
        {
            ZDO zdo = Zdo(c, false);
            // Reads without ownership; gives 0 when there is no charge.
            return zdo != null && zdo.GetInt(KeyId) != 0 ? CalorDe(zdo) : 0f;
        }

        public static void Terminar(Character c)
        {
            ZDO zdo = Zdo(c);
            if (zdo == null || zdo.GetInt(KeyId) == 0) { return; }
            zdo.Set(KeyId, 0);
            // Forgetting the last id lets the next Publicar of the same spell get through the
            // throttle instead of leaving the ZDO at 0.
            if (c == Player.m_localPlayer) { _ultimoId = 0; }
        }

        internal static float CalorDe(ZDO zdo)
        {
            float dura = zdo.GetFloat(KeyDura);
            // Ticks are 100 ns, so /1e7 gives seconds: 1.5 s into a 3 s charge gives 0.5. Without
            // ZNet a timed charge reads as full.
            return dura <= 0f ? zdo.GetFloat(KeyCalor)
                : ZNet.instance == null ? 1f
                : Mathf.Clamp01((float)((ZNet.instance.GetTime().Ticks - zdo.GetLong(KeyDesde)) / 1e7 / dura));
        }

        /// <summary>El ZDO del Character, o null si no está listo. Con soloDueno,
        /// sólo si este peer es su dueño.</summary>
        private static ZDO Zdo(Character c, bool soloDueno = true)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            // Null when there is no view, the view is invalid, or soloDueno is set and this peer
            // is not the owner.
            return view == null || !view.IsValid() || (soloDueno && !view.IsOwner()) ? null : view.GetZDO();
        }

        public static Vector3 OrigenVista(Character c)
        {
            Transform t = c.transform;
            // The hand point sits CargaVistaAltura above the character and CargaVistaLado to its
            // right.
            Vector3 mano = t.position + Vector3.up * MTMagiaPlugin.CargaVistaAltura.Value + t.right * MTMagiaPlugin.CargaVistaLado.Value;
            float distancia = MTMagiaPlugin.CargaVistaDistancia.Value;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            RaycastHit hit;
            // On a solid hit the point stops 0.3 short of the surface and never goes behind the
            // hand: distancia 1 with a hit at 0.8 places it at 0.5.
            return Physics.Raycast(mano, t.forward, out hit, distancia + 0.2f, mask, QueryTriggerInteraction.Ignore)
                ? mano + t.forward * Mathf.Max(0f, hit.distance - 0.3f)
                : mano + t.forward * distancia;
        }
    }

    /// <summary>Pinta junto a un Humanoid que no es el local la carga que lee de su ZDO.</summary>
    public class CargaVisible : MonoBehaviour
    {
        private Character _c;
        private ZNetView _view;
        /// <summary>
        /// Hash of the drawn spell, 0 when nothing is drawn; at most one of the three visuals
        /// exists at a time.
        /// </summary>
        private int _id;
        private StoneBulletVisual _piedra;
        private ChargeOrb _orbe;
        private LanzaHielo _lanza;
        /// <summary>
        /// _giro is the stone's built-up spin; _siguienteMirada throttles polling while idle.
        /// </summary>
        private float _giro;
        private float _siguienteMirada;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // While idle the ZDO is checked every 0.2 s; during a charge this runs every frame so
            // the visual follows smoothly.
            if (_id == 0 && Time.time < _siguienteMirada) { return; }
            _siguienteMirada = Time.time + 0.2f;
            if (_c == null || _view == null || !_view.IsValid() || _c == Player.m_localPlayer
                || !MTMagiaPlugin.EfectosPropios.Value)
            {
                Quitar();
                return;
            }

            ZDO zdo = _view.GetZDO();
            int id = zdo.GetInt(CargaCompartida.KeyId);
            // The owner of an NPC clears a charge once the NPC is dead or 1.5 s past its duration;
            // players are never cleared here.
            if (id != 0 && _view.IsOwner() && !(_c is Player) && (_c.IsDead() || CargaPasada(zdo)))
            {
                CargaCompartida.Terminar(_c);
                id = 0;
            }
            // A change of spell destroys the old visual before building the new one.
            if (id != _id)
            {
                Quitar();
                _id = id;
                if (id != 0) { Crear(id); }
            }
            if (_id == 0) { return; }

            float calor = CargaCompartida.CalorDe(zdo);
            Vector3 origen = CargaCompartida.OrigenVista(_c);
            Vector3 meta = _c.transform.forward;
            if (_piedra != null)
            {
                // Spin speed runs from 100 to 1800 degrees per second with heat; at 0.5 it is 950.
                _giro += Mathf.Lerp(100f, 1800f, calor) * Time.deltaTime;
                _piedra.transform.SetPositionAndRotation(origen, Quaternion.LookRotation(meta) * Quaternion.Euler(0f, 0f, _giro));
                _piedra.transform.localScale = Vector3.one * MTMagiaPlugin.BalaPiedraTamano.Value;
                _piedra.Heat = calor;
                return;
            }
            if (_lanza != null)
            {
                _lanza.transform.SetPositionAndRotation(origen, Quaternion.LookRotation(meta));
                _lanza.Heat = calor;
                return;
            }
            if (_orbe != null)
            {
                // The orb's name holds the spell id set in Crear; fire orbs are raised by
                // AlturaFuego.
                bool fuego = Caster.OrbeFuego.Contains(_orbe.name);
                _orbe.transform.SetPositionAndRotation(origen + (fuego ? Vector3.up * MTMagiaPlugin.AlturaFuego.Value : Vector3.zero), Quaternion.LookRotation(meta));
                // Scale is (1+2·calor)^0.85: 1 at no heat, about 2.54 at full heat, times 1.6 for
                // "lluvia_brasas".
                float escala = 1f + 2f * calor;
                _orbe.transform.localScale = Vector3.one * Mathf.Pow(escala, 0.85f) * (_orbe.name == "lluvia_brasas" ? 1.6f : 1f);
                _orbe.Heat = calor;
            }
        }

        private static bool CargaPasada(ZDO zdo)
        {
            float dura = zdo.GetFloat(CargaCompartida.KeyDura), hasta = 1.5f;
            // Only timed charges (dura > 0) can expire, and only after dura + 1.5 s.
            return dura > 0f && ZNet.instance != null && (ZNet.instance.GetTime().Ticks - zdo.GetLong(CargaCompartida.KeyDesde)) / 1e7 > dura + hasta;
        }

        private void Crear(int hash)
        {
            string id = null;
            // Maps the hash back to an id by scanning the three sets; the last match wins. With an
            // unknown hash nothing is drawn, but _id is still set, so it is not retried until the
            // id changes.
            foreach (string c in Caster.ConoPiedra) { if (c.GetStableHashCode() == hash) { id = c; } }
            foreach (string c in Caster.OrbeFuego) { if (c.GetStableHashCode() == hash) { id = c; } }
            foreach (string c in Caster.OrbeHielo) { if (c.GetStableHashCode() == hash) { id = c; } }
            if (id == null) { return; }

            // The stone set comes first; "lanza_hielo" gets the lance, and every other id gets an
            // orb in fire or ice colours.
            if (Caster.ConoPiedra.Contains(id)) { _piedra = StoneBullet.AddVisual(null); return; }
            if (id == "lanza_hielo") { _lanza = LanzaHielo.CrearCarga(); return; }

            bool fuego = Caster.OrbeFuego.Contains(id);
            _orbe = fuego
                ? ChargeOrb.Create(new Color(1f, 0.45f, 0.1f), new Color(0.25f, 0.45f, 1f), new Color(0.65f, 0.15f, 1f))
                : ChargeOrb.Create(new Color(0.5f, 0.8f, 1f), new Color(0.7f, 0.9f, 1f), new Color(0.9f, 0.97f, 1f));
            _orbe.name = id;
        }

        private void Quitar()
        {
            // Destroys each visual's GameObject and clears all state, so _id 0 makes the next
            // Update rebuild if needed.
            if (_piedra != null) { Destroy(_piedra.gameObject); }
            if (_orbe != null) { Destroy(_orbe.gameObject); }
            if (_lanza != null) { Destroy(_lanza.gameObject); }
            _piedra = null;
            _orbe = null;
            _lanza = null;
            _id = 0;
            _giro = 0f;
        }

        private void OnDestroy()
        {
            // Removes this character's visuals together with it.
            Quitar();
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class CargaVisiblePatch
    {
        private static void Postfix(Character __instance)
        {
            // Only Humanoids get the component, and the null check keeps a second one from being
            // added.
            if (__instance is Humanoid && __instance.GetComponent<CargaVisible>() == null)
            {
                __instance.gameObject.AddComponent<CargaVisible>();
            }
        }
    }
}
