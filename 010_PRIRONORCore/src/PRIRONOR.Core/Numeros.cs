using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Thousands grouping for display, with the separator picked by the current language name.
    /// </summary>
    public static class Numeros
    {
        // Separador de miles según el idioma: punto en castellano, alemán, italiano, portugués y
        // turco; espacio sin corte en francés, polaco, ruso y ucraniano; coma en el resto.
        static readonly Dictionary<string, string> Separadores = new Dictionary<string, string>
        {
            { "Spanish", "." }, { "German", "." }, { "Italian", "." },
            { "Portuguese_Brazilian", "." }, { "Turkish", "." },
            { "French", "\u00A0" },
            { "Polish", "\u00A0" }, { "Russian", "\u00A0" }, { "Ukrainian", "\u00A0" },
        };
        private const string Fino = "\u00A0";

        public static string Miles(long valor)
        {
            // A null language falls back to the comma, as does any name missing from the table.
            string sep = Separadores.TryGetValue(I18n.Tr.Current ?? "", out string s) ? s : ",";
            return NumerosRules.Miles(valor, sep);
        }
    }

    public static class NumerosRules
    {
        public static string Miles(long valor, string separador)
        {
            bool negativo = valor < 0;
            // Negating through decimal keeps long.MinValue from overflowing.
            string dig = negativo ? (-(decimal)valor).ToString() : valor.ToString();
            // Room for the digits, one separator per three digits and the sign.
            var sb = new System.Text.StringBuilder(dig.Length + dig.Length / 3 * separador.Length + 1);
            if (negativo) sb.Append('-');
            for (int i = 0; i < dig.Length; i++)
            {
                // A separator goes before each digit that leaves a multiple of three digits to its
                // right. With ".", 1234567 gives "1.234.567" and -1000 gives "-1.000".
                if (i > 0 && (dig.Length - i) % 3 == 0) sb.Append(separador);
                sb.Append(dig[i]);
            }
            return sb.ToString();
        }
    }

    /// <summary>Números de daño coloreados según la cantidad y, opcionalmente, estilo anime: tamaño y
    ///    color crecen con el daño, y «!» por encima del umbral enorme.
    ///    Solo cambia el texto 3D que ya muestra el juego (m_textField): no añade componentes
    ///    ni toca el flujo.</summary>
    [HarmonyPatch(typeof(DamageText), "AddInworldText")]
    public static class NumerosDanoPatch
    {
        static readonly Color Amarillo = new Color(1f, 0.92f, 0.35f), Naranja = new Color(1f, 0.6f, 0.15f),
                              Rojo = new Color(1f, 0.2f, 0.15f), Blanco = new Color(1f, 1f, 1f);
        static readonly Color AmarilloAnime = new Color(1f, 0.85f, 0.2f), RojoAnime = new Color(1f, 0.12f, 0.1f);
        /// <summary>
        /// Only damage types are recoloured. The game's colour is replaced but its alpha is kept.
        /// </summary>
        static void Postfix(DamageText __instance, DamageText.TextType type, string text)
        {
            if (!CoreConfig.NumerosDanoColor.Value) return;
            bool da\u00f1o = type == DamageText.TextType.Normal || type == DamageText.TextType.Weak
                        || type == DamageText.TextType.Resistant || type == DamageText.TextType.Bonus;
            if (!da\u00f1o) return; // curas, inmunidades y demás textos no se colorean
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Tries the invariant culture first, then the user's. Text that parses in neither is
            // left as the game drew it.
            if (!float.TryParse(text, System.Globalization.NumberStyles.Float, culture, out float dmg)
                && !float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out dmg)) return;

            var field = Campos.UltimoTextoDano(__instance);
            if (field == null) return;

            if (CoreConfig.NumerosDanoAnime.Value) { Anime(field, dmg); return; }

            // Escala logarítmica sobre el umbral rojo configurado: el amarillo queda para lo flojo.
            float t = Mathf.InverseLerp(Mathf.Log(5f), Mathf.Log(CoreConfig.NumerosDanoRojo.Value), Mathf.Log(Mathf.Max(dmg, 1f)));
            // Log scale from 5 to the red threshold, clamped: 5 or less is yellow, the threshold
            // or more is red. With a threshold of 125, 25 damage gives t = 0.5, which is pure
            // orange.
            Color c = t < 0.5f ? Color.Lerp(Amarillo, Naranja, t * 2f) : Color.Lerp(Naranja, Rojo, (t - 0.5f) * 2f);
            c.a = field.color.a; // no tocar el fundido del propio DamageText
            field.color = c;
        }

        /// <summary>Estilo anime sobre el propio texto 3D: «!» y negrita a partir del umbral enorme,
        ///    tamaño y tinta con el daño.</summary>
        static void Anime(TMP_Text field, float dmg)
        {
            // Keeps the thresholds apart. Red 100 with a configured huge of 120 gives huge 150 and
            // yellow 30.
            float rojo = Mathf.Max(10f, CoreConfig.NumerosDanoRojo.Value);
            float enorme = Mathf.Max(rojo * 1.5f, CoreConfig.NumerosDanoEnorme.Value);
            float amarillo = rojo * 0.3f;

            Color c; float escala;
            if (dmg >= enorme)
            {
                c = RojoAnime; escala = 1.35f;
                // Only this band changes the text itself, adding "!" and bold.
                field.text += "!";
                field.fontStyle |= FontStyles.Bold;
            }
            else if (dmg >= rojo)
            {
                c = RojoAnime;
                // Size grows from 1.1 at red to just under 1.2 below huge.
                escala = 1.1f + 0.1f * Mathf.InverseLerp(rojo, enorme, dmg);
            }
            else if (dmg >= amarillo)
            {
                // Stops at 60% of the way to red, so the colour jumps at the red threshold.
                c = Color.Lerp(AmarilloAnime, RojoAnime, Mathf.InverseLerp(amarillo, rojo, dmg) * 0.6f);
                escala = 1f;
            }
            else
            {
                // At 5 damage or less the number stays white.
                c = Color.Lerp(Blanco, AmarilloAnime, Mathf.InverseLerp(5f, amarillo, dmg));
                escala = 1f;
            }

            c.a = field.color.a;
            field.color = c;
            field.fontSize *= escala;
        }
    }
}
