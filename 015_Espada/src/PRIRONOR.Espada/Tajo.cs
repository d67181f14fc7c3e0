using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>Arco de filo que flota donde ha acabado el tajo.</summary>
    public class Tajo : MonoBehaviour
    {
        public static readonly Color Supersonica = new Color(0.75f, 0.9f, 1f);
        public static readonly Color Luna = new Color(0.55f, 0.75f, 1f);
        public static readonly Color Luz = new Color(1f, 0.85f, 0.35f);
        public static readonly Color Toki = new Color(1f, 0.6f, 0.15f);

        private static readonly int IdProgreso = Shader.PropertyToID("_Progress");
        private static readonly int IdColor = Shader.PropertyToID("_Color");

        /// <summary>Pone el tajo en la punta del arma, un paso por delante del jugador.</summary>
        public static void Spawn(Player p, Color color, float size, float duration = 0.35f, float roll = 0f)
        {
            if (p == null) return;
            var fwd = p.transform.forward;
            // The quad sits 1.1 above the player's position and size × 0.35 ahead, so a size of 2
            // puts it 0.7 in front.
            var pos = p.transform.position + Vector3.up * 1.1f + fwd * (size * 0.35f);
            SpawnAt(pos, fwd, color, size, duration, roll);
        }

        /// <summary>
        /// Deja un tajo en el sitio elegido, enfilado hacia donde se lanzó.
        /// </summary>
        public static void SpawnAt(Vector3 pos, Vector3 fwd, Color color, float size, float duration = 0.35f, float roll = 0f)
        {
            // La configuración puede apagar los efectos de tajo sin tocar nada más.
            if (!MTEspadaPlugin.EfectosTajo.Value) return;

            // El material sale del bundle; sin él no se pinta ningún tajo.
            if (!_probado || _compartido == null)
            {
                _probado = true;
                _compartido = MTBundle.Material("MT_Tajo");
                // HideAndDontSave keeps the shared material out of the hierarchy and stops it
                // being unloaded along with scene objects.
                if (_compartido != null) _compartido.hideFlags = HideFlags.HideAndDontSave;
            }
            if (_compartido == null) return;

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed so the effect never blocks or receives hits.
            Destroy(go.GetComponent<Collider>());
            go.name = "MT_Tajo";
            var mr = go.GetComponent<MeshRenderer>();
            // Un solo material para todos; el color y el progreso van en el bloque de propiedades.
            mr.sharedMaterial = _compartido;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            go.transform.position = pos;
            // Se inclina hacia delante y se gira según el barrido.
            go.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(70f, 0f, 0f);
            go.transform.localScale = new Vector3(size, size, 1f);

            var anim = go.AddComponent<Tajo>();
            anim._mr = mr;
            anim._mpb = new MaterialPropertyBlock();
            anim._color = color;
            anim._duration = duration;
            // Progress 0 is set here so the colour is already applied before the first Update.
            anim.Aplicar(0f);
        }

        private void Aplicar(float progreso)
        {
            _mpb.SetFloat(IdProgreso, progreso);
            _mpb.SetColor(IdColor, _color);
            _mr.SetPropertyBlock(_mpb);
        }

        private float _t, _duration;
        private static Material _compartido;
        private static bool _probado;
        private MeshRenderer _mr;
        private MaterialPropertyBlock _mpb;
        private Color _color;

        private void Update()
        {
            _t += Time.deltaTime;
            // With a duration of 0.35, progress reaches 0.5 at 0.175 s. The object is destroyed
            // once progress reaches 1.
            Aplicar(Mathf.Clamp01(_t / _duration));
            if (_t >= _duration) Destroy(gameObject);
        }
    }
}
