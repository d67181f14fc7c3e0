using System;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Magia;

/// Lo puro de la carga de la Fogata (1 → 2): qué objetivo persigue y cuándo sale.
public static class FogataCarga
{
    public const float Maximum = 2f;

    /// Un segundo de carga.
    public const float Seconds = 1f;

    /// <summary>
    /// The first 0.15 s held count for nothing, then the target rises linearly to 2 over 0.85 s.
    /// Held 0.575 gives 1.5, and anything from 1 s on gives 2.
    /// </summary>
    public static float Target(float held) =>
        1f + Math.Max(0f, Math.Min(1f, (held - 0.15f) / 0.85f));

    /// Lleno = sale.
    public static bool Complete(float charge) => charge >= 2f - 0.0001f;

    /// <summary>
    /// Completion allows 0.0001 below 2 so a float that only approaches 2 still counts. The
    /// percentage is the part of the charge above 1.
    /// </summary>
    public static string Status(float charge) => Complete(charge)
        ? Tr.Get("magia_full_charge_release_create_campfire")
        : Tr.Get("magia_creating_campfire") + $" · {Math.Max(0f, Math.Min(1f, charge - 1f)):P0}";
}
