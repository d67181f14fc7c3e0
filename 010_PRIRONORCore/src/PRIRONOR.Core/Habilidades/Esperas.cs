using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// Las esperas (enfriamientos) de las habilidades, por jugador: solo en memoria.
    /// La duración la da la propia habilidad al empezar (<see cref="Habilidad.EnfriamientoPara"/>).
    /// </summary>
    public static class Esperas
    {
        private struct Espera
        {
            public float Hasta;
            public float Total;
        }

        /// <summary>
        /// Keyed by player ID, then by the ability object. Only in memory, so nothing survives a
        /// restart.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<Habilidad, Espera>> PorJugador =
            new Dictionary<long, Dictionary<Habilidad, Espera>>();

        /// <summary>Empieza (o reinicia) la espera de la habilidad para ese jugador.</summary>
        public static void Empezar(Player p, Habilidad h)
        {
            if (p == null || h == null) return;
            float segundos = h.EnfriamientoPara(p);
            var esperas = De(p);
            // A duration of zero or less clears any running wait instead of storing one.
            if (segundos <= 0f) { esperas.Remove(h); return; }
            // Uses Time.time, which is scaled game time, so the time scale affects how fast waits
            // run out.
            esperas[h] = new Espera { Hasta = Time.time + segundos, Total = segundos };
        }

        /// <summary>Los segundos que le quedan; 0 si está lista.</summary>
        public static float Restante(Player p, Habilidad h)
        {
            if (p == null || h == null) return 0f;
            if (!PorJugador.TryGetValue(p.GetPlayerID(), out var esperas) || !esperas.TryGetValue(h, out var e)) return 0f;
            float queda = e.Hasta - Time.time;
            if (queda > 0f) return queda;
            // Expired entries are removed lazily, when they are queried.
            esperas.Remove(h);
            return 0f;
        }

        /// <summary>La parte de la espera que queda: 1 recién empezada, 0 lista.</summary>
        public static float Fraccion(Player p, Habilidad h)
        {
            float queda = Restante(p, h);
            if (queda <= 0f) return 0f;
            // Direct indexing works here because Restante just returned more than 0, so the entry
            // exists. Max(0.01) avoids division by zero. For example, 4 s left of 10 gives 0.4.
            return Mathf.Clamp01(queda / Mathf.Max(0.01f, PorJugador[p.GetPlayerID()][h].Total));
        }

        private static Dictionary<Habilidad, Espera> De(Player p)
        {
            long id = p.GetPlayerID();
            // Created on first use. Per-player dictionaries are never removed.
            if (!PorJugador.TryGetValue(id, out var esperas)) PorJugador[id] = esperas = new Dictionary<Habilidad, Espera>();
            return esperas;
        }
    }
}
