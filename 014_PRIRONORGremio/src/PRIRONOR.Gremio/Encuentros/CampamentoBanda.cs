using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Lo que hace cada bárbaro de una banda cuando no combate (spec encuentros). El líder decide la fase:
    /// al acampar prende una hoguera y, al volver a vagar, la apaga. Durante la acampada cada miembro se
    /// sienta en corro alrededor del fuego, lo mira y, pasado un rato, come una vez y se cura.
    /// </summary>
    public class CampamentoBanda : MonoBehaviour
    {
        /// <summary>Fase de la banda (0 vagar, 1 acampada).</summary>
        private static readonly int ZdoFase = "mt_banda_fase".GetStableHashCode();
        /// <summary>Hoguera prendida por el líder, que se apaga al dejar la acampada.</summary>
        private const string ZdoFogata = "mt_banda_fogata";
        /// <summary>Lugar del fuego alrededor del que se sienta la banda.</summary>
        private const string ZdoFuego = "mt_banda_fuego";
        /// <summary>Hora en que cambió de fase (segundos en mundo).</summary>
        private static readonly int ZdoDesde = "mt_banda_desde".GetStableHashCode();

        private const float Cada = 1f;
        private const float RadioCorro = 2.4f;
        private const float Llegar = 1.5f;
        private const float CuraComer = 0.25f;

        private ZNetView _nview;
        private BarbaroNomada _barbaro;
        private MonsterAI _ai;
        private Character _yo;
        private ZSyncAnimation _anim;
        private GameObject _punto;
        private bool _sentado;
        private bool _comido;
        /// <summary>Cuándo come este bárbaro una vez sentado junto al fuego.</summary>
        private float _comerEn = -1f;
        private float _siguiente;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _barbaro = GetComponent<BarbaroNomada>();
            _ai = GetComponent<MonsterAI>();
            _yo = GetComponent<Character>();
            _anim = GetComponent<ZSyncAnimation>();
            _siguiente = Time.time + Random.Range(0f, 1f);     // reparte las comprobaciones entre los miembros
        }

        private void OnDestroy()
        {
            if (_punto != null) Object.Destroy(_punto);
        }

        private void Update()
        {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _yo == null || _yo.IsDead() || _ai == null) return;

            // Sólo el líder decide la fase de la banda.
            if (_barbaro != null && _barbaro.EsLider) Decidir(_nview.GetZDO());

            ZDO plana = _barbaro != null && _barbaro.EsLider ? _nview.GetZDO() : ZdoLider();
            if (plana != null && plana.GetInt(ZdoFase, 0) == 1
                && !plana.GetVec3(ZdoFuego, Vector3.zero).Equals(Vector3.zero)) Acampar(plana.GetVec3(ZdoFuego, Vector3.zero));
            else Vagar();
        }

        /// <summary>La hoja de control de la banda, en el ZDO del líder; la de los otros se lee por su id.</summary>
        private ZDO ZdoLider()
        {
            ZDOID lid = BarbaroNomada.LiderDe(_nview.GetZDO());
            return !lid.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(lid) : null;
        }

        private void Decidir(ZDO zdo)
        {
            double ahora = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            int actual = zdo.GetInt(ZdoFase, 0);
            float desde = zdo.GetFloat(ZdoDesde, (float)ahora);
            if (!zdo.GetFloat(ZdoDesde, -1f).Equals(desde)) zdo.Set(ZdoDesde, desde);
            bool noche = EnvMan.instance != null && EnvMan.IsNight();

            // Con un enemigo a la vista no cambia de fase.
            if (_ai.GetTargetCreature() != null) return;

            int fase = EncuentrosRules.FaseBanda(actual, (float)(ahora - desde), noche);
            if (fase == actual) return;
            if (fase == 1)
            {
                GameObject fogata = FogatasNpc.Encender(transform.position + transform.forward * 2f);
                ZNetView fnv = fogata != null ? fogata.GetComponent<ZNetView>() : null;
                if (fnv == null || !fnv.IsValid()) return;
                zdo.Set(ZdoFogata, fnv.GetZDO().m_uid);
                zdo.Set(ZdoFuego, fogata.transform.position);
            }
            else
            {
                ZDOID idFogata = zdo.GetZDOID(ZdoFogata);
                if (!idFogata.IsNone() && ZNetScene.instance != null)
                    FogatasNpc.Apagar(ZNetScene.instance.FindInstance(idFogata));
                zdo.Set(ZdoFogata, ZDOID.None);
                zdo.Set(ZdoFuego, Vector3.zero);
            }
            zdo.Set(ZdoFase, fase);
            zdo.Set(ZdoDesde, (float)ahora);
        }

        private void Acampar(Vector3 fuego)
        {
            float ang = (Mathf.Abs(SemillaNpc.De(_nview.GetZDO())) % 360) * Mathf.Deg2Rad;
            Vector3 sitio = fuego + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * RadioCorro;
            if (_punto == null) _punto = new GameObject("MT_SitioBanda");
            _punto.transform.position = sitio;
            if (_ai.GetFollowTarget() != _punto) _ai.SetFollowTarget(_punto);

            bool atacando = _ai.GetTargetCreature() != null || _yo.InAttack();
            Vector3 a = sitio - transform.position; a.y = 0f;
            bool enSitio = a.sqrMagnitude < Llegar * Llegar;

            Sentar(enSitio && !atacando);
            if (!_sentado) return;

            Vector3 mira = fuego - transform.position; mira.y = 0f;                 // mira al fuego
            if (mira.sqrMagnitude > 0.01f) _yo.SetLookDir(mira.normalized, 0f);
            Comer();
        }

        private void Vagar()
        {
            Sentar(false);
            _comido = false;
            _comerEn = -1f;
            if (_punto != null && _ai.GetFollowTarget() == _punto) _ai.SetFollowTarget(null);
        }

        private void Sentar(bool si)
        {
            if (si == _sentado || _anim == null) return;
            _sentado = si;
            _anim.SetBool("emote_sit", si);
            if (!si) _anim.SetTrigger("emote_stop");
        }

        private void Comer()
        {
            if (_comido) return;
            if (_comerEn < 0f) { _comerEn = Time.time + Random.Range(8f, 30f); return; }
            if (Time.time < _comerEn) return;
            _comido = true;                                    // se come una vez por acampada
            Sentar(false);                                     // se levanta para comer
            _anim?.SetTrigger("eat");
            _yo.Heal(_yo.GetMaxHealth() * CuraComer, true);
        }
    }
}
