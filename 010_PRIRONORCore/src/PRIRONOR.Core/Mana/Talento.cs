using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Mana;

/// <summary>
/// Talento mágico por personaje: se sortea al nacer (Factor de Laplace, Gran Reserva o normal) y se guarda en los datos
/// del personaje. Subir Reserva puede despertar el Factor de Laplace.
/// </summary>
public static class Talento
{
    /// <summary>
    /// The value is stored in the player's custom data as "Type:multiplier" with two
    /// invariant-culture decimals, e.g. "GranReserva:1.50".
    /// </summary>
    private const string Key = "MT.Core.TalentoMagia";

    // Cache del último valor parseado: el texto cambia muy pocas veces.
    private static string _cacheTexto;
    /// <summary>
    /// The one-slot cache is shared by all players and keyed by string identity, so an equal but
    /// new string is parsed again.
    /// </summary>
    private static TipoTalento _cacheTipo;
    private static float _cacheMult = 1f;
    private static bool _cacheOk;

    public static TipoTalento Tipo(Player p)
    {
        Parse(p, out TipoTalento t, out _);
        return t;
    }

    /// <summary>Multiplicador de Reserva: el de Laplace sale de la configuración; un normal nunca baja de 1.</summary>
    public static float ReservaMult(Player p)
    {
        // A Laplace type uses the configured multiplier, not the stored 2.5. A Normal below 1 is
        // raised to 1, and Gran Reserva keeps its stored value. The result is then scaled by
        // CaminoAfinidad.MultReservaMana.
        if (p == null) return 1f;

        // El mago sin toki cuenta como Laplace, o con su multiplicador propio si es mayor.
        float mult = CaminoAfinidad.EsMagoSinToki(p)
            ? Mathf.Max(CoreConfig.LaplaceMult.Value, Parse(p, out _, out float m) ? m : 1f)
            : Parse(p, out TipoTalento t, out float mm)
                ? t == TipoTalento.Laplace ? CoreConfig.LaplaceMult.Value : t == TipoTalento.Normal ? Mathf.Max(1f, mm) : mm
                : 1f;
        return mult * CaminoAfinidad.MultReservaMana(p);
    }

    /// <summary>
    /// A guerrero is never Laplace, even with a Laplace type stored.
    /// </summary>
    public static bool IsLaplace(Player p) => p != null && !CaminoAfinidad.EsGuerrero(p) && (Tipo(p) == TipoTalento.Laplace || CaminoAfinidad.EsMagoSinToki(p));

    private static bool Parse(Player p, out TipoTalento t, out float mult)
    {
        t = TipoTalento.Normal; mult = 1f;

        // Missing data or a missing player reports Normal ×1 and false without touching the cache.
        if (p == null || !p.m_customData.TryGetValue(Key, out string v)) return false;
        // Mismo texto que la última vez: se devuelve lo cacheado.
        if (ReferenceEquals(v, _cacheTexto)) { t = _cacheTipo; mult = _cacheMult; return _cacheOk; }

        string[] partes = v.Split(':');
        // Parsing fails unless there are exactly two parts, a known type and an invariant float. A
        // failure is cached as well.
        bool ok = partes.Length == 2 && Enum.TryParse(partes[0], out t) && float.TryParse(partes[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mult);

        // Si no se entiende, se queda normal.
        if (!ok) { t = TipoTalento.Normal; mult = 1f; }

        _cacheTexto = v; _cacheTipo = t; _cacheMult = mult; _cacheOk = ok;
        return ok;
    }

    /// <summary>Sortea el talento (solo si aún no tiene): Laplace ×2,5, Gran Reserva ×1,5 o normal ×1, con las probabilidades de la configuración.</summary>
    public static void Roll(Player p)
    {
        if (p.m_customData.ContainsKey(Key)) return;

        float r = UnityEngine.Random.value;
        TipoTalento t;
        float mult;

        // One draw is split by the configured chances: below ProbLaplace gives Laplace, and below
        // ProbLaplace + ProbGranReserva gives Gran Reserva. With 0.05 and 0.15, r = 0.1 gives Gran
        // Reserva.
        if (r < CoreConfig.ProbLaplace.Value)
        { t = TipoTalento.Laplace; mult = 2.5f; }
        else if (r < CoreConfig.ProbLaplace.Value + CoreConfig.ProbGranReserva.Value)
        { t = TipoTalento.GranReserva; mult = 1.5f; }
        else
        { t = TipoTalento.Normal; mult = 1f; }

        p.m_customData[Key] = t + ":" + mult.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        string msg = t == TipoTalento.Laplace ? I18n.Tr.Get("core_were_born_with_laplace_factor")
            : t == TipoTalento.GranReserva ? I18n.Tr.Get("core_were_born_with_great_mana")
            : mult >= 1.1f ? I18n.Tr.Get("core_innate_mana_somewhat_above_normal")
            : mult <= 0.9f ? I18n.Tr.Get("core_innate_mana_somewhat_below_normal")
            : I18n.Tr.Get("core_innate_mana_ordinary");
        p.Message(MessageHud.MessageType.Center, msg);
        MTCorePlugin.Log.LogInfo($"Talento mágico: {t} ×{mult:0.00}");
    }

    /// <summary>
    /// Quien aún no es Laplace puede despertarlo con la probabilidad configurada.
    /// </summary>
    public static void TryAwakenLaplace(Player p)
    {
        if (p == null || IsLaplace(p)) return;
        // Each call is a single draw against ProbLaplaceNivel.
        if (UnityEngine.Random.value >= CoreConfig.ProbLaplaceNivel.Value) return;

        DespertarLaplace(p);
    }

    public static void DespertarLaplace(Player p)
    {
        if (p == null || IsLaplace(p)) return;

        // This overwrites any stored type, so a Gran Reserva becomes Laplace.
        p.m_customData[Key] = TipoTalento.Laplace + ":" + 2.5f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        SE_Talento.Apply(p);
        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("core_laplace_factor_awakens_mana_overflows"));
        MTCorePlugin.Log.LogInfo("Factor de Laplace despertado");
    }

    /// <summary>
    /// Pasa a Gran Reserva (×1,5) a quien no sea ya Laplace ni Gran Reserva.
    /// </summary>
    public static void DespertarGranReserva(Player p)
    {
        if (p == null || Tipo(p) == TipoTalento.Laplace || Tipo(p) == TipoTalento.GranReserva) return;

        p.m_customData[Key] = TipoTalento.GranReserva + ":" + 1.5f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        SE_Talento.Apply(p);
        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("core_great_reserve_awakens"));
        MTCorePlugin.Log.LogInfo("Gran reserva ganada");
    }

    public static string Describe(Player p)
    {
        TipoTalento t = Tipo(p);
        string nombre = t == TipoTalento.Laplace ? I18n.Tr.Get("core_laplace_factor") : t == TipoTalento.GranReserva ? I18n.Tr.Get("core_great_reserve") : I18n.Tr.Get("core_normal");
        return $"{nombre} ({I18n.Tr.Get("core_reserve")} ×{ReservaMult(p):0.00})";
    }
}
