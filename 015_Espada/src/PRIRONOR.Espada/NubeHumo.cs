/*
 * Fills a circle with drifting smoke particles. Iniciar sets up a particle system with a shared
 * material, emits 40 puffs at once and schedules destruction 2 s after the given life. Update then
 * emits three puffs every 0.05 s until that life ends. The three-argument overload supplies a
 * default grey.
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

    /// <summary>Nube de humo que ocupa el radio y desprende partículas arriba mientras dura.</summary>
    public class NubeHumo : MonoBehaviour
    {
        private ParticleSystem _ps;
        private Vector3 _centro;
        private float _radio;
        private float _vida;
        private float _edad;
        private float _cada;

        public void Iniciar(Vector3 centro, float radio, float vida)
        {
            this.Iniciar(centro, radio, vida, new Color(0.55f, 0.55f, 0.6f, 0.8f));
        }

        public void Iniciar(Vector3 centro, float radio, float vida, Color color)
        {
            this._centro = centro;
            this._radio = radio;
            this._vida = vida;
            // The fourth argument stays at 0.9 up to radius 2.5 and grows beyond that, for example
            // 1.8 at radius 5.
            this._ps = TajoRecursos.Particulas(this.transform, color, 1.6f, 0.9f * Mathf.Max(1f, radio * 0.4f), 400, -0.05f);
            this._ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Core.Vfx.MaterialesCompartidos.Particulas(false, Core.Vfx.Texturas.Punto());
            var main = this._ps.main;
            // Start colour alpha is forced to 0.65 whatever alpha was passed in.
            color.a = 0.65f;
            main.startColor = color;
            for (int i = 0; i < 40; i++)
                this.Soltar();
            Destroy(this.gameObject, vida + 2f);
        }

        private void Soltar()
        {
            Vector2 p = Random.insideUnitCircle * this._radio;
            // Each puff starts at a random point in the circle, 0.2 to 1.8 m up, drifting slowly
            // with an upward bias.
            TajoRecursos.Emitir(this._ps, this._centro + new Vector3(p.x, Random.Range(0.2f, 1.8f), p.y), Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f, 1);
        }

        private void Update()
        {
            this._edad += Time.deltaTime;
            // Once the life has passed, emission stops but the object lingers until its scheduled
            // destruction.
            if (this._ps == null || this._edad > this._vida)
                return;
            this._cada -= Time.deltaTime;
            if (this._cada > 0f)
                return;
            // _cada starts at 0, so the first Update emits immediately and then every 0.05 s.
            this._cada = 0.05f;
            for (int i = 0; i < 3; i++)
                this.Soltar();
        }
    }
}
