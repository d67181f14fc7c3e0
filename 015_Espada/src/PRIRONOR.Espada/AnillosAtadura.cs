/*
 * Draws three horizontal rings stacked at fixed heights around a centre point. Iniciar builds the
 * rings and schedules the object's destruction, and Update redraws every ring each frame until
 * then. Each ring shrinks inward from a wider radius, spins, pulses in alpha and fades out near
 * the end of its life.
 */
namespace PRIRONOR.Espada
{
    using BepInEx.Bootstrap;
    using UnityEngine;
    using PRIRONOR.Core;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using PRIRONOR.Core.Diario;
    using PRIRONOR.Core.Habilidades;
    using PRIRONOR.Core.I18n;

    public class AnillosAtadura : MonoBehaviour
    {
        /// <summary>
        /// There is one ring per entry, and Update subtracts 1 from each height, so the rings sit
        /// at -0.75, -0.05 and 0.65 relative to the centre.
        /// </summary>
        private static readonly float[] Alturas = { 0.25f, 0.95f, 1.65f };
        private const int Lados = 40;

        private LineRenderer[] _anillos;
        private Vector3 _centro;
        private float _radio;
        private float _vida;
        private float _edad;
        private Color _c;

        public void Iniciar(Vector3 centro, float radio, float vida, Color c)
        {
            this._centro = centro;
            this._radio = radio;
            this._vida = vida;
            this._c = c;
            this._anillos = new LineRenderer[Alturas.Length];
            for (int i = 0; i < this._anillos.Length; i++)
            {
                LineRenderer anillo = TajoRecursos.NuevaLinea(this.transform, true, AnimationCurve.Constant(0f, 1f, 1f));
                anillo.loop = true;
                anillo.positionCount = Lados;
                anillo.widthMultiplier = 0.07f;
                this._anillos[i] = anillo;
            }
            // Destruction comes half a second after vida, so the fade-out, which reaches zero
            // alpha at exactly vida, finishes first.
            Destroy(this.gameObject, vida + 0.5f);
        }

        private void Update()
        {
            // Skips the frames before Iniciar has run.
            if (this._anillos == null)
                return;
            this._edad += Time.deltaTime;
            // entrada ramps from 0 to 1 over the first 0.25 s, and salida falls from 1 to 0 over
            // the last 0.25 s; with vida 3 and edad 2.9, salida is 0.4.
            float entrada = Mathf.Clamp01(this._edad / 0.25f);
            float salida = Mathf.Clamp01((this._vida - this._edad) / 0.25f);
            float latido = 0.75f + 0.25f * Mathf.Sin(this._edad * 9f);

            for (int n = 0; n < this._anillos.Length; n++)
            {
                LineRenderer anillo = this._anillos[n];
                // Each ring starts at 1.6 times the radius and settles 18% smaller per index; with
                // radio 2.5, ring 2 ends at 2.5 × 0.64 = 1.6.
                float radio = Mathf.Lerp(this._radio * 1.6f, this._radio * (1f - 0.18f * n), entrada);
                // Even and odd rings spin in opposite directions at 1.2 rad/s.
                float rotacion = this._edad * (n % 2 == 0 ? 1.2f : -1.2f);
                for (int i = 0; i < Lados; i++)
                {
                    float ang = rotacion + i * Mathf.PI * 2f / Lados;
                    anillo.SetPosition(i, this._centro + new Vector3(Mathf.Cos(ang) * radio, Alturas[n] - 1f, Mathf.Sin(ang) * radio));
                }
                Color tinta = Color.Lerp(this._c, Color.white, 0.3f);
                anillo.startColor = anillo.endColor = new Color(tinta.r, tinta.g, tinta.b, 0.85f * latido * salida);
            }
        }
    }
}
