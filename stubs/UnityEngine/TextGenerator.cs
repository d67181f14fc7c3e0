// Stand-in for Unity's TextGenerator: measures text plainly (a fixed width per character, a line height per line).
using System;

namespace UnityEngine
{
    public sealed class TextGenerator
    {
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float alto = settings.fontSize * 1.2f;
            float ancho = settings.fontSize * 0.55f;
            int lineas = 0;
            foreach (string l in (str ?? "").Split('\n'))
            {
                int n = 1;
                if (settings.horizontalOverflowWrap && settings.generationExtents.x > 0f)
                    n = Math.Max(1, (int)Math.Ceiling(l.Length * ancho / settings.generationExtents.x));
                lineas += n;
            }
            return lineas * alto * Math.Max(1f, settings.scaleFactor);
        }
    }
}
