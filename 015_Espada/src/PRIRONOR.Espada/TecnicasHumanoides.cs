using HarmonyLib;
using PRIRONOR.Core.Npc;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;

namespace PRIRONOR.Espada
{
    // Técnicas para humanoides que no son el jugador local (NPC armados): usan su propia
    // arma, con sus daños y skill, y salen desde su posición. Solo las lanza el dueño
    // de su ZNetView.
    public static class TecnicasHumanoides
    {
        // Tajo de aire hacia un enemigo, con la espada del actor.
        public static bool Tajo(Character actor, Character objetivo, float poder)
        {
            // The target must be alive and an enemy of the actor.
            if (objetivo == null || objetivo.IsDead() || !BaseAI.IsEnemy(actor, objetivo))
                return false;

            Vector3 origen = actor.GetCenterPoint() + actor.transform.forward * 0.8f;
            // The direction is measured from the slash's real origin, not from the actor's centre,
            // so it heads straight at the target.
            return TajoDir(actor, (objetivo.GetCenterPoint() - origen).normalized, poder, (int)Tecnica.TajoAire);
        }

        // Tajo volador en una dirección con la técnica dada, o el Tajo de Aire si no existe.
        public static bool TajoDir(Character actor, Vector3 dir, float poder, int tecnica)
        {
            ItemDrop.ItemData weapon = Espada(actor);
            if (weapon == null)
                return false;

            // An unknown id falls back to Tajo de Aire.
            DefTecnica def = Tecnicas.Def((Tecnica)tecnica) ?? Tecnicas.Def(Tecnica.TajoAire);
            HitData.DamageTypes dmg = weapon.GetDamage();
            // NPCs get no rank or skill scaling. With poder 1, Tajo de Aire deals 55% of the
            // weapon's damage.
            dmg.Modify(def.Dano * poder);
            Golpe g = new Golpe
            {
                AtacanteNpc = actor,
                Dano = dmg,
                Skill = Skills.SkillType.Swords,
                Empuje = def.Empuje,
                Tambaleo = def.Tambaleo,
                Herramienta = 0,
                TecnicaId = def.Id
            };

            Vector3 origen = actor.GetCenterPoint() + actor.transform.forward * 0.8f;

            // NPCs always fire without Toki and at the base Alcance.
            TajoVolador.Lanzar(g, def, origen, dir.normalized, def.Alcance, false);
            return true;
        }

        // Efecto visual de área del actor: forma 0 Tormenta, 1 Danza, 3 cúpula, 4 paso de
        // viento y cualquier otra la onda. Salvo la cúpula y el paso, añade un tajo delante.
        public static bool Area(Character actor, Vector3 centro, float radio, int forma)
        {
            if (actor == null || actor.IsDead())
                return false;

            Vector3 frente = actor.transform.forward;
            // Form 2 and any unlisted value fall to the wave.
            switch (forma)
            {
                case 0:
                    TajoAnillo.Tormenta(centro, Tecnicas.Def(Tecnica.TormentaAcero).Color, radio);
                    break;
                case 1:
                    TajoAnillo.Danza(centro, frente, Tecnicas.Def(Tecnica.DanzaCorriente).Color, radio);
                    break;
                // The dome and the wind step return early and skip the extra front slash.
                case 3:
                    TajoAnillo.Cupula(centro, Tecnicas.Def(Tecnica.TormentaAcero).Color, radio);
                    return true;
                case 4:
                    PasivasNuevasVfx.PasoViento(centro, frente, Tecnicas.Def(Tecnica.TajoAire).Color);
                    return true;
                default:
                    TajoAnillo.Onda(centro, frente, Tecnicas.Def(Tecnica.TajoAire).Color, radio);
                    break;
            }

            PRIRONOR.Espada.Tajo.SpawnAt(actor.transform.position + Vector3.up * 1.1f + frente * 0.8f, frente,
                Tecnicas.Def(Tecnica.TajoAire).Color, 2.2f, 0.35f, 0f);
            return true;
        }

        // Anillo alrededor del actor con su arma cuerpo a cuerpo: Tormenta de Acero, Danza de
        // la Corriente o la cúpula. Daños y skill del arma.
        public static bool Anillo(Character actor, Tecnica tecnica, float poder)
        {
            ItemDrop.ItemData weapon = ArmaCuerpo(actor);
            DefTecnica def = Tecnicas.Def(tecnica);
            // Only ring techniques are accepted, and an unknown id returns false.
            if (weapon == null || def == null || def.Forma != Forma.Anillo)
                return false;

            HitData.DamageTypes dmg = weapon.GetDamage();
            dmg.Modify(def.Dano * poder);
            Golpe g = new Golpe
            {
                AtacanteNpc = actor,
                Dano = dmg,
                Skill = weapon.m_shared.m_skillType,
                Empuje = def.Empuje,
                Tambaleo = def.Tambaleo,
                Herramienta = 0,
                TecnicaId = def.Id
            };

            Vector3 centro = actor.transform.position + Vector3.up;
            // Any ring technique other than these two draws the dome visual.
            int estilo = tecnica == Tecnica.TormentaAcero ? 0
                : tecnica == Tecnica.DanzaCorriente ? 1 : 3;
            Area(actor, centro, def.Alcance, estilo);

            float radio = def.Alcance;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!g.EsObjetivo(c))
                    continue;
                Vector3 delta = c.GetCenterPoint() - centro;
                float tope = radio + c.GetRadius();
                // For NPCs the dome is a plain sphere, with no extra margin below. The flat ring
                // keeps the same ±2.5 m height window as the player's ring.
                bool alcanza = def.Cupula ? delta.sqrMagnitude <= tope * tope
                    : new Vector2(delta.x, delta.z).sqrMagnitude <= tope * tope
                      && Mathf.Abs(delta.y) <= 2.5f;
                if (!alcanza)
                    continue;
                Vector3 planar = new Vector3(delta.x, 0f, delta.z);
                g.Aplicar(c, c.GetCenterPoint(),
                    planar.sqrMagnitude > 0.01f ? planar.normalized : actor.transform.forward);
            }

            return true;
        }

        // Guardia: resistencia a golpes físicos durante unos segundos, si el actor lleva
        // arma cuerpo a cuerpo y no la tiene ya puesta.
        public static bool Guardia(Character actor, float segundos)
        {
            if (ArmaCuerpo(actor) == null)
                return false;

            SEMan sEMan = actor.GetSEMan();
            // A guard that is already active is not refreshed or stacked.
            if (sEMan == null || sEMan.HaveStatusEffect(GuardiaNpc.name.GetStableHashCode()))
                return false;

            // The duration is written on the single shared instance each time, before adding it.
            GuardiaNpc.m_ttl = segundos;
            sEMan.AddStatusEffect(GuardiaNpc, true);
            Area(actor, actor.transform.position + Vector3.up * 1.1f, 2.2f, 3);
            return true;
        }

        /// <summary>
        /// Created once on first use and shared by every NPC.
        /// </summary>
        private static SE_Stats _guardia;

        // Resistencia a daño contundente, cortante y perforante.
        private static SE_Stats GuardiaNpc
        {
            get
            {
                if (_guardia != null)
                    return _guardia;
                _guardia = ScriptableObject.CreateInstance<SE_Stats>();
                _guardia.name = "SE_MT_GuardiaNpc";
                _guardia.m_name = "";
                foreach (HitData.DamageType t in new[]
                    { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce })
                    _guardia.m_mods.Add(new HitData.DamageModPair
                    {
                        m_type = t,
                        m_modifier = HitData.DamageModifier.Resistant
                    });
                return _guardia;
            }
        }

        // Cualquier arma que no sea arco, ballesta, magia ni puños.
        private static ItemDrop.ItemData ArmaCuerpo(Character actor)
        {
            Humanoid humano = actor as Humanoid;
            if (humano == null || actor.IsDead())
                return null;
            // The ownership check here gates every caller that needs a melee weapon.
            ZNetView nview = actor.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return null;
            ItemDrop.ItemData weapon = humano.GetCurrentWeapon();
            if (weapon == null)
                return null;
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed:
                    return null;
                default:
                    return weapon;
            }
        }

        // Solo espadas.
        private static ItemDrop.ItemData Espada(Character actor)
        {
            Humanoid humano = actor as Humanoid;
            if (humano == null || actor.IsDead())
                return null;
            ZNetView nview = actor.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return null;
            ItemDrop.ItemData weapon = humano.GetCurrentWeapon();
            return weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Swords ? weapon : null;
        }
    }

    // Puente de las técnicas de NPC del Core hacia las de espada.
    internal sealed class TecnicasNpcEspada : ITecnicasNpc
    {
        public bool Tajo(Character actor, Character objetivo, float poder)
            => TecnicasHumanoides.Tajo(actor, objetivo, poder);

        public bool TajoDir(Character actor, Vector3 direccion, float poder, TajoNpc tajo)
            => TecnicasHumanoides.TajoDir(actor, direccion, poder,
                tajo == TajoNpc.LunaCreciente ? (int)Tecnica.LunaCreciente : (int)Tecnica.TajoAire);

        public bool Area(Character actor, Vector3 centro, float radio, FormaAreaNpc forma)
            => TecnicasHumanoides.Area(actor, centro, radio, (int)forma);
    }
}
