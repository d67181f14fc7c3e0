/*
 * Cheat console command that sets all three sword styles to a chosen rank and can undo it. The
 * first time it is used it packs every sword progression key into one backup entry, storing each
 * value as Base64 text so the ';' and ':' separators stay unambiguous. A test then writes the
 * rank, the matching mastery XP and the required achievement counts for each style, and clears the
 * learned arts. Restore parses the whole backup before touching anything, then deletes every sword
 * key, the backup included, and writes the saved values back.
 */
using System.Linq;
using Jotunn.Entities;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Probar los tres estilos a un rango concreto. Guarda las claves de progresión
    // de la espada y `restore` las vuelve a poner
    public class EspadaPruebaCommand : ConsoleCommand
    {
        /// <summary>
        /// Starts with the same prefix as the progression keys, so restore also removes it and the
        /// next test takes a new backup.
        /// </summary>
        private const string Backup = "PRIRONOR.Espada.PruebaBackup";

        public override string Name => "mt_sword_test";

        public override string Help => "[cheat] mt_sword_test <0-6|restore> — try the three styles keeping a backup of your progress. Does not change Toki or bosses.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null || args.Length != 1)
            {
                Console.instance.Print(Help);
                return;
            }
            // Both the Spanish and the English word are accepted for restore, without regard to
            // case.
            if (args[0].Equals("restaurar", System.StringComparison.OrdinalIgnoreCase)
                || args[0].Equals("restore", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!p.m_customData.TryGetValue(Backup, out string guardado))
                {
                    Console.instance.Print(Tr.Get("espada_there_no_saved_test"));
                    return;
                }
                System.Collections.Generic.Dictionary<string, string> tabla;
                // A missing ':' or invalid Base64 throws here, and because no key has been removed
                // yet, the player's data is left as it was.
                try
                {
                    tabla = guardado.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => s.Split(':')).ToDictionary(a => a[0],
                            a => System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(a[1])));
                }
                catch (System.Exception)
                {
                    Console.instance.Print(Tr.Get("espada_test_backup_invalid_kept_unchanged"));
                    return;
                }
                // Keys are copied to an array before the loop so the dictionary is not changed
                // while it is being enumerated.
                foreach (string k in p.m_customData.Keys.Where(k => k.StartsWith("PRIRONOR.Espada.", System.StringComparison.Ordinal) || k.StartsWith("MT.Espada.XP.", System.StringComparison.Ordinal)).ToArray())
                {
                    p.m_customData.Remove(k);
                }
                foreach (var kv in tabla)
                {
                    p.m_customData[kv.Key] = kv.Value;
                }
                CombatState.Reset();
                EntrenamientoEspada.Reset();
                Console.instance.Print(Tr.Get("espada_previous_progression_arts_restored"));
                return;
            }
            if (!int.TryParse(args[0], out int rank) || rank < 0 || rank > 6)
            {
                Console.instance.Print(Help);
                return;
            }
            // The backup is written only if none exists, so repeated tests keep the progress from
            // before the first test.
            if (!p.m_customData.ContainsKey(Backup))
            {
                p.m_customData[Backup] = string.Join(";", p.m_customData
                    .Where(kv => kv.Key.StartsWith("PRIRONOR.Espada.", System.StringComparison.Ordinal) || kv.Key.StartsWith("MT.Espada.XP.", System.StringComparison.Ordinal))
                    .Select(kv => kv.Key + ":" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(kv.Value))));
            }
            foreach (Estilo e in Estilos.All)
            {
                Estilos.SetRank(p, e, rank);
                // The mastery XP for each style is set to the threshold for the chosen rank and
                // written with the invariant culture so it parses the same way in any locale.
                p.m_customData["MT.Espada.XP." + e.ToString()] = Maestria.Umbrales[rank].ToString(System.Globalization.CultureInfo.InvariantCulture);
                foreach (Logro l in Logros.Required[(int)e])
                {
                    Logros.Set(p, l, Logros.Needed[rank]);
                }
            }
            // Learned arts are cleared so the test starts without arts from the saved progress.
            p.m_customData.Remove("PRIRONOR.Espada.Artes");
            CombatState.Reset();
            EntrenamientoEspada.Reset();
            Maestria.EvasionReadyAt = 0f;
            string nombre = Estilos.RankNames[rank];
            Console.instance.Print(Tr.Get("espada_test_all_three_styles_use", nombre));
        }
    }
}
