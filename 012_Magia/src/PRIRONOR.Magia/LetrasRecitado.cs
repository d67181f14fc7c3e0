using PRIRONOR.Core;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Letras planas que orbitan alrededor del personaje al recitar. Se quedan
    /// flotando mientras dura la recitación (segundos), se funden al final, y se
    /// respeta la opción de mostrar efectos propios (EfectosPropios).
    /// Una sola instancia compartida con una pool de TextMesh.
    /// </summary>
    public class LetrasRecitado : MonoBehaviour
    {
        /// <summary>
        /// Does nothing when own effects are off. Duration is clamped to 0.4..6 s and count to
        /// 1..16.
        /// </summary>
        public static void Mostrar(Player p, Color color, float segundos, int cantidad)
        {
            if (p == null || !MTMagiaPlugin.EfectosPropios.Value) return;
            // Awake runs inside AddComponent, so the pool exists before Emitir. The object
            // survives scene loads.
            if (_yo == null) _yo = new GameObject("MT_LetrasRecitado").AddComponent<LetrasRecitado>();
            _yo.Emitir(p.transform, color, Mathf.Clamp(segundos, 0.4f, 6f), Mathf.Clamp(cantidad, 1, 16));
        }

        /// <summary>Lo mismo sobre cualquier Character, con la misma pool.</summary>
        public static void MostrarEn(Character c, Color color, float segundos, int cantidad)
        {
            if (c == null || !MTMagiaPlugin.EfectosPropios.Value) return;
            if (_yo == null) _yo = new GameObject("MT_LetrasRecitado").AddComponent<LetrasRecitado>();
            _yo.Emitir(c.transform, color, Mathf.Clamp(segundos, 0.4f, 6f), Mathf.Clamp(cantidad, 1, 16));
        }

        /// <summary>
        /// Two calls at the maximum count fill the pool. After that, extra letters are dropped
        /// without notice.
        /// </summary>
        private const int Max = 32;
        private const string Abecedario = "ABDEFGHIKLMNORSTUVXZ"; // letras latinas

        private static LetrasRecitado _yo;
        private readonly Letra[] _letras = new Letra[Max];
        private Font _fuente;

        private void Awake()
        {
            Object.DontDestroyOnLoad(gameObject);

            // La fuente "Norse" del juego, o "Averia"; si no hay ninguna, la de
            // Unity por defecto.
            _fuente = Fuentes.Primera("Norse", "Averia");
            for (var i = 0; i < Max; i++) _letras[i] = Crear();
        }

        private Letra Crear()
        {
            var go = new GameObject("MT_Letra");
            go.transform.SetParent(transform, false);
            var t = go.AddComponent<TextMesh>();
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.characterSize = 0.06f;
            t.fontSize = 64;
            if (_fuente != null)
            {
                t.font = _fuente;
                go.GetComponent<MeshRenderer>().sharedMaterial = _fuente.material;
            }
            // Sin sombras.
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.SetActive(false);
            return new Letra { Go = go, Texto = t };
        }

        private void Emitir(Transform sigue, Color color, float segundos, int cantidad)
        {
            for (var i = 0; i < cantidad; i++)
            {
                var l = Libre();
                if (l == null) return;
                // The slot is reserved now, even before its birth time, so Libre does not hand it
                // out twice.
                l.Libre = false;
                l.Sigue = sigue;
                // Nacen repartidas a lo largo de la recitación; si es corta,
                // escalonadas cada 40 ms.
                l.Nace = Time.time + (segundos > 1f ? Random.Range(0f, segundos - 0.6f) : i * 0.04f);
                l.Vida = Random.Range(0.9f, 1.4f);
                l.Angulo = Random.Range(0f, 360f);
                l.Radio = Random.Range(0.7f, 1.1f);
                l.Alto = Random.Range(0.6f, 1.6f);
                l.Giro = Random.Range(60f, 110f) * (Random.value < 0.5f ? -1f : 1f); // grados/seg
                l.Color = Color.Lerp(color, Color.white, 0.25f);
                l.Texto.text = Abecedario[Random.Range(0, Abecedario.Length)].ToString();
            }
        }

        private Letra Libre()
        {
            for (var i = 0; i < Max; i++) if (_letras[i].Libre) return _letras[i];
            return null;
        }

        private void LateUpdate()
        {
            var cam = Utils.GetMainCamera();
            for (var i = 0; i < Max; i++)
            {
                var l = _letras[i];
                if (l.Libre) continue;

                // Unity's null check also catches a destroyed character.
                if (l.Sigue == null) { Soltar(l); continue; }  // el personaje desapareció

                var edad = (Time.time - l.Nace) / l.Vida;
                // A letter not yet born stays hidden but keeps its slot.
                if (edad < 0f) { if (l.Go.activeSelf) l.Go.SetActive(false); continue; }
                if (edad >= 1f) { Soltar(l); continue; }

                if (!l.Go.activeSelf) l.Go.SetActive(true);

                // Órbita plana alrededor del personaje, a media altura y subiendo despacio.
                var ang = (l.Angulo + l.Giro * edad * l.Vida) * Mathf.Deg2Rad;
                var pos = l.Sigue.position + new Vector3(Mathf.Cos(ang) * l.Radio,
                                                         l.Alto + edad * 0.6f,
                                                         Mathf.Sin(ang) * l.Radio);
                l.Go.transform.position = pos;
                // The rotation looks from the camera toward the letter, so its front side reads
                // correctly.
                if (cam != null) l.Go.transform.rotation = Quaternion.LookRotation(pos - cam.transform.position); // de cara

                // Aparece deprisa y se funde a lo largo de su vida.
                var alpha = Mathf.Min(1f, edad * 6f) * (1f - edad);
                var col = l.Color; col.a = alpha;
                l.Texto.color = col;
            }
        }

        private static void Soltar(Letra l)
        {
            l.Libre = true;
            l.Sigue = null;
            l.Go.SetActive(false);
        }

        private sealed class Letra
        {
            public GameObject Go;
            public TextMesh Texto;
            public Transform Sigue;
            public float Nace, Vida;
            public float Angulo, Radio, Alto, Giro;
            public Color Color;
            public bool Libre = true;
        }
    }
}
