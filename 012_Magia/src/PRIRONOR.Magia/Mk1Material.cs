using System.IO;
using Jotunn.Managers;
using UnityEngine;

// MATERIAL PBR DEL MK-I: parte del material del escudo de hierro (su
// metálico y su suavizado) y se arma con las texturas sueltas del modelo:
// color, metallic + roughness combinados y el normal con la X en la "A".

namespace PRIRONOR.Magia
{
    // EL MATERIAL PBR DEL MK-I
    internal static class Mk1Material
    {
        /// <summary>
        /// Cached copy of the iron shield's material, built by Get() and used as the template by
        /// Joint() and Con(). Con() returns this same instance when a color map is missing, so
        /// other caches can point at it.
        /// </summary>
        private static UnityEngine.Material _material;

        /// <summary>
        /// Built once from Get(). It stays null while the template can't be found, so each call
        /// retries until ClearCache() or a successful build.
        /// </summary>
        private static UnityEngine.Material _joint;

        /// <summary>
        /// When "cuerpo_color" is missing this holds the shared template itself, not a copy.
        /// </summary>
        private static UnityEngine.Material _body;
        /// <summary>
        /// Same as _body, but for the "mk2_cuerpo" textures.
        /// </summary>
        private static UnityEngine.Material _bodyMk2;

        /// <summary>
        /// Always a fresh copy of what Con() returns. Con() can return the shared template, so
        /// editing that result in place would turn the template and every material built from it
        /// gray.
        /// </summary>
        private static UnityEngine.Material _ropa;
        /// <summary>
        /// Keyed by the prefix before the colon in a piece name. Null entries are stored, but the
        /// lookup skips them, so a failed build is retried on the next call.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Material> _atuendos = new System.Collections.Generic.Dictionary<string, UnityEngine.Material>();

        /// <summary>
        /// Also the fallback for Escudo() and Canon(), so all three caches may hold this one
        /// instance.
        /// </summary>
        private static UnityEngine.Material _armas;

        /// <summary>
        /// Can be the same instance as _armas when "mk1_escudo2_color.png" does not exist.
        /// </summary>
        private static UnityEngine.Material _escudo;

        /// <summary>
        /// Can be the same instance as _armas when "mk1_canon_color.png" does not exist.
        /// </summary>
        private static UnityEngine.Material _canon;

        // MATERIAL PARA LAS JUNTAS METÁLICAS DEL CUERPO
        // juntas metalicas: material base sin textura de color ni mapa de
        // metálico, con metálico y brillo bajos
        internal static UnityEngine.Material Joint()
        {
            // si ya lo teníamos guardado, usar eso
            if ((_joint != null)) return _joint;

            // tomar material base
            UnityEngine.Material liso = Get();

            // si no se pudo cargar, fuera
            if ((liso == null)) return null;

            // usar material base para el material de las juntas
            _joint = new UnityEngine.Material(liso);

            // poner nombre de material de juntas metálicas del Mk1
            _joint.name = "MT_Mk1_Junta";

            // usar textura blanca para que no de color a las juntas
            _joint.SetTexture("_MainTex", Texture2D.whiteTexture);

            // agregar color oscuro a las juntas metálicas
            _joint.SetColor("_Color", new Color(0.12f, 0.13f, 0.10f));

            // quitar mapa de metalico y brillo de las juntas metálicas
            _joint.SetTexture("_MetallicGlossMap", null);

            // desactivar usos del mapa de metalico y brillo de las juntas metálicas
            _joint.DisableKeyword("_METALLICGLOSSMAP");

            // desactivar usos del mapa de brillo de las juntas metálicas
            _joint.SetFloat("_UseGlossmap", 0f);

            // metálico bajo en las juntas metálicas
            _joint.SetFloat("_Metallic", 0.2f);

            // brillo bajo en las juntas metálicas
            _joint.SetFloat("_Glossiness", 0.2f);

            // devolver juntas metálicas hechas
            return _joint;
        }

        // DIBUJAR TEXTURA
        // lee un PNG suelto del modelo, con respaldo por nombre: primero el
        // nombre tal cual, luego con el prefijo mk1_
        private static Texture2D Load(string name, bool warn = true, bool legible = false)
        {
            // dirección de archivo de textura según el nombre pedido
            string path = MkPuente.Modelo(name + ".png");

            // si no existe, probar con el prefijo mk1_
            if (!File.Exists(path)) path = MkPuente.Modelo("mk1_" + name + ".png");

            // si sigue sin existir y se pidió avisar, avisar de la falta
            if (!File.Exists(path))
            {
                // Con() passes warn false, so only the base textures in Get() are logged. The path
                // shown is the mk1_ variant, which is the last one tried.
                if (warn) MTMagiaPlugin.Log.LogError("Mk-I: falta textura " + path);
                // Callers treat null as "keep what the template has": Con() returns the template,
                // Get() falls back from Camouflage to BaseColor, and MetalSuavidad() drops both
                // maps.
                return null;
            }

            // leer PNG como Texture2D
            Texture2D t = Jotunn.Utils.AssetUtils.LoadTexture(path);

            // repetir textura en mosaico
            t.wrapMode = TextureWrapMode.Repeat;

            // activar suavizado 
            t.anisoLevel = 4;

            // comprimir si no hace falta leer sus pixeles después
            if (!legible) Comprimir(t, false);

            // devolver textura cargada
            return t;
        }

        // comprimir: solo si las dimensiones son múltiplo de 4
        private static void Comprimir(Texture2D tex, bool mipmaps)
        {
            // Block compression needs sizes that are multiples of 4. Other sizes are still
            // uploaded, just uncompressed. Apply(..., true) makes the pixels unreadable
            // afterwards, which is why maps that are read later are loaded with legible true and
            // skip this step.
            try
            {
                // si ancho y alto de textura se pueden dividir en 4...
                if ((tex.width % 4 == 0) && (tex.height % 4 == 0))
                    // comprimir textura en alta calidad
                    tex.Compress(true);

                // aplicar textura en GPU y dejarla no legible
                tex.Apply(mipmaps, true);
            }

            // hubo un error al aplicar GPU
            catch (System.Exception e) { PRIRONOR.Core.AvisoUnaVez.Log("Mk1Material.Compress", e); }
        }

        // combina metallic y roughness en un solo mapa: R = metallic × metal,
        // A = (255 - roughness) × brillo. Si falta un mapa o los tamaños no
        // casan, se descartan ambos
        private static Texture2D MetalSuavidad(Texture2D metallic, Texture2D rough,
            float metal, float brillo, string nombre)
        {
            // si no cargó algún mapa, o los mapas no tienen el mismo tamaño de pixeles...
            if (metallic == null || rough == null ||
                metallic.width != rough.width || metallic.height != rough.height)
            {
                // eliminar los mapas a punto de combinarse
                if (metallic != null) Object.Destroy(metallic);
                // Both inputs belong to this method, so they are destroyed on every path, even
                // when only one loaded or the sizes differ. Past this check, metallic R 200 with
                // metal 0.5 gives R 100. Roughness R 55 with brillo 1.5 gives (255 - 55) × 1.5 =
                // 300, which is clamped to A 255.
                if (rough != null) Object.Destroy(rough);

                // hubo un error, no regresar nada para no aplicarlo a GPU
                return null;
            }

            // pixeles del metallic
            Color32[] m = metallic.GetPixels32();

            // pixeles del mapa de acabado roughness
            Color32[] r = rough.GetPixels32();

            // reemplazo del metallic para usarlo
            for (int i = 0; i < m.Length; i++)
                m[i] = new Color32(
                    (byte)Mathf.Clamp(m[i].r * metal, 0, 255),
                    0,
                    0,
                    (byte)Mathf.Clamp((255 - r[i].r) * brillo, 0, 255));

            // crear la textura combinada, lineal y con mipmaps
            Texture2D ms = new Texture2D(metallic.width, metallic.height, TextureFormat.RGBA32, true, true);

            // ponerle nombre al metallic
            ms.name = nombre;

            // poner pixeles del metallic
            ms.SetPixels32(m);

            // eliminar textura del metallic viejo
            Object.Destroy(metallic);

            // eliminar textura de roughness vieja
            Object.Destroy(rough);

            // comprimir con mipmaps el mapa del material
            Comprimir(ms, true);

            // regresar textura del material metálico
            return ms;
        }

        // TEXTURA NORMAL CON LA X EN LA A Y LA Y EN EL G
        // R y B se llenan en 255
        private static Texture2D NormalAG(Texture2D normal, string nombre)
        {
            // si no se cargó el normal, no regresar nada
            if (normal == null) return null;

            // pixeles originales del normal
            Color32[] n = normal.GetPixels32();

            // reemplazo de pixeles del normal
            Texture2D ag;

            // X a la A, Y al G; R y B en 255
            for (int i = 0; i < n.Length; i++) n[i] = new Color32(255, n[i].g, 255, n[i].r);

            // rehacer la textura normal con el mismo ancho y alto, pixeles de 32 bits, con mipmaps y lineal
            ag = new Texture2D(normal.width, normal.height, TextureFormat.RGBA32, true, true);

            // ponerle nombre a la textura #AG
            ag.name = nombre;

            // poner pixeles al normal #AG
            ag.SetPixels32(n);

            // eliminar textura de normal vieja
            Object.Destroy(normal);

            // definir textura
            try { ag.Apply(true, true); }

            // avisar de falta de definición
            catch (System.Exception e) { PRIRONOR.Core.AvisoUnaVez.Log("Mk1Material.Normal", e); }

            // regresar normal #AG hecho textura
            return ag;
        }

        // LIMPIAR TODO DESPUÉS DE CAMBIOS
        // descartar los materiales compartidos para repintar
        public static void ClearCache()
        {
            // limpiar todos los PBR
            _material = null;

            // dejar juntas metálicas en blanco para el repintado
            _joint = null;

            // dejar cuerpo en blanco
            _body = null;

            // dejar armas en blanco
            _armas = null;

            // dejar escudo en blanco
            _escudo = null;

            // dejar cañón en blanco para el repintado
            _canon = null;

            // Only references are dropped here. Renderers that already hold the old materials keep
            // them until they are assigned new ones.
            _bodyMk2 = null;

            // Holds only the last outfit built. The per-prefix copies live in _atuendos.
            _ropa = null;
            // Every outfit is rebuilt on its next request, picking up changed tint or textures.
            _atuendos.Clear();
        }

        // MATERIAL DEL CUERPO: texturas con prefijo "cuerpo"
        internal static UnityEngine.Material Body()
        {
            // usar textura del cuerpo guardada, o recién agregada
            return _body ?? (_body = Con("cuerpo"));
        }

        // MATERIAL PARA CUERPO TIPO MK-II
        internal static UnityEngine.Material BodyMk2()
        {
            // usar textura del cuerpo tipo #mk2 guardada, o recién agregada
            return _bodyMk2 ?? (_bodyMk2 = Con("mk2_cuerpo"));
        }

        // MATERIAL PARA ROPA
        // usa el atuendo con prefijo "ropa"
        internal static UnityEngine.Material Ropa()
        {
            // aplicar atuendo de ropa
            return Atuendo("ropa");
        }

        // MATERIAL PARA ATUENDO
        // convierte prefijo de nombre en material
        internal static UnityEngine.Material Atuendo(string prefijo)
        {
            // tela mate sin metálico; usar el guardado si existe
            if (_atuendos.TryGetValue(prefijo, out Material atavio) && (atavio != null)) return atavio;

            // tomar texturas de cuerpo y ponerlas en ropa
            _ropa = Con(prefijo + "_cuerpo");

            // si se cargó textura...
            if (_ropa != null)
            {
                // usar material base para la ropa
                _ropa = new UnityEngine.Material(_ropa);

                // poner nombre a la ropa
                _ropa.name = "MT_Ropa";

                // tono gris claro
                _ropa.SetColor("_Color", new Color(0.82f, 0.82f, 0.82f, 1f));

                // cancelar satinado de la texturas
                _ropa.SetTexture("_MetallicGlossMap", null);

                // quitar uso del satinado
                _ropa.DisableKeyword("_METALLICGLOSSMAP");

                // usar el propio metálico 
                _ropa.SetFloat("_UseGlossmap", 0);

                // ropa y telas son dielectricos no metálicas
                _ropa.SetFloat("_Metallic", 0);

                // telas son mate extremo
                _ropa.SetFloat("_Glossiness", 0.08f);

                // no usar satinado de textura para las telas
                _ropa.SetFloat("_GlossMapScale", 0);
            }

            // devolver texturas de cuerpo aplicadas en la ropa
            _atuendos[prefijo] = _ropa;
            // When Con() returns null because there is no template, null is stored here and
            // returned to the caller.
            return _ropa;
        }

        // REVISAR SI OCUPA MATERIAL DE CUERPO TIPO MK-II O ATUENDO
        internal static UnityEngine.Material BodyDe(string pieza)
        {
            // sin pieza, cuerpo tipo MK-I
            if ((pieza == null)) return Body();

            // mk2 siempre usa el material de cuerpo tipo MK-II
            if (pieza.StartsWith("mk2:")) return BodyMk2();

            // sin dos puntos, no hay atuendo que cambiar: cuerpo tipo MK-I
            int colon = pieza.IndexOf(':');
            // Covers both "no colon" (-1) and a leading colon (0), so an empty prefix never
            // reaches Atuendo(). For "casco:x" the prefix is "casco" and the textures are looked
            // up as "casco_cuerpo_*". "mk2:" is checked earlier, so it never becomes an outfit
            // prefix.
            if (colon <= 0) return Body();

            // encontrar atuendo por prefijo
            return Atuendo(pieza.Substring(0, colon));
        }

        // MATERIAL DE LAS ARMAS: texturas con prefijo "armas"
        internal static UnityEngine.Material Armas()
        {
            // tomar textura de armas
            return _armas ?? (_armas = Con("armas"));
        }

        // MATERIAL DEL ESCUDO
        // usa las texturas "escudo2" si existen; si no, el de las armas
        internal static UnityEngine.Material Escudo()
        {
            // usar material del escudo si ya está guardado
            if (_escudo != null) return _escudo;

            // prefijo del escudo
            string p = "escudo2";

            // usar material propio del escudo si existe su mapa de color, o el material de armas
            UnityEngine.Material escudo = File.Exists(MkPuente.Modelo("mk1_" + p + "_color.png")) ? Con(p) : Armas();

            // guardar material del escudo
            _escudo = escudo;

            // regresar material del escudo
            return escudo;
        }

        // MATERIAL DEL CAÑÓN
        internal static UnityEngine.Material Canon()
        {
            // usar material del cañón si ya está guardado
            if (_canon != null) return _canon;

            // usar material propio del cañón si existe su mapa de color, o el material de armas
            UnityEngine.Material cazuela = File.Exists(MkPuente.Modelo("mk1_canon_color.png")) ? Con("canon") : Armas();

            // guardar material del cañón
            _canon = cazuela;

            // regresar material del cañón
            return cazuela;
        }

        // HACER EL MATERIAL CON PREFIJO: _COLOR, _METALLIC + _ROUGHNESS y
        // _NORMAL; los mapas que falten se quedan como en la plantilla
        private static UnityEngine.Material Con(string prefijo)
        {
            // tomar plantilla metálica de materiales PBR ya existentes
            UnityEngine.Material plantilla = Get();

            // si no cargó la plantilla, fuera
            if ((plantilla == null)) return null;

            // tomar textura de color del prefijo pedido
            Texture2D col = Load(prefijo + "_color", false);

            // si no existe la textura...
            if ((col == null))
            {
                // devolver la plantilla sin cambios
                return plantilla;
            }

            // usar material base para diseño del mismo
            UnityEngine.Material m = new UnityEngine.Material(plantilla);

            // ponerle nombre al material con el prefijo que se pidió
            m.name = "MT_Mk1_" + prefijo;

            // poner textura de color
            m.SetTexture("_MainTex", col);

            // ponerle el tilling de mosaico
            m.SetTextureScale("_MainTex", Vector2.one);

            // aplicarle el color de la configuración
            m.SetColor("_Color", MTMagiaPlugin.Mk1Tinte.Value);

            // combinar metallic y roughness del prefijo
            Texture2D PBR = MetalSuavidad(Load(prefijo + "_metallic", false, true), Load(prefijo + "_roughness", false, true), MTMagiaPlugin.Mk1Metal.Value*4, MTMagiaPlugin.Mk1Brillo.Value*2, "Mk1_" + prefijo + "_MetalSmooth");

            // si se armó el mapa metálico...
            if ((PBR != null))
            {
                // poner mapa de metálico y suavizado
                m.SetTexture("_MetallicGlossMap", PBR);

                // activar palabras clave de metálico y acabado
                m.EnableKeyword("_METALLICGLOSSMAP");
            }

            // tomar normal
            Texture2D G = NormalAG(Load(prefijo + "_normal", false, true), "Mk1_" + prefijo + "_NormalAG");

            // si se armó el normal
            if ((G != null))
            {
                // poner el normal
                m.SetTexture("_BumpMap", G);

                // activar palabras clave de normal
                m.EnableKeyword("_NORMALMAP");
            }

            // devolver material con diseño MK-I
            return m;
        }

        // MATERIAL PBR MK-I
        internal static UnityEngine.Material Get()
        {
            // usar textura PBR guardada si existe
            if ((_material != null)) return _material;

            // escudo de hierro del juego: su material sirve de plantilla
            GameObject prefab = PrefabManager.Instance.GetPrefab("ShieldIronTower");

            // plantilla metálica para materiales
            UnityEngine.Material plantilla = null;

            // si hubo carga...
            if ((prefab != null))
            {
                // encontrar todos los renderizados del escudo de hierro
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    // encontrar material
                    foreach (UnityEngine.Material m in r.sharedMaterials)
                    {
                        // si de verdad hay material metálico, elegirlo como plantilla
                        if ((m != null) && m.HasProperty("_MetallicGlossMap"))
                        {
                            // Requiring _MetallicGlossMap means the template's shader accepts the
                            // combined map that MetalSuavidad() builds. The prefab's material is
                            // only read; a copy is made further down.
                            plantilla = m;
                            // This break leaves only the inner loop. A later renderer with a
                            // matching material replaces the pick, so the template ends up being
                            // the first match in the last such renderer.
                            break;
                        }
                    }
                }
            }

            // no se halló de dónde sacar el marco PBR
            if ((plantilla == null))
            {
                // avisar de la falta de plantilla
                MTMagiaPlugin.Log.LogError("Mk-I: falta el material metálico del escudo de hierro");

                // fuera porque no hay plantilla
                return null;
            }

            // copia del PBR con el repertorio de pintura nuevo
            _material = new UnityEngine.Material(plantilla);

            // ponerle nombre al material metálico PBR
            _material.name = "MT_Mk1_Oliva_PBR";

            // tomar textura de color Camouflage, o BaseColor si no existe
            Texture2D color = Load("Camouflage") ?? Load("BaseColor");

            // tomar textura de normal como _NORMAL
            Texture2D normal = Load("Normal", true, true);

            // tomar textura metalico como _METALLIC
            Texture2D metallic = Load("Metallic", true, true);

            // tomar textura de acabado roughness
            Texture2D rough = Load("Roughness", true, true);

            // poner textura de color
            _material.SetTexture("_MainTex", color);

            // con el tinte de la configuración
            _material.SetColor("_Color", MTMagiaPlugin.Mk1Tinte.Value);

            // sin estilos
            _material.SetFloat("_UseStyles", 0f);

            // quitar estilos
            _material.DisableKeyword("_USESTYLES_ON");

            // quitar casilla de estilo
            _material.SetTexture("_StyleTex", null);

            // cancelar para que no quede el cutoff viejo
            _material.SetFloat("_Cutoff", 0f);

            // aplicar metalico MK1
            _material.SetFloat("_Metallic", MTMagiaPlugin.Mk1Metal.Value);

            // con el brillo nuevo
            _material.SetFloat("_GlossMapScale", 1f);

            // satinado es lo que se ve
            _material.SetFloat("_UseGlossmap", 1f);

            // el normal no se exagera
            _material.SetFloat("_BumpScale", 0.65f);

            // mezcla de textura de metalico y acabado suavizado
            Texture2D PBR = MetalSuavidad(metallic, rough, MTMagiaPlugin.Mk1Metal.Value, MTMagiaPlugin.Mk1Brillo.Value, "Mk1_MetalSmoothness");

            // si se cargó el mezcladito
            if ((PBR != null))
            {
                // textura en diseño metálico tomada por el mezcladito
                _material.SetTexture("_MetallicGlossMap", PBR);

                // activar diseño metálico
                _material.EnableKeyword("_METALLICGLOSSMAP");
            }

            // textura de normal con la X en la A
            Texture2D normalReleased = NormalAG(normal, "Mk1_NormalAG");

            // si se cargó lo suficiente
            if ((normalReleased != null))
            {
                // poner normal
                _material.SetTexture("_BumpMap", normalReleased);

                // activar palabras clave de _Normal
                _material.EnableKeyword("_NORMALMAP");
            }

            // ya está diseñado el acero MK-I y guardado para reusarlo
            return _material;
        }
    }
}
