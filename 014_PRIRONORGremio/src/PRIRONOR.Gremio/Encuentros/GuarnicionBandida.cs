using static PRIRONOR.Core.Campos;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>Beads-3 nivel 2: los bandidos de una guarida defienden su recinto.</summary>
    public class GuarnicionBandida : MonoBehaviour
    {
        private const float Cada = 1f;

        private static readonly int ZdoCasa = "mt_bandido_casa".GetStableHashCode();

        private ZNetView _nview;
        private MonsterAI _ai;
        private GameObject _puesto;
        private float _siguiente;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _siguiente = Time.time + UnityEngine.Random.Range(0f, Cada);
        }

        private void OnDestroy()
        {
            if (_puesto != null)
            {
                Destroy(_puesto);
            }
        }

        /// <summary>Guarda en el bandido el punto de su casa.</summary>
        public static void Fijar(GameObject go, Vector3 casa)
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid())
            {
                nv.GetZDO().Set(ZdoCasa, casa);
            }
        }

        /// <summary>Punto de la casa; cero si el bandido no la tiene (la IA no interviene).</summary>
        public Vector3 Casa => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetVec3(ZdoCasa, Vector3.zero) : Vector3.zero;

        private void Update()
        {
            if (Time.time < _siguiente)
            {
                return;
            }
            _siguiente = Time.time + Cada;
            if (_ai == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            Vector3 casa = Casa;
            if (casa == Vector3.zero)
            {
                return;
            }
            Character objetivo = _ai.GetTargetCreature();
            const float Recinto = 24f;
            if (objetivo != null && (objetivo.transform.position - casa).sqrMagnitude > Recinto * Recinto)
            {
                ObjetivoIA.Invoke(_ai) = null;
                objetivo = null;
            }
            if (_puesto == null)
            {
                _puesto = new GameObject("MT_PuestoBandido");
                // El puesto vive solo en este peer: un punto del anillo de 6 m alrededor de la casa.
                float angulo = Mathf.Abs(_nview.GetZDO().m_uid.GetHashCode()) % 360 * Mathf.Deg2Rad;
                _puesto.transform.position = casa + new Vector3(Mathf.Sin(angulo), 0f, Mathf.Cos(angulo)) * 6f;
            }
            if (objetivo == null && _ai.GetFollowTarget() != _puesto)
            {
                _ai.SetFollowTarget(_puesto);
            }
        }
    }
}
