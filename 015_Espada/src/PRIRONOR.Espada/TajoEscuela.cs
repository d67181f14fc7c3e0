using System.Reflection;
using HarmonyLib;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// El arma deja su tajo en el aire de forma aleatoria y sin coste: la manera de
    /// que la escuela se vea mientras se la usa, también cuando sigue un combo normal.
    /// </summary>
    public static class TajoEscuela
    {
        public static float UltimoTajo = -999f;
        private static float _roll = 1f;

        /// <summary>
        /// Qué escuela habla con el arma que se blande.
        /// </summary>
        public static Estilo Elegir(Player p, ItemDrop.ItemData arma, bool secundario)
        {
            int esp = arma != null && arma.m_shared.m_skillType == Skills.SkillType.Swords ? Estilos.Rank(p, Estilo.Espada) : 0;
            int agua = Estilos.Rank(p, Estilo.Agua);
            int norte = Estilos.Rank(p, Estilo.Norte);
            // Tras una parada reciente manda el Agua.
            if (agua > 0 && Time.time - CombatState.LastParryTime < 1.5f) return Estilo.Agua;
            // Con el ataque secundario manda el Norte.
            if (norte > 0 && secundario) return Estilo.Norte;
            // La Espada manda corriendo o dentro del Iai.
            if (esp > 0 && (p.IsRunning() || Time.time < Iai.PrimerGolpeHasta)) return Estilo.Espada;
            // Si no, la escuela de más rango.
            if (esp >= agua && esp >= norte) return Estilo.Espada;
            return agua >= norte ? Estilo.Agua : Estilo.Norte;
        }

        public static void AlAtacar(Player p, ItemDrop.ItemData arma, bool secundario)
        {
            if (p == null || arma == null || !MTEspadaPlugin.EfectosTajo.Value) return;
            if (Time.time - UltimoTajo < 0.2f) return;
            // Sin arma, el Norte suelta puñetazos en vez de tajo.
            if (arma.m_shared.m_skillType == Skills.SkillType.Unarmed)
            {
                if (Estilos.Rank(p, Estilo.Norte) < 1) return;
                UltimoTajo = Time.time;
                var punoColor = PRIRONOR.Core.Touki.Manto.Active
                    ? Color.Lerp(Tecnicas.Norte, Tajo.Toki, 0.5f)
                    : Color.Lerp(Tecnicas.Norte, Color.white, 0.30f);
                TajoAnillo.Punetazos(p.transform.position + Vector3.up * 1.2f,
                    Movimiento.Plano(p.transform.forward, Vector3.forward),
                    punoColor,
                    2 + Estilos.Rank(p, Estilo.Norte) / 2);
                return;
            }
            var escuela = Elegir(p, arma, secundario);
            int r = Estilos.Rank(p, escuela);
            if (r < 1) return;

            // Una postura Sagrada sirve de faro: el tajo se pinta un poco más a menudo.
            var sem = p.GetSEMan();
            bool adepto = sem != null && (sem.HaveStatusEffect(SE_PosturaViento.Hash) || sem.HaveStatusEffect(SE_PosturaLuz.Hash) || sem.HaveStatusEffect(SE_PosturaLuna.Hash) || sem.HaveStatusEffect(SE_PosturaAgua.Hash) || sem.HaveStatusEffect(SE_PosturaNorte.Hash));
            float probabilidad = Mathf.Clamp01(0.12f + 0.07f * r + (adepto ? 0.25f : 0f) + (PRIRONOR.Core.Touki.Manto.Active ? 0.10f : 0f));
            if (UnityEngine.Random.value > probabilidad) return;

            UltimoTajo = Time.time;
            _roll = -_roll; // y no siempre al mismo lado
            var color = escuela == Estilo.Norte ? Tecnicas.Norte : escuela == Estilo.Agua ? Tecnicas.Agua : Tajo.Supersonica;
            if (PRIRONOR.Core.Touki.Manto.Active) color = Color.Lerp(color, Tajo.Toki, 0.35f);

            // El tajo enfila hacia donde mira el jugador, en el plano.
            var fwd = Movimiento.Plano(p.transform.forward, Vector3.forward);
            TrazoArma.Realzar(p, color, r);
            float alcanceGolpe = GolpeTajo(p, arma, r, fwd, color);
            var origen = p.transform.position + Vector3.up * 1.1f + fwd * alcanceGolpe * 0.6f;
            Tajo.SpawnAt(origen, fwd, color, alcanceGolpe, 0.35f, 30f * _roll);
            if (escuela == Estilo.Agua && r >= 2) PasivasNuevasVfx.Gotas(origen, color);
            else if (escuela == Estilo.Norte && r >= 2)
            {
                PasivasNuevasVfx.Chispas(origen, fwd, color);
                if (r >= 5) GameCamera.instance?.AddShake(p.transform.position, 8f, 0.25f, false);
            }
        }

        /// <summary>
        /// Hace el daño de un tajo que entra de frente: una parte del daño físico del
        /// arma, mayor con el rango. Lo que queda a la espalda no se toca. Devuelve el
        /// alcance del tajo.
        /// </summary>
        private static float GolpeTajo(Player p, ItemDrop.ItemData arma, int r, Vector3 fwd, Color c)
        {
            float radio = 2.6f + 0.25f * r;
            var dano = arma.GetDamage();
            float danoBase = dano.GetTotalPhysicalDamage() * (0.25f + 0.05f * r);
            if (danoBase <= 0f) return radio;

            var origen = p.transform.position;
            foreach (var victima in Character.GetAllCharacters())
            {
                if (victima == null || victima == p || victima.IsDead() || !Maestria.Hostile(p, victima)) continue;
                var d = victima.transform.position - origen; d.y = 0f;
                float dist = d.magnitude;
                if (dist > radio + victima.GetRadius()) continue;
                if (dist > 0.3f && Vector3.Dot(fwd, d / dist) < 0.35f) continue; // a la espalda

                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = danoBase }, m_point = victima.GetCenterPoint(), m_dir = fwd, m_pushForce = 6f, m_staggerMultiplier = 0.5f, m_skill = arma.m_shared.m_skillType };
                hit.SetAttacker(p);
                OutgoingStylePatch.EnTecnica = true;
                try { victima.Damage(hit); }
                finally { OutgoingStylePatch.EnTecnica = false; }
                EstiloVfx.Burst(p, Estilo.Espada, hit.m_point);
            }
            return radio;
        }
    }

    /// <summary>
    /// Tras cada OnAttackTrigger del jugador local con un arma cuerpo a cuerpo reparte
    /// el tajo de escuela. Con la postura Supersónica, su propio corte ocupa su lugar.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    public static class TajoEscuelaPatch
    {
        private static readonly FieldInfo Pj = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo Arma = AccessTools.Field(typeof(Attack), "m_weapon");

        private static void Postfix(Attack __instance)
        {
            var p = Pj.GetValue(__instance) as Player;
            var arma = Arma.GetValue(__instance) as ItemDrop.ItemData;
            if (p == null || p != Player.m_localPlayer || p.IsDead() || arma == null) return;
            // Solo armas cuerpo a cuerpo.
            if (System.Array.IndexOf(PRIRONOR.Core.Touki.BodyLevel.MeleeWeapons, arma.m_shared.m_skillType) < 0) return;
            bool secundario = PRIRONOR.Core.Campos.AtaqueSecundario((Humanoid)p);

            var sem1 = p.GetSEMan();
            // El corte de la postura Supersónica sustituye al tajo de escuela.
            if (!secundario && sem1 != null && sem1.HaveStatusEffect(SE_PosturaSupersonica.Hash) && CorteSupersonico.DesdeAtaque(p, __instance))
            {
                TajoEscuela.UltimoTajo = Time.time;
                return;
            }
            TajoEscuela.AlAtacar(p, arma, secundario);
        }
    }
}
