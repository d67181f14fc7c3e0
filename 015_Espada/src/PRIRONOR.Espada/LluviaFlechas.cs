/*
 * Animates a rain of arrows over a circle. Iniciar picks n random landing points by raycasting
 * down and gives each a start point 16 m above with a shared sideways offset and a random release
 * time. It also draws a ring on the ground and schedules destruction. Update moves each streak
 * down with accelerating motion, bursts sparks once on impact, shows a short stuck shaft that
 * fades, and fades the ring over the whole duration.
 */
namespace PRIRONOR.Espada
{
    using System.Linq;
    using BepInEx.Bootstrap;
    using UnityEngine;
    using PRIRONOR.Core;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using PRIRONOR.Core.Diario;
    using PRIRONOR.Core.Habilidades;
    using PRIRONOR.Core.I18n;

    public class LluviaFlechas : MonoBehaviour
    {
        /// <summary>
        /// These are the fall time in seconds, the time a landed arrow stays visible, and the
        /// length of the falling streak.
        /// </summary>
        private const float Caida = 0.28f;
        private const float Clavada = 0.6f;
        private const float Largo = 1.6f;

        private Vector3[] _desde;
        private Vector3[] _hasta;
        private float[] _sale;
        private bool[] _clavada;
        private LineRenderer[] _lineas;
        private LineRenderer _anillo;
        private ParticleSystem _chispas;
        private Color _c;
        private float _edad;
        private float _fin;

        public void Iniciar(Vector3 centro, float radio, int n, float duracion, Color c)
        {
            this._c = c;
            this._desde = new Vector3[n];
            this._hasta = new Vector3[n];
            this._sale = new float[n];
            this._clavada = new bool[n];
            this._lineas = new LineRenderer[n];

            var curvaFuera = AnimationCurve.Linear(0f, 0.15f, 1f, 1f);
            // One random horizontal offset of 3 m is shared by all arrows, so they fall slanted
            // and parallel.
            var lateral = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * (Vector3.forward * 3f);
            for (int i = 0; i < n; i++)
            {
                Vector2 punto = Random.insideUnitCircle * radio;
                Vector3 objetivo = centro + new Vector3(punto.x, 15f, punto.y);
                // Casts down from 15 m above a random point in the circle for 30 m; on a miss the
                // arrow lands at the centre's height.
                this._hasta[i] = Physics.Raycast(objetivo, Vector3.down, out var choque, 30f, TajoRecursos.Obstaculos)
                    ? choque.point : new Vector3(objetivo.x, centro.y, objetivo.z);
                this._desde[i] = this._hasta[i] + Vector3.up * 16f + lateral;
                // Release times fall between 0 and duracion - Caida so the last arrow lands by
                // duracion; the 0.05 floor keeps the range valid for very short durations.
                this._sale[i] = Random.Range(0f, Mathf.Max(0.05f, duracion - Caida));

                LineRenderer raya = TajoRecursos.NuevaLinea(this.transform, true, curvaFuera);
                raya.widthMultiplier = 0.09f;
                raya.positionCount = 2;
                // Each streak stays hidden until its release time.
                raya.enabled = false;
                this._lineas[i] = raya;
            }

            // Un anillo en el suelo les dice a los que están dentro dónde cae hasta que sea tarde.
            this._anillo = TajoRecursos.NuevaLinea(this.transform, true, AnimationCurve.Constant(0f, 1f, 1f));
            this._anillo.widthMultiplier = 0.06f;
            this._anillo.loop = true;
            this._anillo.positionCount = 48;
            for (int i = 0; i < 48; i++)
            {
                float ang = i * Mathf.PI * 2f / 48f;
                Vector3 punto = centro + new Vector3(Mathf.Cos(ang) * radio, 0f, Mathf.Sin(ang) * radio);
                this._anillo.SetPosition(i, Physics.Raycast(punto + Vector3.up * 6f, Vector3.down, out var choque, 12f, TajoRecursos.Obstaculos)
                    ? choque.point + Vector3.up * 0.08f : punto);
            }

            this._chispas = TajoRecursos.Particulas(this.transform, c, 0.5f, 0.14f, 240, 0.4f);

            // _fin covers the last release, its fall and its stuck time; the object is destroyed 1
            // s after that.
            this._fin = duracion + Caida + Clavada;
            Destroy(this.gameObject, this._fin + 1f);
        }

        private void Update()
        {
            if (this._lineas == null)
                return;
            this._edad += Time.deltaTime;

            for (int i = 0; i < this._lineas.Length; i++)
            {
                LineRenderer l = this._lineas[i];
                // cat is the fraction of the fall elapsed, negative before release and above 1
                // after landing.
                float cat = (this._edad - this._sale[i]) / Caida;
                if (cat < 0f)
                    continue;

                Vector3 recorrido = this._hasta[i] - this._desde[i];
                Vector3 dir = recorrido.normalized;
                if (cat <= 1f)
                {
                    // Squaring cat makes the tip accelerate: halfway through the fall time it has
                    // covered a quarter of the distance.
                    Vector3 punta = Vector3.Lerp(this._desde[i], this._hasta[i], cat * cat);
                    l.enabled = true;
                    l.SetPosition(0, punta - dir * Largo);
                    l.SetPosition(1, punta);
                    l.startColor = new Color(this._c.r, this._c.g, this._c.b, 0f);
                    l.endColor = Color.Lerp(this._c, Color.white, 0.5f);
                    continue;
                }

                // The flag makes the spark burst fire only on the first frame after landing.
                if (!this._clavada[i])
                {
                    this._clavada[i] = true;
                    TajoRecursos.Emitir(this._chispas, this._hasta[i], Vector3.up * 2f + Random.insideUnitSphere * 1.5f, 4);
                }
                // clavada goes from 0 to 1 over Clavada seconds after landing; at cat 2 it is 0.28
                // / 0.6 ≈ 0.47.
                float clavada = Mathf.Clamp01((cat - 1f) * Caida / Clavada);
                if (clavada >= 1f)
                {
                    l.enabled = false;
                    continue;
                }
                l.SetPosition(0, this._hasta[i] - dir * 0.5f);
                l.SetPosition(1, this._hasta[i] + dir * 0.1f);
                l.startColor = l.endColor = new Color(this._c.r, this._c.g, this._c.b, 1f - clavada);
            }

            if (this._anillo != null)
            {
                // The ring's alpha falls linearly from 0.55 to 0 over the full _fin.
                float fader = 0.55f * (1f - Mathf.Clamp01(this._edad / this._fin));
                this._anillo.startColor = this._anillo.endColor = new Color(this._c.r, this._c.g, this._c.b, fader);
            }
        }
    }
}
