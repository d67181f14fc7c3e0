/*
 * Five console commands act on the local player's magic data: a report of affinity, school ranks,
 * cast progress and known spells; two cheats that learn spells or force school ranks; a toggle
 * that hides or shows learned spells in the grimoire; and a tweak for the traveler clothes. Ranks
 * run from 0 to 6 throughout. Both `Escuelas.RankNames` and `MagiaLogros.Needed` are indexed by
 * rank, so the cheats write cast counts that line up with the rank they set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Muestra afinidad, escuelas con su rango y los hechizos conocidos.</summary>
    public class MagiaCommand : ConsoleCommand
    {
        public override string Name => "mt_magic";

        public override string Help => "Show your magic schools, ranks and spells";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            StringBuilder sb = new StringBuilder(Tr.Get("magia_affinity") + ": " + Afinidad.Describe(p) + "\n" + Tr.Get("magia_schools") + ":\n");
            foreach (Escuela escuela in Escuelas.All)
            {
                int rango = Escuelas.Rank(p, escuela);
                // Progress is built only below rank 6, because it reads `Needed[rango + 1]` and
                // `RankNames[rango + 1]`, which would run past the top rank. At rank 2, for
                // example, it shows casts counted from rank 2 over `Needed[3]`, plus the names of
                // ranks 2 and 3.
                string progreso = rango < 6
                    ? string.Format("  ({0}/{1} ", (int)MagiaLogros.CastsDesde(p, escuela, rango), MagiaLogros.Needed[rango + 1])
                      + Tr.Get("magia_spells_3", new object[] { Escuelas.RankNames[rango], Escuelas.RankNames[rango + 1] }) + ")"
                    : "";
                // `{0,-16}` pads the school name to 16 characters, left-aligned, so the rank names
                // line up in a column.
                sb.AppendLine(string.Format("  {0,-16} {1}{2}", Escuelas.Name(escuela), Escuelas.RankNames[rango], progreso));
            }

            List<Spell> conocidos = Caster.Known(p);
            sb.Append(Tr.Get("magia_spells_4") + string.Format(" ({0}): {1}", conocidos.Count, string.Join(", ", conocidos.Select(s => s.Name))));

            // Aprendidos del pergamino pero sin el rango para lanzarlos
            List<Spell> sinRango = SpellBook.All.Where(s => Pergaminos.Knows(p, s.Id) && !Pergaminos.CanCast(p, s)).ToList();
            // The extra line appears only when some spell is learned from a scroll but can't yet
            // be cast at the current rank.
            if (sinRango.Count > 0)
            {
                sb.Append("\n" + Tr.Get("magia_learned_but_rank_not_reached")
                          + string.Format(" ({0}): {1}", sinRango.Count, string.Join(", ", sinRango.Select(s => s.Name + " (" + Escuelas.RankNames[s.Rank] + ")"))));
            }
            Console.instance.Print(sb.ToString());
        }
    }

    /// <summary>Aprender hechizos sin pergaminos (comando de trampa).</summary>
    public class AprenderCommand : ConsoleCommand
    {
        public override string Name => "mt_learn";

        public override string Help => "[cheat] mt_learn <id|school|all|master|forget> — learn without scrolls. school: all of that school · master: everything + every school at God (to cast them) · forget: remove them";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            if (args.Length < 1)
            {
                Console.instance.Print(Help + "\n" + string.Join(", ", SpellBook.All.Select(s => s.Id)));
                return;
            }

            string arg = args[0].ToLowerInvariant();
            arg = arg == "forget" ? "olvidar" : arg == "master" ? "maestro" : arg == "all" ? "todos" : arg;

            if (arg == "olvidar")
            {
                // Removing this single custom-data key drops every learned spell at once. School
                // ranks and cast counts are left unchanged.
                player.m_customData.Remove("PRIRONOR.Magia.Aprendidos");
                Console.instance.Print(Tr.Get("magia_forgot_all_spells"));
                return;
            }

            if (arg == "maestro")
            {
                foreach (Spell spell in SpellBook.All)
                {
                    Pergaminos.Learn(player, spell.Id);
                }
                foreach (Escuela escuela in Escuelas.All)
                {
                    Escuelas.SetRank(player, escuela, 6);
                    // For each rank from 1 to 6, slot `rango - 1` is filled with `Needed[rango]`,
                    // so the cast counters match what a player who truly reached rank 6 would
                    // hold.
                    for (int rango = 1; rango <= 6; rango++)
                    {
                        MagiaLogros.SetCasts(player, escuela, rango - 1, MagiaLogros.Needed[rango]);
                    }
                }
                Console.instance.Print(Tr.Get("magia_spells_learned_every_school_god", new object[] { SpellBook.All.Count }));
                return;
            }

            Escuela school;
            // The argument goes through `Escuelas.Arg` before the case-insensitive enum parse. Its
            // result also decides whether the school name is added to the final message.
            bool esEscuela = System.Enum.TryParse(Escuelas.Arg(arg), true, out school);
            List<Spell> elegidos = arg == "todos"
                ? SpellBook.All
                : esEscuela
                    ? SpellBook.All.Where(s => s.School == school || s.School2 == school).ToList()
                    : SpellBook.All.Where(s => s.Id == arg).ToList();

            foreach (Spell spell in elegidos)
            {
                Pergaminos.Learn(player, spell.Id);
            }
            Console.instance.Print(Tr.Get("magia_spell_s_learned", new object[] { elegidos.Count })
                                   + (esEscuela ? " (" + Escuelas.Name(school) + ")" : "") + ". "
                                   + Tr.Get("magia_cast_them_need_rank_mt"));
        }
    }

    /// <summary>Mostrar u ocultar hechizos en el grimorio.</summary>
    public class HechizoCommand : ConsoleCommand
    {
        public override string Name => "mt_spell";

        public override string Help => "mt_spell <name|all> <on|off> — show or hide spells in the grimoire. No arguments: list.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            List<Spell> aprendidos = Caster.Learned(p);
            // With fewer than two arguments, the command only lists the learned spells, marking
            // visible ones with [x] and hidden ones with [ ].
            if (args.Length < 2)
            {
                Console.instance.Print(string.Join("\n", aprendidos.Select(s =>
                    string.Format("  {0} {1,-20} {2}", Grimorio.IsHidden(p, s.Id) ? "[ ]" : "[x]", s.Id, s.Name))));
                Console.instance.Print(Help);
                return;
            }

            // Any value other than "off", including "on" or a typo, shows the selected spells.
            bool ocultar = args[1].ToLowerInvariant() == "off";
            string filtro = args[0].ToLowerInvariant();
            List<Spell> elegidos = filtro == "todos" || filtro == "all"
                ? aprendidos
                : aprendidos.Where(s => s.Id == filtro || s.Name.ToLowerInvariant().Contains(filtro)).ToList();

            foreach (Spell spell in elegidos)
            {
                Grimorio.Set(p, spell.Id, ocultar);
            }
            Console.instance.Print(ocultar
                ? Tr.Get("magia_spell_s_hidden", new object[] { elegidos.Count })
                : Tr.Get("magia_spell_s_enabled", new object[] { elegidos.Count }));
        }
    }

    /// <summary>Fijar el rango de una escuela (comando de trampa).</summary>
    public class EscuelaRangoCommand : ConsoleCommand
    {
        public override string Name => "mt_school_rank";

        public override string Help => "[cheat] mt_school_rank <fire|water|wind|earth|gravity|healing|detox|barrier|summoning> <0-6>";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            Escuela escuela;
            int rango;
            // Short-circuit order matters here: the player and argument count are checked before
            // `args[0]` and `args[1]` are read. Any failure prints the help text.
            if (player == null || args.Length < 2
                || !System.Enum.TryParse(Escuelas.Arg(args[0]), true, out escuela)
                || !int.TryParse(args[1], out rango))
            {
                Console.instance.Print(Help);
                return;
            }

            // Clamping keeps the `RankNames` and `Needed` lookups in range: an input of 9 becomes
            // 6, and -1 becomes 0.
            rango = Mathf.Clamp(rango, 0, 6);
            Escuelas.SetRank(player, escuela, rango);
            // Only slots below the new rank are filled. Setting rank 3 writes slots 0, 1 and 2
            // with `Needed[1]`, `Needed[2]` and `Needed[3]`. Lowering a rank leaves the higher
            // slots as they were.
            for (int r = 1; r <= rango; r++)
            {
                MagiaLogros.SetCasts(player, escuela, r - 1, MagiaLogros.Needed[r]);
            }
            Console.instance.Print(Escuelas.Name(escuela) + " = " + Escuelas.RankNames[rango] + " " + Tr.Get("magia_saint_or_higher_also_requires"));
        }
    }

    /// <summary>Ajuste de la ropa de viajero: talla y separación del cuerpo.</summary>
    public class RopaAjusteCommand : ConsoleCommand
    {
        public override string Name => "mt_clothes";

        public override string Help => "mt_clothes <size> [cm out] — traveler clothes size (1 = your size) and how far out from the body (default 1 0)";

        public override void Run(string[] args)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;

            // Reads argument i as a float in the invariant culture after turning a comma into a
            // dot, so "1,1" and "1.1" parse alike. When the argument is missing or fails to parse,
            // the default is returned instead.
            float F(int i, float def)
            {
                float valor;
                if (args.Length <= i || !float.TryParse(args[i].Replace(',', '.'), NumberStyles.Float, ci, out valor))
                {
                    return def;
                }
                return valor;
            }

            if (args.Length >= 1)
            {
                // The size is clamped to 0.8–1.3, so "2" becomes 1.3 and unparsable text falls
                // back to 1.
                MTMagiaPlugin.RopaTalla.Value = Mathf.Clamp(F(0, 1f), 0.8f, 1.3f);
            }
            if (args.Length >= 2)
            {
                // The offset, in centimetres according to the help text, is clamped to -2 through
                // 5.
                MTMagiaPlugin.RopaSeparacion.Value = Mathf.Clamp(F(1, 0f), -2f, 5f);
            }
            // The clothes are rebuilt even when no arguments are given, so running the bare
            // command reapplies the stored values.
            RopaVisual.Rehacer();
            Console.instance.Print(string.Format("Clothes: size {0:0.###}, {1:0.#} cm out  ({2})",
                MTMagiaPlugin.RopaTalla.Value, MTMagiaPlugin.RopaSeparacion.Value, Help));
        }
    }
}
