using System;
using System.Globalization;
using System.Linq;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia;

using I18n = PRIRONOR.Core.I18n.Tr;

/// <summary>
/// Las runas que enseñan un hechizo. Cada piedra se lee una sola vez por jugador,
/// y lo que enseña depende del bioma donde está.
/// </summary>
public static class Runas
{
    private const string Prefix = "MT.Magia.Runa.";

    public static bool AlgunaLeida(Player p)
    {
        // True if any stone has ever been read, in any biome.
        return p != null && p.m_customData.Keys.Any(k => k.StartsWith(Prefix));
    }

    /// <summary>
    /// Lo que da de sí la runa según el bioma donde está, no según el nivel del jugador.
    /// </summary>
    public static int RangoBioma(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows:
            case Heightmap.Biome.BlackForest:
                // Ranks go from 0 to 3. Any biome not listed gives the top rank, 3.
                return 0;           // lo de salida
            case Heightmap.Biome.Swamp:
            case Heightmap.Biome.Mountain:
            case Heightmap.Biome.Ocean:
                return 1;
            case Heightmap.Biome.Plains: return 2;
            default: return 3;
        }
    }

    private static string Clave(Vector3 pos)
    {
        // The position is rounded to a 4-unit grid. At x 10.3 and z −7 the key is
        // "MT.Magia.Runa.3_-2". Two stones in the same cell share a key.
        return Prefix + Mathf.RoundToInt(pos.x / 4f).ToString(CultureInfo.InvariantCulture)
            + "_" + Mathf.RoundToInt(pos.z / 4f).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Lo más alto que sabe este mago en cualquier escuela.</summary>
    public static int MejorRango(Player p)
        => Escuelas.All.Max(e => Escuelas.Rank(p, e));

    public static void Leer(Player p, RuneStone piedra)
    {
        if (p == null || piedra == null) return;
        var clave = Clave(piedra.transform.position);
        if (p.m_customData.ContainsKey(clave)) return;        // ya la leyó

        // Returning before marking leaves the stone readable once the magic is awake.
        if (!Aprendizaje.MagiaDespierta(p))
        {
            p.Message(MessageHud.MessageType.Center, I18n.Get("magia_runes_not_understood"));
            return;
        }

        // The stone is marked read before teaching, so it is used up even if nothing new is
        // taught.
        p.m_customData[clave] = "1";
        var bioma = Heightmap.FindBiome(piedra.transform.position);
        var conocidos = Pergaminos.Known(p);
        var primera = conocidos.Count == 0;
        var rango = RangoRules.TopeRuna(RangoBioma(bioma), MejorRango(p), primera);

        // A veces da de una escuela que todavía no tiene: si no, un mago no ampliaba
        // nunca el libro. Gravedad no la enseña ninguna runa.
        Escuela? estuvo = null;
        var faltan = Escuelas.All
            .Where(e => e != Escuela.Gravedad
                        && !SpellBook.All.Any(s => s.School == e && conocidos.Contains(s.Id)))
            .ToList();
        // With 60% chance, a school the player has no spell in is chosen at random and passed on.
        if (faltan.Count > 0 && UnityEngine.Random.value < 0.6f)
            estuvo = faltan[UnityEngine.Random.Range(0, faltan.Count)];

        var s = Aprendizaje.Nuevo(p, estuvo, 0, rango);
        if (s == null)
        {
            var aquel = Escuelas.All.FirstOrDefault(e => SpellBook.All.Any(x => x.School == e && conocidos.Contains(x.Id)));
            // When nothing new is learned, the first school with a known spell gets cast progress
            // worth 5 instead.
            MagiaLogros.AddCast(p, aquel, Mathf.Max(0, Escuelas.Rank(p, aquel)), 5f);
            p.Message(MessageHud.MessageType.Center, I18n.Get("magia_runes_already_understood"));
        }
        else
        {
            Aprendizaje.Teach(p, s, I18n.Get(primera ? "magia_runes_first_spell" : "magia_runes_decipher"));
            PRIRONOR.Core.Diario.Cronica.Anotar(p, "cronica_rune_spell", "@magia_spell_" + s.Id);
        }

        // Y una receta del Recetario.
        PRIRONOR.Core.Diario.Recetario.RevelarUna(p);

        // Y la lámina de las runas.
        PRIRONOR.Core.Diario.Laminas.Desbloquear(p, "pagina_runas");

        // Destello y sonido de subir de habilidad.
        p.m_skillLevelupEffects.Create(p.GetHeadPoint(), p.transform.rotation, p.transform, 1f);
    }
}
