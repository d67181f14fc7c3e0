/*
 * Spawns single rune letters around the local player and draws them as screen-space labels tinted
 * by spell school. Letters come from two sources: a reading started by the static Leer, which
 * stores its text, colours and timing in static fields, and the spell currently recited or
 * channelled (Caster.Recitando, else Caster.Canalizando). Update adds letters on timers and drops
 * expired ones, and OnGUI projects each letter's orbit around the player through the game camera
 * on Repaint events. A reading only appears after Leer has been called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// Letras del nombre del conjuro alrededor del mago mientras lo recita, del color de su escuela.
// Se ven al instante, antes de que acabe el cast. Letras rúnicas (Norse) flotando: suben y se desvanecen girando.
// Son locales: nada de red, cada cliente las pinta para su propio jugador.
public class RecitarLetras : MonoBehaviour
{
    /// <summary>
    /// Reads GameCamera's private m_camera field, which Camara prefers over Camera.main.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameCamera, Camera> CamRef = AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");

    /// <summary>
    /// One floating glyph. Lectura letters carry their own colour and all vanish at _lecturaHasta.
    /// Recitation letters use the shared _color and last Vida seconds each.
    /// </summary>
    private class Letra
    {
        public string Texto;
        public bool Lectura;
        public Color Color;
        public float Nace, Angulo, Radio, Altura, Tamano;
    }

    /// <summary>
    /// Vida is a recitation letter's lifetime and Cada the gap between its spawns. OnGUI also
    /// reuses Vida as the size clamp ceiling and Cada as the bob amplitude and fade-in fraction.
    /// </summary>
    private const float Vida = 1.6f, Cada = 0.15f;
    /// <summary>
    /// Counts every letter in the list, reading letters included. The reading has its own cap of
    /// 40.
    /// </summary>
    private const int Max = 16;
    private readonly List<Letra> _letras = new List<Letra>();
    private string _conjuro;
    private Spell _de;
    private Color _color;
    private int _siguienteLetra;
    private float _siguiente;
    private GUIStyle _estilo, _halo;

    private static Camera Camara()
    {
        Camera c = GameCamera.instance != null ? CamRef(GameCamera.instance) : null;
        return c != null ? c : Camera.main;
    }

    // Estado de la lectura de los conjuros aprendidos.
    private static float _lecturaHasta, _lecturaInicio;
    private static int _lecturaLetra;
    private static float _lecturaSiguiente;
    private static float _lecturaDur = 1f;

    /// <summary>
    /// _lecturaColores is parallel to _lecturaTexto, one colour per character, so both are indexed
    /// by the same position.
    /// </summary>
    private static string _lecturaTexto = "";
    private static readonly List<Color> _lecturaColores = new List<Color>();

    // Convierte un punto del mundo a coordenadas de GUI; z es la profundidad de vista.
    private static Vector3 APantalla(Camera cam, Vector3 mundo)
    {
        Vector3 v = cam.WorldToViewportPoint(mundo);
        // Viewport y is flipped because GUI y grows downward. The returned z is negative for
        // points behind the camera.
        Vector2 g = UnityEngine.GUIUtility.ScreenToGUIPoint(new Vector2(v.x * Screen.width, (1f - v.y) * Screen.height));
        return new Vector3(g.x, g.y, v.z);
    }

    // Lectura de los conjuros aprendidos: cada letra de sus nombres, del color de su escuela.
    public static void Leer(IEnumerable<Spell> aprendidos, float duracion)
    {
        var sb = new StringBuilder();
        _lecturaColores.Clear();
        foreach (Spell spell in aprendidos)
        {
            string nombre = spell.Name.ToUpperInvariant();
            for (int i = 0; i < nombre.Length; i++)
            {
                char c = nombre[i];
                // Spaces, digits and punctuation are skipped in both the text and the colour list,
                // which keeps the two lists aligned.
                if (!char.IsLetter(c)) continue;
                sb.Append(c);
                _lecturaColores.Add(Caster.SchoolColor(spell.School));
            }
        }
        if (sb.Length == 0)
        {
            sb.Append("MAGIA"); // sin nada aprendido: siempre suena algo
            // Five white entries match the five letters of the fallback word, so colour indices
            // stay valid.
            for (int k = 0; k < 5; k++) _lecturaColores.Add(Color.white);
        }
        _lecturaTexto = sb.ToString();
        _lecturaLetra = 0;
        _lecturaInicio = Time.time;
        _lecturaDur = duracion;
        // Letters stop spawning at 70% of the duration, but every reading letter stays until this
        // instant.
        _lecturaHasta = Time.time + duracion;
    }

    private void Update()
    {
        Player pl = Player.m_localPlayer;
        if (pl == null || pl.IsDead() || !MTMagiaPlugin.EfectosPropios.Value)
        {
            _lecturaHasta = 0f;
            _letras.Clear(); // sin letras sueltas cuando no hay jugador vivo o los efectos están apagados
        }

        // La lectura: cada letra de los conjuros aprendidos, escalonada.
        if (pl != null && _lecturaTexto.Length > 0 && Time.time < _lecturaInicio + _lecturaDur * 0.7f && Time.time >= _lecturaSiguiente && _letras.Count < 40)
        {
            _lecturaSiguiente = Time.time + 0.08f;
            int i = _lecturaLetra++ % _lecturaTexto.Length;
            _letras.Add(new Letra { Texto = _lecturaTexto[i].ToString(), Lectura = true, Color = _lecturaColores[i],
                Nace = Time.time, Angulo = UnityEngine.Random.Range(0f, 360f),
                Radio = UnityEngine.Random.Range(0.7f, 1.15f),
                Altura = UnityEngine.Random.Range(0.4f, Vida), Tamano = UnityEngine.Random.Range(0.9f, 1.3f) });
        }

        Player p = Player.m_localPlayer;
        Spell cast = Caster.Recitando ?? Caster.Canalizando;
        if (p != null && cast != null && MTMagiaPlugin.EfectosPropios.Value)
        {
            // A new spell rebuilds the letter string and restarts from its first letter.
            if (_conjuro == null || _de != cast)
            {
                var sb = new StringBuilder();
                string nombre = cast.Name.ToUpperInvariant();
                for (int i = 0; i < nombre.Length; i++)
                {
                    char c = nombre[i];
                    if (char.IsLetter(c)) sb.Append(c);
                }
                _conjuro = sb.Length > 0 ? sb.ToString() : "MAGIA";
                _color = Caster.SchoolColor(cast.School);
                _siguienteLetra = 0;
                _de = cast;
            }

            // One letter every 0.15 s. Because Max counts reading letters too, an ongoing reading
            // can hold back the recitation letters.
            if (Time.time >= _siguiente && _letras.Count < Max)
            {
                _siguiente = Time.time + Cada;
                _letras.Add(new Letra
                {
                    Texto = _conjuro[_siguienteLetra++ % _conjuro.Length].ToString(),
                    Nace = Time.time,
                    Angulo = UnityEngine.Random.Range(0f, 360f),
                    Radio = UnityEngine.Random.Range(0.55f, 1f),
                    Altura = UnityEngine.Random.Range(0.6f, 1.4f),
                    Tamano = UnityEngine.Random.Range(0.8f, 1.25f)
                });
            }
        }
        else _conjuro = null;

        _letras.RemoveAll(l => l.Lectura ? Time.time >= _lecturaHasta : Time.time - l.Nace > Vida);
    }

    private Font Norse() { return PRIRONOR.Core.Fuentes.Norse(); }

    private void OnGUI()
    {
        // Skipping GUILayout avoids the layout pass. Drawing happens only in Repaint, so other
        // events return early.
        useGUILayout = false;
        if (_letras.Count == 0 || Event.current.type != EventType.Repaint) return;
        Player p = Player.m_localPlayer;
        Camera cam = Camara();
        if (p == null || cam == null) return;

        if (_estilo == null)
        {
            _estilo = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _halo = new GUIStyle(_estilo);
        }
        _estilo.font = _halo.font = Norse();
        Color colorRestaurar = GUI.color;
        foreach (Letra l in _letras)
        {
            // A reading letter's progress is the whole reading's progress, not its own age, so all
            // reading letters move in step.
            float p01 = l.Lectura ? Mathf.Clamp01((Time.time - _lecturaInicio) / _lecturaDur) : (Time.time - l.Nace) / Vida;
            Color col = l.Lectura ? l.Color : _color;
            float ang = (l.Angulo + (l.Lectura ? (Time.time - l.Nace) * 160f : p01 * 140f)) * Mathf.Deg2Rad;
            // tV rises from 0 to 1 over the last 30% of the reading, shrinking the radius to zero
            // and pulling the height to 1.2. At p01 0.85 the InverseLerp gives 0.5 and SmoothStep
            // 0.5, so the radius is halved.
            float tV = l.Lectura ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 1f, p01)) : 0f;
            float r = l.Lectura ? l.Radio * (1f - tV) : l.Radio * (1f + 0.4f * p01);
            Vector3 mundo = p.transform.position + new Vector3(Mathf.Cos(ang) * r,
                l.Lectura ? Mathf.Lerp(l.Altura + Mathf.Sin((Time.time - l.Nace) * 2f + l.Angulo) * Cada, 1.2f, tV)
                          : l.Altura + p01 * 1.3f,
                Mathf.Sin(ang) * r);
            Vector3 pg = APantalla(cam, mundo);
            // Skips letters that are behind the camera or closer than 0.2 in depth.
            if (pg.z <= 0.2f) continue;
            // Reading letters fade in over their first 0.3 s and out in the last 8% of the
            // reading. Recitation letters fade in over the first 15% of their life and out over
            // the last 35%.
            float alfa = l.Lectura
                ? Mathf.Clamp01((Time.time - l.Nace) / 0.3f) * Mathf.Clamp01((1f - p01) / 0.08f)
                : Mathf.Clamp01(p01 / Cada) * Mathf.Clamp01((1f - p01) / 0.35f);
            // Depth 6 gives 6/6 = 1. With Tamano 1 that is 26 * 1 / 2 = 13, doubled to 26 px.
            // Depth 3 gives 2, clamped to 1.6, which yields 42 px.
            float dist = Mathf.Clamp(6f / pg.z, 0.5f, Vida) * l.Tamano; // al alejarse se ve más pequeña
            // Tamaño redondeado a par y acotado entre 10 y 44 px.
            int sz = Mathf.Clamp(Mathf.RoundToInt(26f * dist / 2f) * 2, 10, 44); _estilo.fontSize = _halo.fontSize = sz;
            Rect rect = new Rect(pg.x - 30f, pg.y - 30f, 60f, 60f);
            _halo.normal.textColor = col;
            GUI.color = new Color(1f, 1f, 1f, alfa * 0.45f);
            // Four copies shifted 2 px left, right, up and down at 45% alpha form the coloured
            // outline behind the main glyph.
            for (int k = 0; k < 4; k++)
                GUI.Label(new Rect(rect.x + (k < 2 ? (k == 0 ? -2f : 2f) : 0f), rect.y + (k >= 2 ? (k == 2 ? -2f : 2f) : 0f), rect.width, rect.height), l.Texto, _halo);
            _estilo.normal.textColor = Color.Lerp(col, Color.white, 0.65f);
            GUI.color = new Color(1f, 1f, 1f, alfa);
            GUI.Label(rect, l.Texto, _estilo);
        }
        // GUI.color is global GUI state, so it is restored for whatever GUI draws afterwards.
        GUI.color = colorRestaurar;
    }
}
