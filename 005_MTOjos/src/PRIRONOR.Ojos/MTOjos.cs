/*
 * Sets up a BepInEx plugin for magic-eye items and offers a helper that turns Wavefront .obj and
 * .mtl files into item visuals. In Awake, the plugin migrates and binds its configuration, loads
 * translations, defers item registration until the vanilla prefabs exist, and adds the per-eye
 * behaviour components to its own GameObject. The configuration entries are public static fields,
 * so those components read the live values directly once Awake has bound them. ObjModel.Load
 * returns a mesh with one submesh per material name. Materials expects that same name list, in the
 * same order, so each material lines up with its submesh when ReplaceVisual attaches both to a
 * prefab.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PRIRONOR.Ojos
{
    /// <summary>
    /// MT Ojos: ojos mágicos (Vista Lejana, Previsión e Identificación) con su configuración, desgaste,
    /// componentes y comando de consola.
    /// </summary>
    [BepInPlugin(Guid, "MT Ojos", Version)]
    [BepInDependency("mushokutensei.core", "2.88.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class MTOjosPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInPlugin identity and as the key passed to Core.Parches.Aplicar.
        /// BepInEx also names the plugin's config file after this GUID, so changing it starts a
        /// fresh config file.
        /// </summary>
        public const string Guid = "mushokutensei.ojos";
        public const string Version = "2.2.6";

        /// <summary>
        /// These static entries stay null until Awake binds them. Anything that reads them before
        /// the plugin wakes gets a null reference.
        /// </summary>
        public static ConfigEntry<KeyCode> TeclaZoom;
        public static ManualLogSource Log;
        public static string Dir;

        public static ConfigEntry<float> PrevAdelanto, PrevVelocidad, PrevOpacidad, PrevManaPorGolpe, PrevDistObjetivo, PrevDistCerca;
        public static ConfigEntry<int> PrevMaxSiluetas;
        public static ConfigEntry<Color> PrevColor;
        public static ConfigEntry<bool> PrevMarcaSuelo;
        public static ConfigEntry<float> ZoomMin, ZoomMax, ZoomManaPorSegundo, ZoomVelocidadMover, ZoomArco;
        public static ConfigEntry<bool> ZoomTelemetro;
        public static ConfigEntry<Color> ColorPrevision, ColorVistaLejana, ColorIdentificacion;
        public static ConfigEntry<float> IdentDistancia, IdentAltura;
        public static ConfigEntry<bool> BrilloOjos;
        public static ConfigEntry<float> DurabilidadMax, DesgasteIdentificacion, DesgasteVistaLejana, DesgastePrevision;
        public static ConfigEntry<float> PrevRalentizar, PrevRalentizarElite, PrevRalentizarJefe, PrevManaRalentizar, DesgasteEquipadoPorSegundo, BotinMultiplicador, DiametroOjo;

        private void Awake()
        {
            // Runs before every Bind below, so any change it makes to Config is already in place
            // when each entry is created and reads its stored value.
            ConfigMigracion.Migrar(Config, ConfigNombres.Tabla);
            PRIRONOR.Core.I18n.Tr.Load(typeof(MTOjosPlugin).Assembly, Path.GetDirectoryName(Info.Location));
            Log = Logger;
            // The folder holding the plugin DLL, kept so other code can find files shipped next to
            // it.
            Dir = Path.GetDirectoryName(Info.Location);
            // With an AcceptableValueRange, BepInEx clamps out-of-range values from the file into
            // the range. Entries bound without one, such as the zoom and distance settings, accept
            // any value.
            PrevAdelanto = Config.Bind("Foresight", "Lead", 0.3f, new ConfigDescription("Seconds the silhouette starts ahead of the enemy.", new AcceptableValueRange<float>(0f, 0.8f)));
            PrevVelocidad = Config.Bind("Foresight", "SilhouetteSpeed", 1.6f, new ConfigDescription("The silhouette animation runs faster: it finishes the hit before the real enemy.", new AcceptableValueRange<float>(1f, 3f)));
            PrevOpacidad = Config.Bind("Foresight", "FaintGhostOpacity", 0.14f, new ConfigDescription("Silhouette opacity (new key: the old OpacidadSilueta=0.55 and OpacidadFantasma=0.28 covered too much).", new AcceptableValueRange<float>(0.03f, 0.9f)));
            PrevColor = Config.Bind("Foresight", "SilhouetteColor", new Color(1f, 0.78f, 0.15f), "Silhouette color (gold, like the eye; change it if you are colorblind).");
            PrevMaxSiluetas = Config.Bind("Foresight", "MaxSilhouettes", 3, new ConfigDescription("Silhouettes at once (the closest ones).", new AcceptableValueRange<int>(1, 6)));
            PrevMarcaSuelo = Config.Bind("Foresight", "AreaGroundMark", false, "Besides the silhouette, a ground marker for area attacks and creatures that cannot be copied.");
            PrevManaPorGolpe = Config.Bind("Foresight", "ManaPerHit", 1f, "Mana per foreseen hit (automatic while you wear the eye).");
            PrevDistObjetivo = Config.Bind("Foresight", "TargetDistance", 20f, "Max distance of enemies targeting you.");
            PrevDistCerca = Config.Bind("Foresight", "NearDistance", 8f, "Max distance of enemies looking at you (even if their target is unknown).");
            ZoomMin = Config.Bind("Far Sight", "Zoom", 4f, "Zoom when pressing the key.");
            ZoomMax = Config.Bind("Far Sight", "MaxZoom", 12f, "Max zoom with the mouse wheel.");
            ZoomManaPorSegundo = Config.Bind("Far Sight", "ManaPerSecond", 0.25f, "Mana per second while zooming.");
            ZoomVelocidadMover = Config.Bind("Far Sight", "LookSpeed", 0.75f, "Movement speed multiplier while zooming.");
            ZoomArco = Config.Bind("Far Sight", "BowZoom", 2.5f, new ConfigDescription("Automatic zoom when drawing the bow with the eye on (1 = no zoom). With the key, full zoom.", new AcceptableValueRange<float>(1f, 6f)));
            ZoomTelemetro = Config.Bind("Far Sight", "Rangefinder", true, "While looking: distance in meters and name of what you aim at, under the crosshair.");
            ColorPrevision = Config.Bind("Visual", "ForesightColor", new Color(1f, 0.72f, 0.08f), "Eye glow color with Foresight (mt_eye color foresight r g b).");
            ColorVistaLejana = Config.Bind("Visual", "FarSightColor", new Color(1f, 0.12f, 0.4f), "Eye glow color with Far Sight.");
            ColorIdentificacion = Config.Bind("Visual", "IdentificationColor", new Color(0.65f, 0.3f, 1f), "Eye glow color with Identification.");
            BrilloOjos = Config.Bind("Visual", "EyeFlames", false, "Your eye lights up in the color of the equipped magic eye, with small flames like tōki.");
            DiametroOjo = Config.Bind("Visual", "GlowSize", 0.04f, new ConfigDescription("Size of the eye flames on the head (0.04 = normal; mt_eye size).", new AcceptableValueRange<float>(0.005f, 0.3f)));
            IdentAltura = Config.Bind("Identification", "Height", 0.35f, "Meters above the creature's head where the text starts (just under its game health bar).");
            IdentDistancia = Config.Bind("Identification", "Distance", 60f, "Max distance to identify creatures, loot, harvestable resources and visible ore veins.");
            // The three slow factors share the 0.3–1 range, and 1 means no slowdown. For example,
            // 0.8 makes the attack animation run at 80 % speed, which is 20 % slower.
            PrevRalentizar = Config.Bind("Foresight", "EnemyAttackingSpeedV2", 0.65f, new ConfigDescription("Enemy animation speed while attacking (1 = normal, 0.65 = 35 % slower). Only on the enemy you foresaw.", new AcceptableValueRange<float>(0.3f, 1f)));
            PrevRalentizarElite = Config.Bind("Foresight", "MinibossAttackingSpeed", 0.8f, new ConfigDescription("Same for minor bosses (2+ star enemies or very high health): 0.8 = 20 % slower.", new AcceptableValueRange<float>(0.3f, 1f)));
            PrevRalentizarJefe = Config.Bind("Foresight", "BossAttackingSpeedV2", 0.85f, new ConfigDescription("Same for great bosses: 0.85 = 15 % slower.", new AcceptableValueRange<float>(0.3f, 1f)));
            PrevManaRalentizar = Config.Bind("Foresight", "ManaPerSlow", 3f, "Extra mana each time Foresight slows an enemy (no mana: only the ghost).");
            DurabilidadMax = Config.Bind("Wear", "Durability", 100f, "Eye durability (+50 % per upgrade level). Repaired at their station.");
            // The descriptions' times follow from dividing durability by rate. 100 / 0.2 gives 500
            // s (about 8.3 min), and 100 / 0.6 gives about 167 s (about 2.8 min).
            DesgasteIdentificacion = Config.Bind("Wear", "IdentificationPerSecondV2", 0.2f, "Wear per second identifying a creature (100 → ~8 min aiming).");
            DesgasteVistaLejana = Config.Bind("Wear", "FarSightPerSecondV2", 0.6f, "Wear per second of zoom (100 → ~3 min looking).");
            DesgastePrevision = Config.Bind("Wear", "ForesightPerHitV2", 1f, "Wear per foreseen hit (100 → 100 hits).");
            // 100 / 0.004 gives 25000 s, about 6.9 h of wearing. Higher upgrade levels raise the
            // durability and so stretch this time.
            DesgasteEquipadoPorSegundo = Config.Bind("Wear", "JustWearingPerSecondV2", 0.004f, new ConfigDescription("Wear just for wearing the eye (0.004 → 100 in ~7 h of play).", new AcceptableValueRange<float>(0f, 1f)));
            BotinMultiplicador = Config.Bind("Loot", "Multiplier", 1f, new ConfigDescription("Multiplies the chance of eyes dropping from creatures and bosses (0 = craft only).", new AcceptableValueRange<float>(0f, 5f)));
            TeclaZoom = Config.Bind("Keys", "FarSight", KeyCode.V, "Hold to use the Far Sight Eye (only with the eye equipped).");
            // A saved Z or Y key is replaced with V. Assigning Value writes the change back to the
            // entry, so the replacement persists instead of being applied only for this session.
            if (TeclaZoom.Value == KeyCode.Z || TeclaZoom.Value == KeyCode.Y)
                TeclaZoom.Value = KeyCode.V;

            // Subscribed rather than called, so Ojos.Registrar runs only once Jotunn reports that
            // the vanilla prefabs are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += Ojos.Registrar;
            // A failure registering the guide step is only logged. Awake still goes on to add the
            // components and the console command.
            try
            {
                // The step counts as done once the player has crafted MT_OjoIdentificacion, the
                // same recipe the step points to.
                Core.Diario.GuiaInicio.Registrar(new Core.Diario.PasoGuia { Orden = 40, TituloKey = "guia_eye", TextoKey = "guia_eye_d", Receta = "MT_OjoIdentificacion", Hecho = p => Core.Diario.GuiaInicio.Fabricado(p, "MT_OjoIdentificacion") });
            }
            catch (Exception e) { Logger.LogError("MT Ojos: guía: " + e); }

            // Desgaste is initialised before DesgasteEquipado and the eye components are added, so
            // it is ready when they start.
            Desgaste.Init();
            gameObject.AddComponent<DesgasteEquipado>();
            gameObject.AddComponent<VistaLejana>();
            // Adds a predicate to Core's AtaqueSeguro.OcupadoAProposito list. It is true for a
            // player while Far Sight is active and VistaLejana.EsArco is false for that player.
            PRIRONOR.Core.AtaqueSeguro.OcupadoAProposito.Add(p => VistaLejana.Mirando && !VistaLejana.EsArco(p));
            gameObject.AddComponent<Prevision>();
            gameObject.AddComponent<Identificacion>();
            gameObject.AddComponent<OjoFrente>();
            gameObject.AddComponent<BrilloOjo>();
            CommandManager.Instance.AddConsoleCommand(new OjoCommand());
            Core.Parches.Aplicar(Guid, GetType().Assembly, Logger);
            Logger.LogInfo("MT Ojos " + Version + " cargado");
        }

        /// <summary>Las teclas de los ojos solo valen si no hay chat con foco, consola, menús, inventario, mapa, campo de texto ni tienda abiertos.</summary>
        public static bool PuedeUsarTeclas()
        {
            // Chat.instance is checked for null before HasFocus because the chat object may not
            // exist. Any single open UI in this list blocks the eye keys.
            return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !TextInput.IsVisible() && !StoreGui.IsVisible();
        }
    }

    /// <summary>
    /// Carga modelos .obj con sus colores del .mtl y los pone como visual de un objeto.
    /// </summary>
    public static class ObjModel
    {
        /// <summary>Lee un .obj (caras, indices negativos, polígonos de mas de 3 vertices): vertice, normal, uv y un submalla por material.</summary>
        public static Mesh Load(string path, out List<string> materialNames)
        {
            // materialNames is always a new list, even when the file is missing and the method
            // returns a null mesh.
            materialNames = new List<string>();
            if (!File.Exists(path)) return null;
            // vs, ns and uvs are the file's shared pools that face indices point into. V, N and T
            // are the output vertices, with one new vertex per face corner, because .obj indexes
            // position, uv and normal separately.
            var vs = new List<Vector3>();
            var ns = new List<Vector3>();
            var uvs = new List<Vector2>();
            var V = new List<Vector3>();
            var N = new List<Vector3>();
            var T = new List<Vector2>();
            // Holds one triangle index list per submesh, kept in the same order as materialNames.
            var tris = new List<List<int>>();
            List<int> cur = null;
            var ci = CultureInfo.InvariantCulture;
            foreach (var raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                // A null separator splits on any whitespace, and RemoveEmptyEntries drops repeated
                // spaces or tabs.
                var p = l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Any other keyword, such as o, g, s or mtllib, falls through and is ignored.
                switch (p[0])
                {
                    case "v": vs.Add(new Vector3(-float.Parse(p[1], ci), float.Parse(p[2], ci), float.Parse(p[3], ci))); break; // X negada (Unity es zurdo; las normales también o no habría luz)
                    case "vn": ns.Add(new Vector3(-float.Parse(p[1], ci), float.Parse(p[2], ci), float.Parse(p[3], ci))); break;
                    case "vt": uvs.Add(new Vector2(float.Parse(p[1], ci), float.Parse(p[2], ci))); break;
                    case "usemtl":
                        string name = p.Length > 1 ? p[1] : "default";
                        int k = materialNames.IndexOf(name);
                        // A repeated usemtl name reuses that material's existing list, so its
                        // faces merge into one submesh.
                        if (k < 0) { materialNames.Add(name); cur = new List<int>(); tris.Add(cur); }
                        else cur = tris[k];
                        break;
                    case "f":
                        // Faces that appear before any usemtl go into a "default" submesh. A later
                        // "usemtl default" would find and extend that same list.
                        if (cur == null)
                        {
                            materialNames.Add("default");
                            cur = new List<int>();
                            tris.Add(cur);
                        }
                        var face = new List<int>();
                        for (int i = 1; i < p.Length; i++)
                        {
                            // A corner may be written as v, v/vt, v//vn or v/vt/vn. A missing or
                            // empty uv field gives (0,0), and a missing normal gives straight up.
                            var c = p[i].Split('/');
                            V.Add(vs[Index(c[0], vs.Count)]);
                            T.Add(c.Length > 1 && c[1].Length > 0 ? uvs[Index(c[1], uvs.Count)] : Vector2.zero);
                            N.Add(c.Length > 2 && c[2].Length > 0 ? ns[Index(c[2], ns.Count)] : Vector3.up);
                            face.Add(V.Count - 1);
                        }
                        // Splits a polygon into a fan of triangles around its first corner. For
                        // example, a quad with corners 0,1,2,3 yields (0,2,1) and (0,3,2), already
                        // in reversed winding.
                        for (int i = 1; i + 1 < face.Count; i++) // abanico
                        {
                            cur.Add(face[0]); cur.Add(face[i + 1]); cur.Add(face[i]); // invertido por la X
                        }
                        break;
                }
            }
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetUVs(0, T);
            mesh.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i);
            // Only the bounds are recomputed. The normals come from the file, or default to up,
            // and are not recalculated.
            mesh.RecalculateBounds();
            return mesh;
        }

        static int Index(string s, int count)
        {
            // Indices in the file start at 1. For example, "3" maps to 2, while with 10 entries
            // loaded so far "-1" maps to 9, the latest one.
            int v = int.Parse(s, CultureInfo.InvariantCulture);
            return v > 0 ? v - 1 : count + v; // los negativos cuentan desde el final
        }

        /// <summary>Albedo (Kd) y brillo (Ke) del .mtl sobre la plantilla, un material por nombre.</summary>
        public static Material[] Materials(List<string> names, Material template, string mtlPath)
        {
            // Both maps are keyed by the name given on the preceding newmtl line.
            var albedo = new Dictionary<string, Color>();
            var glow = new Dictionary<string, Color>();
            string cur = null;
            var ci = CultureInfo.InvariantCulture;
            if (File.Exists(mtlPath)) foreach (var raw in File.ReadAllLines(mtlPath))
                {
                    var p = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) continue;
                    // Kd or Ke lines before the first newmtl are skipped, and so are lines with
                    // fewer than three values.
                    if (p[0] == "newmtl" && p.Length > 1) cur = p[1];
                    else if (cur != null && p.Length >= 4 && (p[0] == "Kd" || p[0] == "Ke"))
                    {
                        // Los colores del .mtl vienen en lineal: se pasan a gamma.
                        var col = new Color(Mathf.LinearToGammaSpace(float.Parse(p[1], ci)), Mathf.LinearToGammaSpace(float.Parse(p[2], ci)), Mathf.LinearToGammaSpace(float.Parse(p[3], ci)));
                        (p[0] == "Kd" ? albedo : glow)[cur] = col;
                    }
                }
            var mats = new Material[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                var sh = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Lit") ?? Shader.Find("Sprites/Default");
                // A copy of the template is preferred. The shader search is used only without a
                // template, and if it finds nothing either, that slot in the array stays null.
                var m = template != null ? new Material(template) : sh != null ? new Material(sh) : null;
                if (m == null) continue;
                m.name = "MT_" + names[i];
                string nombre = names[i];
                // When the exact name has no Kd, a trailing suffix is stripped, so "Gold.001"
                // falls back to "Gold". The stripped name is then used for both the Kd and the Ke
                // lookups.
                if (!albedo.ContainsKey(nombre))
                {
                    int ext = nombre.LastIndexOf('.');
                    if (ext > 0) nombre = nombre.Substring(0, ext); // sin sufijo tipo ".001"
                }
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture); // sin textura
                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null); // sin mapa de normales de la plantilla
                // A material with no Kd entry falls back to gray.
                if (m.HasProperty("_Color")) m.SetColor("_Color", albedo.TryGetValue(nombre, out var a) ? a : Color.gray);
                // A Ke whose largest channel is at most 0.01 counts as no glow. Otherwise the
                // gamma value is boosted by 1.5, so a linear 0.5 becomes about 0.735 and then
                // about 1.10.
                if (glow.TryGetValue(nombre, out var ke) && ke.maxColorComponent > 0.01f && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", ke * 1.5f);
                }
                mats[i] = m;
            }
            return mats;
        }

        /// <summary>Apaga los renderers del prefab y cuelga debajo el modelo como MT_ModeloOjo.</summary>
        public static void ReplaceVisual(GameObject itemPrefab, Mesh mesh, Material[] mats)
        {
            // Passing true also disables renderers on inactive children, so none of the original
            // visuals can reappear.
            foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var go = new GameObject("MT_ModeloOjo");
            // With worldPositionStays set to false, the model's local transform starts clean under
            // the prefab before the 0.09 upward offset is applied.
            go.transform.SetParent(itemPrefab.transform, false);
            go.transform.localPosition = new Vector3(0f, 0.09f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            // Copies the prefab's layer so the new model is treated the same way as the renderers
            // it replaces.
            go.layer = itemPrefab.layer;
        }
    }
}
