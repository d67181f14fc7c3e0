using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PRIRONOR.Magia;

/// <summary>
/// Cumulonimbus (Agua) — una nube de tormenta que sigue al jugador.
///
/// Sobre él —a unos 22 metros— se arma una nube negra que gira despacio, con una
/// luz fría parpadeando por dentro; de ella caen rayos azules sobre enemigos al azar
/// dentro del área, durante 60 s. Más rango de Agua, más rayos; el último pega más fuerte.
/// </summary>
public class Cumulonimbus : MonoBehaviour
{
    private const float Altura = 22f;
    private const float Radio = 25f;
    private const float Duracion = 60f;
    private const float Intervalo = 2f;  // entre un rayo y el siguiente
    private const float Aviso = 0.45f;   // lo que tarda en caer, lo ve venir en el suelo

    private Player _p;
    private HitData.DamageTypes _dano;
    private Skills.SkillType _skill;
    private int _total;       // rayos que caerán
    private int _quedan;
    private float _fin;
    private float _proximo;
    private float _caeEn = -1f;   // cuándo cae el que está avisado (-1 = ninguno)
    private float _proximoDecor;  // los rayos sin daño cuando no hay nadie cerca

    private float _proximoMojar;  // cuándo vuelve a echar agua a los Wet
    private float _proximoInterno; // el parpadeo caótico de la nube
    private bool _apagando;
    private Vector3 _objetivo;
    private Character _ultimo;

    public static void Lanzar(Player p, HitData.DamageTypes dano, Skills.SkillType skill)
    {
        if (p == null) return;
        // Casting again replaces the running cloud instead of stacking a second one. The lookup is
        // by child name, the same one ContadorLocal searches for.
        Transform viejo = p.transform.Find("MT_Cumulonimbus");
        if (viejo != null) Object.Destroy(viejo.gameObject);

        var go = new GameObject("MT_Cumulonimbus");
        go.transform.SetParent(p.transform, false);
        var c = go.AddComponent<Cumulonimbus>();
        c._p = p;
        c._dano = dano;
        c._skill = skill;
        // Both counters start at the same value; the on-screen counter shows _quedan out of
        // _total.
        c._total = c._quedan = RayosPorRango(Escuelas.Rank(p, Escuela.Agua));
        c._fin = Time.time + Duracion;
        c._proximo = Time.time + 2.5f;  // que asiente la nube antes del primer rayo
        c._proximoDecor = Time.time + 3f;
        if (MTMagiaPlugin.EfectosPropios.Value) c.CrearNube();
    }

    /// <summary>Más rayos con el rango de Agua.</summary>
    public static int RayosPorRango(int rango)
    {
        // Rank 6 or more gives 12 bolts, 5 gives 10, 4 gives 8, anything lower 5. With targets
        // always in range, 12 bolts take about 2.5 + 11 × 2 + 0.45 ≈ 25 s, well inside the 60 s.
        if (rango >= 6) return 12;
        if (rango >= 5) return 10;
        if (rango >= 4) return 8;
        return 5;
    }

    /// <summary>La nube negra. Sprite/Default con alpha para dejar ver el cielo.</summary>
    private void CrearNube()
    {
        var go = new GameObject("Nube");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.up * Altura;

        _nube = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before its modules are set, and Play at the end starts
        // it with the final settings.
        _nube.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = _nube.main;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.Local; // la tormenta se mueve contigo
        main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(7f, 13f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.16f, 0.17f, 0.21f, 0.75f), new Color(0.3f, 0.32f, 0.38f, 0.7f));
        main.maxParticles = 70;

        // Disco plano como tapa de la nube
        var shape = _nube.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 16f;
        shape.rotation = new Vector3(90f, 0f, 0f);

        var emission = _nube.emission;
        emission.rateOverTime = 14f;
        // The burst of 18 makes the cloud appear already full. After that, 14 per second with a
        // 5–8 s lifetime would be about 90 alive, so the cap of 70 is what limits it.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 18) });

        var rot = _nube.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

        var vel = _nube.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.orbitalY = new ParticleSystem.MinMaxCurve(0.08f);

        // Nace y se disuelve poco a poco; se mantiene opaca casi toda su vida
        var col = _nube.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var siz = _nube.sizeOverLifetime;
        siz.enabled = true;
        siz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1f), new Keyframe(1f, 1.15f)));

        var pr = go.GetComponent<ParticleSystemRenderer>();
        _matNube = Vfx.NewMaterial(TexNube(), Color.white);
        pr.sharedMaterial = _matNube;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;
        _nube.Play();

        // Intensity starts at 0. Update drives it from _flash, so the light only shows during
        // pulses and strikes.
        _luz = go.AddComponent<Light>();
        LucesMagicas.Registrar(_luz);
        _luz.color = new Color(0.65f, 0.78f, 1f);
        _luz.range = 45f;
        _luz.intensity = 0f;
    }

    private ParticleSystem _nube;
    private Light _luz;
    private float _flash;              // destello del rayo
    private Material _matNube;

    private static Texture2D _texNube;

    /// <summary>
    /// Una nube en alpha: círculo desvanecido al borde con un poco de ruido para que no
    /// sea una esfera perfecta. Compartida, no se toca una vez hecha.
    /// </summary>
    private static Texture2D TexNube()
    {
        // The texture is built once and shared by every cloud, and it is never destroyed. Only the
        // material is per cloud; it is freed in OnDestroy.
        if (_texNube != null) return _texNube;
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        _texNube = t;
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float dx = (x - 32f) / 32f, dy = (y - 32f) / 32f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float ruido = Mathf.PerlinNoise(x * 0.12f, y * 0.12f) * 0.6f
                            + Mathf.PerlinNoise(x * 0.3f, y * 0.3f) * 0.4f;
                // Alpha is 1 at the centre and 0 from the edge of the circle outward, scaled by
                // noise between 0.55 and 1 and then squared. For example, r = 0.5 with full noise
                // gives 0.5, and squared 0.25.
                float a = Mathf.Clamp01(1f - r) * Mathf.Lerp(0.55f, 1f, ruido);
                a = a * a;
                t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        t.Apply();
        return _texNube;
    }

    private void Update()
    {
        // The cloud ends at once if the caster dies or is destroyed, with no fade-out.
        if (_p == null || _p.IsDead())
        {
            Object.Destroy(gameObject);
            return;
        }
        float now = Time.time;

        // La nube late por dentro todo el rato —algo se le mueve debajo— y de vez
        // en cuando un pulso fuerte cuando un rayo lejano la ilumina.
        if (_luz != null)
        {
            if (!_apagando && now >= _proximoInterno)
            {
                _proximoInterno = now + Random.Range(0.6f, 1.6f);
                _flash = Random.Range(2.5f, 5f);
                // Y de cuando en cuando un rayo dentro de la nube, que no hace daño.
                if (Random.value < 0.5f)
                {
                    Vector3 a = transform.position + Vector3.up * Altura;
                    Vector2 o = Random.insideUnitCircle * 12f, d = Random.insideUnitCircle * 12f;
                    Rayo.Bolt(a + new Vector3(o.x, Random.Range(-1f, 1f), o.y),
                              a + new Vector3(d.x, Random.Range(-1f, 1f), d.y),
                              Rayo.Azul, 0.8f, 0.2f);
                }
            }
            // The flash drops by 14 per second, so a pulse of 5 fades in about 0.36 s.
            _flash = Mathf.MoveTowards(_flash, 0f, Time.deltaTime * 14f);
            _luz.intensity = _flash;
        }

        // Once shutting down, only the light fade keeps running; wetting, picking targets and
        // strikes all stop.
        if (_apagando) return;

        // Moja a los enemigos de la zona mientras dura.
        if (now >= _proximoMojar)
        {
            // Every 1.5 s, each enemy in the area gets Wet again, for as long as the cloud is
            // active.
            _proximoMojar = now + 1.5f;
            foreach (Character c in Fx.EnemiesInRadius(_p, _p.transform.position, Radio))
                Fx.AddSE(c, "Wet");
        }

        // El rayo que estaba avisado cae cuando se cumple su retraso
        if (_caeEn > 0f && now >= _caeEn)
        {
            // The bolt lands on the position stored at warning time, not where the target is now.
            // It must land before the end check so the last warned bolt is counted.
            _caeEn = -1f;
            Caer(_objetivo, _quedan == 1);
            _quedan--;
        }

        // If the 60 s run out while a bolt is still warned, that bolt never lands.
        if (_quedan <= 0 || now >= _fin)
        {
            Apagar();
            return;
        }

        // Nace un rayo; se ve el círculo una instante antes de que caiga
        if (_caeEn < 0f && now >= _proximo)
        {
            // Only one bolt is warned at a time. The next pick waits Intervalo counted from the
            // warning, not from the impact.
            Character bajo = Elegir();
            if (bajo != null)
            {
                _ultimo = bajo;
                _objetivo = bajo.transform.position;
                _caeEn = now + Aviso;
                _proximo = now + Intervalo;
                // El aviso es buena parte de la gracia: que se vea venir
                FuegoVfx.Destello(_objetivo + Vector3.up * 0.3f, 6f, 2.5f, Aviso, new Color(0.6f, 0.75f, 1f));
                Rayo.Sparks(_objetivo, Rayo.Azul, 5, 0.8f);
            }
            else _proximo = now + 0.5f; // nadie a tiro: vuelve a elegir pronto
        }

        // Si no hay nadie cerca, de vez en cuando cae un rayo sin daño en un punto al azar
        if (_caeEn < 0f && now >= _proximoDecor)
        {
            // The timer moves on even when enemies are present. Harmless bolts only happen while
            // no bolt is warned and nobody is in range.
            _proximoDecor = now + Random.Range(3.5f, 6f);
            _cerca.Clear();
            _cerca.AddRange(Fx.EnemiesInRadius(_p, _p.transform.position, Radio));
            if (_cerca.Count == 0)
            {
                // The harmless strike lands on a ring 8 to 25 m from the player, never right on
                // top of them.
                Vector2 circ = Random.insideUnitCircle.normalized * Random.Range(8f, Radio);
                Visual(Suelo(_p.transform.position + new Vector3(circ.x, 0f, circ.y)), 1.2f);
            }
        }
    }

    /// <summary>
    /// This list is shared by all clouds. It is only filled and read inside a single call, so each
    /// use starts with Clear.
    /// </summary>
    private static readonly List<Character> _cerca = new List<Character>();

    /// <summary>Un enemigo al azar dentro del radio, sin repetir el último si hay más.</summary>
    private Character Elegir()
    {
        _cerca.Clear();
        _cerca.AddRange(Fx.EnemiesInRadius(_p, _p.transform.position, Radio));
        if (_cerca.Count == 0) return null;
        // The previous target is removed only if another one remains, so a lone enemy takes every
        // bolt.
        if (_cerca.Count > 1) _cerca.Remove(_ultimo);
        return _cerca[Random.Range(0, _cerca.Count)];
    }

    /// <summary>El rayo cae: destello, daño en la zona y el golpe en el suelo.</summary>
    private void Caer(Vector3 punto, bool ultimo)
    {
        float escala = ultimo ? 1.8f : 1f;
        Visual(punto, escala);
        // The last bolt hits a 4 m radius instead of 2.5 m, with damage multiplied by 1.5.
        Fx.DamageArea(_p, punto, ultimo ? 4f : 2.5f,
            ultimo ? Mult(_dano, 1.5f) : _dano, _skill, 0f, 2f);
        Rayo.EikthyrStrike(punto, ultimo ? 1.4f : 0.9f);
    }

    private static HitData.DamageTypes Mult(HitData.DamageTypes d, float m)
    {
        d.Modify(m);
        return d;
    }

    /// <summary>El rayo en sí: un zigzag desde la nube abajo, brillo en el punto e iluminación.</summary>
    private void Visual(Vector3 punto, float escala)
    {
        // The top of the bolt sits at cloud height above the player, shifted up to 3 m sideways so
        // it does not fall perfectly straight.
        Vector3 arriba = new Vector3(punto.x + Random.Range(-3f, 3f), transform.position.y + Altura, punto.z + Random.Range(-3f, 3f));
        Fx.Visual("fx_Lightning", punto); // el estallido de aire, bajo el rayo
        Rayo.Bolt(arriba, punto, Rayo.Azul, 1.8f * escala, 0.4f);
        FuegoVfx.Destello(punto, Radio * escala, 6f * escala, 0.3f, new Color(0.6f, 0.75f, 1f));

        Rayo.Sparks(punto, Rayo.Azul, Mathf.RoundToInt(8 * escala), 1.4f * escala);
        // A strike overrides whatever pulse was running, and the flash then decays from 6 ×
        // escala.
        _flash = 6f * escala;
    }

    /// <summary>A qué altura del terreno cae (ignorando triggers).</summary>
    private static Vector3 Suelo(Vector3 p)
    {
        // The ray starts 50 m above the point and reaches 70 m below it. If nothing is hit, the
        // point is used unchanged.
        if (Physics.Raycast(p + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 120f,
            ~0, QueryTriggerInteraction.Ignore))
            return hit.point;
        return p;
    }

    private void Apagar()
    {
        if (_apagando) return;
        _apagando = true;
        _flash = 0f;
        if (_nube != null) _nube.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // The 8 s delay matches the longest particle lifetime, so the remaining cloud dissolves
        // instead of vanishing.
        Object.Destroy(gameObject, 8f); // que se disuelvan las que siguen vivas
    }

    private void OnDestroy()
    {
        if (_matNube != null) Object.Destroy(_matNube);
    }

    // El contador de rayos que le quedan por caer al cumulonimbus.
    private string _texto;
    /// <summary>
    /// -1 never equals a real count, so the first call always builds the text.
    /// </summary>
    private int _textoDe = -1;

    /// <summary>«Quedan» N/total, reusando la cadena mientras el contador no cambie.</summary>
    private string Texto()
    {
        if (_textoDe != _quedan) { _textoDe = _quedan; _texto = Tr.Get("magia_cumulonimbus_bolts", _quedan, _total); }
        return _texto;
    }

    /// <summary>Si el jugador está bajo un cumulonimbus aquí, cuántos rayos le quedan.</summary>
    internal static string ContadorLocal(Player p)
    {
        Transform t = p != null ? p.transform.Find("MT_Cumulonimbus") : null;
        var c = t != null ? t.GetComponent<Cumulonimbus>() : null;
        // Returns null when there is no cloud or it is shutting down.
        return c != null && !c._apagando ? c.Texto() : null;
    }

    private GUIStyle _estilo;

    private void OnGUI()
    {
        // Only GUI.Label with fixed rectangles is used, so the layout pass is skipped.
        useGUILayout = false;
        // Only the caster's own client draws the counter.
        if (_apagando || _p != Player.m_localPlayer || PRIRONOR.Core.Interfaz.Hud.Activo) return;
        if (_estilo == null) _estilo = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        Texto();
        var r = new Rect(Screen.width / 2f - 80f, 70f, 160f, 34f);
        _estilo.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
        // A dark copy offset 2 px is drawn first, then the coloured text on top, to give a shadow.
        GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), _texto, _estilo);
        _estilo.normal.textColor = new Color(0.7f, 0.85f, 1f);
        GUI.Label(r, _texto, _estilo);
    }
}
