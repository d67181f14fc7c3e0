using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Ojos
{
    /// <summary>
    /// Tres ojos amuleto que se fabrican y, puestos, aplican su efecto de visión:
    ///
    /// - Identificación.
    /// - Vista lejana.
    /// - Previsión.
    ///
    /// Como mucho se llevan <see cref="MaxOjos"/> a la vez. Aparte está el
    /// <see cref="OjoFrente">Tercer ojo</see>, que se lleva como abalorio.
    /// </summary>
    public static class Ojos
    {
        public const string Prevision = "MT_OjoPrevision";
        public const string VistaLejana = "MT_OjoVistaLejana";
        public const string Identificacion = "MT_OjoIdentificacion";

        /// <summary>Tercer ojo, que se lleva en la frente y no cuenta como ojo.</summary>
        public const string Frente = "MT_OjoFrente";

        private static readonly Dictionary<string, string> Nombres = new Dictionary<string, string>();

        // Ojos puestos, en el orden en que se pusieron.
        private static readonly List<string> Orden = new List<string>();
        private static bool _frente;
        private static float _cacheHasta;
        private static Player _cacheJugador;

        /// <summary>Ojos que se pueden llevar a la vez.</summary>
        public const int MaxOjos = 2;

        /// <summary>
        /// Si el Tercer ojo está equipado, con la misma caché que los Ojos.
        /// </summary>
        public static bool FrenteEquipado
        {
            get { Refrescar(); return _frente; }
        }

        private static void Refrescar()
        {
            Player p = Player.m_localPlayer;
            if (p != _cacheJugador)
            {
                // No se arrastran los ojos del jugador anterior.
                Orden.Clear();
                _cacheHasta = 0f;
                _cacheJugador = p;
            }
            if (p == null)
            {
                Orden.Clear();
                return;
            }
            if (Time.time < _cacheHasta)
            {
                return;
            }
            _cacheHasta = Time.time + 0.1f;
            Actualizar(p);
        }

        /// <summary>
        /// Crea los ojos y fija su valor; al acabar se da de baja de
        /// <see cref="PrefabManager.OnVanillaPrefabsAvailable"/>.
        /// </summary>
        public static void Registrar()
        {
            try
            {
            Crear(Ojos.Identificacion, Tr.Token("ojos_ojo_identificacion"),
                Tr.Token("ojos_ojo_identificacion_d") + "\n\n" + Tr.Token("ojos_ojo_identificacion_fuente"),
                "ojo_identificacion", "GreydwarfEye", CraftingStations.Workbench, 2,
                new RequirementConfig("GreydwarfEye", 5), new RequirementConfig("LeatherScraps", 3), new RequirementConfig("Resin", 5));

            Crear(Ojos.VistaLejana, Tr.Token("ojos_ojo_vista_lejana"),
                Tr.Token("ojos_ojo_vista_lejana_d") + "\n\n" + Tr.Token("ojos_ojo_vista_lejana_fuente"),
                "ojo_vista_lejana", "Crystal", CraftingStations.Forge, 2,
                new RequirementConfig("Iron", 2), new RequirementConfig("GreydwarfEye", 5), new RequirementConfig("TrollHide", 2));

            Crear(Ojos.Prevision, Tr.Token("ojos_ojo_prevision"),
                Tr.Token("ojos_ojo_prevision_d") + "\n\n" + Tr.Token("ojos_ojo_prevision_fuente"),
                "ojo_prevision", "Ruby", CraftingStations.Forge, 3,
                new RequirementConfig("Silver", 4), new RequirementConfig("Crystal", 3), new RequirementConfig("TrophyHatchling", 1));

            // El Tercer ojo se lleva como abalorio, no en el hueco del objeto base.
            Crear(Frente, Tr.Token("ojos_ojo_frente"),
                    Tr.Token("ojos_ojo_frente_d") + "\n\n" + Tr.Token("ojos_ojo_frente_fuente"),
                    "ojo_frente", "Ruby", CraftingStations.Forge, 2,
                    new RequirementConfig("Ruby", 1), new RequirementConfig("Silver", 2), new RequirementConfig("GreydwarfEye", 5))
                .m_itemType = ItemDrop.ItemData.ItemType.Trinket;

            // Valor de cada ojo.
            PRIRONOR.Core.Economia.ValorObjeto.Fijar(Ojos.Identificacion, 300f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar(Ojos.VistaLejana, 600f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar(Ojos.Prevision, 1200f);
            PRIRONOR.Core.Economia.ValorObjeto.Fijar(Frente, 800f);
            }
            finally
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Registrar;
            }
        }

        private static ItemDrop.ItemData.SharedData Crear(string prefab, string nombre, string desc, string modelo,
            string iconoDe, string estacion, int nivel, params RequirementConfig[] reqs)
        {
            var item = new CustomItem(prefab, "BeltStrength", new ItemConfig
            {
                Name = nombre,
                Description = desc,
                CraftingStation = estacion,
                MinStationLevel = nivel,
                Requirements = reqs,
            });

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Nombres[shared.m_name] = prefab;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;

            // Icono del png, con el del objeto de referencia como respaldo si faltara.
            string dir = MTOjosPlugin.Dir;
            string png = Path.Combine(Path.Combine(dir, "Icons"), modelo + ".png");
            Sprite icono = File.Exists(png) ? Jotunn.Utils.AssetUtils.LoadSpriteFromFile(png) : null;
            if (icono == null)
            {
                ItemDrop di = PrefabManager.Cache.GetPrefab<ItemDrop>(iconoDe);
                if (di != null && di.m_itemData.m_shared.m_icons.Length > 0)
                {
                    icono = di.m_itemData.m_shared.m_icons[0];
                }
            }
            if (icono != null)
            {
                shared.m_icons = new Sprite[] { icono };
            }

            shared.m_equipStatusEffect = SE_Ojo.Crear(prefab, shared);

            string obj = Path.Combine(Path.Combine(dir, "Models"), modelo + ".obj");
            List<string> materiales;
            Mesh malla = ObjModel.Load(obj, out materiales);
            if (malla != null)
            {
                // Materiales del .mtl sobre el material base del garrote.
                Material baseMat = PrefabManager.Instance.GetPrefab("Club")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
                ObjModel.ReplaceVisual(item.ItemPrefab, malla,
                    ObjModel.Materials(materiales, baseMat, Path.ChangeExtension(obj, ".mtl")));
            }
            else
            {
                MTOjosPlugin.Log.LogWarning($"Modelo no encontrado: {obj}");
            }

            ItemManager.Instance.AddItem(item);

            return shared;
        }

        /// <summary>Si el jugador lleva en su inventario el <see cref="ItemDrop"/> de ese prefab.</summary>
        public static bool EnInventario(string prefab)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return false;
            }

            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                string nombre;
                if (Nombres.TryGetValue(item.m_shared.m_name, out nombre) && nombre == prefab)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Equipado(string prefab)
        {
            Refrescar();
            return Orden.Contains(prefab);
        }

        /// <summary>Los ojos puestos, en el orden en que se pusieron.</summary>
        public static List<string> Puestos
        {
            get
            {
                Refrescar();
                return Orden;
            }
        }

        private static void Actualizar(Player p)
        {
            var ahora = new Dictionary<string, ItemDrop.ItemData>();
            _frente = false;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetEquippedItems())
            {
                string nombre;
                if (Nombres.TryGetValue(item.m_shared.m_name, out nombre))
                {
                    if (nombre == Frente) _frente = true;
                    else if (!ahora.ContainsKey(nombre)) ahora[nombre] = item;
                }
            }

            // Conserva el orden de puesta; lo que se ha quitado sale, y lo nuevo, al final.
            string antes = string.Join(",", Orden.ToArray());
            Orden.RemoveAll(o => !ahora.ContainsKey(o));
            foreach (string o in ahora.Keys)
            {
                if (!Orden.Contains(o))
                {
                    Orden.Add(o);
                }
            }

            // Con más ojos de los permitidos se quita el puesto antes y se avisa.
            while (Orden.Count > MaxOjos)
            {
                string quitar = Orden[0];
                Orden.RemoveAt(0);
                p.UnequipItem(ahora[quitar], true);
                p.Message(MessageHud.MessageType.Center, Tr.Get("ojos_can_only_wear_2_eyes"));
            }

            string ahora2 = string.Join(",", Orden.ToArray());
            if (antes != ahora2)
            {
                MTOjosPlugin.Log.LogInfo($"Ojos puestos: {(ahora2.Length > 0 ? ahora2 : "ninguno")}");
            }
        }
    }


    /// <summary>
    /// La tabla de botín de los ojos: qué criatura suelta cada uno y con qué probabilidad,
    /// multiplicada por el multiplicador de botín de la configuración.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class OjosDropPatch
    {
        private const string I = "MT_OjoIdentificacion";
        private const string V = "MT_OjoVistaLejana";
        private const string P = "MT_OjoPrevision";

        internal static readonly Dictionary<string, KeyValuePair<string, float>[]> Table =
            new Dictionary<string, KeyValuePair<string, float>[]>
            {
                { "Greydwarf_Elite", new[] { D(I, 0.01f) } },
                { "Greydwarf_Shaman", new[] { D(I, 0.02f) } },
                { "gd_king", new[] { D(I, 0.30f) } },

                { "Draugr_Elite", new[] { D(V, 0.015f) } },
                { "Wraith", new[] { D(V, 0.03f) } },
                { "Bonemass", new[] { D(V, 0.30f) } },
                { "Fenring", new[] { D(V, 0.01f) } },

                { "Fenring_Cultist", new[] { D(P, 0.02f) } },
                { "GoblinShaman", new[] { D(P, 0.02f) } },
                { "Dragon", new[] { D(P, 0.30f) } },
                { "GoblinKing", new[] { D(P, 0.30f) } },
            };

        private static KeyValuePair<string, float> D(string item, float chance)
        {
            return new KeyValuePair<string, float>(item, chance);
        }

        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || ObjectDB.instance == null || __instance == null)
            {
                return;
            }

            string prefab = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            KeyValuePair<string, float>[] drops;
            if (!Table.TryGetValue(prefab, out drops))
            {
                return;
            }

            float multiplicador = MTOjosPlugin.BotinMultiplicador.Value;
            foreach (KeyValuePair<string, float> d in drops)
            {
                if (UnityEngine.Random.value > d.Value * multiplicador)
                {
                    continue;
                }

                GameObject go = ObjectDB.instance.GetItemPrefab(d.Key);
                if (go != null)
                {
                    __result.Add(new KeyValuePair<GameObject, int>(go, 1));
                }
            }
        }
    }
}
