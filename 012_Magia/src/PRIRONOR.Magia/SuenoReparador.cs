using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Touki;

namespace PRIRONOR.Magia
{
    // Sueño reparador: consolida el descanso como una noche, una vez al día y fuera de
    // combate. El factor sube con el rango de Sanación.
    public static class SuenoReparador
    {
        private const string DiaKey = "MT.Magia.SuenoReparador.Dia";
        private const float Costo = 60f;

        /// <summary>
        /// 0.5 below rank 3, then 0.1 more per rank up to 0.9 at rank 6 and above.
        /// </summary>
        public static float Factor(Player p)
            => Escuelas.Rank(p, Escuela.Sanacion) >= 6 ? 0.9f
            : Escuelas.Rank(p, Escuela.Sanacion) >= 5 ? 0.8f
            : Escuelas.Rank(p, Escuela.Sanacion) >= 4 ? 0.7f
            : Escuelas.Rank(p, Escuela.Sanacion) >= 3 ? 0.6f : 0.5f;

        private static int Hoy => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        /// <summary>
        /// Compares the stored day label with today's. Without EnvMan, today is day 0.
        /// </summary>
        public static bool UsadoHoy(Player p) => p.m_customData.TryGetValue(DiaKey, out string dia)
            && dia == PRIRONOR.Core.Mundo.Dia(Hoy);

        // El conjuro: no funciona en combate ni dos veces el mismo día.
        public static void Lanzar(Player p)
        {
            if (p == null) return;
            if (Esfuerzo.EnCombate)
            {
                // Si falla, se devuelve el coste.
                p.AddEitr(Costo);
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_sleep_spell_in_combat"));
                return;
            }
            if (UsadoHoy(p))
            {
                // Igual: se devuelve el coste.
                p.AddEitr(Costo);
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_sleep_spell_cooldown"));
                return;
            }
            // The day is recorded before Consolidar runs, so a failure there still uses up the
            // day.
            p.m_customData[DiaKey] = PRIRONOR.Core.Mundo.Dia(Hoy);
            DescansoNocturno.Consolidar(p, Factor(p), false, Tr.Get("magia_sleep_spell_used"));
            PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "sueno_reparador", "cronica_sleep_spell_first");
        }
    }
}
