using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Cómo cogen los cayados y varitas: rotación y desplazamiento en la mano (config por ítem,
    /// sección [Grip], y ajustables en juego con «mt_grab»). Se aplican al transform "MT_Modelo",
    /// que cuelga del attach de la mano.
    /// </summary>
    public static class Agarre
    {
        /// <summary>
        /// Init must run before any other member, because _cfg is used without a null check.
        /// </summary>
        private static ConfigFile _cfg;
        private static readonly Dictionary<string, ConfigEntry<Vector3>> Rot = new Dictionary<string, ConfigEntry<Vector3>>();
        private static readonly Dictionary<string, ConfigEntry<Vector3>> Pos = new Dictionary<string, ConfigEntry<Vector3>>();
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        // Ángulo de empuñado por defecto.
        public static readonly Vector3 GiroPorDefecto = new Vector3(90f, 0f, 0f);

        public static void Init(ConfigFile cfg) { _cfg = cfg; }

        /// <summary>Rotación de empuñado (grados) de un ítem; se crea en la config al primer uso.</summary>
        public static Vector3 Rotation(string prefab) => Entry(Rot, prefab, "Rotation", GiroPorDefecto).Value;

        /// <summary>Desplazamiento en metros.</summary>
        public static Vector3 Offset(string prefab) => Entry(Pos, prefab, "Position", Vector3.zero).Value;

        // Tamaño al empuñar (y en el suelo): por defecto un 70%; se ajusta con "mt_grab scale" o el cfg.
        public const float EscalaPorDefecto = 0.7f;
        private static readonly Dictionary<string, ConfigEntry<float>> Size = new Dictionary<string, ConfigEntry<float>>();

        public static float Scale(string prefab)
        {
            if (!Size.TryGetValue(prefab, out ConfigEntry<float> e))
            {
                e = _cfg.Bind("Grip", prefab + ".Scale", EscalaPorDefecto,
                              "Model size (1 = original). Adjust it in game with «mt_grab scale 0.7».");
                Size[prefab] = e;
            }
            // Only the returned size is clamped to 0.2–3; the stored value is kept as typed. For
            // example, a stored 5 gives 3.
            return Mathf.Clamp(e.Value, 0.2f, 3f);
        }

        public static void SetScale(string prefab, float value)
        {
            // Binds the entry first, if needed, so the indexer below always finds it.
            Scale(prefab);
            Size[prefab].Value = value;
            _cfg.Save();
            // Only a prefab registered with Track or Setup is refreshed. Otherwise only the config
            // changes.
            if (Prefabs.TryGetValue(prefab, out GameObject go))
                Apply(go.transform.Find("attach"), prefab);   // refresca attach y suelo al momento
        }

        /// <summary>Guarda el prefab completo (MT_Modelo + attach) para refrescar su agarre y su
        /// suelo en tiempo real con «mt_grab» (Apply refresca attach y MT_ModeloSuelo a la vez).</summary>
        public static void Track(string prefab, GameObject go) { Prefabs[prefab] = go; }

        private static ConfigEntry<Vector3> Entry(Dictionary<string, ConfigEntry<Vector3>> map,
                                                  string prefab, string kind, Vector3 def)
        {
            if (!map.TryGetValue(prefab, out ConfigEntry<Vector3> e))
            {
                e = _cfg.Bind("Grip", prefab + "." + kind, def,
                              kind == "Rotation" ? "Model rotation in hand (degrees X, Y, Z). Adjust it in game with mt_grab."
                                                 : "Model offset in hand (meters X, Y, Z). Adjust it in game with mt_grab.");
                // Cached per prefab, so the default and description only take effect on the first
                // bind in a session.
                map[prefab] = e;
            }
            return e;
        }

        /// <summary>Fija rotación y/o posición, guarda y refresca el prefab registrado.</summary>
        public static void Set(string prefab, Vector3? rot, Vector3? pos)
        {
            // If Rotation has not bound this entry yet, it is created with a zero default instead
            // of GiroPorDefecto. The value is overwritten right away either way.
            if (rot.HasValue) Entry(Rot, prefab, "Rotation", Vector3.zero).Value = rot.Value;
            if (pos.HasValue) Entry(Pos, prefab, "Position", Vector3.zero).Value = pos.Value;
            _cfg.Save();
            if (Prefabs.TryGetValue(prefab, out GameObject go))
                Apply(go.transform.Find("attach"), null);
        }

        /// <summary>Aplica el agarre al MT_Modelo del attach; sin prefab, se deduce del nombre de la raíz.</summary>
        public static void Apply(Transform attach, string prefab = null)
        {
            if (attach == null) return;
            Transform m = attach.Find("MT_Modelo");
            if (m == null) return;
            // "X(Clone)" becomes "X", so spawned instances share the config of their prefab.
            if (prefab == null) prefab = attach.root.name.Replace("(Clone)", "").Trim();
            m.localRotation = Quaternion.Euler(Rotation(prefab));
            m.localPosition = Offset(prefab);
            m.localScale = Vector3.one * Scale(prefab);
            // El modelo tirado en el suelo usa la misma escala.
            Transform ground = attach.root.Find("MT_ModeloSuelo");
            if (ground != null)
                ground.localScale = Vector3.one * Scale(prefab);
        }

        public static void Setup(string prefab, GameObject go)
        {
            Track(prefab, go);
            Apply(go.transform.Find("attach"), prefab);
        }

        /// <summary>MT_Modelo del arma empuñada en la mano derecha del jugador; null si no lo hay.
        /// Se vuelve a buscar en cada uso.</summary>
        public static Transform HeldModel(Player p, out string prefab)
        {
            prefab = null;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            // With no weapon or no drop prefab, this returns null and prefab stays null.
            if (w?.m_dropPrefab == null) return null;
            prefab = w.m_dropPrefab.name;
            VisEquipment v = PRIRONOR.Core.Campos.VisEquipo(p);
            GameObject holder = v != null ? PRIRONOR.Core.Campos.InstanciaDerecha(v) : null;
            // Recursive search, because MT_Modelo may sit at any depth under the right-hand
            // instance.
            return holder != null ? Find(holder.transform, "MT_Modelo") : null;
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)        // foreach da los hijos directos
            {
                Transform r = Find(c, name);
                if (r != null) return r;
            }
            return null;
        }
    }

    /// <summary>«mt_grab [rotX rotY rotZ] [posX posY posZ]» ajusta (y guarda) cómo se sujeta el
    /// cayado/varita equipado: rotación en grados y desplazamiento en metros. «mt_grab scale 0.7»
    /// fija su tamaño y «mt_grab reset» pone rotación y posición a 0.</summary>
    public class AgarreCommand : ConsoleCommand
    {
        public override string Name => "mt_grab";
        public override string Help =>
            "mt_grab [rotX rotY rotZ] [posX posY posZ] — adjust how you hold the wand or staff in your hand (saved per item). " +
            "mt_grab scale 0.7: size. No numbers: show values. mt_grab reset: rotation and position to 0.";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Transform m = Agarre.HeldModel(p, out string prefab);
            // Also taken when the weapon has no MT_Modelo, meaning any item without its own model.
            if (m == null) { Console.instance.Print("Equip a mod wand or staff (with its own model)."); return; }

            if (args.Length == 0)
            {
                Console.instance.Print($"{prefab}: rotation {Fmt(Agarre.Rotation(prefab))} · position {Fmt(Agarre.Offset(prefab))} · scale {Agarre.Scale(prefab):0.##}\n{Help}");
                return;
            }

            // Subcommands are matched case-insensitively.
            if (args[0].ToLowerInvariant() == "scale")
            {
                // Commas become dots, so "0,7" parses as 0.7 under the invariant culture.
                if (args.Length < 2 || !float.TryParse(args[1].Replace(',', '.'),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s))
                { Console.instance.Print($"{prefab}: scale {Agarre.Scale(prefab):0.##}. Usage: mt_grab scale 0.7"); return; }
                Agarre.SetScale(prefab, s);
                // SetScale refreshes only the tracked prefab, so the equipped instance is updated
                // here with the clamped value.
                m.localScale = Vector3.one * Agarre.Scale(prefab);
                Console.instance.Print($"{prefab}: scale {Agarre.Scale(prefab):0.##} (saved)");
                return;
            }

            Vector3? rot = null, pos = null;
            // Reset sets the rotation to zero, not to GiroPorDefecto.
            if (args[0].ToLowerInvariant() == "reset") { rot = Vector3.zero; pos = Vector3.zero; }
            else
            {
                // The first three numbers are the rotation and the next three the position. With
                // three to five arguments only the rotation changes.
                if (args.Length >= 3 && TryVec(args, 0, out Vector3 r)) rot = r;
                if (args.Length >= 6 && TryVec(args, 3, out Vector3 o)) pos = o;
                // Position cannot be set without a valid rotation. An unparsable rotation prints
                // help and saves nothing.
                if (!rot.HasValue) { Console.instance.Print(Help); return; }
            }
            Agarre.Set(prefab, rot, pos);
            // Reads the saved values back so the held model matches the config.
            m.localRotation = Quaternion.Euler(Agarre.Rotation(prefab));
            m.localPosition = Agarre.Offset(prefab);
            Console.instance.Print(prefab + ": rotation " + Fmt(Agarre.Rotation(prefab))
                                                    + " · position " + Fmt(Agarre.Offset(prefab)) + " (saved)");
        }

        /// <summary>
        /// The caller guarantees that a[i] to a[i + 2] exist.
        /// </summary>
        private static bool TryVec(string[] a, int i, out Vector3 v)
        {
            v = Vector3.zero;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            if (!float.TryParse(a[i].Replace(',', '.'), System.Globalization.NumberStyles.Float, c, out float x) ||
                !float.TryParse(a[i + 1].Replace(',', '.'), System.Globalization.NumberStyles.Float, c, out float y) ||
                !float.TryParse(a[i + 2].Replace(',', '.'), System.Globalization.NumberStyles.Float, c, out float z))
                return false;
            v = new Vector3(x, y, z);
            return true;
        }
        private static string Fmt(Vector3 v)
            => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##} {1:0.##} {2:0.##}", v.x, v.y, v.z);
    }
}
