/*
 * Adds three craftable consumable scrolls (healing, detox, stamina) with their paper and ink
 * ingredients, and a barrier spell that breaks hostile projectiles and staggers attacking enemies.
 * It also adds an elemental-resistance status, a stone crust drawn over a character's meshes, and
 * a fire-pillar particle effect. Registrar registers the items and their companion-backpack
 * handlers. The UseItem prefix sends a scroll used by the local player to Usar. The DoCrafting
 * prefix and postfix share static fields, so each craft's prefix must be followed by its own
 * postfix, which charges eitr only when the crafted count actually rose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Magia
{
    public static class PergaminosConsumibles
    {
        /// <summary>
        /// The UseItem patch matches these names against m_dropPrefab.name, and the scroll recipes
        /// require Papel and Tinta by these names, so renaming one changes every match.
        /// </summary>
        public const string Papel = "MT_PapelPergamino";
        public const string Tinta = "MT_TintaMagica";
        public const string Curacion = "MT_PergaminoCuracion";
        public const string Desintoxicacion = "MT_PergaminoDesintoxicacion";
        public const string Estamina = "MT_PergaminoEstamina";

        /// <summary>
        /// Flat amounts, not fractions: the same 30 health and 60 stamina apply both in Usar and in
        /// the backpack handlers registered below.
        /// </summary>
        private const float CuraInstantanea = 30f;
        private const float EstaminaInstantanea = 60f;

        /// <summary>
        /// Maps a scroll prefab to the spell id needed to write it. Healing and stamina both need
        /// "curar", and detox needs "antidoto". Any other name, null included, gives null, which
        /// the crafting prefix treats as not a scroll.
        /// </summary>
        public static string HechizoDe(string prefab)
        {
            if (prefab == Curacion || prefab == Estamina) return "curar";
            if (prefab == Desintoxicacion) return "antidoto";
            return null;
        }

        /// <summary>
        /// Registers five items through Bastones.Objeto. Paper comes from the workbench and ink
        /// from the cauldron. Each scroll takes one paper, one ink and a herb. It then puts a
        /// handler for each scroll into MochilaNpc.Usos, keyed by prefab name.
        /// </summary>
        public static void Registrar()
        {
            Bastones.Objeto(Papel, "papel_pergamino",
                Tr.Token("magia_papel_pergamino"), Tr.Token("magia_papel_pergamino_d"),
                0.1f, 50, false,
                new[]
                {
                    new RequirementConfig("LeatherScraps", 2, 0, true),
                    new RequirementConfig("Resin", 1, 0, true)
                },
                CraftingStations.Workbench, 2);
            Bastones.Objeto(Tinta, "tinta_magica",
                Tr.Token("magia_tinta_magica"), Tr.Token("magia_tinta_magica_d"),
                0.3f, 20, false,
                new[]
                {
                    new RequirementConfig("Coal", 1, 0, true),
                    new RequirementConfig("Blueberries", 2, 0, true),
                    new RequirementConfig("GreydwarfEye", 1, 0, true)
                },
                CraftingStations.Cauldron, 2);
            Bastones.Objeto(Curacion, "pergamino_curacion",
                Tr.Token("magia_pergamino_curacion"), Tr.Token("magia_pergamino_curacion_d"),
                0.2f, 10, true,
                new[]
                {
                    new RequirementConfig(Papel, 1, 0, true),
                    new RequirementConfig(Tinta, 1, 0, true),
                    new RequirementConfig("Dandelion", 2, 0, true)
                },
                CraftingStations.Workbench, 1);
            Bastones.Objeto(Desintoxicacion, "pergamino_desintoxicacion",
                Tr.Token("magia_pergamino_desintoxicacion"), Tr.Token("magia_pergamino_desintoxicacion_d"),
                0.2f, 10, true,
                new[]
                {
                    new RequirementConfig(Papel, 1, 0, true),
                    new RequirementConfig(Tinta, 1, 0, true),
                    new RequirementConfig("Thistle", 1, 0, true)
                },
                CraftingStations.Workbench, 1);
            Bastones.Objeto(Estamina, "pergamino_estamina",
                Tr.Token("magia_pergamino_estamina"), Tr.Token("magia_pergamino_estamina_d"),
                0.2f, 10, true,
                new[]
                {
                    new RequirementConfig(Papel, 1, 0, true),
                    new RequirementConfig(Tinta, 1, 0, true),
                    new RequirementConfig("Honey", 2, 0, true)
                },
                CraftingStations.Workbench, 1);
            // El mismo funcionamiento para ti y para tu gente: un pergamino a una
            // mochila con acompañante en la espalda.
            PRIRONOR.Core.Npc.MochilaNpc.Usos[Curacion] = (quien, sobre) =>
            {
                // Returns false when there is no living target, so the caller can tell nothing was
                // applied. Any Character can be healed, not only players.
                if (sobre == null || sobre.IsDead()) return false;
                sobre.Heal(CuraInstantanea, true);
                return true;
            };
            PRIRONOR.Core.Npc.MochilaNpc.Usos[Estamina] = (quien, sobre) =>
            {
                // Only Player targets receive stamina; any other character makes the handler
                // return false.
                Player pl = sobre as Player;
                if (pl == null || pl.IsDead()) return false;
                pl.AddStamina(EstaminaInstantanea);
                return true;
            };
            PRIRONOR.Core.Npc.MochilaNpc.Usos[Desintoxicacion] = (quien, sobre) =>
            {
                // A null target or a missing SEMan returns false. Otherwise Poison and Burning are
                // removed by stable hash and true is returned even if neither was active.
                SEMan m = sobre != null ? sobre.GetSEMan() : null;
                if (m == null) return false;
                m.RemoveStatusEffect("Poison".GetStableHashCode(), true);
                m.RemoveStatusEffect("Burning".GetStableHashCode(), true);
                return true;
            };
        }

        /// <summary>
        /// Chooses a cooldown group: healing gives "vida", stamina gives "estamina", and every
        /// other prefab gives "limpieza", so an unknown prefab falls to the detox branch. It
        /// returns false with no effect while that group is not ready. Otherwise it spends the
        /// group, applies the effect and returns true, which is what lets the caller remove one
        /// scroll.
        /// </summary>
        public static bool Usar(Player p, string prefab)
        {
            string grupo = prefab == Curacion ? "vida"
                        : prefab == Estamina ? "estamina"
                        : "limpieza";
            if (!EsperasConsumibles.Listo(p, grupo))
            {
                return false;
            }
            EsperasConsumibles.Gastar(grupo);
            if (prefab == Curacion)
            {
                p.Heal(CuraInstantanea, true);
                Vfx.Heal(p, Vfx.Verde, true, 1.5f, false);
                Fx.AddSE(p, "MT_Regeneracion", 0f);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_scroll_heal_used"));
            }
            else if (prefab == Estamina)
            {
                p.AddStamina(EstaminaInstantanea);
                Vfx.Heal(p, Vfx.Dorado, true, 1.2f, false);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_scroll_stamina_used"));
            }
            else
            {
                // Detox on the player goes through Purify.Local, not the two hash removals the
                // backpack handler uses.
                Purify.Local(p, false);
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_scroll_detox_used"));
            }
            Cronica.AnotarUnaVez(p, "pergamino_efecto", "cronica_scroll_used");
            return true;
        }
    }

    // --- Usar un pergamino consumible lo aplica al jugador local; si se apunta
    // a una mochila de acompañante, se deja el uso normal.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class PergaminoConsumibleUsePatch
    {
        /// <summary>
        /// In a Harmony prefix, returning true runs the original UseItem and false skips it.
        /// Non-scroll items pass through untouched. A scroll used by any humanoid other than the
        /// local player is swallowed with no effect. A scroll used while hovering a MochilaNpc is
        /// left to the original method.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
        {
            // A null item or missing drop prefab yields a null name, which matches no scroll
            // constant, so the original runs.
            string prefab = __1 != null && __1.m_dropPrefab != null ? __1.m_dropPrefab.name : null;
            if (prefab != PergaminosConsumibles.Curacion
                && prefab != PergaminosConsumibles.Desintoxicacion
                && prefab != PergaminosConsumibles.Estamina)
            {
                return true;
            }
            Player p = __instance as Player;
                if (p == null || p != Player.m_localPlayer)
                {
                    return false;
                }
            UnityEngine.GameObject sobre = p.GetHoverObject();
            // GetComponentInParent also catches hovering a child collider of the backpack object.
            if (sobre != null && sobre.GetComponentInParent<PRIRONOR.Core.Npc.MochilaNpc>() != null)
            {
                return true;
            }
            // One scroll is removed only when Usar succeeds, so a scroll on cooldown stays in the
            // inventory. If __0 is null, the player's own inventory is used. The method returns
            // false either way, so the original UseItem never runs for a handled scroll.
            if (PergaminosConsumibles.Usar(p, prefab))
            {
                (__0 ?? p.GetInventory()).RemoveOneItem(__1);
            }
            return false;
        }
    }

    // --- Fabricar un pergamino exige conocer su hechizo y cuesta eitr (el coste
    // del hechizo por ManaMult), que solo se cobra si el pergamino se fabricó.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class PergaminoConsumibleEscribirPatch
    {
        /// <summary>
        /// The scroll's eitr cost is the spell's ManaCost times this factor, so a spell costing 20
        /// eitr needs 30 eitr to write.
        /// </summary>
        public const float ManaMult = 1.5f;
        /// <summary>
        /// Hands data from the prefix to the postfix of the same DoCrafting call. A null _nombre
        /// means no scroll craft is pending, and the postfix then does nothing.
        /// </summary>
        private static string _nombre;
        private static int _antes;
        private static float _costo;

        public static float Costo(Player p, Spell s)
        {
            // A null spell costs 0, so a spell id missing from SpellBook makes its scroll free to
            // write.
            return s == null ? 0f : Caster.ManaCost(p, s) * ManaMult;
        }

        /// <summary>
        /// Clears _nombre first so a value left from an earlier call cannot trigger a charge. It
        /// reads the private m_craftRecipe through Traverse. Non-scroll recipes and a null player
        /// run the original. An unknown spell or too little eitr shows a message and skips the
        /// craft. Otherwise it stores the item count before crafting, along with the cost.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            _nombre = null;
            Recipe recipe = Traverse.Create(__instance)
                .Field("m_craftRecipe").GetValue<Recipe>();
            ItemDrop item = recipe != null ? recipe.m_item : null;
            string hechizo = item != null ? PergaminosConsumibles.HechizoDe(item.gameObject.name) : null;
            if (hechizo == null || player == null)
            {
                return true;
            }
            // Find can return null. The message then falls back to the raw id, and Costo returns
            // 0.
            Spell s = SpellBook.All.Find(x => x.Id == hechizo);
            if (!Pergaminos.Knows(player, hechizo))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("magia_scroll_need_spell", s != null ? s.Name : hechizo));
                return false;
            }
            float coste = Costo(player, s);
            if (player.GetEitr() < coste)
            {
                // The shown cost is rounded up, so a cost of 22.5 is displayed as 23.
                player.Message(MessageHud.MessageType.Center, Tr.Get("magia_scroll_need_mana", Mathf.CeilToInt(coste)));
                return false;
            }
            _nombre = recipe.m_item.m_itemData.m_shared.m_name;
            // The count is taken by the shared display name, the same key the postfix counts by.
            _antes = player.GetInventory().CountItems(_nombre);
            _costo = coste;
            return true;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix returned false; those paths leave _nombre
        /// null, so nothing is charged. Eitr is taken only if the count grew, meaning the scroll
        /// was actually produced. _nombre is then cleared for the next craft.
        /// </summary>
        private static void Postfix(Player player)
        {
            if (_nombre == null || player == null)
            {
                return;
            }
            if (player.GetInventory().CountItems(_nombre) > _antes)
            {
                player.UseEitr(_costo);
            }
            _nombre = null;
        }
    }

    // ============================================================
    // Perturbar la magia — Escuela de la Barrera
    //
    // Rompe conjuros y proyectiles enemigos ENTRANTES en un radio y hace
    // tambalear a los enemigos cercanos que estén atacando. El radio crece
    // con el rango de la escuela y con la potencia (pw).
    // ============================================================
    public static class PerturbarMagia
    {
        public const string Id = "perturbar_magia";
        public static readonly Color Violeta = new Color(0.62f, 0.40f, 1f);
        /// <summary>
        /// Field reference to Projectile's private m_damage, read by EsMagico.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> DanoDe =
            AccessTools.FieldRefAccess<Projectile, HitData.DamageTypes>("m_damage");

        // Radio con la escuela (las dos primeras al ser rango dos no la suben).
        public static float Radio(int sobre) { return 10f + 1.5f * Mathf.Clamp(sobre, 0, 4); }

        public static void Lanzar(Player p, float pw)
        {
            int rango = Mathf.Max(0, Escuelas.Rank(p, Escuela.Barrera) - 2);
            float r = Radio(rango) * Mathf.Clamp(pw, 0.8f, 1.2f);
            Vector3 centro = p.GetCenterPoint();
            // Rompe conjuros/flechas entrantes mágicos (o todos con la escuela alta)
            List<Projectile> romper = new List<Projectile>();
            ProyectilesVivos.Limpiar();
            foreach (Projectile pr in ProyectilesVivos.Todos)
            {
                if (pr == null) continue;
                // Comparing squared distances against r*r avoids a square root per projectile.
                if ((pr.transform.position - centro).sqrMagnitude > r * r) continue;
                Character dueno = ProyectilesVivos.Dueno(pr);
                // The caster's own projectiles are skipped, as are those owned by non-enemies.
                // Ownerless projectiles remain candidates.
                if (dueno == p) continue;
                if (dueno != null && !BaseAI.IsEnemy(p, dueno)) continue;
                // At rango 0 (rank 2 or lower) only projectiles judged magical are broken; from
                // rango 1 (rank 3) every hostile projectile in range is broken.
                if (EsMagico(pr) || rango >= 1) romper.Add(pr);
            }
            foreach (Projectile pr in romper)
            {
                Deshacer(pr.transform.position);
                ProyectilesVivos.Romper(pr);
            }
            // Hace tambalear a enemigos cercanos que estén atacando
            foreach (Character c in Fx.EnemiesInRadius(p, p.transform.position, r * 0.6f))
            {
                // Staggering uses 60% of the radius and hits only enemies mid-attack. Bosses are
                // exempt.
                if (!c.InAttack() || c.IsBoss()) continue;
                Vector3 dir = c.transform.position - p.transform.position;
                // When the enemy is within 0.1 m (squared 0.01), the player's forward is used
                // instead of normalizing a near-zero vector.
                c.Stagger(dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward);
                Deshacer(c.GetCenterPoint());
            }
            // The value passed is 3 at rango 0, rising by 0.5 per rango to 5 at rango 4 and above.
            Fx.AddSE(p, "MT_Perturbacion", 3f + 0.5f * Mathf.Min(rango, 4));
            Onda(centro, r);
            if (romper.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, Tr.Get("magia_disturb_done", romper.Count));
        }

        /// <summary>
        /// Compares elemental damage with physical damage, where the generic m_damage counts as
        /// physical. Example: fire 10 against slash 15 gives 10 ≥ 7.5, so magical; fire 5 against
        /// slash 15 gives 5 &lt; 7.5, so not. A projectile with no damage at all, or whose field
        /// can't be read, counts as magical.
        /// </summary>
        private static bool EsMagico(Projectile pr)
        {
            HitData.DamageTypes d;
            try { d = DanoDe(pr); } catch { return true; }
            float magico = d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            float fisico = d.m_blunt + d.m_slash + d.m_pierce + d.m_damage;
            return magico + fisico <= 0f ? true : magico >= fisico * 0.5f;
        }

        // Chispas violetas donde se deshace un hechizo.
        private static void Deshacer(Vector3 pos)
        {
            // A short burst of 36 sparks at the given point, used both for broken projectiles and
            // staggered enemies.
            Particulas.Spawn(pos, new Particulas.Config
            {
                ColorA = new Color(Violeta.r, Violeta.g, Violeta.b, 0.95f),
                ColorB = new Color(1f, 1f, 1f, 0.6f),
                LifeMin = 0.25f, LifeMax = 0.5f,
                SpeedMin = 2.5f, SpeedMax = 5f,
                SizeMin = 0.06f, SizeMax = 0.16f,
                Radius = 0.3f, Burst = 36, Grow = 0.2f
            }, null);
        }

        /// <summary>
        /// Six wind streaks at 60° steps around the up axis cover the full circle, each 0.7 of the
        /// radius long. The ring particles' speed scales with the radius. At 0.8–1.1 × radius for
        /// 0.4–0.7 s, they travel about 0.32–0.77 of the radius before any drag.
        /// </summary>
        private static void Onda(Vector3 centro, float radio)
        {
            for (int i = 0; i < 6; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward;
                Vfx.Wind(centro, dir, radio * 0.7f, 30f,
                    new Color(Violeta.r, Violeta.g, Violeta.b, 0.8f), true);
            }
            Particulas.Spawn(centro, new Particulas.Config
            {
                ColorA = new Color(Violeta.r, Violeta.g, Violeta.b, 0.7f),
                ColorB = new Color(0.9f, 0.85f, 1f, 0.3f),
                LifeMin = 0.4f, LifeMax = 0.7f,
                SpeedMin = radio * 0.8f, SpeedMax = radio * 1.1f,
                SizeMin = 0.08f, SizeMax = 0.2f,
                Radius = 0.4f, Burst = 80, Grow = 0f
            }, null);
        }
    }

    // Estado tras perturbar la magia: resistencia a daños elementales; la
    // duración llega como skillLevel.
    public class SE_Perturbacion : MagicSE
    {
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A positive skillLevel replaces m_ttl. Zero or less keeps the duration the base left
            // in place.
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
        {
            // Only the five elemental types become Resistant; physical damage is left as it was.
            modifiers.Apply(new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Resistant }
            });
        }
    }

    // ------------------------------------------------------------
    // Piel de piedra: una capa de piedra agrietada que cubre al personaje
    // TAL COMO ES (copias de su malla) mientras dura, y al terminar se quita.
    // ------------------------------------------------------------
    public class PielPiedraCapa : MonoBehaviour
    {
        /// <summary>
        /// The name starts with "MT_", and Update skips renderers whose name starts that way, so
        /// copies are never copied again.
        /// </summary>
        private const string CopiaNombre = "MT_PielPiedraCopia";
        /// <summary>
        /// Shared by every instance and built lazily the first time the bundle material is
        /// available.
        /// </summary>
        private static UnityEngine.Material _mat;
        private static readonly int Aparicion = Shader.PropertyToID("_Appear");
        /// <summary>
        /// Maps each original renderer to its stone copy, so each original is copied only once.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> _copias =
            new Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer>();
        /// <summary>
        /// Reused buffer for GetComponentsInChildren, so each rescan does not allocate a new list.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> _piezas = new List<SkinnedMeshRenderer>();
        private MaterialPropertyBlock _bloque;
        /// <summary>
        /// Start time, end time and next rescan time of the crust, all in Time.time seconds.
        /// </summary>
        private float _nace, _hasta, _revisar;

        // Envolver toda la malla del personaje dura `segundos`.
        public static void Mostrar(Character p, float segundos)
        {
            // Nothing happens when the character is null or the EfectosPropios setting is off. An
            // existing component is reused, so casting again restarts the fade-in and end time
            // instead of stacking a second crust. Setting _revisar to 0 forces a rescan on the
            // next Update.
            if (p == null || !MTMagiaPlugin.EfectosPropios.Value) return;
            PielPiedraCapa c = p.GetComponent<PielPiedraCapa>()
                ?? p.gameObject.AddComponent<PielPiedraCapa>();
            c._nace = Time.time;
            c._hasta = Time.time + segundos;
            c._revisar = 0f;
            Particulas.Tierra(p.transform.position, 0.8f, 0.8f);
            Fx.Visual("sfx_rock_destroyed", p.GetCenterPoint(), 1f);
            Particulas.Spawn(p.GetCenterPoint(), new Particulas.Config
            {
                ColorA = new Color(1f, 0.85f, 0.35f, 1f), ColorB = new Color(1f, 0.6f, 0.15f, 1f),
                LifeMin = 0.4f, LifeMax = 0.9f, SpeedMin = 1.5f, SpeedMax = 4f,
                SizeMin = 0.03f, SizeMax = 0.08f, Gravity = 0.6f, Radius = 0.5f,
                Burst = 40, Additive = true, FadeIn = 0.02f, Grow = 0.4f
            }, null);
        }

        // Se rompe antes de la cuenta.
        public static void Romper(Character p)
        {
            // Removes the crust early if there is one, but the break effects play in every case.
            if (p == null) return;
            PielPiedraCapa c = p.GetComponent<PielPiedraCapa>();
            if (c != null) c.Quitar();
            Vector3 pos = p.GetCenterPoint();
            Particulas.Tierra(pos - Vector3.up * 0.6f, 1.1f, 2.2f);
            Fx.Visual("vfx_RockDestroyed", pos, 0.9f);
            Fx.Visual("sfx_rock_destroyed", pos, 1f);
        }

        /// <summary>
        /// Removes the crust once its time has passed. If the bundle material is missing, Update
        /// returns before making copies and tries again next frame. Every half second it copies any
        /// new skinned renderer, so equipment put on mid-effect is also covered.
        /// </summary>
        private void Update()
        {
            if (Time.time >= _hasta)
            {
                Quitar();
                return;
            }
            if (_mat == null)
            {
                UnityEngine.Material s = MTBundle.Material("MT_PielPiedra");
                if (s == null) return;
                // HideAndDontSave keeps the cloned material out of the scene and stops it being
                // unloaded with the scene.
                _mat = new UnityEngine.Material(s) { hideFlags = HideFlags.HideAndDontSave };
                _mat.SetColor("_ColorDark", new Color(0.22f, 0.20f, 0.18f, 1f));
                _mat.SetColor("_ColorLight", new Color(0.50f, 0.46f, 0.40f, 1f));
                _mat.SetColor("_CrackColor", new Color(0.95f, 0.48f, 0.10f, 1f));
                _mat.SetFloat("_CrackGlow", 1.5f);
                _mat.SetFloat("_CrackWidth", 0.045f);
                _mat.SetFloat("_CellScale", 8f);
                _mat.SetFloat("_Opacity", 0.97f);
            }
            // Replicar la malla del personaje cada medio segundo (cambios de equipo)
            if (Time.time >= _revisar)
            {
                _revisar = Time.time + 0.5f;
                GetComponentsInChildren<SkinnedMeshRenderer>(_piezas);
                foreach (SkinnedMeshRenderer orig in _piezas)
                {
                    if (orig == null || orig.sharedMesh == null || orig.name.StartsWith("MT_"))
                        continue;
                    if (_copias.ContainsKey(orig)) continue;
                    GameObject g = new GameObject(CopiaNombre) { layer = orig.gameObject.layer };
                    // Same parent and same local transform put the copy exactly where the original
                    // sits.
                    g.transform.SetParent(orig.transform.parent, false);
                    g.transform.localPosition = orig.transform.localPosition;
                    g.transform.localRotation = orig.transform.localRotation;
                    g.transform.localScale = orig.transform.localScale;
                    SkinnedMeshRenderer r = g.AddComponent<SkinnedMeshRenderer>();
                    r.sharedMesh = orig.sharedMesh;
                    // Sharing the bone array and root bone makes the copy deform with the same
                    // animated skeleton.
                    r.bones = orig.bones;
                    r.rootBone = orig.rootBone;
                    // Shadows are off so the crust does not add a second shadow over the
                    // character's own.
                    r.updateWhenOffscreen = true;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    // One slot per submesh, all using the stone material, so every part of the
                    // mesh is covered.
                    UnityEngine.Material[] mats = new UnityEngine.Material[orig.sharedMesh.subMeshCount];
                    for (int i = 0; i < mats.Length; i++) mats[i] = _mat;
                    r.sharedMaterials = mats;
                    _copias[orig] = r;
                }
            }
            // Aparición y desvanecido de la costra
            float k = Mathf.Clamp01((Time.time - _nace) / 0.25f)
                    * Mathf.Clamp01((_hasta - Time.time) / 0.5f);
            // k is a 0.25 s fade-in times a 0.5 s fade-out. For a 10 s crust, k is 0.4 at 0.1 s, 1
            // in between, and 0.4 again 0.2 s before the end. A single property block sets _Appear
            // on each copy without touching the shared material.
            if (_bloque == null) _bloque = new MaterialPropertyBlock();
            _bloque.SetFloat(Aparicion, k);
            foreach (KeyValuePair<SkinnedMeshRenderer, SkinnedMeshRenderer> par in _copias)
            {
                if (par.Value == null) continue;
                // A copy is shown only while its original is enabled and active, so a removed or
                // hidden piece of gear also hides its crust. A destroyed original hides it as
                // well.
                par.Value.enabled = par.Key != null && par.Key.enabled
                                    && par.Key.gameObject.activeInHierarchy;
                par.Value.SetPropertyBlock(_bloque);
            }
        }

        /// <summary>
        /// Clearing the dictionary before destroying the component leaves OnDestroy nothing to
        /// destroy twice. The next Mostrar then adds a fresh component.
        /// </summary>
        private void Quitar()
        {
            foreach (SkinnedMeshRenderer r in _copias.Values)
                if (r != null) Destroy(r.gameObject);
            _copias.Clear();
            Destroy(this);
        }

        /// <summary>
        /// Handles the component or character being destroyed some other way, so copies are not
        /// left attached to the skeleton.
        /// </summary>
        private void OnDestroy()
        {
            foreach (SkinnedMeshRenderer r in _copias.Values)
                if (r != null) Destroy(r.gameObject);
        }
    }

    // --- El pilar de fuego nace del suelo y sube. Tres capas para que parezca
    // un volumen (llama exterior, núcleo claro y anillo en el suelo); dejan de
    // emitir tras `segundos` y se destruyen.
    public static class PilarFuegoVfx
    {
        /// <summary>
        /// Builds three particle layers under one object, limits them to a single non-looping run
        /// of `segundos`, and destroys the object 2 s after that. The 2 s margin exceeds the
        /// longest particle life of 0.88 s.
        /// </summary>
        public static void Crear(Vector3 pos, float radio, float alto, float segundos)
        {
            GameObject go = new GameObject("MT_PilarFuego");
            go.transform.position = pos;
            float v = 0.8f; // vida de las partículas
            // A speed, not a rate: a 6 m pillar gives 7.5 m/s, so a fastest outer particle climbs
            // about the full height in its 0.8 s life.
            float ritmo = alto / v; // velocidad para alcanzar la altura en esa vida
            // Capa exterior: la gran columna de llama
            Capa(go.transform, new Color(1f, 0.6f, 0.1f, 0.9f),
                new Color(1f, 0.25f, 0.05f, 0.8f), 0.35f, 0.7f, radio, 4f,
                ritmo * 0.8f, ritmo, v, 220f, true);
            // Núcleo claro: más estrecho
            Capa(go.transform, new Color(1f, 0.95f, 0.6f, 0.8f),
                new Color(1f, 0.6f, 0.15f, 0.7f), 0.8f, 1.4f, radio * 0.45f, 2f,
                ritmo * 0.6f, ritmo * 0.8f, v, 120f, false);
            // Anillo de impacto en el suelo
            Capa(go.transform, new Color(1f, 0.5f, 0.1f, 0.9f),
                new Color(0.9f, 0.2f, 0.05f, 0.7f), 0.4f, 0.8f, radio * 1.3f, 10f,
                2f, 4f, 0.5f, 120f, false);
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.MainModule m = p.main;
                // Duration can be changed here because Capa stopped each system right after
                // creating it; Unity does not allow setting duration on a playing system.
                m.duration = segundos;
                m.loop = false;
                p.Play();
            }
            UnityEngine.Object.Destroy(go, segundos + 2f);
        }

        /// <summary>
        /// Here ritmo is an emission rate in particles per second, unlike the speed of the same
        /// name in Crear. A layer emits up to `ritmo` particles per second from a cone of the given
        /// radius and angle.
        /// </summary>
        private static void Capa(Transform padre, Color a, Color b,
            float tamMin, float tamMax, float radio, float angulo,
            float velMin, float velMax, float vida, float ritmo, bool estirar)
        {
            GameObject g = new GameObject("Capa");
            g.transform.SetParent(padre, false);
            // Dispara hacia ARRIBA (eje +Y del objeto = hacia el cielo)
            g.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(vida * 0.8f, vida * 1.1f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(velMin, velMax);
            m.startSize = new ParticleSystem.MinMaxCurve(tamMin, tamMax);
            m.startColor = new ParticleSystem.MinMaxGradient(a, b);
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // The cap leaves a large margin: 220 per second living at most 0.88 s means about 194
            // alive at once.
            m.maxParticles = 1500;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = ritmo;
            // Forma cónica: sale del suelo y se abre arriba (pilar/anillo)
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angulo;
            sh.radius = radio;
            // Se estrecha con la vida
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            // Each particle shrinks to 30% of its start size by the end of its life.
            so.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));
            // De blanco caliente a anaranjado al final
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient gr = new Gradient();
            // This gradient is multiplied with the start color. Alpha rises from 0 to full within
            // the first 10% of life, is 0.7 at 60% and reaches 0 at the end.
            gr.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(new Color(1f, 0.5f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                        new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = gr;
            // Turbulencia por capa para que la llama "arda" no que suba recta.
            ParticleSystem.NoiseModule nz = ps.noise;
            nz.enabled = true;
            nz.strength = 0.6f;
            nz.frequency = 1.5f;
            // Material compartido con el tornado.
            ParticleSystemRenderer pr = g.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = TornadoVfx.Mat(true);
            if (estirar)
            {
                // Only the outer column is stretched along its velocity, which gives it streaks
                // rather than round puffs.
                pr.renderMode = ParticleSystemRenderMode.Stretch;
                pr.velocityScale = 0.1f;
                pr.lengthScale = 2.5f;
            }
        }
    }
}
