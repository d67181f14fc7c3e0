/*
 * Every five seconds, the network owner of each living companion that is in a group and follows no
 * leader does three things: it gathers the free members of its group that are nearby, handles its
 * own meal while camped, and either claims leadership or, if it is the leader, runs the phase
 * decision. Leadership goes to the lowest ZDO id present. The leader asks EncuentrosRules for the
 * next phase, using calm time, arrival, a nearby tagged location and night. On a change, the
 * leader re-anchors every member, lights or puts out a campfire, and writes the new phase into
 * each member's ZDO. Group, leader flag, phase, destination and campfire id live in ZDOs, while
 * timers and the visited ring are local to each instance.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Beads-4: los acompañantes de un grupo de misión recorren el mundo por su cuenta.
    /// Cada pocos segundos reúnen a los miembros cercanos; el líder decide la fase
    /// (viaje, aldea o campamento) y traspasa el ancla a todos.
    /// </summary>
    public class GrupoMision : MonoBehaviour
    {
        /// <summary>
        /// Destination and campfire keys are passed to the ZDO as strings, while the other three
        /// keys are hashed once below.
        /// </summary>
        private const string ZdoDestino = "mt_grupo_destino";
        private const string ZdoFogata = "mt_grupo_fogata";
        /// <summary>
        /// Seconds between two checks of the group logic.
        /// </summary>
        private const float Cada = 5f;
        /// <summary>
        /// Only characters within this many units of this agent count as present members.
        /// </summary>
        private const float RadioGrupo = 80f;
        /// <summary>
        /// Used two ways: as the enemy search radius around the anchor, and as the largest distance
        /// at which a location still counts as "a place here" for the phase rules.
        /// </summary>
        private const float RadioEnemigos = 30f;
        private const float RadioAldea = 25f;
        /// <summary>
        /// Anchor radius used both while travelling and while camped around the fire.
        /// </summary>
        private const float RadioViaje = 8f;
        /// <summary>
        /// Fraction of max health restored by the meal; an agent with 200 max health heals 50.
        /// </summary>
        private const float CuraComer = 0.25f;

        private static readonly int ZdoGrupo = "mt_grupo_mision".GetStableHashCode();
        private static readonly int ZdoLider = "mt_grupo_lider".GetStableHashCode();
        private static readonly int ZdoFase = "mt_grupo_fase".GetStableHashCode();

        private ZNetView _nview;
        private CompaneroNpc _comp;
        private Character _yo;
        private OcioNpc _ocio;
        /// <summary>
        /// The component is fetched lazily and cached; if it is absent, the lookup repeats on every
        /// access and yields null.
        /// </summary>
        private OcioNpc Ocio => _ocio != null ? _ocio : (_ocio = GetComponent<OcioNpc>());
        private ZSyncAnimation _anim;
        /// <summary>
        /// A value of -1 means no meal time has been scheduled for the current camp.
        /// </summary>
        private float _comerEn = -1f;
        private float _siguiente;
        private float _calmaDesde;
        private bool _comido;
        /// <summary>
        /// Rebuilt on every tick by Miembros, and it includes this agent itself, since its own
        /// Character passes every filter.
        /// </summary>
        private readonly List<GrupoMision> _miembros = new List<GrupoMision>(4);
        /// <summary>
        /// Holds at most four earlier anchors; locations within 30 units of any of them are skipped
        /// when choosing a place.
        /// </summary>
        private readonly List<Vector3> _visitadas = new List<Vector3>(4);

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _comp = GetComponent<CompaneroNpc>();
            _yo = GetComponent<Character>();
            _anim = GetComponent<ZSyncAnimation>();
            // The random first delay of 1 to 5 seconds staggers the ticks of agents spawned
            // together.
            _siguiente = Time.time + UnityEngine.Random.Range(1f, Cada);
            _calmaDesde = Time.time;
        }

        /// <summary>
        /// When the net view is missing or invalid, the properties below fall back to 0 or false.
        /// </summary>
        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        private int Grupo => Zdo?.GetInt(ZdoGrupo, 0) ?? 0;
        private bool EsLider => Zdo?.GetBool(ZdoLider, false) ?? false;
        private int Fase => Zdo?.GetInt(ZdoFase, 0) ?? 0;

        /// <summary>true si el agente está en un grupo de misión.</summary>
        public static bool EsDeMision(GameObject go)
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZdoGrupo, 0) != 0;
        }

        /// <summary>Marca al agente como líder de su grupo.</summary>
        public static void MarcarLider(ZNetView nv)
        {
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set(ZdoLider, true);
            }
        }

        private void Update()
        {
            if (Time.time < _siguiente)
            {
                return;
            }
            // The next tick is scheduled before the guards, so even an early return waits a full
            // interval.
            _siguiente = Time.time + Cada;
            if (_comp == null || _yo == null || _yo.IsDead() || Zdo == null || !_nview.IsOwner())
            {
                return;
            }
            int grupo = Grupo;
            if (grupo == 0 || _comp.LiderId != 0L)
            {
                return; // sin grupo, o siguiendo a un líder
            }
            // Must run first, because HayLider, TomarMando, Decidir and the re-anchoring all read
            // the list it fills.
            Miembros(grupo);
            // Runs on every free member, not only the leader, so each agent eats on its own random
            // timer.
            Comer();
            if (!EsLider)
            {
                // El líder fijo es el de menor id de los presentes: si de repente no hay
                // ninguno (él tiene el ZDO lejano), el más bajo toma el mando.
                if (!HayLider())
                {
                    TomarMando();
                }
                return;
            }
            Decidir();
        }

        /// <summary>Reúne los miembros cercanos y libres del grupo, incluido este.</summary>
        private void Miembros(int grupo)
        {
            _miembros.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Squared distances are compared to avoid a square root, so 80 units becomes 6400.
                if (c == null || c.IsDead() || (c.transform.position - transform.position).sqrMagnitude > RadioGrupo * RadioGrupo)
                {
                    continue;
                }
                GrupoMision gm = c.GetComponent<GrupoMision>();
                // Applies the same test as Update: same group and no leader being followed.
                if (gm != null && gm.Grupo == grupo && gm._comp != null && gm._comp.LiderId == 0L)
                {
                    _miembros.Add(gm);
                }
            }
        }

        private bool HayLider()
        {
            for (int i = 0; i < _miembros.Count; i++)
            {
                if (_miembros[i].EsLider)
                {
                    return true;
                }
            }
            return false;
        }

        private void TomarMando()
        {
            // Ids are compared first by UserID, then by ID. With (5,12) and (5,9) present, the
            // agent with 12 returns and the one with 9 marks itself leader; its own entry never
            // triggers the return.
            ZDOID yo = Zdo.m_uid;
            for (int i = 0; i < _miembros.Count; i++)
            {
                ZDOID otro = _miembros[i].Zdo.m_uid;
                if (otro.UserID < yo.UserID || (otro.UserID == yo.UserID && otro.ID < yo.ID))
                {
                    return; // otro tiene menor id: él manda
                }
            }
            MarcarLider(_nview);
        }

        // Cena: una sola vez por fase de descanso, 10-35 s después de acampar,
        // con la animación vanilla de comer y un cuarto de la vida.
        private void Comer()
        {
            // Leaving camp clears the meal state, so the next camp schedules a fresh meal.
            if (Fase != (int)EncuentrosRules.Fase.Acampado)
            {
                _comido = false;
                _comerEn = -1f;
                return;
            }
            if (_comido)
            {
                return;
            }
            // The first camped tick only schedules the meal. Because ticks come every 5 s, the
            // meal happens on the first tick at or after the scheduled time.
            if (_comerEn < 0f)
            {
                _comerEn = Time.time + UnityEngine.Random.Range(10f, 35f);
                return;
            }
            if (Time.time < _comerEn)
            {
                return;
            }
            _comido = true;
            _anim?.SetTrigger("eat");
            _yo.Heal(_yo.GetMaxHealth() * CuraComer, true);
        }

        private void Decidir()
        {
            ZDO z = Zdo;
            int fase = Fase;
            // If no destination is stored yet, the current anchor is used as the destination.
            Vector3 destino = z.GetVec3(ZdoDestino, _comp.Ancla);
            // Any fight restarts the calm clock, so the calm time passed to the rules counts from
            // the last fight.
            if (HayPelea(_comp.Ancla))
            {
                _calmaDesde = Time.time;
            }
            float calma = Time.time - _calmaDesde;
            // Only horizontal (XZ) distance counts; arrival means being under 12 units from the
            // destination.
            Vector2 fl = new Vector2(transform.position.x - destino.x, transform.position.z - destino.z);
            bool alLlegar = fl.magnitude < 12f;
            Vector3 cerca;
            // Searches at most 30 units from the destination for a tagged location that has not
            // been visited yet.
            bool haySitio = ElegirAldea(destino, 0f, RadioEnemigos, out cerca);
            bool noche = EnvMan.instance != null && EnvMan.IsNight();
            int siguiente = EncuentrosRules.SiguienteFase(fase, calma, alLlegar, haySitio, noche);
            if (siguiente == fase)
            {
                return;
            }
            // The camp is broken before new anchors are set, so members stop resting and the fire
            // goes out first.
            if (fase == (int)EncuentrosRules.Fase.Acampado)
            {
                LevantarCampamento();
            }
            if (siguiente == (int)EncuentrosRules.Fase.Viaje)
            {
                // Removes the oldest entries before adding, so the ring never holds more than
                // four.
                while (_visitadas.Count >= 4)
                {
                    _visitadas.RemoveAt(0);
                }
                _visitadas.Add(_comp.Ancla); // la de salida, también (anillo de 4: barato buscar)
                // Because the departure anchor is already in the ring, the place just left cannot
                // be chosen again.
                destino = SiguienteDestino();
                z.Set(ZdoDestino, destino);
                Anclar(destino, RadioViaje);
            }
            else if (siguiente == (int)EncuentrosRules.Fase.Acampado)
            {
                Acampar();
            }
            else
            {
                Anclar(destino, RadioAldea);
            }
            _calmaDesde = Time.time;
            // Members read the phase from their own ZDO in Comer, which is why each one gets it
            // written here.
            for (int i = 0; i < _miembros.Count; i++)
            {
                _miembros[i].Zdo?.Set(ZdoFase, siguiente);
            }
            z.Set(ZdoFase, siguiente);
        }

        private void Acampar()
        {
            // The fire is placed 2 units in front of the leader.
            Vector3 sitio = transform.position + transform.forward * 2f;
            GameObject fogata = FogatasNpc.Encender(sitio);
            ZNetView nv = fogata != null ? fogata.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid())
            {
                // The fire's id is kept in the ZDO so LevantarCampamento can find the fire later.
                Zdo.Set(ZdoFogata, nv.GetZDO().m_uid);
            }
            Anclar(sitio, RadioViaje);
            for (int i = 0; i < _miembros.Count; i++)
            {
                _miembros[i].Ocio?.Descansar(true);
            }
        }

        private void LevantarCampamento()
        {
            for (int i = 0; i < _miembros.Count; i++)
            {
                _miembros[i].Ocio?.Descansar(false);
            }
            // When no id is stored the lookup is skipped, and the key is reset afterwards either
            // way.
            ZDOID fogata = Zdo.GetZDOID(ZdoFogata);
            if (!fogata.IsNone() && ZNetScene.instance != null)
            {
                FogatasNpc.Apagar(ZNetScene.instance.FindInstance(fogata));
            }
            Zdo.Set(ZdoFogata, ZDOID.None);
        }

        private bool HayPelea(Vector3 punto)
        {
            for (int i = 0; i < _miembros.Count; i++)
            {
                // A member that has a target counts as a fight no matter where it is.
                MonsterAI m = _miembros[i].GetComponent<MonsterAI>();
                if (m != null && m.GetTargetCreature() != null)
                {
                    return true;
                }
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                // Counts any living enemy within 30 units of the point, unless Presas.Ignorar
                // excludes it.
                if (c != null && !c.IsDead() && BaseAI.IsEnemy(_yo, c) && !Presas.Ignorar(_yo, c) && (c.transform.position - punto).sqrMagnitude < RadioEnemigos * RadioEnemigos)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the nearest location whose prefab name matches a comma-separated configured tag,
        /// within [min, max] horizontal distance and not visited; otherwise aldea stays equal to
        /// desde. With candidates at 50 and 90 units and a range of 40 to 400, the one at 50 wins.
        /// </summary>
        private bool ElegirAldea(Vector3 desde, float min, float max, out Vector3 aldea)
        {
            aldea = desde;
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            // The configured tag list is split again on every call.
            string[] tags = ConfigEncuentros.Lugares.Value.Split(',');
            float mejor = float.MaxValue;
            foreach (ZoneSystem.LocationInstance inst in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (inst.m_location == null || !EncuentrosRules.Coincide(inst.m_location.m_prefabName, tags))
                {
                    continue;
                }
                float d = new Vector2(inst.m_position.x - desde.x, inst.m_position.z - desde.z).magnitude;
                if (d < min || d > max || d >= mejor || Visitada(inst.m_position))
                {
                    continue;
                }
                mejor = d;
                aldea = inst.m_position;
            }
            // True only when at least one candidate passed every filter.
            return mejor < float.MaxValue;
        }

        private bool Visitada(Vector3 p)
        {
            for (int i = 0; i < _visitadas.Count; i++)
            {
                if ((_visitadas[i] - p).sqrMagnitude < 30f * 30f)
                {
                    return true;
                }
            }
            return false;
        }

        private Vector3 SiguienteDestino()
        {
            // First choice is an unvisited tagged location 40 to 400 units away.
            if (ElegirAldea(transform.position, 40f, 400f, out Vector3 aldea))
            {
                return aldea;
            }
            // Otherwise it tries up to eight random points 60 to 120 units away, keeping the first
            // one that is not ocean and lies at least 1.5 units above water level.
            for (int i = 0; i < 8; i++)
            {
                Vector3 tiro = transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * (Vector3.forward * UnityEngine.Random.Range(60f, 120f));
                if (WorldGenerator.instance == null || ZoneSystem.instance == null)
                {
                    break;
                }
                if ((int)WorldGenerator.instance.GetBiome(tiro.x, tiro.z) != (int)Heightmap.Biome.Ocean)
                {
                    float y = WorldGenerator.instance.GetHeight(tiro.x, tiro.z);
                    if (y >= ZoneSystem.instance.m_waterLevel + 1.5f)
                    {
                        tiro.y = y;
                        return tiro;
                    }
                }
            }
            return transform.position; // sin sitio tras ocho tiros: no se mueve
        }

        private void Anclar(Vector3 punto, float radio)
        {
            for (int i = 0; i < _miembros.Count; i++)
            {
                // Each member gets its own offset from its index and the member count, so members
                // spread around the point instead of stacking on it.
                EncuentrosRules.Hueco(i, _miembros.Count, out float dx, out float dz);
                CompaneroNpc c = _miembros[i]._comp;
                c.Anclar(punto + new Vector3(dx, 0f, dz));
                c.RadioAncla = radio;
            }
        }
    }
}
