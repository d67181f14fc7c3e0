/*
 * Abstract base for weapon arts, building on the core ability type. Name, description and icon
 * come from keys built on Clave, and Requisitos checks that the art is known before it checks the
 * weapon in hand. Lanzar hands the art to ArmasController, whose Ejecutar coroutine computes the
 * hit and reach and then runs this art's Efecto.
 */
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Arte de arma: una habilidad de la familia de un tipo de arma, disponible según el rango y con esa arma
    /// en mano. Al lanzarla, su efecto corre en el ArmasController.
    /// </summary>
    public abstract class DefArteArma : Core.Habilidades.Habilidad
    {
        public ArteArmaId Id;
        public Skills.SkillType Arma;
        public int Rango;                           // rango necesario (índice en Estilos.RankNames)
        /// <summary>
        /// Dano scales the weapon's damage in GolpeDe. Alcance grows in Ejecutar by 6% per rank
        /// above Rango and ×1.15 with Touki; for example, Alcance 4 with 2 ranks of surplus and
        /// Touki gives 4 × 1.12 × 1.15 ≈ 5.15.
        /// </summary>
        public float Dano, Alcance, Ancho, Empuje, Tambaleo, Reduccion;
        public bool Sangrado;

        /// <summary>
        /// Runs as a nested coroutine of Ejecutar, only after a current weapon was found. The
        /// SalidaArma argument carries the precomputed hit, reach, surplus rank, flattened facing
        /// and chest point.
        /// </summary>
        internal abstract System.Collections.IEnumerator Efecto(Player p, SalidaArma s);

        public override string Nombre
        {
            get { return PRIRONOR.Core.I18n.Tr.Get("arma_art_" + Clave); }
        }

        public override string Descripcion
        {
            get { return PRIRONOR.Core.I18n.Tr.Get("arma_art_" + Clave + "_d"); }
        }

        public override UnityEngine.Sprite Icono
        {
            get { return MTEspadaPlugin.Icon("arma_" + Clave); }
        }

        // Todas las artes de arma comparten familia.
        public override string Familia { get { return "arma"; } }

        public override string Detalle(Player p)
        {
            return PRIRONOR.Core.I18n.Tr.Get("arma_cost", Estamina, Enfriamiento) + (Activacion == Core.Habilidades.Activacion.Instantanea ? " · " + PRIRONOR.Core.I18n.Tr.Get("arma_instant") : "");
        }

        public override bool Conoce(Player p) { return ArtesArma.Conoce(p, this); }
        public override bool ValeCon(Player p) { return ArtesArma.ArmaEnMano(p) == Arma; }

        protected override bool Requisitos(Player p)
        {
            // Knowing the art is checked first, so a player lacking both rank and weapon only sees
            // the rank message.
            string falta = !Conoce(p) ? PRIRONOR.Core.I18n.Tr.Get("arma_need_rank", Nombre, Estilos.RankNames[Rango], ArtesArma.NombreFamilia(Arma))
                : !ValeCon(p) ? TextoSinArma() : null;
            if (falta == null) return true;
            Avisar(p, falta);
            return false;
        }

        protected override string TextoEspera(int segundos) { return PRIRONOR.Core.I18n.Tr.Get("arma_cooldown", Nombre, segundos); }
        protected override string TextoSinEstamina() { return PRIRONOR.Core.I18n.Tr.Get("arma_no_stamina", Nombre); }
        protected override string TextoSinArma() { return PRIRONOR.Core.I18n.Tr.Get("arma_need_weapon", Nombre, ArtesArma.NombreFamilia(Arma)); }
        protected override string TextoCargada(bool conBotonCentral)
        {
            return PRIRONOR.Core.I18n.Tr.Get(conBotonCentral ? "arma_charged_second" : "arma_charged", Nombre);
        }
        protected override string TextoDescargada() { return PRIRONOR.Core.I18n.Tr.Get("arma_uncharged", Nombre); }
        protected override void AlPagar(Player p, bool conToki) { ArtesArma.PracticarArte(p, Arma); }

        /// <summary>
        /// Without a live ArmasController instance the launch does nothing.
        /// </summary>
        public override void Lanzar(Player p, bool conToki, Projectile flecha) { if (ArmasController.Instance != null) ArmasController.Instance.StartCoroutine(ArmasController.Instance.Ejecutar(p, this, conToki)); }

        /// <summary>
        /// Número de pulsos del arte.
        /// </summary>
        public int Pulsos = 1;
    }
}
