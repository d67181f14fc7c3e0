using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Hover sobre el cadáver de un NPC: muestra su nombre.
    /// </summary>
    public class CadaverNpcHover : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// This is set only on the peer that ran Aplicar. Other peers fall back to the ZDO name.
        /// </summary>
        public string NombreNpc = "";

        public string GetHoverText()
        {
            string nombre = ObtenerNombre();
            return Tr.Get("core_corpse_hover", nombre);
        }

        public string GetHoverName()
        {
            string nombre = ObtenerNombre();
            return Tr.Get("core_corpse_name", nombre);
        }

        public float GetHoverOffset() { return 0.5f; }

        /// <summary>
        /// Nombre para mostrar: el explícito, el del ZDO
        /// (mt_cadaver_nombre) o el genérico.
        /// </summary>
        private string ObtenerNombre()
        {
            // Lookup order is explicit name, then mt_cadaver_nombre from the ZDO, then the
            // translated generic name.
            if (!string.IsNullOrEmpty(NombreNpc)) return NombreNpc;

            var nview = GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // A null ZDO gives null here, which also falls through to the generic name.
                string zdoNombre = nview.GetZDO()?.GetString("mt_cadaver_nombre", "");
                if (!string.IsNullOrEmpty(zdoNombre)) return zdoNombre;
            }

            return Tr.Get("core_corpse_default");
        }
    }
}
