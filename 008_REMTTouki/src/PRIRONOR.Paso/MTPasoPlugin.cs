/*
 * Starts the Tōki Step inside a host plugin. Iniciar binds the Step's settings on the host's
 * config file, copies values over from a leftover standalone config, registers the F input, and
 * adds the Dash controller and the speed-line components. It also registers the skill in the
 * catalogue and feeds the shared HUD. When BepInEx has loaded a plugin with the old standalone
 * GUID, Iniciar returns first, so the static entries stay null. Components that read them, such as
 * VelocidadLineas and the HUD delegate, are only added after every entry is bound.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Touki;
using PRIRONOR.Core.Habilidades;

namespace PRIRONOR.Paso
{
    public static class MTPasoPlugin
    {
        /// <summary>
        /// Doubles as the key looked up among loaded plugins and as the owner id passed to Jotunn's
        /// AddButton.
        /// </summary>
        public const string Guid = "mushokutensei.paso";
        public const string Version = "2.8.0";

        public const string ButtonName = "MT_Paso";

        public static ConfigEntry<bool> Afterimages, LineasVelocidad, SinManto;
        public static ConfigEntry<Color> AfterimageColor;
        public static ConfigEntry<float> EsperaNv4, EsperaNv10, RompeDistancia, CansancioVentana, CansancioCoste, CansancioEspera;
        public static ConfigEntry<int> CansancioMax;

        /// <summary>
        /// MT Paso vive dentro de MT Touki. Si alguien dejó el plugin viejo MT.Paso
        /// en su carpeta, esta copia no se inicia: avisa.
        /// </summary>
        public static bool PluginViejoInstalado
        {
            // PluginInfos is keyed by GUID, and this mod loads as mushokutensei.touki, so the key
            // exists only when a separate plugin declaring this GUID was loaded.
            get { return Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        /// <summary>
        /// El antiguo PasoPlugin.Awake: configuración, botón, controlador del Dash,
        /// líneas de velocidad y estado del HUD.
        /// </summary>
        public static void Iniciar(BaseUnityPlugin core)
        {
            // Returning here leaves every config entry null and adds neither component nor HUD
            // provider, so the old plugin runs alone.
            if (PluginViejoInstalado)
            {
                MTCorePlugin.Log.LogWarning(
                    "MT Paso ya va dentro de MT Touki: borra la carpeta BepInEx/plugins/MT.Paso. "
                    + "Mientras exista, se usa la vieja.");
                return;
            }

            var cfg = core.Config;
            // Local helper for float settings that only the server admin may change; SinManto and
            // CansancioMax repeat the same admin flag inline because they are not floats.
            ConfigEntry<float> Admin(string sub, string clave, float valor, string texto)
            {
                return cfg.Bind(sub, clave, valor, new ConfigDescription(texto, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }

            // Se registra el rastro del Paso como visual de red.
            RedVfx.Visual(typeof(PasoNpc), "Rastro");

            // --- visual ---
            Afterimages = cfg.Bind("Visual", "Afterimages", true, "Draw afterimage silhouettes during the Tōki Step.");
            AfterimageColor = cfg.Bind("Visual", "SilhouetteColor", new Color(0.35f, 0.75f, 1f, 0.24f),
                "Silhouette color (alpha is transparency). Blue, like the Step icon.");
            LineasVelocidad = cfg.Bind("Visual", "SpeedLines", true, "Speed lines on the character when running with the tōki mantle and during the Step.");

            // --- gameplay ---
            SinManto = cfg.Bind("Gameplay", "StepWithoutMantleAllowed", false,
                new ConfigDescription(
                    "true = without the tōki mantle on, the Dash still works at 60 % duration paying stamina. "
                    + "false (default) = no mantle, no Dash (MK-I still works).", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Solo el administrador los cambia: cooldown del Dash.
            EsperaNv4 = Admin("Cooldown", "CooldownLv4", 15f, "Seconds of cooldown after the Dash ends, at tōki Lv 4 (counts from the end of the Dash).");
            EsperaNv10 = Admin("Cooldown", "CooldownLv10", 10f, "Seconds of cooldown after the Dash ends, at tōki Lv 10 (levels in between, linear).");
            // Applies only from tōki Lv 7 and to targets within 15 m, per its description; a value
            // of 1 would leave the cooldown unchanged.
            RompeDistancia = Admin("Cooldown", "BreakDistance", 0.7f, "Tōki Lv 7+: dashing at an enemy within 15 m multiplies the cooldown by this (0.7 = −30 %).");

            // Cansancio en cadena, también solo del administrador.
            CansancioVentana = Admin("Fatigue", "Window", 30f, "A Dash within these seconds of the previous one counts as «in a row». Without dashing for this long, fatigue resets.");
            // Matches PasoRules.MultCoste, 1 + seguidos × this: one earlier Dash in the chain
            // gives ×1.5, two give ×2.
            CansancioCoste = Admin("Fatigue", "CostPerChain", 0.5f, "Extra tōki cost per Dash in a row (0.5: 2nd ×1.5, 3rd ×2).");
            // Matches PasoRules.EsperaExtra, seguidos × this: 1 → +5 s, 2 → +10 s.
            CansancioEspera = Admin("Fatigue", "CooldownPerChain", 5f, "Extra cooldown seconds per Dash in a row (5: 2nd +5 s, 3rd +10 s).");
            // 0 disables the cap because PasoRules.Agotado only tests seguidos >= max when max >
            // 0.
            CansancioMax = cfg.Bind("Fatigue", "MaxChain", 3,
                new ConfigDescription("Dashes in a row before the body gives out: no more Dash until the window passes. 0 = no limit.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Must follow all the Bind calls, since the copy reads each entry's Definition.Key and
            // writes its Value.
            MigrarCfgViejo();

            InputManager.Instance.AddButton(Guid, new ButtonConfig
            {
                Name = ButtonName,
                Key = KeyCode.F,
                ActiveInCustomGUI = false
            });

            core.gameObject.AddComponent<PasoController>();
            Catalogo.Registrar(HabilidadPaso.Instancia);
            core.gameObject.AddComponent<VelocidadLineas>();

            // El HUD común dibuja el Paso; el estado lo llena este proveedor.
            PRIRONOR.Core.Interfaz.Hud.Registrar(new PRIRONOR.Core.Interfaz.ProveedorHud
            {
                Id = "paso",
                Prioridad = 20,
                Llenar = delegate(Player p, PRIRONOR.Core.Interfaz.EstadoHud e)
                {
                    // Shown only to players who know the Step, and then only while a Dash could be
                    // paid for (mantle on, MK-I, mantle-free mode, tōki switched off) or a
                    // cooldown is still running.
                    e.PasoVisible = HabilidadPaso.Instancia.Conoce(p)
                        && (Manto.Active || Topes.Mk1(p) || SinManto.Value || ToukiRules.Apagado(p) || PasoController.Espera > 0f);
                    // When hidden, the wait is −1 and the seconds 0 rather than the controller's
                    // live values.
                    e.PasoEspera = e.PasoVisible ? PasoController.Espera : -1f;
                    e.PasoSegundos = e.PasoVisible ? PasoController.SegundosRestantes : 0f;
                    // MK-I takes precedence for the icon: the chest item's icon and the
                    // controller's MK colour replace the defaults.
                    if (e.PasoVisible && Topes.Mk1(p))
                    {
                        // El Paso abasteciéndose por el MK-I lleva el icono del pecho.
                        e.PasoIcono = Campos.Pecho(p)?.GetIcon();
                        e.PasoColor = PasoController.ColorMk;
                    }
                }
            });

            MTCorePlugin.Log.LogInfo("Paso de Tōki 2.8.0 (dentro de MT Touki)");
        }

        /// <summary>
        /// Copia los valores del .cfg del antiguo mod del Paso a la configuración
        /// nueva y lo renombra a .migrado.
        /// </summary>
        private static void MigrarCfgViejo()
        {
            string antiguo = Path.Combine(Paths.ConfigPath, "mushokutensei.paso.cfg");
            // Absent file means nothing to migrate; once renamed below, later starts skip this
            // too.
            if (!File.Exists(antiguo)) return;
            try
            {
                // Opened with saveOnInit false, so reading it does not rewrite it.
                var viejo = new ConfigFile(antiguo, false);
                // Applies the shared rename table to the old file before its keys are read under
                // the new names.
                ConfigMigracion.Migrar(viejo, ConfigNombres.Tabla);
                void Copiar<T>(ConfigEntry<T> nuevo, string seccion)
                {
                    // Binding with the new entry's current value as default means a key missing
                    // from the old file leaves the new setting as it is.
                    ConfigEntry<T> v = viejo.Bind(seccion, nuevo.Definition.Key, nuevo.Value);
                    nuevo.Value = v.Value;
                }
                Copiar<bool>(Afterimages, "Visual");
                Copiar<Color>(AfterimageColor, "Visual");
                Copiar<bool>(LineasVelocidad, "Visual");
                Copiar<bool>(SinManto, "Gameplay");
                Copiar<float>(EsperaNv4, "Cooldown");
                Copiar<float>(EsperaNv10, "Cooldown");
                Copiar<float>(RompeDistancia, "Cooldown");
                Copiar<float>(CansancioVentana, "Fatigue");
                Copiar<float>(CansancioCoste, "Fatigue");
                Copiar<float>(CansancioEspera, "Fatigue");
                Copiar<int>(CansancioMax, "Fatigue");
                // The rename makes the copy happen once; if anything above throws, the file keeps
                // its name and the copy is retried next start.
                File.Move(antiguo, antiguo + ".migrado");
                MTCorePlugin.Log.LogInfo("Configuración de MT Paso copiada a MT Touki (" + antiguo + " → .migrado).");
            }
            catch (Exception e)
            {
                // Values already copied before the failure stay in the new config.
                MTCorePlugin.Log.LogWarning("No se pudo copiar la configuración de MT Paso: " + e.Message);
            }
        }
    }
}
