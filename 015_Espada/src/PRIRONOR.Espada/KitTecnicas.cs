/*
 * Exposes the katana techniques as an ability kit, active only while Maestria.Armed holds. Saved
 * slots store a technique as its Tecnica value in invariant-culture digits. IdDe accepts only the
 * exact instance that Tecnicas.Def returns, and DeId returns null for text that won't parse,
 * unknown techniques, or techniques the player doesn't know.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core.Habilidades;

namespace PRIRONOR.Espada
{
    // Las técnicas del modo katana, para elegir cuáles van en la barra de habilidades.
    public sealed class KitTecnicas : KitHabilidades
    {
        public KitTecnicas() : base("tecnicas", 10) { }
        public override bool Activo(Player p) => Maestria.Armed(p);
        // Nombre visible y clave del kit.
        public override string Nombre(Player p) => PRIRONOR.Core.I18n.Tr.Get("core_kit_sword");
        public override string Clave(Player p)  => "PRIRONOR.Espada.Barra";

        /// <summary>
        /// Lists every usable technique, while Habilidades keeps only those this player knows.
        /// </summary>
        public override IEnumerable<Habilidad> Todas => Tecnicas.Usables();

        public override IEnumerable<Habilidad> Habilidades(Player p)
        {
            foreach (var d in Tecnicas.Usables())
                if (Tecnicas.Conoce(p, d))
                    yield return d;
        }

        protected override string VaciaKey => "espada_wheel_none";

        protected override string IdDe(Habilidad h)
        {
            var d = h as DefTecnica;
            // The check compares references, so a DefTecnica equal in value but not the registered
            // instance gets no id.
            return d is not null && ReferenceEquals(Tecnicas.Def(d.Id), d)
                ? ((int)d.Id).ToString(CultureInfo.InvariantCulture) : null;
        }

        protected override Habilidad DeId(Player p, string id)
        {
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw))
                return null;
            DefTecnica d = Tecnicas.Def((Tecnica)raw);
            return d is not null && Tecnicas.Conoce(p, d) ? (Habilidad)d : null;
        }
    }
}
