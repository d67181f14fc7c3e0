/*
 * Adds four boss techniques as DefTecnica subclasses, with shared helpers in EfectoJefe. Each
 * override runs the base behaviour first, then shows an elemental effect and damages hostile
 * characters within a radius. The damage is scaled from the equipped weapon's total damage through
 * DanoArma and dealt through Danar. Copia spawns purely visual copies of game prefabs. The thunder
 * technique runs a coroutine on the player that strikes repeatedly along the slash.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Técnicas de los jefes: directas y zonas, con daño elemental.
    internal static class EfectoJefe
    {
        // Copia visual de un prefab del juego: sin scripts ni colisiones, y se destruye a
        // los segundos dados. Avisa una sola vez por cada prefab que falte.
        static readonly HashSet<string> Avisados = new HashSet<string>();

        public static void Copia(string nombre, Vector3 pos, Quaternion rot, float segundos, float escala)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(nombre) : null;
            if (p == null)
            {
                // HashSet.Add returns false for a name already present, so each missing prefab is
                // logged only once.
                if (Avisados.Add(nombre))
                    PRIRONOR.Core.MTCorePlugin.Log?.LogWarning("Efecto de jefe no encontrado: " + nombre);
                return;
            }

            // Sin red: el ZNetView del prefab no se inicia al instanciar la copia.
            bool inicio = ZNetView.m_forceDisableInit;
            // The flag is saved and restored in finally, so a failed Instantiate cannot leave
            // network init disabled for later spawns.
            ZNetView.m_forceDisableInit = true;
            GameObject g;
            try { g = Object.Instantiate(p, pos, rot); }
            finally { ZNetView.m_forceDisableInit = inicio; }
            // Passing true also strips inactive children, so no script or collider of the copy can
            // act or block.
            foreach (MonoBehaviour m in g.GetComponentsInChildren<MonoBehaviour>(true))
                Object.Destroy(m);
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true))
                Object.Destroy(c);
            if (escala != 1f)
                g.transform.localScale *= escala;
            Object.Destroy(g, segundos);
        }

        // Con Toki el alcance crece; el eco lo reduce.
        public static float Radio(float alcance, bool conToki, bool eco)
            => alcance * (conToki ? 1.2f : 1f) * (eco ? 0.85f : 1f);

        public static void Danar(Player p, Character c, HitData.DamageTypes dano,
            float tambaleo = 0f, string estado = null)
        {
            if (c == null || c.IsDead())
                return;
            HitData h = new HitData
            {
                m_damage = dano,
                m_point = c.GetCenterPoint(),
                m_dir = (c.transform.position - p.transform.position).normalized,
                m_staggerMultiplier = tambaleo
            };
            if (estado != null)
                h.m_statusEffectHash = estado.GetStableHashCode();
            h.SetAttacker(p);
            c.Damage(h);
        }

        // Daño total del arma equipada, base de las fórmulas de los efectos; 10 sin arma.
        public static float DanoArma(Player p)
        {
            ItemDrop.ItemData a = p.GetCurrentWeapon();
            return a != null ? a.GetDamage().GetTotalDamage() : 10f;
        }
    }

    // Directas de los jefes.
    public class TecnicaPunoCienaga : DefTecnica
    {
        public override void Ejecutar(Player p, bool conToki, float escala, bool eco,
            bool embestir = false)
        {
            base.Ejecutar(p, conToki, escala, eco, embestir);
            Vector3 punto = p.transform.position + p.transform.forward * 1.5f;
            EfectosElementales.Cienaga(punto, eco ? 2.4f : 4f);
            // For example, a 60-damage weapon with escala 1 and Toki gives 60 * 0.5 * 1.25 = 37.5
            // poison.
            float veneno = EfectoJefe.DanoArma(p) * 0.5f * escala * (conToki ? 1.25f : 1f);
            foreach (Character c in Character.GetAllCharacters())
            {
                // The hit radius stays 4 m around a point 1.5 m ahead; eco only shrinks the visual
                // swamp.
                if (!Maestria.Hostile(p, c) || (c.transform.position - punto).sqrMagnitude > 4f * 4f)
                    continue;
                EfectoJefe.Danar(p, c, new HitData.DamageTypes { m_poison = veneno });
            }
        }
    }

    public class TecnicaJuicioTrueno : DefTecnica
    {
        protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir,
            float alcance, bool conToki, bool eco, bool embestir)
        {
            base.Volar(p, golpe, origen, dir, alcance, conToki, eco, embestir);
            if (eco)
                return; // el eco no llama rayos
            p.StartCoroutine(Rayos(p, dir, alcance, conToki));
        }

        // De tres a siete rayos repartidos a lo largo de la dirección del tajo.
        static IEnumerator Rayos(Player p, Vector3 dir, float alcance, bool conToki)
        {
            Vector3 plano = new Vector3(dir.x, 0f, dir.z).normalized;
            float rayo = EfectoJefe.DanoArma(p) * 0.6f * (conToki ? 1.25f : 1f);
            // One strike per 3 units of reach, clamped to 3 to 7. Reach 20 rounds 6.67 to 7, and
            // reach 6 gives 2, which is raised to 3.
            int total = Mathf.Clamp(Mathf.RoundToInt(alcance / 3f), 3, 7);
            for (int i = 1; i <= total; i++)
            {
                // Each strike waits 0.12 s first, so 7 strikes take about 0.84 s.
                yield return new WaitForSeconds(0.12f);
                if (p == null || p.IsDead())
                    yield break;
                // Positions are taken from the player's current position on every strike, so the
                // line follows a moving player. The last strike lands at the full reach.
                Vector3 at = p.transform.position + plano * (i * alcance / total);
                // The point is dropped onto solid ground found from 10 units above; if none is
                // found the flat point is kept.
                if (ZoneSystem.instance != null
                    && ZoneSystem.instance.GetSolidHeight(at + Vector3.up * 10f, out float suelo, 20))
                    at = new Vector3(at.x, suelo, at.z);
                EfectosElementales.Trueno(at);
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (!Maestria.Hostile(p, c) || (c.transform.position - at).sqrMagnitude > 2.5f * 2.5f)
                        continue;
                    EfectoJefe.Danar(p, c, new HitData.DamageTypes { m_lightning = rayo }, 1f);
                }
            }
        }
    }

    // Zonas de los jefes.
    public class TecnicaMareaHelada : DefTecnica
    {
        public override void Ejecutar(Player p, bool conToki, float escala, bool eco,
            bool embestir = false)
        {
            base.Ejecutar(p, conToki, escala, eco, embestir);
            Vector3 pos = p.transform.position + Vector3.up;
            // Radius example: reach 10 with Toki and eco gives 10 * 1.2 * 0.85 = 10.2.
            float r = EfectoJefe.Radio(Alcance, conToki, eco);
            EfectosElementales.Hielo(pos, r);
            // Unlike the other techniques, frost damage is not raised by Toki.
            float frio = EfectoJefe.DanoArma(p) * 0.4f * escala;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c) || (c.transform.position - p.transform.position).sqrMagnitude > r * r)
                    continue;
                EfectoJefe.Danar(p, c, new HitData.DamageTypes { m_frost = frio }, 0f, "Frost");
            }
            // Without eco and with a weapon equipped, the cast is recorded in CombatState as a
            // perfect parry at the current time.
            if (!(eco || p.GetCurrentWeapon() == null))
            {
                CombatState.LastParryTime = Time.time;
                CombatState.LastParryPerfect = true;
            }
        }
    }

    public class TecnicaIraNorte : DefTecnica
    {
        public override void Ejecutar(Player p, bool conToki, float escala, bool eco,
            bool embestir = false)
        {
            base.Ejecutar(p, conToki, escala, eco, embestir);
            Vector3 pos = p.transform.position;
            float r = EfectoJefe.Radio(Alcance, conToki, eco);
            EfectosElementales.Ira(pos, r);
            // Fire is centred on the player's feet and staggers at 1.5; the radius grows with Toki
            // and shrinks with eco.
            float fuego = EfectoJefe.DanoArma(p) * 0.5f * escala * (conToki ? 1.25f : 1f);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c) || (c.transform.position - pos).sqrMagnitude > r * r)
                    continue;
                EfectoJefe.Danar(p, c, new HitData.DamageTypes { m_fire = fuego }, 1.5f);
            }
        }
    }
}
