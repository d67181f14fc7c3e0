// Stand-in for Unity's UI CanvasScaler: keeps how its canvas scales with the screen; the canvas's rect follows it.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public ScreenMatchMode screenMatchMode { get; set; }

        public float matchWidthOrHeight { get; set; }

        /// <summary>Screen pixels per canvas unit.</summary>
        internal float Factor()
        {
            // ConstantPixelSize and ConstantPhysicalSize give 1 here, whereas Unity uses
            // scaleFactor and the screen's DPI for them.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
            float kx = Screen.width / referenceResolution.x, ky = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(kx, ky);
                case ScreenMatchMode.Shrink: return Mathf.Max(kx, ky);
                default: return Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(kx, 2f), Mathf.Log(ky, 2f), matchWidthOrHeight));
            }
        }
    }
}
