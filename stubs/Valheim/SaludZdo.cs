// Stand-in helper (not a game type): the health of a tree, log or rock, kept in its ZDO, that each hit takes from.
using UnityEngine;

internal static class SaludZdo
{
    // Takes the hit, through the thing's damage modifiers, from the health in the ZDO (the owner only); a tool below its tier
    // does nothing ("too hard"). True when nothing is left.
    internal static bool Golpear(ZNetView nview, float salud, int nivelMinimo, HitData.DamageModifiers modificadores, HitData hit)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return false;
        hit.ApplyResistance(modificadores, out HitData.DamageModifier significativo);
        float danio = Danio(hit);
        if (hit.m_toolTier < nivelMinimo)
        {
            DamageText.instance?.ShowText(DamageText.TextType.TooHard, hit.m_point, 0f);
            return false;
        }
        DamageText.instance?.ShowText(significativo, hit.m_point, danio);
        if (danio <= 0f)
            return false;
        float vida = nview.GetZDO().GetFloat(ZDOVars.s_health, salud) - danio;
        nview.GetZDO().Set(ZDOVars.s_health, vida);
        return vida <= 0f;
    }

    // A hit's damage on a tree, log or rock: all of it, the tool's chop and pickaxe work too (HitData's total leaves those two out).
    internal static float Danio(HitData hit) => hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;

    // What breaks plays its effect, lets its drops fall (DropOnDestroyed, if it has one) and goes.
    internal static void Romper(ZNetView nview, EffectList efecto)
    {
        Transform t = nview.transform;
        efecto.Create(t.position, t.rotation);
        nview.GetComponent<DropOnDestroyed>()?.OnDestroyed();
        nview.Destroy();
    }
}
