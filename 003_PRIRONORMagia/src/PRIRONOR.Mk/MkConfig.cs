/*
 * Binds every setting of the "Mk-I Armor" section to the given config file, keeping most entries
 * in static fields on MTMagiaPlugin and the cannon damage multiplier here. After binding, many
 * entries are checked against a limit or an exact value and written back to the default when they
 * match, so a value loaded from the file can differ from the one in use. For example, WearPerHit
 * 0.3 in the file becomes 0.04. Enlazar must run once with the plugin's config before any of these
 * fields are read, because until then they are null.
 */
using BepInEx.Configuration;
using PRIRONOR.Magia;
using UnityEngine;

namespace PRIRONOR.Mk
{
    internal static class MkConfig
    {
        /// <summary>
        /// Also passed to the config migration in the plugin's Awake, so both refer to the same
        /// section.
        /// </summary>
        public const string Seccion = "Mk-I Armor";

        /// <summary>
        /// AcceptableValueRange keeps this entry between 0.1 and 2. The entries below have no range
        /// and rely on the checks after each Bind.
        /// </summary>
        internal static ConfigEntry<float> MultiplicadorDanoCanon;

        /// <summary>
        /// Each Bind returns the value stored in the file, or the default when the key is missing.
        /// Assigning Value afterwards replaces what the rest of the mod reads for that entry.
        /// </summary>
        public static void Enlazar(ConfigFile cfg)
        {
            MultiplicadorDanoCanon = cfg.Bind(Seccion, "CannonDamageMultiplier", 0.7f,
                new ConfigDescription("Damage multiplier for Mk-I Cannon bullets, including already crafted cannons.", new AcceptableValueRange<float>(0.1f, 2f)));
            MTMagiaPlugin.Mk1DesgasteGolpe = cfg.Bind(Seccion, "WearPerHit", 0.04f,
                "Durability the Mk-I loses per point of damage taken (0.04 = gentle wear in long battles).");
            // Values above 0.1 are reset. For example, 0.3 becomes 0.04, while exactly 0.1 is
            // kept.
            if (MTMagiaPlugin.Mk1DesgasteGolpe.Value > 0.1f) MTMagiaPlugin.Mk1DesgasteGolpe.Value = 0.04f;
            MTMagiaPlugin.Mk1CalorBalas = cfg.Bind(Seccion, "BulletHeat", 25f,
                "Consecutive Mk-I Cannon shots before it overheats.");
            // Fewer than 20 shots before overheating resets to 25; 20 and above are kept.
            if (MTMagiaPlugin.Mk1CalorBalas.Value < 20f) MTMagiaPlugin.Mk1CalorBalas.Value = 25f;
            MTMagiaPlugin.Mk1CalorEspera = cfg.Bind(Seccion, "HeatCooldown", 2f,
                "Seconds the Mk-I Cannon cannot fire when overheated.");
            // Cooldowns longer than 2.5 s go back to 2 s.
            if (MTMagiaPlugin.Mk1CalorEspera.Value > 2.5f) MTMagiaPlugin.Mk1CalorEspera.Value = 2f;
            MTMagiaPlugin.Mk1Cadencia = cfg.Bind(Seccion, "CannonFireRate", 0.15f,
                "Seconds between Mk-I Cannon bullets while holding attack.");
            // Only rates under 0.2 s survive. For example, 0.19 stays, while 0.2 or 0.3 becomes
            // 0.15.
            if (MTMagiaPlugin.Mk1Cadencia.Value >= 0.2f) MTMagiaPlugin.Mk1Cadencia.Value = 0.15f;
            MTMagiaPlugin.Mk1DanoCaida = cfg.Bind(Seccion, "FallDamage", 40f,
                "Blunt damage of the landing hit with the Mk-I on, per second of fall (up to 3 s).");
            MTMagiaPlugin.Mk1MasDano = cfg.Bind(Seccion, "ExtraDamagePerPiece", 0.15f,
                "With the armor on: +damage to everything (physical and magic) per Mk-I piece worn (full armor counts as 3 pieces = +45 %).");
            // Bonuses below 0.1 per piece reset to 0.15. With three pieces that gives 3 × 0.15 =
            // +45 %, as the description says.
            if (MTMagiaPlugin.Mk1MasDano.Value < 0.1f) MTMagiaPlugin.Mk1MasDano.Value = 0.15f;
            MTMagiaPlugin.Mk1VidaPorPieza = cfg.Bind(Seccion, "HealthPerPiece", 30f,
                "With the armor on: +max health per Mk-I piece worn (full armor counts as 3 pieces = +90).");

            MTMagiaPlugin.Mk1EscudoManoEscala = cfg.Bind(Seccion, "HandShieldScale", 1.2f,
                "Mk-I Shield size in hand, relative to the game's tower shield.");
            // Approximately is used because float equality is unreliable. Only 1.6, 1.25 and 1 are
            // replaced by 1.2; any other value, such as 1.4, is kept.
            if (Mathf.Approximately(MTMagiaPlugin.Mk1EscudoManoEscala.Value, 1.6f)
                || Mathf.Approximately(MTMagiaPlugin.Mk1EscudoManoEscala.Value, 1.25f) || Mathf.Approximately(MTMagiaPlugin.Mk1EscudoManoEscala.Value, 1f))
                MTMagiaPlugin.Mk1EscudoManoEscala.Value = 1.2f;
            // No check follows, so any stored integer is used as it is.
            MTMagiaPlugin.Mk1EscudoModelo = cfg.Bind(Seccion, "ShieldModel", 2,
                "Mk-I Shield model: 2 (escudo2.blend, versión definitiva).");
            MTMagiaPlugin.Mk1EscudoManoVoltear = cfg.Bind(Seccion, "HandShieldFlip", true,
                "Flip the Mk-I Shield (face outward, not toward the arm).");
            MTMagiaPlugin.Mk1EscudoManoSeparacion = cfg.Bind(Seccion, "HandShieldOffset", -0.09f,
                "Meters the Mk-I Shield is pushed outward from the arm (so the arm doesn't clip through).");
            // Only exactly 0.15 is replaced; every other offset, including positive ones, is kept.
            if (Mathf.Approximately(MTMagiaPlugin.Mk1EscudoManoSeparacion.Value, 0.15f))
                MTMagiaPlugin.Mk1EscudoManoSeparacion.Value = -0.09f;
            MTMagiaPlugin.Mk1EscudoManoAltura = cfg.Bind(Seccion, "HandShieldHeight", 0f,
                "Meters the Mk-I Shield is shifted up/down along the arm.");
            MTMagiaPlugin.Mk1EscudoManoGiro = cfg.Bind(Seccion, "HandShieldRotation", new Vector3(15f, 0f, 0f),
                "Extra rotation of the Mk-I Shield in hand (degrees X, Y, Z).");
            // Unity's Vector3 == compares with a small tolerance, so a rotation that is zero or
            // almost zero is set to 15° around X.
            if (MTMagiaPlugin.Mk1EscudoManoGiro.Value == Vector3.zero)
                MTMagiaPlugin.Mk1EscudoManoGiro.Value = new Vector3(15f, 0f, 0f);
            MTMagiaPlugin.Mk1ConArmaduraEscala = cfg.Bind(Seccion, "ShieldAndCannonWithArmor", 1.3f,
                "With the Mk-I Armor on, the shield and cannon grow by this (to match the armor).");
            MTMagiaPlugin.Mk1Esqueleto = cfg.Bind(Seccion, "SkinnedBody", true,
                "Use the body as a single mesh skinned to your bones (Models/mk1_cuerpo.obj). false = loose plates.");
            MTMagiaPlugin.Mk1Tamano = cfg.Bind(Seccion, "SizeWithMk1", 1.4f,
                "With the Mk-I Cuirass the player grows to the armor's height (in the novel it is 2.3 m: 1.28 × 1.8 m).");
            MTMagiaPlugin.Mk1Salto = cfg.Bind(Seccion, "ManaJump", 1.7f,
                "With mana, jumping is multiplied by this.");
            MTMagiaPlugin.Mk1Carrera = cfg.Bind(Seccion, "ManaRun", 1.3f,
                "With mana, running is this much faster.");
            MTMagiaPlugin.Mk1RegenVida = cfg.Bind(Seccion, "HealthRegen", 0.5f,
                "Health per second regenerated by the active Mk-I.");

            MTMagiaPlugin.Mk1Nado = cfg.Bind(Seccion, "Swim", 2.5f,
                "Swim speed multiplier with the Mk-I on.");
            MTMagiaPlugin.Mk1DisrupcionEspera = cfg.Bind(Seccion, "DisruptionCooldown", 1.5f,
                "Mk-I Shield: seconds between magic disruptions (cancel a projectile).");
            // Cooldowns above 2 s reset to 1.5 s.
            if (MTMagiaPlugin.Mk1DisrupcionEspera.Value > 2f) MTMagiaPlugin.Mk1DisrupcionEspera.Value = 1.5f;
            MTMagiaPlugin.Mk1DisrupcionMana = cfg.Bind(Seccion, "DisruptionMana", 5f,
                "Mk-I Shield: mana each passive disruption costs.");
            // Costs above 10 mana reset to 5.
            if (MTMagiaPlugin.Mk1DisrupcionMana.Value > 10f) MTMagiaPlugin.Mk1DisrupcionMana.Value = 5f;
            MTMagiaPlugin.Mk1DisrupcionDesgaste = cfg.Bind(Seccion, "DisruptionWear", 0.01f,
                "Mk-I Shield: fraction of max durability lost per disruption.");
            // More than 2 % of max durability per disruption resets to 1 %.
            if (MTMagiaPlugin.Mk1DisrupcionDesgaste.Value > 0.02f) MTMagiaPlugin.Mk1DisrupcionDesgaste.Value = 0.01f;

            MTMagiaPlugin.Mk1Durabilidad = cfg.Bind(Seccion, "Durability", 3500f,
                "Durability of the Mk-I Magic Armor (repaired for free at the forge).");
            // Durability below 3000 resets to 3500.
            if (MTMagiaPlugin.Mk1Durabilidad.Value < 3000f) MTMagiaPlugin.Mk1Durabilidad.Value = 3500f;
            MTMagiaPlugin.Mk1DesgasteSegundo = cfg.Bind(Seccion, "WearPerSecond", 0f,
                "Durability the Mk-I loses per second while on (0 = disabled, only wears down from combat damage).");
            // Anything up to and including 0.67, negatives too, becomes 0, which turns per-second
            // wear off. For example, 0.5 becomes 0, while 1 is kept.
            if (MTMagiaPlugin.Mk1DesgasteSegundo.Value <= 0.67f)
                MTMagiaPlugin.Mk1DesgasteSegundo.Value = 0f;

            MTMagiaPlugin.Mk1CanonDurabilidad = cfg.Bind(Seccion, "CannonDurability", 1500f,
                "Durability of the Mk-I Cannon (repaired for free at the forge).");
            // Cannon durability below 1200 resets to 1500.
            if (MTMagiaPlugin.Mk1CanonDurabilidad.Value < 1200f) MTMagiaPlugin.Mk1CanonDurabilidad.Value = 1500f;
            MTMagiaPlugin.Mk1CanonDesgaste = cfg.Bind(Seccion, "CannonWearPerShot", 3f,
                "Durability the Mk-I Cannon loses per firing cycle (extra barrels increase wear).");
            // Values of 0.1 or less, including 0 and negatives, become 3, so every firing cycle
            // causes some wear.
            if (MTMagiaPlugin.Mk1CanonDesgaste.Value <= 0.1f) MTMagiaPlugin.Mk1CanonDesgaste.Value = 3f;
            MTMagiaPlugin.Mk1CanonVolumen = cfg.Bind(Seccion, "CannonSound", true,
                "Mk-I Cannon firing sound (reuses one from the game).");

            MTMagiaPlugin.Mk1Camara = cfg.Bind(Seccion, "Camera", 1.45f,
                "With the Mk-I on, the camera rises and pulls back by this (the character is bigger and blocked the aim).");
            MTMagiaPlugin.Mk1CaidaMinima = cfg.Bind(Seccion, "MinFall", 2.5f,
                "Fall height (m) from which the camera shakes and some dust appears on landing, with or without armor (with the Mk-I, also a heavy sound and a hit to enemies). A normal jump does not.");
            MTMagiaPlugin.Mk1TemblorPaso = cfg.Bind(Seccion, "StepShake", 0.8f,
                "Camera shake strength on each step with the Mk-I (0 = none). Console: mt_mk1_shake <step> [fall].");
            MTMagiaPlugin.Mk1TemblorCaida = cfg.Bind(Seccion, "FallShake", 0.4f,
                "Shake strength on landing, per unit of impact (0 = none).");
            MTMagiaPlugin.Mk1Temblor = cfg.Bind(Seccion, "FootstepsShake", true,
                "Each step shakes the camera and raises dust; on landing, a strong hit.");
            MTMagiaPlugin.Mk1VelocidadBala = cfg.Bind(Seccion, "BulletSpeed", 75f,
                "Speed (m/s) of Mk-I Cannon bullets (they fly straight, no gravity).");
            // Speeds below 65 m/s reset to 75.
            if (MTMagiaPlugin.Mk1VelocidadBala.Value < 65f) MTMagiaPlugin.Mk1VelocidadBala.Value = 75f;
            MTMagiaPlugin.Mk1TamanoBala = cfg.Bind(Seccion, "BulletSize", 0.75f,
                "Size of Mk-I Cannon bullets (1 = like the Stone Bullet).");
            MTMagiaPlugin.Mk1EscudoGiro = cfg.Bind(Seccion, "ShieldRotation",
                new Vector3(0f, -90f, 0f), "Shield rotation on the forearm (degrees X, Y, Z). Y rotates around the arm.");
            MTMagiaPlugin.Mk1EscudoPos = cfg.Bind(Seccion, "ShieldPosition",
                new Vector3(-0.12f, 0.35f, 0f), "Shield offset (m): X out from the arm, Y toward the elbow, Z forward.");
            MTMagiaPlugin.Mk1EscudoEscala = cfg.Bind(Seccion, "ShieldScale", 0.85f, "Shield size.");

            MTMagiaPlugin.Mk1CanonGiro = cfg.Bind(Seccion, "CannonRotation",
                new Vector3(0f, 0f, 0f), "Cannon rotation on the forearm (degrees X, Y, Z).");
            MTMagiaPlugin.Mk1CanonPos = cfg.Bind(Seccion, "CannonPosition",
                new Vector3(0.1f, 0.05f, 0f), "Cannon offset (m): X out from the arm, Y toward the elbow, Z forward.");
            MTMagiaPlugin.Mk1CanonEscala = cfg.Bind(Seccion, "CannonSize", 1f, "Size of the Mk-I Cannon on the forearm.");
            // Only exactly 1.25 is changed, to 1.
            if (Mathf.Approximately(MTMagiaPlugin.Mk1CanonEscala.Value, 1.25f)) MTMagiaPlugin.Mk1CanonEscala.Value = 1f;

            MTMagiaPlugin.Mk1Armadura = cfg.Bind(Seccion, "Armor", 52f,
                "Base armor of the Mk-I (+4 per upgrade level).");
            MTMagiaPlugin.Mk1ManaSegundo = cfg.Bind(Seccion, "ManaPerSecond", 0.5f,
                "Mana the Mk-I spends every second while worn.");
            // Drains above 1 mana per second reset to 0.5.
            if (MTMagiaPlugin.Mk1ManaSegundo.Value > 1f) MTMagiaPlugin.Mk1ManaSegundo.Value = 0.5f;
            MTMagiaPlugin.Mk1Reduccion = cfg.Bind(Seccion, "DamageReduction", 0.25f,
                "With mana: physical damage taken is reduced by this (0.25 = −25 %), on top of armor.");
            MTMagiaPlugin.Mk1ManaDisparo = cfg.Bind(Seccion, "ManaPerShot", 4f,
                "Mana per Mk-I Cannon bullet.");
            MTMagiaPlugin.Mk1BloqueoEscudo = cfg.Bind(Seccion, "ShieldBlock", 100f,
                "Block power of the Mk-I Shield (+8 per upgrade).");
            MTMagiaPlugin.Mk1DanoBala = cfg.Bind(Seccion, "BulletDamage", 130f,
                "Base damage per Mk-I Cannon bullet (+20 per upgrade, +1 % per elemental magic level).");
            // Base damage below 110 resets to 130.
            if (MTMagiaPlugin.Mk1DanoBala.Value < 110f) MTMagiaPlugin.Mk1DanoBala.Value = 130f;
            // The last entry bound, with no check on its value.
            MTMagiaPlugin.Mk1Escala = cfg.Bind(Seccion, "Scale", 1f, "Size of the Mk-I plates; 1 fits their joints to the player's skeleton.");
        }
    }
}
