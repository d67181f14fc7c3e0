// Stand-in for Unity's Camera: a plain perspective projection from its transform and fieldOfView over the Screen; renders nothing.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        // La que tiene la etiqueta "MainCamera", activa y habilitada (null si el juego no creó ninguna).
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        // Width over height of the view; once set, it stays as set.
        private float m_aspecto;
        public float aspect
        {
            get { return m_aspecto > 0f ? m_aspecto : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; }
            set { m_aspecto = value; }
        }

        private float MitadTangente() { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }

        // Punto del mundo en coordenadas de la cámara (x derecha, y arriba, z adelante).
        private Vector3 ALocal(Vector3 mundo)
        {
            Transform t = transform;
            return Quaternion.Inverse(t.rotation) * (mundo - t.position);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ALocal(position);
            float tg = MitadTangente();
            float x = l.x / (l.z * tg * aspect);
            float y = l.y / (l.z * tg);
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }
}
