using UnityEngine;

namespace PRIRONOR.Core.Modelos
{
    // Quita de un prefab todos los Interactable y Hoverable salvo los del tipo T.
    public static class InteraccionPropia
    {
        public static void Dejar<T>(GameObject prefab) where T : Component
        {
            if (prefab == null) return;
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is T) && (c is Interactable || c is Hoverable))
                    UnityEngine.Object.DestroyImmediate(c);
        }
    }
}
