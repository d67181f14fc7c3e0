/*
 * Defines the utility abilities and tracks which ones a player has unlocked. DefUtilidad gives
 * each ability shared behaviour, building its text, icon and cost lines from Clave.
 * UtilidadesEspada.Todas holds one configured instance per Utilidad, with its unlock test,
 * requirement text, costs and cooldown. Registrar registers the status effects, the diary page and
 * each ability, and Revisar announces each newly unlocked ability once and records it in the
 * player's custom data. VoluntadAcero separately shortens certain control effects on the local
 * player.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Base for every utility: the constructor makes activation instant, and the text and icon keys
    /// derive from Clave, so Clave "smoke" reads "util_smoke" and "util_smoke_d".
    /// </summary>
    public abstract class DefUtilidad : PRIRONOR.Core.Habilidades.Habilidad
    {
        public Utilidad Id;
        public Func<Player, bool> Aprende;
        /// <summary>
        /// Produces the requirement line shown in the diary; DibujarDiario prints an empty string
        /// when it is null.
        /// </summary>
        public Func<string> Requisito;

        protected DefUtilidad() { Activacion = PRIRONOR.Core.Habilidades.Activacion.Instantanea; }

        public override string Nombre { get { return Tr.Get("util_" + Clave); } }
        public override string Descripcion { get { return Tr.Get("util_" + Clave + "_d"); } }
        public override Sprite Icono { get { return MTEspadaPlugin.Icon("util_" + Clave); } }
        public override string Familia { get { return "utilidad"; } }
        /// <summary>
        /// Abilities with zero stamina cost get the free variant, which formats only the cooldown.
        /// </summary>
        public override string Detalle(Player p) { return Estamina > 0f ? Tr.Get("util_cost", Estamina, Enfriamiento) : Tr.Get("util_cost_free", Enfriamiento); }
        /// <summary>
        /// A null player, a null unlock test or an exception thrown by the test all count as not
        /// known.
        /// </summary>
        public override bool Conoce(Player p) { try { return p != null && Aprende != null && Aprende(p); } catch { return false; } }
        protected virtual bool Mueve { get { return false; } }
        protected override bool Requisitos(Player p) { return UtilidadesController.Instance != null; }
        /// <summary>
        /// Mueve is false by default, so the ability passes unless a subclass sets it to true, in
        /// which case Movilidad.AvisarSiBloqueada returning true blocks it.
        /// </summary>
        protected override bool PuedeAhora(Player p) { return !Mueve || !PRIRONOR.Core.Movilidad.AvisarSiBloqueada(p); }

        protected override string TextoEspera(int segundos) { return Tr.Get("util_cooldown", Nombre, segundos); }
        protected override string TextoSinEstamina() { return Tr.Get("util_no_stamina", Nombre); }
        protected static Vector3 Pecho(Player p) { return p.transform.position + Vector3.up * 1.1f; }
        protected static Vector3 Frente(Player p) { return Movimiento.Plano(p.transform.forward, Vector3.forward); }
    }

    public static class UtilidadesEspada
    {
        public const float UltimoSuspiroUmbral = 0.35f;
        /// <summary>
        /// Revisar resets this to 0 whenever the tracked player changes, so a value from one player
        /// does not carry over to the next.
        /// </summary>
        internal static float RompeguardiaHasta;

        static int R(Player p, Estilo e) { return Estilos.Rank(p, e); }
        static string Req(Estilo e, int rango) { return Tr.Get("util_req_style", Estilos.RankNames[rango], Estilos.Name(e)); }
        static string ReqToki(int nivel) { return Tr.Get("util_req_toki", nivel); }

        /// <summary>
        /// Linear search over Todas; returns null when no entry has that Id.
        /// </summary>
        public static DefUtilidad Def(Utilidad u) { return Array.Find(Todas, d => d.Id == u); }

        /// <summary>
        /// UltimoSuspiro unlocks on either of two conditions, and its requirement text joins both
        /// with "util_req_or". SegundoAliento and Respiracion cost no stamina or Toki.
        /// </summary>
        public static readonly DefUtilidad[] Todas =
        {
            new UtilAsaltoRey { Id = Utilidad.AsaltoRey, Clave = "king_assault", Aprende = p => R(p, Estilo.Espada) >= 2, Requisito = () => Req(Estilo.Espada, 2), Estamina = 20, Toki = 8, Enfriamiento = 12f, Color = new Color(1f, .64f, .18f) },
            new UtilSegundoAliento { Id = Utilidad.SegundoAliento, Clave = "second_wind", Aprende = p => ToukiRules.Level(p) >= 5, Requisito = () => ReqToki(5), Estamina = 0, Toki = 0, Enfriamiento = 60f, Color = new Color(.30f, .92f, .48f) },
            new UtilRespiracion { Id = Utilidad.Respiracion, Clave = "breath", Aprende = p => R(p, Estilo.Agua) >= 1, Requisito = () => Req(Estilo.Agua, 1), Estamina = 0, Toki = 0, Enfriamiento = 30f, Color = new Color(.20f, .83f, .64f) },
            new UtilUltimoSuspiro { Id = Utilidad.UltimoSuspiro, Clave = "last_breath", Aprende = p => ToukiRules.Level(p) >= 4 || R(p, Estilo.Norte) >= 3, Requisito = () => ReqToki(4) + Tr.Get("util_req_or") + Req(Estilo.Norte, 3), Estamina = 0, Toki = 0, Enfriamiento = 150f, Color = new Color(1f, .18f, .14f) },
            new UtilBerserker { Id = Utilidad.Berserker, Clave = "berserk", Aprende = p => R(p, Estilo.Norte) >= 3, Requisito = () => Req(Estilo.Norte, 3), Estamina = 20, Toki = 10, Enfriamiento = 45f, Color = new Color(1f, .12f, .08f) },
            new UtilRugido { Id = Utilidad.Rugido, Clave = "battle_roar", Aprende = p => R(p, Estilo.Norte) >= 2, Requisito = () => Req(Estilo.Norte, 2), Estamina = 15, Toki = 6, Enfriamiento = 30f, Color = new Color(1f, .78f, .30f) },
            new UtilHumo { Id = Utilidad.Humo, Clave = "smoke", Aprende = p => R(p, Estilo.Norte) >= 2, Requisito = () => Req(Estilo.Norte, 2), Estamina = 15, Toki = 6, Enfriamiento = 25f, Color = new Color(.62f, .42f, .92f) },
            new UtilRompeguardia { Id = Utilidad.Rompeguardia, Clave = "guard_break", Aprende = p => R(p, Estilo.Agua) >= 2, Requisito = () => Req(Estilo.Agua, 2), Estamina = 15, Toki = 6, Enfriamiento = 14f, Color = new Color(1f, .85f, .40f) },
        };

        /// <summary>
        /// Custom-data key holding a comma-separated list of the Clave values already announced to
        /// the player.
        /// </summary>
        const string KeyVistas = "PRIRONOR.Espada.UtilidadesVistas";
        /// <summary>
        /// The last player Revisar saw, compared by reference to detect a change of player.
        /// </summary>
        static Player _dueno;

        public static void Registrar()
        {
            SE_Utilidades.Registrar();

            // The page is visible only when Conoce returns true for at least one utility.
            PRIRONOR.Core.Diario.Paginas.Registrar(new PRIRONOR.Core.Diario.DiarioPagina
            {
                Id = "utilidades",
                TituloKey = "util_title",
                Orden = 36,
                Dibujar = DibujarDiario,
                Visible = p => Array.Exists(Todas, d => d.Conoce(p)),
            });
            // Each definition is also registered under "util_" plus its Clave, for example
            // "util_guard_break".
            foreach (var d in Todas)
                ArtesUniversales.Registrar("util_" + d.Clave, d);
        }

        /// <summary>Al conocer una nueva — hazaña del diario.</summary>
        public static void Revisar(Player p)
        {
            if (_dueno != p) { _dueno = p; RompeguardiaHasta = 0f; }
            string vistas; vistas = p.m_customData.TryGetValue(KeyVistas, out var v) ? v : "";
            foreach (var d in Todas)
            {
                // Wrapping both sides in commas matches whole keys only. With vistas set to
                // "last_breath", the test for "breath" looks for ",breath," in ",last_breath," and
                // fails, so breath is still announced once it is known.
                if (("," + vistas + ",").Contains("," + d.Clave + ",") || !d.Conoce(p)) continue;
                vistas = vistas.Length == 0 ? d.Clave : vistas + "," + d.Clave;
                // The list is stored after each addition, so every utility that becomes known in
                // one pass is saved, announced and logged in the chronicle once.
                p.m_customData[KeyVistas] = vistas;
                p.Message(MessageHud.MessageType.Center, Tr.Get("util_learned", d.Nombre));
                Cronica.AnotarVariado(p, "cronica_technique", 4, "@util_" + d.Clave);
            }
        }

        static void DibujarDiario(Player p, DiarioEscritor e)
        {
            e.Titulo(Tr.Get("util_title"));
            e.Parrafo(Tr.Get("util_diary_intro"), DiarioEscritor.TintaSuave, 15);
            foreach (var d in Todas)
            {
                var conocida = d.Conoce(p);
                e.Subtitulo(d.Nombre, conocida ? null : DiarioEscritor.TintaSuave);
                e.Parrafo(d.Descripcion, conocida ? null : DiarioEscritor.TintaSuave, 14);
                e.Dato(Tr.Get("util_diary_learn"), d.Requisito != null ? d.Requisito() : "", conocida ? null : DiarioEscritor.TintaSuave);
                e.Parrafo(d.Detalle(p), DiarioEscritor.TintaSuave, 13);
                e.Espacio(6);
            }
        }

        public static string Texto(float f) { return f.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture); }
    }

    /// <summary>Voluntad de Acero: el paralizado aprende a recuperarse.</summary>
    public class VoluntadAcero : MonoBehaviour
    {
        /// <summary>
        /// Names of the effects this component shortens and Limpiar removes; Update matches
        /// instances after stripping the "(Clone)" suffix.
        /// </summary>
        static readonly string[] Controles = { "MT_Paralisis", "MT_Lento", "Frost", "Tared" };
        /// <summary>
        /// Effect instances already shortened, so each one is cut once rather than every frame.
        /// </summary>
        readonly HashSet<StatusEffect> _acortados = new HashSet<StatusEffect>();

        void Update()
        {
            var p = Player.m_localPlayer;
            // Below Agua rank 4, or with no living local player, tracking resets, so effects still
            // active once the rank is reached are shortened then.
            if (p == null || p.IsDead() || Estilos.Rank(p, Estilo.Agua) < 4) { _acortados.Clear(); return; }
            var lista = p.GetSEMan()?.GetStatusEffects();
            if (lista == null) return;
            // Drops instances that are no longer active, so the set does not grow and a fresh
            // application is shortened again.
            _acortados.RemoveWhere(se => se == null || !lista.Contains(se));
            foreach (var se in lista)
            {
                if (se == null || se.m_ttl <= 0f) continue;
                if (Array.IndexOf(Controles, se.name.Replace("(Clone)", "")) < 0) continue;
                if (!_acortados.Add(se)) continue;
                // Remaining time is cut to 60% with a 1-second floor: 10 s becomes 6 s, and 1.5 s
                // becomes 1 s.
                se.m_ttl = Mathf.Max(1f, se.m_ttl * .6f);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("espada_steel_will"));
            }
        }

        public static void Limpiar(Player p)
        {
            var sem = p?.GetSEMan();
            if (sem == null) return;
            foreach (var n in Controles)
                sem.RemoveStatusEffect(n.GetStableHashCode());
        }
    }
}
