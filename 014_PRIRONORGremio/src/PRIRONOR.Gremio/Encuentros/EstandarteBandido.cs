/*
 * Sits on a bandit stronghold's banner and, about every 5 s on the ZDO owner, keeps the stronghold
 * occupied. Occupying spawns a warlord and his troops in a ring around the banner, records the
 * warlord's ZDO id, and stocks a chest. All state lives in the banner's ZDO: an occupied flag, a
 * conquest timestamp, the warlord id and the chest id. When the warlord's ZDO disappears, the flag
 * clears and the conquest time is stamped. A later tick then reoccupies once
 * FortalezaRules.Reocupar allows it. A conquest time of 0 means the stronghold was never taken,
 * and it is occupied at once.
 */
using System.Collections.Generic;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Vive en la guarida: la ocupa con su caudillo y su tropa y llena el cofre;
    /// muerto el caudillo, pasados unos días y sin nadie cerca, otra banda la vuelve a tomar.
    /// </summary>
    public class EstandarteBandido : MonoBehaviour
    {
        /// <summary>
        /// Selects the troop count, the coin amount and the number of gems through FortalezaRules.
        /// </summary>
        public FortalezaRules.Tipo Tipo;

        private const float Cada = 5f;
        private const float RadioRecuento = 35f;
        private const float SeparacionCofre = 1.8f;

        private const string ZdoCaudillo = "mt_bandidos_caudillo";
        private const string ZdoCofre = "mt_bandidos_cofre";
        private const string PrefabCofre = "piece_chest_wood";

        /// <summary>
        /// The keys are hashed once. The warlord and chest keys are passed to the ZDO as plain
        /// strings instead.
        /// </summary>
        private static readonly int ZdoOcupada = "mt_bandidos_ocupada".GetStableHashCode();
        private static readonly int ZdoConquista = "mt_bandidos_conquista".GetStableHashCode();

        private ZNetView _nview;
        private float _siguiente;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // A random first delay of 1 to 5 s spreads out banners that load at the same time.
            _siguiente = Time.time + Random.Range(1f, 5f);
        }

        private void Update()
        {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;

            // Only the owner acts, so in multiplayer a single peer spawns the garrison and writes
            // the ZDO.
            if (!ConfigEncuentros.GuaridasActivas.Value || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            if (ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null || WorldGenerator.instance == null) return;

            ZDO zdo = _nview.GetZDO();
            double ahora = ZNet.instance.GetTimeSeconds();

            if (zdo.GetBool(ZdoOcupada, false))
            {
                // While the warlord is alive nothing happens; losing troops alone does not trigger
                // a refill.
                if (CaudilloVivo(zdo)) return;

                zdo.Set(ZdoOcupada, false);
                // Max(1, …) keeps the stamp nonzero, because 0 means "never conquered" and would
                // cause immediate reoccupation.
                zdo.Set(ZdoConquista, System.Math.Max(1L, (long)ahora));
                Debug.Log("[PRIRONOR.Gremio] Guarida de bandidos conquistada en " + transform.position.ToString("0") + ".");
                return;
            }

            long conquistada = zdo.GetLong(ZdoConquista, 0L);
            // When conquistada is 0, the || short-circuits, so Reocupar and AlguienCerca are not
            // evaluated.
            if (conquistada == 0L || FortalezaRules.Reocupar(ahora, conquistada,
                ConfigEncuentros.DiasReocupar.Value, DuracionDia, AlguienCerca()))
            {
                Ocupar(zdo);
            }
        }

        private static float DuracionDia
        {
            // Falls back to 1800 s when no EnvMan exists.
            get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; }
        }

        private static bool CaudilloVivo(ZDO zdo)
        {
            ZDOID uid = zdo.GetZDOID(ZdoCaudillo);
            // The warlord counts as alive exactly as long as ZDOMan still holds his ZDO.
            return !uid.IsNone() && ZDOMan.instance.GetZDO(uid) != null;
        }

        private bool AlguienCerca()
        {
            float r2 = FortalezaRules.RadioJugadorCerca * FortalezaRules.RadioJugadorCerca;

            Player local = Player.m_localPlayer;
            if (local != null && (local.transform.position - transform.position).sqrMagnitude < r2) return true;

            // Peers are checked by their reference positions, which covers players other than the
            // local one.
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                if (peers[i] != null && (peers[i].m_refPos - transform.position).sqrMagnitude < r2) return true;
            }

            return false;
        }

        private void Ocupar(ZDO zdo)
        {
            // A biome with no rank (-1) is treated as rank 1.
            int bioma = EncuentrosRules.RangoBioma((int)WorldGenerator.instance.GetBiome(transform.position));
            if (bioma < 0) bioma = 1;

            int tropa = FortalezaRules.Tropa(Tipo);
            // The warlord takes index 0 and the troops take 1 to tropa, which splits the ring
            // evenly. For example, a camp has 3 troops, giving 4 places at 0°, 90°, 180° and 270°
            // on the 6 m ring.
            int total = tropa + 1;

            GameObject caudillo = Crear("MT_CaudilloBandido", 0, total);
            // If the warlord cannot spawn, nothing else is created and the flag stays false, so
            // the next tick tries again.
            if (caudillo == null) return;

            BarbaroNomada.Fijar(caudillo, FortalezaRules.RangoEquipoCaudillo(bioma),
                FortalezaRules.NivelCaudillo, ZDOID.None);
            zdo.Set(ZdoCaudillo, caudillo.GetComponent<ZNetView>().GetZDO().m_uid);

            // The count starts from the troops still alive. For example, a fortress needs 5; with
            // 2 alive, only indices 3 to 5 spawn.
            for (int i = TropaViva(); i < tropa; i++)
            {
                GameObject hombre = Crear("MT_BarbaroNomada", i + 1, total);
                if (hombre != null)
                {
                    BarbaroNomada.Fijar(hombre, EncuentrosRules.RangoMiembro(bioma, Random.value),
                        EncuentrosRules.Nivel(false, Random.value), ZDOID.None);
                }
            }

            LlenarCofre(zdo, bioma);
            zdo.Set(ZdoOcupada, true);
            Debug.Log("[PRIRONOR.Gremio] Guarida de bandidos (" + Tipo + ") ocupada en " + transform.position.ToString("0") + ".");
        }

        private GameObject Crear(string prefabNombre, int indice, int total)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefabNombre);
            if (pf == null) return null;

            FortalezaRules.Sitio(indice, total, out float dx, out float dz);
            // The offset is rotated by the banner's rotation, so the ring turns with the
            // stronghold.
            Vector3 pos = transform.position + transform.rotation * new Vector3(dx, 0f, dz);
            // With no ground found, the spawn is skipped and null is returned.
            if (!PlanoInteligente.Suelo(pos, out float suelo)) return null;
            pos.y = suelo + 0.2f;

            GameObject go = Instantiate(pf, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            // Records the banner position as the member's home, which TropaViva matches later.
            GuarnicionBandida.Fijar(go, transform.position);
            return go;
        }

        private int TropaViva()
        {
            int vivos = 0;
            Vector3 suya = transform.position;
            const float r2 = RadioRecuento * RadioRecuento;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || (c.transform.position - suya).sqrMagnitude > r2) continue;
                GuarnicionBandida g = c.GetComponent<GuarnicionBandida>();
                // Counts only loaded, living characters within 35 m whose home is within 1 m of
                // this banner, leaving out warlords.
                if (g != null && c.GetComponent<CaudilloBandido>() == null && (g.Casa - suya).sqrMagnitude < 1f)
                {
                    vivos++;
                }
            }

            return vivos;
        }

        private void LlenarCofre(ZDO zdo, int rangoBioma)
        {
            // When no instance is found for the stored id, a new chest is placed 1.8 m to the
            // banner's right.
            GameObject cofre = ZNetScene.instance.FindInstance(zdo.GetZDOID(ZdoCofre));
            if (cofre == null)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(PrefabCofre);
                Vector3 donde = transform.position + transform.right * SeparacionCofre;
                if (pf == null || !PlanoInteligente.Suelo(donde, out float suelo)) return;
                donde.y = suelo;
                cofre = Instantiate(pf, donde, transform.rotation);

                ZNetView view = cofre.GetComponent<ZNetView>();
                // The id is stored only when the chest has a valid ZNetView; otherwise the next
                // occupation looks for the chest again.
                if (view != null && view.IsValid()) zdo.Set(ZdoCofre, view.GetZDO().m_uid);
            }

            Inventory inv = cofre.GetComponent<Container>()?.GetInventory();
            // Only an empty chest is stocked. For example, a fortress at rank 1 gets 120 × 2 = 240
            // coins plus 3 gems.
            if (inv == null || inv.NrOfItems() > 0 || ObjectDB.instance == null) return;

            Meter(inv, "Coins", FortalezaRules.OroBotin(Tipo, rangoBioma));
            for (int i = 0; i < FortalezaRules.Tesoros(Tipo); i++)
            {
                Meter(inv, FortalezaRules.Tesoro(rangoBioma, Random.value), 1);
            }
        }

        private static void Meter(Inventory inv, string objeto, int cantidad)
        {
            GameObject pf = ObjectDB.instance.GetItemPrefab(objeto);
            // An unknown item name or a count of 0 adds nothing.
            if (pf != null && cantidad > 0) inv.AddItem(pf, cantidad);
        }
    }
}
