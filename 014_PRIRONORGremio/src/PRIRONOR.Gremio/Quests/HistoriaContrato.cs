/*
 * Produces a contract's story text deterministically from its id and the day number, so every open
 * of the same contract that day shows the same text. Results are cached per id until the day or
 * the interface language changes. HistoriaContratoRules supplies the seed and slices it into
 * independent indexes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    // Historia por contrato: quién pide + qué + motivo + nota, combinados con
    // una semilla del contrato y del día. Si existe una historia escrita a
    // medida para la variante elegida, se usa esa.
    internal static class HistoriaContrato
    {
        /// <summary>
        /// Finished text per quest id, valid only for the cached _dia and _idioma.
        /// </summary>
        private static readonly Dictionary<string, string> Hechas = new Dictionary<string, string>();
        private static long _dia = -1;
        private static string _idioma;

        public static string Texto(GuildQuestDef q, long dia)
        {
            // A change of day or of current language drops the whole cache, so text from another
            // day or language is never returned.
            if (dia != _dia || _idioma != Core.I18n.Tr.Current)
            {
                Hechas.Clear();
                _dia = dia;
                _idioma = Core.I18n.Tr.Current;
            }
            if (Hechas.TryGetValue(q.QuestId, out string hecha))
                return hecha;
            int semilla = HistoriaContratoRules.Semilla(q.QuestId, dia);
            // The variant is 0..9, and only one variant key is tried per contract and day; if it
            // has no translation, the assembled text is used.
            int variante = HistoriaContratoRules.Parte(semilla, 0, HistoriaContratoRules.VariantesEspecificas);
            string claveEspecifica = HistoriaContratoRules.ClaveHistoriaEspecifica(q.QuestId, variante);
            string texto;
            if (Core.I18n.Tr.Has(claveEspecifica))
            {
                texto = Core.I18n.Tr.Get(claveEspecifica);
            }
            else
            {
                // Parts 1, 2 and 3 of the same seed give separate indexes 0..23 for requester,
                // reason and note.
                int quien = HistoriaContratoRules.Parte(semilla, 1, HistoriaContratoRules.TotalQuien);
                int motivo = HistoriaContratoRules.Parte(semilla, 2, HistoriaContratoRules.TotalMotivo);
                int nota = HistoriaContratoRules.Parte(semilla, 3, HistoriaContratoRules.TotalNota);
                texto = Core.I18n.Tr.Get("gremio_hist_quien_" + quien) + " " +
                        Core.I18n.Tr.Get(q.DescKey) + " " +
                        Core.I18n.Tr.Get("gremio_hist_motivo_" + motivo) + "\n\n" +
                        Core.I18n.Tr.Get("gremio_hist_nota_" + nota);
            }
            Hechas[q.QuestId] = texto;
            return texto;
        }
    }

    public static class HistoriaContratoRules
    {
        public const int VariantesEspecificas = 10;
        public const int TotalQuien = 24;
        public const int TotalMotivo = 24;
        public const int TotalNota = 24;

        // FNV-1a sobre el id, mezclado con el día.
        public static int Semilla(string id, long dia)
        {
            // A null or empty id falls back to the day cast to int.
            if (string.IsNullOrEmpty(id)) return (int)dia;
            // Unchecked lets the multiplications wrap around instead of throwing when built in a
            // checked context.
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in id) h = (h ^ c) * 16777619;
                return h ^ (int)(dia * 2654435761L);
            }
        }

        public static int Parte(int semilla, int parte, int cuantas)
        {
            // A count of 0 or 1 returns 0, which also avoids a modulo by zero.
            if (cuantas <= 1) return 0;
            unchecked
            {
                int h = semilla * -2048144777 + parte * -1028477379;
                // Folds the high bits into the low bits and works in uint, so the result is never
                // negative and stays in 0..cuantas-1.
                int m = (int)(((uint)h ^ ((uint)h >> 13)) % (uint)cuantas);
                return m;
            }
        }

        public static string ClaveHistoriaEspecifica(string id, int variante) =>
            "gremio_hist_" + id + "_" + variante;
    }
}
