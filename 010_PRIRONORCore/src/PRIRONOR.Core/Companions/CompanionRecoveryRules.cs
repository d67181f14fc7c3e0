using System;

namespace PRIRONOR.Core.Companions;

public static class CompanionRecoveryRules
{
    /// <summary>Computes how much of a configured per-cast heal can be applied.</summary>
    public static float HealAmount(float health, float maximum, float perCast)
    {
        if (float.IsNaN(health) || float.IsNaN(maximum) || float.IsNaN(perCast) ||
            float.IsInfinity(health) || float.IsInfinity(maximum) || float.IsInfinity(perCast) ||
            health <= 0 || maximum <= health || perCast <= 0) return 0;
        return Math.Min(maximum - health, perCast);
    }
}
