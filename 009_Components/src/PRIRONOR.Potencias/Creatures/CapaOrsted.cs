using UnityEngine;

namespace PRIRONOR.Potencias.Creatures
{
    /// <summary>
    /// La capa de Orsted: la lleva siempre puesta. Si algo se la quita (un golpe que desequipa,
    /// un cambio de ropa), vuelve a ponerse la capa que lleve en el inventario.
    /// </summary>
    public class CapaOrsted : MonoBehaviour
    {
        public const float Cada = 2f;
        private Humanoid _humanoide;
        private float _siguiente;

        private void Awake() => _humanoide = GetComponent<Humanoid>();

        private void Update()
        {
            // Checks run every 2 s, not every frame.
            if (_humanoide == null || Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            if (_humanoide.IsDead() || _humanoide.GetInventory() == null) return;
            ItemDrop.ItemData capa = null;
            foreach (ItemDrop.ItemData item in _humanoide.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) continue;
                // If any shoulder item is already equipped, nothing changes. Otherwise the first
                // shoulder item in inventory order is equipped.
                if (item.m_equipped) return;
                if (capa == null) capa = item;
            }
            if (capa != null) _humanoide.EquipItem(capa, false);
        }
    }
}
