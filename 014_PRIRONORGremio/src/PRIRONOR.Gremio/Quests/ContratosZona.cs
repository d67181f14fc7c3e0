using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// Lo ponen en el tablón como una cosa más, y llevaba a una presa que no está
    /// dondeandas. Nada lo impedía: el único requisito de admisión era el rango,
    /// y el monstruo es el que era. El jugador se enteraba en el bosque, cuando
    /// la abandonaba tenía que pagar asumiendo que yo no era una pifia suya.
    ///
    /// Aquí la misma zona que el cartel, hecha función en ContratosZonaRules.
    /// El tablón la reparte y la baja del contrato la cuenta, y ninguno de los
    /// dos puede reñir.
    /// </summary>
    internal static class ContratosZona
    {
        /// <summary>
        /// Se pregunta al abrir el tablón, no a medias: el mundo cambia entre uno y otro,
        /// y llenas un contrato que ya no se puede cumplir — que al revés pasa igual.
        /// </summary>
        public static void Preparar(Vector3 centro)
        {
            // Both sets are rebuilt on every call, so Disponible answers only for the last centre.
            // Before the first call it always returns false.
            Biomas.Clear();
            Presas.Clear();

            // Veinticinco puntos alrededor: el bioma es cosa de la plaza entera, no del dedo.
            var m = WorldGenerator.instance;
            // Without a world generator no biome is sampled, and only nearby creatures can make a
            // contract available.
            if (m != null)
            {
                Biomas.Add(m.GetBiome(centro).ToString());
                for (int anillo = 1; anillo <= 2; anillo++)
                    for (int i = 0; i < 12; i++)
                    {
                        // Twelve steps of PI/6 place a point every 30 degrees, on rings of radius
                        // 150 and 300, plus the centre.
                        float ang = i * Mathf.PI / 6f;
                        Biomas.Add(m.GetBiome(centro + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (150f * anillo)).ToString());
                    }
            }

            // Los que están de verdad: un salvaje cargando encrucijadas, no.
            var todos = Character.GetAllCharacters();
            for (int i = 0; i < todos.Count; i++)
            {
                var c = todos[i];
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
                // 90000 is 300 squared, so only creatures within 300 units count, the same reach
                // as the outer ring. Comparing squared lengths avoids a square root.
                if ((c.transform.position - centro).sqrMagnitude > 90000f) continue;
                // Spawned objects carry a "(Clone)" suffix. Stripping it lets a "Boar(Clone)"
                // match the prefab name "Boar" in contracts.
                Presas.Add(c.gameObject.name.Replace("(Clone)", "").Trim());
            }
        }

        /// <summary>El objetivo no solo: su alternativo también vale.</summary>
        public static bool Disponible(GuildQuestDef q)
        {
            // Biome fit is tested only for the main target. Alternates qualify only when one is
            // actually nearby.
            if (ContratosZonaRules.EnZona(q.TargetMonsterPrefab, Biomas) || Presas.Contains(q.TargetMonsterPrefab))
                return true;
            for (int i = 0; i < q.AlternatePrefabs.Length; i++)
                if (Presas.Contains(q.AlternatePrefabs[i])) return true;
            return false;
        }

        /// <summary>
        /// Static and shared by all callers. The set drops the repeated biome names among the 25
        /// samples.
        /// </summary>
        private static readonly HashSet<string> Biomas = new HashSet<string>();
        private static readonly HashSet<string> Presas = new HashSet<string>();
    }

    /// <summary>
    /// En qué biomas caza cada presa. La misma idea que el cartel de recadero, pero
    /// separada: NO es el mismo diccionario de propósito.
    ///
    /// Ahí metía esqueleto y drauger en «Bosque y Ciénaga» y estaba bien — un recadero
    /// carteado nunca bajará de su charca. Aquí no podían estar: un contrato de cueva
    /// es también contrato de presente, y el coste de dar uno a medias es de rango.
    /// Por eso a los guardianes y a los jefes se les da el bioma donde se les encuentra
    /// de verdad, no el único donde NACEN — que en un sitio al que nadie va tiene el
    /// mismo efecto que no poderse cazar.
    ///
    /// Capturlotl, Eikthyr, Gólem de Magma y la Reina del Bosque no están: no
    /// salen del encuentro de bioma y no estaban en la tabla de recadero, así que siguen
    /// sin ofrecerse hasta que se decida otra cosa. No ofrecer de más sale barato.
    /// </summary>
    public static class ContratosZonaRules
    {
        private static readonly Dictionary<string, string[]> Habitats = new Dictionary<string, string[]>
        {
            {"Boar", new[]{"Meadows"}},
            {"Neck", new[]{"Meadows", "BlackForest"}},
            {"Greydwarf", new[]{"BlackForest"}},
            {"Greydwarf_Elite", new[]{"BlackForest"}},
            {"Skeleton", new[]{"BlackForest", "Swamp"}},
            {"Draugr", new[]{"Swamp"}},
            {"Leech", new[]{"Swamp"}},   // la sanguijuela trae colmillos: cae la cría oculta, no la pisas
            {"Wolf", new[]{"Mountain"}},
            {"Hatchling", new[]{"Mountain"}},
            {"Goblin", new[]{"Plains"}},
            {"Lox", new[]{"Plains"}},
            {"Seeker", new[]{"Mistlands"}},
            {"Gjall", new[]{"Mistlands"}},
        };

        /// <summary>El monstruo sale en algún bioma de la lista. Sin monstruo, nada por aquí.</summary>
        public static bool EnZona(string monstruo, ICollection<string> biomas)
        {
            // A null monster becomes "", which is not a key, so it returns false. Any monster
            // missing from Habitats can never match by biome, only by presence.
            if (biomas == null || !Habitats.TryGetValue(monstruo ?? "", out var sitios)) return false;
            for (int i = 0; i < sitios.Length; i++)
                if (biomas.Contains(sitios[i])) return true;
            return false;
        }
    }
}
