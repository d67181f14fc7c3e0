using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Objetivo por mira: el enemigo más centrado delante de la cámara, dentro del alcance
    ///    y sin nada sólido en medio, recibe una marca sobre la cabeza. El último visto aguanta un
    ///    instante (<see cref="Pegajoso"/>) aunque salga de la mira.</summary>
    public class ObjetivoMira : MonoBehaviour
    {
        public const float Alcance = 30f;
        const float CosMira = 0.94f;   // ~20º desde el centro: «el que tienes delante», no todo el campo
        public const float Pegajoso = 1.5f;

        static readonly int Capas = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        static Character _actual;
        static float _vistoEn;
        float _cada;

        /// <summary>El enemigo de la mira ahora mismo — el último visto aguanta un instante — o null.</summary>
        public static Character Actual
        {
            get
            {
                var me = Player.m_localPlayer;
                // Also checked at read time, so a target that died, left range or went unseen for
                // Pegajoso seconds drops out before the next scan.
                if (_actual == null || me == null || _actual.IsDead() || Time.time - _vistoEn > Pegajoso
                    || (_actual.transform.position - me.transform.position).sqrMagnitude > Alcance * Alcance)
                    return null;
                return _actual;
            }
        }

        void Update()
        {
            _cada -= Time.deltaTime;
            if (_cada > 0) return;
            // Scans at most ten times a second.
            _cada = 0.1f;

            var me = Player.m_localPlayer;
            var cam = Camera.main;
            if (me == null || cam == null || CoreConfig.ObjetivoMira == null || !CoreConfig.ObjetivoMira.Value)
            { _actual = null; return; }

            Vector3 ojo = cam.transform.position, dir = cam.transform.forward;
            // Starts at CosMira, and each accepted enemy raises the bar, so the loop ends with the
            // most centred one inside the cone.
            Character mejor = null; float mejorCos = CosMira;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == me || c.IsDead() || !BaseAI.IsEnemy(me, c)) continue;
                Vector3 a = c.GetCenterPoint() - ojo;
                // Range is measured from the player, not from the camera.
                if ((c.transform.position - me.transform.position).sqrMagnitude > Alcance * Alcance) continue;
                // Solo cuenta si nada sólido tapa la línea entre la cámara y el centro del cuerpo.
                if (Vector3.Dot(a.normalized, dir) <= mejorCos) continue;
                // The line check runs only for enemies that would beat the current best.
                if (Physics.Linecast(ojo, c.GetCenterPoint(), Capas)) continue;
                mejorCos = Vector3.Dot(a.normalized, dir); mejor = c;
            }
            // A scan that finds nobody keeps the last target; Actual lets it lapse after Pegajoso.
            if (mejor != null) { _actual = mejor; _vistoEn = Time.time; }
        }

        void OnGUI()
        {
            useGUILayout = false;
            // Drawn only on Repaint, so the mark is not emitted again for layout and input events.
            if (!CoreConfig.MarcaObjetivo.Value || Event.current.type != EventType.Repaint) return;
            var objetivo = Actual;
            var cam = Camera.main;
            if (objetivo == null || cam == null || !EntradaJuego.Libre(Player.m_localPlayer)) return;

            // Marca sobre la cabeza del objetivo, que se desvanece mientras aguanta sin verse.
            Vector3 p = cam.WorldToScreenPoint(objetivo.GetTopPoint() + Vector3.up * 0.3f);
            // The head is behind the camera.
            if (p.z <= 0) return;
            float d = MTGui.Scale;
            // GUI y counts down from the top, while screen y counts up from the bottom.
            float x = p.x, y = Screen.height - p.y;
            // Alpha falls from 1 toward 0.4 over Pegajoso; 0.75 s unseen gives 0.7.
            float t = Mathf.Clamp01(1f - (Time.time - _vistoEn) / Pegajoso * 0.6f);
            Color rojo = new Color(MTGui.Rojo.r, MTGui.Rojo.g, MTGui.Rojo.b, t);
            MTGui.Label(new Rect(x - 12f * d, y - 6f * d, 24f * d, 18f * d), "▼", 14, rojo, TextAnchor.UpperCenter, true);
        }
    }
}
