/*
 * Defines the bow arts. DefArteArco is an abstract Habilidad with one subclass per art, and
 * ArtesArco holds the five configured instances along with the bow XP, stored as text in the
 * player's m_customData. BarraArco registers a diary page and the KitArco skill kit, and TiroArco
 * carries one shot's data to an art's Disparar. Most arts cast through Lanzar, which hands the
 * real arrow and the art to ArcoController.AlDisparar; ArteRetirada overrides Lanzar and acts at
 * once with no arrow. Whether an art is known or offered depends on the capped rank from
 * ArtesArco.Rank and on holding a bow.
 */
namespace PRIRONOR.Espada
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using BepInEx.Bootstrap;
    using UnityEngine;
    using PRIRONOR.Core;
    using PRIRONOR.Core.Diario;
    using PRIRONOR.Core.Habilidades;
    using PRIRONOR.Core.I18n;

    /// <summary>Las artes del arco.</summary>
    public abstract class DefArteArco : Habilidad
    {
        public ArteArco Id;
        public int Rango;
        public float Dano;
        public float Alcance;

        protected DefArteArco()
        {
            // Every bow art starts with Disparo.Flecha; the table in ArtesArco sets no other
            // value.
            this.Disparo = Disparo.Flecha;
        }

        public override string Nombre
        {
            get
            {
                // Localisation keys are built from Clave, so Clave "piercing" reads
                // "arco_art_piercing" for the name and "arco_art_piercing_d" for the description.
                return Tr.Get("arco_art_" + this.Clave);
            }
        }

        public override string Descripcion
        {
            get
            {
                return Tr.Get("arco_art_" + this.Clave + "_d");
            }
        }

        public override Sprite Icono
        {
            get
            {
                // The icon name follows the same pattern, for example "arco_piercing".
                return MTEspadaPlugin.Icon("arco_" + this.Clave);
            }
        }

        public override string Familia
        {
            get
            {
                return "arco";
            }
        }

        public override string Detalle(Player p)
        {
            // Shows stamina and cooldown, and adds the instant tag only for arts with
            // Activacion.Instantanea, which in Todas means only the retreat art.
            return Tr.Get("arco_cost", new object[]
            {
                this.Estamina, this.Enfriamiento
            }) + (this.Activacion == Activacion.Instantanea ? " · " + Tr.Get("arma_instant") : string.Empty);
        }

        public override bool Conoce(Player p)
        {
            return ArtesArco.Conoce(p, this);
        }

        public override bool ValeCon(Player p)
        {
            return ArtesArco.EsArco(p);
        }

        protected override bool Requisitos(Player p)
        {
            // The rank check comes before the weapon check, so a player missing both sees only the
            // rank message; a null warning means the art may proceed.
            string aviso = !this.Conoce(p) ? Tr.Get("arco_need_rank", new object[]
                {
                    this.Nombre,
                    Estilos.RankNames[this.Rango]
                }) : !this.ValeCon(p) ? this.TextoSinArma() : null;
            if (aviso == null)
                return true;
            Avisar(p, aviso);
            return false;
        }

        protected override string TextoEspera(int segundos)
        {
            return Tr.Get("arco_cooldown", new object[]
            {
                this.Nombre,
                segundos
            });
        }

        protected override string TextoSinEstamina()
        {
            return Tr.Get("arco_no_stamina", new object[]
            {
                this.Nombre
            });
        }

        protected override string TextoSinArma()
        {
            return Tr.Get("arco_need_bow", new object[]
            {
                this.Nombre
            });
        }

        protected override string TextoCargada(bool conBotonCentral)
        {
            return Tr.Get("arco_charged", new object[]
            {
                this.Nombre
            });
        }

        protected override string TextoDescargada()
        {
            return Tr.Get("arco_uncharged", new object[]
            {
                this.Nombre
            });
        }

        protected override void AlPagar(Player p, bool conToki)
        {
            // Paying for any bow art grants 2 practice XP, still subject to the 0.25 s throttle in
            // Practicar.
            ArtesArco.Practicar(p, 2);
        }

        public override void Lanzar(Player p, bool conToki, Projectile flecha)
        {
            // With no arrow or no live ArcoController, the art has no effect.
            if (flecha == null || ArcoController.Instance == null)
                return;
            ArcoController.Instance.AlDisparar(p, flecha, this, conToki);
        }

        /// <summary>
        /// The base version does nothing; the arts that fire through an arrow override it.
        /// </summary>
        internal virtual void Disparar(Player p, TiroArco t)
        {
        }

        /// <summary>
        /// The defaults are false and 0.5; only ArteLluvia overrides MiraEnCurva and RadioMira.
        /// </summary>
        internal virtual bool MiraEnCurva
        {
            get
            {
                return false;
            }
        }

        internal virtual float RadioMira(int rango)
        {
            return 0.5f;
        }
    }

    /// <summary>Las artes del arco, con su XP en clave propia.</summary>
    public static class ArtesArco
    {
        private const string KeyXp = "PRIRONOR.Espada.XP.Arco";

        /// <summary>
        /// The order here is the order of the diary list and the kit; Rango is the bow rank needed
        /// to know each art.
        /// </summary>
        public static readonly DefArteArco[] Todas = new DefArteArco[]
        {
            new ArtePerforante { Id = ArteArco.Perforante, Rango = 1, Estamina = 15f, Toki = 6f, Enfriamiento = 6f,
                                 Dano = 1f, Alcance = 30f, Color = new Color(0.75f, 0.95f, 1f), Clave = "piercing" },
            new ArteRetirada { Id = ArteArco.Retirada, Rango = 2, Activacion = Activacion.Instantanea, Estamina = 18f, Toki = 6f, Enfriamiento = 10f,
                               Dano = 0.4f, Alcance = 4f, Color = new Color(0.6f, 1f, 0.7f), Clave = "retreat" },
            new ArteLluvia { Id = ArteArco.Lluvia, Rango = 2, Estamina = 25f, Toki = 10f, Enfriamiento = 16f,
                             Dano = 1.8f, Alcance = 0f, Color = new Color(1f, 0.85f, 0.55f), Clave = "rain" },
            new ArteAtadura { Id = ArteArco.Atadura, Rango = 3, Estamina = 22f, Toki = 10f, Enfriamiento = 18f,
                              Dano = 0.8f, Alcance = 60f, Color = new Color(0.55f, 0.9f, 0.5f), Clave = "bind" },
            new ArteFlechaDios { Id = ArteArco.Dios, Rango = 4, Estamina = 40f, Toki = 25f, Enfriamiento = 40f,
                                 Dano = 3f, Alcance = 80f, Color = new Color(1f, 0.93f, 0.6f), Clave = "god" }
        };

        public static DefArteArco Def(ArteArco a)
        {
            // Returns null when no entry has that Id, which DeId relies on to reject unknown ids.
            return Array.Find(ArtesArco.Todas, (DefArteArco d) => d.Id == a);
        }

        public static int XP(Player p)
        {
            string v = null;
            // A null player, a missing key or unparsable text all read as 0 XP, and negative
            // stored values are clamped to 0.
            if (p == null || !p.m_customData.TryGetValue(KeyXp, out v))
                return 0;
            int x;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
                return 0;
            return Math.Max(0, x);
        }

        public static int Rank(Player p)
        {
            // The XP rank is capped by Estilos.RequirementCap, so XP alone cannot lift the rank
            // past that limit.
            return Math.Min(ArcoRules.Rank(ArtesArco.XP(p)), Estilos.RequirementCap(p));
        }

        public static bool Conoce(Player p, DefArteArco d)
        {
            return p != null && d != null && ArtesArco.Rank(p) >= d.Rango;
        }

        /// <summary>
        /// Starting at -9 lets the first call pass the throttle. The field is static, so the
        /// throttle is shared by every player.
        /// </summary>
        private static float _ultimaPractica = -9f;

        public static void Practicar(Player p, int cantidad)
        {
            // Calls that arrive within 0.25 s of the last accepted one are dropped without
            // granting XP.
            if (p == null || cantidad <= 0 || Time.time - _ultimaPractica < 0.25f)
                return;
            _ultimaPractica = Time.time;
            ArtesArco.Sumar(p, cantidad);
        }

        public static void Sumar(Player p, int cantidad)
        {
            if (p == null || cantidad <= 0)
                return;
            float descanso = p.GetSEMan().HaveStatusEffect(Maestria.DescansadoHash) ? 1.25f : 1f;
            // For example, cantidad 2 with the rested bonus 1.25 and both multipliers at 1 gives
            // RoundToInt(2.5) = 2, since Unity rounds halves to even. The clamp guarantees at
            // least 1 and at most 100 per call.
            int ganado = Mathf.Clamp(Mathf.RoundToInt(cantidad * descanso * MTEspadaPlugin.Experiencia.Value * Ritmo.Crecimiento(p)), 1, 100);
            // Total XP is capped at the last threshold, so it stops growing once the top rank is
            // reached.
            int total = Math.Min(ArcoRules.Umbrales[ArcoRules.Umbrales.Length - 1], ArtesArco.XP(p) + ganado);
            p.m_customData[KeyXp] = total.ToString(CultureInfo.InvariantCulture);
        }

        private const string KeyRangoVisto = "PRIRONOR.Espada.ArcoRangoVisto";

        /// <summary>
        /// Announces rank gains only once. It compares the capped rank with the stored last-seen
        /// rank, stores the new value, then announces the rank and every art whose Rango lies above
        /// the old rank and at or below the new one, logging each in the chronicle. A drop in rank
        /// neither announces anything nor lowers the stored value.
        /// </summary>
        public static void Revisar(Player p)
        {
            int ahora = ArtesArco.Rank(p);
            int visto = 0;
            string s;
            if (p.m_customData.TryGetValue(KeyRangoVisto, out s))
                int.TryParse(s, out visto);
            if (ahora <= visto)
                return;
            p.m_customData[KeyRangoVisto] = ahora.ToString(CultureInfo.InvariantCulture);
            p.Message(MessageHud.MessageType.Center, Tr.Get("arco_rank_up", new object[]
            {
                Estilos.RankNames[ahora]
            }), 0, null);
            foreach (DefArteArco d in ArtesArco.Todas)
            {
                if (d.Rango <= visto || d.Rango > ahora)
                    continue;
                p.Message(MessageHud.MessageType.Center, Tr.Get("arco_learned", new object[]
                {
                    d.Nombre
                }), 0, null);
                Cronica.AnotarVariado(p, "cronica_technique", 4, "@arco_art_" + d.Clave);
            }
        }

        private static Skills.SkillType HabilidadEnMano(Player p)
        {
            // A null player, no weapon or missing shared data all yield None, so EsArco returns
            // false.
            return p?.GetCurrentWeapon()?.m_shared?.m_skillType ?? Skills.SkillType.None;
        }

        public static bool EsArco(Player p)
        {
            return ArtesArco.HabilidadEnMano(p) == Skills.SkillType.Bows;
        }

        public static bool ValeCon(Player p, DefArteArco d)
        {
            return d != null && ArtesArco.EsArco(p);
        }
    }

    public static class BarraArco
    {
        public static void Registrar()
        {
            new KitArco().Registrar();
            // The diary page is ordered 34 and is shown only once the player has any bow XP.
            Paginas.Registrar(new DiarioPagina
            {
                Id = "arqueria",
                TituloKey = "arco_title",
                Orden = 34,
                Dibujar = BarraArco.DibujarDiario,
                Visible = (Player p) => ArtesArco.XP(p) > 0
            });
        }

        private static void DibujarDiario(Player p, DiarioEscritor e)
        {
            int xp = ArtesArco.XP(p);
            // porXp is the uncapped rank from XP alone, while rango is capped; the progress bar
            // follows porXp.
            int porXp = ArcoRules.Rank(xp);
            int rango = ArtesArco.Rank(p);
            e.Titulo(Tr.Get("arco_title"));
            e.Parrafo(Tr.Get("arco_diary_intro"), DiarioEscritor.TintaSuave, 15, 0f);
            e.Dato(Tr.Get("arco_diary_rank"), Estilos.RankNames[rango], null);
            PasivasArma.Diario(e, Skills.SkillType.Bows, rango);
            int[] umbrales = ArcoRules.Umbrales;
            if (porXp < umbrales.Length - 1)
            {
                // With thresholds of 100 and 300 around the current rank and xp 150, progress is
                // InverseLerp(100, 300, 150) = 0.25 and the label reads "150 / 300".
                float avance = Mathf.InverseLerp(umbrales[porXp], umbrales[porXp + 1], xp);
                e.Progreso(Tr.Get("arco_diary_next", new object[]
                {
                    Estilos.RankNames[porXp + 1]
                }), avance, string.Format("{0} / {1}", xp, umbrales[porXp + 1]), null);
            }
            else
            {
                e.Parrafo(Tr.Get("arco_diary_max"), DiarioEscritor.TintaSuave, 14, 0f);
            }
            // When XP has outrun the cap, shows in red what Estilos says is missing for the next
            // rank.
            if (porXp > rango)
            {
                string falta = Estilos.Falta(p, rango + 1);
                if (!string.IsNullOrEmpty(falta))
                    e.Parrafo(falta, DiarioEscritor.TintaRoja, 14, 0f);
            }
            e.Parrafo(Tr.Get("arco_diary_practice"), DiarioEscritor.TintaSuave, 14, 0f);
            e.Subtitulo(Tr.Get("arco_diary_arts"), null);
            foreach (DefArteArco d in ArtesArco.Todas)
            {
                bool conoce = ArtesArco.Conoce(p, d);
                // Locked arts are drawn in soft ink and show the rank they need instead of their
                // cost.
                Color? tinta = conoce ? (Color?)null : DiarioEscritor.TintaSuave;
                e.Subtitulo(d.Nombre, tinta);
                e.Parrafo(d.Descripcion, tinta, 14, 0f);
                e.Parrafo(conoce ? Tr.Get("arco_cost", new object[]
                {
                    d.Estamina, d.Enfriamiento
                }) : Tr.Get("arco_diary_locked", new object[]
                {
                    Estilos.RankNames[d.Rango]
                }), DiarioEscritor.TintaSuave, 13, 0f);
            }
        }
    }

    public sealed class KitArco : KitHabilidades
    {
        public KitArco() : base("arco", 15)
        {
        }

        public override bool Activo(Player p)
        {
            return ArtesArco.EsArco(p);
        }

        public override string Nombre(Player p)
        {
            return Tr.Get("core_kit_bow");
        }

        public override string Clave(Player p)
        {
            return "PRIRONOR.Espada.BarraArco";
        }

        public override IEnumerable<Habilidad> Todas
        {
            get
            {
                return ArtesArco.Todas;
            }
        }

        protected override string VaciaKey
        {
            get
            {
                return "arco_wheel_none";
            }
        }

        public override IEnumerable<Habilidad> Habilidades(Player p)
        {
            // Offers only the arts the player knows and can use with the current weapon.
            foreach (DefArteArco d in ArtesArco.Todas)
            {
                if (ArtesArco.Conoce(p, d) && ArtesArco.ValeCon(p, d))
                    yield return d;
            }
        }

        protected override string IdDe(Habilidad h)
        {
            DefArteArco d = h as DefArteArco;
            if (d == null)
                return null;
            // Stores the art as the integer value of its ArteArco id; DeId reverses this.
            return ((int)d.Id).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for non-numeric text, for an id with no entry, or for an art the player
        /// cannot use right now.
        /// </summary>
        protected override Habilidad DeId(Player p, string id)
        {
            int n;
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return null;
            DefArteArco d = ArtesArco.Def((ArteArco)n);
            if (d == null || !ArtesArco.Conoce(p, d) || !ArtesArco.ValeCon(p, d))
                return null;
            return d;
        }
    }

    public sealed class TiroArco
    {
        public Projectile Flecha;
        public ItemDrop.ItemData Municion;
        public Vector3 Origen;
        public Vector3 Vel;
        public Vector3 Dir;
        public int Rango;
        public HitData.DamageTypes Dano;
        public Color Color;
    }

    public class ArtePerforante : DefArteArco
    {
        internal override void Disparar(Player p, TiroArco t)
        {
            // Traces a straight line from the shot origin along its direction out to Alcance, then
            // draws and deals damage along it.
            Vector3 fin = ArcoController.FinRecta(t.Origen, t.Dir, this.Alcance);
            ArcoVfx.Perforante(t.Origen, fin, t.Color);
            ArcoController.Linea(p, t.Dano, t.Origen, fin, 1f, 15f, 1.5f);
        }
    }

    public class ArteFlechaDios : DefArteArco
    {
        internal override void Disparar(Player p, TiroArco t)
        {
            Vector3 fin = ArcoController.FinRecta(t.Origen, t.Dir, this.Alcance);
            ArcoVfx.FlechaDios(t.Origen, fin, t.Color);
            ArcoController.Linea(p, t.Dano, t.Origen, fin, 1.6f, 40f, 4f);
        }
    }

    public class ArteAtadura : DefArteArco
    {
        internal override void Disparar(Player p, TiroArco t)
        {
            Vector3 fin = ArcoController.FinRecta(t.Origen, t.Dir, this.Alcance);
            // Lands on the first enemy found along the line within 0.8 or, failing that, at the
            // line's end.
            Vector3 destino = ArcoController.PrimerEnemigo(p, t.Origen, fin, 0.8f) ?? fin;
            ArcoVfx.Perforante(t.Origen, destino, t.Color);
            const float Radio = 2.5f;
            // The hold time is 2.5 s plus 0.25 per unit of ArcoRules.Sobra, capped at 4 s; a Sobra
            // of 2 gives 3 s, and the cap is reached at 6.
            float aguanta = Mathf.Min(4f, 2.5f + 0.25f * ArcoRules.Sobra(t.Rango, this.Rango));
            ArcoVfx.Ataduras(destino, Radio, aguanta, t.Color);
            ArcoController.Radio(p, t.Dano, destino, Radio, 0f, 1f);
            ArcoController.Atar(p, destino, Radio, aguanta);
        }
    }

    public class ArteLluvia : DefArteArco
    {
        internal override bool MiraEnCurva
        {
            get
            {
                return true;
            }
        }

        internal override float RadioMira(int rango)
        {
            return ArcoRules.RadioLluvia(rango, this.Rango);
        }

        internal override void Disparar(Player p, TiroArco t)
        {
            ArcoController c = ArcoController.Instance;
            if (c == null)
                return;
            // Finds where the fired arrow would land under its gravity, then starts the rain there
            // with a radius and arrow count scaled by rank, passing the flight time capped at 3 s.
            float gravedad = ArcoController.Flotante(ArcoController.Gravedad, t.Flecha, ArcoController.GravedadDe(t.Municion));
            float aire;
            Vector3 sobre = ArcoController.Caida(t.Origen, t.Vel, gravedad, out aire, null);
            float rango = ArcoRules.RadioLluvia(t.Rango, this.Rango);
            c.StartCoroutine(c.Lluvia(p, t.Dano, sobre, rango, ArcoRules.FlechasLluvia(t.Rango, this.Rango), t.Color, Mathf.Min(aire, 3f)));
        }
    }

    public class ArteRetirada : DefArteArco
    {
        protected override bool PuedeAhora(Player p)
        {
            // The art cannot be cast while movement is blocked.
            return !Movilidad.AvisarSiBloqueada(p);
        }

        public override void Lanzar(Player p, bool conToki, Projectile flecha)
        {
            // No arrow is used; damage comes from the held weapon, scaled by Dano and by
            // ArcoRules.Potencia for the current rank.
            ItemDrop.ItemData arma = p.GetCurrentWeapon();
            if (arma == null)
                return;
            HitData.DamageTypes dano = ArcoController.DanoDisparo(p, arma, null);
            dano.Modify(this.Dano * ArcoRules.Potencia(ArtesArco.Rank(p), this.Rango, conToki, 1f));
            Vector3 dir = p.transform.forward;
            dir.y = 0f;
            // Flattens the facing direction, and falls back to world forward when the player looks
            // almost straight up or down.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            Vector3 pecho = p.transform.position + Vector3.up * 1.1f;
            TrazosViento.Abanico(pecho, dir, this.Alcance + 1f, 5, this.Color, 1.3f);
            TajoAnillo.Onda(pecho + dir * 0.6f, dir, this.Color, 1.5f);
            Golpe g = new Golpe
            {
                Atacante = p,
                Dano = dano,
                Skill = Skills.SkillType.Bows,
                Empuje = 45f,
                Tambaleo = 2f
            };
            // Cos 60° = 0.5, so the hit cone spans 60° on each side of the facing direction.
            float cono = Mathf.Cos(60f * Mathf.Deg2Rad);
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, ch))
                    continue;
                Vector3 d = ch.transform.position - p.transform.position;
                Vector3 plano = new Vector3(d.x, 0f, d.z);
                float max = this.Alcance + ch.GetRadius();
                // A target is hit if it is within Alcance plus its own radius horizontally and
                // within 2.5 m vertically, and either within 0.5 m or inside the cone.
                if (plano.sqrMagnitude <= max * max && Mathf.Abs(d.y) <= 2.5f && (plano.sqrMagnitude <= 0.25f || Vector3.Dot(plano.normalized, dir) >= cono))
                    g.Aplicar(ch, ch.GetCenterPoint(), plano.sqrMagnitude > 0.01f ? plano.normalized : dir);
            }
            Desplazamiento.Empezar("retirada");
            // Throws the player backwards at 26, or 30 with Toki, plus 8 upward.
            p.ForceJump(-dir * (conToki ? 30f : 26f) + Vector3.up * 8f);
            TrazosViento.Rizos(pecho, -dir, 4, this.Color, 1.2f);
        }
    }
}
