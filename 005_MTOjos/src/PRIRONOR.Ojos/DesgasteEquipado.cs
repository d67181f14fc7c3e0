using UnityEngine;

namespace PRIRONOR.Ojos;

/// <summary>
/// Cada ojo puesto se gasta un poco por segundo, solo por llevarlo.
///
/// No se gasta mientras no se puedan usar las teclas — ver
/// <see cref="MTOjosPlugin.PuedeUsarTeclas"/>.
/// </summary>
public class DesgasteEquipado : MonoBehaviour
{
    private void Update()
    {
        var jugador = Player.m_localPlayer;
        if (jugador == null || jugador.IsDead() || !MTOjosPlugin.PuedeUsarTeclas()) return;

        // For example, a rate of 0.5 per second at 60 fps takes about 0.0083 per frame from each
        // worn eye.
        float gasto = MTOjosPlugin.DesgasteEquipadoPorSegundo.Value * Time.deltaTime;
        // A zero or negative rate turns wear off.
        if (gasto <= 0) return;

        foreach (var ojo in Ojos.Puestos)
            Desgaste.Gastar(ojo, gasto);
    }
}
