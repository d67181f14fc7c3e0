using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    #region Contexto y utilidades comunes
    /// <summary>Situación del combate tal como la ve el cerebro en ese instante.</summary>
    public class SituacionCombate
    {
        public Character Yo;
        public Character Objetivo;
        public float Distancia;
        /// <summary>El contrario golpea ahora (sus armas de cuerpo a cuerpo están desenfundadas).</summary>
        public bool ObjetivoAtacando;
        /// <summary>El contrario tiene un arma de proyectiles (o uno a distancia como objetivo).</summary>
        public bool ObjetivoADistancia;
        /// <summary>El contrario bloquea con escudo.</summary>
        public bool ObjetivoBloqueando;
        /// <summary>0%-33% / 34%-66% / 67%-100% de vida (3, 2 y 1).</summary>
        public int Fase;
        /// <summary>Hay línea de visión con el objetivo (los propios muros no cuentan).</summary>
        public bool Visible;
        /// <summary>Más agresivo conforme baja su vida.</summary>
        public float Agresividad => Fase == 3 ? 1.5f : Fase == 2 ? 1.2f : 1f;
    }

    /// <summary>Daño y empuje de las técnicas de Ørsted (lo calibra la configuración del plugin).</summary>
    public static class GolpesPotencia
    {
        /// <summary>
        /// Shared by every call, so one call must finish before the next starts. At most 64
        /// colliders are read per query, and any beyond that in a crowded area are ignored.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[64];
        /// <summary>
        /// A character with several colliders would otherwise be damaged once per collider. This
        /// set keeps it to one hit per call.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Character> Vistos = new System.Collections.Generic.HashSet<Character>();

        /// <summary>Daña todo enemigo en el área. Devuelve a cuántos acertó.</summary>
        public static int Area(Character yo, Vector3 centro, float radio, float contundente, float corte, float fuego, float empuje, float tambaleo)
        {
            if (yo == null || yo.IsDead()) return 0;
            float f = MTPotenciasPlugin.OrstedDamageMult.Value;
            var brain = yo.GetComponent<PotenciaBrain>();
            // Any order other than Guard turns on the filter below that spares players and tamed
            // creatures. A caster with no PotenciaBrain never filters.
            bool orstedModoRitual = brain != null && brain.CurrentOrder != PotenciaBrain.AllyOrder.Guard;
            int n = Physics.OverlapSphereNonAlloc(centro, radio, Buffer);
            int golpeados = 0;
            // The set is cleared before and after the loop, so no Character reference is kept
            // between calls.
            Vistos.Clear();
            for (int i = 0; i < n; i++)
            {
                var c = Buffer[i] != null ? Buffer[i].GetComponentInParent<Character>() : null;
                if (c == null || c == yo || c.IsDead()) continue;
                if (!Vistos.Add(c)) continue;
                
                // Con una orden distinta de Guard nunca daña a jugadores ni a criaturas domadas.
                if (orstedModoRitual)
                {
                    if (c is Player || c.m_faction == Character.Faction.Players || c.IsTamed()) continue;
                }

                // Only characters that BaseAI counts as enemies of the caster get past this point.
                if (!BaseAI.IsEnemy(yo, c)) continue;
                // Only the damage types are scaled by OrstedDamageMult. Push and stagger are used
                // as given. For example, a multiplier of 1.5 turns 70 blunt into 105.
                var hit = new HitData
                {
                    m_damage = new HitData.DamageTypes { m_blunt = contundente * f, m_slash = corte * f, m_fire = fuego * f },
                    m_point = c.GetCenterPoint(),
                    m_dir = (c.transform.position - centro).normalized,
                    m_pushForce = empuje,
                    m_staggerMultiplier = tambaleo
                };
                hit.SetAttacker(yo);
                c.Damage(hit);
                golpeados++;
            }
            Vistos.Clear();
            return golpeados;
        }

        /// <summary>Un golpe corriente, solo desarmado o con espada.</summary>
        public static void Blandir(Character yo, Character objetivo)
        {
            // Only a Humanoid can swing, and a dead or swimming one skips the swing.
            if (!(yo is Humanoid hum) || hum.IsDead() || hum.IsSwimming()) return;
            var w = hum.GetCurrentWeapon();
            // Any weapon other than a sword or an unarmed one cancels the swing. With no weapon at
            // all, the swing still happens.
            if (w != null && w.m_shared.m_skillType != Skills.SkillType.Swords && w.m_shared.m_skillType != Skills.SkillType.Unarmed) return;
            hum.StartAttack(objetivo, false);
        }

        public static Vector3 Suelo(Vector3 p)
        {
            // Snaps the point to the ground when the zone system reports a height. Otherwise the
            // point is returned unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float y)) p.y = y;
            return p;
        }
    }
    #endregion

    #region Kalman — golpe telegrafiado / tajo volador / bala de piedra / paso rápido
    /// <summary>Cuerpo a cuerpo: el trabajo pesado.</summary>
    public class GolpeTelegrafiado : IAtaquePotencia
    {
        public string Nombre => "Golpe del Dragón";
        public float Espera => 4f;
        public float Recitado => 0f;
        /// <summary>
        /// Scores 3 within 6 m and 0 beyond, so this attack is never chosen at range.
        /// </summary>
        public float Puntuar(SituacionCombate s) => s.Distancia <= 6f ? 3f : 0f;

        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s)
        {
            // The target's position is captured now. The blow lands where the target stood when
            // the telegraph started, not where it stands after the delay.
            var centro = GolpesPotencia.Suelo(s.Objetivo.transform.position);
            // In phase 3 the warning is shortened from 1.1 s to 0.8 s.
            float telegrafo = s.Fase == 3 ? 0.8f : 1.1f;
            // Si el Libro no pinta su área, se pinta el telegrafo propio.
            if (!PoderesNpc.Area(cerebro.Personaje, cerebro.transform.position + Vector3.up, 1.4f, FormaAreaNpc.Cupula))
                OrstedVfx.Circulo(centro, 4f, telegrafo);
            // Once the telegraph delay ends, the swing and the 4 m area hit fire together.
            cerebro.Despues(telegrafo, () =>
            {
                GolpesPotencia.Blandir(cerebro.Personaje, s.Objetivo);
                GolpesPotencia.Area(cerebro.Personaje, centro, 4f, 70f, 50f, 0f, 120f, 2f);
                if (!PoderesNpc.Area(cerebro.Personaje, centro + Vector3.up * 0.5f, 4f, FormaAreaNpc.Onda))
                    OrstedVfx.Onda(centro + Vector3.up * 0.5f, 4f, true);
            });
        }
    }

    /// <summary>El Tajo Volador: media luna que avanza en línea recta destrozando a su paso.</summary>
    public class TajoVolador : IAtaquePotencia
    {
        private const float Largo = 16f, Ancho = 2.4f;

        public string Nombre => "Tajo Volador";
        public float Espera => 5f;
        public float Recitado => 0f;
        /// <summary>
        /// Only scores between 3 and 7 m. The base of 2.5 is scaled by aggression, for example 2.5
        /// × 1.5 = 3.75 in phase 3.
        /// </summary>
        public float Puntuar(SituacionCombate s) => s.Distancia > 3f && s.Distancia <= 7f ? 2.5f * s.Agresividad : 0f;

        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s)
        {
            var yo = cerebro.Personaje;
            // El Libro manda sencillo y certero (tajo estándar).
            if (PoderesNpc.Tajo(yo, s.Objetivo, MTPotenciasPlugin.OrstedDamageMult.Value)) { GolpesPotencia.Blandir(yo, s.Objetivo); return; }
            var dir = s.Objetivo.transform.position - yo.transform.position;
            // Flattened so the slash travels level even when the target stands higher or lower.
            dir.y = 0f;
            dir.Normalize();
            // Se pinta a ras de suelo y avanza baja: es un tajo, no un embudo hacia las rodillas.
            var desde = GolpesPotencia.Suelo(yo.transform.position);
            var hasta = GolpesPotencia.Suelo(desde + dir * Largo);
            OrstedVfx.Linea(desde, hasta, Ancho, 0.9f);
            cerebro.Mirar(dir);
            cerebro.Despues(0.9f, () =>
            {
                // Six spheres of radius 1.44 are spread along the 16 m line, one every 16/6 ≈ 2.67
                // m. Each sphere is 2.88 m across, so the path has no gaps. The first sphere sits
                // one step ahead of the caster, not on him.
                const int puntos = 6;
                for (int i = 1; i <= puntos; i++)
                    GolpesPotencia.Area(yo, Vector3.Lerp(desde, hasta, i / (float)puntos) + Vector3.up, 1.44f, 0f, 75f, 0f, 60f, 1.5f);
                OrstedVfx.Bala(desde + Vector3.up, hasta + Vector3.up, 45f);
            });
        }
    }

    /// <summary>La pluma de proyectiles: una sola bala de piedra, grande y lenta pero brutal.</summary>
    public class BalaDePiedra : IAtaquePotencia
    {
        public string Nombre => "Bala de Piedra";
        public float Espera => 3f;
        public float Recitado => 0.8f;
        /// <summary>
        /// Scores from just over 8 m out to 35 m, rising to 3.5 against ranged opponents.
        /// </summary>
        public float Puntuar(SituacionCombate s) => s.Distancia > 8f && s.Distancia <= 35f ? (s.ObjetivoADistancia ? 3.5f : 2.5f) : 0f;

        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s)
        {
            var yo = cerebro.Personaje;
            // El Libro manda: la misma bala que el ritual.
            if (PoderesNpc.LanzarHechizo("bala_piedra", yo, s.Objetivo, MTPotenciasPlugin.OrstedDamageMult.Value)) return;
            // Launched one unit in front of the chest so the visual does not start inside the
            // caster.
            var desde = yo.GetCenterPoint() + yo.transform.forward;
            var hasta = s.Objetivo.GetCenterPoint();
            OrstedVfx.Bala(desde, hasta, 40f);
            // Damage waits for the travel time at 40 units/s, so it matches the visual. For
            // example, a 20 m shot lands after 0.5 s. The impact point is fixed at launch.
            cerebro.Despues(Vector3.Distance(desde, hasta) / 40f, () => GolpesPotencia.Area(yo, hasta, 1.2f, 55f, 0f, 0f, 50f, 1f));
        }
    }

    /// <summary>Un hechizo del propio Libro, puesto como ataque.</summary>
    public class HechizoCompartido : IAtaquePotencia
    {
        public HechizoCompartido(string id, float espera) { Id = id; Espera = espera; }
        public string Id { get; }
        public string Nombre => PRIRONOR.Core.I18n.Tr.Get("magia_spell_" + Id);
        public float Espera { get; }
        public float Recitado => 0.8f;
        // Solo puntúa si hay Libro de hechizos.
        public float Puntuar(SituacionCombate s) => PoderesNpc.Hechizos != null && s.Distancia > 6f && s.Distancia <= 30f ? 3f : 0f;
        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s) => PoderesNpc.LanzarHechizo(Id, cerebro.Personaje, s.Objetivo, MTPotenciasPlugin.OrstedDamageMult.Value);
    }

    public class PasoRapido : IAtaquePotencia
    {
        public string Nombre => "Paso Rápido";
        public float Espera => 6f;
        public float Recitado => 0f;
        /// <summary>
        /// A gap-closer. It is strongly preferred (4) against ranged targets between 7 and 25 m.
        /// </summary>
        public float Puntuar(SituacionCombate s) => s.Distancia > 7f && s.Distancia <= 25f ? (s.ObjetivoADistancia ? 4f : 1.5f) : 0f;

        public void Ejecutar(PotenciaBrain cerebro, SituacionCombate s)
        {
            var dir = s.Objetivo.transform.position - cerebro.transform.position;
            dir.y = 0f;
            // Stops 2.5 m short along the flattened line. For example, a target 10 m away gives a
            // 7.5 m move. Scoring requires more than 7 m, so the move is always forward.
            cerebro.Desplazar(cerebro.transform.position + dir.normalized * (dir.magnitude - 2.5f));
        }
    }
    #endregion
}
