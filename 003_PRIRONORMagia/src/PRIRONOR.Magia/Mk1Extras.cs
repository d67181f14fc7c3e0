/*
 * Armor-related helpers for the local player and for armor stands. A prefix on
 * Character.ApplyDamage lets a powered armor survive one deadly hit, with a cooldown and half the
 * current eitr as the cost. Mk1Rig parents pieces to the live player's bones and orients and
 * stretches them from the rest pose of the "Player" prefab. An ArmorStand.Awake postfix adds
 * Mk1EnSoporte, which polls the stand's slots every half second and builds or tears down a mesh
 * model over the mannequin, hiding its body while the model is shown. The console commands write
 * clamped config values, then reload the armor, reapply a piece or raise a flag for another
 * controller.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // ── Golpe mortal: la armadura aguanta uno cada cierto tiempo ─────
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class MkGolpeMortalPatch
    {
        /// <summary>
        /// Seconds of Time.time that must pass between two saved blows.
        /// </summary>
        public const float Enfriamiento = 45f;
        /// <summary>
        /// Static, so one cooldown is shared by every Player instance in the session. The very
        /// negative start means the first deadly hit always passes the cooldown check.
        /// </summary>
        static float _ultimo = -9999f;

        /// <summary>
        /// As a prefix it runs before ApplyDamage, so scaling hit.m_damage here changes what the
        /// original applies.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer || hit == null || p.IsDead() || !ArmaduraMk1.Powered) return;
            // Las caídas no cuentan.
            if (hit.m_hitType == HitData.HitType.Fall) return;
            // Only hits that would kill are handled: damage equal to health already counts,
            // because the early return needs damage strictly below health. The floor is at least 1
            // whatever the config says.
            float dano = hit.GetTotalDamage();
            float suelo = Mathf.Max(1f, PRIRONOR.Core.CoreConfig.CaidaVidaMinima.Value);
            if (dano < p.GetHealth() || p.GetHealth() <= suelo || Time.time - _ultimo < Enfriamiento) return;
            // The timestamp is set before the damage is scaled, so the cooldown starts from this
            // blow.
            _ultimo = Time.time;
            // The ratio leaves exactly the floor. With health 80, floor 5 and a hit of 200, it
            // gives (80 - 5) / 200 = 0.375, so 75 damage gets through and 5 health remains.
            hit.m_damage.Modify(Mathf.Clamp01((p.GetHealth() - suelo) / dano));
            // The cost is half of the eitr held right now, not a fixed amount.
            p.UseEitr(p.GetEitr() * 0.5f);
            p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("magia_mk_withstands_deadly_blow"));
        }
    }

    // ── Mk-I: piezas enganchadas a los huesos del jugador ────────────
    internal static class Mk1Rig
    {
        /// <summary>
        /// Maps humanoid bone ids to the transform names searched for in the skeleton. Any bone not
        /// listed makes the indexer in Find throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<HumanBodyBones, string> Names = new Dictionary<HumanBodyBones, string>
        {
            { HumanBodyBones.Hips, "Hips" }, { HumanBodyBones.Spine, "Spine2" }, { HumanBodyBones.Head, "Head" },
            { HumanBodyBones.LeftUpperArm, "LeftArm" }, { HumanBodyBones.RightUpperArm, "RightArm" },
            { HumanBodyBones.LeftLowerArm, "LeftForeArm" }, { HumanBodyBones.RightLowerArm, "RightForeArm" },
            { HumanBodyBones.LeftHand, "LeftHand" }, { HumanBodyBones.RightHand, "RightHand" },
            { HumanBodyBones.LeftUpperLeg, "LeftUpLeg" }, { HumanBodyBones.RightUpperLeg, "RightUpLeg" },
            { HumanBodyBones.LeftLowerLeg, "LeftLeg" }, { HumanBodyBones.RightLowerLeg, "RightLeg" },
            { HumanBodyBones.LeftFoot, "LeftFoot" }, { HumanBodyBones.RightFoot, "RightFoot" },
        };

        /// <summary>
        /// Walks every descendant, including inactive ones and the root itself. Returns the first
        /// whose name matches exactly, or null if none does.
        /// </summary>
        internal static Transform Find(Transform root, HumanBodyBones bone)
        {
            string name = Names[bone];
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // Engancha la pieza al hueso de ese lado en el Player y le da el tamaño del suyo.
        internal static bool Attach(GameObject piece, Player player, HumanBodyBones id, string name)
        {
            // The prefab gives a rest pose, so the orientation below does not depend on the live
            // player's current animation frame.
            var prefab = PrefabManager.Instance.GetPrefab("Player");
            if (prefab == null) return false;
            var template = prefab.transform;
            var boneT = Find(template, id);
            var boneR = Find(player.transform, id);
            // If either skeleton lacks the bone, nothing on the piece has been touched yet when
            // false is returned.
            if (boneT == null || boneR == null) return false;

            // Una pieza de extremidad se orienta con la articulación siguiente y se estira a su largo.
            string childName = null;
            // For limb pieces, childName is the next joint and pieza is the piece's length in
            // model units. A "der" suffix picks the right side; any other suffix picks the left.
            var hueso = boneT;
            float pieza = 0f;
            if (name.StartsWith("brazo_"))
            { childName = name.EndsWith("der") ? "RightForeArm" : "LeftForeArm"; pieza = 0.45f; }
            if (name.StartsWith("antebrazo_"))
            { childName = name.EndsWith("der") ? "RightHand" : "LeftHand"; pieza = 0.31f; }
            if (name.StartsWith("muslo_"))
            { childName = name.EndsWith("der") ? "RightLeg" : "LeftLeg"; pieza = 0.425f; }
            if (name.StartsWith("pierna_"))
            { childName = name.EndsWith("der") ? "RightFoot" : "LeftFoot"; pieza = 0.31f; }
            // Cannon, shield and hands only get oriented, never stretched, because pieza stays 0.
            // The cannon always takes the right side.
            if (name == "canon" || name == "escudo" || name.StartsWith("mano_"))
            {
                // La mano se orienta con el antebrazo: se mide desde el hueso padre.
                if (name.StartsWith("mano_")) hueso = boneT.parent;
                // For canon and escudo the search below starts at the hand bone itself, which
                // matches its own name first. The zero vector then hits the guard, so their
                // direction stays template.up.
                childName = name == "canon" || name.EndsWith("der") ? "RightHand" : "LeftHand";
            }
            // These are the fallbacks when no child joint is found: the template's up axis and no
            // stretch.
            Vector3 hacia = template.up;
            float alargan = 1f;
            if (childName != null)
                foreach (var t in hueso.GetComponentsInChildren<Transform>(true))
                    if (t.name == childName)
                    {
                        Vector3 parte = t.position - hueso.position;
                        if (parte.sqrMagnitude <= 1e-6f) break;
                        // The piece's up axis points from the next joint back toward this bone, so
                        // an upper-arm piece points from elbow to shoulder.
                        hacia = -parte.normalized;
                        // If the template's shoulder-to-elbow distance were 0.36, alargan would be
                        // 0.36 / 0.45 = 0.8, and the arm piece would be squeezed to 80 % along its
                        // up axis.
                        if (pieza > 0f) alargan = parte.magnitude / pieza;
                        break;
                    }
            // The template's forward axis is flattened onto the plane perpendicular to hacia.
            // Since normalized yields unit length or zero, the 0.1 check rejects only the case
            // where hacia is parallel to forward.
            Vector3 eje = Vector3.ProjectOnPlane(template.forward, hacia).normalized;
            if (eje.sqrMagnitude < 0.1f) return false;
            Quaternion rot = Quaternion.LookRotation(eje, hacia);

            piece.transform.SetParent(boneR, false);
            piece.transform.localPosition = Vector3.zero;
            // The template bone's rotation is removed to turn the world-space rest rotation into a
            // bone-local one. Under the live bone, the piece then follows the animation with that
            // fixed offset.
            piece.transform.localRotation = Quaternion.Inverse(boneT.rotation) * rot;

            // The config scale is clamped to 0.5–2 and multiplied by the armor's size when the
            // player wears it.
            float s = Mathf.Clamp(MTMagiaPlugin.Mk1Escala.Value, 0.5f, 2f);
            if (ArmaduraMk1.Worn(player)) s *= ArmaduraMk1.Tamano(player);
            var world = boneR.lossyScale;
            // Dividing by the live bone's absolute lossy scale makes the piece's world size s,
            // whatever the bone scale is. Only the y axis gets the limb stretch.
            piece.transform.localScale = new Vector3(s / Mathf.Abs(world.x), s * alargan / Mathf.Abs(world.y), s / Mathf.Abs(world.z));
            return true;
        }
    }

    // ── Mk-I a un soporte de armadura ────────────────────────────────
    [HarmonyPatch(typeof(ArmorStand), "Awake")]
    public static class Mk1SoporteAwakePatch
    {
        // El componente que pinta la armadura encima del maniquí. Vive mientras vive el soporte.
        static void Postfix(ArmorStand __instance)
        {
            // The check keeps a second component from being added if Awake runs again on the same
            // object.
            if (__instance != null && __instance.GetComponent<Mk1EnSoporte>() == null)
                __instance.gameObject.AddComponent<Mk1EnSoporte>();
        }
    }

    // Mira si el soporte lleva una armadura Mk y, si la lleva, pinta sus mallas encima del
    // maniquí y esconde el cuerpo de este.
    public class Mk1EnSoporte : MonoBehaviour
    {
        // Las piezas del modelo que se ponen en el soporte.
        static readonly string[] Piezas = { "casco", "torso", "piernas" };
        /// <summary>
        /// The cache is shared by every stand and built on a variant's first display. Null meshes
        /// are cached as well.
        /// </summary>
        static readonly Dictionary<VarianteMk, Mesh[]> _mallas = new Dictionary<VarianteMk, Mesh[]>();

        const float CadaCuanto = 0.5f;
        /// <summary>
        /// The model is made 4 % taller than the measured mannequin.
        /// </summary>
        const float AltoSobreManiqui = 1.04f;
        /// <summary>
        /// Computed lazily on the first Variante call, with 0 meaning "not computed yet". Lleva
        /// treats a hash of 0 as not worn.
        /// </summary>
        static int _hash, _hashMk2, _hashEscudo, _hashCanon;
        /// <summary>
        /// A scratch list reused across calls and cleared after each use. It is static, so all
        /// stands share it.
        /// </summary>
        static readonly List<Renderer> _rs = new List<Renderer>();

        ArmorStand _soporte;
        GameObject _modelo;
        Renderer _cuerpo;
        VarianteMk _mostrada;
        /// <summary>
        /// This countdown starts at 0, so the first poll happens on the first frame.
        /// </summary>
        float _espera;

         void Awake() => _soporte = GetComponent<ArmorStand>();

        /// <summary>
        /// The order matters. The weapons are re-enabled, then a changed variant (including a
        /// removed one, which gives null) is torn down, then the new one is built. The body is
        /// hidden again every poll while armor is present, even if it was re-enabled after Mostrar.
        /// Swapping Mk1 for Mk2 therefore restores the body and builds the Mk2 model within the
        /// same poll.
        /// </summary>
        void Update()
        {
            _espera -= Time.deltaTime;
            if (_espera > 0f) return;
            _espera = CadaCuanto;
            var variante = Variante();
            bool lleva = variante != null;
            if (Lleva(_hashEscudo) || Lleva(_hashCanon)) EncenderArmas();
            if (_modelo != null && variante != _mostrada) Quitar();
            if (lleva && _modelo == null) Mostrar(variante);
            if (lleva && _cuerpo != null && _cuerpo.enabled) _cuerpo.enabled = false;
        }

        /// <summary>
        /// Mk1 is tested first, so a stand holding both hashes shows Mk1.
        /// </summary>
        VarianteMk Variante()
        {
            if (_hash == 0)
            {
                _hash = "MT_ArmaduraMk1".GetStableHashCode();
                _hashMk2 = "MT_ArmaduraMk2".GetStableHashCode();
                _hashEscudo = "MT_EscudoMk1".GetStableHashCode();
                _hashCanon = "MT_CanonMk1".GetStableHashCode();
            }
            if (Lleva(_hash)) return VarianteMk.Mk1;
            if (Lleva(_hashMk2)) return VarianteMk.Mk2;
            return null;
        }

        /// <summary>
        /// Compares every non-null slot's visual hash with the given hash.
        /// </summary>
        bool Lleva(int hash)
        {
            if (_soporte == null || _soporte.m_slots == null || hash == 0) return false;
            foreach (var s in _soporte.m_slots)
                if (s != null && s.m_visualHash == hash) return true;
            return false;
        }

        // Los renderers del escudo y del cañón en el soporte pueden quedar apagados: se encienden.
        void EncenderArmas()
        {
            // Collects renderers under VisEquipment, inactive ones included, and enables only the
            // two named weapon objects.
            var ve = _soporte.m_visEquipment;
            if (ve == null) return;
            ve.GetComponentsInChildren(true, _rs);
            foreach (var r in _rs)
            {
                if (r == null || r.enabled) continue;
                var n = r.gameObject.name;
                if (n == "MT_Mk1_escudo_mano" || n == "MT_Mk1_canon_soporte") r.enabled = true;
            }
            _rs.Clear();
        }

        /// <summary>
        /// Names are resolved through Pieza: plain for Mk1, "mk2:"-prefixed for Mk2.
        /// </summary>
        static Mesh[] Mallas(VarianteMk v)
        {
            if (_mallas.TryGetValue(v, out var ms)) return ms;
            ms = new Mesh[Piezas.Length];
            for (int i = 0; i < Piezas.Length; i++) ms[i] = Mk1Skin.StandMesh(v.Pieza(Piezas[i]));
            return _mallas[v] = ms;
        }

        /// <summary>
        /// If VisEquipment is missing, nothing is built. The next poll tries again, because _modelo
        /// stays null.
        /// </summary>
        void Mostrar(VarianteMk v)
        {
            var ve = _soporte.m_visEquipment;
            if (ve == null) return;
            _cuerpo = ve.m_bodyModel;

            // Alto y pie del cuerpo del maniquí; si no se pueden medir, los de un jugador normal.
            float alto = 1.85f;
            Vector3 pie = ve.transform.position;
            if (_cuerpo != null)
            {
                var b = _cuerpo.bounds;
                // The foot point is the bottom center of the body renderer's world bounds. The
                // defaults are used when the body is absent or measures 0.5 m or less.
                if (b.size.y > 0.5f) { alto = b.size.y; pie = new Vector3(b.center.x, b.min.y, b.center.z); }
            }

            _modelo = new GameObject("MT_Mk1_soporte");
            _modelo.transform.SetParent(ve.transform, true);
            _modelo.transform.position = pie;
            // Keeps only the horizontal part of the stand's facing, so the model stays upright.
            _modelo.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(ve.transform.forward, Vector3.up), Vector3.up);
            _mostrada = v;

            // The torso's material is used for every piece.
            var mat = Mk1Material.BodyDe(v.Pieza("torso"));
            Bounds? model = null;
            // Las mallas comparten origen: se mide la caja de todas juntas para una sola escala.
            var piezas = new Transform[Piezas.Length];
            var mallas = Mallas(v);
            for (int i = 0; i < mallas.Length; i++)
            {
                if (mallas[i] == null) continue;
                var go = new GameObject(Piezas[i]);
                go.transform.SetParent(_modelo.transform, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = mallas[i];
                var mr = go.AddComponent<MeshRenderer>();
                if (mat != null) mr.sharedMaterial = mat;
                piezas[i] = go.transform;
                if (model == null) model = mallas[i].bounds;
                else { var m = model.Value; m.Encapsulate(mallas[i].bounds); model = m; }
            }
            // If no mesh exists, the empty root is removed and the body restored. The poll then
            // retries every half second, which stays cheap because the meshes are cached.
            if (model == null) { Quitar(); return; }

            // La malla llega un poco por encima del maniquí.
            float sobreManiqui = alto * AltoSobreManiqui;
            // A mannequin 1.8 tall gives 1.872; with combined bounds 2.0 tall, f = 0.936. Dividing
            // by VisEquipment's lossy y scale makes that the world height.
            float f = sobreManiqui / Mathf.Max(0.01f, model.Value.size.y);
            _modelo.transform.localScale = Vector3.one * f / Mathf.Max(0.0001f, ve.transform.lossyScale.y);

            foreach (var pieza in piezas)
                if (pieza != null) pieza.localPosition = -new Vector3(model.Value.center.x, model.Value.min.y, model.Value.center.z);

            if (_cuerpo != null) _cuerpo.enabled = false;
        }

        // Quita el modelo y vuelve a mostrar el cuerpo del maniquí.
        void Quitar()
        {
            if (_modelo != null) Destroy(_modelo);
            _modelo = null;
            _mostrada = null;
            if (_cuerpo != null) _cuerpo.enabled = true;
        }

        /// <summary>
        /// Destroying the component also removes the model and gives the mannequin back its body.
        /// </summary>
        void OnDestroy() => Quitar();
    }

    // ── Consola: recargar el modelo y ajustar sus piezas ─────────────
    public class Mk1RecargarCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_reload";
        public override string Help => "Reload the Mk-I model and textures from Models/ without restarting the game";
        public override void Run(string[] args)
        {
            // Reload happens unconditionally; the command takes no arguments.
            ArmaduraMk1.Recargar();
            global::Console.instance.Print(PRIRONOR.Core.I18n.Tr.Get("magia_mk_i_reloaded_if_doesn"));
        }
    }

    public class Mk1EscudoModeloCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_shield_model";
        public override string Help => "mt_mk1_shield_model <1|2> — switch the Mk-I Shield model (1 = escudo.blend, 2 = escudo2.blend)";
        public override void Run(string[] args)
        {
            // A missing or non-numeric argument leaves the config unchanged, but the model still
            // reloads and reapplies. A value of 5 is clamped to 2.
            if (args.Length >= 1 && int.TryParse(args[0], out int n))
                MTMagiaPlugin.Mk1EscudoModelo.Value = Mathf.Clamp(n, 1, 2);
            ArmaduraMk1.Recargar();
            ArmaduraMk1.ReaplicarEscudo(Player.m_localPlayer);
            global::Console.instance.Print("Mk-I shield model: " + MTMagiaPlugin.Mk1EscudoModelo.Value);
        }
    }

    public class Mk1CascoCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_helmet";
        public override string Help => "mt_mk1_helmet <size> — Mk-I helmet size (1 = as the model, default)";
        public override void Run(string[] args)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Commas become dots, so "1,2" parses as 1.2 under the invariant culture. The value is
            // clamped to 0.5–1.3.
            if (args.Length >= 1 && float.TryParse(args[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float v))
                MTMagiaPlugin.Mk1CascoEscala.Value = Mathf.Clamp(v, 0.5f, 1.3f);
            ArmaduraMk1.Recargar();
            global::Console.instance.Print($"Mk-I helmet: ×{MTMagiaPlugin.Mk1CascoEscala.Value:0.##}  ({Help})");
        }
    }

    public class Mk1ReiniciarCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_reset";
        public override string Help => "Cheat: lets you power the Mk-I again today (resets the once-per-day limit)";
        /// <summary>
        /// Marks the command as a cheat for the console.
        /// </summary>
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            Mk1Diaria.Reiniciar(Player.m_localPlayer);
            global::Console.instance.Print("Mk-I: daily limit reset");
        }
    }

    public class Mk1TemblorCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_shake";
        public override string Help => "mt_mk1_shake <step> [fall] — Mk-I camera shake (0 = none; default 0.8 and 0.6)";
        public override void Run(string[] args)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Each value is written only when given and parseable. Negatives become 0, and 0 turns
            // the shake off.
            if (args.Length >= 1 && float.TryParse(args[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float paso))
                MTMagiaPlugin.Mk1TemblorPaso.Value = Mathf.Max(0f, paso);
            if (args.Length >= 2 && float.TryParse(args[1].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float caida))
                MTMagiaPlugin.Mk1TemblorCaida.Value = Mathf.Max(0f, caida);
            global::Console.instance.Print($"Mk-I shake: step {MTMagiaPlugin.Mk1TemblorPaso.Value:0.##}, fall {MTMagiaPlugin.Mk1TemblorCaida.Value:0.##}  ({Help})");
        }
    }

    public class Mk1BrazosCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_arms";
        public override string Help => "mt_mk1_arms <degrees> — close (+) or open (−) the Mk-I arms; 0 = as the model";
        public override void Run(string[] args)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (args.Length >= 1 && float.TryParse(args[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float v))
            {
                // The reload happens only after a valid value, which is clamped to ±60 degrees.
                MTMagiaPlugin.Mk1BrazosGrados.Value = Mathf.Clamp(v, -60f, 60f);
                ArmaduraMk1.Recargar();   // reconstruir el modelo con la nueva pose
            }
            global::Console.instance.Print($"Mk-I arms: {MTMagiaPlugin.Mk1BrazosGrados.Value:0.#}°  ({Help})");
        }
    }

    public class Mk1EscudoCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_shield";
        public override string Help => Uso;
        public const string Uso = "mt_mk1_shield <size> [offset] [flip 0|1] [rotX rotY rotZ] [height] — Mk-I shield in hand (default 1.2 -0.09 1 15 0 0 0)";
        public override void Run(string[] args)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // F falls back to def when the index is missing or does not parse. The scale, offset
            // and height fall back to their current values, so a bad argument keeps them
            // unchanged.
            float F(int i, float def) => args.Length > i && float.TryParse(args[i].Replace(',', '.'), System.Globalization.NumberStyles.Float, ci, out float v) ? v : def;
            if (args.Length >= 1) MTMagiaPlugin.Mk1EscudoManoEscala.Value = Mathf.Clamp(F(0, MTMagiaPlugin.Mk1EscudoManoEscala.Value), 0.2f, 4f);
            if (args.Length >= 2) MTMagiaPlugin.Mk1EscudoManoSeparacion.Value = Mathf.Clamp(F(1, MTMagiaPlugin.Mk1EscudoManoSeparacion.Value), -1f, 1f);
            // An unparseable flip argument falls back to 1, which turns flip on.
            if (args.Length >= 3) MTMagiaPlugin.Mk1EscudoManoVoltear.Value = F(2, 1f) != 0f;
            // Rotation needs all three components. An unparseable one becomes 0, and height can
            // only be given after a rotation.
            if (args.Length >= 6) MTMagiaPlugin.Mk1EscudoManoGiro.Value = new Vector3(F(3, 0f), F(4, 0f), F(5, 0f));
            if (args.Length >= 7) MTMagiaPlugin.Mk1EscudoManoAltura.Value = Mathf.Clamp(F(6, MTMagiaPlugin.Mk1EscudoManoAltura.Value), -2f, 2f);
            // A false result means the shield could not be reapplied, and the printout adds the
            // hint to equip it.
            bool encima = ArmaduraMk1.ReaplicarEscudo(Player.m_localPlayer);
            var g = MTMagiaPlugin.Mk1EscudoManoGiro.Value;
            global::Console.instance.Print($"Mk-I shield: size {MTMagiaPlugin.Mk1EscudoManoEscala.Value:0.##} · offset {MTMagiaPlugin.Mk1EscudoManoSeparacion.Value:0.##} · height {MTMagiaPlugin.Mk1EscudoManoAltura.Value:0.##} · " +
                $"flip {(MTMagiaPlugin.Mk1EscudoManoVoltear.Value ? 1 : 0)} · rotation {g.x:0} {g.y:0} {g.z:0}" + (encima ? "" : "  (equip the Mk-I shield to see it)"));
        }
    }

    public class Mk1CanonCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_cannon";
        public override string Help => Uso;
        public const string Uso = "mt_mk1_cannon <size> [x y z] [rotX rotY rotZ] — Mk-I cannon on the forearm (x: out of the arm, y: to the elbow, z: forward; default 1 0.1 0.05 0 0 0 0)";
        public override void Run(string[] args)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            float F(int i, float def) => args.Length > i && float.TryParse(args[i].Replace(',', '.'), System.Globalization.NumberStyles.Float, ci, out float v) ? v : def;
            if (args.Length >= 1) MTMagiaPlugin.Mk1CanonEscala.Value = Mathf.Clamp(F(0, MTMagiaPlugin.Mk1CanonEscala.Value), 0.2f, 4f);
            // Position needs three values and rotation three more. Unparseable components become
            // 0.
            if (args.Length >= 4) MTMagiaPlugin.Mk1CanonPos.Value = new Vector3(F(1, 0f), F(2, 0f), F(3, 0f));
            if (args.Length >= 7) MTMagiaPlugin.Mk1CanonGiro.Value = new Vector3(F(4, 0f), F(5, 0f), F(6, 0f));
            // The cannon is not rebuilt here; only the CanonReaplicar flag is raised.
            ArmaduraMk1Ctrl.CanonReaplicar = true;
            var p = MTMagiaPlugin.Mk1CanonPos.Value; var g = MTMagiaPlugin.Mk1CanonGiro.Value;
            global::Console.instance.Print($"Mk-I cannon: size {MTMagiaPlugin.Mk1CanonEscala.Value:0.##} · position {p.x:0.##} {p.y:0.##} {p.z:0.##} · rotation {g.x:0} {g.y:0} {g.z:0}");
        }
    }

    public class Mk1CamaraCommand : ConsoleCommand
    {
        public override string Name => "mt_mk1_camera";
        public override string Help => "mt_mk1_camera <factor> — camera height/distance with the Mk-I (1 = as without armor; default 1.45)";
        public override void Run(string[] args)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (args.Length >= 1 && float.TryParse(args[0].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float v))
            { MTMagiaPlugin.Mk1Camara.Value = Mathf.Clamp(v, 0.5f, 3f); ArmaduraMk1Ctrl.CamaraReaplicar = true; }
            global::Console.instance.Print($"Mk-I camera: ×{MTMagiaPlugin.Mk1Camara.Value:0.##}  ({Help})");
        }
    }
}
