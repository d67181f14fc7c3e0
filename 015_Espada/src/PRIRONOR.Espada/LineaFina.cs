using UnityEngine;

namespace PRIRONOR.Espada;

/// Adelgaza y atenúa la estela que dibuja el LineRenderer del mismo objeto.
public class LineaFina : MonoBehaviour
{
    private UnityEngine.LineRenderer _lr;
    private UnityEngine.Color _a;            // Último color inicial aplicado.
    private UnityEngine.Color _b;            // Último color final aplicado.
    /// <summary>
    /// -1 lets the first frame always scale.
    /// </summary>
    private float _ancho = -1f;              // Último ancho aplicado.

    private void LateUpdate()          // Applies the visual effect after normal updates.
    {
        if (_lr == null && (_lr = GetComponent<LineRenderer>()) == null) return;
        // Scale only when the width differs from what was last set, so each new width shrinks
        // once: 1 becomes 0.6 and stays.
        if (!Mathf.Approximately(_lr.widthMultiplier, _ancho))
        {
            _lr.widthMultiplier *= 0.6f;
            _ancho = _lr.widthMultiplier;
        }
        // Same once-only guard for colors: alpha 0.8 becomes 0.44.
        if (_lr.startColor != _a)
        {
            Color c = _lr.startColor;
            c.a *= 0.55f;
            _lr.startColor = c;
            _a = c;
        }
        if (_lr.endColor != _b)
        {
            Color c = _lr.endColor;
            c.a *= 0.55f;
            _lr.endColor = c;
            _b = c;
        }
    }
}
