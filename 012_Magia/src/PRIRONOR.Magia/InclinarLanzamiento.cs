/*
 * Bends the local player's spine and chest toward the vertical look angle during active, focused
 * casting, and relaxes the character's cloth for that time. LateUpdate undoes last frame's bend if
 * the bone still holds it, fades a weight in or out, and applies the new bend split between spine
 * and chest. While the weight is above zero, each Cloth's settings are saved once and the
 * configured overrides are applied. DevolverCapas restores the cloth and the animator update mode
 * when the weight reaches zero, the player changes or dies, or the component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Leans torso forward as the target is aimed upward or downward.</summary>
    [DefaultExecutionOrder(-10000)]
    public class InclinarLanzamiento : MonoBehaviour
    {
        private Player _p;
        private Animator _anim;
        private Transform _columna, _pecho;
        /// <summary>
        /// _peso is the 0–1 blend weight, _grados the smoothed tilt in degrees, and _vel the
        /// SmoothDamp velocity for that tilt.
        /// </summary>
        private float _peso, _grados, _vel;
        private bool _aplicado;
        /// <summary>
        /// The _base fields hold each bone's local rotation before the bend. The _ult fields hold
        /// it after the bend, so the next frame can tell whether the animator has rewritten the
        /// bone since.
        /// </summary>
        private Quaternion _baseColumna, _basePecho;
        private Quaternion _ultColumna, _ultPecho;
        private readonly List<CapaGuardada> _capas = new List<CapaGuardada>();
        /// <summary>
        /// Countdown in seconds until the next scan for new Cloth components.
        /// </summary>
        private float _buscarCapas;
        private AnimatorUpdateMode _modoOrig;
        private bool _modoCambiado;
        /// <summary>
        /// Look angle smoothed in FixedUpdate. It is used instead of the per-frame SmoothDamp when
        /// fixed tilt is enabled.
        /// </summary>
        private float _metaFija;

        /// <summary>
        /// Original settings of one Cloth. SinChoques and the collider arrays track which collider
        /// state is currently applied.
        /// </summary>
        private sealed class CapaGuardada
        {
            public Cloth Tela;
            public CapsuleCollider[] Capsulas;
            public ClothSphereColliderPair[] Esferas;
            public float Estirar, Doblar, Amortiguar;
            public float VelMundo, AcelMundo, Frecuencia;
            public bool SinChoques, Activa;
        }

        /// <summary>Adjusts the local player's cloth while casting: optional collisions off, inertia and stiffness.</summary>
        private void SoltarCapas(Player p)
        {
            // Rescans every 0.5 s. The first call after DevolverCapas scans at once, because that
            // method resets the timer to zero.
            _buscarCapas -= Time.deltaTime;
            if (_buscarCapas <= 0f)
            {
                _buscarCapas = 0.5f;
                foreach (var tela in p.GetComponentsInChildren<Cloth>())
                {
                    // Each Cloth is recorded only once, so the saved values are always the ones
                    // from before the first override.
                    if (tela == null || _capas.Exists(g => g.Tela == tela)) continue;
                    _capas.Add(new CapaGuardada
                    {
                        Tela = tela, Capsulas = tela.capsuleColliders, Esferas = tela.sphereColliders,
                        Estirar = tela.stretchingStiffness, Doblar = tela.bendingStiffness, Amortiguar = tela.damping,
                        Activa = tela.enabled, VelMundo = tela.worldVelocityScale, AcelMundo = tela.worldAccelerationScale,
                        Frecuencia = tela.clothSolverFrequency,
                    });
                }
            }

            var sinChoques = MTMagiaPlugin.CapaSinChoques.Value;
            var tesura = MTMagiaPlugin.CapaFirme.Value;
            foreach (var g in _capas)
            {
                if (g.Tela == null) continue;
                // Collider arrays are swapped only when the setting changes. The empty arrays
                // remove all cloth collisions, and the saved arrays put them back.
                if (sinChoques != g.SinChoques)
                {
                    g.Tela.capsuleColliders = sinChoques ? new CapsuleCollider[0] : g.Capsulas;
                    g.Tela.sphereColliders = sinChoques ? new ClothSphereColliderPair[0] : g.Esferas;
                    g.SinChoques = sinChoques;
                }
                // A Cloth that was disabled to begin with stays disabled whatever the setting.
                var activa = g.Activa && !MTMagiaPlugin.CapaQuieta.Value;
                if (g.Tela.enabled != activa) g.Tela.enabled = activa;
                var k = MTMagiaPlugin.CapaInercia.Value;
                g.Tela.worldVelocityScale = g.VelMundo * k;
                g.Tela.worldAccelerationScale = g.AcelMundo * k;
                // A configured frequency of zero or less keeps the Cloth's original solver
                // frequency.
                g.Tela.clothSolverFrequency = MTMagiaPlugin.CapaFrecuencia.Value > 0 ? MTMagiaPlugin.CapaFrecuencia.Value : g.Frecuencia;
                if (MTMagiaPlugin.CapaLimpiar.Value && activa) g.Tela.ClearTransformMotion();
                // Firmness 0 keeps the original values, and 1 gives stiffness 1 and damping 0.9.
                // For example, firmness 0.5 with an original stretch of 0.6 gives 0.8.
                g.Tela.stretchingStiffness = Mathf.Lerp(g.Estirar, 1f, tesura);
                g.Tela.bendingStiffness = Mathf.Lerp(g.Doblar, 1f, tesura);
                g.Tela.damping = Mathf.Lerp(g.Amortiguar, 0.9f, tesura);
            }
        }

        private void DevolverCapas()
        {
            foreach (var g in _capas)
            {
                if (g.Tela == null) continue;
                g.Tela.capsuleColliders = g.Capsulas;
                g.Tela.sphereColliders = g.Esferas;
                g.Tela.stretchingStiffness = g.Estirar;
                g.Tela.bendingStiffness = g.Doblar;
                g.Tela.damping = g.Amortiguar;
                g.Tela.worldVelocityScale = g.VelMundo;
                g.Tela.worldAccelerationScale = g.AcelMundo;
                g.Tela.clothSolverFrequency = g.Frecuencia;
                // Motion is cleared only when the enabled state actually changes back.
                if (g.Tela.enabled != g.Activa) { g.Tela.enabled = g.Activa; g.Tela.ClearTransformMotion(); }
            }
            // Emptying the list makes the next cast save fresh values, and the zero timer makes
            // that save happen on the first frame.
            _capas.Clear();
            _buscarCapas = 0f;
            DevolverAnim();
        }

        /// <summary>Optionally runs the animator in the physics step, restoring the original mode afterwards.</summary>
        private void ModoAnim(bool fisica)
        {
            if (_anim == null) return;
            // The original mode is saved only on the first switch, so repeated calls do not
            // overwrite it with AnimatePhysics.
            if (fisica && !_modoCambiado) { _modoOrig = _anim.updateMode; _anim.updateMode = AnimatorUpdateMode.AnimatePhysics; _modoCambiado = true; }
            else if (!fisica) DevolverAnim();
        }

        private void DevolverAnim()
        {
            if (_modoCambiado && _anim != null) _anim.updateMode = _modoOrig;
            _modoCambiado = false;
        }

        private void FixedUpdate()
        {
            var p = Player.m_localPlayer;
            if (p == null || !MTMagiaPlugin.CapaInclinacionFija.Value) return;
            // Turns the vertical part of the look direction into a pitch angle: y = 0.5 gives 30°.
            // The inner clamp keeps Asin inside its domain, and the outer clamp limits the result
            // to ±InclinacionMax.
            float grados = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(p.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg, -MTMagiaPlugin.InclinacionMax.Value, MTMagiaPlugin.InclinacionMax.Value);
            // Each fixed step closes 35% of the gap to the current angle.
            _metaFija = Mathf.Lerp(_metaFija, grados, 0.35f);
        }

        private void OnDisable() { DevolverCapas(); }

        private void LateUpdate()
        {
            var p = Player.m_localPlayer;
            // With no live player or camera there is nothing to bend, so the weight is dropped and
            // all cloth and animator changes are undone.
            if (p == null || p.IsDead() || GameCamera.instance == null)
            {
                _peso = 0f; _aplicado = false;
                DevolverCapas();
                return;
            }

            // On a new player, the previous player's cloth is restored and the bones are looked up
            // again. A non-humanoid rig gives a null spine, and the method then stops below.
            if (p != _p) { DevolverCapas(); _p = p; _anim = p.GetComponentInChildren<Animator>(); _aplicado = false;
                _columna = _anim != null && _anim.isHuman ? _anim.GetBoneTransform(HumanBodyBones.Spine) : null;
                _pecho = _anim != null && _anim.isHuman ? _anim.GetBoneTransform(HumanBodyBones.Chest) : null; }
            if (_columna == null) return;

            if (_aplicado)
            {
                // A bone is reset only if it still holds the rotation written last frame. A bone
                // the animator has since posed keeps that pose, so the bend is never stacked
                // twice.
                if (_columna.localRotation == _ultColumna) _columna.localRotation = _baseColumna;
                if (_pecho != null && _pecho.localRotation == _ultPecho) _pecho.localRotation = _basePecho;
                _aplicado = false;
            }

            // The bend is active only while casting with focus, not attached and not dodging.
            bool activa = Caster.IsActiveCasting && Focus.HasFocus(p) && !p.IsAttached() && !p.InDodge();
            // The weight moves at 5 per second, so a full fade in or out takes 0.2 s.
            _peso = Mathf.MoveTowards(_peso, activa ? 1f : 0f, Time.deltaTime * 5f);
            if (_peso <= 0f)
            {
                _grados = 0f; _vel = 0f;
                // At zero weight, restore runs only if there is something to restore.
                if (_capas.Count > 0 || _modoCambiado) DevolverCapas();
                return;
            }

            SoltarCapas(p);
            ModoAnim(MTMagiaPlugin.CapaAnimFisica.Value);

            float meta = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(p.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg, -MTMagiaPlugin.InclinacionMax.Value, MTMagiaPlugin.InclinacionMax.Value);
            if (MTMagiaPlugin.CapaInclinacionFija.Value) _grados = _metaFija;
            else _grados = Mathf.SmoothDamp(_grados, meta, ref _vel, 0.08f);
            // reparto is the share of the bend given to the spine, and the chest gets the rest.
            // For example, g = 20 with reparto 0.6 gives 12° on the spine and 8° on the chest.
            float g = _grados * _peso, reparto = MTMagiaPlugin.CapaReparto.Value;
            var right = p.transform.right;

            _baseColumna = _columna.localRotation;
            // The bend is a world-space rotation about the player's right axis, applied on top of
            // the animated pose.
            _columna.rotation = Quaternion.AngleAxis(-g * reparto, right) * _columna.rotation;
            _ultColumna = _columna.localRotation;
            if (_pecho != null)
            {
                _basePecho = _pecho.localRotation;
                _pecho.rotation = Quaternion.AngleAxis(-g * (1f - reparto), right) * _pecho.rotation;
                _ultPecho = _pecho.localRotation;
            }
            _aplicado = true;
        }
    }
}
