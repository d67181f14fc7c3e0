/*
 * Keeps one pool of collider-less primitive meshes for short visual effects: flashes, shockwaves
 * and travelling stone bullets. Awake sets the singleton, builds a shared material and puts six
 * inactive objects of each of the four primitive types into queues. Each public effect takes an
 * object through Sacar, which creates a new one when the queue is empty. A coroutine then animates
 * the object's scale, position or colour, and Devolver hides it and parents it back under the
 * pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Potencias.Core
{
    /// <summary>Pool de los fx de la técnica (destellos, ondas y balas de piedra).</summary>
    public class PotenciaPool : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a second pool destroys its own GameObject and keeps the first one.
        /// </summary>
        public static PotenciaPool Instance { get; private set; }
        private readonly Dictionary<PrimitiveType, Queue<GameObject>> _libres = new Dictionary<PrimitiveType, Queue<GameObject>>();
        /// <summary>
        /// Records the primitive type of every object Crear makes, so Devolver knows which queue it
        /// belongs in; only objects made here can be returned.
        /// </summary>
        private readonly Dictionary<GameObject, PrimitiveType> _tipo = new Dictionary<GameObject, PrimitiveType>();
        private const int Previos = 6;

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// One property block is shared by all running effects. Each one sets the colour and
        /// applies it straight away, so colours do not carry over from one object to another.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private Material _mat;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;

            _mpb = new MaterialPropertyBlock();
            // Falls back to the Standard shader if Sprites/Default is not found.
            _mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { name = "MT_Potencias_Fx" };

            foreach (var t in new[] { PrimitiveType.Sphere, PrimitiveType.Cube, PrimitiveType.Capsule, PrimitiveType.Cylinder })
            {
                _libres[t] = new Queue<GameObject>();
                // Returning each new object deactivates it and parents it under the pool, which
                // fills the queue.
                for (int i = 0; i < Previos; i++) Devolver(Crear(t));
            }
        }

        private GameObject Crear(PrimitiveType t)
        {
            var go = GameObject.CreatePrimitive(t);
            go.name = "MT_PotenciaFx_" + t;
            var col = go.GetComponent<Collider>();
            // Removing the collider keeps the effects from blocking movement or showing up in
            // physics overlap queries.
            if (col != null) Destroy(col);
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _tipo[go] = t;
            return go;
        }

        private void Devolver(GameObject go)
        {
            if (go == null) return;
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            _libres[_tipo[go]].Enqueue(go);
        }

        private GameObject Sacar(PrimitiveType t, Vector3 pos, Quaternion rot, Vector3 escala, Color color)
        {
            var libres = _libres[t];
            var go = libres.Count > 0 ? libres.Dequeue() : Crear(t);
            // Detaches the object from the pool so it is placed in world space while active.
            go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = escala;
            _mpb.SetColor(ColorId, color);
            go.GetComponent<MeshRenderer>().SetPropertyBlock(_mpb);
            go.SetActive(true);
            return go;
        }

        /// <summary>Destello: se mantiene y parpadea en su último tercio antes de volver al pool.</summary>
        public void Destello(PrimitiveType t, Vector3 pos, Quaternion rot, Vector3 escala, Color color, float segundos)
        {
            StartCoroutine(Mantener(Sacar(t, pos, rot, escala, color), color, segundos));
        }

        private System.Collections.IEnumerator Mantener(GameObject go, Color color, float segundos)
        {
            float t = 0f;
            var mr = go.GetComponent<MeshRenderer>();
            // The loop also ends early if something else deactivated the object.
            while (t < segundos && go.activeSelf)
            {
                t += Time.deltaTime;
                // The alpha stays steady until 66% of the duration, then flickers between half and
                // full. For example, with 1.5 seconds the flicker starts near 0.99 seconds. The
                // 0.01 floor avoids dividing by zero.
                float a = t / Mathf.Max(0.01f, segundos) < 0.66f ? color.a : color.a * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(t * 25f)));
                _mpb.SetColor(ColorId, new Color(color.r, color.g, color.b, a));
                mr.SetPropertyBlock(_mpb);
                yield return null;
            }
            Devolver(go);
        }

        /// <summary>Onda de choque: crece y se desvanece.</summary>
        public void Onda(Vector3 pos, float radio, Color color, float segundos)
        {
            StartCoroutine(Crecer(Sacar(PrimitiveType.Sphere, pos, Quaternion.identity, Vector3.one * 0.2f, color), radio, color, segundos));
        }

        private System.Collections.IEnumerator Crecer(GameObject go, float radio, Color color, float segundos)
        {
            var mr = go.GetComponent<MeshRenderer>();
            float t = 0f;
            while (t < segundos)
            {
                float dt = t / segundos;
                // The scale grows from 0.2 to the full diameter; for a radius of 4 it reaches 8,
                // while the alpha falls linearly to zero.
                go.transform.localScale = Vector3.one * Mathf.Lerp(0.2f, radio * 2f, dt);
                _mpb.SetColor(ColorId, new Color(color.r, color.g, color.b, color.a * (1f - dt)));
                mr.SetPropertyBlock(_mpb);
                yield return null;
                t += Time.deltaTime;
            }
            Devolver(go);
        }

        /// <summary>Bala de piedra: viaja en línea recta y desaparece al llegar.</summary>
        public void Bala(Vector3 desde, Vector3 hasta, float velocidad, float tamano, Color color)
        {
            StartCoroutine(Viajar(Sacar(PrimitiveType.Sphere, desde, Quaternion.identity, Vector3.one * tamano, color), desde, hasta, velocidad));
        }

        private System.Collections.IEnumerator Viajar(GameObject go, Vector3 desde, Vector3 hasta, float velocidad)
        {
            // The speed is floored at 1 to keep the duration finite. For example, 20 units at
            // speed 40 take 0.5 seconds. When the start and end points are the same, the object is
            // returned at once.
            float dur = Vector3.Distance(desde, hasta) / Mathf.Max(1f, velocidad);
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                go.transform.position = Vector3.Lerp(desde, hasta, t / dur);
                yield return null;
            }
            Devolver(go);
        }

        /// <summary>
        /// Lets outside code run a coroutine on this pool's object.
        /// </summary>
        public void Corrutina(System.Collections.IEnumerator c) => StartCoroutine(c);
    }
}
