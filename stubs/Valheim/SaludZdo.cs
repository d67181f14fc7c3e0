// Stand-in helper (not a game type): the health of a tree, log or rock, kept in its ZDO, that each hit takes from.
internal static class SaludZdo
{
    // Takes the hit from the health in the ZDO (the owner only); true when nothing is left.
    internal static bool Golpear(ZNetView nview, float salud, HitData hit)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return false;
        float vida = nview.GetZDO().GetFloat(ZDOVars.s_health, salud) - hit.GetTotalDamage();
        nview.GetZDO().Set(ZDOVars.s_health, vida);
        return vida <= 0f;
    }
}
