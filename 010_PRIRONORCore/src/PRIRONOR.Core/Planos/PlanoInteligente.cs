using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>
    /// Alzado de plano: convierte sus piezas en colocaciones del mundo y, si se pide, lo asienta sobre el suelo
    /// con pilares y escaleras.
    /// </summary>
    public static class PlanoInteligente
    {
        /// <summary>Máscara cacheada del raycast: terreno y sólidos estáticos.</summary>
        private static int _mascara = -1;

        /// <summary>
        /// -1 marks the mask as not computed yet. LayerMask.GetMask runs once, on first use, and
        /// its result is reused afterwards.
        /// </summary>
        private static int Mascara
        {
            get
            {
                if (_mascara < 0)
                {
                    _mascara = LayerMask.GetMask("terrain", "static_solid");
                }
                return _mascara;
            }
        }

        /// <summary>
        /// Altura del suelo real bajo un punto: raycast hacia abajo desde 40 m por encima. Si no da con nada,
        /// devuelve la altura del propio punto y false.
        /// </summary>
        public static bool Suelo(Vector3 p, out float y)
        {
            RaycastHit hit;
            // The ray starts 40 m above the point and is 120 m long, so it finds ground from 40 m
            // above the point down to 80 m below it.
            if (Physics.Raycast(new Vector3(p.x, p.y + 40f, p.z), Vector3.down, out hit, 120f, Mascara))
            {
                y = hit.point.y;
                return true;
            }

            y = p.y;
            return false;
        }

        /// <summary>Como la otra sobrecarga, sin elevación extra.</summary>
        public static int Calcular(List<PiezaPlano> plano, Vector3 centro, float girarY, bool inteligente, List<Colocacion> salida, out int desconocidas)
        {
            return Calcular(plano, centro, girarY, inteligente, 0f, salida, out desconocidas);
        }

        /// <summary>
        /// Coloca el plano alrededor de «centro», girado <paramref name="girarY"/> grados. Con
        /// <paramref name="inteligente"/> la planta baja se asienta en el suelo más alto bajo ella y se añaden
        /// pilares y escaleras ante las puertas; <paramref name="subir"/> eleva todo el plano. Devuelve cuántas
        /// entradas de <paramref name="salida"/> se usan; <paramref name="desconocidas"/> cuenta prefabs que faltan.
        /// </summary>
        public static int Calcular(List<PiezaPlano> plano, Vector3 centro, float girarY, bool inteligente, float subir, List<Colocacion> salida, out int desconocidas)
        {
            desconocidas = 0;
            int n = 0;
            // With no plan or no ZNetScene, nothing is written and 0 is returned. Entries in
            // salida are reused across calls (see Siguiente), so callers must read only the first
            // n returned.
            if (plano == null || ZNetScene.instance == null)
            {
                return 0;
            }

            Quaternion d = Quaternion.Euler(0f, girarY, 0f);
            float suelo = centro.y;
            if (inteligente)
            {
                float masAlto = float.MinValue;
                for (int i = 0; i < plano.Count; i++)
                {
                    // Solo la planta baja decide la altura del suelo.
                    float sy;
                    if (plano[i].Py <= PlanoRules.AlturaPlantaBaja && Suelo(centro + d * new Vector3(plano[i].Px, 0f, plano[i].Pz), out sy))
                    {
                        masAlto = Mathf.Max(masAlto, sy);
                    }
                }

                // float.MinValue means no ground-floor piece hit ground, and the plan keeps
                // centro.y. Otherwise it sits Hundir below the highest hit: hits at 10.0 and 10.4
                // give 10.25.
                if (masAlto > float.MinValue)
                {
                    suelo = masAlto - PlanoRules.Hundir;
                }
            }

            // World origin of the plan. Every piece offset is rotated by d and added to it.
            Vector3 vdy = new Vector3(centro.x, suelo + subir, centro.z);
            for (int i = 0; i < plano.Count; i++)
            {
                PiezaPlano p = plano[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(p.Nombre);
                // Missing prefabs, or ones with neither Piece nor ZNetView, are only counted. They
                // take no entry in salida.
                if (prefab == null || (prefab.GetComponent<Piece>() == null && prefab.GetComponent<ZNetView>() == null))
                {
                    desconocidas++;
                    continue;
                }
                Colocacion c = Siguiente(salida, ref n);
                c.Prefab = prefab;
                // Anadida false marks a piece from the plan. The stair pass only looks at these,
                // never at generated pillars or steps.
                c.Anadida = false;
                c.Info = p.Info;
                c.Pos = vdy + d * new Vector3(p.Px, p.Py, p.Pz);
                // The plan's yaw is applied on top of the piece's own rotation.
                c.Rot = d * new Quaternion(p.Rx, p.Ry, p.Rz, p.Rw);
                c.Esc = new Vector3(p.Sx, p.Sy, p.Sz);
                float sy2;
                // Without smart placement and with no lift, pieces within 5 cm of plan height 0
                // snap one by one to the ground under them.
                if (!inteligente && Mathf.Approximately(subir, 0f) && Mathf.Abs(p.Py) < 0.05f && Suelo(c.Pos, out sy2))
                {
                    c.Pos.y = sy2;
                }
            }
            if (!inteligente)
            {
                return n;
            }

            bool piedra = PlanoRules.EsPiedra(plano);
            GameObject pilar = Prefab(piedra ? PlanoRules.PilaresPiedra : PlanoRules.PilaresMadera);
            GameObject escalera = Prefab(piedra ? PlanoRules.EscalerasPiedra : PlanoRules.EscalerasMadera);

            Medida mPilar = pilar != null ? Medir(pilar) : null;
            if (mPilar != null)
            {
                // Columnas is shared static state, emptied at the start of each pillar pass.
                Columnas.Clear();
                // Compared squared (1.4² = 1.96): a ground-floor piece closer than 1.4 m
                // horizontally to an existing column gets no column of its own.
                float lejos = PlanoRules.SeparacionPilares * PlanoRules.SeparacionPilares;
                for (int i = 0; i < plano.Count; i++)
                {
                    PiezaPlano p = plano[i];
                    if (p.Py > PlanoRules.AlturaPlantaBaja)
                    {
                        continue;
                    }

                    Vector3 c = vdy + d * new Vector3(p.Px, p.Py, p.Pz);
                    bool cerca = false;
                    for (int j = 0; j < Columnas.Count && !cerca; j++)
                    {
                        float dx = Columnas[j].x - c.x, dz = Columnas[j].z - c.z;
                        cerca = dx * dx + dz * dz < lejos;
                    }

                    if (cerca)
                    {
                        continue;
                    }

                    Columnas.Add(c);
                    n = Pilar(salida, n, pilar, mPilar, c, d);
                }
            }

            if (escalera != null)
            {
                Medida mEsc = Medir(escalera);
                // Floors of 0.2 m for step height and 0.5 m for step depth keep a badly measured
                // prefab from giving near-zero steps.
                float huellaEsc = Mathf.Max(0.2f, mEsc.MaxY - mEsc.MinY);
                float pasoEsc = Mathf.Max(0.5f, mEsc.Fondo);
                // Taken before the loop, so steps and pillars added inside it are never scanned as
                // doors.
                int existentes = n;
                for (int i = 0; i < existentes; i++)
                {
                    Colocacion q = salida[i];
                    if (q.Anadida || q.Prefab.GetComponent<Door>() == null)
                    {
                        continue;
                    }

                    Vector3 hacia = q.Rot * Vector3.forward;
                    hacia.y = 0f;
                    // A door whose forward axis is near vertical gives no horizontal direction to
                    // build toward.
                    if (hacia.sqrMagnitude < 0.01f)
                    {
                        continue;
                    }

                    hacia.Normalize();
                    Vector3 fuera = q.Pos - vdy;
                    fuera.y = 0f;
                    if (Vector3.Dot(hacia, fuera) < 0f)
                    {
                        hacia = -hacia; // la puerta no dice de qué lado se sale
                    }

                    // Gira el escalón para que su cara de subir mire hacia la puerta.
                    Quaternion rEsc = Quaternion.LookRotation(-hacia) * Quaternion.Inverse(Quaternion.LookRotation(mEsc.Sube));
                    float cima = q.Pos.y;
                    float sueloSalida;
                    // The first step's centre is SalidaPuerta plus half a step's depth out from
                    // the door.
                    Vector3 pie = q.Pos + hacia * (PlanoRules.SalidaPuerta + pasoEsc * 0.5f);
                    // Stairs are built only when ground is found there and lies at least 0.5 m
                    // below the door.
                    if (!Suelo(pie, out sueloSalida) || cima - sueloSalida < 0.5f)
                    {
                        continue; // tras la puerta no hay hueco que salvar
                    }

                    // At most MaxEscalones steps, even if the ground is never reached.
                    for (int e = 0; e < PlanoRules.MaxEscalones; e++)
                    {
                        // Ground is sampled again on each step because pie moves outward.
                        Suelo(pie, out sueloSalida);
                        Colocacion es = Siguiente(salida, ref n);
                        es.Prefab = escalera;
                        es.Anadida = true;
                        es.Info = "";
                        // The pivot is set so the step's mesh top, MaxY above the pivot, lines up
                        // with cima.
                        es.Pos = new Vector3(pie.x, cima - mEsc.MaxY, pie.z);
                        es.Rot = rEsc;
                        es.Esc = Vector3.one;

                        // cara is the step's lower face. With cima 3.0 and a 0.8 m step it is 2.2,
                        // which becomes the next step's top.
                        float cara = cima - huellaEsc;
                        if (cara <= sueloSalida + PlanoRules.Hundir)
                        {
                            break; // la cara baja del escalón ya toca el suelo
                        }

                        if (mPilar != null)
                        {
                            // A step that still floats gets pillars from its lower face down to
                            // the ground.
                            n = Pilar(salida, n, pilar, mPilar, new Vector3(pie.x, cara, pie.z), d);
                        }

                        cima = cara;
                        pie += hacia * pasoEsc;
                    }
                }
            }

            return n;
        }

        /// <summary>Apila pilares bajo «pie» hasta el suelo.</summary>
        private static int Pilar(List<Colocacion> salida, int n, GameObject pilar, Medida m, Vector3 pie, Quaternion giro)
        {
            float suelo;
            // If no ground is found under pie, no pillars are placed at all.
            if (!Suelo(pie, out suelo))
            {
                return n;
            }

            float huella = Mathf.Max(0.2f, m.MaxY - m.MinY);
            int pilares = PlanoRules.Pilares(pie.y - suelo, huella);
            for (int k = 0; k < pilares; k++)
            {
                Colocacion c = Siguiente(salida, ref n);
                c.Prefab = pilar;
                c.Anadida = true;
                c.Info = "";
                // Pillar k has its mesh top at pie.y - k*huella. With pie.y 10, huella 2 and MaxY
                // 2, the pivots go at 8, 6, 4 and so on.
                c.Pos = new Vector3(pie.x, pie.y - k * huella - m.MaxY, pie.z);
                c.Rot = giro;
                c.Esc = Vector3.one;
            }

            return n;
        }

        private static Colocacion Siguiente(List<Colocacion> l, ref int n)
        {
            // The list grows only when every entry is in use. Otherwise the existing object at n
            // is overwritten, so callers set every field.
            if (n == l.Count)
            {
                l.Add(new Colocacion());
            }

            return l[n++];
        }

        /// <summary>Primer nombre de la lista que el ZNetScene conozca: el juego cambia los internos entre versiones.</summary>
        private static GameObject Prefab(string[] nombres)
        {
            for (int i = 0; i < nombres.Length; i++)
            {
                GameObject g = ZNetScene.instance.GetPrefab(nombres[i]);
                if (g != null)
                {
                    return g;
                }
            }

            // Null when no name exists. Calcular then skips pillars or stairs.
            return null;
        }

        private class Medida
        {
            public float MinY;
            public float MaxY;
            public float Fondo;
            /// <summary>Dirección en la que sube la pieza en su posición original.</summary>
            public Vector3 Sube = Vector3.forward;
        }

        private static readonly Dictionary<string, Medida> Medidas = new Dictionary<string, Medida>();
        private static readonly List<Vector3> Columnas = new List<Vector3>();
        private static readonly Vector3[] Lados = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };

        /// <summary>
        /// Medidas del prefab instanciado lejos de la escena: altura de sus mallas, lado por el que sube (el más
        /// alto de los cuatro según sus colliders) y fondo en esa dirección. Se cachea por nombre de prefab.
        /// </summary>
        private static Medida Medir(GameObject prefab)
        {
            Medida cache;
            if (Medidas.TryGetValue(prefab.name, out cache))
            {
                return cache;
            }

            Medida m = new Medida();
            m.MinY = 0f;
            m.MaxY = 2f;
            m.Fondo = 2f;
            // Defaults are cached before instantiation, so if Instantiate throws, the prefab keeps
            // MinY 0, MaxY 2 and Fondo 2 and is not measured again.
            Medidas[prefab.name] = m;

            // The copy is instantiated 4000 m below the origin, and heights are taken relative to
            // this point.
            Vector3 prueba = new Vector3(0f, -4000f, 0f);
            GameObject copia = null;
            bool antes = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                copia = UnityEngine.Object.Instantiate(prefab, prueba, Quaternion.identity);
            }
            finally
            {
                // Restored in finally, so a throwing Instantiate never leaves the flag set.
                ZNetView.m_forceDisableInit = antes;
            }

            try
            {
                bool hay = false;
                Bounds ext = new Bounds(prueba, Vector3.zero);
                Renderer[] mallas = copia.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < mallas.Length; i++)
                {
                    if (!(mallas[i] is MeshRenderer) && !(mallas[i] is SkinnedMeshRenderer))
                    {
                        continue; // particulas, halos: suelen vivir fuera de la huella de la pieza
                    }

                    if (!hay)
                    {
                        ext = mallas[i].bounds;
                        hay = true;
                    }
                    else
                    {
                        ext.Encapsulate(mallas[i].bounds);
                    }
                }

                // With no mesh renderer, the defaults stand and Sube stays forward.
                if (!hay)
                {
                    return m;
                }

                m.MinY = ext.min.y - prueba.y;
                m.MaxY = ext.max.y - prueba.y;

                // The new copy's colliders are synced with its transform before Collider.Raycast
                // is used on them.
                Physics.SyncTransforms();
                Collider[] cols = copia.GetComponentsInChildren<Collider>();
                float mejor = float.MinValue;
                float peor = float.MaxValue;
                for (int i = 0; i < Lados.Length; i++)
                {
                    Vector3 lado = Lados[i];
                    // Each probe sits 60% of the way from the centre toward one side. The ray
                    // starts 1 m above the top and, being size.y + 2 long, reaches 1 m below the
                    // bottom.
                    Vector3 centro = ext.center + Vector3.Scale(lado, ext.extents) * 0.6f;
                    Ray rayo = new Ray(new Vector3(centro.x, ext.max.y + 1f, centro.z), Vector3.down);
                    float suelo = float.MinValue;
                    RaycastHit hit;
                    for (int j = 0; j < cols.Length; j++)
                    {
                        if (cols[j] != null && !cols[j].isTrigger && cols[j].Raycast(rayo, out hit, ext.size.y + 2f))
                        {
                            suelo = Mathf.Max(suelo, hit.point.y);
                        }
                    }

                    if (suelo == float.MinValue)
                    {
                        continue;
                    }

                    // The side with the highest collider top is the side where the piece rises.
                    if (suelo > mejor)
                    {
                        mejor = suelo;
                        m.Sube = lado;
                    }

                    peor = Mathf.Min(peor, suelo);
                }

                // Depth is measured along the axis Sube points on: Z for forward/back, X for
                // right/left.
                m.Fondo = Mathf.Abs(m.Sube.z) > 0.5f ? ext.size.z : ext.size.x;
                // Also true when no probe hit anything (mejor MinValue, peor MaxValue), so such
                // pieces face forward too.
                if (mejor - peor < 0.2f)
                {
                    m.Sube = Vector3.forward; // plana (paneles, suelo): no hay hacia dónde entrar
                }
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(copia);
            }

            return m;
        }
    }
}
