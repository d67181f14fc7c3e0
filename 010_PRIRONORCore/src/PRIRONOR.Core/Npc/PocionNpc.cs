using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// El compañero bebe hidromiel de curación cuando su salud baja del umbral. Aplica el efecto de consumo del propio objeto, el mismo que recibe un jugador al beberlo.
    /// </summary>
    public class PocionNpc : MonoBehaviour
    {
        private const float Revisar = 0.5f;
        private CompaneroNpc _comp;
        private Character _c;
        private ZNetView _view;
        private float _siguiente;
        private float _listo;
        private float _reponerEn;
        private int _bebidosSinLider;

        private void Awake()
        {
            _comp = GetComponent<CompaneroNpc>();
            _c = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            float ahora = Time.time;
            if (ahora < _siguiente) return;
            _siguiente = ahora + Revisar;
            if (_c == null || _comp == null || _view == null || !_view.IsValid() || !_view.IsOwner() || _c.IsDead()) return;

            if (_bebidosSinLider > 0 && ahora >= _reponerEn) _bebidosSinLider = 0;

            bool conLider = _comp.LiderId != 0;

            float umbral = CombateNpc.UmbralPocion(_c, PocionRules.Umbral);
            if (!PocionRules.QuedanTragos(conLider, _bebidosSinLider) || !PocionRules.Beber(_c.GetHealthPercentage(), umbral, ahora, _listo))
                return;

            StatusEffect se = Efecto(PocionRules.Hidromiel(Companeros.TierMundo()));
            if (se == null) return;

            _listo = ahora + PocionRules.Espera;
            if (!conLider && _bebidosSinLider++ == 0) _reponerEn = ahora + PocionRules.ReponerSinLider;
            _c.GetSEMan().AddStatusEffect(se, true);
        }

        /// <summary>El efecto que beber sirve: el del item, el mismo objeto que da un jugador. Nulo si el item no existe en este mundo.</summary>
        private static StatusEffect Efecto(string objeto)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(objeto) : null;
            ItemDrop it = go != null ? go.GetComponent<ItemDrop>() : null;
            return it != null ? it.m_itemData.m_shared.m_consumeStatusEffect : null;
        }
    }
}
