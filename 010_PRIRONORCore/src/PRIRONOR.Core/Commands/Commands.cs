/*
 * Console commands for testing and inspecting the MT mods while playing. Each class supplies a
 * command name, help text and a Run method that reads the arguments and acts on the local player.
 * ConfigCommand finds configuration entries in the loaded BepInEx plugins and can list, read,
 * change or reset them. The other commands print mana, Toki, specialty, guild and ability state,
 * or, when flagged as cheats, write straight into skills, custom data or milestone progress. Most
 * commands return early when there is no local player, and print Help whenever the arguments are
 * missing or fail to parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Commands
{
    /// <summary>
    /// List and change the settings of every installed MT mod, while playing.
    /// </summary>
    public class ConfigCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_cfg"; } }
        public override string Help
        {
            get
            {
                return "mt_cfg list [filter] | get <key> | set <key> <value> | reset <key> — "
                    + "view/change MT mod settings live";
            }
        }

        public override void Run(string[] args)
        {
            var console = Console.instance;
            // With no subcommand the help text is the only output.
            if (args.Length == 0) { console.Print(Help); return; }
            string sub = args[0].ToLowerInvariant();
            if (sub == "list")
            {
                // The filter is optional. It is tested against the whole printed line, so it can
                // match the mod name, the section, the key or even the current value.
                string filterText = args.Length > 1 ? args[1] : "";
                int count = 0;
                foreach (var h in Entradas())
                {
                    string line = h.Mod + " · " + h.Entry.Definition.Section + " · "
                        + h.Entry.Definition.Key + " = " + h.Entry.GetSerializedValue();
                    if (filterText.Length == 0
                        || line.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        console.Print(line);
                        count++;
                    }
                }
                console.Print(count + " settings");
                return;
            }
            // Every subcommand except list needs a key in args[1], so this check comes after the
            // list branch.
            if (args.Length < 2) { console.Print(Help); return; }
            var hits = Buscar(args[1]);
            if (hits.Length == 0) { console.Print("No setting named " + args[1] + " (try: mt_cfg list " + args[1] + ")"); return; }
            // If the key is ambiguous, nothing is changed. The matches are printed as Section.Key
            // so the user can repeat the command with a key that matches only one entry.
            if (hits.Length > 1)
            {
                console.Print("Several settings match; use Section.Key:");
                foreach (var h in hits) console.Print("  " + h.Mod + " · " + h.Entry.Definition.Section + "." + h.Entry.Definition.Key);
                return;
            }
            var entry = hits[0].Entry;
            // Built once from the single match and reused by the get, set and reset replies.
            string nombre = hits[0].Mod + " · " + entry.Definition.Section + "." + entry.Definition.Key;
            switch (sub)
            {
                case "get":
                {
                    // The default is shown in the same serialized TOML form as the current value,
                    // so the two can be compared directly.
                    console.Print(nombre
                        + " = " + entry.GetSerializedValue() + "  (default " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType) + ")");
                    console.Print(entry.Description.Description);
                    break;
                }
                case "set":
                {
                    if (args.Length < 3) { console.Print(Help); return; }
                    // The value is made from every argument after the key, joined with single
                    // spaces, so values that contain spaces can be typed without quotes. For
                    // example, "set Ui.Title Hello world" gives "Hello world".
                    string raw = string.Join(" ", args.Skip(2));
                    // A value that cannot be converted to the entry's type throws. The message is
                    // printed and the method returns before the new-value line is echoed.
                    try { entry.SetSerializedValue(raw); }
                    catch (Exception ex) { console.Print("Invalid value: " + ex.Message); return; }
                    console.Print(nombre
                        + " = " + entry.GetSerializedValue());
                    break;
                }
                case "reset":
                {
                    // Resetting goes through BoxedValue, which takes an object, so one line works
                    // for entries of every setting type.
                    entry.BoxedValue = entry.DefaultValue;
                    console.Print(nombre
                        + " = " + entry.GetSerializedValue() + " (default)");
                    break;
                }
                default:
                    console.Print(Help);
                    break;
            }
        }

        private sealed class Hallado
        {
            public string Mod;
            public ConfigEntryBase Entry;
        }

        /// <summary>
        /// Gathers the entries of every loaded plugin whose GUID starts with the prefix in the
        /// check, ignoring case. Plugins with no live Instance are skipped. Each entry is tagged
        /// with its plugin's display name, and the list is rebuilt on each call, so settings added
        /// later still show up.
        /// </summary>
        private static List<Hallado> Entradas()
        {
            var lista = new List<Hallado>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var plugin = info?.Instance;
                if (plugin == null || !info.Metadata.GUID.StartsWith("mushokutensei", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var entrada in plugin.Config)
                    lista.Add(new Hallado { Mod = info.Metadata.Name, Entry = entrada.Value });
            }
            return lista;
        }

        /// <summary>Section.Key first; a bare Key only when no Section.Key matches.</summary>
        private static Hallado[] Buscar(string clave)
        {
            var todas = Entradas();
            var exactas = todas
                .Where(h => string.Equals(h.Entry.Definition.Section + "." + h.Entry.Definition.Key, clave, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (exactas.Length > 0) return exactas;
            return todas.Where(h => string.Equals(h.Entry.Definition.Key, clave, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    /// <summary>Testing only: fill your mana or add an amount.</summary>
    public class ManaCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_mana"; } }
        public override string Help { get { return "[cheat] mt_mana [amount] — fill your mana (no number) or add that amount. For more max mana: mt_level reserve <0-100>"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // With no argument the amount is the maximum eitr.
            float amount = p.GetMaxEitr();
            // A comma is replaced with a dot and the text is parsed with the invariant culture, so
            // "12,5" and "12.5" both mean 12.5. Text that is not a number is ignored and the fill
            // amount is used instead.
            if (args.Length >= 1 && float.TryParse(args[0].Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var requested))
                amount = requested;
            p.AddEitr(amount);
            // The reply reads mana and maximum after the addition, so it shows the result rather
            // than the request.
            Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_mana") + string.Format(": {0:0}/{1:0}",
                p.GetEitr(), p.GetMaxEitr()));
        }
    }

    /// <summary>Prints the current mana/Touki state.</summary>
    public class EstadoCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_status"; } }
        public override string Help { get { return "Show mana, Body Level and Toki"; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) { Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_no_player")); return; }
            // Body level is computed once, and its total and its four components are reused both
            // for the figures and for the Toki body cap below.
            var cuerpo = BodyLevel.Compute(p);
            float reserva = p.GetSkillLevel(MTSkills.Reserva);
            // There are three cases. An awakened player who was born with talent gets one label,
            // any other awakened player gets a second, and a player who is not awakened is
            // reported as dormant.
            string despertar = ToukiState.IsAwakened(p)
                ? (ToukiState.BornWithTalent(p) ? PRIRONOR.Core.I18n.Tr.Get("core_awakened_birth_talent") : PRIRONOR.Core.I18n.Tr.Get("core_awakened"))
                : PRIRONOR.Core.I18n.Tr.Get("core_dormant");
            string talento = global::PRIRONOR.Core.Mana.Talento.Describe(p);
            string hitos = global::PRIRONOR.Core.Touki.Hitos.Describe(p, global::PRIRONOR.Core.Touki.Hito.Reflejo)
                + " · " + global::PRIRONOR.Core.Touki.Hitos.Describe(p, global::PRIRONOR.Core.Touki.Hito.Natural)
                + " · " + global::PRIRONOR.Core.Touki.Hitos.Describe(p, global::PRIRONOR.Core.Touki.Hito.Maestria);
            // Own mana total multiplied by the talent reserve multiplier. For example, 100 own
            // mana with a 1.5 multiplier gives 150.
            float manaMax = ManaRules.OwnManaTotal(p) * global::PRIRONOR.Core.Mana.Talento.ReservaMult(p);
            float talMult = global::PRIRONOR.Core.Mana.Talento.ReservaMult(p);
            // Health granted by the body is the body total times the configured health per body
            // point. For example, a total of 20 at 2 per point gives 40.
            float vidaCuerpo = cuerpo.Total * CoreConfig.VidaPorCuerpo.Value;
            float aguante = global::PRIRONOR.Core.Touki.Entrenamiento.AguanteProgreso(p);
            float sta = global::PRIRONOR.Core.Touki.Entrenamiento.StaminaEntrenada(p);
            float staMax = CoreConfig.StaminaEntrenadaMax.Value;
            // The values are passed by position to a translated format string, so their order must
            // match the placeholders in that key's text in every language.
            Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_magic_talent_max_weight_mana",
                talento, p.GetMaxCarryWeight(), p.GetEitr(), p.GetMaxEitr(), manaMax, reserva, talMult,
                cuerpo.Total, cuerpo.Combat, cuerpo.Movement, cuerpo.Dexterity, cuerpo.Labor, despertar,
                ToukiRules.Level(p), p.GetSkillLevel(MTSkills.Dominio), ToukiRules.BodyCap(cuerpo.Total),
                ToukiState.ProgresoDespertar(p), hitos,
                p.GetHealth(), p.GetMaxHealth(), vidaCuerpo, ToukiRules.PassiveMaxHealth(p),
                p.GetStamina(), p.GetMaxStamina(), aguante, sta, staMax));
        }
    }

    /// <summary>Prints the specialties and the Guild.</summary>
    public class EspecialidadesCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_specialties"; } }
        public override string Help { get { return "Show your specialties, ranks and the Guild"; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var sb = new StringBuilder(PRIRONOR.Core.I18n.Tr.Get("core_specialties") + "\n");
            foreach (var e in global::PRIRONOR.Core.Especialidades.Especialidades.All)
            {
                float lv = global::PRIRONOR.Core.Especialidades.Especialidades.Level(p, e);
                // {0,-11} left-aligns the name in 11 characters and {1,5:0.0} right-aligns the
                // level with one decimal, so the rows line up in columns.
                sb.AppendLine(string.Format("  {0,-11} {1,5:0.0}  {2}", global::PRIRONOR.Core.Especialidades.Especialidades.DisplayName(e), lv, global::PRIRONOR.Core.Especialidades.Especialidades.Title(e, lv))
                    + string.Format("  (+{0:P0} ", global::PRIRONOR.Core.Especialidades.Especialidades.XpBonus(lv)) + PRIRONOR.Core.I18n.Tr.Get("core_xp") + ")");
            }
            // The stored rank is used directly as an index into Gremio.Ranks.
            int rank = Gremio.StoredRank(p);
            string rangoTxt = Gremio.Ranks[rank];
            string puntos = Gremio.Points(p).ToString("0");
            string descuento = Gremio.Discount(p).ToString("P0");
            int jefes = Gremio.Bosses(p).Count;
            sb.Append(PRIRONOR.Core.I18n.Tr.Get("core_guild_rank_points_bosses_discount",
                rangoTxt, puntos, jefes, descuento));
            Console.instance.Print(sb.ToString());
        }
    }

    /// <summary>Testing aid — registers a defeated boss without killing it.</summary>
    public class JefeCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_boss"; } }
        public override string Help { get { return "[cheat] mt_boss <key> — register a defeated boss (e.g. defeated_eikthyr)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null || args.Length < 1) { Console.instance.Print(Help); return; }
            // The key is passed on exactly as typed, with no check against a list of known bosses.
            Gremio.AddBoss(Player.m_localPlayer, args[0]);
        }
    }

    /// <summary>Testing aid: completes a milestone achievement at once; growing on top of
    /// it still needs the Toki level.</summary>
    public class HitoCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_milestone"; } }
        public override string Help { get { return "[cheat] mt_milestone <reflex|natural|mastery> — complete a milestone achievement (still needs the Toki level)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            // English aliases are mapped to the Spanish enum names first, and so is "dominio",
            // because that enum value is Maestria. "natural" is already valid and passes
            // unchanged.
            string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (arg == "reflex") arg = "reflejo";
            else if (arg == "mastery" || arg == "dominio") arg = "maestria";
            // Enum.TryParse ignores case here. It also accepts numeric text, so a number that
            // matches an enum value is taken as that milestone.
            if (p == null || args.Length < 1 || !Enum.TryParse(arg, true, out PRIRONOR.Core.Touki.Hito hito))
            { Console.instance.Print(Help); return; }
            // Adds 1e9 units of progress in a single call. The reply then prints the milestone's
            // description after the addition.
            PRIRONOR.Core.Touki.Hitos.Add(p, hito, 1e9f);
            Console.instance.Print(PRIRONOR.Core.Touki.Hitos.Describe(p, hito));
        }
    }

    /// <summary>Testing aid: change your birth talent.</summary>
    public class TalentoCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_talent"; } }
        public override string Help { get { return "[cheat] mt_talent <normal|greatreserve|laplace> — change your birth talent"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // "greatreserve" is the English alias for GranReserva. "normal" and "laplace" match
            // their enum names directly because the parse ignores case.
            if (arg == "greatreserve") arg = "granreserva";
            if (p == null || args.Length < 1 || !Enum.TryParse(arg, true, out TipoTalento tipo))
            { Console.instance.Print(Help); return; }
            // Laplace gives 2.5, GranReserva 1.5 and any other type 1.
            float mult = tipo == TipoTalento.Laplace ? 2.5f : (tipo == TipoTalento.GranReserva ? 1.5f : 1f);
            // The talent is stored in custom data as "Type:multiplier", with two decimals and the
            // invariant culture. For example, laplace is stored as "Laplace:2.50".
            p.m_customData["MT.Core.TalentoMagia"] = tipo.ToString() + ":" + mult.ToString("0.00", CultureInfo.InvariantCulture);
            // Apply is called after the custom data is written, so it can pick up the new talent.
            SE_Talento.Apply(p);
            Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_talent", Talento.Describe(p)));
        }
    }

    /// <summary>Testing aid for the awakening abilities.</summary>
    public class DespertarCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_awaken"; } }
        public override string Help { get { return "[cheat] Awaken your Toki now"; } }
        public override bool IsCheat { get { return true; } }
        public override void Run(string[] args)
        {
            if (Player.m_localPlayer != null) ToukiState.Awaken(Player.m_localPlayer);
        }
    }

    /// <summary>Testing aid: puts the Toki back to sleep.</summary>
    public class DormirCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_sleep"; } }
        public override string Help { get { return "[cheat] Put your Toki back to sleep (to test the awakening again)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            ToukiState.Reset(Player.m_localPlayer);
            Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_toki_dormant"));
        }
    }

    /// <summary>Testing aid: sets an mt_ skill (reserva/control/dominio/meditacion).</summary>
    public class NivelCommand : ConsoleCommand
    {
        /// <summary>
        /// Each value is a function rather than a skill type, so the MTSkills fields are read only
        /// when a command runs. The Spanish and English names map to the same skills, and "control"
        /// has a single spelling.
        /// </summary>
        private static readonly Dictionary<string, Func<Skills.SkillType>> SkillsByName =
            new Dictionary<string, Func<Skills.SkillType>>
            {
                { "reserva", () => MTSkills.Reserva }, { "control", () => MTSkills.Control },
                { "dominio", () => MTSkills.Dominio }, { "meditacion", () => MTSkills.Meditacion },
                { "reserve", () => MTSkills.Reserva }, { "mastery", () => MTSkills.Dominio },
                { "meditation", () => MTSkills.Meditacion },
            };

        public override string Name { get { return "mt_level"; } }
        public override string Help { get { return "[cheat] mt_level <reserve|control|mastery|meditation> <0-100>"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            // Unlike mt_mana, the level is parsed with the current culture's number format.
            if (p == null || args.Length < 2
                || !SkillsByName.TryGetValue(args[0].ToLowerInvariant(), out var get)
                || !float.TryParse(args[1], out float lvl)) { Console.instance.Print(Help); return; }
            // Traverse reads the player's m_skills field and calls GetSkill through reflection, so
            // the level can be written directly instead of through a method that adds experience.
            var skills = Traverse.Create(p).Field("m_skills").GetValue<Skills>();
            var skill = Traverse.Create(skills).Method("GetSkill", new object[] { get() }).GetValue<Skills.Skill>();
            // The level is clamped to 0..100, so "150" becomes 100. The accumulator is set to zero
            // so no earlier partial progress carries over to the new level.
            skill.m_level = Mathf.Clamp(lvl, 0f, 100f);
            skill.m_accumulator = 0f;
            // The label key is built from the argument exactly as typed after lowercasing, so the
            // English and Spanish aliases look up different translation keys.
            Console.instance.Print(string.Format("{0} = {1:0}", PRIRONOR.Core.I18n.Tr.Get("core_skill_" + args[0].ToLowerInvariant()), skill.m_level));
        }
    }

    /// <summary>Prints every ability of the installed MT mods: code, name and
    /// activation type. A trailing text filters by code or name; the * marks the ones
    /// the character knows.</summary>
    public class HabilidadesCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_habilidades"; } }
        public override string Help { get { return "mt_habilidades [text] — list every ability of the installed MT mods (* = known)"; } }

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            // Every argument is joined with spaces into one filter, so names of several words can
            // be searched. With no arguments nothing is filtered.
            string filtro = args.Length > 0 ? string.Join(" ", args) : null;
            int total = 0, sabidas = 0;
            foreach (var h in PRIRONOR.Core.Habilidades.Catalogo.Todas)
            {
                string nombre = null;
                // If reading the name throws, Clave is shown instead, so one faulty ability does
                // not stop the listing.
                try { nombre = h.Nombre; } catch { nombre = h.Clave; }
                // A row is kept if the filter appears in the code or in the name, ignoring case. A
                // null name is treated as empty.
                if (filtro != null && h.Codigo.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) < 0
                    && (nombre ?? "").IndexOf(filtro, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool conoce;
                // Knowledge and costs are each read inside their own try block. Without a player,
                // or if the check throws, the ability is shown as unknown, and a failing cost
                // reading is left off the row.
                try { conoce = p != null && h.Conoce(p); } catch { conoce = false; }
                // Only the abilities that pass the filter are counted, so the final totals
                // describe the filtered list.
                total++;
                if (conoce) sabidas++;
                string extra;
                try { extra = h.Costes(p); } catch { extra = ""; }
                Console.instance.Print(string.Format("{0} {1} · {2} · {3}{4}",
                    conoce ? "*" : " ", h.Codigo, nombre, h.Activacion,
                    string.IsNullOrEmpty(extra) ? "" : " · " + extra));
            }
            Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("core_hab_list", total, sabidas));
        }
    }
}
