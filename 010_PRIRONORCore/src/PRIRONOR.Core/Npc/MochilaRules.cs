/*
 * Static rules for a companion: a capped inventory kept as an "id:count;id:count" string, potion
 * timing, equipment chosen from profession, tier and seed, and wages and loot shares. Leer parses
 * the string into a dictionary; Cabe, Primero and Contar read that dictionary, Meter and Sacar
 * change it in place, and Escribir turns it back into text. For equipment, Equipo clamps the tier
 * to 0..7, then builds a guild uniform, picks an adventurer role with Rol and dresses it through
 * DeRol and Variado, or returns a table row as it is. Hueco maps each item name to a slot number
 * by its prefix, and the filters in DeRol, Uniforme and Variado all depend on that mapping. Every
 * choice comes from seeded Random instances or fixed hashes, so the same seed, tier and profession
 * give the same kit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Core.Npc
{
    // Mochila del compañero: hasta MaxEntradas cosas, hasta MaxPorEntrada de cada una.
    public static class MochilaRules
    {
        /// <summary>
        /// Leer stops adding keys once 16 are stored, and Cabe refuses new keys at this count;
        /// Escribir writes whatever the dictionary holds without this cap.
        /// </summary>
        public const int MaxEntradas = 16;
        /// <summary>
        /// Leer clamps each parsed count to this value, and Cabe measures free room against it.
        /// </summary>
        public const int MaxPorEntrada = 50;

        public const float UmbralPocion = 0.40f;
        public const float UmbralCurarLider = 0.35f;
        /// <summary>
        /// DebeBeber requires at least this much time between consumptions, in the same units as
        /// its ahora and ultimoConsumo arguments.
        /// </summary>
        public const float EsperaConsumible = 30f;
        /// <summary>
        /// ParteBotin takes this fraction of the gold before splitting it, so only a tenth of a
        /// haul is shared.
        /// </summary>
        public const float PorcentajeBotin = 0.10f;
        public const int PocionesDeseadas = 3;

        // Probabilidad (%) de que el tanque lleve mazo en vez de maza y escudo.
        public const int PorcentajeMazo = 35;

        // Capa del gremio; se mete por el hueco de Espalda.
        public const string CapaGremio = "CapeLinen";
        /// <summary>
        /// Uniforme gives this cape to the Capitan; every other guild profession gets CapaGremio.
        /// </summary>
        public const string CapaCapitan = "CapeLox";

        // El sueldo es semanal y se paga de golpe.
        public const int DiasPorPago = 7;

        /// <summary>
        /// Parses "id:count;..." into a dictionary. A null or empty string gives an empty
        /// dictionary. Parts without exactly one ':', with an empty id, or with a count that is not
        /// a positive invariant-culture integer are skipped. The first valid occurrence of an id
        /// wins, and counts are capped at MaxPorEntrada. Example: "Pan:3;Pan:9;Hacha:70;x" gives
        /// Pan=3 and Hacha=50.
        /// </summary>
        public static Dictionary<string, int> Leer(string datos)
        {
            var d = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(datos)) return d;
            string[] partes = datos.Split(';');
            // The loop also ends after MaxEntradas keys are stored, so any valid entries after the
            // sixteenth are dropped.
            for (int i = 0; i < partes.Length && d.Count < MaxEntradas; i++)
            {
                string[] uno = partes[i].Split(':');
                if (uno.Length != 2 || uno[0].Length == 0) continue;
                int n;
                if (int.TryParse(uno[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                    && n > 0 && !d.ContainsKey(uno[0]))
                    d[uno[0]] = Math.Min(n, MaxPorEntrada);
            }
            return d;
        }

        /// <summary>
        /// Inverse of Leer. It skips non-positive counts and ids containing ':' or ';', because
        /// those characters would break the format when read back. Entries come out in dictionary
        /// enumeration order. A null or empty dictionary gives "".
        /// </summary>
        public static string Escribir(Dictionary<string, int> d)
        {
            if (d == null || d.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var kv in d)
            {
                if (kv.Value <= 0 || kv.Key.IndexOf(':') >= 0 || kv.Key.IndexOf(';') >= 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append(':')
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // ¿Cuántas más caben? o 0 si no cabe ni una.
        public static int Cabe(Dictionary<string, int> d, string id)
        {
            int cur;
            if (d.TryGetValue(id, out cur)) return Math.Max(0, MaxPorEntrada - cur);
            return d.Count >= MaxEntradas ? 0 : MaxPorEntrada;
        }

        /// <summary>
        /// Adds up to n of id and returns how many were actually added. Example: with 45 already
        /// held and n=10, Cabe gives 5, so the count becomes 50 and the method returns 5. An n of
        /// zero or less changes nothing and returns 0.
        /// </summary>
        public static int Meter(Dictionary<string, int> d, string id, int n)
        {
            int pon = Math.Min(n, Cabe(d, id));
            if (pon <= 0) return 0;
            int cur;
            d.TryGetValue(id, out cur);
            d[id] = cur + pon;
            return pon;
        }

        /// <summary>
        /// Removes one unit of id and returns false if there was none. When the last unit goes, the
        /// key is deleted, so the entry stops counting toward MaxEntradas in Cabe.
        /// </summary>
        public static bool Sacar(Dictionary<string, int> d, string id)
        {
            int cur;
            if (!d.TryGetValue(id, out cur) || cur <= 0) return false;
            if (cur == 1) d.Remove(id); else d[id] = cur - 1;
            return true;
        }

        /// <summary>
        /// Returns the first id in preference order that is held with a positive count, or null if
        /// none is held or preferencia is null. PocionesVida lists the strongest mead first, so
        /// passing it returns the best potion on hand.
        /// </summary>
        public static string Primero(Dictionary<string, int> d, string[] preferencia)
        {
            for (int i = 0; preferencia != null && i < preferencia.Length; i++)
            {
                int cur;
                if (d.TryGetValue(preferencia[i], out cur) && cur > 0) return preferencia[i];
            }
            return null;
        }

        /// <summary>
        /// Sums the counts of the given ids. Missing ids add nothing, and a null array gives 0.
        /// </summary>
        public static int Contar(Dictionary<string, int> d, string[] ids)
        {
            int t = 0, cur;
            if (ids != null)
                for (int i = 0; i < ids.Length; i++)
                    if (d.TryGetValue(ids[i], out cur)) t += cur;
            return t;
        }

        /// <summary>
        /// True only when vida is above zero, below umbral, and at least EsperaConsumible has
        /// passed since ultimoConsumo. Example: vida 0.3, umbral 0.40, ahora 100, ultimoConsumo 75
        /// gives 25 &lt; 30, so the result is false.
        /// </summary>
        public static bool DebeBeber(float vida, float umbral, float ahora, float ultimoConsumo)
        {
            return vida > 0f && vida < umbral
                && (ahora - ultimoConsumo) >= EsperaConsumible;
        }

        // La daga sigue al Tier.
        public static string DagaDeEtapa(int tier)
        {
            // Tiers outside 0..7 are clamped, so tier 9 gives the last dagger and -1 gives the
            // first.
            int t = Math.Max(0, Math.Min(7, tier));
            return Dagas[t];
        }

        // El tanque lleva maza y escudo de torre, o a veces un mazo a dos manos.
        public static string[] ArmaTanque(int semilla, int t)
        {
            // The hash is semilla XOR a constant, read as unsigned and taken modulo 100. Results
            // 0..34 choose the sledge, which is about 35% of seeds. At tier 0 TanqueMazo holds
            // null, so the club and tower shield are always used. The escudo branch returns the
            // table row itself, not a copy.
            t = Math.Max(0, Math.Min(7, t));
            bool conMazo = TanqueMazo[t] != null
                && (int)(((uint)(semilla ^ 0x2C1B3C6D)) % 100) < PorcentajeMazo;
            return conMazo ? new string[] { TanqueMazo[t] } : TanqueEscudo[t];
        }

        // Su rol de combate, repartido por pesos según la semilla.
        public static RolAventurero Rol(int semilla)
        {
            int total = 0;
            foreach (int peso in PesoRol) total += peso;
            // The product is computed as a long, and its low 32 bits are taken modulo the weight
            // total (100). Cumulative ranges map 0..34 to Espadachin, 35..54 to Tanque, 55..74 to
            // MagoOfensivo, 75..84 to Sanador and 85..99 to Arquero. The final return is reached
            // only if the weights sum to no more than pick.
            int pick = (int)(((uint)(semilla * 0x9E3779B1L)) % (uint)total);
            for (int i = 0; i < PesoRol.Length; i++)
            {
                if (pick < PesoRol[i]) return (RolAventurero)i;
                pick -= PesoRol[i];
            }
            return RolAventurero.Espadachin;
        }

        // Magos: el ofensivo y el sanador.
        public static bool EsMago(RolAventurero r)
        {
            return r == RolAventurero.MagoOfensivo || r == RolAventurero.Sanador;
        }

        // Multiplicador de vida por rol.
        // 1.50 al tanque, 0.85 al mago, el resto a pelo.
        public static float VidaRol(RolAventurero r)
        {
            // Example: a Tanque gets 1.50, a MagoOfensivo or Sanador gets 0.85, and Espadachin and
            // Arquero get 1.00.
            switch (r)
            {
                case RolAventurero.Tanque:
                    return 1.50f;
                default:
                    return EsMago(r) ? 0.85f : 1.00f;
            }
        }

        // Multiplicador de daño por rol: el sanador y el tanque pegan menos.
        public static float DanoRol(RolAventurero r)
        {
            switch (r)
            {
                case RolAventurero.Sanador:
                    return 0.7f;
                case RolAventurero.Tanque:
                    return 0.8f;
                default:
                    return 1.0f;
            }
        }

        // El equipo del guerrero.
        //   oficio: a qué se dedica.
        //   tier:   la etapa del mundo (0..7).
        //   semilla:con ella se elige el rol y las piezas.
        public static string[] Equipo(Oficio oficio, int tier, int semilla, int rol = -1)
        {
            // Guild professions ignore the seed. Maestro, Aldeano and any other profession fall
            // through to the two-argument overload and get a raw table row.
            int t = Math.Max(0, Math.Min(7, tier));
            switch (oficio)
            {
                case Oficio.Infanteria:
                case Oficio.Arquero:
                case Oficio.Capitan:
                    // Uniforme de gremio: capa encima, kit debajo.
                    return Uniforme(oficio, t);

                case Oficio.Aventurero:
                    // rol >= 0: el que le tocó en el reparto de partida
                    return DeRol(rol >= 0 && rol <= 4 ? (RolAventurero)rol
                                                      : Rol(semilla), semilla, t);

                case Oficio.Forajido:
                    // A Forajido mixes the current tier row with the previous one. At tier 0 both
                    // are row 0.
                    return Variado(semilla, Forajido[t], Forajido[Math.Max(0, t - 1)]);

                default:
                    return Equipo(oficio, t);
            }
        }

        /// <summary>
        /// Dresses an adventurer role in two stages. Variado first draws a full random kit from
        /// rows chosen by role; for a Tanque those are the Infanteria and Capitan rows. Only the
        /// clothing slots 1..4 of that kit are kept, and then the role's own weapons are put at the
        /// front. The result starts with the weapons and ends with the clothing.
        /// </summary>
        private static string[] DeRol(RolAventurero rol, int semilla, int t)
        {
            int menos = Math.Max(0, t - 1);
            string[] baraja;
            switch (rol)
            {
                case RolAventurero.Tanque:
                    baraja = Variado(semilla, Infanteria[t], Capitan[t]);
                    break;
                case RolAventurero.Arquero:
                    baraja = Variado(semilla, Arquero[t], Arquero[menos]);
                    break;
                case RolAventurero.MagoOfensivo:
                case RolAventurero.Sanador:
                    baraja = Variado(semilla, Aventurero[t], Aventurero[menos], Arquero[t]);
                    break;
                default: // Espadachin
                    baraja = Variado(semilla, Aventurero[t], Aventurero[menos], Infanteria[menos]);
                    break;
            }
            var lista = new List<string>(baraja);
            // De la baraja solo quedan las prendas; arma, escudo y flechas van según el rol
            lista.RemoveAll(x => Hueco(x) == 0 || Hueco(x) == 5 || Hueco(x) == 6);

            // This seed differs from the plain semilla that Variado uses, so the weapon pick does
            // not reuse the same random sequence. Only the Espadachin branch draws from it.
            var azar = new Random(semilla ^ 0x5BD1E995);
            switch (rol)
            {
                case RolAventurero.Tanque:
                    lista.InsertRange(0, ArmaTanque(semilla, t));
                    break;
                case RolAventurero.Arquero:
                    // Each insert goes to index 0, so the final order is bow, arrows, dagger, then
                    // the clothing. This relies on every Arquero row holding the bow at index 0
                    // and the arrows at index 1.
                    lista.Insert(0, Dagas[t]);
                    lista.Insert(0, Arquero[t][1]);            // unas flechas
                    lista.Insert(0, Arquero[t][0]);            // y el arco
                    break;
                case RolAventurero.MagoOfensivo:
                case RolAventurero.Sanador:
                    lista.Insert(0, Dagas[t]);
                    break;
                default:
                    // El espadachín lleva un arma de mano de sus filas, sin arcos
                    var nio = new List<string>();
                    // Candidates are the first item of each of four rows, kept only when Hueco
                    // gives slot 0, the name does not start with "Bow", and it is not already
                    // listed. Every Aventurero row begins with a sword, spear or atgeir, so the
                    // list is never empty.
                    foreach (var fila in new[] { Aventurero[t], Aventurero[menos],
                                                 Infanteria[t], Capitan[menos] })
                        if (!nio.Contains(fila[0])
                            && (Hueco(fila[0]) == 0) && !fila[0].StartsWith("Bow"))
                            nio.Add(fila[0]);
                    lista.Insert(0, nio[azar.Next(nio.Count)]);
                    break;
            }

            return lista.ToArray();
        }

        /// <summary>
        /// Assembles a guild kit. Weapon, shield and arrow slots come from the profession's own
        /// row. Helmet, chest and legs always come from Infanteria at the same tier, so every guild
        /// profession shares body armour. Finally the rank's cape is added. Example, Arquero at
        /// tier 2: BowFineWood, ArrowIron, KnifeCopper, HelmetIron, ArmorIronChest, ArmorIronLegs,
        /// CapeLinen.
        /// </summary>
        private static string[] Uniforme(Oficio oficio, int t)
        {
            string[] origen;
            switch (oficio)
            {
                case Oficio.Capitan:
                    origen = Capitan[t];
                    break;
                case Oficio.Arquero:
                    origen = Arquero[t];
                    break;
                default:
                    origen = Infanteria[t];
                    break;
            }

            var lista = new List<string>();
            // De la fila del oficio solo llegan ARMA, ESCUDO y FLECHAS.
            foreach (string prefab in origen)
            {
                int h = Hueco(prefab);
                if (h == 0 || h == 5 || h == 6) lista.Add(prefab);
            }

            // Cabeza, pecho y piernas salen siempre de la Infantería.
            foreach (string prefab in Infanteria[t])
            {
                int h = Hueco(prefab);
                // Only slots 1..3 are taken here, so the Infanteria row's own cape is skipped and
                // the cape added below is the only one.
                if (h >= 1 && h <= 3) lista.Add(prefab);
            }
            // Y la capa: la del capitán o la del gremio.
            lista.Add(oficio == Oficio.Capitan ? CapaCapitan : CapaGremio);
            return lista.ToArray();
        }

        // Para ponerse y tenerlo a mano. 1 Cabeza 2 Pecho 3 Piernas 4 Espalda 5 Escudo 6 Flecha 0 Mano.
        public static int Hueco(string prefab)
        {
            // Checks run in this order and the first matching prefix wins. Any name without these
            // prefixes, such as swords, bows, knives, clubs and sledges, lands in slot 0.
            if (prefab.StartsWith("Helmet")) return 1;
            if (prefab.StartsWith("Cape")) return 4;
            if (prefab.StartsWith("Shield")) return 5;
            if (prefab.StartsWith("Arrow")) return 6;
            if (prefab.StartsWith("Armor"))
                return (prefab.IndexOf("Legs", StringComparison.OrdinalIgnoreCase) >= 0 || prefab.EndsWith("Greaves")) ? 3 : 2;
            return 0;
        }

        // Una pieza al azar por hueco, de entre todas las filas.
        private static string[] Variado(int semilla, params string[][] filas)
        {
            // Items from all the given rows are sorted into seven slot buckets, without
            // duplicates, in row order. The order of draws from azar is part of the result: one
            // weapon, then arrows or a shield roll, then slots 1..4. Changing the rows or that
            // order changes the kit for every existing seed.
            var azar = new Random(semilla);
            var huecos = new List<string>[7];
            for (int i = 0; i < 7; i++) huecos[i] = new List<string>();
            foreach (var fila in filas)
                foreach (string prefab in fila)
                {
                    var casilla = huecos[Hueco(prefab)];
                    if (!casilla.Contains(prefab)) casilla.Add(prefab);
                }
            var runa = new List<string>();
            string arma = Uno(huecos[0], azar);
            if (arma != null) runa.Add(arma);
            // A bow draws arrows. A sword, axe or mace draws a shield 60% of the time. The chance
            // is rolled only for those weapons, so other weapons use one fewer draw. A knife can
            // also be drawn as the weapon, because daggers sit in slot 0.
            if (arma != null && arma.StartsWith("Bow"))
            {
                string flecha = Uno(huecos[6], azar);
                if (flecha != null) runa.Add(flecha);
            }
            else if (arma != null && (arma.StartsWith("Sword") || arma.StartsWith("Axe")
                                  || arma.StartsWith("Mace")) && azar.NextDouble() < 0.6)
            {
                string escudo = Uno(huecos[5], azar);
                if (escudo != null) runa.Add(escudo);
            }
            // One item is drawn from each of slots 1..4 that has candidates, so an empty slot is
            // simply left out.
            for (int h = 1; h <= 4; h++)
            {
                string prenda = Uno(huecos[h], azar);
                if (prenda != null) runa.Add(prenda);
            }
            return runa.ToArray();
        }

        private static string Uno(List<string> l, Random azar)
        {
            return l.Count == 0 ? null : l[azar.Next(l.Count)];
        }

        // Las filas tal cual; `Oficio.Maestro` trae el kit del Capitán.
        public static string[] Equipo(Oficio oficio, int tier)
        {
            // Returns the table arrays themselves. Maestro shares the Capitan row, Aldeano gets
            // rags without a weapon, and any other profession gets a club with rags.
            int t = Math.Max(0, Math.Min(7, tier));
            switch (oficio)
            {
                case Oficio.Infanteria: return Infanteria[t];
                case Oficio.Forajido:   return Forajido[t];
                case Oficio.Aventurero: return Aventurero[t];
                case Oficio.Arquero:    return Arquero[t];
                case Oficio.Capitan:
                case Oficio.Maestro:    return Capitan[t];
                case Oficio.Aldeano:    return new[] { "ArmorRagsChest", "ArmorRagsLegs" };
                default:                return new[] { "Club", "ArmorRagsChest", "ArmorRagsLegs" };
            }
        }

        // La poción de vida que le toca según el Tier.
        public static string PocionDeEtapa(int tier)
        {
            // Tiers 5 and up get Major, tiers 2..4 get Medium, and everything lower, negatives
            // included, gets Minor.
            if (tier >= 5) return "MeadHealthMajor";
            if (tier >= 2) return "MeadHealthMedium";
            return "MeadHealthMinor";
        }

        // El sueldo diario según oficio y Tier.
        public static int Sueldo(Oficio oficio, int tier)
        {
            int slot;
            switch (oficio)
            {
                case Oficio.Aventurero: slot = 15; break;
                case Oficio.Capitan:    slot = 30; break;
                case Oficio.Arquero:    slot = 12; break;
                case Oficio.Infanteria: slot = 10; break;
                default:                slot = 0;  break;
            }
            // Integer division steps the multiplier every two tiers: tiers 0..1 give x1, 2..3 give
            // x2, 4..5 give x3 and 6..7 give x4. Example: a Capitan at tier 5 gives 30 * 3 = 90.
            // Professions outside the four listed earn 0.
            return slot * (1 + Math.Max(0, Math.Min(7, tier)) / 2);
        }

        public static int SueldoSemana(int sueldoDia)
        {
            return sueldoDia * DiasPorPago;
        }

        // Días enteros transcurridos desde el último pago.
        public static int DiasDebidos(double ultimoPago, double ahora, float segundosDia)
        {
            if (segundosDia <= 0f) return 0;                 // sin reloj no hay plata
            if (ahora <= ultimoPago) return 0;               // reloj atrasado
            // Partial days are dropped. Example: ultimoPago 0, ahora 2500, segundosDia 1000 gives
            // 2.
            return (int)System.Math.Floor((ahora - ultimoPago) / segundosDia);
        }

        // Lo que falta para la cuenta semanal, a 7 días.
        public static int DiasParaCobrar(double ultimoPago, double ahora, float segundosDia)
        {
            if (segundosDia <= 0f) return 0;
            // Example: 2.5 days elapsed gives Ceiling(4.5) = 5 days left. A clock behind
            // ultimoPago counts as 0 elapsed, giving 7. Anything past 7 days gives 0.
            double gastados = System.Math.Max(0.0, (ahora - ultimoPago) / segundosDia);
            return (int)System.Math.Max(0.0, System.Math.Ceiling(DiasPorPago - gastados));
        }

        // El botín, repartido entre los compañeros.
        public static int ParteBotin(int oro, int companeros)
        {
            if (oro <= 0 || companeros <= 0) return 0;
            // Takes a tenth of the gold, drops the fraction, then divides with integer division.
            // Example: 255 gold among 3 gives Floor(25.5) = 25, and 25 / 3 = 8.
            return (int)System.Math.Floor(oro * PorcentajeBotin) / companeros;
        }

        // Una fila por Tier (0..7): arma, escudo si lo hay, y prendas.
        private static readonly string[][] Infanteria =
        {
            new[] { "SwordBronze", "ShieldWood",           "HelmetLeather",  "ArmorLeatherChest", "ArmorLeatherLegs" },
            new[] { "SwordBronze", "ShieldBronzeBuckler",  "HelmetBronze",   "ArmorBronzeChest",  "ArmorBronzeLegs", "CapeDeerHide" },
            new[] { "SwordIron",   "ShieldBanded",         "HelmetIron",     "ArmorIronChest",    "ArmorIronLegs", "CapeTrollHide" },
            new[] { "SwordIron",   "ShieldBanded",         "HelmetIron",     "ArmorIronChest",    "ArmorIronLegs", "CapeTrollHide" },
            new[] { "SwordSilver", "ShieldSilver",         "HelmetDrake",    "ArmorWolfChest",    "ArmorWolfLegs", "CapeWolf" },
            new[] { "SwordBlackmetal","ShieldBlackmetal",  "HelmetPadded",   "ArmorPaddedCuirass","ArmorPaddedGreaves", "CapeLox"    },
            new[] { "SwordMistwalker","ShieldCarapace",    "HelmetCarapace","ArmorCarapaceChest","ArmorCarapaceLegs","CapeFeather" },
            new[] { "SwordMistwalker","ShieldCarapace",    "HelmetFlametal", "ArmorFlametalChest","ArmorFlametalLegs","CapeAsh"  },
        };

        /// <summary>
        /// Same layout as Infanteria. Rows 0..2 have no cape, so at those tiers Variado leaves the
        /// back slot empty.
        /// </summary>
        private static readonly string[][] Forajido =
        {
            new[] { "SwordBronze", "ShieldWood",           "HelmetLeather",  "ArmorLeatherChest",  "ArmorLeatherLegs" },
            new[] { "SwordBronze", "ShieldBronzeBuckler",  "HelmetBronze",   "ArmorBronzeChest",   "ArmorBronzeLegs" },
            new[] { "SwordIron",   "ShieldBanded",         "HelmetIron",     "ArmorIronChest",     "ArmorIronLegs" },
            new[] { "SwordIron",   "ShieldBanded",         "HelmetIron",     "ArmorIronChest",     "ArmorIronLegs", "CapeTrollHide" },
            new[] { "SwordSilver", "ShieldSilver",         "HelmetDrake",    "ArmorWolfChest",     "ArmorWolfLegs", "CapeWolf" },
            new[] { "SwordBlackmetal","ShieldBlackmetal",  "HelmetPadded",   "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox" },
            new[] { "SwordMistwalker","ShieldCarapace",    "HelmetCarapace","ArmorCarapaceChest","ArmorCarapaceLegs","CapeFeather" },
            new[] { "SwordMistwalker","ShieldCarapace",    "HelmetFlametal", "ArmorFlametalChest","ArmorFlametalLegs","CapeAsh" },
        };

        /// <summary>
        /// Rows 1 and 3 carry a two-handed weapon without a shield. DeRol's Espadachin branch
        /// relies on each row's first item being a hand weapon.
        /// </summary>
        private static readonly string[][] Aventurero =
        {
            new[] { "SwordBronze",   "ShieldWood",        "HelmetMidsummerCrown","ArmorLeatherChest",      "ArmorRagsLegs", "CapeDeerHide" },
            new[] { "SpearBronze",                        "HelmetTrollLeather",  "ArmorTrollLeatherChest", "ArmorLeatherLegs",   "CapeDeerHide" },
            new[] { "SwordIron",     "ShieldBronzeBuckler","HelmetRoot",         "ArmorRootChest",         "ArmorTrollLeatherLegs","CapeTrollHide" },
            new[] { "AtgeirBronze",                       "HelmetRoot",          "ArmorRootChest",         "ArmorRootLegs","CapeLinen" },
            new[] { "SwordSilver",   "ShieldSilver",      "HelmetFenring",       "ArmorFenringChest",      "ArmorWolfLegs","CapeWolf" },
            new[] { "SwordBlackmetal","ShieldBlackmetal", "HelmetDverger",       "ArmorPaddedCuirass",     "ArmorFenringLegs","CapeLinen" },
            new[] { "SwordMistwalker","HelmetMage",    "ArmorMageChest","ArmorCarapaceLegs","CapeFeather" },
            new[] { "SwordMistwalker", "ShieldCarapace",  "HelmetMage_Ashlands", "ArmorMageChest_Ashlands","ArmorMageLegs_Ashlands","CapeAsh" },
        };

        // Una daga por Tier.
        public static readonly string[] Dagas =
        {
            "KnifeFlint", "KnifeFlint", "KnifeCopper", "KnifeChitin",
            "KnifeSilver", "KnifeBlackMetal", "KnifeSkollAndHati", "KnifeSkollAndHati"
        };

        /// <summary>
        /// DeRol and Uniforme read index 0 as the bow and index 1 as the arrows. Index 2 reuses the
        /// tier's dagger from Dagas.
        /// </summary>
        private static readonly string[][] Arquero =
        {
            new[] { "Bow",          "ArrowFlint",    Dagas[0], "HelmetLeather",  "ArmorLeatherChest",  "ArmorLeatherLegs" },
            new[] { "Bow",          "ArrowBronze",   Dagas[1], "HelmetTrollLeather","ArmorTrollLeatherChest","ArmorTrollLeatherLegs" },
            new[] { "BowFineWood",  "ArrowIron",     Dagas[2], "HelmetTrollLeather","ArmorTrollLeatherChest","ArmorTrollLeatherLegs","CapeTrollHide" },
            new[] { "BowHuntsman",  "ArrowIron",     Dagas[3], "HelmetRoot",     "ArmorRootChest",     "ArmorRootLegs", "CapeTrollHide" },
            new[] { "BowHuntsman",  "ArrowSilver",   Dagas[4], "HelmetFenring",  "ArmorFenringChest",  "ArmorFenringLegs","CapeWolf" },
            new[] { "BowDraugrFang","ArrowNeedle",   Dagas[5], "HelmetFenring",  "ArmorFenringChest",  "ArmorFenringLegs","CapeLinen" },
            new[] { "BowSpineSnap", "ArrowCarapace", Dagas[6], "HelmetMage",  "ArmorMageChest",  "ArmorMageLegs",   "CapeFeather" },
            new[] { "BowAshlands",  "ArrowCharred",  Dagas[7], "HelmetAshlandsMediumHood","ArmorAshlandsMediumChest","ArmorAshlandsMediumlegs","CapeAsh" },
        };

        // Maza y escudo de torre del tanque, por Tier. El mazo, aparte.
        private static readonly string[][] TanqueEscudo =
        {
            new[] { "Club",        "ShieldWoodTower" },
            new[] { "MaceBronze",  "ShieldBoneTower" },
            new[] { "MaceIron",    "ShieldIronTower" },
            new[] { "MaceIron",    "ShieldIronTower" },
            new[] { "MaceSilver",  "ShieldSerpentscale" },
            new[] { "MaceNeedle",  "ShieldBlackmetalTower" },
            new[] { "MaceNeedle",  "ShieldBlackmetalTower" },
            new[] { "MaceNeedle",  "ShieldBlackmetalTower" },
        };

        // El mazo del tanque, por Tier. En el Tier 0 no hay mazo.
        private static readonly string[] TanqueMazo =
        {
            null,
            "SledgeStagbreaker", "SledgeStagbreaker", "SledgeIron", "SledgeIron",
            "SledgeIron", "SledgeDemolisher", "SledgeDemolisher"
        };

        /// <summary>
        /// From tier 2 on, the rows hold a two-handed weapon and no shield, so Uniforme gives the
        /// Capitan no shield at those tiers.
        /// </summary>
        private static readonly string[][] Capitan =
        {
            new[] { "AxeBronze",     "ShieldBronzeBuckler","HelmetBronze","ArmorBronzeChest",    "ArmorBronzeLegs" },
            new[] { "AxeBronze",     "ShieldBronzeBuckler","HelmetBronze","ArmorBronzeChest",    "ArmorBronzeLegs", "CapeDeerHide" },
            new[] { "Battleaxe",                          "HelmetIron",  "ArmorIronChest",      "ArmorIronLegs",   "CapeTrollHide" },
            new[] { "Battleaxe",                          "HelmetIron",  "ArmorIronChest",      "ArmorIronLegs",   "CapeTrollHide" },
            new[] { "BattleaxeCrystal",                   "HelmetDrake", "ArmorWolfChest",      "ArmorWolfLegs",   "CapeWolf" },
            new[] { "THSwordKrom",                        "HelmetPadded","ArmorPaddedCuirass",  "ArmorPaddedGreaves","CapeLox" },
            new[] { "THSwordKrom",                        "HelmetCarapace","ArmorCarapaceChest","ArmorCarapaceLegs","CapeFeather" },
            new[] { "THSwordSlayer",                      "HelmetFlametal","ArmorFlametalChest","ArmorFlametalLegs","CapeAsh" },
        };

        // Peso de cada rol en el reparto, en el orden del enum: 100 en total.
        private static readonly int[] PesoRol = { 35, 20, 20, 10, 15 };

        /// <summary>
        /// Ordered from strongest to weakest, with the scroll last. Primero returns the first entry
        /// held, following this order.
        /// </summary>
        public static string[] PocionesVida = { "MeadHealthMajor", "MeadHealthMedium", "MeadHealthMinor", "MT_PergaminoCuracion" };
        public static string[] Antidotos    = { "MeadPoisonResist", "MT_PergaminoDesintoxicacion" };

        /// <summary>
        /// Rol and PesoRol use the enum values 0..4 as indices, and Equipo accepts rol only in that
        /// range. Reordering or adding members changes which role each seed and weight maps to.
        /// </summary>
        public enum RolAventurero
        {
            Espadachin,
            Tanque,
            MagoOfensivo,
            Sanador,
            Arquero,
        }
    }
}
