/*
 * Builds and animates a temporary sanctuary totem from primitives, particles and line rings. Crear
 * requires the Sprites/Default shader and returns without creating anything if it is missing.
 * Construir assembles stone parts and green crystals with per-instance materials tracked in _mats.
 * Motas starts a circle of drifting motes inside the halo. Update grows the totem in and shrinks
 * it out, pulses the green material, spins the crystals and launches an expanding ring every
 * second. At the end time it destroys its materials and then itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Totem de Santuario: basamento con dos pilares y dintel, cristales verdes que giran y laten, y ondas y
    // motas que marcan el halo mientras el totem siga en pie.
    public class TotemSantuario : MonoBehaviour
    {
        private static readonly Color Verde = new Color(0.4f, 1f, 0.45f, 1f);
        private static readonly Color Piedra = new Color(0.36f, 0.36f, 0.33f, 1f);

        /// <summary>
        /// Every material created through Mat is tracked here, because runtime materials are not
        /// freed with the GameObject. They are destroyed explicitly at the end.
        /// </summary>
        private readonly List<Material> _mats = new List<Material>();
        /// <summary>
        /// _matFigura is shared by the tip, the central capsule and the five ring crystals, so one
        /// colour change in Update pulses all of them.
        /// </summary>
        private Material _matFigura, _matOnda;
        private readonly List<Transform> _cristales = new List<Transform>();
        private Transform _figura;
        private ParticleSystem _motas;
        private readonly List<LineRenderer> _ondas = new List<LineRenderer>();
        private readonly List<float> _ondaInicio = new List<float>();
        /// <summary>
        /// _inicio and _fin are Time.time bounds, and _radio is the halo radius in world units.
        /// _siguienteOnda starts at 0, so the first Update spawns a wave immediately.
        /// </summary>
        private float _inicio, _fin, _radio, _siguienteOnda;
        private Shader _sh;

        public static void Crear(Vector3 centro, float radio, float segundos)
        {
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return;
            GameObject o = new GameObject("MT_TotemSantuario");
            o.transform.position = centro;
            TotemSantuario t = o.AddComponent<TotemSantuario>();
            t._sh = sh;
            t._radio = radio; t._inicio = Time.time; t._fin = Time.time + segundos;
            t.Construir();
        }

        private Material Mat(Color c, int cola)
        {
            // Render queues order the drawing: stone at 2450, crystals at 3000, motes at 3050 and
            // waves at 3100.
            Material m = new Material(_sh) { color = c, renderQueue = cola };
            _mats.Add(m);
            return m;
        }

        private Transform Pieza(PrimitiveType tipo, Vector3 pos, Vector3 escala, Material m, Transform padre = null)
        {
            GameObject o = GameObject.CreatePrimitive(tipo);
            // The collider is removed so the decorative pieces do not block players or
            // projectiles.
            Object.Destroy(o.GetComponent<Collider>());
            // Pieces are parented to the totem by default. This lets the vertical scale in Update
            // squash and raise the whole structure.
            o.transform.SetParent(padre ?? transform, false);
            o.transform.localPosition = pos;
            o.transform.localScale = escala;
            Renderer r = o.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return o.transform;
        }

        private void Construir()
        {
            Material piedra = Mat(Piedra, 2450);
            // Multiplying by 1.25 gives a lighter stone for the second step of the base and the
            // lintel.
            Material piedraClara = Mat(Piedra * 1.25f, 2450);

            // Basamento
            Pieza(PrimitiveType.Cube, new Vector3(0, 0.12f, 0), new Vector3(1.8f, 0.25f, 1.4f), piedra);
            Pieza(PrimitiveType.Cube, new Vector3(0, 0.33f, 0), new Vector3(1.4f, 0.18f, 1.05f), piedraClara);
            // Dos pilares
            Pieza(PrimitiveType.Cube, new Vector3(-0.5f, 1.25f, 0), new Vector3(0.3f, 1.7f, 0.4f), piedra);
            Pieza(PrimitiveType.Cube, new Vector3(0.5f, 1.25f, 0), new Vector3(0.3f, 1.7f, 0.4f), piedra);
            // Dintel
            Pieza(PrimitiveType.Cube, new Vector3(0, 2.18f, 0), new Vector3(1.45f, 0.22f, 0.55f), piedraClara);
            // Punta: cristal verde sobre el dintel.
            _matFigura = Mat(Verde, 3000);
            Transform punta = Pieza(PrimitiveType.Cube, new Vector3(0, 2.6f, 0), new Vector3(0.22f, 0.45f, 0.22f), _matFigura);
            punta.localRotation = Quaternion.Euler(0f, 45f, 0f);
            // The tip is element 0 of _cristales. Update spins it but excludes it from the bobbing
            // that the ring crystals get.
            _cristales.Add(punta);
            // Figura central: una cápsula del mismo material, que late.
            _figura = Pieza(PrimitiveType.Capsule, new Vector3(0, 1.15f, 0), new Vector3(0.38f, 0.62f, 0.3f), _matFigura);
            // Cristales: cinco, en corro a media altura entre el apoyo y el dintel.
            for (int i = 0; i < 5; i++)
            {
                // The five crystals are spaced 72° apart at radius 1.4. Even indices sit at height
                // 1.2 and odd ones at 1.5, which staggers the ring.
                float ang = i / 5f * Mathf.PI * 2f;
                Transform cr = Pieza(PrimitiveType.Cube, new Vector3(Mathf.Cos(ang) * 1.4f, 1.2f + 0.3f * (i % 2), Mathf.Sin(ang) * 1.4f),
                    new Vector3(0.12f, 0.32f, 0.12f), _matFigura);
                // Each crystal is yawed to its own angle and tilted, so the ring looks scattered
                // rather than uniform.
                cr.localRotation = Quaternion.Euler(20f, ang * Mathf.Rad2Deg, 15f);
                _cristales.Add(cr);
            }
            // Ondas y motas.
            _matOnda = Mat(Verde, 3100);
            Motas();
        }

        private void Motas()
        {
            GameObject o = new GameObject("Motas");
            o.transform.SetParent(transform, false);
            _motas = o.AddComponent<ParticleSystem>();
            _motas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _motas.main;
            main.loop = true;
            main.startLifetime = 2.2f;
            main.startSpeed = 0.9f;
            main.startSize = 0.09f;
            main.startColor = Verde;
            main.maxParticles = 160;
            // World simulation leaves released motes where they were emitted, independent of the
            // totem's animated scale.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = _motas.emission;
            em.rateOverTime = 45f;
            var shp = _motas.shape;
            // Círculo dentro del halo.
            shp.shapeType = ParticleSystemShapeType.Circle;
            // The emission circle covers 60% of the halo radius, so motes stay inside the wave
            // rings. For example, a radius of 5 gives 3.
            shp.radius = _radio * 0.6f;
            shp.rotation = new Vector3(-90f, 0f, 0f);
            var col = _motas.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Verde, 0f), new GradientColorKey(Color.Lerp(Verde, Color.white, 0.5f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            _motas.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(Color.white, 3050);
            _motas.Play();
        }

        private void Onda()
        {
            GameObject o = new GameObject("Onda");
            o.transform.SetParent(transform, false);
            LineRenderer lr = o.AddComponent<LineRenderer>();
            lr.sharedMaterial = _matOnda;
            // Local space makes the ring inherit the totem's position and its grow-in and
            // shrink-out vertical scale.
            lr.useWorldSpace = false;
            lr.loop = true; lr.positionCount = 48; lr.numCapVertices = 0;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // _ondas and _ondaInicio are parallel lists. Entries are always added and removed
            // together so the indices stay aligned.
            _ondas.Add(lr); _ondaInicio.Add(Time.time);
        }

        private void Update()
        {
            float ahora = Time.time;
            // vida ramps from 0 to 1 over the first 0.6 s, and fin ramps from 1 to 0 over the last
            // second. Their minimum drives both height and alpha. For example, at 0.3 s escala is
            // 0.5, giving a Y scale of 0.525.
            float vida = Mathf.Clamp01((ahora - _inicio) / 0.6f);
            float fin = Mathf.Clamp01((_fin - ahora) / 1f);
            float escala = Mathf.Min(vida, fin);
            transform.localScale = new Vector3(1f, Mathf.Lerp(0.05f, 1f, escala), 1f);
            // latido ranges from 0.5 to 1, so the green brightness factor swings between 1.0 and
            // 1.2 about every 2.1 s.
            float latido = 0.75f + 0.25f * Mathf.Sin(ahora * 3f);
            Color c = Verde * (0.8f + 0.4f * latido);
            c.a = escala;
            _matFigura.color = c;
            for (int i = 0; i < _cristales.Count; i++)
            {
                Transform t = _cristales[i];
                // Rotation is around the world vertical axis at 60°/s, independent of each
                // crystal's tilt.
                t.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);
                // The offset is added each frame rather than set. Each ring crystal drifts up and
                // down by at most 0.003 units per frame, with its index as the phase.
                if (i > 0) t.localPosition += Vector3.up * Mathf.Sin(ahora * 2f + i) * 0.003f;
            }

            // Ondas: la primera al nacer, y luego una cada segundo mientras está en pie.
            if (ahora < _fin - 0.8f && ahora >= _siguienteOnda) { _siguienteOnda = ahora + 1f; Onda(); }
            for (int i = _ondas.Count - 1; i >= 0; i--)
            {
                // Each wave lives 1.4 s, and p is its progress from 0 to 1. The loop runs
                // backwards so RemoveAt does not skip entries.
                float p = (ahora - _ondaInicio[i]) / 1.4f;
                if (p >= 1f) { Object.Destroy(_ondas[i].gameObject); _ondas.RemoveAt(i); _ondaInicio.RemoveAt(i); continue; }
                // The ring expands from 0.8 to the halo radius. For example, with a radius of 6
                // and p = 0.5, it is at 3.4 and lifted to 0.37, the peak of the sine arc.
                float r = Mathf.Lerp(0.8f, _radio, p);
                LineRenderer lr = _ondas[i];
                for (int k = 0; k < 48; k++)
                {
                    float ang = k / 48f * Mathf.PI * 2f;
                    lr.SetPosition(k, new Vector3(Mathf.Cos(ang) * r, 0.12f + 0.25f * Mathf.Sin(p * Mathf.PI), Mathf.Sin(ang) * r));
                }
                // The ring thins from 0.35 to 0.08 as it expands. Its alpha also falls with both
                // its own progress and the totem's escala.
                lr.widthMultiplier = Mathf.Lerp(0.35f, 0.08f, p);
                Color o = Verde; o.a = escala * (1f - p) * 0.9f;
                lr.startColor = lr.endColor = o;
            }
            // Motes stop emitting one second before the end, so the last ones can start fading
            // before the totem is destroyed.
            if (ahora >= _fin - 1f && _motas.isEmitting) _motas.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (ahora >= _fin)
            {
                // The tracked materials are destroyed before the object itself, which releases the
                // instances created by Mat.
                foreach (Material m in _mats) if (m != null) Object.Destroy(m);
                Object.Destroy(gameObject);
            }
        }
    }
}
