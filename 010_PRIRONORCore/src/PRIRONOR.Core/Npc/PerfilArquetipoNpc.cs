/*
 * Classifies a character into one of four archetypes and maps each archetype to fixed data:
 * whether it fights, a leash radius and a panic threshold. Detectar works out the archetype first,
 * and Obtener then returns the matching preset.
 */
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// This is a value type, so Obtener hands out copies of the presets. Editing a returned profile
    /// leaves the static ones unchanged.
    /// </summary>
    public struct PerfilArquetipo
    {
        public TipoArquetipo Tipo;
        public bool EsCombatiente;
        public float RadioCuerda;
        public float UmbralPanico;

        public PerfilArquetipo(TipoArquetipo tipo, bool esCombatiente, float radioCuerda, float umbralPanico)
        {
            Tipo=tipo; EsCombatiente=esCombatiente; RadioCuerda=radioCuerda; UmbralPanico=umbralPanico;
        }
    }

    public static class PerfilArquetipoNpc
    {
        private static readonly PerfilArquetipo PerfilAldeano = new PerfilArquetipo(TipoArquetipo.Aldeano, false, 15f, 1.0f);
        private static readonly PerfilArquetipo PerfilGuardia = new PerfilArquetipo(TipoArquetipo.Guardia, true, 30f, 0.0f);
        private static readonly PerfilArquetipo PerfilAventurero = new PerfilArquetipo(TipoArquetipo.Aventurero, true, 45f, 0.15f);
        private static readonly PerfilArquetipo PerfilBandido = new PerfilArquetipo(TipoArquetipo.Bandido, true, 35f, 0.25f);

        /// <summary>
        /// Any value other than the three named cases falls to the adventurer profile, including
        /// Aventurero itself.
        /// </summary>
        public static PerfilArquetipo Obtener(TipoArquetipo tipo)
        {
            switch (tipo)
            {
                case TipoArquetipo.Aldeano:
                    return PerfilAldeano;
                case TipoArquetipo.Guardia:
                    return PerfilGuardia;
                case TipoArquetipo.Bandido:
                    return PerfilBandido;
                default:
                    return PerfilAventurero;
            }
        }

        /// <summary>
        /// The checks run in order, so a martial personality beats being a companion, and a
        /// companion outside the Players faction still counts as Aventurero. A null character is
        /// also Aventurero.
        /// </summary>
        public static TipoArquetipo Detectar(Character c)
        {
            if (c == null)
                return TipoArquetipo.Aventurero;

            var pers = c.GetComponent<PersonalidadNpc>();
            if (pers != null && pers.Arquetipo == ArquetipoConducta.Marcial)
                return TipoArquetipo.Guardia;

            if (c.GetComponent<CompaneroNpc>() != null)
                return TipoArquetipo.Aventurero;

            // Non-companions outside the Players faction become bandits, and only Players-faction
            // characters reach the villager result.
            if (c.m_faction != Character.Faction.Players)
                return TipoArquetipo.Bandido;

            return TipoArquetipo.Aldeano;
        }
    }
}
