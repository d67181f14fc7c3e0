/*
 * Keeps the player's chronicle within bounds and handles page loss on death. Compactar folds the
 * oldest unprotected entries into one "cronica_chapter" summary at the front. PerderHojas removes
 * up to three unprotected entries when the local player dies and marks the chronicle as torn.
 * Limpiar deletes two customData keys once per character on spawn. Two console commands report the
 * stored size and fill the chronicle with test entries.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core.Diario;

public static class CronicaHojas
{
    /// <summary>
    /// Compactar and PerderHojas never remove entries with these keys, so chapter summaries and
    /// loss notices survive.
    /// </summary>
    public static bool Protegida(Cronica.Entrada e)
    {
        return e.Clave == "cronica_first_page" || e.Clave == "cronica_boss" ||
               e.Clave == "cronica_chapter" || e.Clave == "cronica_pages_lost";
    }

    public static System.Collections.Generic.List<Cronica.Entrada> Compactar(System.Collections.Generic.List<Cronica.Entrada> lista, int max)
    {
        if (lista.Count <= max) return lista;
        // One more than the excess is removed to make room for the chapter inserted below. With no
        // existing chapter, 62 entries and max 60 give n = 3, leaving 59 plus the new chapter,
        // which is 60.
        int n = lista.Count - max + 1;
        var old = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(lista, x => !Protegida(x)), n));
        // If every entry is protected, the list comes back unchanged even when it is over max.
        if (old.Count == 0) return lista;
        Cronica.Entrada chapter = System.Linq.Enumerable.FirstOrDefault(lista, x => x.Clave == "cronica_chapter");
        // A chapter's Args hold [first day, last day, entries folded]. Its count and start day
        // carry over, so repeated compaction accumulates: a chapter holding 5 plus 3 newly folded
        // entries records 8.
        int before = chapter != null && chapter.Args.Length > 2 && int.TryParse(chapter.Args[2], out int c) ? c : 0;
        int from = chapter != null && chapter.Args.Length > 0 && int.TryParse(chapter.Args[0], out int f) ? f : old[0].Dia;
        int to = old[old.Count - 1].Dia;
        foreach (Cronica.Entrada e in old) lista.Remove(e);
        // The previous chapter is replaced by the merged one at index 0.
        if (chapter != null) lista.Remove(chapter);
        lista.Insert(0, new Cronica.Entrada
        {
            Dia = from,
            Clave = "cronica_chapter",
            Args = new[] { from.ToString(System.Globalization.CultureInfo.InvariantCulture), to.ToString(System.Globalization.CultureInfo.InvariantCulture), (before + old.Count).ToString(System.Globalization.CultureInfo.InvariantCulture) }
        });
        return lista;
    }

    public static void PerderHojas(Player p)
    {
        if (p == null || !CoreConfig.DiarioPierdeHojas.Value) return;
        var lista = Cronica.Leer(p);
        var old = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(lista, x => !Protegida(x)), 3));
        if (old.Count == 0) return;
        foreach (Cronica.Entrada e in old) lista.Remove(e);
        Cronica.Reemplazar(p, lista);
        Cronica.Anotar(p, "cronica_pages_lost", old.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // This marker is what Rota checks.
        p.m_customData["MT.Core.Cronica.Rota"] = "1";
    }

    public static bool Rota(Player p) { return p != null && p.m_customData.ContainsKey("MT.Core.Cronica.Rota"); }

    public static void Limpiar(Player p)
    {
        // The marker key makes the cleanup run only once per character.
        if (p == null || p.m_customData.ContainsKey("MT.Core.Limpieza.v2")) return;
        foreach (string k in new[] { "MT.Core.EntrenoDia", "MT.Core.Fisico.Esfuerzo" }) p.m_customData.Remove(k);
        p.m_customData["MT.Core.Limpieza.v2"] = "1";
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
public static class DiarioMuertePatch
{
    private static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) CronicaHojas.PerderHojas(__instance); }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class DiarioLimpiezaPatch
{
    private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) CronicaHojas.Limpiar(__instance); }
}

public class JournalSizeCommand : ConsoleCommand
{
    public override string Name => "mt_journal_size";
    public override string Help => "Show how many keys and bytes the MT mods store in your character";
    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { Console.instance.Print("No player."); return; }
        // Only keys with the MT. or PRIRONOR. prefixes are counted. The byte figure is the
        // character count of key plus value, not an encoded size.
        var mine = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(p.m_customData, kv => kv.Key.StartsWith("MT.", StringComparison.Ordinal) || kv.Key.StartsWith("PRIRONOR.", StringComparison.Ordinal)));
        int bytes = System.Linq.Enumerable.Sum(mine, kv => (kv.Key.Length + (kv.Value?.Length ?? 0)));
        Console.instance.Print($"MT data: {mine.Count} keys, ~{bytes} bytes. Chronicle entries: {Cronica.Leer(p).Count}/{60}.");
    }
}

public class JournalFillCommand : ConsoleCommand
{
    public override string Name => "mt_journal_fill";
    public override string Help => "[cheat] mt_journal_fill <n> — add n test entries to the chronicle";
    public override bool IsCheat => true;
    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        // Missing or unparsable input gives 20 entries; other values are clamped to 1–500.
        int n = args.Length > 0 && int.TryParse(args[0], out int v) ? UnityEngine.Mathf.Clamp(v, 1, 500) : 20;
        for (int i = 0; i < n; i++)
            Cronica.Anotar(p, "cronica_toki_level", (i % 10 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        Console.instance.Print($"Added {n} entries. Chronicle: {Cronica.Leer(p).Count}/{60}.");
    }
}
