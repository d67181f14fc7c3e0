using PRIRONOR.Core;
using Touki = PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>El eco del tajo: con cierta probabilidad (mayor con el rango y en postura), un golpe
    /// lanza un tajo volador del color del estilo dominante que hiere con parte del daño del arma.</summary>
    public static class EcoTajo
    {
        // Espera mínima entre ecos.
        private const float Espera = 1.2f;
        /// <summary>
        /// Static, so one cooldown is shared by every call.
        /// </summary>
        private static float _listo;

        public static void Intentar(Player p)
        {
            // Desactivable en la configuración.
            if (p == null || !MTEspadaPlugin.EfectosTajo.Value || !Maestria.Armed(p)) return;
            if (Time.time < _listo) return;
            var w = p.GetCurrentWeapon();
            if (w == null) return;
            // Espada, agua o norte: sin rango en ninguno, sin eco.
            int em = Estilos.Rank(p, Estilo.Espada);
            int am = Estilos.Rank(p, Estilo.Agua);
            int nm = Estilos.Rank(p, Estilo.Norte);
            int m = UnityEngine.Mathf.Max(em, UnityEngine.Mathf.Max(am, nm));
            if (m < 1) return;
            var se = p.GetSEMan();
            bool luz = se != null && se.HaveStatusEffect(SE_PosturaLuz.Hash);
            bool luna = se != null && se.HaveStatusEffect(SE_PosturaLuna.Hash);
            bool postura = luz || luna
                || (se?.HaveStatusEffect(SE_PosturaViento.Hash) == true
                    || se?.HaveStatusEffect(SE_PosturaNorte.Hash) == true
                    || se?.HaveStatusEffect(SE_PosturaAgua.Hash) == true
                    || se?.HaveStatusEffect(SE_PosturaSupersonica.Hash) == true);
            // Worked example: the highest rank 3 gives 0.16 without a posture and 0.31 with one.
            if (Random.value > 0.04f + 0.04f * m + (postura ? 0.15f : 0f)) return;
            _listo = Time.time + Espera;
            // Light beats moon. Water needs to be strictly above sword and at least level with
            // north. North needs to be strictly above both. Every tie goes to the sword colour, so
            // sword 2 and water 2 give Celeste.
            Color c = luz ? Tecnicas.Oro : luna ? Tecnicas.LunaAzul
                : am > em && am >= nm ? Tecnicas.Agua
                : nm > em && nm > am ? Tecnicas.Norte : Tecnicas.Celeste;
            var dmg = w.GetDamage();
            // Un tajo de eco pega una fracción del daño del arma.
            dmg.Modify((0.30f + 0.03f * m) * (0.6f + 0.4f * p.GetSkillFactor(w.m_shared.m_skillType)));
            var ga = new Golpe
            {
                Atacante = p,
                Dano = dmg,
                Skill = w.m_shared.m_skillType,
                Empuje = 4f,
                Tambaleo = 0.6f,
                Herramienta = w.m_shared.m_toolTier
            };
            // This technique definition is built fresh for each echo and does not come from
            // Tecnicas.
            var tecnica = new DefTecnica
            {
                Id = Tecnica.TajoAire, Estilo = Estilo.Espada, Forma = Forma.Vuelo,
                Clave = "air_slash", Ancho = 1f + 0.08f * m, Velocidad = 26f, Arco = 115f, Color = c
            };
            var rd = p.GetLookDir();
            // The vertical aim is clamped to ±0.3 before normalising, so the slash never climbs or
            // dives steeply.
            var dir = new Vector3(rd.x, Mathf.Clamp(rd.y, -0.3f, 0.3f), rd.z).normalized;
            var origen = p.transform.position + Vector3.up * 1.1f + p.transform.forward * 0.7f;
            // The reach grows with rank. For example, rank 3 gives 6.
            TajoVolador.Lanzar(ga, tecnica, origen, dir, 4.5f + 0.5f * m, Touki.Manto.Active);
        }
    }

    /// <summary>Las técnicas de forma y las de postura sobre <see cref="Tecnicas"/>.</summary>
    public static class EcoTecnica
    {
        /// <summary>La última técnica usada: manda sobre las demás posturas activas.</summary>
        public static Tecnica UltimaTecnica;
        private static float _escudoListo;

        private static int PosturaDe(Tecnica t)
        {
            var d = Tecnicas.Def(t);
            // Returns 0 for unknown techniques and for those that are postures themselves. Callers
            // treat 0 as "has no posture".
            if (d == null || Tecnicas.EsPostura(d)) return 0;
            return d.Postura;
        }

        public static bool EnPostura(Player p) => PosturaActiva(p) != 0;

        // Qué postura manda cuando hay varias a la vez: la de la técnica usada,
        // o —si no hay ninguna— la primera según la prioridad.
        private static Tecnica PosturaActiva(Player p)
        {
            var se = p.GetSEMan();
            if (se == null) return 0;
            // The last technique used wins while its posture effect is still active. Otherwise the
            // Prioridad order decides.
            if (UltimaTecnica != 0 && se.HaveStatusEffect(PosturaDe(UltimaTecnica))) return UltimaTecnica;
            foreach (var t in Prioridad) if (se.HaveStatusEffect(PosturaDe(t))) return t;
            return 0;
        }

        /// <summary>Bonus de velocidad mientras dura la postura: crece con el rango del estilo y
        /// con el manto de touki, y se va con la propia postura: nada que limpiar y nada que
        /// pueda quedarse pegado.</summary>
        public static float BonusVelocidad(Player p)
        {
            if (p == null || !Maestria.Armed(p)) return 0f;
            Tecnica t = PosturaActiva(p);
            if (t == 0) return 0f;
            var d = Tecnicas.Def(t);
            if (d == null) return 0f;
            // Worked example: rank 3 gives 0.16, and rank 5 or more is capped at 0.2. With the
            // touki mantle active the bonus is multiplied by 1.5, so it can reach 0.3.
            float bonus = Mathf.Min(0.2f, 0.1f + 0.02f * Estilos.Rank(p, d.Estilo));
            return Touki.Manto.Active ? bonus * 1.5f : bonus;
        }

        // Enfriamiento propio de cada técnica.
        private static readonly System.Collections.Generic.Dictionary<Tecnica, float> Listos
            = new System.Collections.Generic.Dictionary<Tecnica, float>();

        /// <summary>
        /// A technique that has never fired counts as ready.
        /// </summary>
        private static bool Listo(Tecnica t)
            => !Listos.TryGetValue(t, out float cuando) || Time.time >= cuando;

        // Orden en que se elige la postura activa cuando hay varias en el cuerpo.
        private static readonly Tecnica[] Prioridad =
        {
            Tecnica.LuzLarga, Tecnica.LunaCreciente, Tecnica.Supersonica, Tecnica.TajoAire,
            Tecnica.CorteRio, Tecnica.RemolinoNorte,
            Tecnica.EstocadaViento, Tecnica.CorteHechizo,
            Tecnica.DanzaCorriente, Tecnica.TormentaAcero
        };

        /// <summary>Con su postura activa, cada técnica conocida se intenta en el golpe; cada una tira
        /// su dado y su enfriamiento propios. Basta con que una salga para contar. Justo después de
        /// usar una técnica, cuenta como hecho.</summary>
        public static bool Intentar(Player p)
        {
            if (p == null || !Maestria.Armed(p)) return false;
            // Within 0.7 s of a technique this reports success without rolling anything.
            if (Time.time - Tecnicas.UltimoUso < 0.7f) return true;
            var se = p.GetSEMan();
            bool fundio = false;
            // Las técnicas con su postura activa se intentan en cada golpe.
            foreach (var d in Tecnicas.ConPostura)
            {
                if (d.Id == Tecnica.Supersonica) continue; // la supersónica no se intenta aquí
                if (PosturaDe(d.Id) == 0 || !se.HaveStatusEffect(PosturaDe(d.Id))) continue;
                if (IntentarUna(p, d.Id)) fundio = true;
            }
            return fundio;
        }

        static bool IntentarUna(Player p, Tecnica t)
        {
            var def = Tecnicas.Def(t);
            if (def == null || !Tecnicas.ArmaValida(p, def)) return false;
            // The shield has its own 0.35 s gate and runs before any roll. The Remolino returns
            // true even when that gate skipped the shield.
            if (t == Tecnica.RemolinoNorte || t == Tecnica.TormentaAcero) Escudo(p, def);
            if (t == Tecnica.RemolinoNorte) return true; // el Remolino solo da el escudo
            // Only the rank above the requirement counts, and it is never negative.
            int m = Mathf.Max(0, Estilos.Rank(p, def.Estilo) - def.Rango);
            // Probabilidad, su tope y la estamina de cada técnica.
            float skill = p.GetSkillFactor(p.GetCurrentWeapon().m_shared.m_skillType);
            float chance, cooldown, stamina;
            switch (t)
            {
                case Tecnica.LuzLarga: chance = 0.20f; cooldown = 0.4f; stamina = 0.35f; break;
                case Tecnica.RemolinoNorte: chance = 0.30f; cooldown = 0.6f; stamina = 0.4f; break;
                case Tecnica.TormentaAcero: chance = 0.25f; cooldown = 0.5f; stamina = 0.45f; break;
                case Tecnica.CorteRio: chance = 0.45f; cooldown = 0.8f; stamina = 0.5f; break;
                case Tecnica.DanzaCorriente: chance = 0.35f; cooldown = 0.65f; stamina = 0.5f; break;
                case Tecnica.TajoAire:
                case Tecnica.EstocadaViento: chance = 0.35f; cooldown = 0.7f; stamina = 0.4f; break;
                default: chance = 0.30f; cooldown = 0.6f; stamina = 0.45f; break;
            }
            // The table's cooldown value is used only as the cap on the chance. The actual delay
            // between uses is the fixed 0.35 s below. Worked example: CorteRio with 2 extra ranks
            // and skill 0.5 gives 0.45 + 0.08 + 0.1 = 0.63, under its 0.8 cap.
            chance = Mathf.Min(cooldown, chance + 0.04f * m + 0.2f * skill);
            // CorteRio is certain to trigger within 1.5 s of taking damage or parrying, but it
            // still respects its own cooldown.
            if (t == Tecnica.CorteRio
                && Time.time - Mathf.Max(CombatState.LastDamagedTime, CombatState.LastParryTime) < 1.5f)
                chance = 1f;
            if (!Listo(t) || Random.value > chance) return false;
            // Pequeño enfriamiento propio por técnica.
            Listos[t] = Time.time + 0.35f;
            def.Ejecutar(p, Touki.Manto.Active, stamina, true, false);
            return true;
        }

        /// <summary>Corta los proyectiles hostiles que vienen por delante, a lo largo de la línea del
        /// tajo: cada uno se rompe con su efecto de hechizo cortado.</summary>
        public static void CortarProyectiles(Player p, Vector3 origen, Vector3 dir, float alcance, Color color)
        {
            // Dead entries are pruned before the scan.
            PRIRONOR.Core.ProyectilesVivos.Limpiar();
            // Projectiles are collected first and broken after the scan, so nothing changes the
            // collection while it is being enumerated.
            var cortados = new System.Collections.Generic.List<Projectile>();
            foreach (var pr in PRIRONOR.Core.ProyectilesVivos.Todos)
            {
                if (pr == null) continue;
                var d = pr.transform.position - origen;
                // a is the distance along dir, which assumes dir is normalised. Projectiles up to
                // 1 m behind the origin still count.
                float a = Vector3.Dot(d, dir);
                if (a < -1f || a > alcance) continue;
                if ((d - dir * a).sqrMagnitude > 2f * 2f) continue; // ±2 m de margen lateral
                var dueno = PRIRONOR.Core.ProyectilesVivos.Dueno(pr);
                // Projectiles with no known owner are treated as hostile.
                if (dueno == p || (dueno != null && !Maestria.Hostile(p, dueno))) continue; // solo hostiles
                cortados.Add(pr);
            }
            foreach (var pr in cortados)
            {
                TajoAnillo.HechizoCortado(pr.transform.position, dir, 0.8f);
                PRIRONOR.Core.ProyectilesVivos.Romper(pr);
            }
        }

        /// <summary>Rompe los proyectiles hostiles dentro del radio, con rizos de viento donde se
        /// rompen.</summary>
        public static void RomperEnRadio(Player p, Vector3 centro, float radio, Color color)
        {
            PRIRONOR.Core.ProyectilesVivos.Limpiar();
            var cortados = new System.Collections.Generic.List<Projectile>();
            foreach (var pr in PRIRONOR.Core.ProyectilesVivos.Todos)
            {
                if (pr == null) continue;
                if ((pr.transform.position - centro).sqrMagnitude > radio * radio) continue;
                var dueno = PRIRONOR.Core.ProyectilesVivos.Dueno(pr);
                if (dueno == p || (dueno != null && !Maestria.Hostile(p, dueno))) continue; // solo hostiles
                cortados.Add(pr);
            }
            foreach (var pr in cortados)
            {
                // Rizos de viento en el punto de ruptura.
                if (MTEspadaPlugin.EfectosTajo.Value)
                    TrazosViento.Rizos(pr.transform.position,
                        (pr.transform.position - centro).normalized, 3, color, 0.7f);
                PRIRONOR.Core.ProyectilesVivos.Romper(pr);
            }
        }

        /// <summary>Escudo del Remolino y de la Tormenta: rompe los proyectiles hostiles cerca del
        /// cuerpo y muestra la cúpula de viento, mayor si cortó alguno.</summary>
        private static void Escudo(Player p, DefTecnica d)
        {
            if (Time.time < _escudoListo) return;
            _escudoListo = Time.time + 0.35f;
            Vector3 c = p.transform.position + Vector3.up * 1.1f;
            int cortados = 0;
            PRIRONOR.Core.ProyectilesVivos.Limpiar();
            foreach (var pr in PRIRONOR.Core.ProyectilesVivos.Todos)
            {
                if (pr == null) continue;
                var dlt = pr.transform.position - c;
                if (dlt.sqrMagnitude > 16f) continue; // 4 m alrededor del cuerpo
                var dueno = PRIRONOR.Core.ProyectilesVivos.Dueno(pr);
                if (dueno == p || (dueno != null && !Maestria.Hostile(p, dueno))) continue;
                if (MTEspadaPlugin.EfectosTajo.Value)
                    TrazosViento.Rizos(pr.transform.position, -dlt.normalized, 3, d.Color, 0.7f);
                PRIRONOR.Core.ProyectilesVivos.Romper(pr);
                cortados++;
            }
            // The dome is always shown. It is drawn larger when at least one projectile was
            // broken.
            TajoAnillo.Cupula(c, d.Color, cortados > 0 ? 2.4f : 2.0f);
        }
    }
}
