using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>Miembro de una banda de bárbaros (spec encuentros): guarda en el ZDO su rango y su líder,
    /// ajusta con el rango su equipo y su combate, y las tropas siguen al líder.</summary>
    public class BarbaroNomada : MonoBehaviour
    {
        /// <summary>ZDO persistente del rango en la banda.</summary>
        private static readonly int ZdoRango = "mt_barbaro_rango".GetStableHashCode();
        /// <summary>ZDO del líder de la banda, para que las tropas sepan a quién seguir.</summary>
        private const string ZdoLider = "mt_barbaro_lider";
        private const float Cada = 3f;

        public bool EsLider;

        private ZNetView _nview;
        private float _siguiente;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Aplicar();
        }

        /// <summary>Adopta el rango que lleve el ZDO: el que nace en la banda y el que se carga de nuevo.</summary>
        public void Aplicar()
        {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            int rango = zdo != null ? zdo.GetInt(ZdoRango, -1) : -1;

            MochilaNpc mochila = GetComponent<MochilaNpc>();
            if (rango >= 0 && mochila != null)
                mochila.TierFijo = EncuentrosRules.EquipoDeRango[Mathf.Clamp(rango, 0, EncuentrosRules.EquipoDeRango.Length - 1)];

            CombateNpc combate = GetComponent<CombateNpc>();
            if (rango < 0 || combate == null) return;
            // El caudillo de una fortaleza lleva su propio rango y rol (spec fortaleza).
            bool caudillo = GetComponent<CaudilloBandido>() != null;
            combate.RangoFijo = caudillo ? 6 : rango;
            combate.RolFijo = caudillo ? FortalezaRules.RolCaudillo(zdo.m_uid.GetHashCode()) : -1;
        }

        /// <summary>El líder, o <see cref="ZDOID.None"/> si el ZDO no lo conoce.</summary>
        public static ZDOID LiderDe(ZDO zdo)
        {
            if (zdo == null) return ZDOID.None;
            return zdo.GetZDOID(ZdoLider);
        }

        /// <summary>Deja fijados rango, líder, nivel y pertrechos de un bárbaro recién creado.</summary>
        public static void Fijar(GameObject go, int rango, int nivel, ZDOID lider)
        {
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO zdo = nv.GetZDO();
            zdo.Set(ZdoRango, rango);
            if (!lider.IsNone()) zdo.Set(ZdoLider, lider);
            go.GetComponent<Character>()?.SetLevel(nivel);
            BarbaroNomada bn = go.GetComponent<BarbaroNomada>();
            if (bn != null) bn.Aplicar();
            go.GetComponent<MochilaNpc>()?.Equipar();
        }

        private void Update()
        {
            if (EsLider || Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai == null || ai.GetFollowTarget() != null) return;                  // ya sigue a alguien
            ZDOID idLider = _nview.GetZDO().GetZDOID(ZdoLider);
            if (idLider.IsNone() || ZNetScene.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(idLider);
            if (go != null) ai.SetFollowTarget(go);
        }
    }
}
