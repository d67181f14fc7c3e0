// Stand-in for Valheim's Localization (assembly_valheim): replaces "$token" words with the text of the selected
// language (English); tables are filled by whoever adds words (Jotunn, the plugins' translations, the prefabs).
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Replaces each "$word" in a text with its entry in one translation table, reached through a
/// shared instance created on first use; the constructor fills the table with a fixed set of
/// English words, and AddWord adds to it or overwrites an entry.
/// </summary>
public class Localization
{
    private static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
                m_instance = new Localization();
            return m_instance;
        }
    }

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    /// <summary>
    /// Always English in this stub, unlike the game, which reports the language the player has
    /// selected.
    /// </summary>
    private readonly string m_language = "English";

    // The game's own English words for the tokens this stand-in shows.
    private Localization()
    {
        AddWord("msg_toohard", "Too hard");
        AddWord("msg_blocked", "Blocked");
        AddWord("msg_immune", "Immune");
        AddWord("biome_meadows", "Meadows");
        AddWord("biome_blackforest", "Black Forest");
        AddWord("biome_swamp", "Swamp");
        AddWord("biome_mountain", "Mountain");
        AddWord("biome_plains", "Plains");
        AddWord("biome_mistlands", "Mistlands");
        AddWord("biome_ashlands", "Ashlands");
        AddWord("biome_deepnorth", "Deep North");
        AddWord("biome_ocean", "Ocean");
        AddWord("store_buy", "Buy");
        AddWord("raven_interact", "Talk");
        AddWord("msg_added", "Added");
        AddWord("msg_skillup", "Skill improved");
        AddWord("msg_youdied", "You died");
        AddWord("msg_ate", "Ate");
        AddWord("skill_swords", "Swords");
        AddWord("skill_knives", "Knives");
        AddWord("skill_clubs", "Clubs");
        AddWord("skill_polearms", "Polearms");
        AddWord("skill_spears", "Spears");
        AddWord("skill_blocking", "Blocking");
        AddWord("skill_axes", "Axes");
        AddWord("skill_bows", "Bows");
        AddWord("skill_elementalmagic", "Elemental Magic");
        AddWord("skill_bloodmagic", "Blood Magic");
        AddWord("skill_unarmed", "Unarmed");
        AddWord("skill_pickaxes", "Pickaxes");
        AddWord("skill_woodcutting", "Wood Cutting");
        AddWord("skill_crossbows", "Crossbows");
        AddWord("skill_jump", "Jump");
        AddWord("skill_sneak", "Sneak");
        AddWord("skill_run", "Run");
        AddWord("skill_swim", "Swim");
        AddWord("skill_fishing", "Fishing");
        AddWord("skill_ride", "Riding");
        AddWord("piece_workbench", "Workbench");
        AddWord("piece_forge", "Forge");
        AddWord("piece_cauldron", "Cauldron");
        AddWord("piece_magetable", "Galdr table");
        AddWord("piece_artisanstation", "Artisan table");
        AddWord("piece_stonecutter", "Stonecutter");
        AddWord("enemy_gdking", "The Elder");
        AddWord("inventory_takeall", "Take all");
        AddWord("hud_tamedone", "is tamed");
        AddWord("msg_nomore", "You can't eat any more");
        AddWord("msg_isfull", "You are full");
        AddWord("msg_food_done", "Your food has worn off");
        AddWord("msg_cantconsume", "You can't consume this");
        AddWord("msg_cantsleep", "You can only sleep at night");
        AddWord("msg_bedneedroof", "A bed needs a roof");
        AddWord("msg_goodmorning", "Good morning");
        AddWord("msg_noprocessableitems", "You have nothing that can be processed");
        AddWord("hud_powernotready", "Power not ready");
        AddWord("piece_armorstand_cantattach", "Can't attach that");
        AddWord("piece_container_empty", "Empty");
        AddWord("item_coins", "Coins");
        AddWord("hud_ride", "Ride");
    }

    public string GetSelectedLanguage() => m_language;

    // Key without the "$".
    public void AddWord(string key, string value) => m_translations[key] = value;

    // "$KEY_<button>" is the key bound to that button.
    private string Translate(string word) => word.StartsWith("KEY_") && ZInput.instance != null ? ZInput.instance.GetBoundKeyString(word.Substring(4))
        : m_translations.TryGetValue(word, out string t) ? t : "[" + word + "]";

    // Every "$word" in the text becomes its translation; a word with none shows as "[word]".
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
            return text;
        StringBuilder sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$' && i + 1 < text.Length && EsLetraToken(text[i + 1]))
            {
                int fin = i + 1;
                while (fin < text.Length && EsLetraToken(text[fin]))
                    fin++;
                sb.Append(Translate(text.Substring(i + 1, fin - i - 1)));
                i = fin;
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    private static bool EsLetraToken(char c) => char.IsLetterOrDigit(c) || c == '_';
}
