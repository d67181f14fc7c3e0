using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;
using Cronica = PRIRONOR.Core.Diario.Cronica;
using Mundo = PRIRONOR.Core.Mundo;

namespace PRIRONOR.Magia;

// Topes de práctica. Lanzar un hechizo vale 0,2; estudiar meditando con el cuerpo
// descansado vale 0,5 cada 10 s; el grupo cercano multiplica ×1,2. Todo entra por el
// mismo Practica.Sumar y respeta el tope diario de cada vía por separado.
public static class ViasPractica
{
    public const float ValorEntreno = 0.2f;
    public const float ValorEstudio = 0.5f;
    public const float IntervaloEstudio = 10f;
    public const float Grupo = 1.2f;

    /// <summary>
    /// These fields are static, so the last school and rank are shared across the process. Only the
    /// local player reaches Tick.
    /// </summary>
    private static Escuela? _ultima;
    private static int _ultimoRango;
    private static float _tick;

    private static string Key(string via, Escuela e) => $"PRIRONOR.Magia.Via.{via}.{e}";

    public static float TopeDiario(Player p, Escuela e)
    {
        // Rank + 1 is capped at 6, then clamped to the last index of Needed. The cap is 8% of that
        // need but never below 3: a need of 100 gives 8, a need of 25 gives 3.
        var nivel = Mathf.Min(Escuelas.Rank(p, e) + 1, 6);
        var needed = MagiaLogros.Needed;
        return Mathf.Max(3f, needed[Mathf.Min(nivel, needed.Length - 1)] * 0.08f);
    }

    // Reparte en lo que cabe hoy y devuelve lo añadido. El custom data no se purga: solo
    // se lee el bloque del día vigente.
    public static float Sumar(Player p, Escuela e, int spellRank, string via, float cantidad)
    {
        if (!p || cantidad <= 0f) return 0f;
        var key = Key(via, e);
        var hoy = Mundo.Dia(Cronica.Dia());
        var gastado = 0f;
        if (p.m_customData.TryGetValue(key, out var viejo))
        {
            // The value is stored as "<day>|<spent>". LastIndexOf lets the day text itself contain
            // '|'. A different day leaves spent at 0.
            var i = viejo.LastIndexOf('|');
            if (i > 0 && viejo.Substring(0, i) == hoy)
                float.TryParse(viejo.Substring(i + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out gastado);
        }

        // Example: with a cap of 3, 2.9 spent and a request of 0.24 (0.2 × 1.2), only 0.1 is
        // given.
        var dar = Mathf.Min(cantidad, TopeDiario(p, e) - gastado);
        if (dar <= 0f) return 0f;
        // Saved rounded to two decimals in the invariant culture, so it parses back the same on
        // any locale.
        p.m_customData[key] = hoy + "|" + (gastado + dar).ToString("0.##", CultureInfo.InvariantCulture);

        MagiaLogros.AddCast(p, e, spellRank, dar);
        Practica.Sumar(p, e, dar);
        return dar;
    }

    public static float FactorGrupo(Player p)
    {
        foreach (var o in Player.GetAllPlayers())
            if (o && o != p && !o.IsDead() &&
                Vector3.Distance(o.transform.position, p.transform.position) <= IntervaloEstudio)
                return Grupo;
        return 1f;
    }

    // La práctica es siempre el último hechizo lanzado; si no has lanzado nada, no hay
    // ninguno que estudiar.
    public static void AlLanzar(Player p, Spell s)
    {
        if (!p || s == null) return;
        _ultima = s.School;
        _ultimoRango = s.Rank;
        Sumar(p, s.School, s.Rank, "Entreno", ValorEntreno * FactorGrupo(p));
    }

    public static void Tick(Player p)
    {
        // Not meditating, or having cast nothing yet, restarts the 10 s count.
        if (_ultima == null || !PRIRONOR.Core.Mana.Meditacion.Active) { _tick = 0f; return; }
        if ((_tick += Time.deltaTime) < IntervaloEstudio) return;
        // The timer resets before the Rested check, so an interval spent without Rested is lost
        // rather than carried over.
        _tick = 0f;
        if (!p.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode())) return;
        Sumar(p, _ultima.Value, _ultimoRango, "Estudio", ValorEstudio * FactorGrupo(p));
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class ViasPracticaTickPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        // Errors are logged here instead of escaping Player.Update.
        try { ViasPractica.Tick(__instance); }
        catch (Exception e) { MTMagiaPlugin.Log.LogError("ViasPractica: " + e); }
    }
}
