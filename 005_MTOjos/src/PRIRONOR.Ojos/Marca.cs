/*
 * Spawns a flat, transparent, collider-free disc on the ground ahead of a character to preview
 * where an attack lands, then fades and destroys it. Mostrar builds the disc and its own material,
 * Update drives the fade, and OnDestroy frees the material.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Ojos
{
    /// <summary>Sinalização visual no terreno do destino da habilidade.</summary>
    public class Marca : MonoBehaviour
    {
        const float Vida = 1.2f;
        Material _mat;
        float _edad;

        public static void Mostrar(Character c, Attack atk, bool area)
        {
            var self = c.transform;
            // Range has a 1 m floor.
            float alcance = Mathf.Max(atk.m_attackRange, 1f);
            Vector3 alvo;
            float raio;
            if (area)
            {
                // An area attack centers the disc at full range with a radius of at least 1.5.
                // Otherwise it sits at 60% of range with a radius of 60%: range 3 gives a center
                // 1.8 m ahead and a radius of 1.8.
                alvo = self.position + self.forward * alcance;
                raio = Mathf.Max(atk.m_attackRayWidth, 1.5f);
            }
            else
            {
                alvo = self.position + self.forward * alcance * 0.6f;
                raio = alcance * 0.6f;
            }

            var mat = Transparente.Nuevo(Color.clear);
            if (!mat) return;

            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed at once so the disc never blocks anything.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = "MT_Marca";
            // Segue o terreno solido, ignorando vegetacao alta (Mistlands), para
            // o disco nao ficar flutuando em arvores e colinas.
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(alvo, out float piso))
                alvo.y = piso;
            go.transform.position = alvo + Vector3.up * 0.05f;
            // The unit primitive cylinder has diameter 1, so a scale of twice raio gives radius
            // raio.
            go.transform.localScale = new Vector3(raio * 2f, 0.01f, raio * 2f);

            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.AddComponent<Marca>()._mat = mat;
        }

        void Update()
        {
            _edad += Time.deltaTime;
            // sobe rapido e depois some aos poucos
            float alfa = _edad < 0.1f ? _edad / 0.1f : 1f - (_edad - 0.1f) / 1.1f;
            // The disc is also removed as soon as Prevision.Activo turns off.
            if (alfa <= 0f || !Prevision.Activo) { Destroy(gameObject); return; }
            var c = MTOjosPlugin.PrevColor.Value;
            c.a = alfa * 0.4f;
            _mat.color = c;
            Transparente.Tinte(_mat, c);
        }

        void OnDestroy()
        {
            if (_mat) Destroy(_mat);
        }
    }
}
