/*
 * Keeps a catalog of weapon arts for five weapon families and tracks mastery XP for each family as
 * strings in the player's custom data. It also provides a hotbar kit and a journal page built on
 * that data. Practice goes through Practicar or PracticarArte into Sumar. Rank takes the rank
 * derived from XP and caps it with Estilos.RequirementCap. Revisar compares that rank with a
 * stored "seen" rank to announce rank-ups and newly learned arts. Each art subclass runs its
 * Efecto as a coroutine that draws visuals and applies hits through ArmasController, using the aim
 * and strike data carried in a SalidaArma.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using I18n = PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// Catálogo de artes y progreso por familia. La UI está en el kit barra armas.
    public static class ArtesArma
    {
        /// <summary>
        /// These are the only families that count as having the kit. EsFamilia, Practicar, Sumar,
        /// Revisar and the journal all check or iterate this array, so a skill missing from it
        /// never gains XP and never shows the bar.
        /// </summary>
        public static readonly Skills.SkillType[] Familias =
        {
            Skills.SkillType.Spears, Skills.SkillType.Clubs, Skills.SkillType.Axes,
            Skills.SkillType.Knives, Skills.SkillType.Polearms,
        };

        /// <summary>
        /// Rango is the family rank at which Conoce starts returning true. Ancho means different
        /// things per subclass: it is a cone angle in degrees for ArteCono, ArteSaltoAtras and
        /// ArteAbanico, and a line width for ArteEmbestida and ArteLinea. The journal and the bar
        /// list arts in this array order.
        /// </summary>
        public static readonly DefArteArma[] Todas =
        {
            new ArteEmbestida { Id = ArteArmaId.LanzaEmbestida, Arma = Skills.SkillType.Spears, Rango = 1, Estamina = 20f, Toki = 8f, Enfriamiento = 8f, Dano = 1.2f, Alcance = 8f, Ancho = 1.2f, Empuje = 20f, Tambaleo = 1.5f, Color = new Color(0.7f, 0.9f, 1f), Clave = "spear_lunge" },
            new ArteSaltoAtras { Id = ArteArmaId.LanzaPertiga, Arma = Skills.SkillType.Spears, Rango = 2, Estamina = 22f, Toki = 10f, Enfriamiento = 12f, Dano = 0.9f, Alcance = 3.5f, Ancho = 120f, Empuje = 45f, Tambaleo = 2.5f, Color = new Color(0.6f, 1f, 0.75f), Clave = "spear_vault" },
            new ArteSismo { Id = ArteArmaId.MazaSismo, Arma = Skills.SkillType.Clubs, Rango = 1, Estamina = 24f, Toki = 10f, Enfriamiento = 10f, Dano = 1.1f, Alcance = 4f, Empuje = 25f, Tambaleo = 3f, Color = new Color(1f, 0.6f, 0.2f), Clave = "club_quake" },
            new ArteGiro { Id = ArteArmaId.MazaGiro, Arma = Skills.SkillType.Clubs, Rango = 2, Pulsos = 3, Estamina = 30f, Toki = 14f, Enfriamiento = 14f, Dano = 0.6f, Alcance = 3f, Empuje = 15f, Tambaleo = 1.5f, Color = new Color(1f, 0.75f, 0.35f), Clave = "club_spin" },
            new ArteCono { Id = ArteArmaId.HachaHendidura, Arma = Skills.SkillType.Axes, Rango = 1, Estamina = 20f, Toki = 8f, Enfriamiento = 8f, Dano = 1.5f, Alcance = 4f, Ancho = 80f, Empuje = 10f, Tambaleo = 2f, Sangrado = true, Color = new Color(1f, 0.4f, 0.3f), Clave = "axe_cleave" },
            new ArteGiro { Id = ArteArmaId.HachaTorbellino, Arma = Skills.SkillType.Axes, Rango = 2, Pulsos = 2, Estamina = 28f, Toki = 12f, Enfriamiento = 14f, Dano = 0.8f, Alcance = 3.5f, Empuje = 15f, Tambaleo = 1.5f, Sangrado = true, Color = new Color(1f, 0.3f, 0.25f), Clave = "axe_whirl" },
            new ArteCono { Id = ArteArmaId.DagaDanza, Arma = Skills.SkillType.Knives, Rango = 1, Pulsos = 4, Estamina = 18f, Toki = 6f, Enfriamiento = 8f, Dano = 0.35f, Alcance = 3f, Ancho = 100f, Empuje = 3f, Tambaleo = 0.5f, Sangrado = true, Color = new Color(0.75f, 0.55f, 1f), Clave = "knife_dance" },
            new ArteAbanico { Id = ArteArmaId.DagaAbanico, Arma = Skills.SkillType.Knives, Rango = 2, Pulsos = 5, Estamina = 22f, Toki = 10f, Enfriamiento = 12f, Dano = 0.6f, Alcance = 12f, Ancho = 50f, Empuje = 5f, Tambaleo = 0.8f, Sangrado = true, Color = new Color(0.8f, 0.7f, 1f), Clave = "knife_fan" },
            new ArteCono { Id = ArteArmaId.AtgeirBarrido, Arma = Skills.SkillType.Polearms, Rango = 1, Estamina = 22f, Toki = 8f, Enfriamiento = 9f, Dano = 1f, Alcance = 4.5f, Ancho = 240f, Empuje = 30f, Tambaleo = 2f, Color = new Color(1f, 0.95f, 0.55f), Clave = "atgeir_sweep" },
            new ArteLinea { Id = ArteArmaId.AtgeirVendaval, Arma = Skills.SkillType.Polearms, Rango = 2, Estamina = 26f, Toki = 12f, Enfriamiento = 12f, Dano = 1.2f, Alcance = 12f, Ancho = 1.2f, Empuje = 20f, Tambaleo = 1.5f, Color = new Color(0.8f, 1f, 0.9f), Clave = "atgeir_gale" },
            new ArteGuardia { Id = ArteArmaId.LanzaGuardia, Arma = Skills.SkillType.Spears, Rango = 3, Activacion = Activacion.Instantanea, Pulsos = 6, Estamina = 20f, Toki = 8f, Enfriamiento = 16f, Dano = 0.35f, Alcance = 3.5f, Ancho = 110f, Empuje = 30f, Tambaleo = 1.2f, Duracion = 3f, Reduccion = 0.4f, Color = new Color(0.55f, 0.85f, 1f), Clave = "spear_guard" },
            new ArteSaltoCaida { Id = ArteArmaId.LanzaDragon, Arma = Skills.SkillType.Spears, Rango = 4, Estamina = 30f, Toki = 15f, Enfriamiento = 18f, Dano = 1.8f, Alcance = 3.5f, Empuje = 30f, Tambaleo = 3f, Color = new Color(0.45f, 0.75f, 1f), Clave = "spear_dragon" },
            new ArteInamovible { Id = ArteArmaId.MazaInamovible, Arma = Skills.SkillType.Clubs, Rango = 3, Activacion = Activacion.Instantanea, Estamina = 18f, Toki = 8f, Enfriamiento = 24f, Alcance = 1.2f, Duracion = 5f, Reduccion = 0.35f, Color = new Color(1f, 0.7f, 0.3f), Clave = "club_stand" },
            new ArteOndas { Id = ArteArmaId.MazaDemoledor, Arma = Skills.SkillType.Clubs, Rango = 4, Pulsos = 3, Estamina = 32f, Toki = 16f, Enfriamiento = 16f, Dano = 0.9f, Alcance = 4f * 0.6f, Empuje = 25f, Tambaleo = 3f, Color = new Color(1f, 0.55f, 0.2f), Clave = "club_crush" },
            new ArteSed { Id = ArteArmaId.HachaSed, Arma = Skills.SkillType.Axes, Rango = 3, Activacion = Activacion.Instantanea, Estamina = 15f, Toki = 8f, Enfriamiento = 25f, Alcance = 10f, Color = new Color(0.9f, 0.15f, 0.2f), Clave = "axe_thirst" },
            new ArteBumeran { Id = ArteArmaId.HachaBumeran, Arma = Skills.SkillType.Axes, Rango = 4, Estamina = 26f, Toki = 12f, Enfriamiento = 14f, Dano = 0.9f, Alcance = 14f, Ancho = 1f, Empuje = 10f, Tambaleo = 1.2f, Sangrado = true, Color = new Color(1f, 0.35f, 0.3f), Clave = "axe_boomerang" },
            new ArteContra { Id = ArteArmaId.DagaContra, Arma = Skills.SkillType.Knives, Rango = 3, Activacion = Activacion.Instantanea, Estamina = 12f, Toki = 6f, Enfriamiento = 10f, Dano = 1.4f, Alcance = 5f, Empuje = 10f, Tambaleo = 3f, Duracion = 1.2f, Sangrado = true, Color = new Color(0.7f, 0.45f, 1f), Clave = "knife_parry" },
            new ArteSombra { Id = ArteArmaId.DagaSombra, Arma = Skills.SkillType.Knives, Rango = 4, Estamina = 24f, Toki = 12f, Enfriamiento = 16f, Dano = 2.2f, Alcance = 10f, Ancho = 90f, Empuje = 5f, Tambaleo = 2f, Sangrado = true, Color = new Color(0.5f, 0.35f, 0.9f), Clave = "knife_shadow" },
            new ArteMolino { Id = ArteArmaId.AtgeirMolino, Arma = Skills.SkillType.Polearms, Rango = 3, Activacion = Activacion.Instantanea, Pulsos = 6, Estamina = 24f, Toki = 10f, Enfriamiento = 18f, Dano = 0.3f, Alcance = 3.2f, Empuje = 35f, Tambaleo = 1f, Color = new Color(1f, 0.9f, 0.6f), Clave = "atgeir_mill" },
            new ArteGiroAvance { Id = ArteArmaId.AtgeirSiega, Arma = Skills.SkillType.Polearms, Rango = 4, Pulsos = 4, Estamina = 32f, Toki = 15f, Enfriamiento = 18f, Dano = 0.6f, Alcance = 3.2f, Empuje = 20f, Tambaleo = 1.5f, Color = new Color(0.75f, 1f, 0.85f), Clave = "atgeir_reap" },
        };

        /// <summary>
        /// This is a linear search. An id that is not in Todas gives null, and DeId checks for
        /// that.
        /// </summary>
        public static DefArteArma Def(ArteArmaId id) => Array.Find(Todas, d => d.Id == id);
        public static bool EsFamilia(Skills.SkillType s) => Array.IndexOf(Familias, s) >= 0;
        /// <summary>
        /// A null anywhere along the chain (no player, no weapon, no shared data) gives None, which
        /// is not a family, so ConKit is false when unarmed.
        /// </summary>
        public static Skills.SkillType ArmaEnMano(Player p) => p?.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.None;
        public static bool ConKit(Player p) => EsFamilia(ArmaEnMano(p));
        /// <summary>
        /// The translation key comes from the lowercased enum name; for example, Spears gives
        /// "arma_spears".
        /// </summary>
        public static string NombreFamilia(Skills.SkillType s) => I18n.Tr.Get("arma_" + s.ToString().ToLowerInvariant());

        /// <summary>
        /// Both keys end in the enum name, so each family keeps its own XP entry and its own
        /// seen-rank entry.
        /// </summary>
        static string KeyXp(Skills.SkillType s) => "PRIRONOR.Espada.XP.Arma." + s;
        static string KeyVisto(Skills.SkillType s) => "PRIRONOR.Espada.ArmaRangoVisto." + s;

        public static int XP(Player p, Skills.SkillType s)
        {
            string v = null;
            if (p == null || !p.m_customData.TryGetValue(KeyXp(s), out v)) return 0;
            // Stored XP that is missing or unparsable reads as 0, and negative values are raised
            // to 0.
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? Math.Max(0, n) : 0;
        }

        /// <summary>
        /// The journal compares this capped rank with the uncapped MaestriaRules.Rank to show what
        /// still holds the player back.
        /// </summary>
        public static int Rank(Player p, Skills.SkillType s) =>
            Math.Min(MaestriaRules.Rank(XP(p, s)), Estilos.RequirementCap(p));

        public static bool Conoce(Player p, DefArteArma d) =>
            p != null && d != null && Rank(p, d.Arma) >= d.Rango;

        /// <summary>
        /// The journal page uses this check to stay hidden until some family has any XP.
        /// </summary>
        public static bool AlgunaPracticada(Player p)
        {
            return Array.Exists(Familias, s => XP(p, s) > 0);
        }

        /// Dueño vivo del progreso (limpia el throttle al cambiar de personaje).
        static Player _dueno;
        /// <summary>
        /// Holds the Time.time of the last accepted practice for each family. It is not tied to a
        /// player; RevisarDueno clears it when the player object changes.
        /// </summary>
        static readonly Dictionary<Skills.SkillType, float> UltimaPractica = new Dictionary<Skills.SkillType, float>();

        public static void Practicar(Player p, Skills.SkillType s, int cantidad)
        {
            if (p == null || cantidad <= 0 || !EsFamilia(s)) return;
            // Calls within 0.65 s of the last accepted one for the same family are dropped. For
            // example, if 10.0 is accepted, 10.5 is ignored and 10.7 is accepted. Only accepted
            // calls move the timestamp.
            if (UltimaPractica.TryGetValue(s, out float last) && Time.time - last < 0.65f) return;
            UltimaPractica[s] = Time.time;
            Sumar(p, s, cantidad);
        }

        /// Suma experiencia con bonus por descanso; nunca pasa del último umbral.
        public static void Sumar(Player p, Skills.SkillType s, int cantidad)
        {
            // Unlike Practicar, this applies no throttle, so direct callers add XP every time.
            if (p == null || cantidad <= 0 || !EsFamilia(s)) return;
            // The rested status effect multiplies the gain by 1.25.
            float descanso = ((Character)p).GetSEMan().HaveStatusEffect(Maestria.DescansadoHash) ? 1.25f : 1f;
            // The gain is clamped to 1..100 after all multipliers, so even a very small config
            // multiplier still gives 1 XP. For example, cantidad 4 while rested, with config and
            // Ritmo at 1, gives round(5) = 5.
            int bonus = Mathf.Clamp(Mathf.RoundToInt(cantidad * descanso * MTEspadaPlugin.Experiencia.Value * Ritmo.Crecimiento(p)), 1, 100);
            // The total stops at the last threshold of MaestriaRules.Umbrales, so XP beyond the
            // top rank is discarded.
            int final = Math.Min(MaestriaRules.Umbrales[MaestriaRules.Umbrales.Length - 1], XP(p, s) + bonus);
            p.m_customData[KeyXp(s)] = final.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A family only produces messages when its capped rank is above the stored seen rank. The
        /// seen rank is then raised, and every art with Rango in (visto, rank] is announced, so
        /// skipping several ranks at once announces all the arts in between. A lower rank never
        /// lowers the stored value.
        /// </summary>
        public static void Revisar(Player p)
        {
            foreach (Skills.SkillType s in Familias)
            {
                int rank = Rank(p, s);
                int visto = 0;
                // If parsing fails, int.TryParse sets visto to 0, which makes every rank up to the
                // current one count as new.
                if (p.m_customData.TryGetValue(KeyVisto(s), out var raw)) int.TryParse(raw, out visto);
                if (rank <= visto) continue;
                p.m_customData[KeyVisto(s)] = rank.ToString(CultureInfo.InvariantCulture);
                // Estilos.RankNames is indexed directly by the rank number.
                p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("arma_rank_up", NombreFamilia(s), Estilos.RankNames[rank]));
                foreach (DefArteArma a in Todas) if (a.Arma == s && a.Rango > visto && a.Rango <= rank)
                {
                    p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("arma_learned", a.Nombre));
                    Cronica.AnotarVariado(p, "cronica_technique", 4, "@arma_art_" + a.Clave);
                }
            }
        }

        /// <summary>
        /// Clears the throttle when a different player object appears, so timestamps from the
        /// previous character do not block practice.
        /// </summary>
        static void RevisarDueno(Player p)
        {
            if (_dueno == p) return;
            _dueno = p;
            UltimaPractica.Clear();
        }

        // —— Entrada desde la barra de armas ——
        internal static void PracticarArte(Player p, Skills.SkillType s)
        {
            // The owner check has to run before the throttle entry is removed and Practicar is
            // called.
            RevisarDueno(p);
            UltimaPractica.Remove(s); // el clic entrenado siempre da su minimo anti-abuso
            // The fixed amount 2 still passes through Sumar's multipliers and its 1..100 clamp.
            Practicar(p, s, 2);
        }
    }

    public static class BarraArmas
    {
        /// <summary>
        /// Registers the weapon kit and the journal page that draws each practiced family's
        /// progress.
        /// </summary>
        public static void Registrar()
        {
            new KitArmas().Registrar();
            // The page is hidden until AlgunaPracticada finds XP. Orden places it among the other
            // journal pages.
            PRIRONOR.Core.Diario.Paginas.Registrar(new PRIRONOR.Core.Diario.DiarioPagina
            {
                Id = "armas", TituloKey = "arma_title", Orden = 35,
                Dibujar = DibujarDiario, Visible = ArtesArma.AlgunaPracticada,
            });
        }

        static void DibujarDiario(Player p, DiarioEscritor e)
        {
            e.Titulo(I18n.Tr.Get("arma_title"));
            e.Parrafo(I18n.Tr.Get("arma_diary_intro"), DiarioEscritor.TintaSuave, 15);
            int[] umbrales = MaestriaRules.Umbrales;
            foreach (Skills.SkillType s in ArtesArma.Familias)
            {
                int xp = ArtesArma.XP(p, s);
                // Families with no XP are left off the page entirely.
                if (xp <= 0) continue;
                // raw is the rank from XP alone; rank also applies the Estilos cap, so raw can
                // exceed rank.
                int raw = MaestriaRules.Rank(xp);
                int rank = ArtesArma.Rank(p, s);
                e.Subtitulo(ArtesArma.NombreFamilia(s) + " · " + Estilos.RankNames[rank]);
                PasivasArma.Diario(e, s, rank);
                // The bar shows progress toward the next uncapped rank. For example, thresholds
                // 100 and 300 with xp 200 give 0.5 and the label "200 / 300". No bar is drawn at
                // the last threshold.
                if (raw < umbrales.Length - 1) e.Progreso(I18n.Tr.Get("arco_diary_next", Estilos.RankNames[raw + 1]), Mathf.InverseLerp(umbrales[raw], umbrales[raw + 1], xp), xp + " / " + umbrales[raw + 1]);
                // When the cap holds the rank below what XP has earned, shows in red what
                // Estilos.Falta reports for the next rank, if it reports anything.
                if (raw > rank)
                {
                    string falta = Estilos.Falta(p, rank + 1);
                    if (!string.IsNullOrEmpty(falta)) e.Parrafo(falta, DiarioEscritor.TintaRoja, 14);
                }
                foreach (DefArteArma a in ArtesArma.Todas) if (a.Arma == s)
                {
                    bool ok = ArtesArma.Conoce(p, a);
                    // Known arts show their detail text. Locked arts show the rank name they need
                    // and are faded.
                    e.Dato(a.Nombre, ok ? a.Detalle(p) : I18n.Tr.Get("arco_diary_locked", Estilos.RankNames[a.Rango]), ok ? (Color?)null : DiarioEscritor.TintaSuave);
                    e.Parrafo(a.Descripcion, ok ? (Color?)null : DiarioEscritor.TintaSuave, 13);
                }
            }
            e.Parrafo(I18n.Tr.Get("arma_diary_practice"), DiarioEscritor.TintaSuave, 14);
        }
    }

    /// Barra de armas: las artes conocidas del arma en mano y las técnicas que la usan.
    public sealed class KitArmas : KitHabilidades
    {
        public KitArmas() : base("armas", 5) { }
        /// <summary>
        /// The bar is active only while a weapon from one of the five families is in hand.
        /// </summary>
        public override bool Activo(Player p) => ArtesArma.ConKit(p);
        public override string Nombre(Player p) => ArtesArma.NombreFamilia(ArtesArma.ArmaEnMano(p));
        /// <summary>
        /// The key includes the weapon type, so each family keeps a separate bar key.
        /// </summary>
        public override string Clave(Player p) => "PRIRONOR.Espada.BarraArma." + ArtesArma.ArmaEnMano(p);
        public override bool SoloEquipado => true;
        public override IEnumerable<Habilidad> Todas => ArtesArma.Todas;
        protected override string VaciaKey => "arma_wheel_none";
        /// <summary>
        /// First yields the known arts of the held weapon's family, in catalog order, then the
        /// master's techniques that are both known and valid for that weapon.
        /// </summary>
        public override IEnumerable<Habilidad> Habilidades(Player p)
        {
            Skills.SkillType arma = ArtesArma.ArmaEnMano(p);
            foreach (DefArteArma d in ArtesArma.Todas)
                if (d.Arma == arma && ArtesArma.Conoce(p, d)) yield return d;
            // Técnicas del maestro que empuñan con esta arma
            foreach (DefTecnica t in Tecnicas.Usables())
                if (Tecnicas.Conoce(p, t) && Tecnicas.ArmaValida(p, t)) yield return t;
        }
        protected override string IdDe(Habilidad h)
        {
            // Arts serialize as "a:" plus the numeric id and techniques as "t:" plus the numeric
            // id; for example, an art id of 3 gives "a:3". Any other ability gives null.
            if (!(h is DefArteArma a)) return h is DefTecnica tc ? "t:" + ((int)tc.Id).ToString(CultureInfo.InvariantCulture) : null;
            return "a:" + ((int)a.Id).ToString(CultureInfo.InvariantCulture);
        }
        protected override Habilidad DeId(Player p, string id)
        {
            // Rejects an id that is empty, shorter than 3 characters, has no colon at index 1, or
            // has a non-integer tail.
            if (string.IsNullOrEmpty(id) || id.Length < 3 || id[1] != ':' ||
                !int.TryParse(id.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return null;
            // Any prefix other than 'a' is treated as a technique id.
            if (id[0] == 'a')
            {
                DefArteArma a = ArtesArma.Def((ArteArmaId)n);
                // Resolves to null when the art is no longer known or the player holds a different
                // family's weapon, so saved slots only come back for the matching weapon.
                return a != null && ArtesArma.Conoce(p, a) && ArtesArma.ArmaEnMano(p) == a.Arma ? a : null;
            }
            DefTecnica t = Tecnicas.Def((Tecnica)n);
            return t != null && Tecnicas.Conoce(p, t) && Tecnicas.ArmaValida(p, t) ? t : null;
        }
    }

    /// Datos con los que se ejecuta un arte: golpe, alcance y orientación.
    public sealed class SalidaArma
    {
        public Golpe Golpe;
        public float Alcance;
        public int Sobra;
        public bool ConToki;
        /// <summary>
        /// In the effects below, Pos is the ground centre, Pecho is the origin of lines and cones,
        /// and Fwd is the aim direction.
        /// </summary>
        public Vector3 Pos, Fwd, Pecho;
    }

    public class ArteEmbestida : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            // The end point and the chest position are taken before the jump, so the delayed hit
            // follows the original line.
            Vector3 fin = ArcoController.FinRecta(s.Pecho, s.Fwd, s.Alcance);
            ArcoVfx.Perforante(s.Pecho, fin, Color);
            TrazosViento.Abanico(s.Pecho, s.Fwd, 3f, 3, Color);
            // Arranque explosivo al frente.
            Desplazamiento.Empezar("salto_arma");
            // The forward push scales with reach; for example, an Alcance of 8 gives 27.2 forward
            // plus 3 up.
            p.ForceJump(s.Fwd * (s.Alcance * 3.4f) + Vector3.up * 3f, false);
            yield return new WaitForSeconds(0.25f);
            // The hit lands 0.25 s after the leap and extends 1.5 units past the line's end.
            ArmasController.Linea(p, s.Golpe, s.Pecho, fin + s.Fwd * 1.5f, Ancho, Sangrado);
        }
    }
    public class ArteSaltoAtras : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            TrazosViento.Abanico(s.Pecho, s.Fwd, s.Alcance, 4, Color, 1.3f);
            TajoAnillo.Onda(s.Pecho + s.Fwd, s.Fwd, Color, 1.4f);
            // The cone hit is applied before the backward leap, so it strikes from the starting
            // position.
            ArmasController.Cono(p, s.Golpe, s.Pecho, s.Fwd, s.Alcance, Ancho, Sangrado);
            Desplazamiento.Empezar("salto_arma");
            p.ForceJump(-s.Fwd * 28f + Vector3.up * 9f, false);
            yield break;
        }
    }
    public class ArteSismo : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            TajoAnillo.Onda(s.Pos + Vector3.up * 0.15f, Vector3.up, Color, s.Alcance);
            TrazosViento.Giro(s.Pos + Vector3.up * 0.5f, s.Alcance * 0.8f, 6, 1f, Color, 1.3f);
            GameCamera.instance?.AddShake(s.Pos, 15f, 0.7f, false);
            // The radius hit is centred on Pos, at the player's feet, and not on the chest.
            ArmasController.Radio(p, s.Golpe, s.Pos, s.Alcance, Sangrado);
            yield break;
        }
    }
    public class ArteGiro : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            // Runs Pulsos rounds 0.35 s apart. Each round reads the player's position again, so
            // the spin follows the player as they move, and the trail direction alternates between
            // rounds. It stops early if the player dies or is gone.
            for (int i = 0; i < Pulsos; i++)
            {
                if (p == null || p.IsDead()) yield break;
                Vector3 pos = p.transform.position;
                TrazosViento.Giro(pos + Vector3.up * 0.9f, s.Alcance, 6, i % 2 == 0 ? 1f : -1f, Color, 1.2f);
                ArmasController.Radio(p, s.Golpe, pos, s.Alcance, Sangrado);
                yield return new WaitForSeconds(0.35f);
            }
        }
    }
    public class ArteCono : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            for (int i = 0; i < Pulsos; i++)
            {
                if (p == null || p.IsDead()) yield break;
                // The origin is read again on every pulse, while the direction stays the s.Fwd
                // from the cast.
                Vector3 o = p.transform.position + Vector3.up * 1.1f;
                // Cones wider than 150° draw six trails instead of four. Multi-pulse arts use
                // shorter trails and wait 0.12 s between pulses.
                TrazosViento.Abanico(o, s.Fwd, s.Alcance, Ancho > 150f ? 6 : 4, Color, Pulsos > 1 ? 0.8f : 1.3f);
                if (i == 0) TajoAnillo.Onda(o + s.Fwd, s.Fwd, Color, Ancho > 150f ? 2f : 1.3f);
                ArmasController.Cono(p, s.Golpe, o, s.Fwd, s.Alcance, Ancho, Sangrado);
                if (Pulsos > 1) yield return new WaitForSeconds(0.12f);
            }
        }
    }
    public class ArteAbanico : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            // Tocados is cleared once before the whole volley, not before each line.
            ArmasController.Tocados.Clear();
            for (int i = 0; i < Pulsos; i++)
            {
                // Spreads Pulsos lines evenly across Ancho degrees around Fwd. For example, Pulsos
                // 5 and Ancho 50 give -25, -12.5, 0, 12.5 and 25 degrees. A single pulse fires
                // straight ahead.
                Vector3 d = Quaternion.AngleAxis(Pulsos == 1 ? 0f : Mathf.Lerp(-Ancho / 2f, Ancho / 2f, i / (Pulsos - 1f)), Vector3.up) * s.Fwd;
                Vector3 fin = ArcoController.FinRecta(s.Pecho, d, s.Alcance);
                ArcoVfx.Perforante(s.Pecho, fin, Color);
                ArmasController.Linea(p, s.Golpe, s.Pecho, fin, 0.7f, Sangrado, true);
            }
            yield break;
        }
    }
    public class ArteLinea : DefArteArma
    {
        internal override IEnumerator Efecto(Player p, SalidaArma s)
        {
            // A single line hit, applied at once with no delay.
            Vector3 fin = ArcoController.FinRecta(s.Pecho, s.Fwd, s.Alcance);
            ArcoVfx.Perforante(s.Pecho, fin, Color);
            TrazosViento.Abanico(s.Pecho, s.Fwd, 4f, 3, Color);
            ArmasController.Linea(p, s.Golpe, s.Pecho, fin, Ancho, Sangrado);
            yield break;
        }
    }
}
