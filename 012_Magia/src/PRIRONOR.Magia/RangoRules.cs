using System;

namespace PRIRONOR.Magia;

public static class RangoRules
{
    // Índices de rango.
    public const int Principiante = 0;
    public const int Intermedio = 1;
    public const int Avanzado = 2;
    public const int Santo = 3;
    public const int Rey = 4;
    public const int Emperador = 5;
    public const int Dios = 6;

    // Umbrales de lanzamientos para cada rango.
    public static readonly int[] LanzamientosPorDefecto = { 0, 80, 250, 800, 1800, 4000, 9000 };
    // Kills acumulados a nivel de jugador para Intermedio.
    public const int KillsIntermedio = 25;
    // Reserva mínima para cada rango.
    public static readonly float[] Reserva = { 0f, 0f, 0f, 40f, 55f, 70f, 85f };
    // Jefes exigidos por rango: vacío = ninguno.
    public static readonly string[] JefesPorDefecto =
    {
        "", "", "",
        "defeated_gdking|defeated_bonemass",
        "defeated_dragon", "", ""
    };

    public enum Falta { Nada, Lanzamientos, Enemigos, Jefe, Reserva }

    // El rango se gana en orden: para cada uno hacen falta lanzamientos, enemigos (sólo Intermedio), el jefe y la reserva.
    // Devuelve el último rango alcanzado y qué falta para el siguiente.
    public static int Rango(Func<int, float> casts, int[] needed, int kills, int killsNeeded,
        Func<int, bool> jefeOk, float reserva, out Falta falta)
    {
        falta = Falta.Nada;
        int r = 0;
        // Stops at the first unmet requirement, so ranks are never skipped. If rank 1 fails, the
        // result is 0; falta stays Nada only when Dios is reached.
        for (int i = 1; i <= 6; i++)
        {
            // Casts are counted at the previous rank. The threshold index is clamped, so a short
            // array repeats its last value for higher ranks.
            if (casts(i - 1) < needed[Math.Min(i, needed.Length - 1)]) { falta = Falta.Lanzamientos; break; }
            // The kill requirement applies only to reaching Intermedio.
            if (i == 1 && kills < killsNeeded) { falta = Falta.Enemigos; break; }
            if (!jefeOk(i)) { falta = Falta.Jefe; break; }
            // Reserva is indexed up to 6, so it must keep seven entries.
            if (reserva < Reserva[i]) { falta = Falta.Reserva; break; }
            r = i;
        }
        return r;
    }

    // Cuánto vale un lanzamiento. Contra jefes o enemigos de dos estrellas vale el doble; la utilidad media.
    public static float Valor(bool utilidad, int estrellas, bool jefe, bool favorita)
    {
        float v = utilidad ? 0.5f : 1f;
        // Bosses double regardless of stars. Example: a utility spell against a one-star enemy
        // that is also the favourite gives 0.5 × 1.5 × 1.5 = 1.125.
        if (jefe || estrellas >= 2) v *= 2f; else if (estrellas == 1) v *= 1.5f;
        if (favorita) v *= 1.5f;
        return v;
    }

    // La variedad decae: de 1,0 (hasta 10 hechizos) a 0,5 (hasta 20) y 0,25 (+).
    public static float Variedad(int n) { return n <= 10 ? 1f : n <= 20 ? 0.5f : 0.25f; }

    // El enfriamiento cuenta en tramos de 15 s, de 1 a un máximo de 4.
    public static float PorRecarga(float cooldown)
    {
        // Example: 45 s gives 3. Anything under 15 s gives 1, and anything over 60 s gives 4.
        return Math.Max(1f, Math.Min(4f, cooldown / 15f));
    }

    // Dos escalones o más por debajo del mejor rango se avanza un 50 % más rápido.
    public static float PuestaAlDia(int rango, int mejor)
    {
        return mejor - rango < 2 ? 1f : 1.5f;
    }

    // Las runas de señal fijan el techo de lo que enseñan: como mucho el rango del bioma y un escalón por encima del mejor rango.
    // La primera enseña siempre el rango inicial.
    public static int TopeRuna(int rangoBioma, int mejorRango, bool primera)
    {
        // Example: biome 3, best 1, not first gives 2. Never below 0.
        return primera ? 0 : Math.Max(0, Math.Min(rangoBioma, mejorRango + 1));
    }

    // La primera práctica usa su propio umbral; las siguientes, el de cada una.
    public static float PracticaUmbral(int n, float primera, float cada)
    {
        return n > 0 ? cada : primera;
    }

    /// <summary>
    /// The result always has the fallback's length. Missing or unparsable entries take the fallback
    /// value at the same index, and extra entries are ignored. A null or empty string returns the
    /// fallback array itself.
    /// </summary>
    public static int[] ParseInts(string s, int[] fallback)
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        var parts = s.Split(',');
        var r = new int[fallback.Length];
        for (int i = 0; i < r.Length; i++)
            r[i] = i < parts.Length && int.TryParse(parts[i].Trim(), out var v) ? v : fallback[i];
        return r;
    }
}
