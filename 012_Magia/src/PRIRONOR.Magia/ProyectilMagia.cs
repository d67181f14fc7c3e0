using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Marca un proyectil de bastón: al impactar deja un estallido del color y el radio indicados.
    /// </summary>
    public class ProyectilMagia : MonoBehaviour
    {
        /// <summary>Color de la onda.</summary>
        public Color Color = new Color(1f, 0.45f, 0.1f);
        /// <summary>
        /// Zero or less means no burst on impact.
        /// </summary>
        public float Radio;

        /// <summary>
        /// Verdadero mientras se resuelve el impacto de un proyectil de magia.
        /// </summary>
        internal static bool EnImpacto;
    }

    /// <summary>Al impactar: registro opcional y efectos del estallido.</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class ProyectilMagiaHitPatch
    {
        /// <summary>
        /// Raised only for projectiles carrying ProyectilMagia, so the building-damage scaling
        /// applies just to damage dealt inside their OnHit.
        /// </summary>
        private static void Prefix(Projectile __instance) => ProyectilMagia.EnImpacto = __instance != null && __instance.GetComponent<ProyectilMagia>() != null;

        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            // Cleared first so the flag does not outlast this impact, whatever follows.
            ProyectilMagia.EnImpacto = false;
            var p = __instance != null ? __instance.GetComponent<ProyectilMagia>() : null;
            var mio = Player.m_localPlayer;
            if (p != null && mio != null && MTMagiaPlugin.DepurarProyectiles.Value)
            {
                MTMagiaPlugin.Log.LogInfo($"[Proyectil] impacta a {Vector3.Distance(hitPoint, mio.transform.position):0.0} m de ti contra «{(collider != null ? collider.name + " (capa " + LayerMask.LayerToName(collider.gameObject.layer) + ", de " + collider.transform.root.name + ")" : "nada")}», área {p.Radio:0.0}");
            }
            if (p == null || p.Radio <= 0f)
            {
                return;
            }
            float r = p.Radio;
            // Scale is r/1.6 kept between 0.6 and 4: r 3.2 gives 2, and r 8 is held at 4.
            Fx.Visual("fx_fireball_staff_explosion", hitPoint, Mathf.Clamp(r / 1.6f, 0.6f, 4f));
            FuegoVfx.Onda(hitPoint, r, 0.5f, p.Color, new Color(p.Color.r, p.Color.g, p.Color.b, 0f));
            // Counts grow with the radius: r 2 gives 44 sparks and 55 embers, the embers living
            // 1.4.
            FuegoVfx.Estallido(hitPoint, r * 0.6f, Mathf.RoundToInt(20f + r * 12f));
            FuegoVfx.Brasas(hitPoint, r * 0.5f, Mathf.RoundToInt(25f + r * 15f), 1f + r * 0.2f);
            FuegoVfx.Destello(hitPoint, r * 3f, 3f, 0.4f, p.Color);
            // Shake is 0.15 per metre of radius, reaching its cap of 1 from about 6.7 m.
            GameCamera.instance?.AddShake(hitPoint, 20f, Mathf.Min(1f, r * 0.15f));
        }
    }

    /// <summary>
    /// Durante el impacto de un proyectil de magia, el daño a construcciones se escala según su dueño: sin dueño
    /// (del mundo), propias o de otros.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    public static class ProyectilMagiaObrasPatch
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            // Outside a magic projectile's impact, building damage is left untouched.
            if (!ProyectilMagia.EnImpacto || hit == null || __instance == null)
            {
                return;
            }
            var piece = __instance.GetComponent<Piece>();
            // A creator of 0 means no player placed it, which is treated as a world piece.
            long dueno = piece != null ? piece.GetCreator() : 0L;
            var mio = Player.m_localPlayer;
            float f;
            if (dueno == 0L)
            {
                f = MTMagiaPlugin.ProyectilesObrasMundo.Value;
                // World pieces are also marked for BotinMinimo.
                BotinMinimo.Marcar(__instance);
            }
            else if (mio != null && dueno == mio.GetPlayerID())
            {
                f = MTMagiaPlugin.ProyectilesObrasPropias.Value;
            }
            else
            {
                f = MTMagiaPlugin.ProyectilesObrasOtros.Value;
            }
            // Clamped to 0–1, so settings can only reduce the damage: a negative value zeroes it
            // and values above 1 act as 1.
            hit.m_damage.Modify(Mathf.Clamp01(f));
        }
    }
}
