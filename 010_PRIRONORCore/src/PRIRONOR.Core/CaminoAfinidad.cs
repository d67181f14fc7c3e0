/*
 * Stores the player's chosen path as text in Player.m_customData and turns it into permissions and
 * multipliers. CaminoAfinidad reads or writes that entry and hands each question to
 * CaminoAfinidadRules, which works on the enum alone. A null player, a missing entry and an
 * unrecognised string all count as Libre. Writing always uses Clave's names, while Parse also
 * accepts "1", "2" and "Magia".
 */
using System;

namespace PRIRONOR.Core;

/// <summary>Camino de Toki. La lógica pura está en <see cref="CaminoAfinidadRules"/>.</summary>
public static class CaminoAfinidad
{
    public const string Key = "PRIRONOR.Core.CaminoAfinidad";

    public static AfinidadCamino Obtener(Player p)
    {
        if (p == null)
        {
            return AfinidadCamino.Libre;
        }
        // A player who never chose has no entry and is treated as Libre.
        return p.m_customData.TryGetValue(Key, out string valor)
            ? CaminoAfinidadRules.Parse(valor)
            : AfinidadCamino.Libre;
    }

    public static bool Elegir(Player p, AfinidadCamino a)
    {
        if (p == null)
        {
            return false;
        }
        // The choice is stored as Clave's name, not as the numeric form Parse also reads. The
        // method returns false only for a null player.
        p.m_customData[Key] = CaminoAfinidadRules.Clave(a);
        return true;
    }

    public static bool EsMagoSinToki(Player p) => Obtener(p) == AfinidadCamino.Mago;
    public static bool EsGuerrero(Player p) => Obtener(p) == AfinidadCamino.Guerrero;

    public static bool PermiteToki(Player p) => CaminoAfinidadRules.PermiteToki(Obtener(p));
    public static bool PermitePaso(Player p) => CaminoAfinidadRules.PermitePaso(Obtener(p));
    public static float MultFuerzaToki(Player p) => CaminoAfinidadRules.MultFuerzaToki(Obtener(p));
    public static float MultReservaMana(Player p) => CaminoAfinidadRules.MultReservaMana(Obtener(p));
    public static float MultRegenMana(Player p) => CaminoAfinidadRules.MultRegenMana(Obtener(p));
    public static float MultCostePaso(Player p) => CaminoAfinidadRules.MultCostePaso(Obtener(p));
}

/// <summary>Reglas del camino sin Player.</summary>
public static class CaminoAfinidadRules
{
    public static AfinidadCamino Parse(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return AfinidadCamino.Libre;
        }
        // Trimming lets " mago " parse as Mago. The numeric forms must match exactly, while names
        // ignore case.
        s = s.Trim();
        if (s == "1" || s.Equals("Mago", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Magia", StringComparison.OrdinalIgnoreCase))
        {
            return AfinidadCamino.Mago;
        }
        if (s == "2" || s.Equals("Guerrero", StringComparison.OrdinalIgnoreCase))
        {
            return AfinidadCamino.Guerrero;
        }
        return AfinidadCamino.Libre;
    }

    public static string Clave(AfinidadCamino a)
    {
        switch (a)
        {
            case AfinidadCamino.Mago:
                return "Mago";
            case AfinidadCamino.Guerrero:
                return "Guerrero";
            default:
                return "Libre";
        }
    }

    /// <summary>
    /// Only Mago loses Toki and Paso; Guerrero and Libre keep both.
    /// </summary>
    public static bool PermiteToki(AfinidadCamino a) => a != AfinidadCamino.Mago;
    public static bool PermitePaso(AfinidadCamino a) => a != AfinidadCamino.Mago;

    /// <summary>
    /// Mago gets 0, so any Toki force multiplied by it is zero. Guerrero gets 25% more.
    /// </summary>
    public static float MultFuerzaToki(AfinidadCamino a)
    {
        switch (a)
        {
            case AfinidadCamino.Mago:
                return 0f;
            case AfinidadCamino.Guerrero:
                return 1.25f;
            default:
                return 1f;
        }
    }

    /// <summary>
    /// Example: a base reserve of 100 becomes 130 for Mago and 50 for Guerrero.
    /// </summary>
    public static float MultReservaMana(AfinidadCamino a)
    {
        switch (a)
        {
            case AfinidadCamino.Mago:
                return 1.30f;
            case AfinidadCamino.Guerrero:
                return 0.5f;
            default:
                return 1f;
        }
    }

    public static float MultRegenMana(AfinidadCamino a)
    {
        switch (a)
        {
            case AfinidadCamino.Mago:
                return 1.40f;
            case AfinidadCamino.Guerrero:
                return 0.5f;
            default:
                return 1f;
        }
    }

    /// <summary>
    /// Only Guerrero pays less for Paso (25% off). Mago gets 1 even though PermitePaso denies it
    /// the ability.
    /// </summary>
    public static float MultCostePaso(AfinidadCamino a) =>
        a == AfinidadCamino.Guerrero ? 0.75f : 1f;
}
