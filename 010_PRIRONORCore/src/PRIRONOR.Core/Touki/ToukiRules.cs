/*
 * Keeps a player's tōki progression as strings in Player.m_customData and derives the level from
 * it. Awakening comes first: effort builds a flame value until a configured threshold, or a birth
 * roll grants it at once, and both paths reset the stored level to 1. The effective level is the
 * stored level capped by what is reachable now (Dominio skill table, body level and trials
 * passed), but held up by a protected level computed once from an older Dominio table. After its
 * first initialisation, the stored level rises only through SubirNivelGuardado, one night at a
 * time. Strength, health and attack bonuses scale from the level through Fuerza and the Intensidad
 * setting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core;

namespace PRIRONOR.Core.Touki
{
    public static class ToukiRules
    {
        public const int MaxLevel = 10;

        private const string NivelKey = "MT.Core.Toki.Nivel";
        private const string NochesSubidaKey = "MT.Core.Toki.NochesDesdeSubida";
        public const string PruebaCrisisKey = "MT.Core.Toki.PruebaCrisis";
        public const string PruebaYagluthKey = "MT.Core.Toki.PruebaYagluth";
        public const string GuidTouki = "mushokutensei.touki";

        /// <summary>
        /// Entry i is the minimum Dominio skill for level i + 1: Dominio 50 gives level 6, 97.9
        /// gives 9, and 98 gives 10.
        /// </summary>
        private static readonly float[] DominioPorNivel = new float[]
        {
            0,  8, 18, 28, 38, 50, 62, 74, 86, 98
        };

        // Dominio anterior al recalibrado: para el umbral de los personajes ya guardados.
        private static readonly float[] DominioAntiguo = new float[]
        {
            0,  5, 12, 20, 30, 40, 52, 65, 80, 95
        };

        /// <summary>
        /// Block code from the last SubirNivelGuardado, 0 when effort and rest did not block; it is
        /// cleared at the start of each call, so read it right after.
        /// </summary>
        public static int UltimoBloqueo { get; private set; }

        public static int Level(Player player)
        {
            if (player == null || !ToukiState.IsAwakened(player)) { return 0; }
            int guardado = NivelGuardado(player);
            // Never above the stored level, but the protected level can keep it above the current
            // cap: stored 7, reachable 4, protected 6 gives max(4, 6) = 6.
            return Math.Max(Mathf.Min(LevelPosible(player), guardado), Mathf.Min(NivelProtegido(player), guardado));
        }

        public static int LevelPosible(Player player)
        {
            // The smallest of three caps wins: Dominio 60 gives 6, a body cap of 8 and trials
            // capping at 5 give 5.
            int porMetodo = LevelFromDominio(player.GetSkillLevel(MTSkills.Dominio));
            int porCuerpo = BodyCap(BodyLevel.Compute(player).Total);
            int porPrueba = TopePruebas(player);
            return Math.Min(Math.Min(porMetodo, porCuerpo), porPrueba);
        }

        public static bool PruebaCrisis(Player p)
        {
            return p != null && p.m_customData.ContainsKey(PruebaCrisisKey);
        }

        public static bool PruebaModer(Player p)
        {
            // Depends on a world-wide global key rather than on the player; it is false when there
            // is no ZoneSystem.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_dragon");
        }

        public static bool PruebaYagluth(Player p)
        {
            return p != null && p.m_customData.ContainsKey(PruebaYagluthKey);
        }

        /// <summary>Tope de nivel por pruebas superadas: crisis, Moder y Yagluth, en ese orden.</summary>
        public static int TopePruebas(Player p)
        {
            // Checked in sequence, so a Yagluth mark without the crisis mark still caps the level
            // at 5.
            if (!PruebaCrisis(p)) { return 5; }
            if (!PruebaModer(p)) { return 7; }
            if (!PruebaYagluth(p)) { return 9; }
            return MaxLevel;
        }

        private const string ProtegidoKey = "MT.Core.Toki.NivelPrevio";

        /// <summary>Nivel garantizado: el alcanzado con la tabla antigua de Dominio, limitado por el cuerpo.
        /// Se calcula una sola vez y queda guardado.</summary>
        private static int NivelProtegido(Player p)
        {
            string s;
            int v;
            // A cached value is returned without clamping, so the "0" written by EmpezarEnNivel1
            // stays 0 and Level then falls back to min(reachable, stored).
            if (p.m_customData.TryGetValue(ProtegidoKey, out s) && int.TryParse(s, out v)) { return v; }
            float dom = p.GetSkillLevel(MTSkills.Dominio);
            int n = 1;
            // The same scan as LevelFromDominio over the older table: Dominio 45 gives 6 here, but
            // 5 with the current table.
            for (int i = 0; i < DominioAntiguo.Length; i++) { if (dom >= DominioAntiguo[i]) { n = i + 1; } }
            n = Mathf.Min(n, BodyCap(BodyLevel.Compute(p).Total));
            p.m_customData[ProtegidoKey] = n.ToString();
            return n;
        }

        public static int NivelGuardado(Player player)
        {
            string raw;
            int guardado;
            // A stored value is clamped to 1..10; a missing or unparseable one is set to the
            // current reachable level and saved, so a first read can start above 1.
            if (player.m_customData.TryGetValue(NivelKey, out raw) && int.TryParse(raw, out guardado)) { return Mathf.Clamp(guardado, 1, MaxLevel); }

            int nivel = LevelPosible(player);
            player.m_customData[NivelKey] = nivel.ToString();
            return nivel;
        }

        public static void EmpezarEnNivel1(Player player)
        {
            player.m_customData[NivelKey] = "1";
            // A protected level of 0 turns off the old-table floor, because min(0, stored) is 0.
            player.m_customData[ProtegidoKey] = "0";
        }

        /// <summary>Subida nocturna: cuenta una noche más y sube hacia el nivel posible si el esfuerzo de hoy y el descanso lo permiten.</summary>
        public static bool SubirNivelGuardado(Player player, float esfuerzoHoy = 0f)
        {
            UltimoBloqueo = 0;
            if (player == null || !ToukiState.IsAwakened(player)) { return false; }

            int actual = NivelGuardado(player);
            int posible = LevelPosible(player);

            // A missing counter counts as 9, so the first check sees 10 nights; the counter is
            // saved before any early return, so blocked nights still count.
            int noches = player.m_customData.TryGetValue(NochesSubidaKey, out var raw) && int.TryParse(raw, out var parsed) ? parsed : 9;
            int nochesNuevas = noches + 1;
            player.m_customData[NochesSubidaKey] = nochesNuevas.ToString();

            // Nothing to climb: returns false with UltimoBloqueo still 0.
            if (posible <= actual) { return false; }

            UltimoBloqueo = PhysicalTrainingRules.AssimilateBlock(esfuerzoHoy, CoreConfig.EsfuerzoMinimoAsimilar.Value, actual, CoreConfig.DescansoDesdeNivel.Value, nochesNuevas);
            if (UltimoBloqueo != 0) { return false; }

            // Configured levels per night, optionally scaled by the growth rhythm, rounded and at
            // least 1: 2 × 1.3 = 2.6 gives 3; Math.Round rounds halves to even, so 2.5 gives 2.
            int baseNoche = Math.Max(1, (int)Math.Round(CoreConfig.NivelesTokiPorNoche.Value * (CoreConfig.NochesConRitmo.Value ? Ritmo.Crecimiento(player) : 1f)));
            int porNoche = PhysicalTrainingRules.TokiLevelsTonight(baseNoche, esfuerzoHoy, CoreConfig.NivelExtraEsfuerzo.Value);
            // Never past the reachable level: current 4, reachable 5 and 3 per night give 5.
            int nuevo = Mathf.Min(posible, actual + porNoche);
            if (nuevo <= actual) { return false; }

            player.m_customData[NivelKey] = nuevo.ToString();
            // The night counter restarts only when a level is actually gained.
            player.m_customData[NochesSubidaKey] = "0";
            return true;
        }

        public static float DominioParaNivel(int nivel)
        {
            // The level is clamped to 1..10 before indexing: 0 or below reads 0, and 11 reads 98.
            return DominioPorNivel[Mathf.Clamp(nivel - 1, 0, DominioPorNivel.Length - 1)];
        }

        public static int LevelFromDominio(float dominio)
        {
            // Starts at 1, so any Dominio, even a negative one, yields at least level 1; the table
            // is ascending, so the last threshold reached wins.
            int level = 1;
            for (int i = 0; i < DominioPorNivel.Length; i++)
            {
                if (dominio >= DominioPorNivel[i]) { level = i + 1; }
            }
            return level;
        }

        public static int BodyCap(float body) { return SinTokiRules.NivelPorCuerpo(body); }

        public static float Intensidad()
        {
            // With no config entry the enum's default value is used, and any unlisted value gives
            // 1.0; Heroico (0.75) sits below Anime (1.0).
            IntensidadToki nivel = (CoreConfig.Intensidad != null) ? ((IntensidadToki)CoreConfig.Intensidad.Value) : default(IntensidadToki);
            switch (nivel)
            {
                case IntensidadToki.Realista: return 0.30f;
                case IntensidadToki.Equilibrado: return 0.50f;
                case IntensidadToki.Anime: return 1.00f;
                case IntensidadToki.Heroico: return 0.75f;
                default: return 1.00f;
            }
        }

        // Un solo sitio para la fuerza del tōki: la base del nivel por la intensidad, y por la afinidad del camino si hay jugador.
        public static float Fuerza(int nivel)
        {
            return SinTokiRules.FuerzaBase(nivel) * Intensidad();
        }

        public static float Fuerza(Player p)
        {
            return Fuerza(Level(p)) * (p != null ? CaminoAfinidad.MultFuerzaToki(p) : 1f);
        }

        public static float Despertar()
        {
            // Equilibrado, for example, gives 0.6 × 0.5 = 0.3.
            return 0.6f * Intensidad();
        }

        public static bool ModInstalado { get { return Modulos.Instalado(Modulo.Touki); } }

        /// <summary>Tōki apagado para el jugador local si el módulo no está instalado o su camino es el de mago sin tōki.</summary>
        public static bool Apagado(Player p)
        {
            // Only the local player can be switched off; null and other players never are, so
            // their awakening depends only on the saved flag.
            return p != null && p == Player.m_localPlayer && (!ModInstalado || CaminoAfinidad.EsMagoSinToki(p));
        }

        public static int NivelRequisitos(Player p)
        {
            // While switched off, requirements use the body cap instead of the tōki level.
            return Apagado(p) ? BodyCap(BodyLevel.Compute(p).Total) : Level(p);
        }

        public static float PassiveMaxHealth(Player player)
        {
            return Fuerza(player) * CoreConfig.VidaMaxPorNivel.Value * Ritmo.Poder(player);
        }
    }

    public static class ToukiState
    {
        private const string AwakenedKey = "MT.Core.ToukiDespertado";
        private const string LlamaKey = "MT.Core.Toki.Llama";
        private const string BirthKey = "MT.Core.TalentoToki";

        public static bool IsAwakened(Player player)
        {
            string raw;
            // True only for the exact value "1"; a switched-off local player reads as not awakened
            // even with the flag saved.
            return !ToukiRules.Apagado(player) && player.m_customData.TryGetValue(AwakenedKey, out raw) && raw == "1";
        }

        public static float Llama(Player p)
        {
            string raw;
            // Parsed with the invariant culture to match how SumarEsfuerzo writes it; a missing or
            // unreadable value gives 0.
            return p != null && p.m_customData.TryGetValue(LlamaKey, out raw) && float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }

        /// <summary>
        /// Higher comfort lowers the requirement: a configured minimum of 20 with comfort 2 needs a
        /// body of 10.
        /// </summary>
        public static float CuerpoMinimo(Player p) { return CoreConfig.CuerpoMinimoDespertar.Value / (p != null ? Ritmo.Comodidad(p) : 1f); }

        public static bool CuerpoPreparado(Player p) { return BodyLevel.Compute(p).Total >= CuerpoMinimo(p); }

        /// <summary>
        /// Stays 0 until the body minimum is met.
        /// </summary>
        public static float ProgresoDespertar(Player p) { return p != null && CuerpoPreparado(p) ? PhysicalTrainingRules.AwakenProgress(Llama(p), CoreConfig.EsfuerzoDespertar.Value) : 0f; }

        /// <summary>Suma esfuerzo a la llama mientras no haya despertado; sin cuerpo mínimo no cuenta.
        /// Al llegar al umbral, despierta.</summary>
        public static void SumarEsfuerzo(Player p, float esfuerzo)
        {
            if (p == null || esfuerzo <= 0f || ToukiRules.Apagado(p) || IsAwakened(p) || !CuerpoPreparado(p)) { return; }
            // The Laplace talent scales the effort before it is added.
            if (PRIRONOR.Core.Mana.Talento.IsLaplace(p)) { esfuerzo *= CoreConfig.LaplaceTokiMult.Value; }
            float nuevo = Llama(p) + esfuerzo;
            // Saved rounded to one decimal place, so 12.34 is stored as 12.3.
            p.m_customData[LlamaKey] = nuevo.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            // Awaken resets the stored level to 1 and the protected level to 0.
            if (nuevo >= CoreConfig.EsfuerzoDespertar.Value) { Awaken(p); }
        }

        /// <summary>
        /// Static, so one cooldown is shared by every player in this process; starting far in the
        /// past lets the first crisis count.
        /// </summary>
        private static float _lastCrisisRoll = -9999f;

        /// <summary>Una crisis marca la prueba de crisis si ya despertó, y suma esfuerzo con un enfriamiento entre crisis.</summary>
        public static void RollOnCrisis(Player player)
        {
            if (player != null && IsAwakened(player))
            {
                // The trial mark ignores the cooldown but needs the player already awakened;
                // before awakening, crises only feed effort.
                player.m_customData["MT.Core.Toki.PruebaCrisis"] = "1";
            }
            if (Time.time - _lastCrisisRoll < CoreConfig.EnfriamientoCrisis.Value) { return; }
            // The cooldown restarts even when SumarEsfuerzo then ignores the effort, such as after
            // awakening or with the body not ready.
            _lastCrisisRoll = Time.time;

            SumarEsfuerzo(player, CoreConfig.CrisisEsfuerzo.Value);
        }

        public static bool BornWithTalent(Player p)
        {
            string raw;
            return p.m_customData.TryGetValue(BirthKey, out raw) && raw == "1";
        }

        public static void RollBirthTalent(Player p)
        {
            // Rolled once per character: any stored value, "0" included, prevents another roll;
            // while switched off nothing is stored, so the roll happens later.
            if (p.m_customData.ContainsKey(BirthKey) || ToukiRules.Apagado(p)) { return; }

            // Never granted to a character already awakened or with the Laplace talent; the config
            // value is a chance between 0 and 1.
            bool nace = !IsAwakened(p) && !PRIRONOR.Core.Mana.Talento.IsLaplace(p) && UnityEngine.Random.value < CoreConfig.TalentoNacimiento.Value;
            p.m_customData[BirthKey] = nace ? "1" : "0";
            if (!nace) { return; }

            // Sets the flag directly instead of calling Awaken, with its own message and the birth
            // flag true for the diary.
            p.m_customData[AwakenedKey] = "1";
            ToukiRules.EmpezarEnNivel1(p);
            SE_ToukiPasivo.Apply(p);
            p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("core_were_born_gifted_body_already"));
            PRIRONOR.Core.Diario.EventosCore.Despertar(p, true);
            MTCorePlugin.Log.LogInfo("Talento de nacimiento: tōki despierto");
        }

        public static void Awaken(Player player)
        {
            // A no-op when switched off or already awakened, so repeated calls never reset the
            // level.
            if (ToukiRules.Apagado(player) || IsAwakened(player)) { return; }
            player.m_customData[AwakenedKey] = "1";
            ToukiRules.EmpezarEnNivel1(player);
            player.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("core_feel_mana_flowing_through_body"));
            player.m_skillLevelupEffects.Create(player.GetHeadPoint(), player.transform.rotation, player.transform, 1f, -1);
            SE_ToukiPasivo.Apply(player);
            PRIRONOR.Core.Diario.EventosCore.Despertar(player, false);
            MTCorePlugin.Log.LogInfo("Tōki despertado");
        }

        public static void Reset(Player player)
        {
            // Clears only awakening and effort; the stored level, protected level, night counter,
            // trial marks and birth roll remain, and a later awakening sets the level back to 1.
            player.m_customData.Remove(AwakenedKey);
            player.m_customData.Remove(LlamaKey);
            SE_ToukiPasivo.Remove(player);
        }
    }
}
