using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Diario;

namespace PRIRONOR.Magia
{
    public static class ExpulsionMk
    {
        private const string Clave = "MT_ExpulsionMk";
        /// <summary>
        /// Same name as Clave: the saved flag and the status effect share one identifier.
        /// </summary>
        private static readonly int HashSE = "MT_ExpulsionMk".GetStableHashCode();

        private static float _tiempoPulsado;

        public static bool Activa(Player p)
        {
            // Only the exact value "1" counts as on; a missing key or "0" is off.
            return p != null && p.m_customData.TryGetValue(Clave, out string v) && v == "1";
        }

        public static void Tick(Player p, bool puesta)
        {
            if (p == null) return;

            KeyCode tecla = MTMagiaPlugin.ExpulsionTecla.Value;

            if (puesta && EntradaJuego.Libre(p) && tecla != KeyCode.None)
            {
                // && binds tighter than ||, so this reads (ZInput present && ZInput key) || Unity
                // key. The Unity input is checked even when ZInput exists.
                bool pulsada = ZInput.instance != null && ZInput.GetKeyDown(tecla, false)
                    || Input.GetKeyDown(tecla);
                bool mantenida = ZInput.instance != null && ZInput.GetKey(tecla, false)
                    || Input.GetKey(tecla);

                if (pulsada)
                {
                    // A tap toggles the setting at once. Holding past 0.65 s then also ejects, so
                    // a long press both toggles the setting and ejects.
                    _tiempoPulsado = Time.time;
                    bool nuevo = !Activa(p);
                    p.m_customData[Clave] = nuevo ? "1" : "0";
                    p.Message(MessageHud.MessageType.TopLeft,
                        Tr.Get(nuevo ? "magia_mk_eject_on" : "magia_mk_eject_off"));
                }
                else if (mantenida && _tiempoPulsado > 0f && Time.time - _tiempoPulsado > 0.65f)
                {
                    // Mantenida 0,65 s: eyección manual.
                    _tiempoPulsado = 0f;
                    EyectarManual(p);
                    // Returning here skips the status-effect sync for this tick. It catches up on
                    // the next call.
                    return;
                }
            }
            else
            {
                // Any frame where input is not free, or the armour is off, clears the press time.
                // A hold started earlier cannot fire an ejection once input is free again.
                _tiempoPulsado = 0f;
            }

            var se = p.GetSEMan();
            if (se == null) return;

            // The effect follows both the armour being worn and the stored flag. It is only added
            // or removed when its presence differs, so it is not restarted every tick.
            bool encender = puesta && Activa(p);
            if (encender && !se.HaveStatusEffect(HashSE))
                se.AddStatusEffect(HashSE, true);
            else if (!encender && se.HaveStatusEffect(HashSE))
                se.RemoveStatusEffect(HashSE, true);
        }

        public static void EyectarManual(Player p)
        {
            var casco = ArmaduraMk1.Slot(p, "m_chestItem");
            if (casco != null) p.UnequipItem(casco);
            AlRomperse(p);
        }

        /// Expulsión: 8 m/s en horizontal hacia delante y un fuerte impulso hacia arriba.
        public static void AlRomperse(Player p)
        {
            Vector3 atras = p.transform.forward;
            atras.y = 0f;
            // y is zeroed but not renormalised, so a level forward gives 8 m/s horizontally. The
            // vertical 22 never depends on where the player looks.
            p.ForceJump(new Vector3(atras.x * 8f, 22f, atras.z * 8f), false);

            var se0 = p.GetSEMan();
            if (se0 != null)
            {
                // Se repone el impulso de viento para que su duración empiece de nuevo.
                int hash = "MT_ImpulsoViento".GetStableHashCode();
                // Removing before adding restarts the effect's duration instead of leaving a
                // running one in place.
                se0.RemoveStatusEffect(hash, true);
                se0.AddStatusEffect(hash, true);
            }
            WindImpulseVfx.Spawn(p, Vector3.up, false);

            p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk_eject_fired"));
        }
    }

    /// El escudo y el cañón Mk-I sólo se equipan llevando la armadura puesta.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class Mk1SoloConArmaduraPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            var p = __instance as Player;
            if (p == null || __0 == null) return true;
            if (!ArmaduraMk1.Is(__0, "MT_EscudoMk1")
                && !ArmaduraMk1.Is(__0, "MT_CanonMk1")) return true;
            if (ArmaduraMk1.Worn(p)) return true;
            // Equipping is refused for any player; only the local player sees the message.
            if (p == Player.m_localPlayer) p.Message(MessageHud.MessageType.Center, Tr.Get("magia_too_heavy_need_mk_i"));
            return false;
        }
    }

    /// Se quitó la armadura: el escudo y el cañón Mk-I se desequipan también.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class Mk1QuitarConArmaduraPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData __0)
        {
            var p = __instance as Player;
            // This acts only when the removed item is Mk1 or Mk2 armour and no armour remains
            // worn.
            if (p == null || ((!ArmaduraMk1.Is(__0, "MT_ArmaduraMk1") && !ArmaduraMk1.Is(__0, "MT_ArmaduraMk2")) || ArmaduraMk1.Worn(p))) return;
            // ToList takes a copy, because unequipping changes the equipped set during the loop.
            foreach (var w in p.GetInventory().GetEquippedItems().ToList())
                if (ArmaduraMk1.Is(w, "MT_EscudoMk1") || ArmaduraMk1.Is(w, "MT_CanonMk1"))
                    p.UnequipItem(w, false);
        }
    }

    /// Con el cañón en la mano no se hace el ataque normal del arma.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class Mk1CanonSinAtaquePatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !ArmaduraMk1.HoldsCanon((Player)(object)__instance)) return true;
            // Skipping StartAttack with false reports that no attack started.
            __result = false;
            return false;
        }
    }

    /// El cañón Mk-I: dispara balas que cuestan eitr y gastan el arma; lleva además un indicador de calor.
    public static class Mk1Canon
    {
        public const int CanonesMax = 4;

        public static int Canones(ItemDrop.ItemData weapon)
        {
            // A missing weapon counts as one barrel, and quality is clamped to 1..4.
            return weapon == null ? 1 : Mathf.Clamp(weapon.m_quality, 1, CanonesMax);
        }

        /// Cada cañón de más añade la mitad del coste.
        private static float Recargo(int canones)
        {
            // 4 barrels give 1 + 0.5 × 3 = 2.5 times the base.
            return 1f + 0.5f * (canones - 1);
        }

        /// El eco: se busca UNA vez un prefab de sonido ya cargado en el juego
        /// (`sfx_*`) que suene a lo mismo que este disparo y se reutiliza.
        private static GameObject _sfx;
        private static bool _buscado;
        private static void Sonido(Vector3 pos)
        {
            if (!MTMagiaPlugin.Mk1CanonVolumen.Value) return;
            // The flag is set before searching, so the search runs once even when nothing matches.
            // It waits while ZNetScene is not ready.
            if (!_buscado && ZNetScene.instance != null)
            {
                _buscado = true;
                var nombres = new List<string>();
                foreach (var gp in ZNetScene.instance.m_prefabs)
                    if (gp != null && gp.name.StartsWith("sfx_")) nombres.Add(gp.name);
                // El primero que encaje.
                string elegido = null;
                // Rules are tried in order and every term of a rule must appear in the lowercase
                // name. Among names matching the same rule, the first in m_prefabs wins.
                string[][] reglas =
                {
                    new[] { "arbalest", "fire" },
                    new[] { "crossbow", "fire" },
                    new[] { "ballista", "fire" },
                    new[] { "ballista" },
                    new[] { "arbalest" },
                    new[] { "catapult" },
                    new[] { "bow", "fire" }
                };
                foreach (var regla in reglas)
                {
                    elegido = nombres.FirstOrDefault(
                        n => regla.All(t => n.ToLowerInvariant().Contains(t)));
                    if (elegido != null) break;
                }

                _sfx = elegido != null ? ZNetScene.instance.GetPrefab(elegido) : null;
                MTMagiaPlugin.Log.LogInfo(
                    $"Mk-I: sonido del cañón reutilizado «{elegido ?? "ninguno"}»");
            }

            if (_sfx != null) UnityEngine.Object.Instantiate(_sfx, pos, Quaternion.identity);
        }

        // El calor se enfría a razón constante.
        private static float _calor;
        /// <summary>
        /// -1 marks the clock as unset. -99 for the last shot means the first cooling check is not
        /// held back by the pause.
        /// </summary>
        private static float _calorT = -1f;
        private static float _ultimoDisparo = -99f;
        private const float PausaAntesDeEnfriar = 0.3f;

        /// Se enfría a lo largo de las rafagas y del tiempo muerto, en pasos
        /// pequeños, en vez de bajar de golpe con cada disparo.
        private static void Enfriar()
        {
            float ahora = Time.time;
            if (_calorT < 0f) _calorT = ahora;
            // No se enfría hasta pasado un instante tras el último tiro.
            // Si ya está rojo la rutina de recuperación manda sola.
            float desde = _recalentado ? _calorT : Mathf.Max(_calorT, _ultimoDisparo + PausaAntesDeEnfriar);
            float dt = ahora - desde;
            _calorT = ahora;
            // _calorT is updated before this early return, so time spent at zero heat is not
            // banked for later.
            if (dt <= 0f || _calor <= 0f) return;
            // Full heat drains in Mk1CalorEspera seconds, with a floor of 0.5 s. With 4, heat 1
            // reaches 0 after 4 s.
            _calor = Mathf.Max(0f, _calor
                - dt / Mathf.Max(0.5f, MTMagiaPlugin.Mk1CalorEspera.Value));
            // The overheat lock only clears once heat is back to exactly 0.
            if (_calor <= 0f) _recalentado = false;
        }

        /// Está recalentado: no hay disparo posible hasta enfriarse del todo.
        private static bool _recalentado;

        /// Lo que tiene ahora el arma, para pintarlo en el indicador que la usa.
        public static float Nivel()
        {
            Enfriar();
            return _calor;
        }

        public static bool Recalentado
        {
            get { Enfriar(); return _recalentado; }
        }

        /// Reparación por baja, en fracción de la durabilidad máxima.
        private const float ReparaPorBaja = 0.001f;

        /// Reparación extra por cada nivel de estrella de la baja.
        private const float ReparaPorEstrella = 0.0005f;

        /// El cañón al que se apunta el crédito de reparación; si cambia, empieza uno nuevo.
        private static ItemDrop.ItemData _canonCuidado;

        private static float _creditoCanon;

        private static bool _escuchando;
        internal static void EscucharBajas()
        {
            // Subscribing once keeps repeat calls from adding the handler twice.
            if (_escuchando) return; _escuchando = true;
            PRIRONOR.Core.Especialidades.Gremio.AlVencer += delegate(Player p, PRIRONOR.Core.Especialidades.BajaGremio baja)
            {
                if (p == null || baja.PorCompanero || !ArmaduraMk1.HoldsCanon(p)) return;
                var arm = ArmaduraMk1.Slot(p, "m_rightItem");
                // Only the cannon the credit was built on is repaired.
                if (arm == null || arm != _canonCuidado) return;
                // A boss asks for 0.5% of max. Otherwise it is 0.1% plus 0.05% per star above 1. A
                // level 3 kill on a 200-durability cannon asks for 200 × 0.002 = 0.4.
                float max = arm.GetMaxDurability(), quiere = baja.Jefe ? 0.005f : ReparaPorBaja + ReparaPorEstrella * Mathf.Max(0, baja.Nivel - 1);
                float dado = DesgasteArmaRules.Reparacion(max * quiere, _creditoCanon);
                _creditoCanon -= dado;
                // Repair never raises durability above the maximum.
                arm.m_durability = Mathf.Min(max, arm.m_durability + dado);
            };
        }

        /// Suma el calor de un disparo; al llegar al tope queda recalentado.
        public static bool Calor(Player p)
        {
            Enfriar();
            if (_recalentado) return false;
            _ultimoDisparo = Time.time;
            // Each shot adds 1/Mk1CalorBalas. With 4, every shot adds 0.25, and a fourth shot
            // without cooling reaches 1 and returns false, so that shot is refused too.
            _calor = Mathf.Min(1f, _calor + 1f / Mathf.Max(1f, MTMagiaPlugin.Mk1CalorBalas.Value));
            if (_calor < 1f) return true;
            _recalentado = true;
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_mk1_cannon_overheat"));
            Fx.Visual("vfx_smelter_add", p.GetCenterPoint() + p.transform.right * 0.5f, 0.6f);
            Cronica.AnotarUnaVez(p, "mk1_calor", "cronica_mk1_overheat");
            return false;
        }

        public static void Disparar(Player p, Vector3 muzzle, Vector3 dir)
        {
            var weapon = ArmaduraMk1.Slot(p, "m_rightItem");
            int canones = Canones(weapon);

            float coste = MTMagiaPlugin.Mk1ManaDisparo.Value * ArmaduraMk1.FactorMana(p)
                        * Recargo(canones);

            // Cañón quemado: no dispara.
            if (weapon != null && weapon.m_durability <= 0f)
            {
                p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk_i_cannon_burnt_out"));
                return;
            }
            if (p.GetEitr() < coste)
            {
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_no_mana_cannon"));
                return;
            }
            p.UseEitr(coste);
            Sonido(muzzle);

            // Desgaste del cañón por disparo; lo gastado queda como crédito de reparación.
            if (weapon != null)
            {
                // The repair credit restarts when a different cannon is fired or the cannon is at
                // full durability. Kills then only repair wear done since.
                if (weapon != _canonCuidado || weapon.m_durability >= weapon.GetMaxDurability()) { _canonCuidado = weapon; _creditoCanon = 0f; }
                // Wear is capped at the remaining durability so it never goes below 0. A negative
                // config value counts as 0, and extra barrels scale wear like cost.
                float gasto = Mathf.Min(weapon.m_durability,
                    Mathf.Max(0f, MTMagiaPlugin.Mk1CanonDesgaste.Value) * Recargo(canones));
                weapon.m_durability -= gasto;
                _creditoCanon += DesgasteArmaRules.Credito(gasto);
                if (weapon.m_durability <= 0f)
                    p.Message(MessageHud.MessageType.Center, Tr.Get("magia_mk_i_cannon_has_burnt"));
            }
            float dano = weapon != null ? weapon.GetDamage().GetTotalDamage()
                                        : MTMagiaPlugin.Mk1DanoBala.Value;
                            // Un cañón con poco daño sube al mínimo propio de la bala.
            if (dano < 100f) dano = Mathf.Max(dano, MTMagiaPlugin.Mk1DanoBala.Value);
            // Elemental Magic level 50 gives ×1.5.
            float bruto = dano * (1f + p.GetSkillLevel(Skills.SkillType.ElementalMagic) / 100f)
                               * PRIRONOR.Mk.MkConfig.MultiplicadorDanoCanon.Value;
            // The parts sum to 1.25 × bruto, and every barrel's bullet carries the full amount.
            var danos = new HitData.DamageTypes
            {
                m_blunt = bruto * 0.5f,
                m_pierce = bruto * 0.5f,
                m_fire = bruto * 0.25f
            };

            // Fuerza el calor de los proyectiles mientras se disparan.
            Fx.HeatOverride = 1f;
            try
            {
                // Eje lateral para separar las bocas de los cañones.
                Vector3 lado = Vector3.Cross(Vector3.up, dir);
                // When aiming nearly straight up or down the cross product is almost zero, so the
                // player's right is used instead.
                lado = lado.sqrMagnitude > 0.001f ? lado.normalized : p.transform.right;

                for (int i = 0; i < canones; i++)
                {
                    // With 4 barrels pos is -1.5, -0.5, 0.5, 1.5, giving yaws of -3°, -1°, 1°, 3°
                    // and offsets of -0.375 to 0.375 m. With 1 barrel pos is 0.
                    float pos = i - (canones - 1) * 0.5f;        // …-1.5 … .5 … 1.5…
                    // Abanico leve: cada cañón se abre 2° respecto al de al lado.
                    Vector3 d = Quaternion.AngleAxis(pos * 2.0f, Vector3.up) * dir;
                    Fx.Projectile(p, "MT_BalaPiedra", d, MTMagiaPlugin.Mk1VelocidadBala.Value,
                        danos, Skills.SkillType.ElementalMagic, 25f,
                        // hacia la derecha, separados entre sí
                        muzzle + lado * (pos * 0.25f),
                        null, MTMagiaPlugin.Mk1TamanoBala.Value, 0f, 1f, false, false);
                }
            }
            finally { Fx.HeatOverride = null; }

            p.RaiseSkill(Skills.SkillType.ElementalMagic, 0.1f);
        }
    }

    /// Sesiones diarias del Mk-I: se enciende una vez por día de juego.
    public static class Mk1Diaria
    {
        private const string SesionKey = "PRIRONOR.Magia.Mk1.Sesion";
        private const string UsadaKey = "PRIRONOR.Magia.Mk1.Usada";

        /// <summary>
        /// Without EnvMan the day is 0.
        /// </summary>
        private static int Hoy => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        private static bool Dia(Player p, string key, out int dia)
        {
            dia = -1;
            // dia stays -1 when the key is missing. A value that does not parse returns false.
            return p.m_customData.TryGetValue(key, out string v)
                && int.TryParse(v, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out dia);
        }

        public static bool EnSesion(Player p)
        {
            return p != null && p.m_customData.ContainsKey(SesionKey);
        }

        /// Al cambiar de mundo se anula el cierre y la sesión abierta pasa al día de hoy.
        private static void RevisarMundo(Player p)
        {
            if (!Mundo.Cambio(p, "PRIRONOR.Magia.Mk1Diaria.Mundo")) return;
            p.m_customData.Remove(UsadaKey);
            // The open session is moved to today's day, so a day count from the other world is not
            // kept.
            if (EnSesion(p)) p.m_customData[SesionKey] = Hoy.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool UsadaHoy(Player p)
        {
            if (p == null) return false;
            RevisarMundo(p);
            // Locked only with no session open and a close day at or after today.
            return !EnSesion(p) && Dia(p, UsadaKey, out int d) && d >= Hoy;
        }

        /// Intentar encenderlo: abre o cierra la sesión del día. Sólo prende la
        /// armadura una vez por día in-game; re-encender la misma sesión no cuesta
        /// nada y el cierre deja la puerta cerrada hasta el día siguiente.
        public static bool PuedeEncender(Player p)
        {
            if (p == null) return false;
            RevisarMundo(p);
            if (EnSesion(p)) return true;
            if (UsadaHoy(p)) return false;
            p.m_customData[SesionKey] = Hoy.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        public static void Reiniciar(Player p)
        {
            if (p == null) return;
            p.m_customData.Remove(UsadaKey);   // el cierre que tocaba, anulado
        }

        /// Apagarlo: cierra la sesión y deja la puerta cerrada hasta el día siguiente.
        public static void Terminar(Player p)
        {
            if (p == null) return;
            RevisarMundo(p);
            if (!EnSesion(p)) return;
            // An unreadable session day falls back to today.
            int dia = Dia(p, SesionKey, out int d) ? d : Hoy;
            p.m_customData.Remove(SesionKey);
            // The lock stores the day the session opened, not the day it closed. A session opened
            // on day 5 and closed on day 6 records 5, so on day 6 the check 5 >= 6 fails and the
            // armour can be turned on again that same day.
            p.m_customData[UsadaKey] = dia.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// Defensa del conjunto Mk-I con poder: reduce el daño recibido y desgasta el peto.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class Mk1DefensaPatch
    {
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Con otro prefijo por delante, el daño puede estar cancelado (`__runOriginal
            // = false`); entonces no se mitiga.
            if (!__runOriginal) return;
            // `hit` puede llegar nulo.
            if (hit == null || __instance != Player.m_localPlayer || !ArmaduraMk1.Powered) return;

            // The reduction is capped at 70%. Reduccion 0.5 at Fuerza 1 gives ×0.5.
            float factor = Mathf.Clamp(1f - MTMagiaPlugin.Mk1Reduccion.Value * ArmaduraMk1.Fuerza((Player)(object)__instance), 0.3f, 1f);
            var vd = ArmaduraMk1.Actual((Player)(object)__instance);
            // A negative value in the variant means unset and falls back to the general factor.
            float fisico = vd != null && vd.ReduccionFisica >= 0f ? Mathf.Clamp(1f - vd.ReduccionFisica, 0.3f, 1f) : factor;
            if (vd != null && vd.ReduccionMagica >= 0f) factor = Mathf.Clamp(1f - vd.ReduccionMagica, 0.3f, 1f);
            hit.m_damage.m_blunt *= fisico;
            hit.m_damage.m_slash *= fisico;
            hit.m_damage.m_pierce *= fisico;
            hit.m_damage.m_fire *= factor;
            hit.m_damage.m_frost *= factor;
            hit.m_damage.m_lightning *= factor;
            hit.m_damage.m_poison *= factor;
            hit.m_damage.m_spirit *= factor;
            // El frío se reduce además a la mitad.
            hit.m_damage.m_frost *= 0.5f;
            // Stagger is halved independently of the damage factors.
            hit.m_staggerMultiplier *= 0.5f;

            var casco0 = ArmaduraMk1.Slot((Player)(object)__instance, "m_chestItem");
            if (casco0 != null)
            {
                float w = vd == VarianteMk.Mk2 ? MTMagiaPlugin.Mk1DesgasteGolpe.Value * 0.7f : MTMagiaPlugin.Mk1DesgasteGolpe.Value;
                // This runs after Mk1DisrupcionPatch, which has High priority, so a hit already
                // zeroed by the shield still wears the chest piece by the 0.5 floor. The wear is
                // taken from the damage left after the reductions above, and Mk2 wears at 70% of
                // the configured rate.
                casco0.m_durability = Mathf.Max(0f,
                    casco0.m_durability - Mathf.Max(0.5f, hit.GetTotalDamage() * w));
            }
        }
    }

    /// Con la armadura Mk-I puesta no se esquiva.
    [HarmonyPatch(typeof(Player), nameof(Player.Dodge))]
    public static class Mk1SinEsquivaPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Returning false skips the dodge only for the local player wearing the armour.
            return __instance != Player.m_localPlayer || !ArmaduraMk1.Worn(__instance);
        }
    }

    /// Impulso al saltar llevando la armadura: salto reforzado y efecto de viento.
    [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
    public static class Mk1SaltoPatch
    {
        private static void Prefix(Character __instance, out bool __state)
        {
            // Ground and swimming are read before Jump runs, because after the jump the character
            // may no longer count as grounded.
            __state = __instance == Player.m_localPlayer && __instance.IsOnGround()
                && !__instance.IsSwimming();
        }

        private static void Postfix(Character __instance, bool __state)
        {
            if (!__state || !ArmaduraMk1.Worn(__instance as Player)) return;
            ArmaduraMk1Ctrl.Saltando = true;
            var rb = Campos.Cuerpo.Invoke(__instance);
            // Only upward velocity is scaled. Without power the factor 0.6 shortens the jump.
            if (rb == null || rb.linearVelocity.y <= 0f) return;
            var vd = ArmaduraMk1.Actual(__instance as Player);
            float f = ArmaduraMk1.Powered
                      ? (vd != null && vd.Salto >= 0f ? vd.Salto : ArmaduraMk1.Mult(__instance as Player, MTMagiaPlugin.Mk1Salto.Value))
                      : 0.6f;
            rb.linearVelocity = new Vector3(rb.linearVelocity.x,
                rb.linearVelocity.y * f, rb.linearVelocity.z);
            WindImpulseVfx.Spawn(__instance as Player, Vector3.up, false);
        }
    }

    /// Velocidad de carrera con la armadura.
    [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
    public static class Mk1VelocidadPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer || !ArmaduraMk1.Worn(__instance)) return;
            var vd = ArmaduraMk1.Actual(__instance);
            float f = vd != null && vd.Carrera >= 0f ? vd.Carrera : ArmaduraMk1.Mult(__instance, MTMagiaPlugin.Mk1Carrera.Value);
            // Armour without power slows running to 85%.
            __result *= ArmaduraMk1.Powered ? f : 0.85f;
        }
    }

    /// Velocidad al trotar con la armadura.
    [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
    public static class Mk1TrotePatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer || !ArmaduraMk1.Worn(__instance)) return;
            var vd = ArmaduraMk1.Actual(__instance);
            float f = vd != null && vd.Trote >= 0f ? vd.Trote : 1.1f;
            __result *= ArmaduraMk1.Powered ? f : 0.85f;
        }
    }

    /// Vida extra por cada pieza de la armadura con poder.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    [HarmonyPriority(Priority.Low)]
    public static class Mk1VidaPatch
    {
        /// <summary>
        /// With low priority this postfix runs after others, so the per-piece health is added last.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (__instance != Player.m_localPlayer || !ArmaduraMk1.Powered) return;
            var vd = ArmaduraMk1.Actual(__instance);
            float f = vd != null && vd.VidaPorPieza >= 0f ? vd.VidaPorPieza : MTMagiaPlugin.Mk1VidaPorPieza.Value * ArmaduraMk1.Fuerza(__instance);
            hp += f * ArmaduraMk1.Piezas_(__instance);
        }
    }

    /// Armadura Mk-I con poder: el jugador local golpea más por cada pieza (daño que origina, no el entrante).
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Mk1DanoPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var local = Player.m_localPlayer;
            // Only hits the local player deals to someone else are boosted.
            if (local == null || hit == null || __instance == local
                || hit.GetAttacker() != local || !ArmaduraMk1.Powered) return;
            var vd = ArmaduraMk1.Actual(local);
            float pad = vd != null && vd.DanoPorPieza >= 0f ? vd.DanoPorPieza : MTMagiaPlugin.Mk1MasDano.Value * ArmaduraMk1.Fuerza(local);
            // pad 0.05 with 3 pieces multiplies all damage by 1.15.
            hit.m_damage.Modify(1f + pad * ArmaduraMk1.Piezas_(local));
        }
    }

    /// Disrupción mágica del escudo Mk-I.
    /// - Con el escudo alzado se anula todo lo mágico y sus efectos; un golpe a distancia
    ///   o sin daño físico se para entero, y el atacante no jugador sale empujado.
    /// - Con el escudo abajo, lo mágico se queda en una cuarta parte y sin efectos; un golpe
    ///   a distancia se para entero pagando eitr, con espera entre paradas.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    [HarmonyPriority(Priority.High)]
    public static class Mk1DisrupcionPatch
    {
        /// EfectosMagicosDisipables: los estados que el escudo alzado quita al portador.
        private static readonly int[] EfectosMagicosDisipables = new[]
        {
            "Burning".GetStableHashCode(),
            "Frost".GetStableHashCode(),
            "Poison".GetStableHashCode(),
            "Tared".GetStableHashCode(),
            "Lightning".GetStableHashCode(),
            "Smoked".GetStableHashCode(),
            "MT_Lento".GetStableHashCode(),
            "MT_Paralisis".GetStableHashCode()
        };

        /// <summary>
        /// 0 lets the first ranged parry happen at once.
        /// </summary>
        private static float _listo;

        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal) return;
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || hit == null || p.IsDead()) return;
            var escudo = ArmaduraMk1.Slot(p, "m_leftItem");
            if (!ArmaduraMk1.Is(escudo, "MT_EscudoMk1") || escudo.m_durability <= 0f) return;

            float parte = hit.m_damage.m_fire + hit.m_damage.m_frost
                        + hit.m_damage.m_lightning + hit.m_damage.m_poison + hit.m_damage.m_spirit;
            bool magico = parte > 0.01f;
            // This branch runs while the player is blocking.
            bool escudoBajo = p.IsBlocking();
            bool areMagica = hit.m_ranged;
            if (escudoBajo)
            {
                // Escudo alzado: se anula todo lo mágico y sus efectos.
                hit.m_damage.m_fire = 0f;
                hit.m_damage.m_frost = 0f;
                hit.m_damage.m_lightning = 0f;
                hit.m_damage.m_poison = 0f;
                hit.m_damage.m_spirit = 0f;
                hit.m_statusEffectHash = 0;
                // A ranged hit, or one with no physical damage left, is cancelled entirely, push
                // and stagger included.
                if (areMagica || hit.GetTotalPhysicalDamage() <= 0.01f)
                {
                    hit.m_damage.Modify(0f);
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                }
                var se0 = p.GetSEMan();
                if (se0 != null)
                    foreach (int efecto in EfectosMagicosDisipables)
                        if (se0.HaveStatusEffect(efecto))
                            se0.RemoveStatusEffect(efecto, true);
                var att = hit.GetAttacker();
                if (att != null && !att.IsPlayer())
                {
                    att.Stagger(p.transform.forward);
                    var arb = Campos.Cuerpo.Invoke(att);
                    if (arb != null)
                        arb.AddForce(p.transform.forward * 12f, ForceMode.Impulse);
                }
                // A fixed 0.5 wear is taken per hit met while blocking.
                escudo.m_durability = Mathf.Max(0f, escudo.m_durability - 0.5f);
                // A zero point counts as unset and falls back to a spot in front of the player.
                Vector3 puntoB = hit.m_point != default(Vector3) ? hit.m_point
                    : p.GetCenterPoint() + p.transform.forward * 0.7f;
                Fx.Visual("fx_StaffShield_Hit", puntoB, 1.4f);
                Particulas.Spawn(puntoB, new Particulas.Config
                {
                    ColorA = new Color(0.45f, 0.85f, 1.0f, 0.95f),
                    ColorB = new Color(0.85f, 0.6f, 1.0f, 0.85f),
                    LifeMin = 0.4f, LifeMax = 0.8f, SpeedMin = 2f, SpeedMax = 5f,
                    SizeMin = 0.06f, SizeMax = 0.16f, Radius = 0.3f,
                    Additive = true, Burst = 70, Grow = 0.25f
                }, null);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_magic_disruption"));
                return;
            }
            if (magico)
            {
                // When not blocking, status effects are dropped and magic keeps a quarter.
                hit.m_statusEffectHash = 0;
                hit.m_damage.m_fire *= 0.25f;
                hit.m_damage.m_frost *= 0.25f;
                hit.m_damage.m_lightning *= 0.25f;
                hit.m_damage.m_poison *= 0.25f;
                hit.m_damage.m_spirit *= 0.25f;
            }

            // Golpe a distancia: si hay eitr, el escudo lo para entero, con espera entre paradas.
            if (areMagica && Time.time >= _listo)
            {
                float coste = MTMagiaPlugin.Mk1DisrupcionMana.Value * ArmaduraMk1.FactorMana(p);
                if (p.GetEitr() >= coste)
                {
                    _listo = Time.time + MTMagiaPlugin.Mk1DisrupcionEspera.Value;
                    p.UseEitr(coste);
                    // Wear here is a fraction of max durability, not a flat amount.
                    escudo.m_durability = Mathf.Max(0f, escudo.m_durability - escudo.GetMaxDurability() * MTMagiaPlugin.Mk1DisrupcionDesgaste.Value);
                    hit.m_damage.Modify(0f);
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    Vector3 punto = hit.m_point != default(Vector3) ? hit.m_point
                        : p.GetCenterPoint();
                    Fx.Visual("fx_StaffShield_Hit", punto, 1.3f);
                    Particulas.Spawn(punto, new Particulas.Config
                    {
                        ColorA = new Color(0.45f, 0.85f, 1.0f, 0.9f),
                        ColorB = new Color(0.75f, 0.6f, 1.0f, 0.7f),
                        LifeMin = 0.3f, LifeMax = 0.7f, SpeedMin = 1.5f, SpeedMax = 4f,
                        SizeMin = 0.05f, SizeMax = 0.14f, Radius = 0.2f,
                        Additive = true, Burst = 60, Grow = 0.2f
                    }, null);
                    p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_magic_disruption"));
                }
            }
        }
    }

    /// La variante del Mk con poder cambia la velocidad de ataque.
    [HarmonyPatch(typeof(PRIRONOR.Core.Touki.VelocidadAtaque), nameof(PRIRONOR.Core.Touki.VelocidadAtaque.Factor))]
    public static class Mk2VelocidadAtaquePatch
    {
        private static void Postfix(Player p, ref float __result)
        {
            if (p == null || !ArmaduraMk1.Powered || p != Player.m_localPlayer) return;
            var vd = ArmaduraMk1.Actual(p);
            if (vd != null) __result *= vd.VelAtaque;
        }
    }
}
