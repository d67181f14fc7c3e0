/*
 * Shrinks a spinning purple ring over 1.2 seconds, fading both it and a flickering light to
 * nothing. Init must run before the first Update, and the ring must already hold 48 positions.
 */
using UnityEngine;

namespace PRIRONOR.Magia;

public class GravedadAnillo : MonoBehaviour
{
    private float _r, _t;
    private Light _luz;
    private LineRenderer _ring;

    public void Init(float r, Light luz, LineRenderer ring)
    {
        _r = Mathf.Max(0.6f, r);
        _luz = luz;
        _ring = ring;
    }

    private void Update()
    {
        _t += Time.deltaTime;
        var t = Mathf.Clamp01(_t / 1.2f);
        // Squaring the progress makes the collapse speed up. With _r at 2 and half the time gone,
        // the radius is 2 − 1.9 × 0.25 = 1.525.
        var r = Mathf.Lerp(_r, 0.1f, t * t);                // el colapso acelera
        const int n = 48;
        for (var i = 0; i < n; i++)
        {
            var a = i * Mathf.PI * 2f / n + _t * 3f;
            _ring.SetPosition(i, new Vector3(Mathf.Cos(a) * r,
                Mathf.Sin(a * 3f) * 0.05f, Mathf.Sin(a) * r));
        }

        var col = new Color(Vfx.GravedadMorada.r, Vfx.GravedadMorada.g, Vfx.GravedadMorada.b, 1f - t);
        _ring.startColor = col;
        _ring.endColor = col;
        if (_luz) _luz.intensity = 2.2f * (1f - t) * (0.75f + 0.25f * Mathf.Sin(_t * 18f));
    }
}
