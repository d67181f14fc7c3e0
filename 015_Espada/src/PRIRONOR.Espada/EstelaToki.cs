using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada {
    // Toki sobre la propia estela del arma (MeleeWeaponTrail). Mientras el manto está activo,
    // las estelas del jugador se tiñen de fuego, se alargan y duran más. Sus campos privados
    // (_colors, _sizes, _lifeTime) se leen y escriben por reflexión (HarmonyLib.Traverse) y se
    // restauran al terminar. Cada estela lleva además un foco anaranjado que solo se enciende
    // cuando está trazando.
    public class EstelaToki : MonoBehaviour {
        private static readonly Color Naranja = new Color(1f, 0.55f, 0.1f);
        private static readonly Color Brillo = new Color(1f, 0.9f, 0.55f);

        private class Original {
            public Color[] Colors;
            public float[] Sizes;
            public float Life;
            public Light Light;
        }

        private readonly System.Collections.Generic.Dictionary<MeleeWeaponTrail, Original> _changed =
            new System.Collections.Generic.Dictionary<MeleeWeaponTrail, Original>();
        // Buffers y conjunto reutilizados cada frame, sin asignaciones que recolectar.
        private readonly System.Collections.Generic.List<MeleeWeaponTrail> _bufEstelas =
            new System.Collections.Generic.List<MeleeWeaponTrail>();
        private readonly System.Collections.Generic.List<MeleeWeaponTrail> _bufQuitar =
            new System.Collections.Generic.List<MeleeWeaponTrail>();
        private readonly System.Collections.Generic.HashSet<MeleeWeaponTrail> _ahora =
            new System.Collections.Generic.HashSet<MeleeWeaponTrail>();
        /// <summary>
        /// Countdown to the next scan of the player's trails. It starts at zero, so the first
        /// Update scans at once; after that a scan runs every 0.25 s.
        /// </summary>
        private float _check;

        private void Update() {
            Player p = Player.m_localPlayer;
            bool firing = p != null && !p.IsDead() && PRIRONOR.Core.Touki.Manto.Active
                && MTEspadaPlugin.TajosManto.Value;

            _check -= Time.deltaTime;
            if (_check <= 0f) {
                _check = 0.25f;
                if (!firing) {
                    // Restoring happens on the scan, not every frame, so a trail can keep the fire
                    // look for up to 0.25 s after the cloak ends.
                    RestoreAll();
                    return;
                }

                _bufEstelas.Clear();
                p.GetComponentsInChildren(true, _bufEstelas);
                var estelas = _ahora;
                estelas.Clear();
                foreach (var t in _bufEstelas) estelas.Add(t);

                _bufQuitar.Clear();
                // The keys are copied first because Restore removes entries from _changed, which
                // cannot change while it is enumerated.
                _bufQuitar.AddRange(_changed.Keys);
                foreach (var t in _bufQuitar)
                    if (t == null || !estelas.Contains(t)) Restore(t);

                int level = PRIRONOR.Core.Touki.ToukiRules.Level(p);
                foreach (var t in estelas)
                    if (!_changed.ContainsKey(t)) Apply(t, level);
            }

            if (!firing) return;

            // Cada frame, el foco de cada estela sube o baja según si está trazando.
            foreach (var kv in _changed) {
                if (kv.Key == null || kv.Value.Light == null) continue;
                bool emit = PRIRONOR.Core.Campos.EstelaEmite(kv.Key);
                float dest = emit ? 2.5f : 0f;
                kv.Value.Light.intensity = Mathf.MoveTowards(
                    kv.Value.Light.intensity, dest, Time.deltaTime * 20f);
                // Below 0.01 the light is switched off, so an idle trail casts no light.
                kv.Value.Light.enabled = kv.Value.Light.intensity > 0.01f;
            }
        }

        /// <summary>
        /// Saves the trail's own _colors, _sizes and _lifeTime before overwriting them, and Restore
        /// writes those saved values back. Because of this, a trail must not be applied twice while
        /// it is in _changed.
        /// </summary>
        private void Apply(MeleeWeaponTrail t, int level) {
            Traverse tr = Traverse.Create(t);
            Original o = new Original {
                Colors = tr.Field("_colors").GetValue<Color[]>(),
                Sizes = tr.Field("_sizes").GetValue<float[]>(),
                Life = tr.Field("_lifeTime").GetValue<float>()
            };
            // Fuego: del brillo claro al naranja y a un rojo que se desvanece.
            tr.Field("_colors").SetValue(new[] {
                new Color(Brillo.r, Brillo.g, Brillo.b, 1f),
                new Color(Naranja.r, Naranja.g, Naranja.b, 0.85f),
                new Color(Naranja.r, Naranja.g * 0.6f, 0f, 0.35f),
                new Color(Naranja.r, 0.2f, 0f, 0f)
            });
            // Mejor tajo: la llamarada se ve más larga y se queda más.
            float lt = 1.3f + 0.05f * level;
            if (o.Sizes != null && o.Sizes.Length > 0) {
                float[] sz = new float[o.Sizes.Length];
                for (int i = 0; i < sz.Length; i++) sz[i] = o.Sizes[i] * lt;
                tr.Field("_sizes").SetValue(sz);
            }
            // The 0.1 floor gives even a zero lifetime a visible length: 0 becomes 0.16, and 0.5
            // becomes 0.8.
            tr.Field("_lifeTime").SetValue(Mathf.Max(o.Life, 0.1f) * 1.6f);

            // The light hangs from the blade tip, or from the trail itself when _tip is null.
            Transform tip = tr.Field("_tip").GetValue<Transform>() ?? t.transform;
            GameObject lg = new GameObject("MT_LuzTajo");
            lg.transform.SetParent(tip, false);
            o.Light = lg.AddComponent<Light>();
            o.Light.type = LightType.Point;
            o.Light.color = Naranja;
            o.Light.range = 3.0f;
            // The light starts dark and disabled. Update fades it in only while the trail is
            // emitting.
            o.Light.intensity = 0f;
            o.Light.enabled = false;

            _changed[t] = o;
        }

        private void Restore(MeleeWeaponTrail t) {
            if (!_changed.TryGetValue(t, out Original o)) return;
            // The entry is removed before anything else, so a trail is never restored twice.
            _changed.Remove(t);
            if (o.Light != null) Destroy(o.Light.gameObject);
            if (t == null) return; // la estela ya se destruyó
            Traverse tr = Traverse.Create(t);
            tr.Field("_colors").SetValue(o.Colors);
            tr.Field("_sizes").SetValue(o.Sizes);
            tr.Field("_lifeTime").SetValue(o.Life);
        }

        private void RestoreAll() {
            foreach (var t in new System.Collections.Generic.List<MeleeWeaponTrail>(_changed.Keys)) Restore(t);
        }

        /// <summary>
        /// Disabling the component must not leave trails tinted or lights orphaned.
        /// </summary>
        private void OnDisable() {
            RestoreAll();
        }
    }
}
