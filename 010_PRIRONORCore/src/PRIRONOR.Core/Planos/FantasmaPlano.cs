/*
 * Keeps one pool of ghost copies per prefab for blueprint pieces and another for added pieces, and
 * redraws a list of placements by reusing those copies. Each Mostrar pass resets the per-prefab
 * use counters and hands out pool entries in order through Tomar. It then places and activates
 * each copy, and Apagar switches off every entry past the count used. Crear builds a new copy only
 * when a pool runs short, and tints it with one of two shared materials. Ocultar hides everything
 * but keeps the copies, while Destruir destroys them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // El plano dibujado sobre la casa real: un fantasma por pieza, translúcido (dorado las del plano, azul las
    // añadidas), sin colisiones ni comportamiento.
    //
    // Las piezas no se destruyen al cambiar de plano: se apagan y se reutilizan, agrupadas por prefab. La
    // posición, rotación y escala se rehacen siempre.
    public class FantasmaPlano
    {
        /// <summary>
        /// Placements past this index are not drawn, and their pooled copies end up switched off.
        /// </summary>
        public const int MaxVisibles = 1500;

        private static Material _oro;
        private static Material _azul;

        private readonly Transform _padre;

        /// <summary>
        /// Pools keyed by source prefab. The _uso dictionaries count how many entries of each pool
        /// the current pass has taken. The _claves lists hold every prefab that has a counter, so
        /// Reiniciar can zero the counters without walking the pools.
        /// </summary>
        private readonly Dictionary<GameObject, List<GameObject>> _plano = new Dictionary<GameObject, List<GameObject>>();
        private readonly Dictionary<GameObject, List<GameObject>> _anadido = new Dictionary<GameObject, List<GameObject>>();
        private readonly Dictionary<GameObject, int> _usoPlano = new Dictionary<GameObject, int>();
        private readonly Dictionary<GameObject, int> _usoAnadido = new Dictionary<GameObject, int>();
        private readonly List<GameObject> _clavesPlano = new List<GameObject>();
        private readonly List<GameObject> _clavesAnadido = new List<GameObject>();

        public FantasmaPlano(Transform padre)
        {
            _padre = padre;
        }

        /// <summary>
        /// Reads the first n placements of l, so n must not exceed l.Count. Within a pass, the k-th
        /// placement of a prefab gets the k-th copy of that prefab.
        /// </summary>
        public void Mostrar(List<Colocacion> l, int n)
        {
            Reiniciar(_usoPlano, _clavesPlano);
            Reiniciar(_usoAnadido, _clavesAnadido);

            for (int i = 0; i < n && i < MaxVisibles; i++)
            {
                Colocacion c = l[i];
                GameObject go = c.Anadida ? Tomar(_anadido, _usoAnadido, _clavesAnadido, c.Prefab, true) : Tomar(_plano, _usoPlano, _clavesPlano, c.Prefab, false);
                if (go == null)
                {
                    continue;
                }

                go.transform.SetPositionAndRotation(c.Pos, c.Rot);
                go.transform.localScale = c.Esc;
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }
            }

            // Leftovers are switched off only after every placement has taken its copy. For
            // example, 5 gold copies of a prefab with 3 used this pass leaves indices 3 and 4
            // inactive.
            Apagar(_plano, _usoPlano);
            Apagar(_anadido, _usoAnadido);
        }

        public void Ocultar()
        {
            Reiniciar(_usoPlano, _clavesPlano);
            Reiniciar(_usoAnadido, _clavesAnadido);
            Apagar(_plano, _usoPlano);
            Apagar(_anadido, _usoAnadido);
        }

        private GameObject Tomar(Dictionary<GameObject, List<GameObject>> pool, Dictionary<GameObject, int> uso, List<GameObject> claves, GameObject prefab, bool anadida)
        {
            if (!pool.TryGetValue(prefab, out List<GameObject> lista))
            {
                lista = new List<GameObject>();
                pool[prefab] = lista;
            }

            // La primera aparición del prefab guarda su clave, así Reiniciar solo recorre los prefabs usados.
            if (!uso.TryGetValue(prefab, out int idx))
            {
                claves.Add(prefab);
            }

            // idx is 0 when the prefab has no counter yet. It serves both as the index into the
            // pool and as the count before this call.
            uso[prefab] = idx + 1;
            if (idx < lista.Count)
            {
                return lista[idx];
            }

            // If Crear fails, the null is stored in the pool slot. Later passes get that same null
            // back and skip the placement without calling Instantiate again.
            GameObject nueva = Crear(prefab, anadida);
            lista.Add(nueva);
            return nueva;
        }

        private static void Reiniciar(Dictionary<GameObject, int> uso, List<GameObject> claves)
        {
            for (int i = 0; i < claves.Count; i++)
            {
                uso[claves[i]] = 0;
            }
        }

        /// <summary>
        /// A prefab missing from uso reads as 0 used, so all of its copies are switched off.
        /// </summary>
        private static void Apagar(Dictionary<GameObject, List<GameObject>> pool, Dictionary<GameObject, int> uso)
        {
            foreach (KeyValuePair<GameObject, List<GameObject>> par in pool)
            {
                uso.TryGetValue(par.Key, out int usados);
                for (int i = usados; i < par.Value.Count; i++)
                {
                    if (par.Value[i] != null && par.Value[i].activeSelf)
                    {
                        par.Value[i].SetActive(false);
                    }
                }
            }
        }

        private GameObject Crear(GameObject prefab, bool anadida)
        {
            GameObject go = null;
            // m_forceDisableInit is held true only while instantiating, so the copy's ZNetView
            // skips its network setup. The previous value is restored in finally even when
            // Instantiate throws.
            bool antes = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, _padre);
            }
            catch
            {
                return null;
            }
            finally
            {
                ZNetView.m_forceDisableInit = antes;
            }

            go.name = "MT_Fantasma";
            go.layer = LayerMask.NameToLayer("ghost");

            // With every script, collider, light and audio source disabled and every body made
            // kinematic, the copy only renders.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                mb.enabled = false;
            }

            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }

            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.isKinematic = true;
            }

            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }

            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
            {
                a.enabled = false;
            }

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            Material mat = Material(anadida);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers other than mesh and skinned mesh renderers are hidden rather than
                // tinted.
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    r.enabled = false;
                    continue;
                }

                // Every material slot gets the same tint, and at least one slot is kept even when
                // the renderer had none.
                var mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = mat;
                }

                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            return go;
        }

        private static Material Material(bool anadida)
        {
            // Both materials are created together, so checking _oro alone is enough. Their alpha
            // values, 0.33 for gold and 0.42 for blue, make the copies translucent.
            if (_oro == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                _oro = new Material(sh) { color = new Color(1.0f, 0.80f, 0.35f, 0.33f) };
                _azul = new Material(sh) { color = new Color(0.35f, 0.85f, 1.0f, 0.42f) };
            }

            return anadida ? _azul : _oro;
        }

        /// <summary>
        /// Destroys every pooled copy and clears all counters and keys, which leaves the instance
        /// empty but still usable.
        /// </summary>
        public void Destruir()
        {
            Vaciar(_plano);
            Vaciar(_anadido);
            _usoPlano.Clear();
            _usoAnadido.Clear();
            _clavesPlano.Clear();
            _clavesAnadido.Clear();
        }

        private static void Vaciar(Dictionary<GameObject, List<GameObject>> pool)
        {
            foreach (KeyValuePair<GameObject, List<GameObject>> par in pool)
            {
                for (int i = 0; i < par.Value.Count; i++)
                {
                    if (par.Value[i] != null)
                    {
                        UnityEngine.Object.Destroy(par.Value[i]);
                    }
                }
            }

            pool.Clear();
        }
    }
}
