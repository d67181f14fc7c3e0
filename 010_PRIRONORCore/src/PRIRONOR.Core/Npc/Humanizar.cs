using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// Lo ponen los packs al imprimir un NPC. Un aldeano es uno; un mercenario, otro.

    public static class Humanizar
    {
        public static MochilaNpc Aplicar(GameObject prefab, Oficio oficio,
                                         bool equipoAutomatico, bool mercenario, int oroInicial,
                                         int modelo = -1)
        {
            if (prefab == null) return null;
            CuerpoHumano.Aplicar(prefab);
            // El modelo, antes que la apariencia y que el equipo: los dos miran a cuál es.
            var mod = prefab.GetComponent<AparienciaNpc>() ?? prefab.AddComponent<AparienciaNpc>();
            mod.Modelo = modelo;

            var m = prefab.GetComponent<MochilaNpc>() ?? prefab.AddComponent<MochilaNpc>();
            m.Oficio = oficio;
            m.EquipoAutomatico = equipoAutomatico;
            m.Mercenario = mercenario;
            m.OroInicial = oroInicial;

            // El equipo se le pone él, a ese sí se le configura.
            var h = prefab.GetComponent<Humanoid>();
            if (h != null && equipoAutomatico)
            {
                h.m_defaultItems = new GameObject[0];
                h.m_randomWeapon = new GameObject[0];
                h.m_randomArmor = new GameObject[0];
                h.m_randomShield = new GameObject[0];
                h.m_randomSets = new Humanoid.ItemSet[0];
            }
            return m;
        }
    }
}
