using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Ojos
{
    /// <summary>
    /// El efecto del Tercer ojo, que se lleva en la frente como abalorio.
    ///
    /// - Mientras el jugador local lo tiene equipado, se aplica el detector pasivo en
    ///   <see cref="Radio"/> metros.
    /// - La gema roja: para cada jugador que lleve el Tercer ojo se le cuelga de la cabeza una
    ///   gema roja y una luz roja, en todas las máquinas (se lee de VisEquipment).
    /// </summary>
    public class OjoFrente : MonoBehaviour
    {
        /// <summary>Radio del detector pasivo, en metros.</summary>
        public const float Radio = 35f;

        private float _siguiente;
        private readonly Dictionary<Player, GameObject> _gemas = new Dictionary<Player, GameObject>();

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != null && !p.IsDead() && Ojos.FrenteEquipado)
            {
                PRIRONOR.Core.Touki.TercerOjo.Pasivo(p, Radio);
            }

            if (Time.time < _siguiente)
            {
                return;
            }
            _siguiente = Time.time + 0.5f;

            foreach (Player jugador in Player.GetAllPlayers())
            {
                if (jugador == null)
                {
                    continue;
                }
                VisEquipment vis = jugador.GetComponent<VisEquipment>();
                bool lleva = vis != null && !jugador.IsDead() && Amuleto(vis) == Ojos.Frente;
                GameObject gema;
                _gemas.TryGetValue(jugador, out gema);

                if (lleva && gema == null)
                {
                    gema = Gema(jugador);
                    if (gema != null)
                    {
                        _gemas[jugador] = gema;
                    }
                }
                else if (!lleva && gema != null)
                {
                    UnityEngine.Object.Destroy(gema);
                    _gemas.Remove(jugador);
                }
            }

            // Barrido: quita las entradas de jugadores o gemas ya destruidos.
            _quitar.Clear();
            foreach (var par in _gemas)
            {
                if (par.Key == null || par.Value == null)
                {
                    _quitar.Add(par.Key);
                }
            }
            foreach (Player jugador in _quitar)
            {
                GameObject gema;
                if (_gemas.TryGetValue(jugador, out gema) && gema != null)
                {
                    UnityEngine.Object.Destroy(gema);
                }
                _gemas.Remove(jugador);
            }
        }

        /// <summary>Cuelga del hueso de la cabeza una gema roja pequeña y una luz roja.</summary>
        private static GameObject Gema(Player p)
        {
            VisEquipment vis = p.GetComponent<VisEquipment>();
            SkinnedMeshRenderer piel = vis != null ? vis.m_bodyModel : null;
            if (piel == null || piel.bones == null)
            {
                return null;
            }

            Transform cabeza = null;
            foreach (Transform hueso in piel.bones)
            {
                // Cabeza: "Head", o un nombre acabado en ":Head" o "_Head".
                if (hueso != null && (hueso.name == "Head" || hueso.name.EndsWith(":Head") || hueso.name.EndsWith("_Head")))
                {
                    cabeza = hueso;
                    break;
                }
            }
            if (cabeza == null)
            {
                return null;
            }

            // Un prisma triangular pequeño (6 vértices, 8 triángulos) sobre la frente.
            GameObject gema = new GameObject("MT_OjoFrente");
            gema.transform.SetParent(cabeza, false);
            gema.transform.localPosition = new Vector3(0f, 0.17f, 0.11f);
            gema.transform.localRotation = Quaternion.identity;

            gema.AddComponent<MeshFilter>().sharedMesh = Malla();
            MeshRenderer mr = gema.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Material();
            mr.shadowCastingMode = ShadowCastingMode.Off;

            // Luz roja de poco alcance.
            Light luz = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(gema.AddComponent<Light>());
            luz.color = new Color(1f, 0.15f, 0.1f);
            luz.range = 0.6f;
            luz.intensity = 1.2f;
            return gema;
        }

        private static Mesh _malla;
        private static Material _mat;

        /// <summary>
        /// Prisma triangular de 0,036 de ancho y 0,006 de fondo, con la punta hacia abajo.
        /// </summary>
        private static Mesh Malla()
        {
            if (_malla != null)
            {
                return _malla;
            }

            var vertices = new Vector3[]
            {
                new Vector3(-0.018f, 0.0108f, 0f), new Vector3(0.018f, 0.0108f, 0f), new Vector3(0f, -0.018f, 0f),
                new Vector3(-0.018f, 0.0108f, 0.006f), new Vector3(0.018f, 0.0108f, 0.006f), new Vector3(0f, -0.018f, 0.006f),
            };
            var indices = new int[]
            {
                3, 5, 4, 0, 1, 2, 0, 3, 4, 0, 4, 1, 1, 4, 5, 1, 5, 2, 2, 5, 3, 2, 3, 0,
            };
            _malla = new Mesh { name = "MT_GemaFrente" };
            _malla.vertices = vertices;
            _malla.triangles = indices;
            _malla.RecalculateNormals();
            _malla.RecalculateBounds();
            return _malla;
        }

        /// <summary>
        /// Material propio: Standard, rojo y con emisión roja; Sprites/Default si no hay Standard.
        /// </summary>
        private static Material Material()
        {
            if (_mat != null)
            {
                return _mat;
            }

            _mat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"))
            {
                color = new Color(0.85f, 0.05f, 0.05f),
            };
            if (_mat.HasProperty("_EmissionColor"))
            {
                _mat.EnableKeyword("_EMISSION");
                _mat.SetColor("_EmissionColor", new Color(1.6f, 0.12f, 0.08f));
            }
            if (_mat.HasProperty("_Glossiness"))
            {
                _mat.SetFloat("_Glossiness", 0.9f);
            }
            return _mat;
        }

        // Acceso a VisEquipment.m_trinketItem, que es privado.
        private static readonly AccessTools.FieldRef<VisEquipment, string> Amuleto =
            HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, string>("m_trinketItem");

        private readonly List<Player> _quitar = new List<Player>();
    }
}
