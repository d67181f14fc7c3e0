/*
 * Implements the mt_eye console command, which reads and changes the plugin's eye-flame
 * configuration entries and dumps the local player's renderers, materials and head-related bones
 * to the BepInEx log. Run dispatches on the first argument. The setting branches parse their input
 * with F or Leer, write the ConfigEntry, then call Mostrar, which prints the stored values plus
 * BrilloOjo's diagnostic line. A failed parse or an unknown subcommand ends by printing Help.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Ojos
{
    /// <summary>
    /// Comando de consola para diagnóstico y ajuste del brillo de los ojos.
    ///
    /// <c>mt_eye</c> con argumentos:
    /// <list type="bullet">
    /// <item><c>size s</c> — tamaño del fuego (0,04 por defecto).</item>
    /// <item><c>color &lt;foresight|farsight|identification&gt; r g b</c> — RGB (0-1, 0-255 o hex).</item>
    /// <item><c>on</c> / <c>off</c>, <c>reset</c>.</item>
    /// <item><c>scan</c> — vuelca al log el cuerpo y la cara del jugador (renderers,
    ///   materiales, huesos de la cara).</item>
    /// </list>
    /// Sin argumentos imprime los valores.
    /// </summary>
    public class OjoCommand : ConsoleCommand
    {
        public override string Name => "mt_eye";
        public override string Help => "mt_eye — show values · size s (flame size, default 0.04) · color <foresight|farsight|identification> r g b (0-1, 0-255 or #hex) · on/off · reset · scan (log the face: renderers, materials, eye bones)";

        public override List<string> CommandOptionList()
        {
            var opciones = new List<string>();
            opciones.Add("scan");
            opciones.Add("size");
            opciones.Add("color");
            opciones.Add("on");
            opciones.Add("off");
            opciones.Add("reset");
            return opciones;
        }

        public override void Run(string[] args)
        {
            // With no arguments the command only reports; nothing is changed.
            if (args.Length == 0) { Mostrar(); return; }
            // Lowercased so that "SIZE" and "Size" select the same branch.
            switch (args[0].ToLowerInvariant())
            {
                case "size":
                    float s;
                    // Needs a second argument that F can parse; otherwise break falls through to
                    // printing Help. There is no range check, so any parsed float, negative or
                    // zero, is stored.
                    if (args.Length >= 2 && F(args[1], out s))
                    { MTOjosPlugin.DiametroOjo.Value = s; Mostrar(); return; }
                    break;
                case "color":
                    // args[1] picks which colour entry to set; an unknown name yields null and
                    // falls through to Help. Leer gets the whole args array and reads the colour
                    // from index 2 onward.
                    var entrada = args.Length > 1 ? Entrada(args[1]) : null;
                    Color color;
                    if (entrada != null && Leer(args, out color))
                    { entrada.Value = color; Mostrar(); return; }
                    break;
                case "scan":
                    Escanear();
                    return;
                case "on":
                    MTOjosPlugin.BrilloOjos.Value = true;
                    Mostrar();
                    return;
                case "off":
                    MTOjosPlugin.BrilloOjos.Value = false;
                    Mostrar();
                    return;
                case "reset":
                    // BrilloOjos is not in this list, so reset leaves the on/off state as it was.
                    var defaults = new ConfigEntryBase[]
                    {
                        MTOjosPlugin.DiametroOjo, MTOjosPlugin.ColorPrevision,
                        MTOjosPlugin.ColorVistaLejana, MTOjosPlugin.ColorIdentificacion,
                    };
                    foreach (var d in defaults)
                    {
                        // Writing through the untyped BoxedValue lets one loop restore the float
                        // entry and the three Color entries alike.
                        d.BoxedValue = d.DefaultValue;
                    }
                    // Called only after all four entries are back at their defaults.
                    BrilloOjo.Recalibrar();
                    Mostrar();
                    return;
            }
            // Reached after a break from size or color, or when the first argument matches no
            // case.
            Console.instance.Print(Help);
        }

        /// <summary>
        /// Vuelca al log todos los renderers del cuerpo y los huesos que parecen
        /// de la cara.
        /// </summary>
        private static void Escanear()
        {
            var p = Player.m_localPlayer;
            if (p == null) { Console.instance.Print("No player."); return; }
            var log = MTOjosPlugin.Log;
            log.LogInfo("=== mt_eye scan ===");

            int n = 0;
            // Passing true includes inactive children, which is why each line also reports on= as
            // enabled and active in the hierarchy.
            foreach (var r in p.GetComponentsInChildren<Renderer>(true))
            {
                var skin = r as SkinnedMeshRenderer;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // A skinned renderer carries its mesh itself; other renderers take it from a
                // MeshFilter on the same object. When neither has a mesh, the log shows "-".
                Mesh mesh = skin != null ? skin.sharedMesh : (mf != null ? mf.sharedMesh : null);
                log.LogInfo(string.Format("[R] {0} · {1} · on={2} · mesh={3}",
                    Ruta(r.transform, p.transform), r.GetType().Name,
                    r.enabled && r.gameObject.activeInHierarchy,
                    mesh ? mesh.name + " sub=" + mesh.subMeshCount + " blend=" + mesh.blendShapeCount : "-"));
                if (mesh != null)
                {
                    for (int h = 0; h < mesh.blendShapeCount; h++)
                    {
                        log.LogInfo("      blendshape " + mesh.GetBlendShapeName(h));
                    }
                }
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    var props = new List<string>();
                    foreach (var nombre in new string[] { "_MainTex", "_EmissionMap", "_EmissionColor", "_SkinColor", "_ChestTex", "_LegsTex", "_EyeColor", "_EyeTex", "_Glow", "_GlowColor" })
                    {
                        if (m.HasProperty(nombre))
                        {
                            // Names ending in "Tex" or "Map" are read as textures and log the
                            // texture name, or "null". All others, such as _Glow, are read with
                            // GetColor.
                            object valor = nombre.EndsWith("Tex") || nombre.EndsWith("Map")
                                ? (m.GetTexture(nombre) ? (object)m.GetTexture(nombre).name : "null")
                                : (object)m.GetColor(nombre);
                            props.Add(nombre + "=" + valor);
                        }
                    }
                    log.LogInfo("      mat " + m.name + " · shader " + m.shader.name
                        + " · kw [" + string.Join(",", m.shaderKeywords) + "] · " + string.Join(" · ", props));
                }
                n++;
            }

            // Matches every transform whose lowercased name contains any of the five substrings. y
            // is the height above the player's root, and scale logs only the x component of
            // lossyScale.
            foreach (var t in p.GetComponentsInChildren<Transform>(true))
            {
                string nombre = t.name.ToLowerInvariant();
                if (nombre.Contains("eye") || nombre.Contains("head") || nombre.Contains("face")
                    || nombre.Contains("beard") || nombre.Contains("hair"))
                {
                    log.LogInfo(string.Format("[T] {0} · y={1:0.00} · scale={2:0.###}",
                        Ruta(t, p.transform), t.position.y - p.transform.position.y, t.lossyScale.x));
                }
            }
            // n counts every renderer visited, inactive ones included.
            Console.instance.Print($"Scan done: {n} renderers written to BepInEx/LogOutput.log (search for 'mt_eye scan').");
        }

        /// <summary>Ruta del transform relativa al del jugador, para localizarlo sin ambigüedad.</summary>
        private static string Ruta(Transform t, Transform raiz)
        {
            string ruta = t.name;
            // Walks upward and stops at raiz, so the player root never appears in the path. For
            // example, Player/Visual/Armature/Head gives "Visual/Armature/Head". If t is not under
            // raiz, the walk continues to the scene root.
            for (Transform padre = t.parent; padre != null && padre != raiz; padre = padre.parent)
            {
                ruta = padre.name + "/" + ruta;
            }
            return ruta;
        }

        private static ConfigEntry<Color> Entrada(string nombre)
        {
            switch (nombre.ToLowerInvariant())
            {
                case "foresight": return MTOjosPlugin.ColorPrevision;
                case "farsight": return MTOjosPlugin.ColorVistaLejana;
                case "identification": return MTOjosPlugin.ColorIdentificacion;
                default: return null;
            }
        }

        /// <summary>Admite '#RRGGBB', 'R G B' en 0-1 o en 0-255.</summary>
        private static bool Leer(string[] a, out Color c)
        {
            c = Color.white;
            // The hex form is used only with exactly three arguments, as in "color farsight
            // #FF8800". With more arguments the RGB path is tried instead.
            if (a.Length == 3 && a[2].StartsWith("#"))
            {
                return ColorUtility.TryParseHtmlString(a[2], out c);
            }
            float r, g, b;
            // Needs at least five entries (subcommand, name, r, g, b); any extra arguments are
            // ignored.
            if (a.Length < 5 || !F(a[2], out r) || !F(a[3], out g) || !F(a[4], out b))
            {
                return false;
            }
            // If any component exceeds 1, all three are treated as 0-255. For example, "255 128 0"
            // becomes (1, 0.502, 0), while "0.5 0.5 0.5" is kept as is. "1 1 1" stays white on the
            // 0-1 scale.
            float d = (r > 1f || g > 1f || b > 1f) ? 255f : 1f;
            c = new Color(r / d, g / d, b / d);
            return true;
        }

        /// <summary>Número con punto o coma decimal, porque la consola no fija cultura.</summary>
        private static bool F(string s, out float v)
        {
            // Turning commas into dots lets "0,04" parse as 0.04 under the invariant culture.
            return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static void Mostrar()
        {
            // The invariant culture makes the size print with a dot. ToHtmlStringRGB prints each
            // colour as six hex digits without alpha.
            Console.instance.Print(string.Format(CultureInfo.InvariantCulture,
                "Eye flames: {0} · size {1:0.###} · foresight #{2} · farsight #{3} · identification #{4}",
                MTOjosPlugin.BrilloOjos.Value ? "on" : "off",
                MTOjosPlugin.DiametroOjo.Value,
                ColorUtility.ToHtmlStringRGB(MTOjosPlugin.ColorPrevision.Value),
                ColorUtility.ToHtmlStringRGB(MTOjosPlugin.ColorVistaLejana.Value),
                ColorUtility.ToHtmlStringRGB(MTOjosPlugin.ColorIdentificacion.Value)));
            Console.instance.Print("Eye flames " + BrilloOjo.Diagnostico());
        }
    }
}
