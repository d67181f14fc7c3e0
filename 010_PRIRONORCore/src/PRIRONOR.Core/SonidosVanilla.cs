/*
 * Plays the wood chest's open effects at a transform by borrowing the effect list from the
 * `piece_chest_wood` prefab's `Container`; a missing transform, scene, prefab or component plays
 * nothing.
 */
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Efectos vanilla reutilizados desde los prefabs de la escena.</summary>
    public static class SonidosVanilla
    {
        public static void AbrirCofre(Transform donde)
        {
            if (donde == null || ZNetScene.instance == null) return;
            var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            var chest = prefab != null ? prefab.GetComponent<Container>() : null;
            chest?.m_openEffects?.Create(donde.position, donde.rotation);
        }
    }
}
