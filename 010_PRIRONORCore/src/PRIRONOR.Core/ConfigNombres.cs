/*
 * Pairs Spanish configuration section and key names with English ones, and decides which letter
 * style an IMGUI label should use so it stays readable. The contrast helper keeps a per-pass list
 * of light panel rectangles in screen space. Callers register panels with Clara and then ask Para
 * for the letter style to draw a label with. Both methods first call Reiniciar, which empties the
 * list whenever the frame number or the current event type changes. So a panel only counts for
 * labels checked later in the same frame and the same event pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Holds only data: a flat name table with no lookup logic of its own.
    /// </summary>
    internal static class ConfigNombres
    {
        /// <summary>
        /// Flat table read in strides of four: Spanish section, Spanish key, English section,
        /// English key, so its length must stay a multiple of four and new rows must add all four
        /// strings in that order. Several Spanish keys repeat under different sections, such as
        /// "DanoPorNivel", "VelocidadPorNivel" and "AtaqueVelPorNivel" under both "3. Tōki pasivo"
        /// and "4. Manto", and "Modo" under "6. Muerte" and "9. Agotamiento". Matching on the key
        /// alone would therefore be ambiguous; a row is only identified by its section and key
        /// together. The English sections drop accents, such as "Tōki" becoming "Toki", so the two
        /// columns are not accent-for-accent copies.
        /// </summary>
        public static readonly string[] Tabla =
        {
            "1. General", "AyudaTeclas", "1. General", "KeyHints",
            "4. Manto", "BarraBase", "4. Mantle", "BarBase",
            "4. Manto", "BarraPorNivel", "4. Mantle", "BarPerLevel",
            "4. Manto", "PerdidaTransferencia", "4. Mantle", "TransferLoss",
            "4. Manto", "MantenerQuieto", "4. Mantle", "DrainStanding",
            "4. Manto", "MantenerCorriendo", "4. Mantle", "DrainRunning",
            "4. Manto", "DuracionQuieto", "4. Mantle", "DurationStanding",
            "4. Manto", "DuracionCorriendo", "4. Mantle", "DurationRunning",
            "4. Manto", "DuracionNv1", "4. Mantle", "DurationLv1",
            "4. Manto", "DuracionNv10", "4. Mantle", "DurationLv10",
            "4. Manto", "DuracionHuyendo", "4. Mantle", "DurationFleeing",
            "4. Manto", "RegenCorriendo", "4. Mantle", "RegenWhileRunning",
            "4. Manto", "FatigaFraccion", "4. Mantle", "FatigueFraction",
            "4. Manto", "FatigaMax", "4. Mantle", "FatigueMax",
            "4. Manto", "FatigaVaciado", "4. Mantle", "FatigueEmptied",
            "4. Manto", "EsperaRecarga", "4. Mantle", "RechargeDelay",
            "4. Manto", "Fatiga", "4. Mantle", "Fatigue",
            "4. Manto", "DevolucionMax", "4. Mantle", "RefundMax",
            "4. Manto", "CostoGolpe", "4. Mantle", "HitCost",
            "4. Manto", "CostoSalto", "4. Mantle", "JumpCost",
            "4. Manto", "VelocidadPorNivel", "4. Mantle", "SpeedPerLevel",
            "4. Manto", "StaminaCorrerPorNivel", "4. Mantle", "RunStaminaPerLevel",
            "3. Tōki pasivo", "AtaqueVelBase", "3. Toki Passive", "AttackSpeedBase",
            "3. Tōki pasivo", "AtaqueVelPorNivel", "3. Toki Passive", "AttackSpeedPerLevel",
            "4. Manto", "AtaqueVelPorNivel", "4. Mantle", "AttackSpeedPerLevel",
            "4. Manto", "AtaqueVelPunos", "4. Mantle", "AttackSpeedFists",
            "4. Manto", "AtaqueVelTope", "4. Mantle", "AttackSpeedCap",
            "4. Manto", "StaminaAtaquePorNivel", "4. Mantle", "AttackStaminaPerLevel",
            "4. Manto", "SaltoPorNivelToki", "4. Mantle", "JumpPerTokiLevel",
            "4. Manto", "DanoPorNivel", "4. Mantle", "DamagePerLevel",
            "4. Manto", "DanoPorRangoEspada", "4. Mantle", "DamagePerSwordRank",
            "3. Tōki pasivo", "DanoPorNivel", "3. Toki Passive", "DamagePerLevel",
            "3. Tōki pasivo", "VelocidadPorNivel", "3. Toki Passive", "SpeedPerLevel",
            "3. Tōki pasivo", "SaltoPorNivel", "3. Toki Passive", "JumpPerLevel",
            "3. Tōki pasivo", "StaminaGastoPorNivel", "3. Toki Passive", "StaminaUsePerLevel",
            "3. Tōki pasivo", "DanoBase", "3. Toki Passive", "DamageBase",
            "3. Tōki pasivo", "VelocidadBase", "3. Toki Passive", "SpeedBase",
            "3. Tōki pasivo", "SaltoBase", "3. Toki Passive", "JumpBase",
            "3. Tōki pasivo", "StaminaGastoBase", "3. Toki Passive", "StaminaUseBase",
            "3. Tōki pasivo", "TambaleoPorNivel", "3. Toki Passive", "StaggerPerLevel",
            "3. Tōki pasivo", "CaidaBase", "3. Toki Passive", "FallBase",
            "3. Tōki pasivo", "NadoPasivoBase", "3. Toki Passive", "SwimBase",
            "3. Tōki pasivo", "FrioNivelPasivo", "3. Toki Passive", "ColdLevelPassive",
            "3. Tōki pasivo", "FrioNivelManto", "3. Toki Passive", "ColdLevelMantle",
            "3. Tōki pasivo", "FrioNivelMuyResistente", "3. Toki Passive", "ColdLevelVeryResistant",
            "3. Tōki pasivo", "NadoPasivoPorNivel", "3. Toki Passive", "SwimPerLevel",
            "3. Tōki pasivo", "DominioSinManto", "3. Toki Passive", "MasteryWithoutMantle",
            "3. Tōki pasivo", "DominioConManto", "3. Toki Passive", "MasteryWithMantle",
            "3. Tōki pasivo", "ExperienciaFisica", "3. Toki Passive", "PhysicalXp",
            "4. Manto", "Amortiguar", "4. Mantle", "Cushion",
            "3. Tōki pasivo", "DurezaPorNivel", "3. Toki Passive", "ToughnessPerLevel",
            "4. Manto", "EnfriamientoGolpeMortal", "4. Mantle", "LethalHitCooldown",
            "3. Tōki pasivo", "EnfriamientoGolpeMortalSinManto", "3. Toki Passive", "LethalHitCooldownNoMantle",
            "4. Manto", "VidaMantoPorNivel", "4. Mantle", "HealthPerLevel",
            "3. Tōki pasivo", "SorpresaPorNivel", "3. Toki Passive", "SurprisePerLevel",
            "1. Maná", "ControlMaxReduccion", "1. Mana", "ControlMaxReduction",
            "5. Hitos", "ReflejoGolpes", "5. Milestones", "ReflexHits",
            "5. Hitos", "NaturalMinutos", "5. Milestones", "NaturalMinutes",
            "5. Hitos", "MaestriaDano", "5. Milestones", "MasteryDamage",
            "Rendimiento", "LucesMagicasMax", "Performance", "MagicLightsMax",
            "5. Hitos", "Reflejo", "5. Milestones", "Reflex",
            "5. Hitos", "ToukiNatural", "5. Milestones", "NaturalToki",
            "6. Muerte", "Modo", "6. Death", "Mode",
            "8. Meditación", "CostoPorSegundo", "8. Meditation", "CostPerSecond",
            "8. Meditación", "TopeReserva", "8. Meditation", "ReserveCap",
            "8. Meditación", "MinutosDiarios", "8. Meditation", "DailyMinutes",
            "8. Meditación", "BuffManaPorNivel", "8. Meditation", "BuffManaPerLevel",
            "8. Meditación", "BuffRegenPorNivel", "8. Meditation", "BuffRegenPerLevel",
            "9. Agotamiento", "Modo", "9. Exhaustion", "Mode",
            "10. Gremio", "Descuentos", "10. Guild", "Discounts",
            "7. Interfaz", "AvisosEntrenamiento", "7. Interface", "TrainingNotices",
            "7. Interfaz", "BarraManaSiempreVisible", "7. Interface", "ManaBarAlwaysVisible",
            "7. Interfaz", "CasillasHabilidades", "7. Interface", "SkillSlots",
            "7. Interfaz", "BarraArtes", "7. Interface", "ArtsBar",
            "11. Artes cargadas", "Maximo", "11. Charged Arts", "Max",
            "11. Artes cargadas", "EstocadaSueltaLaSegunda", "11. Charged Arts", "ThrustReleasesSecond",
            "7. Interfaz", "MarcaObjetivo", "7. Interface", "TargetMarker",
            "7. Interfaz", "ObjetivoBajoLaMira", "7. Interface", "TargetUnderCrosshair",
            "7. Interfaz", "SonidoFallo", "7. Interface", "FailSound",
            "7. Interfaz", "AuraToki", "7. Interface", "TokiAura",
            "7. Interfaz", "AuraTokiPasiva", "7. Interface", "TokiAuraPassive",
            "3. Tōki pasivo", "CaidaVidaPorNivel", "3. Toki Passive", "FallHealthPerLevel",
            "3. Tōki pasivo", "CaidaVidaMinima", "3. Toki Passive", "FallHealthMin",
            "7. Interfaz", "AuraPunos", "7. Interface", "FistAura",
            "7. Interfaz", "AuraGrosor", "7. Interface", "AuraThickness",
            "7. Interfaz", "AuraRelleno", "7. Interface", "AuraFill",
            "7. Interfaz", "AuraManosTamano", "7. Interface", "HandAuraSize",
            "7. Interfaz", "LlamasParticulas", "7. Interface", "FlameParticles",
            "7. Interfaz", "NumerosDeDanoConColor", "7. Interface", "ColoredDamageNumbers",
            "7. Interfaz", "NumerosDeDanoRojoDesde", "7. Interface", "DamageNumbersRedFrom",
            "7. Interfaz", "NumerosDeDanoAnime", "7. Interface", "AnimeDamageNumbers",
            "7. Interfaz", "NumerosDeDanoEnormeDesde", "7. Interface", "DamageNumbersHugeFrom",
            "7. Interfaz", "BarraTokiX", "7. Interface", "TokiBarX",
            "7. Interfaz", "BarraTokiY", "7. Interface", "TokiBarY",
            "1. Maná", "ReservaInicial", "1. Mana", "StartReserve",
            "1. Maná", "ReservaMaxima", "1. Mana", "MaxReserve",
            "1. Maná", "ManaPorRangoMagico", "1. Mana", "ManaPerMagicRank",
            "1. Maná", "ManaPorMeditacion", "1. Mana", "ManaPerMeditation",
            "1. Maná", "ManaPorControl", "1. Mana", "ManaPerControl",
            "1. Maná", "TopeVidaStaminaMana", "1. Mana", "HealthStaminaManaCap",
            "11. Experiencia", "AlAire", "11. Experience", "AirSwing",
            "11. Experiencia", "GolpearObjetos", "11. Experience", "HitObjects",
            "11. Experiencia", "Matar", "11. Experience", "Kill",
            "11. Experiencia", "Especialista", "11. Experience", "Specialist",
            "3. Tōki pasivo", "TalarBase", "3. Toki Passive", "ChopBase",
            "3. Tōki pasivo", "TalarPorNivel", "3. Toki Passive", "ChopPerLevel",
            "1. Maná", "TopeStamina", "1. Mana", "StaminaCap",
            "1. Maná", "TopeMana", "1. Mana", "ManaCap",
            "1. Maná", "TopeManaLaplace", "1. Mana", "LaplaceManaCap",
            "3. Tōki pasivo", "ManaPorNivelToki", "3. Toki Passive", "ManaPerTokiLevel",
            "4. Manto", "NadoPorNivel", "4. Mantle", "SwimPerLevel",
            "4. Manto", "DanoObjetosPorNivel", "4. Mantle", "ObjectDamagePerLevel",
            "4. Manto", "TokiEnConstrucciones", "4. Mantle", "TokiOnBuildings",
            "4. Manto", "MultiplicadorPunos", "4. Mantle", "FistMultiplier",
            "4. Manto", "RegeneracionSinPausa", "4. Mantle", "RegenWithoutPause",
            "4. Manto", "CostoActivar", "4. Mantle", "ActivationCost",
            "1. Maná", "TopeDiosDragon", "1. Mana", "DragonGodCap",
            "1. Maná", "ReservaExponente", "1. Mana", "ReserveExponent",
            "1. Maná", "ManaPorPuntoDeExperiencia", "1. Mana", "ManaPerXpPoint",
            "1. Maná", "BonusVaciarse", "1. Mana", "EmptyingBonus",
            "8. Meditación", "NadoRelajado", "8. Meditation", "RelaxedSwim",
            "8. Meditación", "RanurasComida", "8. Meditation", "FoodSlots",
            "3. Tōki pasivo", "SaltoAhorroBase", "3. Toki Passive", "JumpSavingBase",
            "3. Tōki pasivo", "SaltoCosto", "3. Toki Passive", "JumpStaminaCost",
            "3. Tōki pasivo", "SaltoCostoMinimo", "3. Toki Passive", "JumpStaminaCostMin",
            "3. Tōki pasivo", "CargaEntrenadaTope", "3. Toki Passive", "TrainedCarryCap",
            "3. Tōki pasivo", "VelocidadEntrenamiento", "3. Toki Passive", "TrainingSpeed",
            "3. Tōki pasivo", "StaminaEntrenadaPorDia", "3. Toki Passive", "TrainedStaminaPerDay",
            "8. Meditación", "DescansoManaFuerza", "8. Meditation", "RestManaStrength",
            "8. Meditación", "DescansoManaLaplace", "8. Meditation", "RestManaLaplace",
            "8. Meditación", "Descanso", "8. Meditation", "Rest",
            "1. Maná", "ProbFactorLaplace", "1. Mana", "LaplaceChanceFactor",
            "1. Maná", "LaplaceToki", "1. Mana", "LaplaceToki",
            "1. Maná", "ReservaLaplace", "1. Mana", "LaplaceReserve",
            "1. Maná", "ProbLaplacePorNivel", "1. Mana", "LaplaceChancePerLevel",
            "1. Maná", "RegeneracionLaplaceExtra", "1. Mana", "LaplaceExtraRegen",
            "1. Maná", "ProbGranReserva", "1. Mana", "GreatReserveChance",
            "1. Maná", "RegeneracionMana", "1. Mana", "ManaRegen",
            "3. Tōki pasivo", "CargaPorNivelDeCuerpo", "3. Toki Passive", "CarryPerBodyLevel",
            "3. Tōki pasivo", "CargaExtraTopeSinToki", "3. Toki Passive", "ExtraCarryCapNoToki",
            "3. Tōki pasivo", "CargaExtraTopeConToki", "3. Toki Passive", "ExtraCarryCapWithToki",
            "3. Tōki pasivo", "CargaPorNivelDeToki", "3. Toki Passive", "CarryPerTokiLevel",
            "2. Despertar", "TalentoNacimiento", "2. Awakening", "BirthTalent",
            "2. Despertar", "CuerpoMinimo", "2. Awakening", "BodyMin",
            "2. Despertar", "CuerpoTope", "2. Awakening", "BodyCap",
            "2. Despertar", "ProbabilidadMinima", "2. Awakening", "ChanceMin",
            "2. Despertar", "ProbabilidadTope", "2. Awakening", "ChanceCap",
            "2. Despertar", "VidaCrisis", "2. Awakening", "CrisisHealth",
            "2. Despertar", "EsfuerzoDespertar", "2. Awakening", "AwakeningEffort",
            "2. Despertar", "CrisisEsfuerzo", "2. Awakening", "CrisisEffort",
            "2. Despertar", "PesoCombate", "2. Awakening", "WeightCombat",
            "2. Despertar", "PesoMovimiento", "2. Awakening", "WeightMovement",
            "2. Despertar", "PesoDestreza", "2. Awakening", "WeightDexterity",
            "2. Despertar", "PesoTrabajo", "2. Awakening", "WeightWork",
            "3. Tōki pasivo", "DominioPorGolpe", "3. Toki Passive", "MasteryPerHit",
            "3. Tōki pasivo", "NochesConRitmo", "3. Toki Passive", "NightsScaleWithPace",
            "2. Despertar", "EnfriamientoCrisis", "2. Awakening", "CrisisCooldown",
            "3. Tōki pasivo", "StaminaEntrenadaMax", "3. Toki Passive", "TrainedStaminaMax",
            "3. Tōki pasivo", "VidaPorNivelDeCuerpo", "3. Toki Passive", "HealthPerBodyLevel",
            "3. Tōki pasivo", "AguanteStaminaMax", "3. Toki Passive", "EnduranceStaminaMax",
            "3. Tōki pasivo", "CurvaAguante", "3. Toki Passive", "EnduranceCurve",
            "3. Tōki pasivo", "ConversionEsfuerzo", "3. Toki Passive", "EffortConversion",
            "3. Tōki pasivo", "MultCombate", "3. Toki Passive", "CombatMult",
            "3. Tōki pasivo", "MultPeligro", "3. Toki Passive", "DangerMult",
            "3. Tōki pasivo", "EsfuerzoCarga", "3. Toki Passive", "EffortCarry",
            "3. Tōki pasivo", "EsfuerzoClima", "3. Toki Passive", "EffortWeather",
            "3. Tōki pasivo", "PenalidadSinDormir", "3. Toki Passive", "NoSleepPenalty",
            "3. Tōki pasivo", "TrasnochadoRegen", "3. Toki Passive", "SleeplessRegen",
            "3. Tōki pasivo", "TrasnochadoExperiencia", "3. Toki Passive", "SleeplessXp",
            "3. Tōki pasivo", "NochesSinAsimilar", "3. Toki Passive", "UnassimilatedNights",
            "3. Tōki pasivo", "NivelExtraEsfuerzo", "3. Toki Passive", "ExtraLevelEffort",
            "Interfaz", "DiarioPierdeHojas", "Interface", "JournalLosesPages",
            "4. Gremio", "EnemigosPorRango", "4. Guild", "EnemiesPerRank",
            "0. Estilo", "RitmoMaximo", "0. Style", "MaxPace",
            "3. Tōki pasivo", "NivelesTokiPorNoche", "3. Toki Passive", "TokiLevelsPerNight",
            "3. Tōki pasivo", "StaminaPorRangoEspada", "3. Toki Passive", "StaminaPerSwordRank",
            "3. Tōki pasivo", "StaminaPorNivelToki", "3. Toki Passive", "StaminaPerTokiLevel",
            "3. Tōki pasivo", "CaidaPorNivel", "3. Toki Passive", "FallPerLevel",
            "3. Tōki pasivo", "StaminaRegenBase", "3. Toki Passive", "StaminaRegenBase",
            "3. Tōki pasivo", "StaminaRegenPorNivel", "3. Toki Passive", "StaminaRegenPerLevel",
            "Interfaz", "TextoExperiencia", "Interface", "XpText",
            "Interfaz", "RugidoAlEncenderManto", "Interface", "RoarOnMantle",
            "Interfaz", "NumerosExperiencia", "Interface", "XpNumbers",
            "3. Tōki pasivo", "IntensidadToki", "3. Toki Passive", "TokiIntensity",
            "3. Tōki pasivo", "VidaMaxPorNivel", "3. Toki Passive", "MaxHealthPerLevel",
            "3. Tōki pasivo", "VidaRegenBase", "3. Toki Passive", "HealthRegenBase",
            "3. Tōki pasivo", "VidaRegenPorNivel", "3. Toki Passive", "HealthRegenPerLevel",
            "3. Tōki pasivo", "VidaRegenPlanaBase", "3. Toki Passive", "HealthRegenFlatBase",
            "3. Tōki pasivo", "VidaRegenPlanaPorNivel", "3. Toki Passive", "HealthRegenFlatPerLevel",
            "3. Tōki pasivo", "VidaRegenEnCombate", "3. Toki Passive", "HealthRegenInCombat",
            "3. Tōki pasivo", "VidaRegenCombateSegundos", "3. Toki Passive", "HealthRegenCombatSeconds",
            "3. Tōki pasivo", "VidaRegenMeditandoTope", "3. Toki Passive", "HealthRegenMeditatingCap",
            "0. Teclas", "Manto", "0. Keys", "Mantle",
            "0. Teclas", "MantoAlternativa", "0. Keys", "MantleAlt",
            "0. Teclas", "Meditar", "0. Keys", "Meditate",
            "0. Teclas", "PasoDeToki", "0. Keys", "TokiStep",
            "0. Teclas", "PoderDesterrados", "0. Keys", "ForsakenPower",
            "0. Teclas", "LanzarHechizoTecla", "0. Keys", "CastSpell",
            "0. Teclas", "SiguienteHechizo", "0. Keys", "NextSpell",
            "0. Teclas", "MenuHechizos", "0. Keys", "SpellMenu",
            "0. Teclas", "Levitar", "0. Keys", "Levitate",
            "0. Teclas", "Aterrizar", "0. Keys", "Land",
            "0. Teclas", "Diario", "0. Keys", "Journal",
            "0. Teclas", "TecnicasEspada", "0. Keys", "SwordTechniques",
            "0. Teclas", "RuedaHabilidades", "0. Keys", "SkillWheel",
            "0. Teclas", "VentanaPacks", "0. Keys", "PacksWindow",
            "0. Teclas", "RuedaConAlt", "0. Keys", "WheelWithAlt",
            "0. Teclas", "BarraCasilla1Raton", "0. Keys", "BarSlot1Mouse",
            "0. Teclas", "BarraCasilla2Raton", "0. Keys", "BarSlot2Mouse",
            "0. Teclas", "Curarse", "0. Keys", "Heal",
            "0. Teclas", "Recurso", "0. Keys", "Resource",
            "0. Teclas", "OcultarHechizo", "0. Keys", "HideSpell",
        };
    }

    // Contraste de las palabras superpuestas. Un rótulo oscuro que no está sobre un panel claro
    // pasa a madera clara; sobre uno claro se queda con su letra de siempre.
    internal static class Contraste
    {
        /// <summary>
        /// Light panels registered in the current frame and event pass, already converted to screen
        /// coordinates. The list starts with room for 64 entries and Clara never grows it past 256.
        /// </summary>
        private static readonly List<Rect> Claras = new List<Rect>(64);
        /// <summary>
        /// Frame number of the pass the list belongs to. It starts at -1, which Time.frameCount
        /// never returns, so the first call to Reiniciar always clears and claims the list.
        /// </summary>
        private static int _fotograma = -1;
        /// <summary>
        /// Event type of the pass the list belongs to. IMGUI runs several passes per frame, such as
        /// Layout and Repaint, so the frame number alone would let one pass's panels leak into
        /// another.
        /// </summary>
        private static EventType _evento;

        // Apunta un panel claro, en coordenadas de pantalla, para el fotograma y el turno de
        // pintado en curso.
        public static void Clara(Rect r)
        {
            // Runs first so that a panel registered in a new frame or pass does not join stale
            // rectangles from an earlier one.
            Reiniciar();
            // Once 256 panels are stored, any further panel in the same pass is silently ignored,
            // so labels over it count as not covered.
            if (Claras.Count < 256) Claras.Add(APantalla(r));
        }

        // La letra que toca para el rótulo: la que pide si es clara o está sobre un panel claro;
        // si no, la madera, o la madera suave si la letra es pequeña.
        public static Letra Para(Letra letra, Rect r)
        {
            // A null letter, or one whose colour is already light, is returned unchanged without
            // touching the panel list. Only dark text can need replacing.
            if (letra == null || !Oscura(letra.Color)) return letra;
            Reiniciar();
            // Only the label's centre is tested, converted to screen space the same way the panels
            // were, so a label counts as over a panel when its midpoint falls inside one, even if
            // its edges stick out.
            Vector2 c = GUIUtility.GUIToScreenPoint(r.center);
            // Any one registered panel containing the centre is enough to keep the requested
            // letter. Panels have to be registered with Clara earlier in the same pass to be seen
            // here.
            for (int i = 0; i < Claras.Count; i++) if (Claras[i].Contains(c)) return letra;
            // Dark text on no light panel gets a wood style picked by size. For example, a letter
            // with Px 18 gets Letra.Madera, and one with Px 12 gets Letra.MaderaSuave. The
            // threshold is inclusive, so exactly 15 takes Madera.
            return letra.Px >= 15f ? Letra.Madera : Letra.MaderaSuave;
        }

        /// <summary>
        /// Ties the panel list to one (frame, event type) pair. It keeps the list while both match
        /// and clears it as soon as either changes.
        /// </summary>
        private static void Reiniciar()
        {
            // Outside an OnGUI call Event.current can be null. That case is treated as a Repaint
            // pass, so such calls share the list with the real Repaint pass of the same frame.
            EventType ev = Event.current != null ? Event.current.type : EventType.Repaint;
            // Repeated calls within the same pass return here and keep the panels gathered so far.
            if (_fotograma == Time.frameCount && _evento == ev) return;
            _fotograma = Time.frameCount;
            _evento = ev;
            // A new pass starts with no light panels, so labels are only checked against panels
            // registered again in that pass.
            Claras.Clear();
        }

        /// <summary>
        /// Converts a GUI-space rectangle to screen space by moving only its top-left corner
        /// through GUIUtility.GUIToScreenPoint. This removes group and window offsets so rectangles
        /// from different GUI groups can be compared; width and height are copied as they are.
        /// </summary>
        private static Rect APantalla(Rect r)
        {
            Vector2 p = GUIUtility.GUIToScreenPoint(r.position);
            return new Rect(p.x, p.y, r.width, r.height);
        }

        /// <summary>
        /// Weighs red, green and blue by 0.299, 0.587 and 0.114 and calls the colour dark when the
        /// sum is below 0.45; alpha is ignored. For example, black gives 0 and pure red gives
        /// 0.299, both dark, while mid grey (0.5, 0.5, 0.5) gives 0.5 and yellow (1, 1, 0) gives
        /// 0.886, both light.
        /// </summary>
        private static bool Oscura(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b < 0.45f;
    }
}
