/*
 * Plays interface sounds through one shared 2D AudioSource that survives scene loads. Fallo
 * synthesizes a low 170 Hz beep the first time it is needed and plays at most one beep every 0.12
 * s of unscaled time. Clic tries to use the first audio clip of the game's inventory-open effect.
 * It looks that clip up once, after InventoryGui exists, and falls back to two synthesized clicks
 * at 1500 and 1100 Hz. Both methods stay silent when the SonidoFallo setting is off or missing.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Interface sounds: a short low beep when an action fails, and a soft click when sticking/unsticking
    /// a card. Generated in code; nothing to package.
    /// </summary>
    public static class Tono
    {
        private static AudioClip _fallo, _clicA, _clicB, _inventario;
        private static bool _buscado;
        /// <summary>
        /// Starts at -9 so the very first Fallo passes the 0.12 s gap check.
        /// </summary>
        private static float _ultimo = -9f;
        private static AudioSource _fuente;

        public static void Fallo()
        {
            // Rate limit: a failure within 0.12 s of the last beep is dropped, so bursts of
            // failures don't stack sounds.
            if (CoreConfig.SonidoFallo == null || !CoreConfig.SonidoFallo.Value || Time.unscaledTime - _ultimo < 0.12f) return;
            _ultimo = Time.unscaledTime;
            if (_fallo == null) _fallo = Crear(170f, 0.11f);
            if (_fuente == null)
            {
                GameObject go = new GameObject("MT_TonoInterfaz");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _fuente = go.AddComponent<AudioSource>();
                _fuente.spatialBlend = 0f;
                _fuente.playOnAwake = false;
            }
            _fuente.PlayOneShot(_fallo, 0.35f);
        }

        /// <summary>Click in (higher) / out (lower). The game's own inventory open sound is used; the synthetic click is only left over if it cannot be found.</summary>
        public static void Clic(bool entrar)
        {
            if (CoreConfig.SonidoFallo == null || !CoreConfig.SonidoFallo.Value) return;
            // The search runs once, and only after the inventory GUI exists. If it finds nothing,
            // the synthesized clicks are used from then on.
            if (!_buscado && InventoryGui.instance != null) { _buscado = true; _inventario = ClipInventario(); }
            if (_inventario != null) { Fuente().PlayOneShot(_inventario, 0.8f); return; }
            if (_clicA == null) { _clicA = Crear(1500f, 0.035f); _clicB = Crear(1100f, 0.035f); }
            Fuente().PlayOneShot(entrar ? _clicA : _clicB, 0.22f);
        }

        private static AudioClip ClipInventario()
        {
            // The private effect list is read by name through reflection. If the field is missing,
            // this yields null and the synthetic click is used.
            object campos = AccessTools.Field(typeof(InventoryGui), "m_openInventoryEffects")?.GetValue(InventoryGui.instance);
            EffectList lista = campos as EffectList;
            if (lista?.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData e in lista.m_effectPrefabs)
            {
                // Passing true includes inactive children, since effect prefabs are usually stored
                // disabled.
                ZSFX z = e != null && e.m_prefab != null ? e.m_prefab.GetComponentInChildren<ZSFX>(true) : null;
                if (z?.m_audioClips != null && z.m_audioClips.Length > 0) return z.m_audioClips[0];
            }
            return null;
        }

        private static AudioSource Fuente()
        {
            if (_fuente == null)
            {
                GameObject go = new GameObject("MT_TonoInterfaz");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _fuente = go.AddComponent<AudioSource>();
                _fuente.spatialBlend = 0f;
                _fuente.playOnAwake = false;
            }
            return _fuente;
        }

        private static AudioClip Crear(float frecuencia, float segundos)
        {
            // Mono at 44100 Hz: 0.11 s gives 4851 samples, and 0.035 s gives ceil(1543.5) = 1544.
            int n = Mathf.CeilToInt(44100f * segundos);
            float[] datos = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Clips shorter than 0.05 s decay at 140/s, so a 0.035 s click ends near exp(-4.9)
                // ≈ 0.007. The beep uses 38/s and ends near exp(-4.18) ≈ 0.015.
                float sobre = Mathf.Exp(-t * (segundos < 0.05f ? 140f : 38f));
                // Fundamental plus second harmonic, weighted 0.8 and 0.2, so the peak never
                // exceeds 1.
                datos[i] = sobre * (0.8f * Mathf.Sin(Mathf.PI * 2f * frecuencia * t) + 0.2f * Mathf.Sin(Mathf.PI * 4f * frecuencia * t));
            }
            AudioClip clip = AudioClip.Create("MT_Fallo", n, 1, 44100, false);
            clip.SetData(datos, 0);
            return clip;
        }
    }
}
