/*
 * Replaces a player's body with built armour parts while the equipped chest item's hash matches
 * one of two armour names, and restores the body when it stops matching. A Harmony postfix on
 * Player.Awake attaches the component, and each instance registers in a static list so
 * RehacerTodos can unmount them all. Update polls every quarter second and reads the chest hash
 * through a private field. On a variant change it unmounts first, then it either mounts or hides
 * body renderers again. Desmontar undoes the parts, the hidden renderers, the scale and the
 * animator culling, in that order.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    public class VisualMk : MonoBehaviour
    {
        /// <summary>
        /// Reads VisEquipment's private chest item hash, which Puesta compares against the two
        /// armour hashes.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> HashPecho
            = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");

        /// <summary>
        /// Holds every live instance: Awake adds it and OnDestroy removes it.
        /// </summary>
        private static readonly List<VisualMk> Todos = new List<VisualMk>();
        /// <summary>
        /// The first Awake computes these once, and zero means not yet computed.
        /// </summary>
        private static int _hashMk1, _hashMk2;

        public static VisualMk De(Player p)
            => p != null ? p.GetComponent<VisualMk>() : null;

        /// <summary>Sólo comprueba que está montada, nada más barato.</summary>
        public bool Montada => _montada != null && _piezas.Count > 0;

        /// <summary>
        /// The next Update tick rebuilds any armour that is still worn.
        /// </summary>
        public static void RehacerTodos()
        {
            foreach (VisualMk c in Todos)
                if (c != null) c.Desmontar();
        }

        private readonly List<GameObject> _piezas = new List<GameObject>();
        private readonly List<Renderer> _ocultos = new List<Renderer>();
        private readonly List<SkinnedMeshRenderer> _cuerpo = new List<SkinnedMeshRenderer>();

        private Player _p;
        private VisEquipment _vis;
        private VarianteMk _montada;
        private Transform _visual;
        private Vector3 _escalaVisual;
        private Animator _anim;
        private AnimatorCullingMode _cullingOriginal;
        private float _siguiente;
        private float _ocultarEn;

        private void Awake()
        {
            _p   = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();

            if (_hashMk1 == 0)
            {
                _hashMk1 = "MT_ArmaduraMk1".GetStableHashCode();
                _hashMk2 = "MT_ArmaduraMk2".GetStableHashCode();
            }

            Todos.Add(this);
        }

        private void OnDestroy()
        {
            Desmontar();
            Todos.Remove(this);
        }

        /// <summary>
        /// Returns null when a component is missing, the player is dead, or any other chest item is
        /// worn.
        /// </summary>
        private VarianteMk Puesta()
        {
            if (_vis == null || _p == null || _p.IsDead()) return null;
            int h = HashPecho(_vis);
            if (h == _hashMk1) return VarianteMk.Mk1;
            if (h == _hashMk2) return VarianteMk.Mk2;
            return null;
        }

        private void Update()
        {
            // Limits the work to one pass per 0.25 s: a pass at time 10.1 sets the next one for
            // 10.35.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + 0.25f;

            VarianteMk goal = Puesta();

            // Unmounts the old variant first, so a new variant is built on a restored body.
            if (goal != _montada && _montada != null)
                Desmontar();

            if (goal == null) return;

            // When already mounted, this only hides again any renderers enabled since the last
            // pass.
            if (!Montada)
                Montar(goal);
            else
                OcultarCuerpo();
        }

        private void Montar(VarianteMk v)
        {
            Animator anim = _p.GetComponentInChildren<Animator>();
            if (anim == null) return;

            string[] nombres = {
                v.Pieza("torso"), v.Pieza("casco"), v.Pieza("piernas"),
            };

            // Returns before changing anything if any part is unavailable.
            foreach (string m in nombres)
                if (!Mk1Skin.PartAvailable(m)) return;

            // Without a ZNet instance the calm check is skipped. Otherwise a part needing calm
            // waits until the player is grounded, not attacking or sitting, and moving at 0.5 or
            // less. Returning here means Update tries again on its next tick.
            bool reposo = ZNet.instance == null;
            foreach (string m in nombres)
            {
                if (reposo || !Mk1Skin.PartNeedsCalm(m)) continue;

                if (!_p.IsOnGround() || _p.InAttack() || _p.IsSitting()
                    || _p.GetVelocity().magnitude > 0.5f)
                    return;
            }

            // Saves the original culling mode so Desmontar can restore it, since AlwaysAnimate
            // keeps the bones animating off screen.
            _anim = anim;
            _cullingOriginal = anim.cullingMode;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            Crecer(v, true);

            foreach (string m in nombres)
            {
                GameObject go = Mk1Skin.BuildPart(_p, anim, m);
                if (go != null) _piezas.Add(go);
            }

            // Desmontar reverts the culling mode and scale already changed above.
            if (_piezas.Count == 0) { Desmontar(); return; }

            _montada = v;
            // Resetting the timer lets OcultarCuerpo hide the body now instead of up to 0.5 s
            // later.
            _ocultarEn = 0f;
            OcultarCuerpo();

            if (_p == Player.m_localPlayer)
            {
                _p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get(v.ClaveEncendida));
                ArmaduraMk1Ctrl.Destello(_p, true);
            }
        }

        public void Desmontar()
        {
            // Montada is checked here, before _piezas is cleared.
            if (Montada && _p != null && _p == Player.m_localPlayer && !_p.IsDead())
                ArmaduraMk1Ctrl.Destello(_p, false);

            foreach (GameObject go in _piezas)
                if (go != null) Destroy(go);
            _piezas.Clear();

            foreach (Renderer r in _ocultos)
                if (r != null) r.enabled = true;
            _ocultos.Clear();

            Crecer(null, false);

            if (_anim != null)
                _anim.cullingMode = _cullingOriginal;

            _anim = null;
            _montada = null;
        }

        private void OcultarCuerpo()
        {
            if (Time.time < _ocultarEn) return;
            _ocultarEn = Time.time + 0.5f;

            // Refills the reused list rather than allocating a new one.
            _p.GetComponentsInChildren(_cuerpo);
            foreach (SkinnedMeshRenderer r in _cuerpo)
            {
                // Skipping disabled renderers means Desmontar only re-enables renderers that this
                // code hid.
                if (!r.enabled) continue;

                if (r.name.StartsWith("MT_Mk1_")) continue;

                r.enabled = false;
                _ocultos.Add(r);
            }

            if (_vis == null) return;

            // Pass 0 hides the hair instance and pass 1 hides the beard.
            for (int i = 0; i < 2; i++)
            {
                GameObject go = i == 0
                    ? PRIRONOR.Core.Campos.InstanciaPelo(_vis)
                    : PRIRONOR.Core.Campos.InstanciaBarba(_vis);
                if (go == null) continue;

                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) continue;
                    r.enabled = false;
                    _ocultos.Add(r);
                }
            }
        }

        /// <summary>
        /// With si true and nothing scaled yet, stores the Visual scale and multiplies it by the
        /// configured size and the variant scale: 1 × 1.1 × 1.2 gives 1.32. Repeated true calls do
        /// nothing, so the scale does not compound. With si false, restores the stored scale.
        /// </summary>
        private void Crecer(VarianteMk v, bool si)
        {
            if (si && _visual == null)
            {
                _visual = _p.transform.Find("Visual");
                if (_visual == null) return;
                _escalaVisual = _visual.localScale;
                _visual.localScale = _escalaVisual
                    * MTMagiaPlugin.Mk1Tamano.Value * v.Escala;
            }
            else if (!si && _visual != null)
            {
                _visual.localScale = _escalaVisual;
                _visual = null;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class VisualMkPatch
    {
        /// <summary>
        /// Adds the component at most once per player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != null && __instance.GetComponent<VisualMk>() == null)
                __instance.gameObject.AddComponent<VisualMk>();
        }
    }
}
