using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Fogatas temporales para que los NPC cocinen: se colocan sobre el suelo, nunca
    // bajo el nivel del agua, y salen con el combustible al máximo.
    public static class FogatasNpc
    {
        const string Prefab = "fire_pit";

        public static GameObject Encender(Vector3 sitio)
        {
            var pref = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Prefab) : null;
            // This returns null without a network scene, without the prefab, or with no ground
            // under the spot.
            if (pref == null || !Planos.PlanoInteligente.Suelo(sitio, out var alto)) return null;
            // The ground must sit at least 0.3 above the water level. With water at 30, ground at
            // 30.2 is refused.
            if (ZoneSystem.instance != null // bajo el mar no
                && alto < ZoneSystem.instance.m_waterLevel + 0.3f) return null;
            var go = HambreNpc.Temporal(Object.Instantiate(pref,
                new Vector3(sitio.x, alto, sitio.z), Quaternion.identity));

            // combustible al máximo de salida: que cocine ya
            var zn = go != null ? go.GetComponent<ZNetView>() : null;
            var fogata = go != null ? go.GetComponent<Fireplace>() : null;
            if (zn != null && zn.IsValid() && fogata != null)
                zn.GetZDO().Set(ZDOVars.s_fuel, fogata.m_maxFuel);
            return go;
        }

        public static void Apagar(GameObject fogata) => HambreNpc.Destruir(fogata);
    }
}
