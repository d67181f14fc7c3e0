/*
 * Declares and registers with BepInEx every setting the core reads: each public static ConfigEntry
 * field starts null and is filled only when Bind runs once on the plugin's ConfigFile, so Bind
 * must run before any other code reads a field's Value. Bind registers the entries in themed
 * blocks. It then overwrites a few specific stored values with new ones, and one internal counter
 * makes a final pair of such rewrites run only once per file. Most entries go through the Admin
 * and Admin2 helpers, which add the IsAdminOnly flag. A few pass their own range or list of
 * allowed values, and the two coin entries trigger a shared economy call whenever they change.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Configuración del Core: maná, despertar, tōki pasivo, manto, hitos, muerte,
    /// meditación, agotamiento, gremio, economía e interfaz. Casi todo es de administrador.</summary>
    public static class CoreConfig
    {
        /// <summary>
        /// Every field here is null until Bind assigns it, so reading one from a static initializer
        /// or before the plugin calls Bind throws a NullReferenceException. Each field keeps the
        /// live entry, so later changes to the config are seen through Value without calling Bind
        /// again.
        /// </summary>
        public static ConfigEntry<IntensidadToki> Intensidad;
        public static ConfigEntry<float> PeloFantasia;
        public static ConfigEntry<float> DuracionCadaverNpc;
        public static ConfigEntry<bool> CombateNpcActivo;
        public static ConfigEntry<float> CombateNpcHabilidad;
        public static ConfigEntry<int> LucesMagicasMax;
        public static ConfigEntry<float> ReservaInicial;
        public static ConfigEntry<float> ReservaMaxima;
        public static ConfigEntry<float> ReservaExponente;
        public static ConfigEntry<float> ManaPorPuntoDeExperiencia;
        public static ConfigEntry<float> BonusVaciarse;
        public static ConfigEntry<float> TalentoNacimiento;
        public static ConfigEntry<int> RanurasComida;
        public static ConfigEntry<bool> RegenConManto;
        public static ConfigEntry<bool> NadoRelajado;
        public static ConfigEntry<bool> AyudaTeclas;
        public static ConfigEntry<bool> RugidoManto;
        public static ConfigEntry<float> SaltoAhorroBase;
        public static ConfigEntry<float> CargaEntrenadaMax;
        public static ConfigEntry<float> EntrenoVelocidad;
        public static ConfigEntry<float> EntrenoMaxDia;
        public static ConfigEntry<float> DescansoMult;
        public static ConfigEntry<float> DescansoMana;
        public static ConfigEntry<float> DescansoManaLaplace;
        public static ConfigEntry<float> ProbLaplace;
        public static ConfigEntry<float> ProbLaplaceNivel;
        public static ConfigEntry<float> RegenLaplace;
        public static ConfigEntry<float> ProbGranReserva;
        public static ConfigEntry<float> RegenManaMult;
        public static ConfigEntry<float> CargaPorCuerpo;
        public static ConfigEntry<float> CargaPorToki;
        public static ConfigEntry<float> CargaTopeSinToki;
        public static ConfigEntry<float> CargaTopeConToki;
        public static ConfigEntry<float> CuerpoMinimoDespertar;
        public static ConfigEntry<float> CuerpoDespertarSeguro;
        public static ConfigEntry<float> ProbabilidadMinima;
        public static ConfigEntry<float> DominioPorGolpe;
        public static ConfigEntry<float> PesoCombate;
        public static ConfigEntry<float> PesoMovimiento;
        public static ConfigEntry<float> PesoDestreza;
        public static ConfigEntry<float> PesoTrabajo;
        public static ConfigEntry<float> EsfuerzoDespertar;
        public static ConfigEntry<float> CrisisEsfuerzo;
        public static ConfigEntry<float> NivelExtraEsfuerzo;
        public static ConfigEntry<float> TopeManaLaplace;
        public static ConfigEntry<bool> TrasnochadoExperiencia;
        public static ConfigEntry<int> NochesSinAsimilar;
        public static ConfigEntry<bool> NochesConRitmo;
        public static ConfigEntry<float> ProbabilidadMaxima;
        public static ConfigEntry<float> VidaCrisis;
        public static ConfigEntry<float> EnfriamientoCrisis;
        public static ConfigEntry<float> AguanteStaminaMax;
        public static ConfigEntry<float> CurvaAguante;
        public static ConfigEntry<float> ConversionEsfuerzo;
        public static ConfigEntry<float> MultCombate;
        public static ConfigEntry<float> MultPeligro;
        public static ConfigEntry<float> EsfuerzoCarga;
        public static ConfigEntry<float> EsfuerzoClima;
        public static ConfigEntry<float> PenalidadSinDormir;
        public static ConfigEntry<float> TrasnochadoRegen;
        public static ConfigEntry<int> NivelesTokiPorNoche;
        public static ConfigEntry<float> VidaCuerpoSinToki;
        public static ConfigEntry<float> ManaSinTokiParte;
        public static ConfigEntry<float> TokiComoEstamina;
        public static ConfigEntry<int> RitmoMaximo;
        /// <summary>
        /// Holds the rank thresholds as raw comma-separated text, not as numbers. The default lists
        /// five counts for five ranks, and whatever parses it has to handle spaces, missing items
        /// or bad numbers typed into the file.
        /// </summary>
        public static ConfigEntry<string> GremioKillsPorRango;
        public static ConfigEntry<bool> DiarioPierdeHojas;
        public static ConfigEntry<float> StaminaPorRangoEspada;
        public static ConfigEntry<float> StaminaPorNivelToki;
        public static ConfigEntry<float> SaltoCosto;
        public static ConfigEntry<float> SaltoCostoMin;
        public static ConfigEntry<float> StaminaRegenBase;
        public static ConfigEntry<float> VidaRegenBase;
        public static ConfigEntry<float> VelAtaqueBase;
        public static ConfigEntry<float> VelAtaquePorNivel;
        public static ConfigEntry<float> VelAtaqueMantoPorNivel;
        public static ConfigEntry<float> VelAtaquePunos;
        public static ConfigEntry<float> VelAtaqueTope;
        public static ConfigEntry<float> PasivaDano;
        public static ConfigEntry<float> PasivaVelocidad;
        public static ConfigEntry<float> PasivaSalto;
        public static ConfigEntry<float> PasivaStamina;
        public static ConfigEntry<float> StaminaAtaquePorNivel;
        public static ConfigEntry<float> PasivaDanoBase;
        public static ConfigEntry<float> PasivaVelocidadBase;
        public static ConfigEntry<float> PasivaSaltoBase;
        public static ConfigEntry<float> PasivaStaminaBase;
        public static ConfigEntry<float> TambaleoPorNivel;
        public static ConfigEntry<float> DominioSinManto;
        public static ConfigEntry<float> DominioConManto;
        public static ConfigEntry<float> CaidaBase;
        public static ConfigEntry<float> ToukiXpFisica;
        public static ConfigEntry<float> NadoTokiBase;
        public static ConfigEntry<float> NadoTokiPorNivel;
        public static ConfigEntry<float> LaplaceMult;
        public static ConfigEntry<float> LaplaceTokiMult;
        public static ConfigEntry<float> FrioNivelPasivo;
        public static ConfigEntry<float> FrioNivelManto;
        public static ConfigEntry<float> FrioNivelMuyResistente;
        public static ConfigEntry<float> ManaPorRango;
        public static ConfigEntry<float> ManaPorMeditacion;
        public static ConfigEntry<float> ManaPorControl;
        public static ConfigEntry<float> TopeGeneral;
        public static ConfigEntry<float> TopeDiosDragon;
        public static ConfigEntry<float> XpAlAire;
        public static ConfigEntry<float> XpGolpeObjeto;
        public static ConfigEntry<float> XpMatar;
        public static ConfigEntry<float> XpEspecialista;
        public static ConfigEntry<float> TalarBase;
        public static ConfigEntry<float> TalarPorNivel;
        public static ConfigEntry<float> TopeStamina;
        public static ConfigEntry<float> TopeMana;
        public static ConfigEntry<float> ManaPorNivelToki;
        public static ConfigEntry<float> NadoMantoPorNivel;
        public static ConfigEntry<float> DanoObjetosPorNivel;
        public static ConfigEntry<float> TokiConstrucciones;
        public static ConfigEntry<float> PunosExtra;
        public static ConfigEntry<float> CostoActivar;
        public static ConfigEntry<bool> AuraPunos;
        public static ConfigEntry<bool> LlamasParticulas;
        public static ConfigEntry<float> AuraManosTamano;
        public static ConfigEntry<float> AuraGrosor;
        public static ConfigEntry<float> AuraRelleno;
        public static ConfigEntry<float> CaidaVidaPorNivel;
        public static ConfigEntry<float> CaidaVidaMinima;
        public static ConfigEntry<float> VidaPorCuerpo;
        public static ConfigEntry<float> StaminaEntrenadaMax;
        public static ConfigEntry<float> CaidaPorNivel;
        public static ConfigEntry<float> StaminaRegenPorNivel;
        public static ConfigEntry<float> VidaMaxPorNivel;
        public static ConfigEntry<bool> TextoXp;
        public static ConfigEntry<bool> NumerosXp;
        public static ConfigEntry<bool> PanelGrupo;
        public static ConfigEntry<float> VidaRegenPorNivel;
        public static ConfigEntry<float> VidaRegenPlanaBase;
        public static ConfigEntry<float> VidaRegenPlanaPorNivel;
        public static ConfigEntry<float> VidaRegenEnCombate;
        public static ConfigEntry<float> VidaRegenCombateSegundos;
        public static ConfigEntry<float> VidaRegenMeditandoTope;
        public static ConfigEntry<float> BarraBase;
        public static ConfigEntry<float> BarraPorNivel;
        public static ConfigEntry<float> PerdidaTransferencia;
        public static ConfigEntry<float> MantenerQuieto;
        public static ConfigEntry<float> DuracionQuieto;
        public static ConfigEntry<float> DuracionCorriendo;
        public static ConfigEntry<float> EsperaRecarga;
        public static ConfigEntry<float> Fatiga;
        public static ConfigEntry<float> DevolucionMax;
        public static ConfigEntry<float> DuracionNv1;
        public static ConfigEntry<float> DuracionNv10;
        public static ConfigEntry<float> DuracionHuyendo;
        public static ConfigEntry<float> FatigaFraccion;
        public static ConfigEntry<float> FatigaMax;
        public static ConfigEntry<float> FatigaVaciado;
        public static ConfigEntry<float> RegenCorriendoManto;
        public static ConfigEntry<float> MantenerCorriendo;
        public static ConfigEntry<float> CostoGolpe;
        public static ConfigEntry<float> CostoSalto;
        public static ConfigEntry<float> VelocidadPorNivel;
        public static ConfigEntry<float> StaminaCorrerPorNivel;
        public static ConfigEntry<float> SaltoPorNivel;
        public static ConfigEntry<float> DanoPorRangoEspada;
        public static ConfigEntry<float> DanoPorNivel;
        public static ConfigEntry<float> EsfuerzoMinimoAsimilar;
        public static ConfigEntry<int> DescansoDesdeNivel;
        /// <summary>
        /// Internal counter for the once-only block at the end of Bind. It is hidden from the
        /// settings browser and only ever moves from below 1 to 1 in this file.
        /// </summary>
        public static ConfigEntry<int> VersionEquilibrio;
        public static ConfigEntry<float> AmortiguarPorNivel;
        public static ConfigEntry<float> DurezaPorNivel;
        public static ConfigEntry<float> ResistenciaMagicaPorNivel;
        public static ConfigEntry<float> SalvarGolpeMortal;
        public static ConfigEntry<float> SalvarSinManto;
        public static ConfigEntry<float> VidaMantoPorNivel;
        public static ConfigEntry<float> SorpresaPorNivel;
        public static ConfigEntry<float> ControlMaxReduccion;
        public static ConfigEntry<bool> ReflejoActivo;
        public static ConfigEntry<float> HitoReflejoGolpes;
        public static ConfigEntry<float> HitoNaturalMinutos;
        public static ConfigEntry<float> HitoMaestriaDano;
        public static ConfigEntry<bool> ToukiNaturalActivo;
        /// <summary>
        /// Enum-typed entries are stored in the file by member name, so renaming a ModoMuerte or
        /// ModoAgotamiento member changes which saved text still parses.
        /// </summary>
        public static ConfigEntry<ModoMuerte> Muerte;
        public static ConfigEntry<int> CasillasHabilidades;
        public static ConfigEntry<bool> PoderesConAlt;
        public static ConfigEntry<bool> AuraPasiva;
        public static ConfigEntry<bool> EnemigosEnMapa;
        public static ConfigEntry<bool> BarraManaSiempre;
        public static ConfigEntry<bool> AuraVisible;
        public static ConfigEntry<bool> NumerosDanoColor;
        public static ConfigEntry<bool> BarraArtes;
        public static ConfigEntry<bool> SonidoFallo;
        public static ConfigEntry<bool> ObjetivoMira;
        public static ConfigEntry<bool> MarcaObjetivo;
        public static ConfigEntry<int> MaxPreparadas;
        public static ConfigEntry<bool> EstocadaSegunda;
        public static ConfigEntry<float> NumerosDanoRojo;
        public static ConfigEntry<float> NumerosDanoEnorme;
        public static ConfigEntry<bool> NumerosDanoAnime;
        public static ConfigEntry<bool> DebugEntrenamiento;
        public static ConfigEntry<float> BarraX;
        public static ConfigEntry<float> BarraY;
        public static ConfigEntry<float> MeditacionCosto;
        public static ConfigEntry<float> MeditacionTopeReserva;
        public static ConfigEntry<float> MeditacionMinutosDiarios;
        public static ConfigEntry<float> BuffManaPorNivel;
        public static ConfigEntry<float> BuffRegenPorNivel;
        public static ConfigEntry<ModoAgotamiento> Agotamiento;
        public static ConfigEntry<bool> DescuentosGremio;
        public static ConfigEntry<int> PilaMonedas;
        public static ConfigEntry<float> PesoMoneda;

        /// <summary>
        /// Binds every entry in the order shown, and in several places changes a value right after
        /// binding it. Each rewrite must come after the Bind of its own entry, or the field would
        /// still be null. A second call with the same ConfigFile hands back the entries already
        /// registered under the same section and key. The unconditional rewrites run again on every
        /// call, while the block guarded by VersionEquilibrio does not.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Bound with the plain string overload, so unlike the Admin entries it carries no
            // IsAdminOnly flag and each player can change it.
            AyudaTeclas = cfg.Bind("1. General", "KeyHints", true, "Shows the Journal and Grimoire keys at the bottom right.");

            // --- Manto ---
            BarraBase = Admin(cfg, "4. Mantle", "BarBase", 0.25f, "Size of the orange bar (fraction of max mana) = base + level × per level.");
            // The description's formula, base + level × per level, gives 0.25 + 10 × 0.025 = 0.5
            // of max mana at tōki level 10 with the defaults, and 0.25 + 0.025 = 0.275 at level 1.
            BarraPorNivel = Admin(cfg, "4. Mantle", "BarPerLevel", 0.025f, "Orange bar size increase per tōki level (0.025: Lv 10 → 50 % of max mana, leaving half for spells).");
            // Mathf.Approximately compares with a small tolerance scaled to the values, so a
            // stored 0.05 (or a float very close to it) is replaced by 0.025. Any other stored
            // number is left alone. The check runs at every Bind, so a value of exactly 0.05
            // chosen on purpose is also replaced at each load.
            if (Mathf.Approximately(BarraPorNivel.Value, 0.05f)) BarraPorNivel.Value = 0.025f;
            // Given as a fraction of mana. At 0.1, moving 100 mana into or out of the orange bar
            // loses 10, according to the description.
            PerdidaTransferencia = Admin(cfg, "4. Mantle", "TransferLoss", 0.1f, "Mana lost when charging or returning the orange bar.");
            MantenerQuieto = Admin(cfg, "4. Mantle", "DrainStanding", 0.5f, "(Unused since Core 2.14: drain now uses DurationStanding/DurationRunning.)");
            MantenerCorriendo = Admin(cfg, "4. Mantle", "DrainRunning", 1.5f, "(Unused since Core 2.14.)");
            DuracionQuieto = Admin(cfg, "4. Mantle", "DurationStanding", 90f, "(Unused since Core 2.16: see DurationLv1/DurationLv10.)");
            DuracionCorriendo = Admin(cfg, "4. Mantle", "DurationRunning", 45f, "(Unused since Core 2.16: see DurationFleeing.)");
            // Together with DuracionNv10 this sets how long a full orange bar lasts. The
            // description says levels between 1 and 10 interpolate linearly. With the defaults,
            // level 5 lies 4/9 of the way: 60 + 4/9 × 60 ≈ 86.7 seconds.
            DuracionNv1 = Admin(cfg, "4. Mantle", "DurationLv1", 60f, "Seconds a full orange bar lasts at tōki Lv 1 (standing, walking or fighting).");
            DuracionNv10 = Admin(cfg, "4. Mantle", "DurationLv10", 120f, "Seconds a full orange bar lasts at tōki Lv 10 (levels in between, linear).");
            // Applied as a multiplier on the duration above. At level 10, fleeing turns 120 s into
            // 120 × 0.5 = 60 s. Combat here means a hit within the last 8 seconds, per the
            // description.
            DuracionHuyendo = Admin(cfg, "4. Mantle", "DurationFleeing", 0.5f, "Running out of combat (no hits for 8 s) multiplies the duration by this (0.5 = half: fleeing burns tōki).");
            RegenCorriendoManto = Admin(cfg, "4. Mantle", "RegenWhileRunning", 0.5f, "Health regeneration multiplier while running with the mantle on (0.5 = half: you can't flee and heal for free).");
            // Per the description, fatigue = FatigueFraction × seconds lit, clamped between Fatiga
            // and FatigaMax. With the defaults both bounds are 8, so a mantle lit for 30 s gives
            // 0.5 × 30 = 15, which clamps to 8. Raising FatigaMax to 20 would make that case 15.
            FatigaFraccion = Admin(cfg, "4. Mantle", "FatigueFraction", 0.5f, "Turning the mantle off: fatigue = this × seconds it was on, between Fatigue (min) and FatigueMax.");
            FatigaMax = Admin(cfg, "4. Mantle", "FatigueMax", 8f, "Max fatigue seconds when you turn the mantle off yourself (8 = always 8 s; raise it to make fatigue grow with use).");
            FatigaVaciado = Admin(cfg, "4. Mantle", "FatigueEmptied", 20f, "Fatigue seconds when the orange bar runs empty (raise it to punish exhausting yourself).");
            EsperaRecarga = Admin(cfg, "4. Mantle", "RechargeDelay", 15f, "Seconds between recharges with the mantle already on (each recharge also costs the toll).");
            Fatiga = Admin(cfg, "4. Mantle", "Fatigue", 8f, "Min seconds you cannot light the mantle after turning it off (see FatigueFraction, FatigueMax, FatigueEmptied).");
            // Three separate exact-value replacements, checked after all three entries exist.
            // Fatiga and FatigaMax both map a stored 20 to 8, and EsperaRecarga maps 30 to 15. A
            // stored 19.5 or 25 in any of them is kept.
            if (Mathf.Approximately(Fatiga.Value, 20f)) Fatiga.Value = 8f;
            if (Mathf.Approximately(FatigaMax.Value, 20f)) FatigaMax.Value = 8f;
            if (Mathf.Approximately(EsperaRecarga.Value, 30f)) EsperaRecarga.Value = 15f;
            // Caps the share of the orange bar returned as blue mana when the mantle goes off. At
            // 0.75, a bar holding 80 returns at most 60. Whether the transfer loss applies on top
            // is decided by the code that reads it.
            DevolucionMax = Admin(cfg, "4. Mantle", "RefundMax", 0.75f, "Max fraction of the orange bar returned to blue mana when you turn the mantle off (also with Mastery).");
            CostoGolpe = Admin(cfg, "4. Mantle", "HitCost", 2f, "Tōki per empowered hit or shot.");
            CostoSalto = Admin(cfg, "4. Mantle", "JumpCost", 1f, "Tōki per empowered jump.");
            VelocidadPorNivel = Admin(cfg, "4. Mantle", "SpeedPerLevel", 0.04f, "Running speed per level with the mantle (Lv 10 → +40 %).");
            StaminaCorrerPorNivel = Admin(cfg, "4. Mantle", "RunStaminaPerLevel", 0.04f, "Running stamina reduction per level with the mantle (Lv 10 → −40 %).");
            // Section names and keys are matched together, so "AttackSpeedPerLevel" here under "3.
            // Toki Passive" and the one under "4. Mantle" two lines below are two separate entries
            // with separate values. "DamagePerLevel" and "SwimPerLevel" also appear in both
            // sections.
            VelAtaqueBase = Admin(cfg, "3. Toki Passive", "AttackSpeedBase", 0.02f, "Extra attack speed just for having tōki awakened (fists, sword and any weapon).");
            // With the defaults the description's level-10 total is 0.02 + 10 × 0.01 = 0.12, that
            // is +12 % attack speed from tōki alone before the mantle adds its own share.
            VelAtaquePorNivel = Admin(cfg, "3. Toki Passive", "AttackSpeedPerLevel", 0.01f, "Attack speed per tōki level, always. Lv 10 → +12 % with the base.");
            VelAtaqueMantoPorNivel = Admin(cfg, "4. Mantle", "AttackSpeedPerLevel", 0.015f, "Extra attack speed per level with the mantle on (Lv 10 → +15 %).");
            VelAtaquePunos = Admin(cfg, "4. Mantle", "AttackSpeedFists", 0.25f, "Unarmed fists get this extra on top of the tōki bonus (0.25 = +25 % of the bonus).");
            // Per its description this cap applies to the sum of the tōki, fist and sword-style
            // attack-speed bonuses. At 0.4, a mantle bonus of 0.15 plus the passive 0.12 plus a
            // fist extra stays below the cap unless styles push it past +40 %.
            VelAtaqueTope = Admin(cfg, "4. Mantle", "AttackSpeedCap", 0.4f, "Attack speed cap adding tōki, fists and sword styles (0.4 = +40 %).");
            StaminaAtaquePorNivel = Admin(cfg, "4. Mantle", "AttackStaminaPerLevel", 0.04f, "Attack stamina reduction per level with the mantle (Lv 10 → −40 %).");
            SaltoPorNivel = Admin(cfg, "4. Mantle", "JumpPerTokiLevel", 0.05f, "Jump height per tōki level with the mantle (Lv 10 → +50 %).");
            // At 0.08 per level the melee bonus reaches 10 × 0.08 = 0.8 (+80 %) at level 10. The
            // description says ranged attacks get less, and that share is set where the value is
            // read.
            DanoPorNivel = Admin(cfg, "4. Mantle", "DamagePerLevel", 0.08f, "Melee physical damage per level with the mantle (Lv 10 → +80 %; less at range).");
            DanoPorRangoEspada = Admin(cfg, "4. Mantle", "DamagePerSwordRank", 0.03f, "Extra damage with the mantle per rank of your best sword style (God → +18 %).");

            // --- Tōki pasivo ---
            PasivaDano = Admin(cfg, "3. Toki Passive", "DamagePerLevel", 0.015f, "Physical damage per tōki level, always (no mantle). Lv 10 → +15 %.");
            PasivaVelocidad = Admin(cfg, "3. Toki Passive", "SpeedPerLevel", 0.01f, "Movement speed per tōki level, always. Lv 10 → +10 %.");
            PasivaSalto = Admin(cfg, "3. Toki Passive", "JumpPerLevel", 0.015f, "Jump height per tōki level, always. Lv 10 → +15 %.");
            PasivaStamina = Admin(cfg, "3. Toki Passive", "StaminaUsePerLevel", 0.02f, "Less stamina for everything (run, attack, block, dodge, swim, sneak, tools) per tōki level. Added to the base.");
            PasivaDanoBase = Admin(cfg, "3. Toki Passive", "DamageBase", 0.05f, "Extra physical damage just for having tōki awakened (Lv 1 → +6.5 %, Lv 10 → +20 %).");
            PasivaVelocidadBase = Admin(cfg, "3. Toki Passive", "SpeedBase", 0.1f, "Extra speed just for having tōki awakened (Lv 1 → +11 %, Lv 10 → +20 %).");
            PasivaSaltoBase = Admin(cfg, "3. Toki Passive", "JumpBase", 0.05f, "Extra jump height just for having tōki awakened (Lv 1 → +6.5 %, Lv 10 → +20 %).");
            // Stamina figures follow the same sum: 0.1 + 1 × 0.02 = 0.12 (−12 %) at level 1 and
            // 0.1 + 10 × 0.02 = 0.3 (−30 %) at level 10.
            PasivaStaminaBase = Admin(cfg, "3. Toki Passive", "StaminaUseBase", 0.1f, "Less stamina for everything just for having tōki awakened (Lv 1 → −12 %, Lv 10 → −30 %).");
            TambaleoPorNivel = Admin(cfg, "3. Toki Passive", "StaggerPerLevel", 0.025f, "Less stagger when hit, per tōki level (Lv 10 → −25 %).");
            // With FallPerLevel at 0.05, level 10 gives 0.5 + 10 × 0.05 = 1.0, which the
            // description's −90 % cap brings down to 0.9. The remaining damage is charged first to
            // blue mana and then to health.
            CaidaBase = Admin(cfg, "3. Toki Passive", "FallBase", 0.5f, "Less fall damage just for having tōki awakened (+ FallPerLevel; cap −90 %). The rest is paid with blue mana and, if none, with health.");
            NadoTokiBase = Admin(cfg, "3. Toki Passive", "SwimBase", 0.5f, "Extra swim speed just for having tōki awakened, without the mantle (+50 %).");
            // The three cold thresholds are tōki levels compared against the player's level. A
            // value of 0 turns that particular effect off rather than granting it from level 0.
            FrioNivelPasivo = Admin(cfg, "3. Toki Passive", "ColdLevelPassive", 4f, "Tōki level from which the body resists cold without the mantle (frost resistant: no Freezing, half frost damage). 0 = off.");
            FrioNivelManto = Admin(cfg, "3. Toki Passive", "ColdLevelMantle", 1f, "Tōki level from which the lit mantle makes you frost resistant. 0 = off.");
            FrioNivelMuyResistente = Admin(cfg, "3. Toki Passive", "ColdLevelVeryResistant", 7f, "Tōki level from which the lit mantle makes you very frost resistant. 0 = off.");
            // Swim bonus without the mantle is base + level × per level: 0.5 + 0.08 = 0.58 at
            // level 1 and 0.5 + 0.8 = 1.3 at level 10. The two replacements just below move the
            // stored pair 0.3 and 0.05 to these defaults, each checked on its own.
            NadoTokiPorNivel = Admin(cfg, "3. Toki Passive", "SwimPerLevel", 0.08f, "Extra swim speed per tōki level, without the mantle (Lv 1 → +58 %, Lv 10 → +130 %).");
            if (Mathf.Approximately(NadoTokiBase.Value, 0.3f)) NadoTokiBase.Value = 0.5f;
            if (Mathf.Approximately(NadoTokiPorNivel.Value, 0.05f)) NadoTokiPorNivel.Value = 0.08f;
            // A ratio of Dominion XP to physical XP. With 10 physical XP the defaults give 1
            // Dominion without the mantle and 4 with it on.
            DominioSinManto = Admin(cfg, "3. Toki Passive", "MasteryWithoutMantle", 0.1f, "Dominion XP per point of physical XP (weapons, run, jump, swim, block, woodcutting, mining) without the mantle.");
            DominioConManto = Admin(cfg, "3. Toki Passive", "MasteryWithMantle", 0.4f, "The same with the mantle on.");
            ToukiXpFisica = Admin(cfg, "3. Toki Passive", "PhysicalXp", 1.25f, "XP multiplier for physical skills (weapons, run, jump, swim, sneak, block, woodcutting, mining) with tōki awakened.");
            // At level 4 the mantle absorbs 4 × 0.06 = 0.24 of a hit, and at level 10 it absorbs
            // 0.6. Elemental damage counts at half, so level 10 absorbs about 0.3 of a fire hit,
            // and the absorbed part is paid in tōki.
            AmortiguarPorNivel = Admin(cfg, "4. Mantle", "Cushion", 0.06f, "Damage absorbed by the mantle per level (Lv 4 → 24 %, Lv 10 → 60 %), paying tōki. Elemental damage (fire, frost, lightning, poison, spirit) counts at half.");
            DurezaPorNivel = Admin(cfg, "3. Toki Passive", "ToughnessPerLevel", 0.03f, "Hardened body: less physical damage taken per level, always, free (Lv 10 → −30 %). Armor stacks on top.");
            ResistenciaMagicaPorNivel = Admin(cfg, "3. Toki Passive", "MagicResistancePerLevel", 0.035f, "Magic resistance: dense tōki disperses incoming magic and elemental damage (fire, frost, lightning, poison, spirit) per level, always, free.");
            // Two cooldowns for surviving a lethal hit. With the mantle on, the default is a flat
            // 60 s and 0 turns it off. Without the mantle the description subtracts 10 s per level
            // from 180: level 1 → 170 s, level 10 → 80 s.
            SalvarGolpeMortal = Admin(cfg, "4. Mantle", "LethalHitCooldown", 60f, "With the mantle on, a lethal hit leaves you alive (FallHealthMin) spending the orange bar. Seconds before it can repeat (0 = off).");
            SalvarSinManto = Admin(cfg, "3. Toki Passive", "LethalHitCooldownNoMantle", 180f, "Tōki awakened without the mantle: also survives a lethal hit, with this cooldown minus 10 s per level (Lv 1 → 170 s, Lv 10 → 80 s). 0 = off.");
            VidaMantoPorNivel = Admin(cfg, "4. Mantle", "HealthPerLevel", 0.015f, "Extra max health (fraction) per level with the mantle on.");
            SorpresaPorNivel = Admin(cfg, "3. Toki Passive", "SurprisePerLevel", 0.03f, "Damage reduction from hits in the back, per level.");
            // Bound inside the mantle block but filed under the "1. Mana" section, because the
            // section string decides where a setting appears, not its place in this method.
            ControlMaxReduccion = Admin(cfg, "1. Mana", "ControlMaxReduction", 0.4f, "Cost reduction at Mana Control 100.");

            // --- Hitos ---
            HitoReflejoGolpes = Admin(cfg, "5. Milestones", "ReflexHits", 25f, "Reflex (Lv 4): back hits or falls survived thanks to tōki.");
            HitoNaturalMinutos = Admin(cfg, "5. Milestones", "NaturalMinutes", 30f, "Natural tōki (Lv 7): total minutes with the mantle on.");
            HitoMaestriaDano = Admin(cfg, "5. Milestones", "MasteryDamage", 10000f, "Mastery (Lv 10): total damage absorbed with tōki.");
            // Player-side performance setting without the admin flag. A value of 0 removes the cap
            // instead of allowing no lights.
            LucesMagicasMax = cfg.Bind("Performance", "MagicLightsMax", 6, "Max number of spell and technique lights on at once (the closest ones). The rest are still visible but do not light. 0 = no cap.");
            ReflejoActivo = cfg.Bind("5. Milestones", "Reflex", true, "Lv 4: tōki activates for an instant against surprise hits and falls (paid from blue mana).");
            // The two milestone toggles are plain booleans without the admin flag, so each player
            // can turn the level 4 and level 7 effects on or off.
            ToukiNaturalActivo = cfg.Bind("5. Milestones", "NaturalToki", true, "Lv 7: weak mantle always on, in exchange for reserving max mana.");

            // --- Muerte, meditación, agotamiento, gremio y economía ---
            Muerte = cfg.Bind("6. Death", "Mode", ModoMuerte.Equilibrado, new ConfigDescription("MT skill loss on death: Clasico (like Valheim), Equilibrado (half), Protegido (none).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MeditacionCosto = Admin(cfg, "8. Meditation", "CostPerSecond", 2f, "Mana that flows (is spent) per second while meditating.");
            // The reserve cap is a Reserve level, not a mana amount. At 30, meditating keeps
            // raising Reserve until level 30 and after that only grants the buff.
            MeditacionTopeReserva = Admin(cfg, "8. Meditation", "ReserveCap", 30f, "Up to this Reserve level, meditating raises it; after that it only gives the buff.");
            // Limits full-rate meditation XP to 10 minutes per game day. Past that, the
            // description says XP drops to a quarter.
            MeditacionMinutosDiarios = Admin(cfg, "8. Meditation", "DailyMinutes", 10f, "Minutes per game day with full XP; after that, at 25 %.");
            BuffManaPorNivel = Admin(cfg, "8. Meditation", "BuffManaPerLevel", 0.03f, "Calm mind: extra max mana per meditation level.");
            BuffRegenPorNivel = Admin(cfg, "8. Meditation", "BuffRegenPerLevel", 0.05f, "Calm mind: extra mana regeneration per meditation level.");
            // Same inline pattern as Muerte, defaulting to ModoAgotamiento.Anime.
            Agotamiento = cfg.Bind("9. Exhaustion", "Mode", ModoAgotamiento.Anime, new ConfigDescription("Anime: collapse, exhaustion and fainting if repeated. Suave: only 10 s without mana regen.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            DescuentosGremio = cfg.Bind("10. Guild", "Discounts", true, new ConfigDescription("Trader discounts based on your Guild rank.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The AcceptableValueRange makes BepInEx clamp the coin stack, so a file value of 500
            // is read as 999 and 200000 as 100000.
            PilaMonedas = cfg.Bind("12. Economy", "CoinStackSize", 4000, new ConfigDescription("Max gold coins per inventory stack (vanilla 999). Fixed value: other mods that multiply stacks do not change it.", new AcceptableValueRange<int>(999, 100000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // At 0.005 per coin a full stack of 4000 weighs 20.
            PesoMoneda = Admin(cfg, "12. Economy", "CoinWeight", 0.005f, "Weight of each gold coin (vanilla 0.1). 4000 coins at 0.005 weigh 20.");
            // Both coin entries call the same method, so a run-time change to either one re-runs
            // Economia.PilaMonedas.AplicarEnBase. The handlers are attached after both entries are
            // bound, and binding itself does not raise SettingChanged, so the values present at
            // load reach that code only if it is called elsewhere.
            PilaMonedas.SettingChanged += (_, __) => Economia.PilaMonedas.AplicarEnBase();
            PesoMoneda.SettingChanged += (_, __) => Economia.PilaMonedas.AplicarEnBase();

            // --- Interfaz ---
            DebugEntrenamiento = cfg.Bind("7. Interface", "TrainingNotices", true, "Show on screen and in the log what you train when hitting trees and rocks (for testing).");
            BarraManaSiempre = cfg.Bind("7. Interface", "ManaBarAlwaysVisible", true, "Always show the blue mana bar (the game hides it when full).");
            // AcceptableValueList limits the slot count to exactly 4 or 8. Any other number in the
            // file is not accepted as typed.
            CasillasHabilidades = cfg.Bind("7. Interface", "SkillSlots", 8, new ConfigDescription("How many hotbar keys use skills: 8 = keys 1–8 are your group's 8 skills (Alt + number uses the Valheim item); 4 = only 1–4 (5–8 stay Valheim, the other 4 only in the Q wheel). An empty slot always uses the Valheim item.", new AcceptableValueList<int>(4, 8)));
            PoderesConAlt = cfg.Bind("7. Interface", "SkillsWithAlt", false, "Swap the keys: true = 1–8 use your Valheim items as always and Alt + 1–8 use your skills; false (default) = 1–8 use your skills and Alt + 1–8 the items. Without MT HUD installed it is always the classic scheme (1–8 items, Alt + 1–8 skills). Live: mt_cfg set SkillsWithAlt true");
            BarraArtes = cfg.Bind("7. Interface", "ArtsBar", true, "With a weapon or magic focus in hand, the hotbar keys use your skill bar (techniques or spells) instead of equipping items. With tools or no weapon, 1–8 work as always. Filled from the P window or the Q wheel.");
            // The range keeps the count between 1 and 4. The check on the next line then turns a
            // stored 2 into 1, while 3 and 4 stay as they are.
            MaxPreparadas = cfg.Bind("11. Charged Arts", "Max", 1, new ConfigDescription("Offensive arts you can keep charged at once (sword techniques, weapon and bow arts). 1 (default): one offensive at a time, like magic; utilities, defenses and stances still cast on top.", new AcceptableValueRange<int>(1, 4), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            if (MaxPreparadas.Value == 2) MaxPreparadas.Value = 1;
            // Only matters when two arts are charged. With one charged either button releases it,
            // and false makes every button release the first.
            EstocadaSegunda = cfg.Bind("11. Charged Arts", "ThrustReleasesSecond", true, "With two charged, the click releases the first and the thrust (middle button) the second; with only one, either releases it. false = always the first, with any button.");
            MarcaObjetivo = cfg.Bind("7. Interface", "TargetMarker", false, "Draw the red «▼» over the targeted enemy (the target is still tracked for skills even when hidden).");
            ObjetivoMira = cfg.Bind("7. Interface", "TargetUnderCrosshair", true, "The enemy closest to the screen center (30 m) is marked with «▼»; skills that seek a target (King's Assault, Shadow Step…) go to it. Does not move the camera.");
            SonidoFallo = cfg.Bind("7. Interface", "FailSound", true, "A short «tock» when a skill slot fails (cooldown, no mana, no stamina…), besides the red flash. Also the Alt click sound.");
            AuraVisible = cfg.Bind("7. Interface", "TokiAura", true, "Tōki aura with the mantle: fire flames wrapping the whole body (custom shader).");
            EnemigosEnMapa = cfg.Bind("7. Interface", "EnemiesOnMap", true, "Hostile creatures within 60 m are shown as red dots on the minimap and the map.");
            AuraPasiva = cfg.Bind("7. Interface", "TokiAuraPassive", true, "Faint tōki glow with the mantle OFF (natural tōki). Off = you only glow with the mantle on.");
            // Fall health reduction per level: at level 10, 10 × 0.08 = 0.8 less health lost when
            // mana does not cover the fall. FallHealthMin then keeps at least 5 health after any
            // fall with tōki awakened.
            CaidaVidaPorNivel = Admin(cfg, "3. Toki Passive", "FallHealthPerLevel", 0.08f, "If mana is not enough for the fall, the health lost is reduced by this per tōki level (Lv 10 → −80 %).");
            CaidaVidaMinima = Admin(cfg, "3. Toki Passive", "FallHealthMin", 5f, "With tōki awakened, a fall never kills you: it leaves you with at least this much health.");
            AuraPunos = cfg.Bind("7. Interface", "FistAura", false, "Also a fire glow wrapping each fist.");
            // Aura sizes are in meters. AuraFill is meant as a 0 to 1 share of the silhouette, but
            // nothing here bounds it.
            AuraGrosor = cfg.Bind("7. Interface", "AuraThickness", 0.035f, "How far the aura extends from the body (meters).");
            AuraRelleno = cfg.Bind("7. Interface", "AuraFill", 0.15f, "Flames inside the silhouette: 0 = only the outline burns, 1 = whole body covered.");
            AuraManosTamano = cfg.Bind("7. Interface", "HandAuraSize", 0.18f, "Size of the tōki glow on each fist (meters).");
            LlamasParticulas = cfg.Bind("7. Interface", "FlameParticles", false, "Also particle flames coming out of the body and hands.");
            NumerosDanoColor = cfg.Bind("7. Interface", "ColoredDamageNumbers", true, "Color the game's damage numbers from yellow (low) to red (high).");
            // Two damage thresholds for the number colors. Red is reached at 150 damage, and in
            // the anime style the huge red number with «!» starts at 1000.
            NumerosDanoRojo = cfg.Bind("7. Interface", "DamageNumbersRedFrom", 150f, "Damage at which the number is fully red.");
            NumerosDanoAnime = cfg.Bind("7. Interface", "AnimeDamageNumbers", true, "Anime-style damage numbers: white → yellow → red → huge red with «!» for massive hits. Off = only the color.");
            NumerosDanoEnorme = cfg.Bind("7. Interface", "DamageNumbersHugeFrom", 1000f, "Anime style: damage from which the number is huge, red and with «!».");
            // Bar position as screen fractions, 0 to 1 on each axis. No range is attached, so
            // values outside that span are kept as entered.
            BarraX = cfg.Bind("7. Interface", "TokiBarX", 0.5f, "Horizontal position of the orange bar (0 = left, 1 = right).");
            BarraY = cfg.Bind("7. Interface", "TokiBarY", 0.93f, "Vertical position of the orange bar (0 = top, 1 = bottom).");

            // --- Maná ---
            ReservaInicial = Admin(cfg, "1. Mana", "StartReserve", 30f, "Own mana at Reserve 0.");
            if (Mathf.Approximately(ReservaInicial.Value, 10f)) ReservaInicial.Value = 30f;
            ReservaMaxima = Admin(cfg, "1. Mana", "MaxReserve", 300f, "Own mana at Reserve 100 (without food or other sources).");
            // Magic rank, Meditation and Mana Control each add mana per point: 100 × 1.2 = +120,
            // 100 × 0.3 = +30 and +30.
            ManaPorRango = Admin(cfg, "1. Mana", "ManaPerMagicRank", 1.2f, "Mana per point of your best magic rank (0–100; God = 100 → +120).");
            ManaPorMeditacion = Admin(cfg, "1. Mana", "ManaPerMeditation", 0.3f, "Mana per Meditation level (100 → +30).");
            ManaPorControl = Admin(cfg, "1. Mana", "ManaPerControl", 0.3f, "Mana per Mana Control level (100 → +30).");
            // Several caps coexist. 700 for health, stamina and mana in general, a separate 700
            // for stamina, 900 for mana, 1000 with the Laplace Factor and 1000 with the Dragon
            // God. Which cap applies in each case is decided where they are read.
            TopeGeneral = Admin(cfg, "1. Mana", "HealthStaminaManaCap", 700f, "Max health, stamina and mana with everything (food, tōki, talent…).");
            XpAlAire = Admin(cfg, "11. Experience", "AirSwing", 0.1f, "Weapon XP for practicing in the air (1 attack per second counts).");
            XpGolpeObjeto = Admin(cfg, "11. Experience", "HitObjects", 0.3f, "Weapon XP when hitting trees, rocks and objects (at most twice per second).");
            // Per the description, kill XP is this × enemy health / 50, clamped between 0.5 and 6,
            // then tripled for bosses. An enemy with 100 health gives 1 × 100 / 50 = 2. One with
            // 1000 health gives 20, which clamps to 6.
            XpMatar = Admin(cfg, "11. Experience", "Kill", 1f, "Extra weapon XP on kills (× enemy health / 50, between 0.5 and 6; bosses ×3).");
            XpEspecialista = Admin(cfg, "11. Experience", "Specialist", 1.25f, "Your main weapon (highest combat skill) gets this extra XP.");
            TalarBase = Admin(cfg, "3. Toki Passive", "ChopBase", 0.4f, "With tōki awakened, part of the physical damage of any hit also chops trees and mines rocks (40 % + ChopPerLevel).");
            // With ChopBase, level 10 reaches 0.4 + 10 × 0.06 = 1.0, so all of the hit's physical
            // damage also chops and mines. Tool tier is 1 + level/2, so 6 at level 10.
            TalarPorNivel = Admin(cfg, "3. Toki Passive", "ChopPerLevel", 0.06f, "Per tōki level (Lv 10 → 100 %). Strength counts as a tool of tier 1 + level/2.");
            TopeStamina = Admin(cfg, "1. Mana", "StaminaCap", 700f, "Max stamina with everything (food, tōki, training).");
            TopeMana = Admin(cfg, "1. Mana", "ManaCap", 900f, "Max mana with everything (food, reserve, tōki, talent). 900 since Core 2.21 so the Great reserve still shows at God rank.");
            TopeManaLaplace = Admin(cfg, "1. Mana", "LaplaceManaCap", 1000f, "Max mana with the Laplace Factor.");
            // Runs after TopeManaLaplace is bound, but only touches TopeMana, moving a stored 700
            // to 900. The Laplace cap keeps whatever the file holds.
            if (Mathf.Approximately(TopeMana.Value, 700f)) TopeMana.Value = 900f;
            ManaPorNivelToki = Admin(cfg, "3. Toki Passive", "ManaPerTokiLevel", 15f, "Extra max mana per tōki level (Lv 10 → +150). Tōki is also mana.");
            NadoMantoPorNivel = Admin(cfg, "4. Mantle", "SwimPerLevel", 0.07f, "Swim speed per level with the mantle (Lv 10 → +70 %), on top of the passive (Lv 10 with mantle: ×3).");
            // Mantle swim bonus per level. A stored 0.04 becomes 0.07, giving +70 % at level 10 on
            // top of the passive 1.3.
            if (Mathf.Approximately(NadoMantoPorNivel.Value, 0.04f)) NadoMantoPorNivel.Value = 0.07f;
            DanoObjetosPorNivel = Admin(cfg, "4. Mantle", "ObjectDamagePerLevel", 0.05f, "Damage to trees, rocks and objects per level with the mantle (Lv 10 → +50 %).");
            // Scales how much of the tōki extra reaches buildings, from 0 (none, plain weapon
            // damage) to 1 (all). No range is attached here.
            TokiConstrucciones = Admin(cfg, "4. Mantle", "TokiOnBuildings", 0f, "How much of the tōki extra (chop/mine and mantle) reaches buildings: 0 = normal weapon damage (you won't knock your house down), 1 = all.");
            PunosExtra = Admin(cfg, "4. Mantle", "FistMultiplier", 1.5f, "Fists make better use of tōki: their damage bonus is multiplied by this.");
            // Boolean counterpart of Admin. Bound this way so the flag stays admin-only while the
            // value is a bool.
            RegenConManto = Admin2(cfg, "4. Mantle", "RegenWithoutPause", true, "With the mantle on, spending stamina or mana does not pause their regeneration.");
            CostoActivar = Admin(cfg, "4. Mantle", "ActivationCost", 10f, "Blue mana it costs to light the mantle (besides what goes into the orange bar).");
            TopeDiosDragon = Admin(cfg, "1. Mana", "DragonGodCap", 1000f, "Max health, stamina and mana with the Dragon God.");
            ReservaExponente = Admin(cfg, "1. Mana", "ReserveExponent", 0.7f, "Reserve curve: lower = grows faster at first.");
            ManaPorPuntoDeExperiencia = Admin(cfg, "1. Mana", "ManaPerXpPoint", 5f, "Mana spent to gain 1 point of Reserve XP.");
            // Multiplies Reserve XP when a spend leaves mana under 10 %. Spending 50 mana at 5
            // mana per XP gives 10 XP, or 12.5 with this bonus.
            BonusVaciarse = Admin(cfg, "1. Mana", "EmptyingBonus", 1.25f, "XP multiplier if spending leaves you below 10 % mana.");

            // --- NPC ---
            PeloFantasia = Admin(cfg, "12. NPCs", "UnusualHairChance", 0.2f, "Fraction of new human NPCs (companions, adventurers, guards) with unusual hair: pink, blue, green, lavender, silver… 0 = only natural colors. NPCs already created keep theirs.");
            // Seconds a fallen humanoid NPC's body stays. 0 means it vanishes at once.
            DuracionCadaverNpc = Admin(cfg, "12. NPCs", "CorpseDurationSeconds", 600f, "Duration in seconds that the body of a fallen humanoid NPC remains lying on the ground (0 = disappears immediately in smoke as before). Default is 600 seconds (10 minutes).");
            CombateNpcActivo = Admin2(cfg, "12. NPCs", "SmartCombat", true, "Adventurers and guards fight like a player, by rank: raise their guard, parry, dodge, retreat when badly hurt, drink potions, keep distance (mages, archers), taunt (tanks) and light their tōki (ranks A and S). Off = Valheim's own AI only.");
            // The range clamps the multiplier to 0–2. The description caps the resulting chance at
            // 95 %, so at 2 a 60 % rank chance would give 120 % and end at 95 %.
            CombateNpcHabilidad = cfg.Bind("12. NPCs", "CombatSkill", 1f, new ConfigDescription("Multiplies the chance of NPC guard, parry and dodge (1 = by rank as designed; 0.5 = clumsier; 1.5 = sharper). Capped at 95 %.", new AcceptableValueRange<float>(0f, 2f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            NadoRelajado = Admin2(cfg, "8. Meditation", "RelaxedSwim", true, "Swimming slowly does not spend stamina and recovers it; only fast swimming (running) spends it. No drowning death.");
            // Clamped to 3–8 by the attached range. A file value of 10 is read as 8.
            RanurasComida = cfg.Bind("8. Meditation", "FoodSlots", 5, new ConfigDescription("Different foods you can have at once (Valheim: 3). Between 3 and 8.", new AcceptableValueRange<int>(3, 8), new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // --- Entrenamiento y descanso ---
            SaltoAhorroBase = Admin(cfg, "3. Toki Passive", "JumpSavingBase", 0.5f, "(No longer used: see JumpStaminaCost.)");
            // Stamina per jump falls from 2 when untrained to 1 at Jump + Endurance = 100, or with
            // tōki awakened. With the mantle on the description puts it at 0.
            SaltoCosto = Admin(cfg, "3. Toki Passive", "JumpStaminaCost", 2f, "Stamina per jump without tōki and untrained (Valheim: 10). With the mantle on: 0.");
            SaltoCostoMin = Admin(cfg, "3. Toki Passive", "JumpStaminaCostMin", 1f, "Stamina per jump when highly trained (Jump + Endurance = 100) or with tōki awakened.");
            CargaEntrenadaMax = Admin(cfg, "3. Toki Passive", "TrainedCarryCap", 100f, "Extra carry weight gained by training (+1 to +5 per effort). With body (+50) and tōki (+50), the total reaches +200.");
            EntrenoVelocidad = Admin(cfg, "3. Toki Passive", "TrainingSpeed", 1f, "Multiplier for how fast the body grows from training (trained stamina and Endurance).");
            EntrenoMaxDia = Admin(cfg, "3. Toki Passive", "TrainedStaminaPerDay", 15f, "Max stamina gained from training per game day.");
            // The description's multipliers follow from scaling the rested bonus by this strength.
            // Sitting (+50 %) becomes 1 + 6 × 0.5 = 4, and bed (+100 % plus rested 25 %) becomes 1
            // + 6 × 1.25 = 8.5.
            DescansoMana = Admin(cfg, "8. Meditation", "RestManaStrength", 6f, "The rested bonus counts this much more for mana (6 → Rested ×2.5, sitting ×4, by the fire ×5.5, in bed ×8.5).");
            // Scales DescansoMana further for Laplace: 6 × 1.5 = 9, so sitting becomes 1 + 9 × 0.5
            // = 5.5, matching the description.
            DescansoManaLaplace = Admin(cfg, "8. Meditation", "RestManaLaplace", 1.5f, "With the Laplace Factor, the mana rested bonus is even higher (1.5 → sitting ×5.5, fire ×7.75, bed ×12.25).");
            // At 0 all rested bonuses disappear. At 1 they take the listed percentages.
            DescansoMult = Admin(cfg, "8. Meditation", "Rest", 1f, "Rested bonus strength (1 = normal, 0 = no bonus). Rested +25 %, sitting +50 %, by the fire +25 %, in bed +100 % to all regeneration.");

            // --- Factor de Laplace ---
            ProbLaplace = Admin(cfg, "1. Mana", "LaplaceChanceFactor", 0.01f, "Chance to be born with the Laplace Factor (1 %). Otherwise it is earned: God rank in magic + the mage's path (MT Magia).");
            LaplaceTokiMult = Admin(cfg, "1. Mana", "LaplaceToki", 1f, "With the Laplace Factor, tōki awakening and Dominion × this. 1 (default since Core 2.19) = no penalty: you can be swordsman and mage. 0 = never, as in the novel.");
            // Two independent exact-value replacements after both entries exist: LaplaceToki 0.5
            // becomes 1 and LaplaceChanceFactor 0.015 becomes 0.01. Any other stored value is
            // kept.
            if (Mathf.Approximately(LaplaceTokiMult.Value, 0.5f)) LaplaceTokiMult.Value = 1f;
            if (Mathf.Approximately(ProbLaplace.Value, 0.015f)) ProbLaplace.Value = 0.01f;
            LaplaceMult = Admin(cfg, "1. Mana", "LaplaceReserve", 1.7f, "Reserve multiplier with the Laplace Factor (1.7 ≈ 255 own mana at Reserve 100). Its Reserve grows 50 % faster.");
            ProbLaplaceNivel = Admin(cfg, "1. Mana", "LaplaceChancePerLevel", 0f, "Chance to awaken the Laplace Factor each time Reserve rises (only with tōki dormant).");
            RegenLaplace = Admin(cfg, "1. Mana", "LaplaceExtraRegen", 1.25f, "Laplace Factor: its regeneration scales with its reserve (×LaplaceReserve) and is also multiplied by this (1.25 = +25 %): it fills faster than a normal mage's.");
            ProbGranReserva = Admin(cfg, "1. Mana", "GreatReserveChance", 0.2f, "Chance to be born with a large reserve (×1.5).");
            // A global multiplier on mana regeneration. At 0.6, a regen of 10 per second becomes
            // 6.
            RegenManaMult = Admin(cfg, "1. Mana", "ManaRegen", 0.6f, "Mana regeneration multiplier (0.6 = −40 %: less magic, more strategy).");

            // --- Carga ---
            CargaPorCuerpo = Admin(cfg, "3. Toki Passive", "CarryPerBodyLevel", 1f, "Carry weight per Body Level point (100 → +100). With training: +200 without tōki.");
            CargaTopeSinToki = Admin(cfg, "3. Toki Passive", "ExtraCarryCapNoToki", 200f, "Max extra carry weight MT gives without tōki. Backpacks from other mods add separately.");
            CargaTopeConToki = Admin(cfg, "3. Toki Passive", "ExtraCarryCapWithToki", 600f, "Max extra carry weight MT gives with tōki. Backpacks from other mods add separately.");
            CargaPorToki = Admin(cfg, "3. Toki Passive", "CarryPerTokiLevel", 40f, "Carry weight per tōki level (10 → +400; +600 in total).");

            // --- Despertar ---
            TalentoNacimiento = Admin(cfg, "2. Awakening", "BirthTalent", 0f, "Chance (a single roll per character) to be born with tōki awakened. 0 (default since Core 2.18) = only training awakens it.");
            // Body Level must reach 20 before effort fills the awakening. The total needed is
            // AwakeningEffort, 7500, about five normal days at 1500 by the description.
            CuerpoMinimoDespertar = Admin(cfg, "2. Awakening", "BodyMin", 20f, "Body Level from which training fills the awakening (the tōki flame).");
            CuerpoDespertarSeguro = Admin(cfg, "2. Awakening", "BodyCap", 35f, "(Unused since Core 2.18: awakening comes from training, see AwakeningEffort.)");
            ProbabilidadMinima = Admin(cfg, "2. Awakening", "ChanceMin", 0.01f, "(Unused since Core 2.18.)");
            ProbabilidadMaxima = Admin(cfg, "2. Awakening", "ChanceCap", 0.99f, "(Unused since Core 2.18.)");
            // Crisis fraction of health. Surviving below 20 % adds 500 effort, at most once per
            // 600 s, and awakens at once if the effort is already full.
            VidaCrisis = Admin(cfg, "2. Awakening", "CrisisHealth", 0.2f, "Crisis moment: surviving below this fraction of health adds CrisisEffort to the awakening (awakens at once if it is full).");
            EsfuerzoDespertar = Admin(cfg, "2. Awakening", "AwakeningEffort", 7500f, "Effort that awakens tōki, saved each night you sleep with Body Level ≥ BodyMin (a normal day ≈ 1500, a hard one ≈ 3000).");
            CrisisEsfuerzo = Admin(cfg, "2. Awakening", "CrisisEffort", 500f, "Effort added to the awakening by surviving a crisis (see CrisisHealth, CrisisCooldown).");
            // The four Body Level weights add to 0.3 + 0.25 + 0.2 + 0.25 = 1.0 by default. Nothing
            // here checks the sum, so edits that break it still load.
            PesoCombate = Admin(cfg, "2. Awakening", "WeightCombat", 0.3f, "Weight of Combat (melee weapons, block) in the Body Level. The four weights should add up to 1.");
            PesoMovimiento = Admin(cfg, "2. Awakening", "WeightMovement", 0.25f, "Weight of Movement (run, jump, swim) in the Body Level.");
            PesoDestreza = Admin(cfg, "2. Awakening", "WeightDexterity", 0.2f, "Weight of Dexterity (bows, crossbows, sneak) in the Body Level.");
            PesoTrabajo = Admin(cfg, "2. Awakening", "WeightWork", 0.25f, "Weight of Labor (woodcutting, mining… best 2) in the Body Level.");
            DominioPorGolpe = Admin(cfg, "3. Toki Passive", "MasteryPerHit", 0.2f, "Extra Dominion per empowered hit with the mantle (on top of the physical XP every activity gives).");
            // Boolean kept admin-only. When false the nightly rise is always TokiLevelsPerNight.
            // When true a pace of 5 gives 5 levels.
            NochesConRitmo = Admin2(cfg, "3. Toki Passive", "NightsScaleWithPace", false, "true = the pace multiplies the tōki levels you assimilate per night (×5 → 5 levels). false = always TokiLevelsPerNight.");
            EnfriamientoCrisis = Admin(cfg, "2. Awakening", "CrisisCooldown", 600f, "Seconds between crisis moments that count.");

            // --- Esfuerzo y aguante ---
            StaminaEntrenadaMax = Admin(cfg, "3. Toki Passive", "TrainedStaminaMax", 60f, "Max stamina gained by training (real efforts), apart from Endurance. With Endurance: +200 without tōki.");
            VidaPorCuerpo = Admin(cfg, "3. Toki Passive", "HealthPerBodyLevel", 0.2f, "Extra max health per Body Level point (100 → +20), with or without tōki.");
            AguanteStaminaMax = Admin(cfg, "3. Toki Passive", "EnduranceStaminaMax", 140f, "Extra max stamina at Endurance 100 (slow at first, see EnduranceCurve).");
            CurvaAguante = Admin(cfg, "3. Toki Passive", "EnduranceCurve", 1.5f, "Exponent of stamina from Endurance: 1.5 = level 25 → +17, 50 → +50, 100 → +140. 0.5 was the old curve (fast at first).");
            // Effort per stamina point, converted when sleeping. A normal day of 1500 effort gives
            // 1500 / 375 = 4 points.
            ConversionEsfuerzo = Admin(cfg, "3. Toki Passive", "EffortConversion", 375f, "Effort (stamina spent and extras) per point of trained stamina consolidated when sleeping. A normal day (~1500) ≈ +4 at first.");
            // Combat doubles effort within 8 s of a hit. Below 30 % health, DangerMult 4 applies
            // instead, so 10 stamina spent counts as 40.
            MultCombate = Admin(cfg, "3. Toki Passive", "CombatMult", 2f, "Effort counts ×N during real combat (you hit or were hit less than 8 s ago).");
            MultPeligro = Admin(cfg, "3. Toki Passive", "DangerMult", 4f, "Effort counts ×N in combat below 30 % health («life or death»).");
            EsfuerzoCarga = Admin(cfg, "3. Toki Passive", "EffortCarry", 5f, "Effort per second while overloaded or pulling the cart; carrying over 60 % of capacity, a part.");
            EsfuerzoClima = Admin(cfg, "3. Toki Passive", "EffortWeather", 1.5f, "Effort per second for each cold, freezing or wet status.");
            // Each night without a bed costs 25 % of saved effort, and at least 25 % always
            // remains. Three missed nights would lose 75 % and the floor keeps the last quarter.
            PenalidadSinDormir = Admin(cfg, "3. Toki Passive", "NoSleepPenalty", 0.25f, "Part of the saved effort lost for each night without sleeping in a bed (at least 25 % is kept).");
            TrasnochadoRegen = Admin(cfg, "3. Toki Passive", "SleeplessRegen", 0.1f, "After 3 or more nights without sleep, stamina recovers this percentage slower.");
            // A per-night XP multiplier table, stored as a boolean switch only. The factors
            // themselves are fixed in the code that reads it.
            TrasnochadoExperiencia = Admin2(cfg, "3. Toki Passive", "SleeplessXp", true, "Nights without sleep also cut ALL skill XP: 1 night ×1, 2 ×0.6, 3 ×0.35, 4 ×0.2, 5+ ×0.1.");
            // Nights-without-sleep threshold for blocking level rises. At 5, sleeping after five
            // sleepless nights only saves the effort. 0 turns the check off.
            NochesSinAsimilar = cfg.Bind("3. Toki Passive", "UnassimilatedNights", 5, new ConfigDescription("With this many nights without sleep, sleeping does not raise the tōki level (only saves the effort). 0 = off.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            NivelExtraEsfuerzo = Admin(cfg, "3. Toki Passive", "ExtraLevelEffort", 0f, "Each night: one extra tōki level per this much effort that day (if Dominion and body allow). 0 (default) = only TokiLevelsPerNight.");
            // A level rises only after a day with at least 2000 effort, so a typical 1500 day is
            // not enough. 0 removes this requirement.
            EsfuerzoMinimoAsimilar = Admin(cfg, "3. Toki Passive", "AssimilateMinEffort", 2000f, "A tōki level only rises when you sleep after a hard day: at least this much effort that day (a normal day ≈ 1500). 0 = off.");
            // From tōki level 6 on, each new level is followed by one night with no rise. 0 turns
            // this off.
            DescansoDesdeNivel = cfg.Bind("3. Toki Passive", "RestFromLevel", 6, new ConfigDescription("From this tōki level on, after each level the body needs one night without rising. 0 = off.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The section "Interface" is a different group from "7. Interface", because section
            // names are matched as exact strings. The same holds for "4. Guild" and "10. Guild".
            DiarioPierdeHojas = cfg.Bind("Interface", "JournalLosesPages", true, "On death, the 3 oldest Chronicle entries are lost (never chapters or bosses).");
            // Five comma-separated counts map in order to ranks E, D, C, B and A. Kills count 2
            // for 1★, 3 for 2★ and 10 for bosses, so 20 for rank E could be ten 1★ enemies.
            GremioKillsPorRango = cfg.Bind("4. Guild", "EnemiesPerRank", "20,60,150,300,500", new ConfigDescription("Enemies defeated (1★ = 2, 2★ = 3, boss = 10) for Guild ranks E, D, C, B and A. A also needs Moder; S needs Yagluth.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Clamped to 1–5. A file value of 9 is read as 5, and 1 leaves every player on the
            // Balanced pace.
            RitmoMaximo = cfg.Bind("0. Style", "MaxPace", 5, new ConfigDescription("Max pace each player can choose in the journal («My path»): 1 = everyone on Balanced, 5 = up to ×5. Growth goes ×pace, comfort at half and power at a fifth; caps never change.", new AcceptableValueRange<int>(1, 5), new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // --- Sin el mod del tōki ---
            VidaCuerpoSinToki = cfg.Bind("3. Toki Passive", "TokiOffBodyHealth", 4f, new ConfigDescription("Without the MT Touki mod installed: multiplier of the max health that Body Level gives (4 = Body 100 gives +80 instead of +20; toki Lv 10 gives about +230).", new AcceptableValueRange<float>(1f, 8f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            if (Mathf.Approximately(VidaCuerpoSinToki.Value, 1.5f)) VidaCuerpoSinToki.Value = 4f;
            // A fraction clamped to 0–1. At 0.5 a mage gets back half of the tōki mana bonus,
            // about 116 of roughly 233.
            ManaSinTokiParte = cfg.Bind("3. Toki Passive", "TokiOffManaShare", 0.5f, new ConfigDescription("Without the MT Touki mod: share of the toki max mana a mage gets back from magic skill (0.5 = up to +116 instead of +233). Mana caps do not change.", new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Converts a tōki cost to stamina when the tōki mod is absent: 40 × 0.75 = 30 stamina.
            // The range keeps the factor between 0.25 and 2.
            TokiComoEstamina = cfg.Bind("3. Toki Passive", "TokiOffCostAsStamina", 0.75f, new ConfigDescription("Without the MT Touki mod: techniques that need toki pay that toki as stamina × this (40 toki → 30 stamina), so every technique stays usable.", new AcceptableValueRange<float>(0.25f, 2f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Bound with no range attached, so 0 or negative values are kept as written. Tōki
            // awakens at level 1, and this only governs later rises.
            NivelesTokiPorNoche = cfg.Bind("3. Toki Passive", "TokiLevelsPerNight", 1, new ConfigDescription("Tōki levels that can rise each time you sleep (tōki awakens at level 1).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StaminaPorRangoEspada = Admin(cfg, "3. Toki Passive", "StaminaPerSwordRank", 15f, "Extra max stamina per rank of your best sword style (God → +90). Counts within the cap.");
            // Stamina per tōki level and per sword rank. Level 10 gives 10 × 20 = +200, and God
            // rank (6 ranks by the description) gives 6 × 15 = +90, both inside the stamina cap.
            StaminaPorNivelToki = Admin(cfg, "3. Toki Passive", "StaminaPerTokiLevel", 20f, "Extra max stamina per tōki level (Lv 10 → +200; with training and food, up to +500).");
            CaidaPorNivel = Admin(cfg, "3. Toki Passive", "FallPerLevel", 0.05f, "Fall damage reduction per tōki level.");
            StaminaRegenBase = Admin(cfg, "3. Toki Passive", "StaminaRegenBase", 0.5f, "Extra stamina regeneration just for having tōki awakened (0.50 = +50 %).");
            // Stamina regen is base + level × per level: 0.5 + 0.05 = 0.55 at level 1 and 0.5 +
            // 0.5 = 1.0 at level 10.
            StaminaRegenPorNivel = Admin(cfg, "3. Toki Passive", "StaminaRegenPerLevel", 0.05f, "Extra stamina regeneration per level (Lv 1 → +55 %, Lv 10 → +100 %).");
            TextoXp = cfg.Bind("Interface", "XpText", true, "Small «↑» arrows over the character when gaining XP or training.");
            RugidoManto = cfg.Bind("Interface", "RoarOnMantle", true, "When lighting the tōki mantle: challenge pose, shout and air burst.");
            NumerosXp = cfg.Bind("Interface", "XpNumbers", false, "Besides the arrows, the «+N XP» number. Off by default: progress is shown in the Journal (J).");
            PanelGrupo = cfg.Bind("Interface", "PartyPanel", true, "Small panel on the left with the companions following you: name, rank, health and party slots used.");
            // Preset enum for overall tōki strength, defaulting to Anime. The description says
            // caps stay the same under every preset.
            Intensidad = cfg.Bind("3. Toki Passive", "TokiIntensity", IntensidadToki.Anime, new ConfigDescription("How strong tōki is overall (health, stamina, mana, speed, jump, damage, regen…). Anime = 100 % (default, novel power), Heroico = 75 %, Equilibrado = 50 %, Realista = 30 % (close to vanilla). In every preset tōki starts weak and grows with its level: Lv 1 gives very little, Lv 10 gives the preset's full power. Caps never change.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // --- Vida ---
            VidaMaxPorNivel = Admin(cfg, "3. Toki Passive", "MaxHealthPerLevel", 15f, "Extra max health per tōki level (Lv 10 → +150).");
            VidaRegenBase = Admin(cfg, "3. Toki Passive", "HealthRegenBase", 0.25f, "Extra health regeneration just for having tōki awakened (0.25 = +25 %).");
            // Health regen follows the same sum: 0.25 + 0.03 = 0.28 at level 1 and 0.25 + 0.3 =
            // 0.55 at level 10.
            VidaRegenPorNivel = Admin(cfg, "3. Toki Passive", "HealthRegenPerLevel", 0.03f, "Extra health regeneration per level (Lv 1 → +28 %, Lv 10 → +55 %).");
            // Flat regen is base + level × per level, as a fraction of max health per second.
            // Level 10 gives 0.001 + 10 × 0.0002 = 0.003, 0.3 %/s, which equals the meditating cap
            // on the last line of this block.
            VidaRegenPlanaBase = Admin(cfg, "3. Toki Passive", "HealthRegenFlatBase", 0.001f, "Health regenerated per second, as a fraction of max health, just for having tōki awakened (0.001 = 0.1 %/s), even without food.");
            VidaRegenPlanaPorNivel = Admin(cfg, "3. Toki Passive", "HealthRegenFlatPerLevel", 0.0002f, "Extra health per second per tōki level (Lv 10 → 0.3 %/s of max health).");
            // In combat tōki's own regeneration is multiplied by 0.25 until 8 s pass without
            // damage. A 0.3 %/s rate drops to 0.075 %/s.
            VidaRegenEnCombate = Admin(cfg, "3. Toki Passive", "HealthRegenInCombat", 0.25f, "In combat (hit recently) tōki's own regeneration is multiplied by this (0.25 = a quarter).");
            VidaRegenCombateSegundos = Admin(cfg, "3. Toki Passive", "HealthRegenCombatSeconds", 8f, "Seconds without taking damage to regenerate fully again.");
            VidaRegenMeditandoTope = Admin(cfg, "3. Toki Passive", "HealthRegenMeditatingCap", 0.003f, "While meditating you regenerate double, up to this cap per second (0.003 = 0.3 %/s of max health).");

            // --- Versión del equilibrio ---
            VersionEquilibrio = cfg.Bind("0. Internal", "BalanceVersion", 0, new ConfigDescription("Internal: last balance update applied to this file. Do not change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Runs the enclosed replacements only while the stored counter is below 1. Each one is
            // an exact-value check: NivelExtraEsfuerzo 3000 becomes 0, DominioSinManto 0.15
            // becomes 0.1, and other values are kept.
            if (VersionEquilibrio.Value < 1)
            {
                if (Mathf.Approximately(NivelExtraEsfuerzo.Value, 3000f)) NivelExtraEsfuerzo.Value = 0f;
                if (Mathf.Approximately(DominioSinManto.Value, 0.15f)) DominioSinManto.Value = 0.1f;
                // Setting the counter after the replacements makes later Binds skip the block, so
                // an admin who then picks 3000 or 0.15 keeps it. The unconditional replacements
                // earlier in Bind have no such counter.
                VersionEquilibrio.Value = 1;
            }
        }

        /// <summary>
        /// Binds a bool with IsAdminOnly in a ConfigurationManagerAttributes tag and no
        /// acceptable-value constraint. Any range has to be added by binding inline instead.
        /// </summary>
        private static ConfigEntry<bool> Admin2(ConfigFile cfg, string section, string key, bool value, string description)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Float counterpart of Admin2. The null acceptable-values argument means BepInEx does not
        /// clamp these entries, so negative or very large numbers load as typed.
        /// </summary>
        private static ConfigEntry<float> Admin(ConfigFile cfg, string section, string key, float value, string description)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Exhaustion modes read by Agotamiento. The description sets Anime as the full collapse
        /// behavior and Suave as only a 10-second stop of mana regeneration.
        /// </summary>
        public enum ModoAgotamiento
        {
            Anime,
            Suave,
        }

        /// <summary>
        /// Death modes read by Muerte. By the description they cover full, half and no skill loss;
        /// the amounts themselves are applied where the entry is read.
        /// </summary>
        public enum ModoMuerte
        {
            Clasico,
            Equilibrado,
            Protegido,
        }
    }
}
