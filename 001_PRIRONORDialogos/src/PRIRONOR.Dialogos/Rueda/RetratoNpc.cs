using UnityEngine;

namespace PRIRONOR.Dialogos.Rueda
{
    /// <summary>El retrato del NPC en 3D: una cámara propia con fondo sólido que apunta a su
    /// cara y pinta en una textura que el panel de conversación muestra mientras está encendida.</summary>
    public sealed class RetratoNpc : MonoBehaviour
    {
        private const int Ancho = 304;   // la caja del retrato, 76 × 94, a cuatro veces
        private const int Alto = 376;
        private const float Distancia = 0.95f;
        private const float CampoVision = 32f;

        public static Texture Textura
        {
            // Null whenever the camera is off, so the panel never shows a stale frame.
            get { return _cam != null && _cam.enabled ? _rt : null; }
        }
        private const float CentroCabeza = 0.06f;   // un poco por encima de la cabeza

        private static Camera _cam;
        private static RenderTexture _rt; // lo que pinta esta cámara; la Textura de arriba la da
        private static Light _luz;
        private static Character _npc;

        /// <summary>Arranca la foto de este NPC. Las demás cámaras no se tocan.</summary>
        public static void Empezar(Character npc)
        {
            _npc = npc;
            // One camera is created lazily and reused for every conversation; it survives scene
            // loads.
            if (_cam == null) { Crear(); }
            _cam.enabled = true;
            Colocar();
        }

        private static void Crear()
        {
            // Un GameObject aparte, nunca un componente añadido a la cámara del juego.
            GameObject hueco = new GameObject("MT_RetratoNpc");
            Object.DontDestroyOnLoad(hueco);
            _cam = hueco.AddComponent<Camera>();
            _cam.enabled = false;   // se enciende en Empezar
            // On the camera's own GameObject, so OnPreCull and OnPostRender fire for this camera
            // only.
            hueco.AddComponent<RetratoNpc>();

            _rt = new RenderTexture(Ancho, Alto, 16) { name = "MT_Retrato" };
            _cam.targetTexture = _rt;
            // Matches the 76×94 portrait box, so ScaleAndCrop has nothing to crop.
            _cam.aspect = (float)Ancho / Alto;
            _cam.fieldOfView = CampoVision;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 6f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.09f, 0.08f, 0.07f, 1f); // fondo sólido

            // Luz propia del retrato, encendida sólo mientras esta cámara pinta.
            GameObject hueco2 = new GameObject("LuzRetrato");
            hueco2.transform.SetParent(hueco.transform, false);
            // Up and to one side of the camera. Its 2 m range covers the 0.95 m to the face.
            hueco2.transform.localPosition = new Vector3(-0.15f, 0.18f, 0f);
            _luz = hueco2.AddComponent<Light>();
            _luz.enabled = false;
            _luz.type = LightType.Point;
            _luz.color = new Color(1f, 0.93f, 0.84f);
            _luz.intensity = 1.6f;
            _luz.range = 2f;
            _luz.shadows = LightShadows.None;
            _luz.renderMode = LightRenderMode.ForcePixel;
        }

        public static void Parar()
        {
            _npc = null;
            if (_cam != null) { _cam.enabled = false; }
            ApagarLuz();
        }

        private void LateUpdate()
        {
            if (_cam != null && _cam.enabled) { Colocar(); }
        }

        private static void Colocar()
        {
            // Parar disables the camera, so LateUpdate stops calling this once the NPC is gone.
            if (_npc == null || _cam == null) { Parar(); return; } // se fue el NPC

            Vector3 cabeza = _npc.GetHeadPoint() + Vector3.up * CentroCabeza;
            // Placed along the NPC's forward and looking back, so it sees the face, aimed a little
            // above the head point.
            _cam.transform.position = cabeza + _npc.transform.forward * Distancia;
            _cam.transform.LookAt(cabeza);
        }

        /// <summary>Sólo mientras esta cámara se pinta.</summary>
        private void OnPreCull()
        {
            // Lit only between this camera's cull and its render; OnPostRender turns it off again,
            // so other cameras never see it.
            if (_luz != null) { _luz.enabled = _npc != null; }
        }

        private void OnPostRender()
        {
            ApagarLuz();
        }

        private void OnDisable()
        {
            // Keeps the light from staying on if the component is disabled between OnPreCull and
            // OnPostRender.
            ApagarLuz();
        }

        private static void ApagarLuz()
        {
            if (_luz != null) { _luz.enabled = false; }
        }
    }
}
