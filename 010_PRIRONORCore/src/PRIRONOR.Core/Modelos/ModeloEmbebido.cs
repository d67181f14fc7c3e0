using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Core.Modelos
{
    /// <summary>
    /// Modelos 3D que un mod lleva embebidos en su DLL: el recurso <c>Modelos/&lt;modelo&gt;</c>
    /// es un AssetBundle con la malla del mismo nombre. Los materiales salen de un prefab
    /// del juego (o uno simple, con el sombreado de las piezas). Sin el recurso no hay
    /// modelo y lo que lo pide se queda con su aspecto de siempre.
    /// </summary>
    public static class ModeloEmbebido
    {
        public const string Carpeta = "Modelos/";
        /// <summary>El prefijo del hijo que lleva el modelo puesto.</summary>
        public const string PrefijoHijo = "MT_Modelo_";

        /// <summary>Una malla cargada y los materiales con que se pinta (uno por submalla).</summary>
        public sealed class Cargado
        {
            public Mesh Mesh;
            public Material[] Mats;
        }

        private static readonly Dictionary<string, Mesh> Mallas = new Dictionary<string, Mesh>();

        /// <summary>
        /// El modelo embebido en el ensamblado, con los materiales de <paramref name="materialPrefab"/>
        /// ("simple" = material propio). Null si el mod no lo lleva.
        /// </summary>
        public static Cargado Cargar(Assembly asm, string model, string materialPrefab)
        {
            Mesh mesh = Malla(asm, model);
            if (mesh == null) return null;
            return new Cargado { Mesh = mesh, Mats = Repartir(Materiales(materialPrefab), mesh.subMeshCount) };
        }

        /// <summary>
        /// Cambia el aspecto de una pieza por el modelo embebido: apaga sus renderers (salvo
        /// los efectos si <paramref name="conservarEfectos"/>) y cuelga el modelo, con los
        /// materiales de la propia pieza, en un hijo <c>MT_Modelo_&lt;modelo&gt;</c>.
        /// <paramref name="sinVoladizos"/>: el modelo no sobresale de la planta de la pieza.
        /// Devuelve el hijo, o null si no hay modelo.
        /// </summary>
        public static GameObject PonerEnPieza(Assembly asm, GameObject prefab, string modelo, float escala = 1f,
            bool conservarEfectos = false, bool sinVoladizos = false)
        {
            if (prefab == null) return null;
            Mesh mesh = Malla(asm, modelo);
            if (mesh == null) return null;

            Renderer[] originales = prefab.GetComponentsInChildren<Renderer>();
            Material[] mats = null;
            float planta = 0f;
            foreach (Renderer r in originales)
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (mats == null && r.sharedMaterials != null && r.sharedMaterials.Length > 0) mats = r.sharedMaterials;
                planta = Mathf.Max(planta, Mathf.Max(r.bounds.size.x, r.bounds.size.z));
            }
            foreach (Renderer r in originales)
            {
                if (r == null || (conservarEfectos && r is ParticleSystemRenderer)) continue;
                r.enabled = false;
            }

            Transform viejo = prefab.transform.Find(PrefijoHijo + modelo);
            if (viejo != null) Object.DestroyImmediate(viejo.gameObject);

            float tam = Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.z) * escala;
            if (sinVoladizos && planta > 0f && tam > planta) escala *= planta / tam;

            var go = new GameObject(PrefijoHijo + modelo);
            go.transform.SetParent(prefab.transform, false);
            go.transform.localScale = Vector3.one * escala;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = Repartir(mats ?? Materiales("simple"), mesh.subMeshCount);
            return go;
        }

        /// <summary>
        /// Cambia el aspecto de un arma por el modelo embebido: apaga los renderers de lo que se
        /// ve en la mano (el hijo <c>attach</c>, o el prefab entero si no lo tiene) y cuelga el
        /// modelo, con los materiales del arma, en un hijo <c>MT_Modelo_&lt;modelo&gt;</c> girado
        /// <paramref name="giro"/> grados, desplazado <paramref name="desplazamiento"/> y a
        /// <paramref name="escala"/>. Devuelve el hijo, o null si no hay modelo.
        /// </summary>
        public static GameObject PonerEnArma(Assembly asm, GameObject arma, string modelo, Vector3 giro,
            Vector3 desplazamiento, float escala = 1f)
        {
            if (arma == null) return null;
            Mesh mesh = Malla(asm, modelo);
            if (mesh == null) return null;

            Transform raiz = arma.transform.Find("attach");
            if (raiz == null) raiz = arma.transform;
            Material[] mats = null;
            foreach (Renderer r in raiz.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (mats == null && r.sharedMaterials != null && r.sharedMaterials.Length > 0) mats = r.sharedMaterials;
                r.enabled = false;
            }

            Transform viejo = raiz.Find(PrefijoHijo + modelo);
            if (viejo != null) Object.DestroyImmediate(viejo.gameObject);

            var go = new GameObject(PrefijoHijo + modelo);
            go.transform.SetParent(raiz, false);
            go.transform.localPosition = desplazamiento;
            go.transform.localRotation = Quaternion.Euler(giro);
            go.transform.localScale = Vector3.one * escala;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = Repartir(mats ?? Materiales("simple"), mesh.subMeshCount);
            return go;
        }

        /// <summary>
        /// Cambia el aspecto de un objeto suelto (un ítem en el suelo...) por el modelo embebido:
        /// apaga sus renderers y cuelga el modelo, con los materiales del propio objeto, en un hijo
        /// <c>MT_Modelo_&lt;modelo&gt;</c> del tamaño que el objeto tenía. Devuelve el hijo, o null si no hay modelo.
        /// </summary>
        public static GameObject PonerEnObjeto(Assembly asm, GameObject objeto, string modelo)
        {
            if (objeto == null) return null;
            Mesh mesh = Malla(asm, modelo);
            if (mesh == null) return null;

            Material[] mats = null;
            float tamOriginal = 0f;
            foreach (Renderer r in objeto.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (mats == null && r.sharedMaterials != null && r.sharedMaterials.Length > 0) mats = r.sharedMaterials;
                tamOriginal = Mathf.Max(tamOriginal, r.bounds.size.magnitude);
                r.enabled = false;
            }

            Transform viejo = objeto.transform.Find(PrefijoHijo + modelo);
            if (viejo != null) Object.DestroyImmediate(viejo.gameObject);

            float tamModelo = mesh.bounds.size.magnitude;
            var go = new GameObject(PrefijoHijo + modelo);
            go.transform.SetParent(objeto.transform, false);
            go.transform.localScale = Vector3.one * (tamOriginal > 0f && tamModelo > 0f ? tamOriginal / tamModelo : 1f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = Repartir(mats ?? Materiales("simple"), mesh.subMeshCount);
            return go;
        }

        /// <summary>
        /// Un objeto nuevo, suelto en la escena, con el modelo embebido (materiales simples).
        /// Null si el mod no lo lleva.
        /// </summary>
        public static GameObject Crear(Assembly asm, string modelo)
        {
            Cargado c = Cargar(asm, modelo, "simple");
            if (c == null) return null;
            var go = new GameObject(PrefijoHijo + modelo);
            go.AddComponent<MeshFilter>().sharedMesh = c.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = c.Mats;
            return go;
        }

        /// <summary>La malla embebida (se carga una vez por mod y modelo).</summary>
        private static Mesh Malla(Assembly asm, string modelo)
        {
            if (asm == null || string.IsNullOrEmpty(modelo)) return null;
            string clave = asm.GetName().Name + "/" + modelo;
            if (Mallas.TryGetValue(clave, out Mesh cacheada)) return cacheada;
            Mesh mesh = null;
            try
            {
                using (Stream s = asm.GetManifestResourceStream(Carpeta + modelo))
                {
                    if (s != null)
                    {
                        var bytes = new MemoryStream();
                        s.CopyTo(bytes);
                        AssetBundle paquete = AssetBundle.LoadFromMemory(bytes.ToArray());
                        mesh = paquete != null ? paquete.LoadAsset<Mesh>(modelo) : null;
                        if (mesh == null) MTCorePlugin.Log?.LogWarning($"{clave}: el recurso no trae la malla «{modelo}».");
                    }
                }
            }
            catch (System.Exception e)
            {
                MTCorePlugin.Log?.LogWarning($"{clave}: modelo sin cargar ({e.Message}).");
            }
            Mallas[clave] = mesh;
            return mesh;
        }

        private static Material[] Materiales(string prefab)
        {
            if (prefab != "simple")
            {
                GameObject origen = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Renderer r = origen != null ? origen.GetComponentInChildren<Renderer>() : null;
                if (r != null && r.sharedMaterials != null && r.sharedMaterials.Length > 0) return r.sharedMaterials;
            }
            Shader sombreado = Shader.Find("Custom/Piece");
            return sombreado != null ? new[] { new Material(sombreado) } : new Material[0];
        }

        /// <summary>Un material por submalla: los que falten repiten el último.</summary>
        private static Material[] Repartir(Material[] mats, int submallas)
        {
            if (mats == null || mats.Length == 0 || submallas <= 0 || mats.Length == submallas) return mats ?? new Material[0];
            var r = new Material[submallas];
            for (int i = 0; i < submallas; i++) r[i] = mats[Mathf.Min(i, mats.Length - 1)];
            return r;
        }
    }
}
