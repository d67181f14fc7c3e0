using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>
    /// Planos de construcción: guarda las piezas de una zona en un fichero de texto con las coordenadas relativas, y
    /// luego las coloca de una en una igual que haría el jugador.
    /// </summary>
    public static class Planos
    {
        /// <summary>
        /// This maps a name to blueprint text; registering the same name again replaces the earlier
        /// text.
        /// </summary>
        private static readonly Dictionary<string, string> Incrustados = new Dictionary<string, string>();

        /// <summary>Registra un plano dentro del mod: para que venga en la propia DLL y no solo en la carpeta de config.</summary>
        public static void RegistrarIncrustado(string nombre, string texto)
        {
            if (!string.IsNullOrEmpty(nombre) && !string.IsNullOrEmpty(texto))
            {
                Incrustados[nombre] = texto;
            }
        }

        /// <summary>
        /// Calcular fills this shared buffer, and only the first entries, as many as it returns,
        /// are read here. Because it is static, two placements must not run interleaved.
        /// </summary>
        private static readonly List<Colocacion> Lista = new List<Colocacion>();

        /// <summary>Carpeta de los planos. config/PRIRONOR/planos</summary>
        public static string Carpeta
        {
            get { return Path.Combine(Paths.ConfigPath, Path.Combine("PRIRONOR", "planos")); }
        }

        /// <summary>Nombres de los planos disponibles, del disco y del propio mod.</summary>
        public static List<string> Disponibles()
        {
            // Embedded names go in first, and a disk name is added only if it is not already
            // listed. A .blueprint and .vbuild sharing a name, or a file overriding an embedded
            // plan, therefore appear once. The comparison is case-sensitive.
            var lista = new List<string>(Incrustados.Keys);
            if (Directory.Exists(Carpeta))
            {
                foreach (string archivo in Directory.GetFiles(Carpeta))
                {
                    string extension = Path.GetExtension(archivo).ToLowerInvariant();
                    if (extension == ".blueprint" || extension == ".vbuild")
                    {
                        string nombre = Path.GetFileNameWithoutExtension(archivo);
                        if (!lista.Contains(nombre))
                        {
                            lista.Add(nombre);
                        }
                    }
                }
            }
            lista.Sort();
            return lista;
        }

        /// <summary>Leer un plano por su nombre. Devuelve null si no existe.</summary>
        public static List<PiezaPlano> Cargar(string nombre)
        {
            string basico = PlanoRules.NombreArchivo(nombre);
            if (basico.Length == 0)
            {
                return null;
            }

            // Un plano .blueprint o .vbuild, el que haya.
            string propio = Path.Combine(Carpeta, basico + ".blueprint");
            string aldeano = Path.Combine(Carpeta, basico + ".vbuild");
            // A .blueprint wins over a .vbuild of the same name.
            if (File.Exists(propio))
            {
                return PlanoRules.LeerBlueprint(File.ReadAllText(propio));
            }
            if (File.Exists(aldeano))
            {
                // Only .vbuild is centred here, because .blueprint files written by Guardar were
                // already centred horizontally at capture.
                return Centrado(PlanoRules.LeerVbuild(File.ReadAllText(aldeano)));
            }

            // El que viene metido en la propia DLL.
            string incrustado;
            // Embedded plans are looked up by the raw name, not the sanitised one, and only when
            // no file of that name is on disk. A file in the folder therefore overrides a plan
            // shipped in the DLL.
            if (Incrustados.TryGetValue(nombre, out incrustado))
            {
                return PlanoRules.LeerBlueprint(incrustado);
            }

            return null;
        }

        /// <summary>
        /// Un vbuild se centra igual que viene un .blueprint.
        /// </summary>
        private static List<PiezaPlano> Centrado(List<PiezaPlano> piezas)
        {
            PlanoRules.Centrar(piezas);
            return piezas;
        }

        /// <summary>Ruta del fichero de un plano cualquiera de los dos formatos que lee. Null si no existe.</summary>
        private static string Archivo(string nombre)
        {
            string basico = PlanoRules.NombreArchivo(nombre);
            if (basico.Length == 0)
            {
                return null;
            }
            string propio = Path.Combine(Carpeta, basico + ".blueprint");
            string aldeano = Path.Combine(Carpeta, basico + ".vbuild");
            // This looks only on disk, so Borrar and Renombrar can never touch an embedded plan.
            return File.Exists(propio) ? propio : (File.Exists(aldeano) ? aldeano : null);
        }

        /// <summary>Borra un plano del disco. Devuelve si se ha podido.</summary>
        public static bool Borrar(string nombre)
        {
            string archivo = Archivo(nombre);
            if (archivo == null)
            {
                return false;
            }
            try
            {
                // Any IO failure, such as a locked file, is reported as false rather than thrown.
                File.Delete(archivo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Cambia el nombre de un plano. Devuelve el nombre ya saneado o null si no se ha podido hacer.</summary>
        public static string Renombrar(string nombre, string nuevo)
        {
            string origen = Archivo(nombre);
            string destino = PlanoRules.NombreArchivo(nuevo);
            if (origen == null || destino.Length == 0)
            {
                return null;
            }
            // The original extension is kept, so a .vbuild stays a .vbuild and is still centred on
            // load.
            string nuevoArchivo = Path.Combine(Carpeta, destino + Path.GetExtension(origen));
            // The rename is refused if either format already uses the new name, so it never
            // overwrites a file or leaves one shadowing the other.
            if (File.Exists(nuevoArchivo) || Archivo(destino) != null)
            {
                return null;
            }
            try
            {
                File.Move(origen, nuevoArchivo);
                return destino;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Captura las piezas alrededor de un punto, relativas a él y con el giro aplicado.</summary>
        public static List<PiezaPlano> Capturar(Vector3 centro, float girarY, float radio)
        {
            // This passes the widest possible height bounds, for both below and above.
            return Capturar(centro, girarY, radio, float.MaxValue, float.MaxValue);
        }

        /// <summary>
        /// Igual que el anterior pero ignorando piezas fuera del rango de altura que se indique.
        /// </summary>
        public static List<PiezaPlano> Capturar(Vector3 centro, float girarY, float radio, float abajo, float arriba)
        {
            var todas = new List<Piece>();
            Piece.GetAllPiecesInRadius(centro, radio, todas);
            // El giro inverso: si el plano se ha pedido mirando a un lado, se guarda ya enderezado (así al colocarlo se
            // aplica el giro que toque y queda igual de orientado que lo miraste).
            Quaternion inversa = Quaternion.Inverse(Quaternion.Euler(0f, girarY, 0f));
            var piezas = new List<PiezaPlano>(todas.Count);
            // Capture stops at 4000 pieces. Anything past that, in whatever order
            // GetAllPiecesInRadius returns them, is left out without notice.
            for (int i = 0; i < todas.Count && piezas.Count < 4000; i++)
            {
                Piece pz = todas[i];
                // Guild shields are not captured, because placing with escudo creates a fresh one.
                if (pz == null || pz.GetComponent<EscudoGremio>() != null)
                {
                    continue;
                }
                // The offset from the centre is turned back by the player's yaw, and Y stays
                // relative to the centre's height.
                Vector3 rel = inversa * (pz.transform.position - centro);
                if (!PlanoRules.DentroAltura(rel.y, abajo, arriba))
                {
                    continue;
                }
                Quaternion rot = inversa * pz.transform.rotation;
                Vector3 sca = pz.transform.localScale;
                piezas.Add(new PiezaPlano
                {
                    Nombre = PlanoRules.LimpiarNombre(pz.gameObject.name),
                    Categoria = pz.m_category.ToString(),
                    Info = LeerTexto(pz),
                    Px = rel.x,
                    Py = rel.y,
                    Pz = rel.z,
                    Rx = rot.x,
                    Ry = rot.y,
                    Rz = rot.z,
                    Rw = rot.w,
                    // El escalado cambia la huella así que va guardado (al colocar se repite de la misma forma).
                    Sx = sca.x,
                    Sy = sca.y,
                    Sz = sca.z
                });
            }
            // Recentring is horizontal only, so heights keep their offset from the capture point.
            PlanoRules.CentrarHorizontal(piezas);
            return piezas;
        }

        /// <summary>Guarda un plano en disco. Devuelve la ruta o null si el nombre no es válido.</summary>
        public static string Guardar(string nombre, List<PiezaPlano> piezas, string autor)
        {
            string basico = PlanoRules.NombreArchivo(nombre);
            if (basico.Length == 0)
            {
                return null;
            }
            // This does nothing if the folder exists. WriteAllText then replaces a blueprint of
            // the same name without asking, and IO errors are not caught here.
            Directory.CreateDirectory(Carpeta);
            string archivo = Path.Combine(Carpeta, basico + ".blueprint");
            File.WriteAllText(archivo, PlanoRules.Escribir(piezas, basico, autor));
            return archivo;
        }

        /// <summary>
        /// Coloca el plano como lo pondría el jugador: crea cada pieza con su posición, rotación y dueño y le llama a
        /// OnPlaced para que se enganche con las de alrededor. Con escudo, las piezas se marcan del gremio y se pone un
        /// escudo alrededor. Devuelve cuántas piezas se han colocado.
        /// </summary>
        public static int Colocar(List<PiezaPlano> piezas, Vector3 centro, float girarY, bool escudo, bool inteligente, out int desconocidas)
        {
            // With a shield the owner is 0, which the overload below treats as no owner, so guild
            // pieces belong to no player.
            long creador = (!escudo && Player.m_localPlayer != null) ? Player.m_localPlayer.GetPlayerID() : 0L;
            return Colocar(piezas, centro, girarY, creador, escudo, inteligente, out desconocidas);
        }

        /// <summary>Igual, pero poniendo el dueño que digas: los NPC se construyen a sí mismos y ellos no tienen ese id.</summary>
        public static int Colocar(List<PiezaPlano> piezas, Vector3 centro, float girarY, long creador, bool escudo, bool inteligente, out int desconocidas)
        {
            return Colocar(piezas, centro, girarY, creador, escudo, inteligente, 0f, out desconocidas);
        }

        public static int Colocar(List<PiezaPlano> piezas, Vector3 centro, float girarY, long creador, bool escudo,
                                  bool inteligente, float subir, out int desconocidas)
        {
            // Calcular fills Lista and returns how many entries to build; unknown prefabs are
            // counted in desconocidas.
            int puestas = PlanoInteligente.Calcular(piezas, centro, girarY, inteligente, subir, Lista, out desconocidas);
            float radio = 0f;
            for (int i = 0; i < puestas; i++)
            {
                Colocacion ci = Lista[i];
                GameObject go = UnityEngine.Object.Instantiate(ci.Prefab, ci.Pos, ci.Rot);
                ZNetView znv = go.GetComponent<ZNetView>();
                // Scale is only touched when it differs from 1. It is also written to the ZDO, so
                // the size is stored with the object and not just on this client's transform.
                if (!Mathf.Approximately(ci.Esc.x, 1f) || !Mathf.Approximately(ci.Esc.y, 1f) || !Mathf.Approximately(ci.Esc.z, 1f))
                {
                    go.transform.localScale = ci.Esc;
                    if (znv != null && znv.IsValid())
                    {
                        znv.GetZDO().Set("scale", ci.Esc);
                    }
                }
                Piece pieza = go.GetComponent<Piece>();
                if (pieza != null)
                {
                    if (creador != 0)
                    {
                        PonerCreador(pieza, creador);
                    }
                    if (escudo)
                    {
                        // The piece is marked before OnPlaced, so it is already a guild piece when
                        // it hooks into its neighbours.
                        PiezaGremio.Marcar(pieza, centro);
                    }
                    // A failing piece is logged once and passed over; the rest of the plan is
                    // still built and counted.
                    try
                    {
                        pieza.OnPlaced();
                    }
                    catch (Exception ex)
                    {
                        AvisoUnaVez.Log("Planos.OnPlaced", ex);
                    }
                }
                // Todas las piezas, las de gremio también.
                WearNTear wear = go.GetComponent<WearNTear>();
                if (wear != null)
                {
                    try
                    {
                        wear.OnPlaced();
                    }
                    catch (Exception ex)
                    {
                        AvisoUnaVez.Log("Planos.WearNTear", ex);
                    }
                }
                // El texto de los carteles viaja aparte.
                if (!string.IsNullOrEmpty(ci.Info))
                {
                    PonerTexto(go, ci.Info);
                }
                // El radio de la huella, en horizontal.
                Vector3 relCentro = ci.Pos - centro;
                relCentro.y = 0f;
                radio = Mathf.Max(radio, relCentro.magnitude);
            }
            if (escudo)
            {
                // El escudo en el sitio libre del plano, puesto sobre el suelo.
                float mx, mz;
                PlanoRules.SitioLibre(piezas, out mx, out mz);
                // The free spot is in the plan's own frame, so it is turned by the same yaw before
                // being dropped to the ground.
                EscudoGremio.Crear(Suelo(centro + Quaternion.Euler(0f, girarY, 0f) * new Vector3(mx, 0f, mz)), EscudoRules.Radio(radio, 0f, 10f), centro);
            }
            return puestas;
        }

        /// <summary>Sin colocación inteligente.</summary>
        public static int Colocar(List<PiezaPlano> piezas, Vector3 origen, float girarY, bool escudo, out int desconocidas)
        {
            return Colocar(piezas, origen, girarY, escudo, false, out desconocidas);
        }

        // El método del dueño de la pieza, buscado por reflejo una sola vez.
        private static readonly MethodInfo MetodoCreador = AccessTools.Method(typeof(Piece), "SetCreator");

        private static void PonerCreador(Piece pz, long creador)
        {
            // If Piece has no SetCreator, pieces are left without an owner and nothing is logged.
            if (MetodoCreador == null)
            {
                return;
            }
            ParameterInfo[] pars = MetodoCreador.GetParameters();
            object[] args = new object[pars.Length];
            // The id goes in the first parameter, and any others get their type's default: 0,
            // false or null.
            args[0] = creador;
            for (int i = 1; i < pars.Length; i++)
            {
                args[i] = pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null;
            }
            try
            {
                MetodoCreador.Invoke(pz, args);
            }
            catch (Exception ex)
            {
                AvisoUnaVez.Log("Planos.Creador", ex);
            }
        }

        private static readonly MethodInfo SignGet = AccessTools.Method(typeof(Sign), "GetText");
        private static readonly MethodInfo SignSet = AccessTools.Method(typeof(Sign), "SetText", new Type[] { typeof(string) });

        /// <summary>Lo que pone un cartel, leído por reflejo.</summary>
        private static string LeerTexto(Piece p)
        {
            Sign s = p.GetComponent<Sign>();
            if (s == null || SignGet == null)
            {
                // Non-sign pieces store an empty Info, which Colocar skips, so only signs carry
                // text.
                return "";
            }
            try
            {
                return PlanoRules.TextoSeguro(SignGet.Invoke(s, null) as string);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>El mensaje de un cartel del plano: igual que si se le hubiera pegado con el martillo.</summary>
        private static void PonerTexto(GameObject go, string texto)
        {
            Sign s = go.GetComponent<Sign>();
            // A text that is just two double quotes is treated as empty and not written.
            if (s == null || SignSet == null || texto == "\"\"")
            {
                return;
            }
            try
            {
                SignSet.Invoke(s, new object[] { texto });
            }
            catch (Exception ex)
            {
                AvisoUnaVez.Log("Planos.Cartel", ex);
            }
        }

        /// <summary>Donde se coloca el plano y hacia dónde se gira, a partir de donde mira el jugador.</summary>
        public static Vector3 Destino(Player p, float radio, out float girarY, float giroExtra)
        {
            girarY = p.transform.eulerAngles.y + giroExtra;
            // For example, radius 10 puts the centre 13 m ahead, and small plans never land closer
            // than 5 m.
            Vector3 delante = p.transform.position + p.transform.forward * (Mathf.Max(2f, radio) + 3f);
            return Suelo(delante);
        }

        /// <summary>Altura del suelo donde está el punto, para que el plano no quede enterrado ni flote.</summary>
        public static Vector3 Suelo(Vector3 p)
        {
            RaycastHit hit;
            int mask = LayerMask.GetMask("terrain", "static_solid", "Default");
            // The ray starts 30 m above and runs 80 m down, so ground between 30 m above and 50 m
            // below is found. On a miss, the point is used unchanged.
            if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out hit, 80f, mask))
            {
                return hit.point;
            }
            return p;
        }
    }
}
