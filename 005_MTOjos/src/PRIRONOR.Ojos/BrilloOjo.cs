/*
 * Keeps up to two tinted flame particle systems on the local player's head bone, one for each of
 * the first two eyes in Ojos.Puestos, and refreshes them every LateUpdate. Flames are built only
 * when first needed, and an empty slot just has its emission set to zero. Limpiar destroys the
 * flames and forgets the head when the player changes, the configured diameter changes, the
 * component is disabled or destroyed, or Recalibrar is called. The static _inst, set in Awake,
 * lets the static Recalibrar and Diagnostico reach the component.
 */
using UnityEngine;

namespace PRIRONOR.Ojos;

/// <summary>
/// Llamas en las cuencas del casco, una por ojo puesto. Usan la torrentera del mago — el
/// mismo recipiente de partículas, teñido.
/// </summary>
public class BrilloOjo : MonoBehaviour
{
    private static BrilloOjo _inst;

    /// <summary>
    /// Indexed by slot 0 and 1, matching the first two entries of Ojos.Puestos; _tipos and _colores
    /// hold the eye and color each flame was last tinted with.
    /// </summary>
    private readonly ParticleSystem[] _llamas = new ParticleSystem[2];
    private readonly string[] _tipos = new string[2];
    private readonly Color[] _colores = new Color[2];
    private Player _jugador;

    // El hueso de la cabeza.
    private Transform _cabeza;
    private float _tamano;

    // El color de cada uno, en sitio solo. Las llamas de abajo usan el mismo.
    public static Color ColorDe(string ojo) => ojo switch
    {
        "MT_OjoPrevision" => MTOjosPlugin.ColorPrevision.Value,
        "MT_OjoVistaLejana" => MTOjosPlugin.ColorVistaLejana.Value,
        _ => MTOjosPlugin.ColorIdentificacion.Value
    };

    public static void Recalibrar()
    {
        if (_inst != null) _inst.Limpiar();
    }

    private void Awake() => _inst = this;

    private void LateUpdate()
    {
        var jugador = Player.m_localPlayer;
        // A different local player, or none, means any flames hang off another body, so they are
        // destroyed first.
        if (jugador != _jugador) { Limpiar(); _jugador = jugador; }

        if (jugador == null || jugador.IsDead() || !MTOjosPlugin.BrilloOjos.Value || !Cabeza(jugador))
        {
            Mostrar(0, null);
            Mostrar(1, null);
            return;
        }

        // Cambió el tamaño — se recrean a la medida nueva.
        if (_llamas[0] != null && !Mathf.Approximately(_tamano, MTOjosPlugin.DiametroOjo.Value))
        {
            Limpiar();
            if (!Cabeza(jugador)) return;
        }

        var equipados = Ojos.Puestos;
        Mostrar(0, equipados.Count > 0 ? equipados[0] : null);
        Mostrar(1, equipados.Count > 1 ? equipados[1] : null);
    }

    private void Mostrar(int i, string tipo)
    {
        var ps = _llamas[i];

        if (tipo == null)
        {
            // Se apagan, no se destruyen.
            if (ps != null) { var em = ps.emission; em.rateOverTime = 0f; }
            _tipos[i] = null;
            return;
        }

        if (ps == null)
        {
            // Sizes scale from a 0.04 diameter: a diameter of 0.08 gives escala 2, so 0.12 and
            // 0.28 are passed.
            var escala = MTOjosPlugin.DiametroOjo.Value / 0.04f;
            ps = _llamas[i] = PRIRONOR.Core.Vfx.ToukiManos.Flame(_cabeza, 0.07f, 0.06f * escala, 0.14f * escala);
            ps.gameObject.name = "MT_OjoTouki_" + i;
            _tamano = MTOjosPlugin.DiametroOjo.Value;
            _tipos[i] = null;
        }

        var col = ColorDe(tipo);
        // Retints only when the eye or its configured color changed, so edits to the color
        // settings appear without a rebuild; the null set at creation forces the first tint.
        if (_tipos[i] != tipo || _colores[i] != col)
        {
            Teñir(ps, col);
            _tipos[i] = tipo;
            _colores[i] = col;
        }

        var emision = ps.emission;
        emision.rateOverTime = 22f;
    }

    // Mismo recipiente que "Flame", con el color que toca.
    private static void Teñir(ParticleSystem ps, Color col)
    {
        var main = ps.main;
        // Each particle starts at a random color between the tint at 0.9 alpha and the tint
        // lightened 40% toward white with its alpha scaled by 0.8.
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(col.r, col.g, col.b, 0.9f), Color.Lerp(col, Color.white, 0.4f) * new Color(1f, 1f, 1f, 0.8f));

        var ct = ps.colorOverLifetime;
        var g = new Gradient();
        // Over its life a particle darkens from the lightened tint to 60% of the tint, while alpha
        // rises from 0 to 0.9 by 15% of its life and falls back to 0 at the end.
        g.SetKeys(
            new[] { new GradientColorKey(Color.Lerp(col, Color.white, 0.4f), 0f), new GradientColorKey(col * 0.6f, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.15f), new GradientAlphaKey(0f, 1f) });
        ct.color = g;
    }

    private bool Cabeza(Player p)
    {
        if (_cabeza) return true;

        var mapa = p.GetComponent<VisEquipment>()?.m_bodyModel;
        if (mapa == null || mapa.bones == null) return false;

        // The first bone named Head, or ending in :Head or _Head, is cached; with no match this
        // returns false, and LateUpdate hides the flames and tries again next frame.
        foreach (var t in mapa.bones)
            if (t != null && (t.name == "Head" || t.name.EndsWith(":Head") || t.name.EndsWith("_Head")))
            {
                _cabeza = t;
                return true;
            }
        return false;
    }

    public static string Diagnostico()
    {
        var p = Player.m_localPlayer;
        if (_inst == null || p == null || _inst._cabeza == null)
            return "no head bone yet (equip an eye)";
        return $"on head bone '{_inst._cabeza.name}' at {_inst._cabeza.position.y - p.transform.position.y:0.00} m above the feet";
    }

    private void Limpiar()
    {
        _cabeza = null;
        for (var i = 0; i < 2; i++)
        {
            if (_llamas[i] != null) Destroy(_llamas[i].gameObject);
            _llamas[i] = null;
            _tipos[i] = null;
        }
    }

    private void OnDisable() => Limpiar();
    private void OnDestroy() => Limpiar();
}
