using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Ritmo propio de cada jugador (de 1 a 5), guardado en el personaje. Escala la subida de
    /// habilidades y los factores de comodidad y poder de <see cref="RitmoRules"/>.
    /// Se puede cambiar una vez por día, salvo la primera elección.
    /// </summary>
    public static class Ritmo
    {
        public const int Min = 1;
        /// <summary>Máximo del ritmo seleccionable y guardado.</summary>
        public const int Max = 5;
        private const string Key = "MT.Ritmo";
        // Día en que se cambió el ritmo por última vez.
        private const string DiaKey = "MT.Ritmo.Dia";
        // Marca en el personaje si este jugador ya eligió ritmo al menos una vez.
        private const string ElegidoKey = "MT.Ritmo.Elegido";
        // Marca si ya se le hizo la pregunta del ritmo.
        private const string PreguntadoKey = "MT.Ritmo.Preguntado";

        /// <summary>¿Ya se le hizo la pregunta?</summary>
        public static bool Preguntado(Player p)
        {
            return p != null && p.m_customData.ContainsKey(PreguntadoKey);
        }

        public static void MarcarPreguntado(Player p)
        {
            if (p != null) p.m_customData[PreguntadoKey] = "1";
        }

        /// <summary>El ritmo guardado en el personaje; 1 si aún no eligió.</summary>
        public static int Guardado(Player p)
        {
            if (p == null || !p.m_customData.TryGetValue(Key, out string raw)
                || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            {
                return 1; // nunca eligió todavía
            }
            return Mathf.Clamp(v, Min, Max);
        }

        /// <summary>Máximo permitido por la configuración, dentro de <see cref="Min"/>..<see cref="Max"/>.</summary>
        public static int Permitido
        {
            get { return Mathf.Clamp(CoreConfig.RitmoMaximo?.Value ?? Max, Min, Max); }
        }

        /// <summary>Nivel efectivo: el guardado, limitado por <see cref="Permitido"/>.</summary>
        public static int Nivel(Player p)
        {
            return Mathf.Min(Guardado(p), Permitido);
        }

        public static float Crecimiento(Player p) => RitmoRules.Crecimiento(Nivel(p));
        public static float Comodidad(Player p) => RitmoRules.Comodidad(Nivel(p));
        public static float Poder(Player p) => RitmoRules.Poder(Nivel(p));
        public static float PoderDano(Player p) => RitmoRules.PoderDano(Nivel(p));

        /// <summary>Si <paramref name="p"/> ya eligió ritmo alguna vez, aunque su elección sea 1.</summary>
        public static bool HaElegido(Player p)
        {
            return p != null && p.m_customData.ContainsKey(ElegidoKey);
        }

        /// <summary>
        /// Marca a <paramref name="p"/> como que ya eligió, sin cambiar su ritmo guardado
        /// (<c>MT.Ritmo</c>).
        /// </summary>
        public static void MarcarElegido(Player p)
        {
            if (p != null) p.m_customData[ElegidoKey] = "1";
        }

        /// <summary>¿Puede cambiar el ritmo? Una vez por día, salvo la primera vez.</summary>
        public static bool PuedeCambiar(Player p)
        {
            if (!HaElegido(p) || !p.m_customData.TryGetValue(DiaKey, out string dia))
                return true;
            return dia != Mundo.Dia(PRIRONOR.Core.Diario.Cronica.Dia());
        }

        public static bool Elegir(Player p, int nivel)
        {
            if (p == null || nivel < Min || nivel > Permitido || !PuedeCambiar(p)) return false;
            bool primera = !HaElegido(p);
            p.m_customData[Key] = nivel.ToString(CultureInfo.InvariantCulture);
            if (!primera) p.m_customData[DiaKey] = Mundo.Dia(PRIRONOR.Core.Diario.Cronica.Dia());
            MarcarElegido(p);
            return true;
        }
    }

    /// <summary>
    /// Multiplica la experiencia de habilidad que gana el jugador local por el crecimiento
    /// de su ritmo.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    public static class RitmoExperienciaPatch
    {
        [HarmonyPriority(800)]
        private static void Prefix(Player __instance, ref float value)
        {
            if (__instance == Player.m_localPlayer && value > 0f)
            {
                value = value * Ritmo.Crecimiento(__instance);
            }
        }
    }
}
