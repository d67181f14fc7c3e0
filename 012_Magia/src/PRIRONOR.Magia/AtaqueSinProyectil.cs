using HarmonyLib;

namespace PRIRONOR.Magia
{
    // Ráfaga de proyectiles: si el ataque no tiene proyectil propio, solo se dispara cuando la
    // munición cargada tiene el suyo; si no, no sale ninguno.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    public static class AtaqueSinProyectil
    {
        /// <summary>
        /// Private field read by reference on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Municion
            = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem");

        private static bool Prefix(Attack __instance)
        {
            if (__instance.m_attackProjectile != null) return true;                // arma de proyectil propia
            ItemDrop.ItemData ammo = Municion(__instance);
            // Returning false skips the original, so with no projectile on either the attack or
            // the ammo, the burst fires nothing.
            return ammo != null && ammo.m_shared.m_attack.m_attackProjectile != null;
        }
    }
}
