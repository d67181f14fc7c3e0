/*
 * Attaches embedded models to prefabs. Aplicar puts the circle model, 4 units across, on a piece
 * and adds a light blue, shadowless point light above it. PonerEnObjeto only attaches a named
 * model to an object.
 */
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>Embedded models of the teleport circle and the scroll.</summary>
    public static class ModeloCirculo
    {
        private const string Nombre = "circulo_teletransporte";
        public const float Diametro = 4f;

        private static readonly Color Runas = new Color(0.45f, 0.85f, 1f);

        public static bool Aplicar(GameObject prefab)
        {
            // Without the model, no light is added and the caller gets false.
            if (PRIRONOR.Core.Modelos.ModeloEmbebido.PonerEnPieza(typeof(ModeloCirculo).Assembly, prefab, Nombre, Diametro, false, false) == null)
                return false;

            var luzGo = new GameObject("MT_Circulo_Luz");
            luzGo.transform.SetParent(prefab.transform, false);
            // The light sits 0.8 units up inside the prefab and reaches 9 units.
            luzGo.transform.localPosition = Vector3.up * 0.8f;
            Light luz = luzGo.AddComponent<Light>();
            luz.type = LightType.Point;
            luz.color = Runas;
            luz.range = 9f;
            luz.intensity = 2.2f;
            luz.shadows = LightShadows.None;
            luzGo.AddComponent<LuzRespira>();
            return true;
        }

        public static bool PonerEnObjeto(GameObject prefab, string nombre)
        {
            return PRIRONOR.Core.Modelos.ModeloEmbebido.PonerEnObjeto(typeof(ModeloCirculo).Assembly, prefab, nombre) != null;
        }
    }
}
