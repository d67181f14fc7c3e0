/*
 * BepInEx plugin that wires up trading, haggling and the bank at load time. Awake loads
 * translations, registers the Regateo skill through Jotunn, adds the trade and bank window
 * components, and registers their open/close hooks and the shop, market and bank providers with
 * the core economy. Bank piece registration waits for the vanilla prefabs. The static skill
 * helpers do nothing until the skill has been registered.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;
using PRIRONOR.Core.Economia;
using PRIRONOR.Comercio.Mercado;

namespace PRIRONOR.Comercio
{
    /// <summary>MT Comercio: mercaderes, regateo y banco.</summary>
    [BepInPlugin(Guid, "MT Comercio", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("mushokutensei.core", "2.99.64")]
    [BepInDependency(PRIRONOR.Dialogos.MTDialogosPlugin.Guid, "1.11.0")]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    public sealed class MTComercioPlugin : BaseUnityPlugin
    {
        /// <summary>Habilidad propia: Regateo.</summary>
        public static Skills.SkillType RegateoSkill = Skills.SkillType.None; // None = sin registrar

        /// <summary>0..1 del nivel de Regateo; 0 si no se registró.</summary>
        public static float NivelHabilidad(Player p)
        {
            // Returns 0 when there is no player or when Awake has not yet assigned the skill type.
            if (p == null || RegateoSkill == Skills.SkillType.None) return 0f;
            return p.GetSkillFactor(RegateoSkill);
        }

        public static void SubirHabilidad(Player p, float xp)
        {
            // Experience of zero or less is ignored instead of being passed to RaiseSkill.
            if (p == null || RegateoSkill == Skills.SkillType.None || xp <= 0f) return;
            p.RaiseSkill(RegateoSkill, xp);
        }

        public const string Guid = "mushokutensei.comercio";
        public const string Version = "1.4.30";

        void Awake()
        {
            // Translations are loaded from the plugin's folder before the skill and windows are
            // registered.
            Tr.Load(typeof(MTComercioPlugin).Assembly, Path.GetDirectoryName(Info.Location));
            RegateoSkill = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "mushokutensei.comercio.regateo",
                Name = Tr.Token("com_skill_regateo"),
                Description = Tr.Token("com_skill_regateo_d"),
                IncreaseStep = 1f
            });
            gameObject.AddComponent<VentanaComercio>();
            // The window's open-state query and close action are handed to the core so it can
            // close the window from outside.
            PRIRONOR.Core.VentanasEsc.Registrar(() => VentanaComercio.Abierta, VentanaComercio.Cerrar);
            // Los NPC del mundo comercian como cualquier otro mercader.
            PRIRONOR.Core.Economia.Tiendas.Registrar((posicion, radio) => ComercianteNpc.Cercano(posicion, radio));
            MercadoMundo.Registrar();
            ComercioEnRueda.Registrar();
            gameObject.AddComponent<VentanaBanco>();
            PRIRONOR.Core.VentanasEsc.Registrar(() => VentanaBanco.Abierta, VentanaBanco.Cerrar);
            // La cuenta del banco, registrada en la economía común.
            PRIRONOR.Core.Economia.Bancos.Registrar(CuentaBanco.Instancia);
            PrefabManager.OnVanillaPrefabsAvailable += AlTenerPrefabs;
            Parches.Aplicar(Guid, typeof(MTComercioPlugin).Assembly, Logger);
            Logger.LogInfo("MT Comercio " + Version + " cargado");
        }

        void AlTenerPrefabs()
        {
            // Unsubscribing first means the bank piece is registered only once, even if the event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AlTenerPrefabs;
            PiezaBanco.Register();
        }
    }
}
