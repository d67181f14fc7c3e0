/*
 * Defines the single step ability, keyed "paso_toki" and used as a stance. It checks knowledge,
 * fatigue and controller state, then picks Toki, eitr or stamina as payment. Cobrar stores the
 * level, payment and chain count, and EnfriamientoPara and Lanzar read those stored values.
 * Chained uses inside the fatigue window raise both the cost and the wait. The dash itself is
 * handed to PasoController.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using UnityEngine;
using static PRIRONOR.Core.CoreConfig;
using static PRIRONOR.Paso.MTPasoPlugin;

namespace PRIRONOR.Paso
{
    public sealed class HabilidadPaso : Habilidad
    {
        public static readonly HabilidadPaso Instancia = new HabilidadPaso();

        /// <summary>
        /// Payment and level used by the cooldown and the dash until the next Cobrar overwrites
        /// them.
        /// </summary>
        private PasoRules.Pago _pago = PasoRules.Pago.Toki;
        private int _nivel = 4;

        // Encadenar pasos seguidos (Cansancio) cuesta más y alarga la espera.
        private int _serie;
        /// <summary>
        /// Starts far in the past; _seguidosAlUsar keeps the chain count as it was before the
        /// current use, for the cooldown.
        /// </summary>
        private float _ultimoUso = -999f;
        private int _seguidosAlUsar;

        private HabilidadPaso()
        {
            Clave = "paso_toki";
            Activacion = Activacion.Postura;
            Color = new Color(0.35f, 0.75f, 1f);
        }

        private static int Seguidos() { return PasoRules.Seguidos(Time.time, Instancia._ultimoUso, Instancia._serie, CansancioVentana.Value); }
        /// <summary>
        /// Level cost × fatigue multiplier × path multiplier (1 without a player). Example: level 4
        /// costs 11.67 before multipliers.
        /// </summary>
        private static float CosteAhora(int nivel, Player p = null) { return PasoController.Coste(nivel) * PasoRules.MultCoste(Seguidos(), CansancioCoste.Value) * (p != null ? CaminoAfinidad.MultCostePaso(p) : 1f); }

        public override string Familia => "paso";
        public override string Nombre => Tr.Get("paso_name");
        public override string Descripcion => Tr.Get("paso_desc");
        public override Sprite Icono => null;

        public override bool Conoce(Player p)
        {
            return p != null && (Topes.Mk1(p) || (CaminoAfinidad.PermitePaso(p) && (Core.Touki.ToukiRules.Level(p) >= 1 || !Core.Touki.ToukiRules.ModInstalado)));
        }

        public override float CosteToki(Player p)
        {
            // Without a player, the cost of level 1, which is 10.
            if (p == null) return PasoController.Coste(1);
            return CosteAhora(Core.Touki.ToukiRules.NivelRequisitos(p), p);
        }

        protected override string TextoEspera(int segundos) { return Tr.Get("paso_cooldown", segundos); }
        protected override string AvisoEspera(int segundos) { return null; }

        protected override bool Requisitos(Player p)
        {
            if (!Conoce(p))
            {
                if (CaminoAfinidad.EsMagoSinToki(p)) Avisar(p, Tr.Get("paso_disabled_by_mage_path"));
                else Avisar(p, Tr.Get("paso_need_toki_level_4"));
                return false;
            }
            if (PasoRules.Agotado(Seguidos(), CansancioMax.Value))
            {
                // Seconds left in the fatigue window, rounded up and at least 1. Example: window
                // 8, last use 5.5 s ago, shows 3.
                float quedan = CansancioVentana.Value - (Time.time - _ultimoUso);
                Avisar(p, Tr.Get("paso_exhausted", Mathf.CeilToInt(Mathf.Max(1f, quedan))));
                return false;
            }
            // No message here: a missing controller or a dash still running silently blocks the
            // use.
            if (PasoController.Instance == null || PasoController.Activo) return false;
            if (p.IsAttached() || p.IsTeleporting() || Campos.Cuerpo.Invoke(p) == null) return false;
            return !Movilidad.AvisarSiBloqueada(p);
        }

        protected override bool PuedeAhora(Player p)
        {
            return PasoController.Instance.PuedeEnAire(p);
        }

        protected override bool QueCobrar(Player p, out CosteRules.Pago pago, out string porque)
        {
            pago = default;
            porque = null;

            bool sinToki = Topes.Mk1(p);
            float cesta = CosteAhora(Core.Touki.ToukiRules.NivelRequisitos(p), p);
            bool conToki = !sinToki && Core.Touki.Manto.Active && Core.Touki.Manto.Charge >= cesta * Core.Touki.Manto.CostMultiplier(p);
            // Stamina is only tried when Toki cannot pay. It also needs the no-mantle setting, or
            // a non-mage path with Toki turned off, plus stamina for twice the cost.
            bool conEstamina = !sinToki && !conToki && (SinManto.Value || !CaminoAfinidad.EsMagoSinToki(p) && Core.Touki.ToukiRules.Apagado(p)) && p.HaveStamina(cesta * 2f);
            PasoRules.Pago elegido = PasoRules.Elegir(sinToki, Core.Touki.Manto.Active, conToki, p.GetEitr() >= PasoController.CosteMk1, conEstamina);

            if (elegido == PasoRules.Pago.Nada)
            {
                // The mantle hint appears only when the mantle is off and no stamina path applies.
                // Any other failure reports lack of strength.
                porque = Tr.Get(!sinToki && !Core.Touki.Manto.Active && !SinManto.Value && !Core.Touki.ToukiRules.Apagado(p)
                    ? "paso_activate_toki_mantle_f1"
                    : "paso_no_strength");
                return false;
            }

            pago = new CosteRules.Pago
            {
                Toki = elegido == PasoRules.Pago.Toki,
                Mana = elegido == PasoRules.Pago.Mk1
            };
            return true;
        }

        protected override void Cobrar(Player p, CosteRules.Pago pago)
        {
            _nivel = Core.Touki.ToukiRules.NivelRequisitos(p);
            _pago = pago.Mana ? PasoRules.Pago.Mk1 : pago.Toki ? PasoRules.Pago.Toki : PasoRules.Pago.Estamina;

            // Priced before _serie and _ultimoUso change, so this use pays at the previous chain
            // count. Moving it below would charge one step more.
            float coste = CosteAhora(_nivel, p);
            _seguidosAlUsar = Seguidos();
            _serie = _seguidosAlUsar + 1;
            _ultimoUso = Time.time;

            // The eitr path spends a flat CosteMk1, Toki spends the cost, and stamina spends twice
            // the cost.
            if (_pago == PasoRules.Pago.Mk1) p.UseEitr(PasoController.CosteMk1);
            else if (_pago == PasoRules.Pago.Toki) Core.Touki.Manto.Spend(p, coste, true);
            else p.UseStamina(coste * 2f);
        }

        public override float EnfriamientoPara(Player p)
        {
            if (p == null) return 0f;

            float duracion = PasoController.DuracionDe(_nivel, _pago);
            // Eitr steps use a flat 30 s total, ignoring level and fatigue.
            if (_pago == PasoRules.Pago.Mk1) return PasoController.EsperaTotalMk;

            float espera = PasoController.EsperaDe(_nivel);
            // From level 7 on, an enemy ahead scales the wait by RompeDistancia.
            if (_nivel >= 7 && PasoController.EnemigoDelante(p, p.transform.position, PasoController.Direccion(p)))
                espera *= RompeDistancia.Value;

            // The total is dash duration + level wait + fatigue extra. Example: Toki at level 4 is
            // 2.6 s + EsperaNv4 + extra.
            return duracion + espera + PasoRules.EsperaExtra(_seguidosAlUsar, CansancioEspera.Value);
        }

        protected override void AlPagar(Player p, bool conToki)
        {
            if (conToki) Core.Touki.Manto.TrainDominio(p, 1f);
        }

        public override void Lanzar(Player p, bool conToki, Projectile flecha)
        {
            // The arrow is unused; the dash reads the level and payment stored by Cobrar.
            PasoController.Instance?.Dash(p, _nivel, _pago);
        }
    }
}
