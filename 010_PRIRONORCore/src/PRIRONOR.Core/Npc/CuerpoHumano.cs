/*
 * Gives a creature prefab the player's body: a copy of the Player prefab's "Visual" child replaces
 * the creature's own, and the rest of the prefab is made to point at it. Aplicar clones the Visual
 * and copies the player's VisEquipment fields by reflection. It then repoints the Humanoid and
 * FootStep fields that referenced the old Visual, and only after that destroys the old one.
 * Serializables chooses which fields are copied. Traducir, Equivalente and Ruta map each reference
 * into the player's Visual onto the object at the same relative path in the clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Pone a un prefab de NPC el cuerpo del jugador. Se copian el Visual del
    /// jugador, los campos del VisEquipment, los efectos y el nado. También
    /// los sonidos del Dverger.
    /// </summary>
    public static class CuerpoHumano
    {
        private const string Visual = "Visual";

        /// <summary>
        /// Returns false and leaves the prefab untouched when the prefab is null or the Player
        /// prefab or its Visual child cannot be found. Otherwise it always returns true.
        /// </summary>
        public static bool Aplicar(GameObject prefab)
        {
            GameObject jugador = PrefabManager.Instance.GetPrefab("Player");
            Transform visualJ = jugador != null ? jugador.transform.Find(Visual) : null;
            if (prefab == null || visualJ == null)
            {
                MTCorePlugin.Log.LogWarning("CuerpoHumano: no se encontró el Visual del jugador; el NPC conserva su cuerpo.");
                return false;
            }
            // The old Visual is looked up before the clone is added, because afterwards both
            // children carry the name "Visual".
            Transform visualViejo = prefab.transform.Find(Visual);
            // The clone is parented under the prefab with worldPositionStays false, and its local
            // position, rotation and scale are then set to match the player's Visual.
            GameObject nuevo = Object.Instantiate(visualJ.gameObject, prefab.transform, false);
            // Unity names clones with a "(Clone)" suffix. Renaming makes later Find("Visual")
            // lookups and relative paths match the player's layout.
            nuevo.name = Visual;
            nuevo.transform.localPosition = visualJ.localPosition;
            nuevo.transform.localRotation = visualJ.localRotation;
            nuevo.transform.localScale = visualJ.localScale;
            // If the prefab has no VisEquipment, one is added first. References inside the
            // player's Visual are rewritten to the matching objects in the new Visual.
            CopiarCampos(jugador.GetComponent<VisEquipment>(), prefab.GetComponent<VisEquipment>() ?? prefab.AddComponent<VisEquipment>(), visualJ, nuevo.transform, true);
            prefab.GetComponent<VisEquipment>().m_isPlayer = true;
            // This must run while the old Visual still exists, because Ruta walks the live parent
            // chain to detect references into it. After DestroyImmediate those references could no
            // longer be recognised.
            ReasignarRotas(jugador.GetComponent<Humanoid>(), prefab.GetComponent<Humanoid>(), visualViejo, visualJ, nuevo.transform);
            ReasignarRotas(jugador.GetComponent<FootStep>(), prefab.GetComponent<FootStep>(), visualViejo, visualJ, nuevo.transform);
            if (visualViejo != null)
                Object.DestroyImmediate(visualViejo.gameObject);

            Humanoid humanoide = prefab.GetComponent<Humanoid>();
            Humanoid humanoideJ = jugador.GetComponent<Humanoid>();
            if (humanoide != null && humanoideJ != null)
            {
                humanoide.m_unarmedWeapon = humanoideJ.m_unarmedWeapon;
                humanoide.m_hitEffects = humanoideJ.m_hitEffects;
                humanoide.m_critHitEffects = humanoideJ.m_critHitEffects;
                humanoide.m_backstabHitEffects = humanoideJ.m_backstabHitEffects;
                humanoide.m_deathEffects = humanoideJ.m_deathEffects;
                humanoide.m_jumpEffects = humanoideJ.m_jumpEffects;
                humanoide.m_equipEffects = humanoideJ.m_equipEffects;
            }
            // Nada como el jugador y su IA no evita el agua.
            if (humanoide != null && humanoideJ != null)
            {
                // m_canSwim is forced on, while the other swim values come from the player's
                // Humanoid. Together with m_avoidWater off, this lets the NPC follow the player
                // into water.
                humanoide.m_canSwim = true;
                humanoide.m_swimDepth = humanoideJ.m_swimDepth;
                humanoide.m_swimSpeed = humanoideJ.m_swimSpeed;
                humanoide.m_swimTurnSpeed = humanoideJ.m_swimTurnSpeed;
                humanoide.m_swimAcceleration = humanoideJ.m_swimAcceleration;
            }
            BaseAI ia = prefab.GetComponent<BaseAI>();
            if (ia != null)
                ia.m_avoidWater = false;

            FootStep pasos = prefab.GetComponent<FootStep>();
            FootStep pasosJ = jugador.GetComponent<FootStep>();
            if (pasos != null && pasosJ != null)
                pasos.m_effects = pasosJ.m_effects;

            // Los sonidos de reposo y de alerta, los del Dverger (o ninguno).
            BaseAI iaSonidos = prefab.GetComponent<BaseAI>();
            if (iaSonidos != null)
            {
                // If the Dverger prefab or its BaseAI is missing, each of the two sounds gets an
                // empty EffectList instead of the creature's own.
                GameObject dverger = PrefabManager.Instance.GetPrefab("Dverger");
                BaseAI iaDverger = dverger != null ? dverger.GetComponent<BaseAI>() : null;
                iaSonidos.m_idleSound = iaDverger != null ? iaDverger.m_idleSound : new EffectList();
                iaSonidos.m_alertedEffects = iaDverger != null ? iaDverger.m_alertedEffects : new EffectList();
            }
            return true;
        }

        /// <summary>Ruta de <paramref name="t"/> bajo <paramref name="raiz"/> ("" si es la raíz); null si no cuelga de ella.</summary>
        private static string Ruta(Transform raiz, Transform t)
        {
            // Builds the path by walking up from t and collecting names until raiz is reached,
            // then reversing them. For example, raiz/Armature/Hips collects "Hips", "Armature" and
            // yields "Armature/Hips". t equal to raiz yields "". Reaching the top without meeting
            // raiz yields null.
            if (raiz == null || t == null)
                return null;
            List<string> partes = new List<string>();
            for (Transform actual = t; actual != null; actual = actual.parent)
            {
                if (actual == raiz)
                {
                    partes.Reverse();
                    return string.Join("/", partes.ToArray());
                }
                partes.Add(actual.name);
            }
            return null;
        }

        /// <summary>
        /// Maps t, a transform under origenRaiz, to the transform at the same relative path under
        /// destinoRaiz. An empty path means t is the root itself, so destinoRaiz is returned.
        /// Returns null when t is outside origenRaiz or the path does not exist in the destination.
        /// </summary>
        private static Transform Equivalente(Transform origenRaiz, Transform destinoRaiz, Transform t)
        {
            string ruta = Ruta(origenRaiz, t);
            if (ruta == null)
                return null;
            return ruta.Length != 0 ? destinoRaiz.Find(ruta) : destinoRaiz;
        }

        /// <summary>Los campos que Unity serializa, de la clase hasta MonoBehaviour.</summary>
        private static IEnumerable<FieldInfo> Serializables(Type t)
        {
            // Walks the class chain with DeclaredOnly, so each level adds its own fields once,
            // including private ones of base classes. It stops before MonoBehaviour so Unity's own
            // fields are not included.
            for (Type tipo = t; tipo != null && tipo != typeof(MonoBehaviour); tipo = tipo.BaseType)
            {
                foreach (FieldInfo campo in tipo.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // A field counts when it is public or marked [SerializeField].
                    if (campo.IsPublic || campo.GetCustomAttributes(typeof(SerializeField), true).Length != 0)
                        yield return campo;
                }
            }
        }

        private static void CopiarCampos(Component desde, Component hacia, Transform visualJ, Transform visualNuevo, bool todos)
        {
            if (desde == null || hacia == null)
                return;
            foreach (FieldInfo campo in Serializables(desde.GetType()))
            {
                // A field is copied only when the target component's type also has the class that
                // declares it. This keeps SetValue valid when the two components differ in type.
                if (campo.DeclaringType == null || campo.DeclaringType.IsAssignableFrom(hacia.GetType()))
                {
                    object valor = campo.GetValue(desde);
                    campo.SetValue(hacia, Traducir(valor, campo.FieldType, visualJ, visualNuevo));
                }
            }
        }

        /// <summary>
        /// Cambia las referencias al Visual del jugador por las del Visual copiado;
        /// lo que no cuelga de él se queda tal cual.
        /// </summary>
        private static object Traducir(object v, Type tipo, Transform visualJ, Transform visualNuevo)
        {
            if (v == null)
                return null;
            // Transforms, Components and GameObjects under the player's Visual are swapped for
            // their counterparts in the new Visual. Anything outside it, or with no counterpart at
            // that path, is returned unchanged.
            if (v is Transform tr)
            {
                Transform equivalente = Equivalente(visualJ, visualNuevo, tr);
                return equivalente != null ? equivalente : tr;
            }
            if (v is Component comp)
            {
                Transform equivalente = Equivalente(visualJ, visualNuevo, comp.transform);
                // The component is found by its exact type on the matching transform in the clone.
                return equivalente != null ? equivalente.GetComponent(comp.GetType()) : comp;
            }
            if (v is GameObject go)
            {
                Transform equivalente = Equivalente(visualJ, visualNuevo, go.transform);
                return equivalente != null ? equivalente.gameObject : go;
            }
            // Lists and arrays of Components or GameObjects are rebuilt element by element into a
            // new collection, and each element is translated. The copy therefore does not hold the
            // player prefab's own list or array. Collections of other element types are returned
            // as they are.
            if (v is IList lista && tipo.IsGenericType && tipo.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type elemento = tipo.GetGenericArguments()[0];
                if (typeof(Component).IsAssignableFrom(elemento) || elemento == typeof(GameObject))
                {
                    IList copia = (IList)Activator.CreateInstance(tipo);
                    foreach (object item in lista)
                        copia.Add(Traducir(item, elemento, visualJ, visualNuevo));
                    return copia;
                }
            }
            if (tipo.IsArray && v is Array arreglo)
            {
                Type elemento = tipo.GetElementType();
                if (typeof(Component).IsAssignableFrom(elemento) || elemento == typeof(GameObject))
                {
                    Array copia = Array.CreateInstance(elemento, arreglo.Length);
                    for (int i = 0; i < arreglo.Length; i++)
                        copia.SetValue(Traducir(arreglo.GetValue(i), elemento, visualJ, visualNuevo), i);
                    return copia;
                }
            }
            return v;
        }

        /// <summary>
        /// Los campos de la criatura que apuntan a su Visual viejo, que se va a
        /// destruir, toman el valor del jugador traducido al Visual nuevo.
        /// </summary>
        private static void ReasignarRotas(Component jugador, Component criatura, Transform visualViejo, Transform visualJ, Transform visualNuevo)
        {
            // Only fields of the creature that also exist on the player's component type are
            // considered. Each one is treated as pointing into the old Visual if its value is a
            // Component or GameObject under it, or an array holding at least one such element.
            if (jugador == null || criatura == null || visualViejo == null)
                return;
            foreach (FieldInfo campo in Serializables(criatura.GetType()))
            {
                if (campo.DeclaringType == null || !campo.DeclaringType.IsAssignableFrom(jugador.GetType()))
                    continue;
                object valor = campo.GetValue(criatura);
                bool roto = false;
                if (valor is Component comp && comp != null && Ruta(visualViejo, comp.transform) != null)
                    roto = true;
                if (valor is GameObject go && go != null && Ruta(visualViejo, go.transform) != null)
                    roto = true;
                if (valor is Array arreglo)
                {
                    foreach (object item in arreglo)
                    {
                        if (item is Component itemComp && itemComp != null && Ruta(visualViejo, itemComp.transform) != null)
                            roto = true;
                        else if (item is GameObject itemGo && itemGo != null && Ruta(visualViejo, itemGo.transform) != null)
                            roto = true;
                    }
                }
                if (roto)
                    campo.SetValue(criatura, Traducir(campo.GetValue(jugador), campo.FieldType, visualJ, visualNuevo));
            }
        }
    }
}
