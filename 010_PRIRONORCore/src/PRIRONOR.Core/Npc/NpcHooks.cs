/*
 * Hooks companions into the game through Harmony patches and supporting UI and geometry helpers.
 * Before any humanoid attack, the companion prepares for combat. Damage dealt by companions is
 * scaled, and the enemy hit may be retargeted onto the companion. Damage a companion takes is
 * reported to it. Owned companions get a max-health multiplier after the game sets up health. A
 * console command prints or resets the party. A one-at-a-time IMGUI dialog confirms giving an item
 * to an NPC. Standing points on ship decks are computed once per ship from its colliders and
 * raycasts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class ReposoAntesDeAtaquePatch
    {
        /// <summary>
        /// This runs for every humanoid that starts an attack, and acts only when it carries a
        /// CompaneroNpc.
        /// </summary>
        private static void Prefix(Humanoid __instance)
        {
            CompaneroNpc c = __instance.GetComponent<CompaneroNpc>();
            if (c != null) c.PrepararCombate();
        }
    }
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class CompanerosRpcPatch
    {
        private static void Postfix()
        {
            // Both RPC handlers are registered each time ZNet wakes, since routed RPC registration
            // belongs to that network instance.
            Companeros.RegistrarRpc();
            Descanso.RegistrarRpc();
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class CompaneroDanoPatch
    {
        private static void Prefix(HitData hit)
        {
            if (hit == null) return;
            CompaneroNpc c = Companeros.De(hit.GetAttacker());
            if (c == null) return;
            float f = c.FactorDano;
            // A factor within 0.001 of 1 leaves the hit untouched.
            if (f > 0.999f && f < 1.001f) return;
            hit.ApplyModifier(f);
        }

        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || __instance.IsDead()) return;
            Character atacante = hit.GetAttacker();
            if (atacante == null || atacante == __instance) return;

            // Si el atacante es un compañero, el enemigo golpeado puede pasar a ir a por él
            if (Companeros.De(atacante) != null && !__instance.IsPlayer() && !__instance.IsTamed())
            {
                MonsterAI ia = __instance.GetBaseAI() as MonsterAI;
                if (ia != null)
                {
                    Character objetivo = ia.GetTargetCreature();
                    // Sin objetivo, persiguiendo a un jugador o con el compañero a menos de 5 m:
                    // cambiar el objetivo al compañero
                    if (objetivo == null || objetivo is Player || Vector3.Distance(atacante.transform.position, __instance.transform.position) < 5f)
                    {
                        // The enemy switches to the companion when it has no target, is chasing a
                        // player, or is under 5 m from the companion. Otherwise it keeps its
                        // current non-player target.
                        Campos.ObjetivoIA(ia) = atacante;
                        ia.Alert();
                    }
                }
            }
            // Si es el compañero quien recibe el daño de un enemigo, emitir aviso
            CompaneroNpc npc = Companeros.De(__instance);
            // The companion is notified only when the attacker counts as its enemy, so hits from a
            // non-enemy attacker do not raise the notice.
            if (npc != null && BaseAI.IsEnemy(__instance, atacante))
                npc.NotificarDanioRecibido(atacante);
        }
    }
    [HarmonyPatch]
    public static class CompaneroVidaPatch
    {
        private static MethodInfo Buscar()
        {
            MethodInfo m = AccessTools.Method(typeof(Character), "SetupMaxHealth");
            // Only a parameterless SetupMaxHealth is patched. An overload with parameters leaves
            // Setup null, which disables the patch and Recalcular.
            if (m != null && m.GetParameters().Length != 0) return null;
            return m;
        }
        private static readonly MethodInfo Setup = Buscar();
        public static bool Activo => Setup != null;

        /// <summary>
        /// Returning false from Prepare makes Harmony skip this patch class entirely.
        /// </summary>
        private static bool Prepare() => Setup != null;
        private static MethodBase TargetMethod() => Setup;

        private static void Postfix(Character __instance)
        {
            CompaneroNpc c = Companeros.De(__instance);
            if (c == null || !c.EsPropio) return;
            float f = c.FactorVida;
            // The multiplier only ever raises max health; factors at or below 1.001 leave it as
            // set. VidaAplicada is still told the factor in either case.
            if (f > 1.001f) __instance.SetMaxHealth(__instance.GetMaxHealth() * f);
            c.VidaAplicada(f);
        }

        internal static bool Recalcular(Character c)
        {
            if (Setup == null || c == null) return false;
            // Recalcular reruns the game's own health setup, which then triggers the Postfix
            // above. It reports false instead of throwing when the call fails.
            try { Setup.Invoke(c, null); return true; }
            catch { return false; }
        }
    }
    public class GrupoCommand : ConsoleCommand
    {
        public override string Name => "mt_party";
        public override string Help => "mt_party [reset] — your companions in this world (max 4 following, waiting ones don't count). reset frees every slot";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Only the exact argument "reset" empties the party; any other argument falls through
            // to the report.
            if (args.Length > 0 && args[0] == "reset")
            {
                Companeros.Vaciar(p);
                Console.instance.Print("Party slots freed. Companions still following will rejoin if there is room.");
                return;
            }
            List<Character> mis = new List<Character>();
            Companeros.Siguiendo(p, mis);
            // The slot count comes from the saved party list, while the following count comes from
            // loaded companions, so the two can differ.
            Console.instance.Print("Party: " + Companeros.Contar(p) + "/" + 4 + " slots used, " + mis.Count + " following nearby. World stage " + Companeros.TierMundo() + ", mastery " + Companeros.Maestria(p).ToString("0"));
            for (int i = 0; i < mis.Count; i++)
            {
                CompaneroNpc c = Companeros.De(mis[i]);
                Console.instance.Print("  " + mis[i].GetHoverName() + " — strength x" + (c != null ? c.Fuerza.ToString("0.00") : "1"));
            }
        }
    }
    sealed class ConfirmarEntregaNpc : MonoBehaviour
    {
        private MochilaNpc _mochila;
        private Player _jugador;
        private ItemDrop.ItemData _objeto;
        private int _pila;
        private string _texto;
        private static ConfirmarEntregaNpc _activa;

        internal void Abrir(MochilaNpc mochila, Player jugador, ItemDrop.ItemData objeto)
        {
            // The static _activa allows one dialog across all NPCs; a second Abrir while one is
            // open is ignored.
            if (_activa != null) return;
            _mochila = mochila; _jugador = jugador; _objeto = objeto; _pila = objeto.m_stack;
            // The text shows 1 for equipable non-consumables and the whole stack otherwise. _pila
            // records the stack so that any later change closes the dialog.
            int cantidad = objeto.IsEquipable() && objeto.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable ? 1 : _pila;
            Character npc = GetComponent<Character>();
            _texto = PRIRONOR.Core.I18n.Tr.Get("core_gift_confirm", PRIRONOR.Core.I18n.Tr.Localize(objeto.m_shared.m_name), cantidad, npc != null ? npc.GetHoverName() : "");
            _activa = this;
            PRIRONOR.Core.UI.MediadorFocoUI.SolicitarFoco("ConfirmarEntregaNpc", true, Cerrar);
        }
        private bool Vigente()
        {
            // The dialog stays valid only while the player lives, still holds the same item at the
            // same stack size, is within 4 m, and the NPC exists and is alive.
            return _jugador != null && !_jugador.IsDead() && _mochila != null && _objeto != null
                && _objeto.m_stack == _pila && _jugador.GetInventory().GetAllItems().Contains(_objeto)
                && Vector3.Distance(_jugador.transform.position, transform.position) <= 4f
                && GetComponent<Character>() != null && !GetComponent<Character>().IsDead();
        }
        private void Update() { if (_activa == this && !Vigente()) Cerrar(); }
        private void OnDisable() { if (_activa == this) Cerrar(); }
        private void Cerrar()
        {
            if (_activa != this) return;
            // Cerrar clears the fields, releases the UI focus and then calls BloqueoClic.Bloquear
            // with 0.35.
            _activa = null; _objeto = null; _jugador = null;
            PRIRONOR.Core.UI.MediadorFocoUI.LiberarFoco("ConfirmarEntregaNpc");
            BloqueoClic.Bloquear(0.35f);
        }
        private void OnGUI()
        {
            if (_activa != this) return;
            Event e = Event.current;
            // Escape closes the dialog, marks the key as consumed and uses the event so no other
            // handler acts on it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { Cerrar(); VentanasEsc.EscUsado(); e.Use(); return; }
            int depth = GUI.depth;
            try
            {
                GUI.depth = -100;
                // The panel is 560×250 base units, scaled by the smallest of MTGui.Scale and the
                // factors that fit it inside a 12-pixel margin. With scale 1.5 on an 800×400
                // screen, the fits are 776/560≈1.386 and 376/250≈1.504, so s≈1.386.
                float s = Mathf.Min(MTGui.Scale, (Screen.width - 24f) / 560f, (Screen.height - 24f) / 250f);
                Rect r = new Rect((Screen.width - 560f * s) / 2f, (Screen.height - 250f * s) / 2f, 560f * s, 250f * s);
                MTGui.Panel(r);
                MTGui.Label(new Rect(r.x + 24f * s, r.y + 16f * s, r.width - 48f * s, 34f * s), PRIRONOR.Core.I18n.Tr.Get("core_gift_title"), 23, MTGui.Oro, TextAnchor.MiddleLeft, true);
                MTGui.Icon(new Rect(r.x + 24f * s, r.y + 70f * s, 48f * s, 48f * s), _objeto.GetIcon(), 1f);
                MTGui.LabelWrap(new Rect(r.x + 90f * s, r.y + 62f * s, r.width - 114f * s, 104f * s), _texto, 17, MTGui.Texto, TextAnchor.MiddleCenter, false);
                bool no = BotonesJuego.Dibujar(new Rect(r.x + 24f * s, r.yMax - 64f * s, 246f * s, 40f * s), PRIRONOR.Core.I18n.Tr.Get("core_gift_cancel"), false);
                bool si = BotonesJuego.Dibujar(new Rect(r.x + 290f * s, r.yMax - 64f * s, 246f * s, 40f * s), PRIRONOR.Core.I18n.Tr.Get("core_gift_send"), true);
                if (no) { Cerrar(); return; }
                // Sending needs a left-button release and a final validity check, so a press alone
                // or a stale item cannot deliver.
                if (si && e.rawType == EventType.MouseUp && e.button == 0 && Vigente())
                {
                    // The references are copied first because Cerrar nulls _objeto and _jugador.
                    MochilaNpc mochila = _mochila; Player jugador = _jugador; ItemDrop.ItemData objeto = _objeto;
                    Cerrar();
                    mochila.RecibirConfirmado(jugador, objeto);
                }
            }
            finally { GUI.depth = depth; }
        }
    }
    /// <summary>
    /// Puntos de pie sobre la cubierta de un barco, calculados de su propia geometría: el compañero va de
    /// pie, apoyado sobre el suelo.
    /// </summary>
    public static class CubiertaBarco
    {
        /// <summary>
        /// Each ship gets its point list computed once, including when the list is empty, and later
        /// calls return the same list.
        /// </summary>
        private static readonly Dictionary<Ship, List<Transform>> PorBarco = new Dictionary<Ship, List<Transform>>();
        private static readonly RaycastHit[] Golpes = new RaycastHit[16];
        private const int Maximo = 6;

        public static List<Transform> Puntos(Ship barco)
        {
            Limpiar();
            List<Transform> puntos;
            if (PorBarco.TryGetValue(barco, out puntos)) return puntos;

            puntos = new List<Transform>(Maximo);
            PorBarco[barco] = puntos;

            Bounds limites = Limites(barco);
            float largo = Mathf.Max(1f, limites.size.z * 0.6f);
            for (int i = 0; i < Maximo; i++)
            {
                // Integer division makes i/2 the row 0, 1 or 2, and i%2 picks port or starboard.
                // For a hull 10 long, largo is 6 and the rows sit at z -3, 0 and 3, each side
                // offset by at most 0.6.
                float z = (i / 2) / 2f * largo - largo / 2f;
                float x = (i % 2 == 0 ? -1f : 1f) * Mathf.Min(0.6f, limites.size.x * 0.2f);
                Vector3 desde = barco.transform.TransformPoint(limites.center + new Vector3(x, limites.extents.y + 2f, z));
                Vector3 punto;
                // Probes that find no deck of this ship are dropped, so a ship can have fewer than
                // 6 points.
                if (!Suelo(barco, desde, out punto)) continue;
                GameObject marca = new GameObject("MT_Cubierta_" + i);
                // The markers are children of the ship, so they move with it.
                marca.transform.SetParent(barco.transform, false);
                marca.transform.position = punto + Vector3.up * 0.05f;
                marca.transform.rotation = Quaternion.LookRotation(barco.transform.forward, Vector3.up);
                puntos.Add(marca.transform);
            }
            return puntos;
        }

        private static Bounds Limites(Ship barco)
        {
            // With no solid colliders, the result is a unit box at the ship's origin.
            Bounds total = new Bounds(Vector3.zero, Vector3.one);
            bool primero = true;
            Collider[] colliders = barco.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider c = colliders[i];
                if (c == null || c.isTrigger) continue;
                // Centres are converted to ship-local space, but sizes keep the world-axis extents
                // of each collider.
                Bounds local = new Bounds(barco.transform.InverseTransformPoint(c.bounds.center), c.bounds.size);
                if (primero) { total = local; primero = false; }
                else total.Encapsulate(local);
            }
            return total;
        }

        private static bool Suelo(Ship barco, Vector3 desde, out Vector3 punto)
        {
            punto = Vector3.zero;
            // Each probe starts 2 above the top of the bounds and casts down 6, ignoring triggers.
            // Up to 16 hits are considered.
            int n = Physics.RaycastNonAlloc(desde, Vector3.down, Golpes, 6f, ~0, QueryTriggerInteraction.Ignore);
            float mejor = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = Golpes[i];
                if (h.collider == null) continue;
                // Only hits on colliders belonging to this same ship count, and the nearest one
                // wins.
                if (h.collider.GetComponentInParent<Ship>() != barco) continue;
                if (h.distance >= mejor) continue;
                mejor = h.distance;
                punto = h.point;
            }
            return mejor < float.MaxValue;
        }

        private static readonly List<Ship> Muertos = new List<Ship>();
        private static void Limpiar()
        {
            // Destroyed ships compare equal to null in Unity. They are gathered first and removed
            // afterwards, because the dictionary cannot be changed while it is being enumerated.
            Muertos.Clear();
            foreach (KeyValuePair<Ship, List<Transform>> par in PorBarco)
                if (par.Key == null) Muertos.Add(par.Key);
            for (int i = 0; i < Muertos.Count; i++) PorBarco.Remove(Muertos[i]);
        }
    }
}
